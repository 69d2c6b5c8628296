/*
 * Makes an entity ignore damage for a duration. A server-side damage pre-processor marks every
 * attack except execution damage as not processable, and removal unregisters it. On clients the
 * effect object is set to follow the entity's center, and particles are cleared at once when
 * deleted.
 */
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class InvincibleEffect : LastingEffect
    {
        public InvincibleEffect()
        {
        }

        public InvincibleEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Invincible_20"), attacker, duration, null);
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();

            if (Holder.Entity.EntityType.HasFlagNonAlloc(EntityType.Player))
            {
                EffectObject.SetTarget((Holder.Entity as Player).Center, false);
            }
            else
            {
                EffectObject.SetTarget(Holder.Entity.Center, false);
            }
        }


        public override void OnCmdApply()
        {
            Holder.Entity.TakeDamagePreProcessor.AddPreProcessor(OnPreProcess);
        }

        private void OnPreProcess(AttackEvent attackEvent)
        {
            // Execution damage is the one type that still gets through.
            if (attackEvent.damageType != DamageType.Execution) attackEvent.isProcessable = false;
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Holder.Entity.TakeDamagePreProcessor.RemovePreProcessor(OnPreProcess);
        }

        protected override void DeleteParticle(
            ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // Always stops and clears particles, whatever behavior the caller passed.
            base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
