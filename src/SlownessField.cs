/// <summary>
/// A field that slows the living entities of its target types inside it: each tick gives them a
/// SlowEffect of the field's duration, with the field's damage as the slow factor.
/// </summary>
public class SlownessField : StandAloneGas
{
    protected override void OnEntityCollision(LivingEntity livingEntity, Entity attacker, float duration, float damage)
    {
        livingEntity.LastingEffectHolder.Add(new LastingEffects.SlowEffect(attacker, duration, damage));
    }
}
