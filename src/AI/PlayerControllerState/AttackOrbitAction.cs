/*
 * Drives an AI player to fight one LivingEntity. Each frame it aims at the target, moves, and
 * presses attack when close enough. Targets flagged as Enemy are circled at a distance based on
 * the current weapon's attack range, and other targets are approached directly. Every half second
 * the target can be swapped for the nearest attackable enemy within 15 units. The orbit
 * destination is recomputed through a threat-avoiding adjustment at most every 0.15 s and cached
 * in between. Initialize and SetAIController must run before OnEnter, and OnExit clears the
 * controller's target, releases attack and resets the path.
 */
#nullable enable
using System;
using System.Collections.Generic;
using BrawlBrio.Combat;
using BrawlBrio.Core;
using BrawlBrio.Economy;
using BrawlBrio.Scripts.GameMode;
using BrawlBrio.Weapon;
using BrawlBrio.World;
using Data.Weapons;
using CyvaVan.Data;
using UnityEngine;
using UnityEngine.Pool;
using ZLinq;

namespace AI.PlayerControllerState
{
    public class AttackOrbitAction : IAIState, IEnter, IExit
    {
        private IAIPlayerController _controller = null!;
        private LivingEntity? _target;
        private float _orbitAngle;
        /// <summary>
        /// The sign multiplies the per-frame angle step and every sideways offset.
        /// UpdateOrbitBehavior flips it at most once per OrbitDirectionChangeInterval seconds.
        /// </summary>
        private int _orbitDirection = 1; // 1 = clockwise, -1 = counter-clockwise
        private float _lastOrbitDirectionChangeTime;
        private float _lastAttackTime;
        private float _lastTargetCheckTime;
        private bool _isInNonEnemyAttackRange;
        private float _lastSafetyAdjustTime;
        /// <summary>
        /// Last result of AdjustPositionForSafety. On frames between adjustments it is reused as
        /// the destination, so the destination can lag up to SafetyAdjustInterval behind the ideal
        /// point.
        /// </summary>
        private Vector2 _cachedAdjustedPosition;
        /// <summary>
        /// Radians per second added to _orbitAngle. At 2.5 rad/s a full circle takes about 2π / 2.5
        /// ≈ 2.5 s.
        /// </summary>
        private const float OrbitSpeed = 2.5f;
        private const float OrbitDirectionChangeInterval = 2f;
        private const float SafetyAdjustInterval = 0.15f;
        /// <summary>
        /// Scan radius for threats in IsPositionSafe, smaller than the 15-unit radius used by
        /// AdjustPositionForSafety and target selection.
        /// </summary>
        private const float MoveDirectionRange = 10f;
        /// <summary>
        /// Attack presses are spaced at least 1 / 7 ≈ 0.143 s apart.
        /// </summary>
        private const float MaxClickPerSecond = 7f;
        public bool IsFinished { get; private set; }

        /// <summary>
        /// Falls back to 1.5 when there is no controller or no weapon. The value is both the orbit
        /// basis and the attack range used by HandleAttacking.
        /// </summary>
        private float PreferredOrbitDistance => _controller?.PlayerController.Player.WeaponHandler.CurrentWeapon?.Data.Stat.AttackRange ?? 1.5f;
        
        public void Initialize(LivingEntity target) => _target = target;
        public void SetAIController(IAIPlayerController controller) => _controller = controller;

        public void OnEnter()
        {
            IsFinished = false;
            _isInNonEnemyAttackRange = false;
            // Each entry picks a fresh starting point on the circle, a random angle in radians in
            // [0, 2π), and a random spin direction.
            _orbitAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            _orbitDirection = UnityEngine.Random.value > 0.5f ? 1 : -1;

            if (_controller != null)
            {
                // If Initialize was never called this assigns null, and OnUpdate then finishes on
                // its first frame.
                _controller.CurrentTarget = _target!;
            }
        }

