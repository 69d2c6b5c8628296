/*
 * When a player eats ore, adds Factor to that player's attack damage and shows a stat-increase
 * text above them. On the server, it also asks every client to play the training effect at the
 * player's center.
 */
using Badges;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class OreAttackDamage : EatOreBadge
{
    protected override string UpgradeId => "Badge_OreAttackDamage";
    private readonly LazyAddressable<GameObject> _increaseEffect = new LazyAddressable<GameObject>("TrainingEffectLv1");

    protected override void OnEatOre(Player player)
    {
        player.Stat.AttackDamage.AddStatModifier(
            new StatModifierAdditive(this, Factor, StatOrderType.First));

        if (NetworkServer.active)
            RpcCreateEatEffect(player.Center.position);

        NPCTextManager.Instance.CreateNPCText(player.transform.position,
            new StatIncreaseString { StatType = StatType.AttackDamage }, 2f,
            NPCTextType.Normal);
    }

    [ClientRpc]
    private void RpcCreateEatEffect(Vector3 position)
    {
        // The effect prefab is loaded on first use.
        EffectManager.Instance.CreateEffect(_increaseEffect.Value, position);
    }
}
