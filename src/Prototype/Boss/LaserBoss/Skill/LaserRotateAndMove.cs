/*
 * Spins several beams around the boss while moving the boss along a figure-eight path centred on
 * WorldBound.Center. After moving to its start position and entering the attack state, it creates
 * one handle per beam under the boss transform and launches a fire-and-forget task for each that
 * warns, turns on, rotates for skillDuration and turns off. Meanwhile the main flow waits a
 * second, moves the boss for skillDuration, waits another second and finally disposes every handle
 * before the server stops the skill.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using Unity.Mathematics;
using UnityEngine;

namespace Prototype.Boss.LaserBoss.Skill
{
    public class LaserRotateAndMove : LaserBossSkill
    {
        [SerializeField]
        private int laserCount = 3;

        [SerializeField]
        private float rotationSpeedPerSec = 90;

        [SerializeField]
        private float skillDuration = 5;

        [SerializeField]
        private float infinityMoveSpeed = 1;

        [SerializeField]
        private float infinityScale = 2;

        [SerializeField]
        private bool isMove = true;

        [SerializeField]
        private LaserOrigin laserOriginPrefab;

        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            await MoveToPositionType(cancellationToken);
            //지정된 위치 타입으로 이동

            Boss.animator.SetBool(AnimatorHash.IsAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Attack, 0, cancellationToken);

            Vector2 startPosition = WorldBound.Center;

            LaserHandle[] handles = new LaserHandle[laserCount];
            try
            {
                for (int i = 0; i < laserCount; i++)
                {
                    // The for variable i is shared by all iterations, so each local function
                    // captures its own copy li; without it every task could read the final index.
                    int li = i;
                    handles[li] = new LaserHandle(PoolManager.Get(laserOriginPrefab, Boss.transform),
                        Boss.CurrentEntity);
                    UniTask.Void(RunSpinningLaser, cancellationToken);
                    continue;

                    async UniTaskVoid RunSpinningLaser(CancellationToken token)
                    {
                        // Beams start evenly spaced around the circle, e.g. three beams at 0°,
                        // 120° and 240°.
                        handles[li].Origin.transform.localRotation = Quaternion.Euler(0, 0, 360f / laserCount * li);
                        await handles[li].WarningAsync(token);
                        await handles[li].TurnOnAsync(token);

                        try
                        {
                            float laserElapsed = 0;
                            while (laserElapsed < skillDuration)
                            {
                                token.ThrowIfCancellationRequested();
                                float deltaTime = Time.deltaTime;
                                laserElapsed += deltaTime;
                                // Each beam counts time from its own turn-on, so its spin is
                                // scaled by CalculateAcceleratedSpeed for that beam's elapsed
                                // time, not the movement's.
                                float curveSpeed = CalculateAcceleratedSpeed(laserElapsed, skillDuration);
                                handles[li].Origin.transform.Rotate(0, 0,
                                    deltaTime * rotationSpeedPerSec * curveSpeed);

                                await UniTask.Yield(token);
                            }

                            await handles[li].TurnOffAsync();
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }

                await UniTask.WaitForSeconds(1, cancellationToken: cancellationToken);

                BossAnimator.SetBool(BossMove.IsMove, true);

                float elapsed = 0;
                // Starting at π/4 makes 2·angle equal π/2, where cos is 0, so x and y are both 0
                // and the boss begins at the crossing point of the figure eight, exactly at
                // startPosition.
                float angle = math.PI * .25f;

                while (elapsed < skillDuration)
                {
                    float deltaTime = Time.deltaTime;
                    elapsed += deltaTime;

                    float curveSpeed = CalculateAcceleratedSpeed(elapsed, skillDuration);

                    angle += deltaTime * infinityMoveSpeed * curveSpeed;

                    float cos = Mathf.Cos(2 * angle);
                    float sin = Mathf.Sin(2 * angle);
                    // These lines trace a lemniscate of Bernoulli with parameter 2·angle: at cos 1
                    // and sin 0 the boss sits infinityScale to the right of the centre, so
                    // infinityScale is the half-width of the path.
                    float denom = 1f + sin * sin;

                    float x = infinityScale * cos / denom;
                    float y = infinityScale * sin * cos / denom;

                    Vector3 newPos = (Vector3)startPosition + new Vector3(x, y);

                    Boss.transform.position = newPos;

                    await UniTask.Yield(cancellationToken);
                }

                await UniTask.WaitForSeconds(1, cancellationToken: cancellationToken);
            }
            finally
            {
                // The finally runs both on normal completion and on cancellation, so every handle
                // is disposed either way.
                for (int i = 0; i < laserCount; i++)
                {
                    handles[i].Dispose();
                }
            }

            // Only the server ends the skill; clients just return after the movement.
            if (NetworkServer.active)
            {
                StopSkill();
            }
        }
    }
}
