/*
 * Runs a laser boss attack in which the boss traces a figure-eight while beams spin around it.
 * After moving into position, the skill waits until the animator enters an Attack-tagged state. It
 * then starts laserCount evenly spaced rotating lasers as fire-and-forget tasks, and two fast
 * lasers that begin after 1 + skillDuration seconds. Meanwhile the main flow drives the boss along
 * the curve twice, first forward and then backward. Every task shares the caller's cancellation
 * token, and the finally block disposes the rotating handles however the skill ends.
 */
namespace Prototype.Boss.LaserBoss.Skill
{
    using System;
    using System.Threading;
    using Cysharp.Threading.Tasks;
    using Guirao.UltimateTextDamage;
    using Mirror;
    using Prototype.Gimmick;
    using UnityEngine;

    /// <summary>
    /// 로테이트 및 무브의 스킬
    /// </summary>
    /// <remarks>
    /// - Infinity 패턴으로 시전중간에 이동한다.
    /// - 3개의 레이저가 동시에 회전하게 할 것이다. 3초에 돌겠끔
    /// - 2.5초 이후 1초 동안 공격 (Attack1 애니메이션)
    /// - 공격 시작 후 3초간 빠른 시간으로 회전
    /// </remarks>
    public class LaserRotateAndMove2 : LaserBossSkill
    {
        /// <summary>
        /// 동시에 회전할 레이저 개수
        /// </summary>
        [SerializeField] private int laserCount = 3;
        /// <summary>
        /// 초당 회전 속도 (120 = 3초에 한 바퀴)
        /// </summary>
        [SerializeField] private float rotationSpeedPerSec = 90f;
        /// <summary>
        /// 무한대 패턴 이동 시간(초)
        /// </summary>
        [SerializeField] private float skillDuration = 5f;
        /// <summary>
        /// 무한대 이동 스피드
        /// </summary>
        [SerializeField] private float infinityMoveSpeed = 1f;
        /// <summary>
        /// 무한대 이동 범위(스케일)
        /// </summary>
        [SerializeField] private float infinityScale = 2f;
        /// <summary>
        /// 빠른 레이저의 넓이
        /// </summary>
        [SerializeField] private float fastLaserWidth = 1f;
        /// <summary>
        /// 빠른 레이저의 시간
        /// </summary>
        [SerializeField] private float fastLaserDuration = 3f;
        /// <summary>
        /// 빠른 레이저 회전 스피드
        /// </summary>
        [SerializeField] private float fastLaserRotationSpeed = 180f;
        /// <summary>
        /// 빠른 레이저의 원점 프리팹
        /// </summary>
        [SerializeField] private LaserOrigin laserOriginPrefab;

        /// <summary>
        /// Steps run in a fixed order: reposition, raise IsAttacking, then block until an
        /// Attack-tagged state is entered. The lasers and the movement therefore start on the
        /// attack animation, not on the trigger.
        /// </summary>
        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            // 포지션 이동
            await MoveToPositionType(cancellationToken);
            
            Boss.animator.SetBool(AnimatorHash.IsAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Attack, cancellationToken: cancellationToken);
            // Captured once, so both figure-eight passes are centred on the bound's centre rather
            // than on the boss's moving position.
            Vector2 startPosition = WorldBound.Center;
            // Covers the 1 s pause plus the two movement passes. With the default skillDuration of
            // 5 this gives 5 * 2 + 1 = 11 s of rotation.
            float totalSkillDuration = skillDuration * 2 + 1;

            // 회전 레이저 3개 생성
            LaserHandle[] rotatingHandles = new LaserHandle[laserCount];

