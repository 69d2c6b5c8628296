/// <summary>
/// When a living entity touches this gas, it receives two lasting effects, haste and swiftness,
/// each built from the same attacker, duration and damage.
/// </summary>
public class AdrenalineField : StandAloneGas
{
    protected override void OnEntityCollision(LivingEntity livingEntity, Entity attacker, float duration, float damage)
    {
        livingEntity.LastingEffectHolder.Add(new LastingEffects.HasteEffect(attacker, duration, damage));
        livingEntity.LastingEffectHolder.Add(new LastingEffects.SwiftnessEffect(attacker, duration, damage));
    }
}
