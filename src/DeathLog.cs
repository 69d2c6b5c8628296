/*
 * Builds a localized death message for a networked log entry. It finds the dead player by id and
 * the attacker by network id among client-spawned objects, picks a format key from the damage
 * flags, and fills it with the player's colored name and an attacker label.
 */
using CyvaVan.Util;
using MemoryPack;
using Mirror;
using UnityEngine;

[MemoryPackable]
public partial struct DeathLog : INetworkString
{
    public DamageType DamageType;
    public int PlayerId;
    public uint AttackerNetId;
    public string GetString()
    {
        var player = PlayerManager.GetPlayer(PlayerId);
        // An attacker net id that is not spawned on this client becomes null and is labelled
        // unknown.
        Entity attacker = NetworkClient.spawned.TryGetValue(AttackerNetId, out var networkIdentity)
            ? networkIdentity.GetComponent<Entity>()
            : null;
        var format = "Script_DeathByMisc";
        // Flags are tested in a fixed order, so the first match wins: Melee plus Burn yields the
        // melee message, and no matching flag keeps the misc key.
        if (DamageType.HasAnyFlag(DamageType.Melee))
        {
            format = "Script_DeathByMelee";
        }
        else if (DamageType.HasAnyFlag(DamageType.Ranged))
        {
            format = "Script_DeathByProjectile";
        } 
        else if (DamageType.HasAnyFlag(DamageType.Trait))
        {
            format = "Script_DeathByTrait";
        }
        else if (DamageType.HasAnyFlag(DamageType.Poison))
        {
            format = "Script_DeathByPoison";
        }
        else if (DamageType.HasAnyFlag(DamageType.Burn))
        {
            format = "Script_DeathByBurn";
        }
        else if (DamageType.HasAnyFlag(DamageType.Explosion))
        {
            format = "Script_DeathByExplosion";
        }
        else if (DamageType.HasAnyFlag(DamageType.Starvation))
        {
            format = "Script_DeathByStarvation";
        }

        format = LanguageManager.Text(format);
        return format.Format(
            player == null ? "Unknown Player" : player.ColoredUsername,
            GetAttackerString(attacker)
            );
    }
    private static string GetAttackerString(Entity attacker)
    {
        // The Unity object check also treats a destroyed attacker as missing.
        if (!attacker)
        {
            return LanguageManager.Text("EntityName_Unknown");
        }

        // Players show their controller's colored username, while other entities show their
        // localized data name, and both are wrapped in red.
        if (attacker is Player player)
        {
            return "<color=red>" + player.PlayerObjectController.ColoredUsername + "</color>";
        }

        return "<color=red>" + LanguageManager.Text(attacker.Data.Name) + "</color>";
    }
}
