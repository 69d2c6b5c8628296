/*
 * On break, the server spawns bee friends at the hive's sprite position, one per unit of the
 * Explosive data's Damage, owned by a player chosen from the attacker or the hive's surroundings.
 */
using Data.Items;
using Helpers;
using CyvaVan.Data;
using Mirror;

public class BeeHiveItem : BreakHandle, IWithData<Explosive>
{
    public Explosive Data { get; set; }

    public override void OnBreak(AttackEvent attackEvent)
    {
        base.OnBreak(attackEvent);

        if (!NetworkServer.active)
        {
            return;
        }

        // The player nearest the hive is the fallback owner; a player attacker replaces it, so a
        // non-player attacker still credits the closest player.
        var player = MonoSingleton<EntityManager>.Instance.Entities
            .FindClosest(Item.itemSpriteTransform.position, EntityType.Player) as Player;

        if (attackEvent.attacker is Player attackPlayer)
        {
            player = attackPlayer;
        }

        // Damage is used as a count here: Damage 3 spawns three bees.
        for (int i = 0; i < Data.Damage; i++)
        {
            FriendHelper.SpawnFriend(player,"Entity_BeeFriend_139", Item.itemSpriteTransform.position);
        }
    }
}
