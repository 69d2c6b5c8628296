/// <summary>
/// When a living entity touches this gas, it receives a confuse lasting effect from the attacker
/// and duration; the damage argument is not passed on.
/// </summary>
public class ConfusingGas : StandAloneGas
{
    protected override void OnEntityCollision(LivingEntity livingEntity, Entity attacker, float duration, float damage)
    {
        livingEntity.LastingEffectHolder.Add(new LastingEffects.ConfuseEffect(attacker, duration));
    }
}
