/*
 * Steers the player's projectile bullets toward enemies and gives each one extra life. While a
 * projectile weapon is held, every new bullet is hooked. GuideBullet picks the first eligible
 * enemy, stores it with a timestamp in the per-bullet dictionary and sends it to the bullet.
 * Update then turns each tracked bullet toward its stored target every frame. A server hit, or a
 * target that is dead, ungrounded or already damaged, makes the bullet search again within
 * DetectRange, and destroying a bullet unhooks its handlers and drops its entry.
 */
using System.Collections.Generic;
using Helpers;
using ZLinq;
using UnityEngine;

namespace Traits
{
    public class Storm : Trait
    {
        /// <summary>
        /// Effect spawned on each new bullet and made to follow it.
        /// </summary>
        private static readonly CyvaVan.Util.LazyAddressable<GameObject> KunaiBulletEffect = new("KunaiBulletEffect");

        /// <summary>
        /// Per-bullet target and the time it was set. SetBulletTarget writes it and Update reads
        /// it. Entries leave when the bullet is destroyed, in Update once the bullet object is
        /// gone, or all at once in OnRpcRemove.
        /// </summary>
        private readonly Dictionary<Bullet, BulletData> _bulletDataDict = new();

        /// <summary>
        /// Both buffers are cleared and refilled in each Update, so the dictionary changes only
        /// after its enumeration ends. This matters because GuideBullet writes to the dictionary
        /// through SetBulletTarget.
        /// </summary>
        private readonly List<Bullet> _removeBuffer = new();

        private readonly List<(Bullet, float)> _guideBulletBuffer = new();

        private ProjectileWeapon _projectileWeapon;

        /// <summary>
        /// Length in seconds of the turn-toward-target window. It is also the search radius used
        /// when a bullet is first created.
        /// </summary>
        private const float LerpTime = 10f;

        public override bool Weaved() => true;

        private int AddtionalLife
        {
            // Truncated to int, so a parameter of 2.7 gives 2 extra life.
            get => (int)Data.Params[0];
        }

        private float DetectRange
        {
            get => Data.Params[1];
        }

        protected override void OnRpcApply()
        {
            // 무기 변경 이벤트 구독
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
            
            // 현재 무기가 ProjectileWeapon인 경우 이벤트 구독
            if (Player.WeaponHandler.CurrentWeapon is ProjectileWeapon projectileWeapon)
            {
                // Remembered so a later weapon change or removal can unhook this weapon.
                _projectileWeapon = projectileWeapon;
                SetupProjectileWeapon(projectileWeapon);
            }
        }

        protected override void OnRpcRemove()
        {
            // 이벤트 구독 해제
            if (_projectileWeapon is not null)
            {
                _projectileWeapon.OnBulletCreated -= OnBulletCreated;
            }
            // Once their entries are cleared, tracked bullets stop steering.
            _bulletDataDict.Clear();

            // 무기 변경 이벤트 구독 해제
            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;

            // 현재 무기가 ProjectileWeapon인 경우 이벤트 구독 해제
            if (Player.WeaponHandler.CurrentWeapon is ProjectileWeapon projectileWeapon)
            {
                projectileWeapon.OnBulletCreated -= OnBulletCreated;
            }
        }

