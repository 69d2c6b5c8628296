/*
 * Whenever the owning player applies a poison or poison-stack effect to an enemy, adds slow and
 * fatigue effects to that enemy for the same duration as the poison.
 */
using LastingEffects;
using Mirror;

namespace Traits
{
    public class Exhaustion : Trait
    {
        float SlowFactor => Data.Params[0];
        
        float FatigueFactor => Data.Params[0];

        protected override void OnRpcApply()
        {
            GlobalEvent.OnApplyLastingEffectEvent += OnApplyLastingEffectEventHandler;
        }

        private void OnApplyLastingEffectEventHandler(LivingEntity entity, LastingEffect lastingEffect)
        {
            if (lastingEffect.Caster != Player)
                return;

            if (lastingEffect is not PoisonEffect and not PoisonStackEffect)
                return;

            if (!EntityType.Enemy.HasFlagNonAlloc(entity.EntityType))
                return;
            
            if(entity == null)
                return;

            // The activation trigger fires wherever the handler runs, while the extra effects
            // below are added only when the server is active.
            this.TriggerActivateTrait();

            if (!NetworkServer.active)
                return;
            
            // Both new effects copy the poison's Duration, so a 4-second poison yields 4 seconds
            // of slow and fatigue.
            entity.LastingEffectHolder.Add(new SlowEffect(Player, lastingEffect.Duration, SlowFactor));
            entity.LastingEffectHolder.Add(new FatigueEffect(Player, lastingEffect.Duration, FatigueFactor));
        }

        protected override void OnRpcRemove()
        {
            GlobalEvent.OnApplyLastingEffectEvent -= OnApplyLastingEffectEventHandler;
        }
    }
}
