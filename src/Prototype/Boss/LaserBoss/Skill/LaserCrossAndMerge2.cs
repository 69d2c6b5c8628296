/*
 * Runs a four-laser version of the cross-and-merge attack. After the boss moves and enters its
 * Attack state, four lasers warn together, turn on and sweep in pairs toward two opposite lines.
 * Two wider lasers on those lines then turn on, the four narrow ones are disposed, and the wide
 * pair spins a full circle while staying 180 degrees apart. The wide pair turns off together and
 * the server ends the skill. The narrow handles are disposed again in the finally on every exit.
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
    public sealed class LaserCrossAndMerge2 : LaserBossSkill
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
            
            var laser3 = new LaserHandle(
                PoolManager.Get(laserOriginPrefab, transform),
                Boss.CurrentEntity,
                1f,
                1f
            );
            
            var laser4 = new LaserHandle(
                PoolManager.Get(laserOriginPrefab, transform),
                Boss.CurrentEntity,
                1f,
                1f
            );
            
            try
            {
                // With sweepAngle 90 the starts are -90, 270, 90 and 90. laser1 and laser2 close
                // on 90, while laser3 and laser4 spread from 90 to -90 and 270, which are the same
                // line. The sweeps therefore end on the vertical at 90 and 270.
                laser1.Origin.transform.localRotation = Quaternion.Euler(0, 0, -sweepAngle);
                laser2.Origin.transform.localRotation = Quaternion.Euler(0, 0, 180 + sweepAngle);
                laser3.Origin.transform.localRotation = Quaternion.Euler(0, 0, sweepAngle);
                laser4.Origin.transform.localRotation = Quaternion.Euler(0, 0, 180 - sweepAngle);
                
                // All four warnings run at the same time, and no laser turns on until every
                // warning has finished.
                var laser1Warning = laser1.WarningAsync(cancellationToken);
                var laser2Warning = laser2.WarningAsync(cancellationToken);
                var laser3Warning = laser3.WarningAsync(cancellationToken);
                var laser4Warning = laser4.WarningAsync(cancellationToken);
                await UniTask.WhenAll(laser1Warning, laser2Warning, laser3Warning, laser4Warning);
                
                // Three lasers start turning on unawaited while laser1's turn-on is awaited, so
                // the sweeps begin once laser1 is on.
                laser2.TurnOnAsync(cancellationToken).Forget();
                laser3.TurnOnAsync(cancellationToken).Forget();
                laser4.TurnOnAsync(cancellationToken).Forget();
                await laser1.TurnOnAsync(cancellationToken);
                
                LMotion.Create(-sweepAngle, sweepAngle, firstSweepTime)
                    .BindToEulerAnglesZ(laser1.Origin.transform)
                    .ToUniTask(cancellationToken)
                    .Forget();
                
                LMotion.Create(180 + sweepAngle, 180 - sweepAngle, firstSweepTime)
                    .BindToEulerAnglesZ(laser2.Origin.transform)
                    .ToUniTask(cancellationToken)
                    .Forget();
                
                LMotion.Create(sweepAngle, -sweepAngle, firstSweepTime)
                    .BindToEulerAnglesZ(laser3.Origin.transform)
                    .ToUniTask(cancellationToken)
                    .Forget();
                
                LMotion.Create(180 - sweepAngle, 180 + sweepAngle, firstSweepTime)
                    .BindToEulerAnglesZ(laser4.Origin.transform)
                    .ToUniTask(cancellationToken)
                    .Forget();
                
                // The sweep motions are not awaited, so this wait of equal length is what holds
                // the next phase until they end.
                await UniTask.WaitForSeconds(firstSweepTime, cancellationToken: cancellationToken);

                using var laser1Large = new LaserHandle(
                    PoolManager.Get(laserOriginPrefab, transform),
                    Boss.CurrentEntity,
                    3f,
                    1f
                );
                using var laser2Large = new LaserHandle(
                    PoolManager.Get(laserOriginPrefab, transform),
                    Boss.CurrentEntity,
                    3f,
                    1f
                );
                // The wide lasers sit on the two lines where the sweeps ended.
                laser1Large.Origin.transform.localRotation = Quaternion.Euler(0, 0, 90);
                laser2Large.Origin.transform.localRotation = Quaternion.Euler(0, 0, 270);
                
                // Both turn-ons run together. Awaiting both before disposing keeps the narrow
                // lasers on until the wide ones are up.
                var laser2Task = laser2Large.TurnOnAsync(cancellationToken);
                await laser1Large.TurnOnAsync(cancellationToken);
                await laser2Task;

                laser1.Dispose();
                laser2.Dispose();
                laser3.Dispose();
                laser4.Dispose();

                var laser1Move = LMotion.Create(90f, 90f + 360f, secondSweepTime)
                    .BindToEulerAnglesZ(laser1Large.Origin.transform)
                    .ToUniTask(cancellationToken);
                
                // Starts 180 degrees ahead of laser1Large (270 to 630, against 90 to 450) and
                // covers the same 360, so the pair stays opposite all the way round.
                var laser2Move = LMotion.Create(90f + 180f, 90f + 360f + 180f, secondSweepTime)
                    .BindToEulerAnglesZ(laser2Large.Origin.transform)
                    .ToUniTask(cancellationToken);
                
                await UniTask.WhenAll(laser1Move, laser2Move);
                
                // The turn-offs also overlap. The using declarations dispose both wide handles
                // when the try block exits.
                var laser2Off = laser2Large.TurnOffAsync();
                await laser1Large.TurnOffAsync();
                await laser2Off;

                if (NetworkServer.active)
                    StopSkill();
            }
            finally
            {
                laser1.Dispose();
                laser2.Dispose();
                laser3.Dispose();
                laser4.Dispose();
            }
        }
    }
}
