/*
 * Blinds the holder in two parts. On the server, OnCmdApply starts FlashAsync: non-player holders
 * get their attack range multiplied by 0 and a speed modifier switched on at random for
 * half-second spells, while player holders get no stat change from it. On clients, only the local
 * player holding the effect gets a pooled flash vignette, a beep, and a dip in master sound and
 * music that recovers over twice the Duration. UpdateEffect replays the flash when TimeLeft rises,
 * and each remove hook undoes its own side's work.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using Data.Scriptable;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;
using StatusEffect = Data.StatusEffect;

namespace LastingEffects
{
    public class BlindEffect : LastingEffect
    {
        private const string DataId = "StatusEffect_Blind_05";
        
        private readonly LazyAddressable<GameObject> _flashVignette = new("FlashVignette");
        private FlashVignette _flashVignetteInstance;
        private CancellationTokenSource _cancellationTokenSource;
        private SoundObject _soundObject;
        private bool _isApplied;
        /// <summary>
        /// Last TimeLeft seen; a rise means the blind was renewed.
        /// </summary>
        private float _previousTime;
        
        public BlindEffect() { }
        
        public BlindEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<global::Data.StatusEffect>(DataId), attacker, duration);
        }

        public override void OnCmdApply()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            FlashAsync(Holder, _cancellationTokenSource.Token).Forget();
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
            
            if (Holder.Entity is not Player player) return;
            // The vignette and sound are local feedback, so other clients skip them.
            if (!player.isLocalPlayer) return;

            _flashVignetteInstance = PoolManager.Get(_flashVignette.Value, Define.UICam.transform)
                    .GetComponent<FlashVignette>();
            
            VignetteController.Instance.RegisterVignetteObject(_flashVignetteInstance);
            
            _isApplied = true;
            
            Flash(Holder.Entity as Player);

            _previousTime = TimeLeft;
        }
        
        
        private void Flash(Player player)
        {
            if (_flashVignetteInstance != null)
            {
                _flashVignetteInstance.DoFlashVignette(Duration);
            }

            // A renewal replays the beep, so the previous beep is stopped first and the two never
            // overlap.
            if (_soundObject != null)
            {
                _soundObject.StopSound();
                _soundObject = null;
            }
            
            _soundObject = SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Flashbang_Beep,
                AudioType = AudioType.UISFX,
                Volume = 1f,
                MinDistance = 0.2f,
                MaxDistance = 6f,
                IsRandomPitch = false
            });
            
            // Each pair of calls sets the value at once with time 0, then moves it to the second
            // value over twice the Duration; a 3 s blind recovers over 6 s.
            SoundManager.Instance.BlurMasterSound(0f, 0f);
            SoundManager.Instance.BlurMasterSound(22000f, Duration * 2);
            
            SoundManager.Instance.ChangeBgmVolume(0f, 0f);
            SoundManager.Instance.ChangeBgmVolume(1f, Duration * 2);
        }
        
        public override void UpdateEffect()
        {
            // A TimeLeft that is not rising is the normal countdown, so only the baseline is
            // updated.
            if (TimeLeft <= _previousTime)
            {
                _previousTime = TimeLeft;
                return;
            }

            _previousTime = TimeLeft;
            
            // After a renewal, only the local player holding the effect flashes again.
            if(Holder == null) return;
            if (Holder.Entity is not Player player) return;
            if (!player.isLocalPlayer) return;
            
            Flash(Holder.Entity as Player);
        }

        public override void OnRpcRemove()
        {
            base.OnRpcRemove();
            
            // Non-local clients created nothing in OnRpcApply, so there is nothing to undo.
            if (Holder.Entity is not Player player) return;
            if (!player.isLocalPlayer) return;
            
            if(_isApplied)
            {
                _isApplied = false;
            }

            if (_flashVignetteInstance != null)
            {
                PoolManager.Release(_flashVignetteInstance.gameObject);
                VignetteController.Instance.UnregisterVignetteObject(_flashVignetteInstance);
                _flashVignetteInstance = null;
            }

            if (_soundObject != null)
            {
                _soundObject.StopSound();
                _soundObject = null;
            }
        }
        
        private async UniTask FlashAsync(LastingEffectHolder holder, CancellationToken token)
        {
            UpgradableStat moveSpeed = holder.Entity.Stat.MoveSpeed;
            // One modifier instance is reused, so each remove takes out exactly what the coin flip
            // added.
            StatModifierMultiplicative moveSpeedModifier = new StatModifierMultiplicative(this, -1f, StatOrderType.Percentage);
            
            
            // Players are exempt from the range and movement disruption; the method ends before
            // adding anything.
            if (holder.Entity is Player)
            {
                return;
            }
            
            holder.Entity.Stat.AttackRange.AddStatModifier(new StatModifierMultiplicative(this, 0f, StatOrderType.Percentage));
            
            while (true)
            {
                if(token.IsCancellationRequested) break;
                
                // A coin flip for each 500 ms cycle: about half the spells apply the speed
                // modifier, which is removed at the end of each spell.
                if (UnityEngine.Random.Range(0, 2) == 0)
                {
                    moveSpeed.AddStatModifier(moveSpeedModifier);
                }

                await UniTask.Delay(500, false, PlayerLoopTiming.Update, cancellationToken: token);
                moveSpeed.RemoveStatModifier(moveSpeedModifier);
            }
            
            holder.Entity.Stat.AttackRange.RemoveStatModifierFromSource(this); 
        }
        
        /// <summary>
        /// Clears live particles at once instead of letting them fade.
        /// </summary>
        protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Clears the range and speed modifiers here because cancelling during the Delay ends
            // FlashAsync with an exception, before its own cleanup lines run.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
            
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
        }
    }
}
