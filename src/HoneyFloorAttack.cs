/// <summary>
/// Slows each living, non-dead target in range for one second with the floor's damage; slow-immune
/// targets are recorded so later frames skip them.
/// </summary>
public class HoneyFloorAttack : LastingEffectFloor
{
    protected override void CmdAddLastingEffect(Entity target)
    {
        if (target is not LivingEntity livingEntity)
            return;
        if (livingEntity.IsDead)
            return;
        NetworkSingleton<LastingEffects.LastingEffectManager>.Instance.AddSlowLastingEffect(livingEntity, Attacker, 1f, Damage);
        if (livingEntity.ImmuneStatusEffect.HasFlagNonAlloc(StatusEffect.Slow))
            ImmuneTargets.Add(target);
    }
}
