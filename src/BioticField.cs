/// <summary>
/// When a living entity touches this field, it gains a regeneration lasting effect built from the
/// attacker, duration and damage values.
/// </summary>
public class BioticField : StandAloneGas
{
    protected override void OnEntityCollision(LivingEntity livingEntity, Entity attacker, float duration, float damage)
    {
        livingEntity.LastingEffectHolder.Add(new LastingEffects.RegenerationEffect(attacker, duration, damage));
    }
}