        public void OnUpdate()
        {
            var playerController = _controller?.PlayerController;
            // These checks are the only place IsFinished becomes true. The state runs until the
            // target is gone, dead or outside the world bounds, or until the player controller is
            // missing.
            if (_target == null || _target.IsDead || !WorldBound.IsIn(_target.transform.position) ||
                playerController == null)
            {
                IsFinished = true;
                return;
            }

            // Rescans at most every 0.5 s. The current target is replaced only when a different
            // attackable enemy is found, so a non-enemy target is dropped as soon as any enemy
            // comes within 15 units.
            if (Time.time - _lastTargetCheckTime > 0.5f)
            {
                _lastTargetCheckTime = Time.time;
                UpdateToClosestTarget(playerController);
            }

            float orbitDist = PreferredOrbitDistance;

            var selfTargetPos = (Vector2)_target.transform.position;
            var playerPos = (Vector2)playerController.Player.transform.position;
            var targetCollider = _target.Collider2D;
            // Distance is measured to the nearest point on the target's collider when that
            // collider is enabled and active, and to the transform pivot otherwise. Large targets
            // therefore count as in range from their edge.
            var closestToPlayer = targetCollider != null && targetCollider is { enabled: true, gameObject: { activeInHierarchy: true } }
                ? targetCollider.ClosestPoint(playerPos)
                : selfTargetPos;
            float distToClosestPoint = Vector2.Distance(playerPos, closestToPlayer);

            // Aim uses the two center positions, not the collider point used for distance.
            var lookDirection = _target.CenterPos - playerController.Player.CenterPos;

            var currentWeapon = playerController.Player.WeaponHandler.CurrentWeapon;
            // Only GravityBullet weapons get their aim raised to offset projectile drop.
            if (currentWeapon != null && currentWeapon.Data.Type.HasAnyFlag(WeaponType.GravityBullet))
            {
                lookDirection = ApplyGravityCompensation(lookDirection, currentWeapon.Data.Id);
            }

            playerController.PlayerWatching.SetLookPos(lookDirection);
            playerController.PlayerWatching.LookPos();

            // Enemy-flagged targets are circled; anything else is walked up to and stood next to.
            if (_target.EntityType.HasAnyFlag(EntityType.Enemy))
            {
                UpdateOrbitBehavior(selfTargetPos, playerPos, closestToPlayer, distToClosestPoint, orbitDist);
            }
            else
            {
                MoveTowardTarget(playerPos, closestToPlayer, distToClosestPoint, orbitDist);
            }

            // Uses the distance measured this frame before any movement, so the attack decision is
            // based on where the player stood at the start of the update.
            HandleAttacking(distToClosestPoint, orbitDist);
        }

        public void OnExit()
        {
            // Without a controller nothing is released; otherwise the attack button held down by
            // HandleAttacking is let go so it does not stay pressed after leaving.
            if (_controller == null) return;

            _controller.CurrentTarget = null;
            _controller.PlayerController.PlayerAttack.OnAttackButtonUp();
            _controller.DestinationTracker.ResetPath();
        }

        private void MoveTowardTarget(Vector2 playerPos, Vector2 closestPoint, float distance, float orbitDist)
        {
            if (_controller == null) return;

            // Example: orbitDist 1.5 gives a stop threshold of 0.75. Farther than that, the
            // destination is 0.45 short of the closest point along the approach line. Within it,
            // the player's own position becomes the destination, so it stands still.
            float targetDist = orbitDist * 0.5f;

            if (distance > targetDist)
            {
                _isInNonEnemyAttackRange = false;
                var approachDir = (closestPoint - playerPos).normalized;
                var destination = closestPoint - approachDir * (orbitDist * 0.3f);
                _controller.DestinationTracker.SetDestination(destination);
            }
            else
            {
                _controller.DestinationTracker.SetDestination(playerPos);
                _isInNonEnemyAttackRange = true;
            }
        }

