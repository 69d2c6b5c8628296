/*
 * Handles a slot-machine potion shattering. It spawns a tinted liquid effect at the item sprite's
 * position, scaled by the area radius. On the server, it then rerolls the stat slot machine of
 * each player within that radius toward the configured rank, and finally runs the base break
 * behaviour.
 */
using HyperUnityLib;
using Items;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class SlotMachinePotionBreakHandle : BreakHandle
{
    [field: SerializeField]
    public float AreaApplyRadius { get; private set; } = 3f;
    
    [SerializeField]
    private Color liquidColor = Color.white;

    private readonly LazyAddressable<GameObject> _liquid = new("Liquid");

    [SerializeField]
    private Data.Rank targetRank;

    public override void OnBreak(AttackEvent attackEvent)
    {
        var pos = Item.itemSpriteTransform.position;
        // The liquid prefab is loaded lazily by its addressable key; if it resolves to nothing,
        // only the visual is skipped.
        if (_liquid.Value != null)
        {
            NetworkSingleton<EffectManager>.Instance
                .CreateEffect(_liquid.Value, pos, Quaternion.identity, liquidColor)
                .SetScale(Vector3.one * AreaApplyRadius, false);
        }

        // The stat shuffle runs only on the server, whereas the effect is created on every peer
        // that runs OnBreak.
        if (NetworkServer.active)
        {
            // ReSharper disable once Unity.PreferNonAllocApi
            foreach (var player in MonoSingleton<EntityManager>.Instance.GetEntitiesByType(EntityType.Player, true))
            {
                // ReSharper disable once UseNegatedPatternMatching
                var p = player as Player;
                if (p == null)
                    continue;

                // Straight-line distance from the break point, so the radius is both the effect
                // scale and the reach.
                if (Vector3.Distance(pos, p.transform.position) > AreaApplyRadius)
                    continue;

                // Players without a StatSlotMachine child are skipped silently.
                p.GetComponentInChildren<StatSlotMachine>()?.TriggerShuffle(targetRank);
            }
        }
        
        base.OnBreak(attackEvent);
    }

    public override bool Weaved() => true;
}
