/*
 * Plays this trait's activation feedback whenever a lightning strike event is published,
 * subscribing on apply and unsubscribing on remove.
 */
using InGameEvent.LivingEntity;
using CyvaVan.Util;

namespace Traits
{
    public class Thunderbolt : Trait
    {
        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            
            // The handler ignores the event's contents, so every strike counts.
            GameEvent<LightningStrikeEvent>.Subscribe(OnLightningStrike);
        }

        private void OnLightningStrike(LightningStrikeEvent @event)
        {
            this.TriggerActivateTrait();
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            
            GameEvent<LightningStrikeEvent>.Unsubscribe(OnLightningStrike);
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
