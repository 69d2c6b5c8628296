/*
 * A stun that freezes the holder and, when it ends, grants TraitStunImmunityEffect for twice its
 * duration. While that immunity lasts, further trait stuns are refused.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class TraitStunEffect : LastingEffect
    {
        /// <summary>
        /// Uses the same status data as StunEffect, so it shares that entry's visual.
        /// </summary>
        private const string ID = "StatusEffect_Stun_00";

        public TraitStunEffect()
        {
        }

        public TraitStunEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>(ID), attacker, duration);
        }

        public override bool IsCanApplyTo(LastingEffectHolder holder)
        {
            // A holder that has the immunity effect cannot be trait-stunned.
            return !holder.ContainsEffectById("StatusEffect_TraitStunImmunity_23");
        }

        public override void OnCmdApply()
        {
            base.OnCmdApply();
            Holder.Entity.IsFreeze = true;
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Holder.Entity.IsFreeze = false;
            // A 2 s stun gives 4 s of immunity.
            Holder.Add(new TraitStunImmunityEffect(Holder.Entity, Duration * 2));
        }

        protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