            try
            {
                // 회전 레이저 생성
                for (int i = 0; i < laserCount; i++)
                {
                    // A per-iteration copy, because the lambda below outlives the iteration and
                    // would otherwise capture the shared loop variable.
                    int i1 = i;
                    rotatingHandles[i1] = new LaserHandle(PoolManager.Get(laserOriginPrefab, parent: Boss.transform), Boss.CurrentEntity);
                    // Not awaited, so all rotating lasers warn and fire together while this method
                    // carries on to the fast lasers and the movement.
                    UniTask.Void(async token =>
                    {
                        // Spaces the beams evenly. With laserCount 3 they sit at 0, 120 and 240
                        // degrees.
                        rotatingHandles[i1].Origin.transform.localRotation = Quaternion.Euler(0, 0, 360f / laserCount * i1);

                        // 경고
                        await rotatingHandles[i1].WarningAsync(token);

                        // 발사
                        await rotatingHandles[i1].TurnOnAsync(token);

                        // 3개의 레이저가 회전하며 발사
                        try
                        {
                            float laserElapsed = 0f;

                            // This clock starts only after the warning and turn-on finish, so it
                            // runs independently of the movement loop's clock.
                            while (laserElapsed < totalSkillDuration)
                            {
                                token.ThrowIfCancellationRequested();

                                float deltaTime = Time.deltaTime;
                                laserElapsed += deltaTime;

                                // 페이드 인 (0 ~ 0.5초)
                                float fadeMultiplier = 1f;
                                // Scales the rotation step, so the spin ramps up from rest. At
                                // 0.25 s the multiplier is 0.25 / 0.5 = 0.5.
                                if (laserElapsed < 0.5f)
                                {
                                    fadeMultiplier = laserElapsed / 0.5f;
                                }
                                // 페이드 아웃 (totalSkillDuration - 0.5초 ~ totalSkillDuration)
                                else if (laserElapsed > totalSkillDuration - 0.5f)
                                {
                                    // This is the mirror ramp down. With a total of 11 s, at 10.75
                                    // s the multiplier is (11 - 10.75) / 0.5 = 0.5, and it reaches
                                    // 0 at the end.
                                    fadeMultiplier = (totalSkillDuration - laserElapsed) / 0.5f;
                                }
                                
                                // Reverses the spin once 1 + skillDuration seconds have passed,
                                // the same offset the main flow uses for its 1 s pause plus the
                                // first pass. With defaults this is 6 s.
                                float rotationDirection = laserElapsed > 1f + skillDuration ? -1f : 1f;
                                rotatingHandles[i1].Origin.transform.Rotate(0, 0,
                                    rotationSpeedPerSec * deltaTime * rotationDirection * fadeMultiplier);

                                // Advances one frame per iteration, so the rotation is frame-rate
                                // scaled through Time.deltaTime.
                                await UniTask.Yield(token);
                            }

                            // Reached only on normal completion. If the task is cancelled, the
                            // exception is swallowed here and the handle is left to the outer
                            // finally's Dispose.
                            await rotatingHandles[i1].TurnOffAsync();
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }, cancellationToken);
                }

                // The first fast laser waits the same 1 + skillDuration seconds as the reversal
                // point, then warns, fires and spins. The using declaration disposes its handle
                // when the lambda exits.
                UniTask fastLaser1Task = UniTask.RunOnThreadPool(async () =>
                {
                    // The outer try absorbs cancellation during the wait, the warning or the
                    // turn-on. The inner try absorbs cancellation while spinning.
                    try
                    {
                        // 첫 번째 무한대 이동 종료 대기
                        await UniTask.WaitForSeconds(1f + skillDuration, cancellationToken: cancellationToken);

                        // 빠른 레이저 생성
                        using LaserHandle fastLaser1 = new LaserHandle(PoolManager.Get(laserOriginPrefab, parent: Boss.transform), Boss.CurrentEntity, 2, fastLaserWidth);
                    
                        // Starts at 0 degrees, opposite the second fast laser's 180, so the pair
                        // point in opposite directions.
                        fastLaser1.Origin.transform.localRotation = Quaternion.Euler(0, 0, 0);
                        fastLaser1.Origin.maxDistance = 50f;

                        // 경고
                        await fastLaser1.WarningAsync(cancellationToken);

                        // 발사
                        await fastLaser1.TurnOnAsync(cancellationToken);
                        
                        // 빠르게 회전
                        try
                        {
                            float fastElapsed = 0f;
                            // Spins for skillDuration seconds. Each frame's step is
                            // fastLaserRotationSpeed * deltaTime, scaled by the factor
                            // CalculateAcceleratedSpeed returns for the elapsed time.
                            while (fastElapsed < skillDuration)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                float fastDeltaTime = Time.deltaTime;
                                fastElapsed += fastDeltaTime;

                                float speed = CalculateAcceleratedSpeed(fastElapsed, skillDuration);
                                fastLaser1.Origin.transform.Rotate(0, 0, fastLaserRotationSpeed * fastDeltaTime * speed);
                                await UniTask.Yield(cancellationToken);
                            }
                            
                            await fastLaser1.TurnOffAsync();
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    catch (OperationCanceledException e)
                    {
                        // ignored
                    }
                });

                // The second fast laser is identical to the first apart from its 180-degree
                // starting angle.
                UniTask fastLaser2Task = UniTask.RunOnThreadPool(async () =>
                {
                    try
                    {
                        // 첫 번째 무한대 이동 종료 대기
                        await UniTask.WaitForSeconds(1f + skillDuration, cancellationToken: cancellationToken);

                        // 빠른 레이저 생성
                        using LaserHandle fastLaser2 = new LaserHandle(
                            PoolManager.Get(laserOriginPrefab, parent: Boss.transform), Boss.CurrentEntity, 2,
                            fastLaserWidth);

                        fastLaser2.Origin.transform.localRotation = Quaternion.Euler(0, 0, 180);
                        fastLaser2.Origin.maxDistance = 50f;

                        // 경고
                        await fastLaser2.WarningAsync(cancellationToken);

                        // 발사
                        await fastLaser2.TurnOnAsync(cancellationToken);

                        // 빠르게 회전
                        try
                        {
                            float fastElapsed = 0f;
                            while (fastElapsed < skillDuration)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                float fastDeltaTime = Time.deltaTime;
                                fastElapsed += fastDeltaTime;

                                float speed = CalculateAcceleratedSpeed(fastElapsed, skillDuration);
                                fastLaser2.Origin.transform.Rotate(0, 0, fastLaserRotationSpeed * fastDeltaTime * speed);
                                await UniTask.Yield(cancellationToken);
                            }

                            await fastLaser2.TurnOffAsync();
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    catch (OperationCanceledException e)
                    {
                        // ignored
                    }
                });


                // 공격 시작 후 1초간 무한대 패턴으로 이동 + 3개 레이저 회전
                // 오른쪽 방향으로 무한대 이동 (한 바퀴)
                
                await UniTask.WaitForSeconds(1f, cancellationToken: cancellationToken);
                // The move flag is raised only after the 1 s pause, so the boss holds still while
                // the rotating beams fade in.
                BossAnimator.SetBool(BossMove.IsMove, true);
                
                float elapsed = 0f;
                // At t = π/4, 2t = π/2, so cos = 0 and sin = 1, giving x = 0 and y = 0. The curve
                // therefore starts at its crossing point, exactly at startPosition.
                float t = Mathf.PI / 4;

                while (elapsed < skillDuration)
                {
                    float deltaTime = Time.deltaTime;
                    elapsed += deltaTime;

                    // Each frame, t advances by deltaTime * infinityMoveSpeed, scaled by
                    // CalculateAcceleratedSpeed's factor, so the boss's pace along the curve
                    // changes over the pass.
                    float speed = CalculateAcceleratedSpeed(elapsed, skillDuration, 0.5f);
                    t += deltaTime * infinityMoveSpeed * speed;

                    float cos = Mathf.Cos(2f * t);
                    float sin = Mathf.Sin(2f * t);
                    // These lines trace a lemniscate of Bernoulli in the angle 2t, scaled by
                    // infinityScale. For example, at 2t = 0 the point is (2, 0) with the default
                    // scale, the right tip. The denominator is at least 1, so it never divides by
                    // zero.
                    float denominator = 1f + sin * sin;
                    float x = infinityScale * cos / denominator;
                    float y = infinityScale * sin * cos / denominator;

                    Vector3 targetPosition = (Vector3)startPosition + new Vector3(x, y, 0f);
                    // The position is written directly every frame, overriding any other movement
                    // of the boss during the pass.
                    Boss.transform.position = targetPosition;

                    await UniTask.Yield(cancellationToken);
                }

                // 왼쪽 방향으로 무한대 이동 (한 바퀴)
                elapsed = 0f;

                while (elapsed < skillDuration)
                {
                    float deltaTime = Time.deltaTime;
                    elapsed += deltaTime;

                    float speed = CalculateAcceleratedSpeed(elapsed, skillDuration, 0.5f);
                    // Decreasing t retraces the curve backward from wherever the first pass
                    // stopped, so the boss returns along the same path.
                    t -= deltaTime * infinityMoveSpeed * speed;

                    float cos = Mathf.Cos(2f * t);
                    float sin = Mathf.Sin(2f * t);
                    float denominator = 1f + sin * sin;
                    float x = infinityScale * cos / denominator;
                    float y = infinityScale * sin * cos / denominator;

                    Vector3 targetPosition = (Vector3)startPosition + new Vector3(x, y, 0f);
                    Boss.transform.position = targetPosition;

                    await UniTask.Yield(cancellationToken);
                }

                // 빠른 레이저 종료 대기
                await UniTask.WhenAll(fastLaser1Task, fastLaser2Task);
                // This waits for both fast lasers, then one more second. The rotating lasers keep
                // running on their own clock meanwhile.
                await UniTask.WaitForSeconds(1f, cancellationToken: cancellationToken);
            }
            finally
            {
                // 회전 레이저 정리
                for (int i = 0; i < laserCount; i++)
                {
                    // Runs on completion, cancellation or exception. It can dispose a handle whose
                    // rotation task is still looping.
                    rotatingHandles[i].Dispose();
                }
            }
            
            // Only the server instance calls StopSkill. When cancelled, the exception propagates
            // past this line and it is not reached.
            if (NetworkServer.active) StopSkill();
        }

        /// <summary>
        /// Always returns true, with no condition.
        /// </summary>
        public override bool Weaved()
        {
            return true;
        }
    }
}
