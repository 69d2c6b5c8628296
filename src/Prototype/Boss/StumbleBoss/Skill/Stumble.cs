/*
 * Boss skill in which the boss looks, turns, readies and then stumbles onto the targeted ground
 * area, or only fakes it. Each cast rolls against a fake chance. The chance grows by a per-phase
 * amount after every real stumble and resets to that phase's initial value after a fake. Per-phase
 * parameters are indexed by the boss's phase minus one. The look and stand delays shrink as the
 * boss builds up reductions, down to per-phase minimums. Sounds reach clients through ClientRpc
 * methods.
 */
using System;
using LastingEffects;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

namespace Prototype.Boss.StumbleBoss.Skill
{
    public class Stumble : BossSkill<StumbleBoss>
    {
        /// <summary>
        /// Indexed by CurrentPhase - 1, so it needs one entry per phase, and Awake reads entry 0.
        /// </summary>
        [SerializeField] private StumbleParameter[] parameterPerPhase = Array.Empty<StumbleParameter>();

        private float _currentFakeChance;

        private void Awake()
        {
            // The fake chance starts from phase one's initial value.
            _currentFakeChance = parameterPerPhase[0].initialFakeChance;
        }

        public override bool IsAttackable => Boss.TargetArea != null;

        protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
        {
            // A chance of 0.3 fakes about three casts in ten, and a chance of 0 never fakes.
            if (UnityEngine.Random.value < _currentFakeChance)
            {
                await ExecuteFakeStumbleSequence(cancellationToken);
            }
            else
            {
                await ExecuteStumbleSequence(cancellationToken);
            }
        }

        private async UniTask ExecuteStumbleSequence(System.Threading.CancellationToken cancellationToken)
        {
            var phaseIndex = Boss.CurrentPhase - 1;
            // The chance grows before the stumble runs, so the next cast is more likely to be a
            // fake: 0.1 plus an increase of 0.05 gives 0.15.
            _currentFakeChance += parameterPerPhase[phaseIndex].increaseFakeChancePerSkill;

            var param = parameterPerPhase[phaseIndex];

            // Captured before the increment below, so gum spawns once the count before this
            // stumble reaches spawnSpikeStumbleCount.
            var prevSkillCount = Boss.SkillCount;

            BossBase.CurrentEntity.LastingEffectHolder.RemoveDebuffs();

            // Reductions build up across casts but are floored. A lookDelay of 2, a reduction of
            // 1.5 and a minimum of 1 give a 1 second wait.
            var lookDelay = Mathf.Max(param.lookDelay - Boss.DecreasedLookDelay, param.minLookDelay);
            RpcPlayLookSound();
            await UniTask.Delay(TimeSpan.FromSeconds(lookDelay), cancellationToken: cancellationToken);
            await Boss.WaitForRotation(cancellationToken);
            Boss.SetReady(true);
            Boss.IsTargetLocked = true;

            // The target can be gone after the delay and rotation, and the skill then ends without
            // stumbling.
            if (Boss.TargetArea == null)
            {
                StopSkill();
                Boss.IsTargetLocked = false;
                return;
            }

            RpcPlayReadySound();
            await UniTask.Delay(TimeSpan.FromSeconds(param.readyDelay), cancellationToken: cancellationToken);

            Boss.SetReady(false);
            var standDelay = Mathf.Max(param.standDelay - Boss.DecreasedStandDelay, param.minStandDelay);

            RpcPlayStumbleSound();
            Boss.ServerSetStumbledWithCurrentTarget(true);
            // Stumbled receives the damage getter, and its result picks the wait: true waits
            // standDelayOnHit, false waits the reduced standDelay.
            await UniTask.Delay(
                TimeSpan.FromSeconds(Boss.TargetArea.Stumbled(Boss, GetDamage) ? param.standDelayOnHit : standDelay),
                cancellationToken: cancellationToken);

            RpcPlayGetUpSound();
            Boss.TargetArea.ClearStumble();
            Boss.ServerSetStumbledWithCurrentTarget(false);

            // 难度增加
            Boss.DecreasedLookDelay += param.descreasedLookSpeedPerSkill;
            Boss.DecreasedStandDelay += param.decreasedStandSpeedPerSkill;

            Boss.SkillCount++;

            if (prevSkillCount >= param.spawnSpikeStumbleCount)
            {
                Boss.ServerSpawnGum();
            }

            // A short pause after getting up, before the skill ends and releases the target lock.
            await UniTask.WaitForSeconds(0.25f, cancellationToken: cancellationToken);

            StopSkill();
            Boss.IsTargetLocked = false;
        }

        private async UniTask ExecuteFakeStumbleSequence(System.Threading.CancellationToken cancellationToken)
        {
            var phaseIndex = Boss.CurrentPhase - 1;
            // A fake resets the chance to this phase's initial value instead of raising it.
            _currentFakeChance = parameterPerPhase[phaseIndex].initialFakeChance;

            var param = parameterPerPhase[phaseIndex];

            BossBase.CurrentEntity.LastingEffectHolder.RemoveDebuffs();

            RpcPlayLookSound();
            // Uses the same floored look delay as a real stumble, so a fake looks the same until
            // the ready delay ends.
            await UniTask.Delay(TimeSpan.FromSeconds(Mathf.Max(param.lookDelay - Boss.DecreasedLookDelay,
                    param.minLookDelay)),
                cancellationToken: cancellationToken);
            await Boss.WaitForRotation(cancellationToken);
            Boss.IsTargetLocked = true;

            Boss.SetReady(true);

            RpcPlayReadySound();
            await UniTask.Delay(TimeSpan.FromSeconds(param.readyDelay), cancellationToken: cancellationToken);

            Boss.SetReady(false);
            // Unlike a real stumble, a fake makes no stumble call and changes neither the
            // difficulty nor the skill count.
            Boss.IsTargetLocked = false;

            StopSkill();
        }

        public override void StopSkill()
        {
            // Also clears readiness and the target lock, so every stop, including the early exit
            // above, leaves the boss not ready and unlocked.
            base.StopSkill();
            Boss.SetReady(false);
            Boss.IsTargetLocked = false;
        }

        [ClientRpc]
        private void RpcPlayLookSound()
        {
            // Plays at the skill's position on each client, audible from 0.2 up to 30 units. The
            // other three sound RPCs differ only in the sound enum.
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Stumble_Look,
                Position = transform.position,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
        }

        [ClientRpc]
        private void RpcPlayReadySound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Stumble_Ready,
                Position = transform.position,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
        }

        [ClientRpc]
        private void RpcPlayStumbleSound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Stumble_Stumble,
                Position = transform.position,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
        }

        [ClientRpc]
        private void RpcPlayGetUpSound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Stumble_GetUp,
                Position = transform.position,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
        }

        public override bool Weaved() => true;
    }
}
