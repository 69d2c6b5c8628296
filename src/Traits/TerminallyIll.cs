/*
 * Makes every poison stack this player puts on a target outside its team last forever. When the
 * effect is added, both its duration and its remaining time are set to infinity and it is
 * refreshed. Effects cast by others or placed on teammates are left alone.
 */
using LastingEffects;
using UnityEngine;

namespace Traits
{
    public class TerminallyIll : Trait
    {
        public override bool Weaved() => true;

        protected override void OnRpcApply()
        {
            GameEvent.Subscribe<InGameEvent.LivingEntity.LastingEffectAddedEvent>(OnLastingEffectAdded);
        }

        private void OnLastingEffectAdded(InGameEvent.LivingEntity.LastingEffectAddedEvent e)
        {
            if (e.Caster != Player)
            {
                return;
            }

            if (e.Target.Team == Player.Team)
            {
                return;
            }
            

            if (e.LastingEffect is PoisonStackEffect poisonStackEffect)
            {
                poisonStackEffect.Duration = float.PositiveInfinity;
                poisonStackEffect.TimeLeft = float.PositiveInfinity;
                poisonStackEffect.UpdateEffect();
                TriggerActivateTrait();
            }
        }

        protected override void OnRpcRemove()
        {
            GameEvent.Unsubscribe<InGameEvent.LivingEntity.LastingEffectAddedEvent>(OnLastingEffectAdded);
        }
    }
}
