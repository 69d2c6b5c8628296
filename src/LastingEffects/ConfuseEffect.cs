/*
 * Confuses the holder on the server. Player holders get a move-speed modifier that stays until
 * removal. Other holders get their attack range multiplied by 0 and a loop that flips a coin every
 * 300 ms to apply the same speed modifier for that spell. OnCmdRemove spawns a clearing visual,
 * strips every modifier from this source and cancels the loop.
 */
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using System.Threading;
using UnityEngine;

namespace LastingEffects
{
    public class ConfuseEffect : LastingEffect
    {
        
        private readonly LazyAddressable<GameObject> _confusedCleanEffect = new("ConfusedCleanEffect");
        
        private CancellationTokenSource _cancellationTokenSource;
        
        public ConfuseEffect() { }
        
        public ConfuseEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Confuse_08"), attacker, duration);
        }

        public override void OnCmdApply()
        {
            _cancellationTokenSource = new();
            ConfusedAsync(Holder, _cancellationTokenSource.Token).Forget();
        }

        private async UniTask ConfusedAsync(LastingEffectHolder holder, CancellationToken token)
        {
            UpgradableStat moveSpeed = holder.Entity.Stat.MoveSpeed;
            // One instance is reused, so each remove takes out exactly what was added.
            StatModifierMultiplicative moveSpeedModifier = new StatModifierMultiplicative(this, -1f, StatOrderType.Percentage);
            
            if (holder.Entity is Player)
            {
                moveSpeed.AddStatModifier(moveSpeedModifier);
                return;
            }
            
            holder.Entity.Stat.AttackRange.AddStatModifier(new StatModifierMultiplicative(this, 0f, StatOrderType.Percentage));
            
            while (true)
            {
                if(token.IsCancellationRequested) break;
                
                // About half of the 300 ms spells apply the modifier.
                if (UnityEngine.Random.Range(0, 2) == 0)
                {
                    moveSpeed.AddStatModifier(moveSpeedModifier);
                }

                await UniTask.Delay(300, false, PlayerLoopTiming.Update, cancellationToken: token);
                moveSpeed.RemoveStatModifier(moveSpeedModifier);
            }
            
            holder.Entity.Stat.AttackRange.RemoveStatModifierFromSource(this); 
        }

        /// <summary>
        /// Lets live particles fade instead of clearing them.
        /// </summary>
        protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            base.DeleteParticle(ParticleSystemStopBehavior.StopEmitting);
        }

        public override void OnCmdRemove()
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_confusedCleanEffect, Holder.Entity.CenterPos);
            
            base.OnCmdRemove();
            // Needed because cancelling during the Delay ends ConfusedAsync with an exception
            // before its own cleanup runs; for players, this is the only removal of the speed
            // modifier.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
            // The source exists only after OnCmdApply, so this relies on apply having run first.
            _cancellationTokenSource.Cancel();
        }
    }
}
