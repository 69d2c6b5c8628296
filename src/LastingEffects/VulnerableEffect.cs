/*
 * Raises the damage the holder takes by a factor while the effect lasts. It does this through a
 * take-damage preprocessor that is added on apply and removed on removal.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class VulnerableEffect : LastingEffect
    {
        public VulnerableEffect()
        {
        }

        public VulnerableEffect(Entity attacker, float duration, float vulnerableFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Vulnerable_15"), attacker, duration, new float[]
            {
                vulnerableFactor
            });
        }

        private float VulnerableFactor => Parameters[0];

        public override void OnCmdApply()
        {
            // The handler is a method of this instance, so the same delegate can be removed later.
            Holder.Entity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
        }

        private void OnTakeDamage(AttackEvent attackEvent)
        {
            // Flame, back-break, shared, starvation, toxic and poison damage pass through
            // unchanged.
            if (attackEvent.damageType.HasAnyFlag(DamageType.NormalFlame
                                                  | DamageType.BackBreak | DamageType.BlueFlame | DamageType.Shared
                                                  | DamageType.Starvation | DamageType.Toxic
                                                  | DamageType.NormalPoison
                                                 )) return;
            // A factor of 0.3 turns 100 damage into 130.
            attackEvent.damage += attackEvent.damage * VulnerableFactor;
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            if (Holder == null) return;
            Holder.Entity.TakeDamagePreProcessor.RemovePreProcessor(OnTakeDamage);
        }
    }
}
