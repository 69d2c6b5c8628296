/// <summary>
/// Named DamageType masks stored as int, each the bitwise OR of several DamageType flags. Test
/// against them by casting back, so (DamageType)DamageGroup.Fist covers Melee, Kick and ItemThrow.
/// Burn, Poison and Lightning are themselves composites, so IgnoreCritical spans both normal and
/// blue flame and lightning.
/// </summary>
public enum DamageGroup
{
    IgnoreRolling = (int)(DamageType.IgnoreRolling | DamageType.Burn | DamageType.Poison | DamageType.Starvation | DamageType.BackBreak | DamageType.Trait),
    IgnoreArmor = (int)(DamageType.IgnoreArmor | DamageType.Burn | DamageType.Poison | DamageType.Starvation | DamageType.BackBreak | DamageType.Trait),
    IgnoreInvincible = (int)(DamageType.IgnoreInvincible | DamageType.Starvation | DamageType.Shared | DamageType.BackBreak),
    IgnoreVulnerable = (int)(DamageType.Burn | DamageType.Poison | DamageType.Starvation | DamageType.Shared | DamageType.BackBreak),
    IgnoreCritical = (int)(DamageType.Burn | DamageType.Lightning | DamageType.Poison | DamageType.Starvation | DamageType.Shared | DamageType.FriendAttack | DamageType.BackBreak | DamageType.Execution | DamageType.IgnoreKnockBack | DamageType.Trait),
    DefaultAttack = (int)(DamageType.Melee | DamageType.Ranged | DamageType.Kick | DamageType.ItemThrow),
    Fist = (int)(DamageType.Melee | DamageType.Kick | DamageType.ItemThrow)
}
