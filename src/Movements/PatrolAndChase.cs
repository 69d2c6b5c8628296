/*
 * Switches a monster between wandering around its start point and chasing. Every update,
 * ChaseUpdate looks for the nearest attackable entity within _chaseRange and, when that flips
 * whether anything is in range or no loop is alive, starts the Chase or Patrol loop. Each loop
 * start cancels the previous loop's token and links a new one to the object's destroy token, so
 * one loop steers RigidBodyMove and both stop on destroy.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Pool;

namespace Movements {
[RequireComponent(typeof(RigidBodyMove))]
public class PatrolAndChase : Movement {
    [SerializeField] private float _patrolRange = 5.0f; // 초기 위치 중심으로 배회할 범위
    [SerializeField] private float _patrolWaitTime = 0.5f; // 배회 지점 도착 후 대기 시간
    [SerializeField] private float _chaseRange = 10f;  // 플레이어를 발견하고 쫓아가는 범위

    private Vector2 _startPosition;
    private bool _isChasing = false;
    private bool _isInitialized;
    protected MonsterStateController MonsterStateController;

    /// <summary>
    /// Falls back to Movement's rule when no MonsterStateController is present.
    /// </summary>
    public override bool CanMove {
        get {
            if (!MonsterStateController)
                return base.CanMove;
            return MonsterStateController.CanMove;
        }
    }

    private CancellationTokenSource _moveCancellationTokenSource;

    protected override void Awake() {
        MonsterStateController = GetComponent<MonsterStateController>();
        base.Awake();
    }

    protected override void OnUpdate() {
        base.OnUpdate();
        ChaseUpdate();
    }
    
    /// <summary>
    /// Protected entry that runs only Movement's OnUpdate, without ChaseUpdate.
    /// </summary>
    protected void BaseUpdate() {
        base.OnUpdate();
    }

    public override void OnSpawned() {
        base.OnSpawned();
        _isChasing = false;
        // Clearing _isInitialized makes Patrol capture a fresh start position after respawn.
        _isInitialized = false;
    }

    private async UniTask Chase() {
        _moveCancellationTokenSource?.Cancel();
        _moveCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        while (!_moveCancellationTokenSource.IsCancellationRequested) {
            await UniTask.Yield(_moveCancellationTokenSource.Token);
            
            if (SearchTarget.TargetEntity == null)
                continue;
            
            var targetPosition = SearchTarget.TargetEntity.transform.position;
            // The loop steers toward SearchTarget's target, not the nearest entity picked in
            // ChaseUpdate, and stops once within SearchTarget.ChaseRange.
            var canMove = Vector2.Distance(transform.position, targetPosition) > SearchTarget.ChaseRange &&
                               CanMove;
            if (canMove) {
                RigidBodyMove.SetDestination(targetPosition);
            }
            else {
                RigidBodyMove.SetDestination(transform.position);
            }

            MovementAnimation?.OnMoveStateChanged(canMove);
        }
    }

    private async UniTask Patrol() {
        _moveCancellationTokenSource?.Cancel();
        _moveCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        while (!_moveCancellationTokenSource.IsCancellationRequested) {
            await UniTask.Yield(_moveCancellationTokenSource.Token);

            var canMove = CanMove;
            MovementAnimation?.OnMoveStateChanged(canMove);
            
            if (canMove) {
                // The start point is taken on the first movable patrol frame after spawn and
                // reused for every later wander point.
                if (!_isInitialized) {
                    _startPosition = transform.position;
                    _isInitialized = true;
                }
                    
                var worldBounds = WorldBound.Collider2D.bounds;
                // 기본적으로 설정된 배회 범위 내에서 무작위 위치를 선택
                var randomCircle = Random.insideUnitCircle * _patrolRange;
                var destination = _startPosition + new Vector2(randomCircle.x, randomCircle.y);
                // Keeps the point 0.5 inside the world collider's bounds; e.g. with bounds x from
                // -10 to 10, an x of 12 becomes 9.5.
                var clampedX = Mathf.Clamp(destination.x, worldBounds.min.x + 0.5f, worldBounds.max.x - 0.5f);
                var clampedY = Mathf.Clamp(destination.y, worldBounds.min.y + 0.5f, worldBounds.max.y - 0.5f);
                destination = new Vector2(clampedX, clampedY);
                RigidBodyMove.SetDestination(destination);
                    
                // 목표 지점에 도착할 때까지 대기
                await UniTask.WaitUntil(() => RigidBodyMove.remainingDistance <= 0.1f, 
                    cancellationToken: _moveCancellationTokenSource.Token);
                // Both waits take the loop token, so switching to Chase or destroying the object
                // interrupts them.
                MovementAnimation?.OnMoveStateChanged(false);
                // 목표 지점 도착 후 대기
                await UniTask.WaitForSeconds(_patrolWaitTime, cancellationToken: _moveCancellationTokenSource.Token);
            }
        }
    }
    
    protected virtual void ChaseUpdate() {

        if(!CurrentEntity.IsInitialized)
            return;
        
        using (CurrentEntity.GetAttackTargetsInRange(CurrentEntity.AttackTargets, _chaseRange, out var results)) {
            var nearestDist = float.MaxValue;
            Entity target = null;
            
            foreach (var candidate in results) {
                var distance = Vector2.Distance(transform.position, candidate.transform.position);
                // Strict comparison keeps the first candidate on equal distances; no candidate
                // leaves target null, which means patrol.
                if (distance < nearestDist) {
                    nearestDist = distance;
                    target = candidate;
                }
            }

            var isChasing = target != null;
            
            // A restart also happens when no loop exists yet, as on the first update, or when the
            // current token was cancelled.
            if (_isChasing != isChasing || _moveCancellationTokenSource == null || _moveCancellationTokenSource.IsCancellationRequested) {
                _isChasing = isChasing;
                if (_isChasing) {
                    Chase().Forget();
                }
                else {
                    Patrol().Forget();
                }
            }
        }
    }
}
}