        private Quaternion GetQuaternionRotation(Transform transform, Vector2 dir)
        {
            // DeltaAngle gives the signed shortest difference, so adding it to the current z turns
            // the short way. For example, a current angle of 350° and a target at 10° give +20, a
            // rotation of 370° (the same as 10°), rather than a 340° swing back.
            float destAngle = Mathf.DeltaAngle(transform.rotation.eulerAngles.z, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            return Quaternion.AngleAxis(transform.rotation.eulerAngles.z + destAngle, Vector3.forward);
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            // 이전에 연결된 ProjectileWeapon이 있다면 이벤트 구독 해제
            if (_projectileWeapon is not null)
            {
                _projectileWeapon.OnBulletCreated -= OnBulletCreated;
            }

            if (weapon is not ProjectileWeapon projectileWeapon)
            {
                return;
            }

            // The flamethrower is skipped by id, so its bullets get no steering or extra life.
            if (weapon.Data.Id == "Item_FlameThrower")
            {
                return;
            }

            _projectileWeapon = projectileWeapon;
            SetupProjectileWeapon(projectileWeapon);
        }

        private void SetupProjectileWeapon(ProjectileWeapon weapon)
        {
            // Removing before adding keeps a single subscription even if setup runs twice for the
            // same weapon.
            weapon.OnBulletCreated -= OnBulletCreated;
            weapon.OnBulletCreated += OnBulletCreated;
        }

        public void OnBulletCreated(Bullet bullet)
        {
            // The initial search radius is LerpTime, 10 units, not DetectRange.
            GuideBullet(bullet, LerpTime);
            
            bullet.AddLife(AddtionalLife);
            
            // Removes every handler attached below, including itself, and forgets the bullet's
            // target.
            void DestroyCallback(Bullet destroyedBullet)
            {
                destroyedBullet.OnServerBulletHit -= OnServerBulletHit;
                destroyedBullet.OnLocalBulletDestroy -= DestroyCallback;
                destroyedBullet.OnBulletReceived -= SetBulletTarget;

                _bulletDataDict.Remove(destroyedBullet);
            }

            // On non-local copies the chosen target arrives through OnBulletReceived, and
            // SetBulletTarget records it so Update can steer there as well.
            if (!Player.isLocalPlayer)
            {
                bullet.OnBulletReceived -= SetBulletTarget;
                bullet.OnBulletReceived += SetBulletTarget;
            }
            
            bullet.OnServerBulletHit -= OnServerBulletHit;
            bullet.OnServerBulletHit += OnServerBulletHit;

            bullet.OnLocalBulletDestroy += DestroyCallback;
            
            NetworkSingleton<EffectManager>.Instance.CreateEffect(KunaiBulletEffect.Value, bullet.transform.position, Quaternion.identity, followTarget: bullet.gameObject);
            
            TriggerActivateTrait();
        }

        /// <summary>
        /// Every server hit searches again within DetectRange. Targets this bullet has already
        /// damaged are excluded, so a piercing bullet moves on to a new enemy, and an unchanged
        /// result sends nothing.
        /// </summary>
        private void OnServerBulletHit(Bullet bullet, AttackEvent attackEvent)
        {
            //타겟을 변경하는 건 데미지를 처음 받을 때 한 번.
            //이후 관통하는 경우에는 계속해서 서버의 거리만 연산.
            GuideBullet(bullet, DetectRange);
        }

        private void Update()
        {
            // With nothing tracked there is nothing to steer.
            if (_bulletDataDict.Count == 0)
            {
                return;
            }

            _removeBuffer.Clear();
            _guideBulletBuffer.Clear();

            foreach (var (bullet, bulletData) in _bulletDataDict)
            {
                // Unity's overloaded bool is false for a destroyed bullet, so it is queued and
                // removed after the loop.
                if (!bullet)
                {
                    _removeBuffer.Add(bullet);
                    continue;
                }

                var bulletTransform = bullet.transform;
                // A null target, meaning no enemy was found, leaves the bullet flying straight.
                if (bulletData.Target)
                {
                    Vector2 toTarget = bulletData.Target.transform.position - bulletTransform.position;
                    if (bulletData.Target is LivingEntity livingEntity)
                    {
                        // Dead or airborne targets are dropped by a new search within DetectRange
                        // after the loop.
                        if (livingEntity.IsDead || !livingEntity.IsGroundedEntity)
                        {
                            _guideBulletBuffer.Add((bullet, DetectRange));
                            continue;
                        }

                        // Living targets are aimed at their Center transform rather than their
                        // root position.
                        toTarget = livingEntity.Center.position - bulletTransform.position;
                    }

                    //이미 맞은 적이라면 타겟팅 변경
                    if (bullet.DamagedTarget.Contains(bulletData.Target.gameObject))
                    {
                        _guideBulletBuffer.Add((bullet, DetectRange));
                        continue;
                    }

                    var destQuaternion = GetQuaternionRotation(bulletTransform, toTarget);
                    //회전 보정
                    if (bulletData.Time + LerpTime > Time.time && bulletTransform.gameObject.activeInHierarchy)
                    {
                        // Steering applies only while the bullet faces within 120° of its starting
                        // direction, so it cannot be turned fully back.
                        if (Vector2.Angle(bulletTransform.right, bullet.StartDirection) < 120f)
                        {
                            // The lerp factor grows with the time since the target was set: 2.5 s
                            // after, it is 0.25. After 10 s the condition above stops all turning.
                            bulletTransform.rotation = Quaternion.Lerp(bulletTransform.rotation, destQuaternion, (Time.time - bulletData.Time) / LerpTime);
                        }
                    }

                    // While a target is held, gravity bullets have their vertical velocity zeroed
                    // every frame.
                    if (bullet is GravityBullet && bullet is GravityBullet gravityBullet)
                    {
                        gravityBullet.SetYVelocity(0);
                    }
                }
            }

            foreach (var bullet in _removeBuffer)
            {
                _bulletDataDict.Remove(bullet);
            }

            // Deferred searches run here because they may rewrite dictionary entries, which could
            // not happen during the loop.
            foreach (var (bullet, distance) in _guideBulletBuffer)
            {
                GuideBullet(bullet, distance);
            }
        }

        private void SetBulletTarget(Bullet bullet, Entity target)
        {
            // BulletData is a struct, so the modified copy must be written back into the
            // dictionary.
            if (_bulletDataDict.TryGetValue(bullet, out var bulletData))
            {
                bulletData.Target = target;
                // Resetting the time restarts the 10 second steering window for the new target.
                bulletData.Time = Time.time;
                _bulletDataDict[bullet] = bulletData;
                return;
            }
            else
            {
                // Also reached with a null target when no enemy was found.
                _bulletDataDict.Add(bullet, new BulletData
                {
                    Target = target,
                    Time = Time.time
                });
            }
        }

        /// <summary>
        /// Walks the entities from FindDistanceOrderedEntities at the bullet's position. It takes
        /// the first one that is not null, not already hit by this bullet, not dead, grounded and
        /// within distance, then stores and sends it unless it equals the stored target.
        /// </summary>
        private void GuideBullet(Bullet bullet, float distance)
        {
            var bulletTransform = bullet.transform;

            //타겟 서치
            Entity targetEntity = null;

            foreach (var entity in bulletTransform.position.FindDistanceOrderedEntities(EntityType.Enemy))
            {
                if (entity == null)
                {
                    continue;
                }

                //이미 맞은 적은 제외
                if (bullet.DamagedTarget.Contains(entity.gameObject))
                {
                    continue;
                }

                if (entity is LivingEntity { IsDead: true } livingEntity)
                {
                    continue;
                }

                if (entity is LivingEntity { IsGroundedEntity: false })
                {
                    continue;
                }

                // Comparing squares avoids a square root: with distance 5, an enemy 4 units away
                // gives 16 ≤ 25 and passes.
                if ((entity.transform.position - bulletTransform.position).sqrMagnitude > distance * distance)
                {
                    continue;
                }

                targetEntity = entity;
                break;
            }
            //이전 타겟과 같다면 무시하고, 타겟을 전달
            if (_bulletDataDict.TryGetValue(bullet, out var bulletData) && targetEntity == bulletData.Target)
            {
                // An unchanged target, including null again, is neither stored nor resent, so its
                // steering timestamp is kept.
                return;
            }
            
            SetBulletTarget(bullet, targetEntity);
            bullet.Send(targetEntity);
        }

        /// <summary>
        /// A value type, which is why SetBulletTarget writes it back after changing it.
        /// </summary>
        private struct BulletData
        {
            public float Time;
            public Entity Target;
        }
    }
}
