/*
 * Freezes the holder and, for players, cancels any eating and adds the Stun player state; both
 * changes are undone on removal.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class StunEffect : LastingEffect
    {
        public StunEffect()
        {
        }

        public StunEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Stun_00"), attacker, duration);
        }

        public override void OnCmdApply()
        {
            base.OnCmdApply();
            Holder.Entity.IsFreeze = true;
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
            if (Holder.Entity is Player player)
            {
                // An eat in progress is cancelled with the held item before the Stun state
                // applies.
                if (player.ItemHolder.HoldingItem != null && player.IsEating)
                    player.PlayerController.PlayerEat.CancelEat(player.ItemHolder.HoldingItem);
                player.State.AddStateCondition(PlayerState.Stun);
            }
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Holder.Entity.IsFreeze = false;
        }

        public override void OnRpcRemove()
        {
            base.OnRpcRemove();
            if (Holder.Entity is Player player)
                player.State.RemoveStateCondition(PlayerState.Stun);
        }

        /// <summary>
        /// Always clears particles immediately, ignoring the passed behavior.
        /// </summary>
        protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
