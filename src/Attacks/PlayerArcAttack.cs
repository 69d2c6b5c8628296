/*
 * Performs a player's arc-shaped melee sweep. Attack sets the swing origin and direction, OnAttack
 * gathers candidates inside the arc, and AttackCondition filters them; on the server, damage is
 * then applied and listeners are notified. Candidates come from an entity range query trimmed to
 * the arc, plus two linecasts along the arc edges, merged without duplicates. A second fan of
 * linecasts, ordered in the swing direction, records a contact point and hit direction per entity
 * in _hitEntities, which AttackTarget reads through GetHitPos and GetHitDir. Hit reports go
 * through ServerOnAttack, RpcOnAttack or CmdInvokeOnAttack.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System;
using CyvaVan.Util;
using Data.Weapons;
using ZLinq;
using Object = UnityEngine.Object;

namespace Attacks
{
    public class PlayerArcAttack : ArcAttack
    {
        private LivingEntity _player;
        private PlayerAttack _playerAttack;
        private PlayerWatching _playerWatching;
        private ItemHolder _itemHolder;

        /// <summary>
        /// Counts targets accepted by AttackCondition in the current swing; OnAttack resets it to 0
        /// first, so the -1 value only holds before the first swing.
        /// </summary>
        private int _hitCount = -1;

        private float _attackAngle;
        private Vector3 _attackPosition;
        /// <summary>
        /// When true, the swing starts at the shot transform instead of the entity center; set
        /// through SetCenterToShotPos.
        /// </summary>
        private bool _isCenterToShotPos;

        public Action<HitInfo> OnAttackHit;

        /// <summary>
        /// Per swing, maps each entity touched by the sweep linecasts to its first contact point
        /// (origin) and computed hit direction.
        /// </summary>
        private readonly Dictionary<Entity, Ray2D> _hitEntities = new();

        public bool IsHit { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            _player = GetComponent<LivingEntity>();
            _playerAttack = GetComponent<PlayerAttack>();
            _playerWatching = GetComponent<PlayerWatching>();
            _itemHolder = GetComponent<ItemHolder>();
        }

        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();
            Gizmos.color = Color.red;
        }

        /// <summary>
        /// The angle, in degrees, rotates the swing about z. Range and arc are refreshed from
        /// PlayerAttack first, so every linecast uses the current weapon's values.
        /// </summary>
        public void Attack(float angle = 0)
        {
            Status = AttackStatus.Attacking;

            GetPlayerAttackInfo();
            if (_playerAttack.PlayerWeapon == null) return;

            // In this branch _attackPosition stays default, so OnAttack falls back to the entity
            // center.
            if (!_isCenterToShotPos)
                OnAttack(Quaternion.Euler(0, 0, angle) * _playerWatching.direction);
            else
            {
                // Offset from entity center to the shot transform, rotated by the swing angle so
                // the origin orbits the center.
                Vector3 attackOffset = _playerAttack.shotTransform.position - _player.Center.position;
                attackOffset = Quaternion.Euler(0, 0, angle) * attackOffset;

                if (_playerAttack.PlayerWeapon.Data.Type.HasAnyFlag(WeaponType.Melee))
                {
                    // For melee swings of 90 degrees or more, the offset's local y is mirrored in
                    // the center's frame: converted to local space, flipped, converted back. A
                    // local offset (1, 0.5) becomes (1, -0.5).
                    if (angle >= 90)
                    {
                        attackOffset = Quaternion.Inverse(_player.Center.rotation) * attackOffset;
                        attackOffset.y *= -1;
                        attackOffset = _player.Center.rotation * attackOffset;
                    }
                }

                _attackPosition = _player.Center.position + attackOffset;
                OnAttack(Quaternion.Euler(0, 0, angle) * _playerAttack.shotTransform.rotation *
                         (_playerWatching.IsWatchingLeft ? Vector3.left : Vector3.right));
            }

            Status = AttackStatus.Idle;
        }

        public event Action<Vector2> OnPlayerAttackEvent;

        /// <summary>
        /// Resetting first makes the per-swing target cap in AttackCondition start from zero.
        /// </summary>
        protected override void OnAttack(Vector2 direction)
        {
            ResetHitCount();

            OnPlayerAttackEvent?.Invoke(direction);

            curDir = direction.normalized;
            // A zero vector counts as unset, so an origin exactly at world origin would also be
            // replaced by the entity center.
            if (_attackPosition == default) _attackPosition = CurrentEntity.CenterPos;

            // Layer 18 is excluded from every linecast of this swing.
            var filter = new ContactFilter2D { layerMask = ~(1 << 18), useLayerMask = true };

            var targets = CollectTargetsInArc(filter);

            IsHit = false;
            var hitTargets = new List<Entity>();
            // Candidates are checked nearest first, so once the cap is reached the closest targets
            // are the ones kept.
            foreach (var target in targets.OrderBy(x => Vector2.SqrMagnitude(x.transform.position - transform.position)))
            {
                if (target == CurrentEntity) continue;
                if (!AttackCondition(target)) continue;

                IsHit = true;
                hitTargets.Add(target);
            }

            // The sweep may add targets and set IsHit, so the IsHit check must come after it.
            BuildHitEntityData(filter, hitTargets);

            if (IsHit) OnAttack(hitTargets.ToArray());

            // Cleared so the next swing without shot-position mode falls back to the entity
            // center.
            _attackPosition = default;
        }

        private List<Entity> CollectTargetsInArc(ContactFilter2D filter)
        {
            // Edge linecasts at plus and minus half arcAngle from curDir catch colliders the range
            // query misses; aHits and bHits bound the valid buffer entries.
            int aHits = Physics2D.Linecast(_attackPosition, _attackPosition + GetInitialPos(curDir, range, arcAngle / 2), filter, Results1);
            int bHits = Physics2D.Linecast(_attackPosition, _attackPosition + GetInitialPos(curDir, range, -(arcAngle / 2)), filter, Results2);

            var attackTargetsInRange = EntityManager.GetAttackTargetsInRange(CurrentEntity.AttackTargets, range, _attackPosition, detectOnlyLandedEntities: false);
            // Runs backwards so RemoveAt doesn't shift unvisited indices. Drops destroyed entries,
            // self, and targets more than half arcAngle off curDir: with arcAngle 90, a target 50
            // degrees off is dropped and one at 45 is kept.
            for (int i = attackTargetsInRange.Count - 1; i >= 0; i--)
            {
                if (!attackTargetsInRange[i] || attackTargetsInRange[i] == CurrentEntity)
                {
                    attackTargetsInRange.RemoveAt(i);
                    continue;
                }

                Vector2 dirToTarget = (attackTargetsInRange[i].transform.position - _attackPosition).normalized;
                float angle = Mathf.Abs(Vector2.SignedAngle(curDir, dirToTarget));
                if (angle <= arcAngle / 2 == false)
                {
                    attackTargetsInRange.RemoveAt(i);
                }
            }

            // Edge hits are added only when they map to an entity not already listed.
            foreach (RaycastHit2D hit in Results1[..aHits].Concat(Results2[..bHits]))
            {
                var target = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider);
                if (target == null || target == CurrentEntity || attackTargetsInRange.Contains(target)) continue;
                attackTargetsInRange.Add(target);
            }

            return attackTargetsInRange;
        }

        private void BuildHitEntityData(ContactFilter2D filter, List<Entity> hitTargets)
        {
            float weaponHardness = _playerAttack.PlayerWeapon.Data.Stat.Stats[StatType.WeaponHardness].Value;

            // Mirrored when facing left so the sweep order and deflection follow the visual swing.
            float rotateAngle = _attackAngle;
            if (_playerWatching.IsWatchingLeft)
                rotateAngle *= -1;

            _hitEntities.Clear();

            foreach (float sweepAngle in BuildSweepAngles(rotateAngle))
            {
                // Rays reach range * 1.1 so contacts just past nominal range still yield a hit
                // point.
                int hits = Physics2D.Linecast(
                    _attackPosition,
                    _attackPosition + GetInitialPos(curDir, range * 1.1f, sweepAngle),
                    filter,
                    Results1
                );

                for (int i = 0; i < hits; i++)
                {
                    ProcessRaycastHit(Results1[i], hitTargets, weaponHardness, rotateAngle);
                }
            }
        }

        private void ProcessRaycastHit(RaycastHit2D hit, List<Entity> hitTargets, float weaponHardness, float rotateAngle)
        {
            Entity hitEntity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider);

            if (hitEntity == null || hitEntity == CurrentEntity)
                return;

            // An entity found only by the sweep must still pass AttackCondition, which also uses
            // one slot of the cap.
            if (!hitTargets.Contains(hitEntity))
            {
                if (!AttackCondition(hitEntity))
                    return;

                hitTargets.Add(hitEntity);
                IsHit = true;
            }

            // Only the first contact is kept; with angles ordered along the swing, that is the
            // earliest contact.
            if (_hitEntities.ContainsKey(hitEntity))
                return;

            Vector2 hitPoint = hit.point;
            Vector2 dir = (hitPoint - (Vector2)_attackPosition).normalized;
            Vector2 rotated = Rotate(dir, rotateAngle * Mathf.Deg2Rad);

            // Swing direction plus the contact direction rotated by rotateAngle, weighted by
            // hardness: hardness 0 gives curDir exactly, while larger values lean toward the
            // rotated contact.
            dir = (Vector2)curDir + rotated * weaponHardness;

            _hitEntities.Add(hitEntity, new Ray2D(hitPoint, dir.normalized));
        }

        /// <summary>
        /// Steps are max(1, floor(arcAngle * 0.15)): arcAngle 90 gives 13 angles from +45 down to
        /// -45 in 7.5-degree steps. A positive rotateAngle sorts them ascending, a negative one
        /// descending, and zero sorts from the center outward.
        /// </summary>
        private float[] BuildSweepAngles(float rotateAngle)
        {
            // 부채꼴 내에서 뽑을 샘플 개수 계산
            int steps = Mathf.Max(1, (int)(arcAngle * 0.15f));
            float[] angles = new float[steps];

            // 부채꼴 범위 내 angle 배열 생성
            if (steps == 1) angles[0] = 0;
            else for (int i = 0; i < steps; i++) angles[i] = arcAngle / 2 - arcAngle * i / (steps - 1);

            if (Mathf.Abs(rotateAngle) > 0)
                angles = rotateAngle < 0 ? angles.AsValueEnumerable().OrderByDescending(x => x).ToArray() : angles.AsValueEnumerable().OrderBy(x => x).ToArray();
            else
                angles = angles.AsValueEnumerable().OrderBy(x => Mathf.Abs(x)).ToArray();

            return angles;
        }

        /// <summary>
        /// Strips null targets, notifies listeners on the server and clients, then damages each
        /// target.
        /// </summary>
        [Server]
        private void OnAttack(Entity[] targets)
        {
            Entity[] nonNulls = targets.AsValueEnumerable().Where(target => target != null).ToArray();
            ServerOnAttack(nonNulls);
            RpcOnAttack(nonNulls);

            foreach (var target in nonNulls)
            {
                AttackTarget(target);
            }
        }

        [Server]
        private void ServerOnAttack(Entity[] targets)
        {
            OnAttackHit?.Invoke(new HitInfo
            {
                Targets = targets,
            });
        }

        [ClientRpc]
        private void RpcOnAttack(Entity[] targets)
        {
            // On a host the server-side invocation already ran; returning here prevents a second
            // OnAttackHit.
            if (NetworkServer.active) return;

            OnAttackHit?.Invoke(new HitInfo
            {
                Targets = targets,
            });
        }

        /// <summary>
        /// On the server this notifies only local listeners; a client routes the report through the
        /// command, which also broadcasts it.
        /// </summary>
        public void InvokeOnAttack(Entity[] targets)
        {
            if (NetworkServer.active)
                ServerOnAttack(targets);
            else
                CmdInvokeOnAttack(targets);
        }

        [Command(requiresAuthority = false)]
        private void CmdInvokeOnAttack(Entity[] targets, NetworkConnectionToClient sender = null)
        {
            // Any client may call this; only the client that owns this player reports its hits.
            if (connectionToClient != sender)
                return;

            OnAttackHit?.Invoke(new HitInfo
            {
                Targets = targets,
            });

            RpcOnAttack(targets);
        }

        protected override bool AttackTarget(Entity target)
        {
            // Falls back to the entity center, and to the direction from this transform, when the
            // sweep recorded no ray for the target.
            Vector3 hitPos = GetHitPos(target);
            Vector3 hitDir = GetHitDir(target);

            AttackEvent attackEvent = _playerAttack.PlayerWeapon.GetAttackEvent()
                .SetPosition(hitPos).SetTarget(target).SetDamageType(DamageType.Melee).Build();

            attackEvent.direction = hitDir.normalized;

            // A zero position counts as missing, so the effect spawns at the target center; the
            // event keeps the position it was built with.
            if (hitPos == Vector3.zero)
            {
                hitPos = attackEvent.target.CenterPos;
            }

            RpcAttackEffect(hitPos, attackEvent.isCritical);

            ((IDamageTaker)target).TakeDamage(attackEvent);

            return true;
        }


        [ClientRpc]
        private void RpcAttackEffect(Vector2 position, bool isCritical)
        {
            // Spawns nothing when the weapon or the chosen effect is missing.
            LazyAddressable<GameObject> effect = isCritical ? _playerAttack.PlayerWeapon?.Data.CriticalHitEffect : _playerAttack.PlayerWeapon?.Data.HitEffect;
            if (effect?.Value == null) return;

            NetworkSingleton<EffectManager>.Instance.CreateEffect(effect.Value, position, Quaternion.identity
                , default, -1f, null, default, Items.ValueModifyType.Fix, -1f, Items.ValueModifyType.Fix, 0f);
        }

        protected override Vector3 GetHitDir(Entity entity)
        {
            if (_hitEntities.TryGetValue(entity, out Ray2D hitRay))
            {
                return hitRay.direction;
            }
            return (entity.CenterPos - (Vector2)transform.position).normalized;
        }

        private Vector3 GetHitPos(Entity entity)
        {
            if (_hitEntities.TryGetValue(entity, out Ray2D hitRay))
            {
                return hitRay.origin;
            }

            return entity.CenterPos;
        }

        /// <summary>
        /// Rejects null targets, non-damage-takers, unattackable or dead entities, and the held
        /// item. Non-monster items pass without using the cap. Otherwise, a cap of zero or less
        /// means unlimited. Else each accepted target increments _hitCount until it reaches the
        /// cap: with a cap of 2, the third candidate is rejected.
        /// </summary>
        private bool AttackCondition(Entity target)
        {
            if (target == null) return false;

            if (target is not IDamageTaker || !CurrentEntity.CanAttack(target))
                return false;

            if (target is LivingEntity living && living.IsDead)
                return false;

            if (_itemHolder.IsHoldingItem && _itemHolder.HoldingItem.gameObject == target.gameObject)
                return false;

            if (target.EntityType.HasAnyFlag(EntityType.Item) && !target.EntityType.HasAnyFlag(EntityType.Monster)) return true;

            // CurrentEntity must be a Player for this cast.
            int playerAttackMaxCount = ((Player)CurrentEntity).PlayerStat.GetMaxHitMultiplier(_playerAttack.PlayerWeapon.RankController.RankData.AttackableTarget);
            if (playerAttackMaxCount <= 0) return true;
            if (_hitCount >= playerAttackMaxCount) return false;

            _hitCount++;
            return true;
        }
        private void ResetHitCount() { _hitCount = 0; }


        public void SetAttackAngle(float angle) { _attackAngle = angle; }

        public void SetCenterToShotPos(bool value)
        {
            _isCenterToShotPos = value;
            // Also repoints the base CenterPos, which relies on _playerAttack having been set in
            // Awake.
            CenterPos = value ? _playerAttack.shotTransform : CurrentEntity.Center;
        }

        /// <summary>
        /// Reacquires PlayerAttack when it is missing, before reading range and arc.
        /// </summary>
        private void GetPlayerAttackInfo()
        {
            if (_playerAttack == null)
                _playerAttack = GetComponent<PlayerAttack>();

            range = _playerAttack.AttackRange;
            arcAngle = _playerAttack.AttackArc;
        }

        /// <summary>
        /// Counterclockwise 2D rotation by delta radians: (1, 0) rotated by π/2 gives (0, 1).
        /// </summary>
        private static Vector2 Rotate(Vector2 v, float delta)
        {
            return new Vector2(v.x * Mathf.Cos(delta) - v.y * Mathf.Sin(delta), v.x * Mathf.Sin(delta) + v.y * Mathf.Cos(delta));
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
