/*
 * Fires two lasers from the boss that sweep toward each other and meet, then replaces them with
 * one wider laser that turns a full circle. After the boss moves into position and enters its
 * Attack animation state, both starting lasers are placed, warned, turned on and swept for
 * firstSweepTime. They are disposed once the third laser has turned on. The third laser then spins
 * for secondSweepTime and turns off, and the server ends the skill.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.LaserBoss.Skill
{
    public sealed class LaserCrossAndMerge : LaserBossSkill
    {
        [SerializeField] private float sweepAngle = 90f;
        [SerializeField] private float firstSweepTime = 2f;
        [SerializeField] private float secondSweepTime = 4f;
        [SerializeField] private LaserOrigin laserOriginPrefab;

        private void Awake()
        {
        }

        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            await MoveToPositionType(cancellationToken);
            Boss.animator.SetBool(AnimatorHash.IsAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Attack, 0, cancellationToken);
            
            var laser1 = new LaserHandle(
                PoolManager.Get(laserOriginPrefab, transform),
                Boss.CurrentEntity,
                1f,
                1f
            );
            
            var laser2 = new LaserHandle(
                PoolManager.Get(laserOriginPrefab, transform),
                Boss.CurrentEntity,
                1f,
                1f
            );
            
            try
            {
                // With sweepAngle 90, laser1 goes from -90 to 90 and laser2 from 270 to 90. Both
                // sweeps therefore end on the same 90 degree line, where the merged laser starts.
                laser1.Origin.transform.localRotation = Quaternion.Euler(0, 0, -sweepAngle);
                laser2.Origin.transform.localRotation = Quaternion.Euler(0, 0, 180 + sweepAngle);
                
                // Only laser1 shows a warning. laser2 starts turning on without being awaited, so
                // both lasers come on together.
                await laser1.WarningAsync(cancellationToken);
                laser2.TurnOnAsync(cancellationToken).Forget();
                
                await laser1.TurnOnAsync(cancellationToken);

                LMotion.Create(-sweepAngle, sweepAngle, firstSweepTime)
                    .BindToEulerAnglesZ(laser1.Origin.transform)
                    .ToUniTask(cancellationToken)
                    .Forget();
                
                LMotion.Create(180 + sweepAngle, 180 - sweepAngle, firstSweepTime)
                    .BindToEulerAnglesZ(laser2.Origin.transform)
                    .ToUniTask(cancellationToken)
                    .Forget();
                
                // The sweeps are not awaited; this delay of the same length waits them out
                // instead.
                await UniTask.Delay(TimeSpan.FromSeconds(firstSweepTime), cancellationToken: cancellationToken);

                // The using declaration disposes the merged laser when the try block exits,
                // including on cancellation.
                using var laser3 = new LaserHandle(
                    PoolManager.Get(laserOriginPrefab, transform),
                    Boss.CurrentEntity,
                    3f,
                    1f
                );
                laser3.Origin.transform.localRotation = Quaternion.Euler(0, 0, 90);

                await laser3.TurnOnAsync(cancellationToken);
                
                // The two sweeping lasers are released only after the merged laser has finished
                // turning on, so the beam never vanishes between phases.
                laser1.Dispose();
                laser2.Dispose();

                await LMotion.Create(90f, 90f + 360f, secondSweepTime)
                    .BindToEulerAnglesZ(laser3.Origin.transform)
                    .ToUniTask(cancellationToken);

                await laser3.TurnOffAsync();

                if (NetworkServer.active)
                    StopSkill();
            }
            finally
            {
                laser1.Dispose();
                laser2.Dispose();
            }
        }
    }
}
