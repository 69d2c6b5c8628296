/*
 * Blocks healing on an entity for a duration. A server-side heal pre-processor marks every heal
 * event as not processable and is unregistered when the effect is disabled.
 */
using CyvaVan.Data;

namespace LastingEffects
{
    public class HealBanEffect : LastingEffect
    {
        public HealBanEffect()
        {
        }

        public HealBanEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_HealBan_13"), attacker, duration, null);
        }


        public override void OnCmdApply()
        {
            base.OnCmdApply();
            // The holder check comes after the base call, so the base apply still runs without a
            // holder.
            if (Holder is null) return;
            Holder.Entity.TakeHealPreProcessor.AddPreProcessor(OnTakeHeal);
        }

        private void OnTakeHeal(HealEvent healEvent)
        {
            healEvent.IsProcessable = false;
        }

        public override void OnCmdDisable()
        {
            base.OnCmdDisable();
            if (Holder is null) return;
            Holder.Entity.TakeHealPreProcessor.RemovePreProcessor(OnTakeHeal);
        }
    }
}
