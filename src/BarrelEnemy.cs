/*
 * Item enemy that moves slower while still intact: on the server, start-up adds a move-speed
 * modifier, and breaking the item removes that same modifier.
 */
using UnityEngine;

// ReSharper disable once CheckNamespace
public class BarrelEnemy : ItemEnemy
{
    [SerializeField]
    protected float BarrelMoveSpeedRatio = 0.8f;
    protected StatModifierFix SpeedStatModifierFix;
    
    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!isServer)
        {
            return;
        }
        // Built from the current move speed times the ratio, e.g. 5 × 0.8 = 4, and kept in a field
        // so OnBreakItem removes this exact instance.
        SpeedStatModifierFix = new StatModifierFix(this, LivingEntity.Stat.MoveSpeed.Value * BarrelMoveSpeedRatio);
        LivingEntity.Stat.MoveSpeed.AddStatModifier(SpeedStatModifierFix);
    }

    protected override void OnBreakItem()
    {
        base.OnBreakItem();

        LivingEntity.Stat.MoveSpeed.RemoveStatModifier(SpeedStatModifierFix);
    }
}