        /// <summary>
        /// Worked bands for orbitDist 1.5: minSafeDistance = max(0.8, 1.3) = 1.3, too-close below
        /// 0.65, too-far above 1.95. The too-close and too-far cases steer from the player's own
        /// position, and only the middle band places the point on the circle around the target
        /// pivot.
        /// </summary>
        private void UpdateOrbitBehavior(Vector2 targetPos, Vector2 playerPos, Vector2 closestToPlayer, float distance, float orbitDist)
        {
            if (_controller == null) return;

            // The time test comes first, so the IsPositionSafe probe is skipped for 2 s after each
            // flip and then runs every frame until the next flip.
            if (Time.time - _lastOrbitDirectionChangeTime > OrbitDirectionChangeInterval && 
                ShouldChangeOrbitDirection(targetPos, orbitDist))
            {
                _orbitDirection *= -1;
                _lastOrbitDirectionChangeTime = Time.time;
            }

            _orbitAngle += _orbitDirection * OrbitSpeed * Time.deltaTime;

            // The 0.8 floor keeps short-range weapons from hugging the target. Example: orbitDist
            // 0.5 yields 0.8 rather than 0.3.
            float minSafeDistance = Mathf.Max(0.8f, orbitDist - 0.2f);
            float tooCloseThreshold = minSafeDistance * 0.5f;

            Vector2 idealPosition;

            if (distance < tooCloseThreshold)
            {
                var awayDir = (playerPos - targetPos).normalized;
                // normalized returns zero when the player sits exactly on the pivot; up is used so
                // the retreat still has a direction.
                if (awayDir == Vector2.zero) awayDir = Vector2.up;

                // Rotates awayDir 90° counter-clockwise, then mirrors it by _orbitDirection so the
                // sidestep follows the current spin.
                var perpDir = new Vector2(-awayDir.y, awayDir.x) * _orbitDirection;
                idealPosition = playerPos + awayDir * 3f + perpDir * 1.5f;
            }
            else if (distance > minSafeDistance * 1.5f)
            {
                var towardDir = (targetPos - playerPos).normalized;
                var perpDir = new Vector2(-towardDir.y, towardDir.x) * _orbitDirection;
                idealPosition = playerPos + towardDir * 3f + perpDir * 1.0f;
            }
            else
            {
                // Radius is minSafeDistance, not orbitDist, so in this band the player circles
                // slightly inside attack range.
                var desiredRelativePos = minSafeDistance * new Vector2(Mathf.Cos(_orbitAngle), Mathf.Sin(_orbitAngle));
                idealPosition = targetPos + desiredRelativePos;
            }

            // The threat scan runs at most every 0.15 s; the first frame after entry computes
            // immediately if that much time has passed since the previous adjustment.
            if (Time.time - _lastSafetyAdjustTime >= SafetyAdjustInterval)
            {
                _lastSafetyAdjustTime = Time.time;
                _cachedAdjustedPosition = AdjustPositionForSafety(idealPosition, targetPos, playerPos);
            }

            // The destination is re-sent every frame even when the cached point did not change.
            _controller.DestinationTracker.SetDestination(_cachedAdjustedPosition);
        }
        
