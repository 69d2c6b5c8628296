/*
 * Runs a timed barrage of lasers that fan out from a fixed firing point while one wedge of angles
 * stays free of beams. The side that calls Skill picks a seed and a safe angle and sends them to
 * clients, so each client's own System.Random yields the same angle sequence. The attack then
 * fires evenly spaced groups of beams at random angles, two per group before phase2StartTime and
 * four after, at a rate read from shotPerSecondCurve. A climax then walks single beams once around
 * the full circle. Every beam goes through FireSingleLaserAsync, which skips the safe wedge,
 * widens with elapsed time and disposes its handle when done.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Prototype.Boss.LaserBoss.Skill
{
    public sealed class LaserRandomPopShots : LaserBossSkill
    {
        [Header("Skill Timings")]
        [SerializeField]
        private float duration = 9f;

        [SerializeField]
        private Vector2 widthRange = new(0.5f, 1f);

        [SerializeField]
        private float safeAngleRange = 60f;

        [SerializeField]
        private float phase2StartTime = 4f; // 2페이즈 시작

        [SerializeField]
        private float climaxStartTime = 8f; // 3페이즈(클라이맥스) 시작

        [Header("Pattern Settings")]
        [Tooltip("시간 흐름(x)에 따른 초당 발사 횟수(y)")]
        [SerializeField]
        private AnimationCurve shotPerSecondCurve = AnimationCurve.Linear(0f, 2f, 1f, 6f);

        [SerializeField]
        private int climaxTotalShots = 24;

        [Header("Prefab")]
        [SerializeField]
        private LaserOrigin laserOriginPrefab;

        [SerializeField]
        private Transform shotTransform;

        [SerializeField]
        private float singleLaserDuration;

        private System.Random _random;
        private float _startTime;
        private float _safeZoneCenterAngle;

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, an awakened boss can use this skill at any
        /// time; otherwise it needs a skill counter of at least three and layer 0 in an Idle-tagged
        /// state.
        /// </summary>
        public override bool IsAttackable =>
            Boss.SkillCounter >= 3 && Boss.stateEventProxy.GetCurrentTagHash(0) == AnimatorHash.Idle ||
            Boss.IsAwakened;

        private void Awake()
        {
        }

        protected override UniTask Skill(CancellationToken cancellationToken)
        {
            Boss.ResetSkillCounter();
            // Both values come from Unity's Random on the calling side; only the seed and the safe
            // angle cross the network, not the individual shot angles.
            RpcSetState(Random.Range(0, int.MaxValue), Random.Range(0f, 360f));
            return base.Skill(cancellationToken);
        }

        [ClientRpc]
        private void RpcSetState(int seed, float safeZoneCenterAngle)
        {
            _random = new(seed);
            _safeZoneCenterAngle = safeZoneCenterAngle;
        }

        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            await MoveToPositionType(cancellationToken); //지정된 위치 타입으로 이동

            Boss.animator.SetBool(AnimatorHash.IsUltimateAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Attack, 0, cancellationToken);

            // If the state RPC has not set _random yet, there is no shared random sequence, so the
            // skill ends here instead of firing angles that would differ between machines.
            if (_random is null)
            {
                StopSkill();
                return;
            }

            // _startTime is the reference FireSingleLaserAsync uses for beam width, while
            // elapsedTime below only drives the phases and the firing rate.
            _startTime = Time.time;
            float elapsedTime = 0f;

            // 1단계 & 2단계: 가변 발사 구간
            while (elapsedTime < climaxStartTime)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // 경과 시간 비율 (0f ~ 1f)
                float elapsedRatio = elapsedTime / climaxStartTime;

                // 곡선(Curve)에서 현재 비율에 해당하는 초당 발사 횟수(Y값) 읽기
                float shotsPerSecond = shotPerSecondCurve.Evaluate(elapsedRatio);

                // Each iteration draws exactly one value, so machines with the same seed stay in
                // step as long as they run the same number of iterations.
                int randomAngle = _random.Next(0, 360);

                // 2단계 페이즈 구분을 위해 elapsedTime 값을 체크합니다.
                if (elapsedTime < phase2StartTime)
                {
                    // 1페이즈: 패턴 2줄기로 발사
                    FireLaserPatternAsync(randomAngle, 2, cancellationToken).Forget();
                }
                else
                {
                    // 2페이즈: 패턴 4줄기로 발사
                    FireLaserPatternAsync(randomAngle, 4, cancellationToken).Forget();
                }

                if (shotsPerSecond > 0)
                {
                    // 다음 발사까지의 대기 시간(interval) 계산
                    TimeSpan delay = TimeSpan.FromSeconds(1.0f / shotsPerSecond);
                    // With the default curve (2 to 6 shots per second) and climaxStartTime 8, at
                    // elapsedTime 4 the ratio is 0.5, the rate is 4 and the wait is 0.25 s.
                    await UniTask.Delay(delay, cancellationToken: cancellationToken);
                    // The clock advances by the planned delay, not by measured time, so the phase
                    // switch and the curve position follow the schedule even when frames run long.
                    elapsedTime += (float)delay.TotalSeconds;
                }
                else
                {
                    // A zero or negative rate gives no usable interval, so the loop fires a
                    // pattern every frame and counts real frame time instead.
                    await UniTask.Yield(cancellationToken: cancellationToken);
                    elapsedTime += Time.deltaTime;
                }
            }

            // 3단계: 클라이맥스 - 전방위 레이저
            float remainingTime = duration - climaxStartTime;
            // With duration 9, climaxStartTime 8 and 24 shots, the last second is split into gaps
            // of about 0.042 s and angleStep is 15°, so the beams walk 0°, 15°, up to 345°.
            float delayPerShot = remainingTime / climaxTotalShots;
            float angleStep = 360f / climaxTotalShots;

            for (int i = 0; i < climaxTotalShots; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                float currentAngle = i * angleStep;

                FireSingleLaserAsync(currentAngle, cancellationToken).Forget();
                await UniTask.Delay(TimeSpan.FromSeconds(delayPerShot), cancellationToken: cancellationToken);
            }

            // -------------------------------------------------------------------
            // 4. 레이저 종료 대기
            // -------------------------------------------------------------------
            // 잔여 레이저 표시가 있을 가능성이 높으므로 기존 대기시간 유지
            await UniTask.Delay(TimeSpan.FromSeconds(singleLaserDuration + 2f), cancellationToken: cancellationToken);

            // Ending the skill and the groggy call happen only on the server; clients just finish
            // the wait and return.
            if (NetworkServer.active)
            {
                StopSkill();
            }

            if (NetworkServer.active && !Boss.IsAwakened)
            {
                Boss.GoGoGroggy();
            }
        }

        /// <summary>
        /// Fires count beams spread evenly from baseAngle, e.g. count 4 at 30° gives 30°, 120°,
        /// 210° and 300°, and waits for all of them; cancellation is swallowed because callers
        /// start this with Forget.
        /// </summary>
        private async UniTaskVoid FireLaserPatternAsync(float baseAngle, int count,
            CancellationToken cancellationToken)
        {
            if (count <= 0)
            {
                return;
            }

            float angleStep = 360f / count;
            UniTask[] tasks = new UniTask[count];

            try
            {
                for (int i = 0; i < count; i++)
                {
                    float angle = baseAngle + i * angleStep;
                    tasks[i] = FireSingleLaserAsync(angle, cancellationToken);
                }

                await UniTask.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async UniTask FireSingleLaserAsync(float angle, CancellationToken cancellationToken)
        {
            // DeltaAngle gives the shortest signed difference, so the safe wedge works across the
            // 0°/360° seam: with a centre of 350° and a range of 60, angles strictly between 320°
            // and 20° are skipped.
            if (Mathf.Abs(Mathf.DeltaAngle(angle, _safeZoneCenterAngle)) < safeAngleRange * .5f)
            {
                return;
            }

            // This sum equals duration, so t runs from 0 at the pattern start to 1 at its end;
            // Mathf.Lerp clamps t, keeping the width within widthRange. With duration 9 and the
            // default range, a beam fired at 4.5 s is 0.75 wide.
            float totalPatternDuration = climaxStartTime + (duration - climaxStartTime);
            float t = (Time.time - _startTime) / totalPatternDuration;
            LaserHandle handle = new(PoolManager.Get(laserOriginPrefab, transform),
                Boss.CurrentEntity, Mathf.Lerp(widthRange.x, widthRange.y, t), .4f);
            try
            {
                handle.Origin.transform.position = shotTransform.position;
                handle.Origin.transform.localRotation = Quaternion.Euler(0, 0, angle);
                await handle.WarningAsync(cancellationToken);
                await handle.TurnOnAsync(cancellationToken);
                await UniTask.Delay(TimeSpan.FromSeconds(singleLaserDuration), cancellationToken: cancellationToken);
                await handle.TurnOffAsync();
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on completion, on swallowed cancellation and on any other exception alike.
                handle.Dispose();
            }
        }
    }
}
