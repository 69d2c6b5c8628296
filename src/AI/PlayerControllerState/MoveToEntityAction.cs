/*
 * Walks the AI toward a Transform until within a stop distance, optionally fighting on the way.
 * The stop distance is either fixed or polled each frame from a delegate, depending on which
 * Initialize overload ran last. With combat allowed and a weapon held, it rescans for the nearest
 * attackable enemy every half second, aims at it, and presses attack at most seven times per
 * second when in weapon range. Otherwise it releases attack and looks toward the destination.
 * OnExit resets the path.
 */
using System;
using BrawlBrio.Combat;
using BrawlBrio.Core;
using BrawlBrio.Scripts.GameMode;
using UnityEngine;
using UnityEngine.Pool;
using ZLinq;

namespace AI.PlayerControllerState
{
    /// <summary>
    /// Executes a move to target
    /// </summary>
    public class MoveToEntityAction : IAIState, IEnter, IExit
    {
        private IAIPlayerController _controller = null!;
        private Transform? _target;
        /// <summary>
        /// When set, the delegate takes precedence over _fixedStopDistance. Each overload clears
        /// the other, so the last Initialize call decides.
        /// </summary>
        private Func<float>? _dynamicStopDistance;
        private float _fixedStopDistance;
        private bool _allowCombat;
        private LivingEntity? _combatTarget;
        private float _lastTargetCheckTime;
        private float _lastAttackTime;
        private const float MaxClickPerSecond = 7f;
        
        public bool IsFinished { get; private set; }

        public void Initialize(Transform target, float stopDistance, bool allowCombat = false)
        {
            _target = target;
            _fixedStopDistance = stopDistance;
            _dynamicStopDistance = null;
            _allowCombat = allowCombat;
        }

        public void Initialize(Transform target, Func<float> stopDistanceProvider, bool allowCombat = false)
        {
            _target = target;
            _dynamicStopDistance = stopDistanceProvider;
            _fixedStopDistance = 0f;
            _allowCombat = allowCombat;
        }

        public void SetAIController(IAIPlayerController controller) => _controller = controller;

        public void OnEnter()
        {
            IsFinished = false;
            // Clearing the combat target stops an enemy from a previous run being attacked.
            // _lastTargetCheckTime carries over, so the first rescan happens once 0.5 s has passed
            // since the last one.
            _combatTarget = null;
        }

        public void OnUpdate()
        {
            // A destroyed Transform compares equal to null under Unity's equality, so this also
            // covers destroyed targets.
            if (_target == null || !_target.gameObject.activeInHierarchy)
            {
                IsFinished = true;
                return;
            }

            var playerPos = _controller.PlayerController.Player.transform.position;
            var targetPos = _target.position;
            // Both positions are reduced to 2D, and distance is to the target's pivot, not its
            // collider.
            float distance = Vector2.Distance(playerPos, targetPos);
            float stopDist = _dynamicStopDistance?.Invoke() ?? _fixedStopDistance;

            if (distance <= stopDist)
            {
                IsFinished = true;
                return;
            }

            // Combat needs both the allowCombat flag and WeaponHandler.IsWeapon.
            if (_allowCombat && _controller.PlayerController.Player.WeaponHandler.IsWeapon)
            {
                HandleCombatWhileMoving();
            }
            else
            {
                _controller.PlayerController.PlayerAttack.OnAttackButtonUp();
                _controller.PlayerController.PlayerWatching.SetLookPos(targetPos - playerPos);
            }

            // The destination's z is forced to 0.
            _controller.DestinationTracker.SetDestination(new Vector3(targetPos.x, targetPos.y, 0));
        }

        private void HandleCombatWhileMoving()
        {
            var playerController = _controller.PlayerController;
            var player = playerController.Player;

            if (Time.time - _lastTargetCheckTime > 0.5f)
            {
                _lastTargetCheckTime = Time.time;
                UpdateToClosestTarget(playerController);
            }

            if (_combatTarget != null && !_combatTarget.IsDead && WorldBound.IsIn(_combatTarget.transform.position))
            {
                var targetCollider = _combatTarget.Collider2D;
                // Range is measured to the nearest point of an enabled, active collider, and to
                // the pivot otherwise.
                var closestPos = targetCollider != null && targetCollider is { enabled: true, gameObject: { activeInHierarchy: true } }
                    ? targetCollider.ClosestPoint(player.transform.position)
                    : (Vector2)_combatTarget.transform.position;
                float distToTargetSqr = (closestPos - (Vector2)player.transform.position).sqrMagnitude;
                // Falls back to 6 without weapon data. Squared comparison: range 6 means a squared
                // distance of 36 or less is in range.
                float currentAttackRange = player.WeaponHandler.CurrentWeapon?.Data.Stat.AttackRange ?? 6f; // 무기 사거리 직접 사용
                float currentAttackRangeSqr = currentAttackRange * currentAttackRange;

                // Aims at the enemy's pivot even though range was measured to its collider.
                playerController.PlayerWatching.SetLookPos((Vector2)_combatTarget.transform.position - (Vector2)player.transform.position);
                if (distToTargetSqr <= currentAttackRangeSqr)
                {
                    // Same throttle as AttackOrbitAction: presses at least 1/7 s apart, each also
                    // using the held item.
                    if (Time.time - _lastAttackTime >= 1f / MaxClickPerSecond)
                    {
                        _lastAttackTime = Time.time;
                        playerController.PlayerAttack.OnAttackButtonDown();
                        playerController.PlayerItemHolderController.Use();
                    }
                }
                else
                {
                    playerController.PlayerAttack.OnAttackButtonUp();
                }
            }
            else
            {
                // With no valid enemy, the AI looks back at the destination and releases attack.
                playerController.PlayerWatching.SetLookPos((Vector2)_target!.position - (Vector2)player.transform.position);
                playerController.PlayerAttack.OnAttackButtonUp();
            }
        }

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
                if (!(distSqr < closestDistSqr)) continue;
                closestDistSqr = distSqr;
                closestTarget = entity;
            }

            // Assigned unconditionally, so an empty scan clears the combat target, unlike
            // AttackOrbitAction, which keeps its old one.
            _combatTarget = closestTarget;
        }

        public void OnExit() => _controller.DestinationTracker.ResetPath();
        
        public void OnDrawGizmos() {}
    }
}
