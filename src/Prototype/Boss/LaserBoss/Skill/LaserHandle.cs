/*
 * A value type that drives one pooled LaserOrigin through its life. The constructor sets damage
 * from the owner's attack stat, hides the beam with zero width and no damage, and starts a looping
 * sound. WarningAsync or WarningFollowAsync shows a telegraph, TurnOnAsync enables damage and
 * tweens length and width up, TurnOffAsync fades the width to zero, and Dispose returns the origin
 * to the pool. Copies share the same Origin and sound objects, but Dispose nulls Origin only in
 * the copy it is called on.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using Utils;

namespace Prototype.Boss.LaserBoss.Skill
{
    public struct LaserHandle
        : System.IDisposable
    {
        public LaserOrigin Origin;
        public readonly float Width;

        public LaserHandle(LaserOrigin laserOrigin, LivingEntity owner, float width = 1, float damageMultiplier = 1)
        {
            Origin = laserOrigin;
            // Damage is AttackDamage × damageMultiplier, and LaserOrigin.Init then multiplies by
            // its own damageMultiplier. An attack of 10 with the defaults gives 10 × 1 × 2 = 20
            // per tick.
            Origin.Init(owner, owner.Stat.AttackDamage.Value * damageMultiplier);
            Origin.isCanDamage = false;
            // Zero width collapses the origin's path to a single hidden point until TurnOnAsync
            // widens it.
            Origin.width = 0;
            Origin.gameObject.SetActive(true);
            Width = width;

            _laserSound = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Laser_LaserLoop,
                Position = Origin.transform.position,
                Volume = 0.1f,
                MinDistance = 30,
                FollowTarget = Origin.transform,
                IsFollowTarget = true,
                Loop = true
            });
        }

        public SoundObject _laserSound;

        public async UniTask TurnOnAsync(CancellationToken token)
        {
            Origin.isCanDamage = true;
            // Tweens the length from 0 to the current maxDistance over maxDistance/100 seconds,
            // which grows the beam at 100 units per second: a 100-unit beam takes 1 s. The motion
            // is tied to the origin's lifetime.
            LMotion.Create(0f, Origin.maxDistance, Origin.maxDistance / 100f)
                .Bind(Origin, (v, o) => o.maxDistance = v)
                .AddTo(Origin);

            // The width reaches the stored Width in 0.1 s with an OutExpo ease.
            LMotion.Create(0f, Width, 0.1f)
                .WithEase(Ease.OutExpo)
                .Bind(Origin, (v, o) => o.width = v)
                .AddTo(Origin);

            // The caller resumes after 0.15 s. A long beam's length tween may still be running at
            // that point.
            await UniTask.WaitForSeconds(0.15f, cancellationToken: token);
        }

        [ClientRpc]
        public void RpcStopLaserSound()
        {
            // Stops the loop sound started in the constructor. The null-conditional skips the call
            // when there is no sound object.
            _laserSound?.StopSound();
        }

        public async UniTask TurnOffAsync()
        {
            // Damage and LaserHit calls stop at once, while the visible width fades to 0 over 1 s
            // with InExpo. maxDistance is left as it is.
            Origin.isCanDamage = false;
            RpcStopLaserSound();
            await LMotion.Create(Origin.width, 0f, 1)
                .WithEase(Ease.InExpo)
                .Bind(Origin, (v, o) => o.width = v)
                .ToUniTask();
        }


        public void Dispose()
        {
            RpcStopLaserSound();
            // The null guard makes a second Dispose on the same copy release nothing.
            if (Origin == null) return;
            PoolManager.Release(Origin);
            Origin = null;
        }

        public void SetLine(Vector2 start, Vector2 end)
        {
            var dir = end - start;
            var length = dir.magnitude;
            Origin.transform.position = start;
            // The up vector is pointed along dir, and the extra 90° about Z then turns the right
            // axis, which is the beam axis, onto dir. The beam ends at end unless something blocks
            // it first.
            Origin.transform.rotation = Quaternion.LookRotation(Vector3.forward, dir);
            Origin.transform.Rotate(new(0, 0, 90));
            Origin.maxDistance = length;
        }

        public void LookAt(Vector2 target)
        {
            var direction = target - (Vector2)Origin.transform.position;
            // The Z angle from Atan2 points the right axis at the target, so a target straight
            // above gives 90°.
            var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            Origin.transform.rotation = Quaternion.Euler(0, 0, angle);
        }

        public async UniTask WarningAsync(CancellationToken token)
        {
            var warning = PoolManager.Get(Origin.warningPrefab, Origin.transform);
            RpcPlayLaserChargeSound();
            warning.IgnoreCollider = Origin.IgnoreCollider;
            warning.gameObject.SetActive(true);
            // The warning is parented to the origin with its rotation reset so it lines up with
            // the beam axis. The finally block returns it to the pool even when the token cancels.
            warning.transform.localRotation = Quaternion.identity; // Reset rotation 
            try
            {
                await warning.ShowAsync(Origin.maxDistance, Width, token);
            }
            finally
            {
                if (warning != null)
                {
                    warning.IgnoreCollider = null;
                    PoolManager.Release(warning);
                }
            }
        }

        [ClientRpc]
        private void RpcPlayLaserChargeSound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Laser_Charge,
                Position = Origin.transform.position,
                Volume = 0.4f,
                MinDistance = 30,
                FollowTarget = Origin.transform,
                IsFollowTarget = true
            });
        }

        /// <summary>
        /// Shows the warning without awaiting it while turning the origin toward target for
        /// timeSec, limited to maxRotationSpeedDegPerSec. At 90°/s and a 0.02 s frame, each frame
        /// can turn at most 1.8°.
        /// </summary>
        public async UniTask WarningFollowAsync(Transform target, float timeSec,
            float maxRotationSpeedDegPerSec, CancellationToken cancellationToken)
        {
            var warning = PoolManager.Get(Origin.warningPrefab, Origin.transform);
            RpcPlayLaserChargeSound();
            warning.IgnoreCollider = Origin.IgnoreCollider;
            warning.gameObject.SetActive(true);

            try
            {
                warning.time = timeSec;
                warning.ShowAsync(Origin.maxDistance, Width, cancellationToken);

                var originTransform = Origin.transform;
                var elapsed = 0f;

                while (elapsed < timeSec && !cancellationToken.IsCancellationRequested)
                {
                    var deltaTime = Time.deltaTime;
                    elapsed += deltaTime;

                    // While the target is missing, time keeps running without any rotation.
                    if (target == null)
                    {
                        await UniTask.Yield(cancellationToken);
                        continue;
                    }

                    var dir = target.position - originTransform.position;
                    var targetAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                    var currentAngle = originTransform.eulerAngles.z;
                    // DeltaAngle takes the shorter way round, so going from 350° to 10° turns
                    // +20°, not −340°.
                    var deltaAngle = Mathf.DeltaAngle(currentAngle, targetAngle);

                    var maxDelta = maxRotationSpeedDegPerSec * deltaTime;
                    var clampedDelta = Mathf.Clamp(deltaAngle, -maxDelta, maxDelta);
                    var nextAngle = currentAngle + clampedDelta;

                    originTransform.rotation = Quaternion.Euler(0, 0, nextAngle);
                    await UniTask.Yield(cancellationToken);
                }
            }
            finally
            {
                warning.IgnoreCollider = null;
                PoolManager.Release(warning);
            }
        }
    }
}