        private void HandleAttacking(float distance, float orbitDist)
        {
            if (_controller == null) return;

            var playerController = _controller.PlayerController;

            float attackRange = orbitDist;

            if (distance <= attackRange)
            {
                // The button is pressed again each interval without an intervening release, and
                // the held item is used alongside it. Example: a press at 1.000 s allows the next
                // at 1.143 s or later.
                if (Time.time - _lastAttackTime >= 1f / MaxClickPerSecond)
                {
                    _lastAttackTime = Time.time;
                    playerController.PlayerAttack.OnAttackButtonDown();
                    playerController.PlayerItemHolderController.Use();
                }
            }
            else
            {
                // Out of range releases the button every frame.
                playerController.PlayerAttack.OnAttackButtonUp();
            }
        }
        /// <summary>
        /// Each combat entity within 15 units except the target becomes an angle around the target
        /// with a weight. If the summed weighted danger near the candidate's angle exceeds 0.5, the
        /// point is moved to a less dangerous angle at the same radius. Finally it is pulled back
        /// if outside the world bounds.
        /// </summary>
        private Vector2 AdjustPositionForSafety(Vector2 idealPosition, Vector2 targetPos, Vector2 playerPos)
        {
            if (_controller == null) return idealPosition;

            var adjustedPosition = idealPosition;
            var player = _controller.PlayerController.Player;
            // Preserving this radius keeps the relocated point as far from the target as the ideal
            // one.
            float orbitRadius = Vector2.Distance(idealPosition, targetPos);

            const int allCombatLayer = CollisionLayerInfo.LayerMasks.Projectile | CollisionLayerInfo.LayerMasks.PlayerMask;
            const float detectionRadius = 15f;

            // The pooled results are returned when the method ends, so neither list may be kept
            // beyond this call.
            using var pooledOb = player.GetAttackTargetsInRange(
                (EntityType)allCombatLayer,
                detectionRadius,
                out var threats
            );
            using var pooled = CollectionPool<List<(float Angle, float Threat)>, (float Angle, float Threat)>
                .Get(out var dangerPoints);

            // About 1.667. With it, threatLevel = clamp(1 − d / 1.667, 0.2, 1): d = 0.5 gives 0.7,
            // and every threat at d ≥ 1.333 keeps the 0.2 floor however far away it is.
            float maxProjectileDistance = 25f * 0.06666667f;
            foreach (var threat in threats.AsValueEnumerable().Where(e => e != _target))
            {
                var threatPos = (Vector2)threat.transform.position;
                var toThreat = threatPos - targetPos;
                float angle = Mathf.Atan2(toThreat.y, toThreat.x);
                float distance = toThreat.magnitude;
                float threatLevel = Mathf.Clamp(1f - distance * (1f / maxProjectileDistance), 0.2f, 1f);
                dangerPoints.Add((angle, threatLevel));
            }
            
            float currentAngle = Mathf.Atan2(adjustedPosition.y - targetPos.y, adjustedPosition.x - targetPos.x);
            float currentAngleDeg = currentAngle * Mathf.Rad2Deg;
            float totalDanger = 0f;
            foreach (var (angle, threat) in dangerPoints)
            {
                float angleDeg = angle * Mathf.Rad2Deg;
                float angleDiff = Mathf.Abs(Mathf.DeltaAngle(currentAngleDeg, angleDeg));
                // Triangular weighting: a threat straight along the candidate angle adds its full
                // level, one 30° off adds half, and 60° or more adds nothing. Example: levels 0.2
                // at 30° and 0.7 at 10° sum to 0.1 + 0.583 = 0.683, above the 0.5 threshold.
                if (angleDiff < 60f)
                {
                    totalDanger += threat * (1f - angleDiff / 60f);
                }
            }

            const float dangerThreshold = 0.5f;
            if (totalDanger > dangerThreshold)
            {
                float bestAngle = currentAngle;
                float minDanger = totalDanger;

                // Samples the circle in steps of π/8 (22.5°). Only strictly lower danger replaces
                // the best, so if no sample beats the current angle, bestAngle stays and the point
                // keeps its angle and radius.
                for (float testAngle = 0f; testAngle < Mathf.PI * 2; testAngle += Mathf.PI * 0.125f)
                {
                    float testAngleDeg = testAngle * Mathf.Rad2Deg;
                    float testDanger = 0f;

                    foreach (var (angle, threat) in dangerPoints)
                    {
                        float angleDeg = angle * Mathf.Rad2Deg;
                        float angleDiff = Mathf.Abs(Mathf.DeltaAngle(testAngleDeg, angleDeg));

                        if (angleDiff < 60f)
                        {
                            testDanger += threat * (1f - angleDiff / 60f);
                        }
                    }

                    if (testDanger < minDanger)
                    {
                        minDanger = testDanger;
                        bestAngle = testAngle;
                    }
                }

                var safeDirection = new Vector2(Mathf.Cos(bestAngle), Mathf.Sin(bestAngle));
                adjustedPosition = targetPos + safeDirection * orbitRadius;
            }

            // The fallback point is 1.5 units inward from the nearest edge toward the player, then
            // shifted sideways by the full orbit radius in the spin direction. That result is not
            // checked against the bounds again.
            if (!WorldBound.IsIn(adjustedPosition))
            {
                var closestEdge = WorldBound.FindClosestEdgePoint(adjustedPosition);
                var pushInward = (playerPos - closestEdge).normalized;
                adjustedPosition = closestEdge + pushInward * 1.5f;

                var perpendicular = new Vector2(-pushInward.y, pushInward.x);
                adjustedPosition += perpendicular * (_orbitDirection * orbitRadius);
            }

            return adjustedPosition;
        }
        /// <summary>
        /// Rejects a position that is out of bounds, crowded by two or more threats, lying between
        /// any two threats, or within 1 unit of the world edge. It is only reached through
        /// ShouldChangeOrbitDirection.
        /// </summary>
        private bool IsPositionSafe(Vector2 position, float orbitDist)
        {
            if (_controller == null) return false;

            var player = _controller.PlayerController.Player;
            var playerPos = (Vector2)player.transform.position;

            if (!WorldBound.IsIn(position)) return false;

            const int allCombatLayer = CollisionLayerInfo.LayerMasks.Projectile | CollisionLayerInfo.LayerMasks.PlayerMask;
            using var pooled = player.GetAttackTargetsInRange(
                (EntityType)allCombatLayer,
                MoveDirectionRange,
                out var threats
            );
            // 1. 밀림 감지 (실질적 영역 계산)
            // 이동하려는 위치가 공격 사거리 내부에 적들이랑 같이 충돌할 정도로 침범하였나?
            int nearbyCount = 0;
            var nearbyCenter = Vector2.zero;
            float halfOrbitDist = orbitDist * 0.5f;
            // Squared comparisons avoid square roots. Example: orbitDist 1.5 counts threats within
            // 0.75 of the position, so the squared limit is 0.5625.
            float halfOrbitDistSqr = halfOrbitDist * halfOrbitDist;

            foreach (var threat in threats)
            {
                var threatPos = (Vector2)threat.transform.position;
                var diffFromPos = position - threatPos;
                if (diffFromPos.sqrMagnitude >= halfOrbitDistSqr) continue;
                nearbyCount++;
                nearbyCenter += threatPos;
            }
            
            // 2+ 명 이상의 적에게 포위되고, 그 중 심이 플레이어 자신과 이동하려는 장소보다 더 가까워 보인다면
            // 포위되었다는 의미니까 취약해진다.
            if (nearbyCount >= 2)
            {
                nearbyCenter /= nearbyCount;
                float distToCenterFromDestination = (nearbyCenter - position).sqrMagnitude;
                float distToCenterFromPlayerSqr = (nearbyCenter - playerPos).sqrMagnitude;

                if (distToCenterFromDestination < distToCenterFromPlayerSqr) return false;
            }
            
            
            // 적들이 겹쳐진 독존지점이 있어 보이는지 (즉, 적들이 선형으로 위치하였는지)
            for (int i = 0; i < threats.Count; i++)
            {
                // Checks every pair of threats within MoveDirectionRange. Example: threats at
                // (0,0) and (4,0) have midpoint (2,0) and squared separation 16, so any position
                // within 1.6 of (2,0) (squared 2.56) is unsafe.
                var threatPos = (Vector2)threats[i].transform.position;
                for (int j = i + 1; j < threats.Count; j++)
                {
                    var otherThreatPos = (Vector2)threats[j].transform.position;
                    var midPoint = (threatPos + otherThreatPos) * 0.5f;
                    float distSqrPos = (threatPos - otherThreatPos).sqrMagnitude;
                    float distFromPos = (position - midPoint).sqrMagnitude;
                    // 두 적 사이 중간쯤에 적이 있다고 판단이 되면 또 취약해질 수 있으므로
                    if (distFromPos < distSqrPos * 0.16f) return false; // 40%의 거리
                }
            }
            
            // 3. 맵 경계 안전성 유지
            var closestEdge = WorldBound.FindClosestEdgePoint(position);
            // A squared distance below 1 means the position is within 1 unit of the nearest edge
            // point.
            var diffFromEdge = position - closestEdge;
            if (diffFromEdge.sqrMagnitude < 1f) return false;

            return true;
        }
        /// <summary>
        /// Returns the direction unchanged unless the weapon id has a Projectile record with
        /// positive BulletSpeed.
        /// </summary>
        private static Vector2 ApplyGravityCompensation(Vector2 direction, string weaponId)
        {
            // 무기가 투사체를 사용하는지 확인
            if (!Database.TrySearch<Projectile>(weaponId, out var projectileData))
                return direction;

            // 거리 및 비행 시간 계산
            float distance = direction.magnitude;
            float projectileSpeed = projectileData.BulletSpeed;
            
            if (projectileSpeed <= 0f)
                return direction;

            // Flight time assumes straight travel over the center-to-center distance.
            float flightTime = distance / projectileSpeed;

            // Example: distance 5 and speed 10 give flightTime 0.5, so 4.9·0.25 − 0.3 = 0.925 is
            // added to y. Flights shorter than 0.6 / 4.9 ≈ 0.122 s give a negative value and are
            // left uncorrected.
            float gravityDrop = 4.9f * flightTime * flightTime - 0.6f * flightTime;

            if (gravityDrop > 0f)
                direction.y += gravityDrop;

            return direction;
        }
        private bool ShouldChangeOrbitDirection(Vector2 targetPos, float orbitDist)
        {
            // Probes 1.25 rad ahead along the spin (half a second at OrbitSpeed), at radius
            // orbitDist * 0.5. That is smaller than the radius UpdateOrbitBehavior actually orbits
            // at.
            float testAngle = _orbitAngle + _orbitDirection * OrbitSpeed * 0.5f;
            var desiredRelativePos = orbitDist * 0.5f * new Vector2(Mathf.Cos(testAngle), Mathf.Sin(testAngle));
            var testPosition = targetPos + desiredRelativePos;

            if (!IsPositionSafe(testPosition, orbitDist))
            {
                return true;
            }

            // A second bounds test using WorldBound.IsIn with its extra 2f argument, separate from
            // IsPositionSafe's own checks.
            if (!WorldBound.IsIn(testPosition, 2f)) return true;

            return false;
        }
        /// <summary>
        /// Picks the nearest living, in-bounds enemy within 15 units that the player can attack,
        /// using squared pivot distance. It changes _target and CurrentTarget only when such an
        /// enemy exists and differs from the current one.
        /// </summary>
        private void UpdateToClosestTarget(PlayerController playerController)
        {
            var player = playerController.Player;
            const int enemyLayer = (int)(0 | EntityType.Enemy);
            using var pool = player.GetAttackTargetsInRange(
                (EntityType)enemyLayer,
                15f,
                out var entities);

            LivingEntity? closestTarget = null;
            float closestDistSqr = float.MaxValue;
            var playerPosition = player.transform.position;

            foreach (var entity in entities)
            {
                if (entity == null || entity.IsDead || !WorldBound.IsIn(entity.transform.position) ||
                    !player.CanAttack(entity)) continue;

                float distSqr = (entity.transform.position - playerPosition).sqrMagnitude;
                // Written as a negation so a NaN distance is also skipped.
                if (!(distSqr < closestDistSqr)) continue;
                closestDistSqr = distSqr;
                closestTarget = entity;
            }

            if (closestTarget != null && closestTarget != _target)
            {
                _target = closestTarget;
                if (_controller != null)
                {
                    _controller.CurrentTarget = _target;
                }
            }
        }

        public void OnDrawGizmos() {}
    }
}
