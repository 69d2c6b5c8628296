/*
 * Moves a pooled NPC on the server: it walks to its start point when spawned, runs from hostiles,
 * and leaves the map at night. OnSpawned subscribes to the day-cycle event and starts the walk.
 * While the NPC is alive and not leaving, each server FixedUpdate scans for hostiles within
 * fleeRange. It then either steers away from them or stops in a help-me state when crowded or
 * cornered. At night, ReturnToForest waits out any flee or help-me state, walks past the nearest
 * world edge and releases the object to the pool. Despawn, death, deactivation and destruction
 * each cancel all three cancellation sources.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using ZLinq;

namespace Movements
{
    [RequireComponent(typeof(RigidBodyMove))]
    public class NPCMovement : Movement
    {
        /// <summary>
        /// Radius used both for the hostile scan and for the editor gizmo.
        /// </summary>
        [SerializeField] private float fleeRange = 5f;

        private float _idleTime;
        /// <summary>
        /// Set at the start of each Patrol and read by SearchPositionPosition, so a search uses the
        /// range of the patrol that called it.
        /// </summary>
        private float _patrolRange;
        public Vector3 startPos;

        /// <summary>
        /// Cancels the movement waits (start walk, idle, patrol, search); ReturnToForest cancels it
        /// when it takes over, so those waits stop steering the NPC.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Created on each spawn and used for the wait at the forest edge, so that walk outlives
        /// the cancelled movement source.
        /// </summary>
        private CancellationTokenSource _onPooledCancellationTokenSource;
        /// <summary>
        /// Recreated on each HelpMe and linked to destroyCancellationToken; cancelling it ends the
        /// help-me polling loop.
        /// </summary>
        private CancellationTokenSource _helpMeCancellationTokenSource;

        private int _npcAreaMask;

        private MoveState CurMoveState { get; set; }

        public override void OnSpawned()
        {
            // Movement logic runs only on the server.
            if (!NetworkServer.active)
                return;

            _onPooledCancellationTokenSource = new CancellationTokenSource();

            base.OnSpawned();
            CurMoveState = MoveState.None;
            RigidBodyMove.IsStopped = false;
            // Paired with the removals in OnDespawned and OnClientDead.
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging += OnStatusChange;
            MoveToStartPos().Forget();
        }

        private async UniTask MoveToStartPos()
        {
            // Active 시스템 타이밍 확보
            await UniTask.WaitUntil(() => gameObject.activeSelf);

            // Linked to destroyCancellationToken so the walk also stops when the object is
            // destroyed; a new source is made on every spawn.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            RigidBodyMove.SetDestination(startPos);

            // Start 지점보다 0.1만큼 더 가까우면 목적지에 도착한것으로 판단
            await UniTask.WaitUntil(() => RigidBodyMove.remainingDistance <= 0.1f,
                cancellationToken: _cancellationTokenSource.Token);
        }

        public override void OnDespawned()
        {
            base.OnDespawned();

            _cancellationTokenSource?.Cancel();
            _helpMeCancellationTokenSource?.Cancel();
            _onPooledCancellationTokenSource?.Cancel();

            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= OnStatusChange;
        }

        protected override void Start()
        {
            base.Start();

            // GetAreaFromName returns an area index and the mask needs that bit set, e.g. index 3
            // gives mask 8; every SamplePosition call here uses it to keep targets on that area.
            _npcAreaMask = 1 << NavMesh.GetAreaFromName("NPCWalkable");

            CurrentEntity.OnClientDeadEvent += OnClientDead;
        }

        private void OnClientDead(AttackEvent attackevent)
        {
            // Stops night handling and all pending waits once the entity dies, matching the IsDead
            // checks in OnStatusChange and FixedUpdate.
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= OnStatusChange;

            _onPooledCancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Cancel();
            _helpMeCancellationTokenSource?.Cancel();
        }

        private void OnStatusChange(DayCycleType dayCycleType)
        {
            if (CurrentEntity.IsDead)
                return;

            // Skipped once the forest trip has begun.
            if (CurMoveState == MoveState.GoToForest)
                return;

            if (dayCycleType == DayCycleType.Night)
            {
                ReturnToForest().Forget();
            }
        }

        public async UniTask ReturnToForest()
        {
            // 도망치거나, 도움청하기 일때 대기
            await UniTask.WaitUntil(
                () => CurMoveState != MoveState.Flee && CurMoveState != MoveState.HelpMe,
                cancellationToken: _cancellationTokenSource.Token);

            // Setting GoToForest before cancelling also stops FixedUpdate from scanning, so
            // nothing overrides the destination set below.
            CurMoveState = MoveState.GoToForest;
            _cancellationTokenSource?.Cancel();

            // The edge point is a Vector2, so movement is on the XY plane. Stepping one unit
            // further along the NPC-to-edge direction puts the target beyond the edge, e.g. NPC
            // (3,0), edge (10,0): dir (1,0), target (11,0).
            var closest = WorldBound.FindClosestEdgePoint(transform.position, 0);
            var dir = (closest - (Vector2)transform.position).normalized;
            closest = closest + dir;
            RigidBodyMove.SetDestination(closest);

            // Uses the pool token because the movement source was just cancelled; being within 1
            // unit counts as arriving.
            await UniTask.WaitWhile(
                () => RigidBodyMove.remainingDistance > 1f,
                cancellationToken: _onPooledCancellationTokenSource.Token);

            _cancellationTokenSource?.Cancel();
            _helpMeCancellationTokenSource?.Cancel();
            _onPooledCancellationTokenSource?.Cancel();
            // Every source is cancelled before release so no pending wait acts on the pooled
            // object.
            NetworkPoolManager.Release(gameObject);
        }

        /// <summary>
        /// Runs on every client; hiding the object also cancels any waits it has running there.
        /// </summary>
        [ClientRpc]
        private void ActiveChange(bool active)
        {
            gameObject.SetActive(active);
            if (!active)
            {
                _cancellationTokenSource?.Cancel();
                _helpMeCancellationTokenSource?.Cancel();
                _onPooledCancellationTokenSource?.Cancel();
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            if (CurrentEntity.IsDead)
                return;

            // Hostiles are ignored during the forest trip.
            if (CurMoveState == MoveState.GoToForest)
                return;

            FindEntity();
        }

        /// <summary>
        /// 회피 반경 내 엔티티 감지
        /// </summary>
        private void FindEntity()
        {
            // 자신을 공격하는/자신의 공격 대상을 공격하는 엔티티 탐색
            var entities = CurrentEntity.GetHostileTargetsInRange(CurrentEntity.AttackTargets, fleeRange).AsValueEnumerable();


            // While asking for help, the state is cleared instead of fleeing, so the next
            // FixedUpdate decides afresh, and the NPC moves again once no hostile is in range.
            if (CurMoveState == MoveState.HelpMe)
            {
                // 도움청하는 중 엔티티 감지시 플래그 초기화
                CurMoveState = MoveState.None;
                _helpMeCancellationTokenSource.Cancel();
                RigidBodyMove.IsStopped = false;
                return;
            }

            // Any hostile in range leads to Flee, which may become HelpMe. With none in range,
            // only a Flee state returns to None, leaving idle or patrol states and the current
            // destination untouched.
            if (entities.Any())
                Flee(entities);
            else if (CurMoveState == MoveState.Flee)
                CurMoveState = MoveState.None;
        }

        /// <summary>
        /// 엔티티 방향의 반대쪽으로 방향을 정한 뒤 이동
        /// </summary>
        private void Flee(ZLinq.ValueEnumerable<ZLinq.Linq.FromEnumerable<Entity>, Entity> entities)
        {
            var sumDistance = Vector3.zero;
            // At least one, because FindEntity calls Flee only after Any() found a hostile, so the
            // division below never divides by zero.
            var count = entities.Count();

            foreach (Entity entity in entities)
            {
                // Each offset points from a hostile to the NPC, so their average points away from
                // the group.
                var dist = transform.position - entity.transform.position;
                sumDistance += dist;
            }

            // Example: four hostiles at offsets (1,0), (-1,0), (0,1) and (0,-1) average to zero.
            // That magnitude is under 1.5 and the count of 4 exceeds 3, so the NPC asks for help
            // rather than fleeing.
            var avgDist = sumDistance / count;

            // 평균 거리가 1.5보다 작고 엔티티가 3보다 많으면 도움청하기
            if (avgDist.magnitude < 1.5f &&
                count > 3)
            {
                HelpMe();
                return;
            }

            // 도망칠 목표 지정
            if (NavMesh.SamplePosition(transform.position + avgDist.normalized * 3f,
                    out var fleeTargetPos, 4f, _npcAreaMask))
            {
                // The probe lies 3 units along the escape direction and may snap up to 4 units
                // onto the NPC area; when no point is found, the NPC asks for help instead.
                RigidBodyMove.SetDestination(fleeTargetPos.position);
                CurMoveState = MoveState.Flee;
                if (CurMoveState == MoveState.HelpMe)
                {
                    _helpMeCancellationTokenSource.Cancel();
                }
            }
            else
            {
                HelpMe();
            }
        }

        private void HelpMe()
        {
            // Keeps a single help-me source and polling loop while the state lasts.
            if (CurMoveState == MoveState.HelpMe)
                return;

            CurMoveState = MoveState.HelpMe;
            _helpMeCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            // Stays stopped until FindEntity clears the state and sets IsStopped back to false.
            RigidBodyMove.IsStopped = true;
            CreateHelpMeText().Forget();
        }

        private async UniTask CreateHelpMeText()
        {
            // Polls once a second; the Delay uses the same token, so cancellation also ends the
            // pending wait.
            while (!_helpMeCancellationTokenSource.IsCancellationRequested)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(1f), cancellationToken: _helpMeCancellationTokenSource.Token);
            }
        }

        // 정찰병
        private async UniTask Loop()
        {
            // Cycles idle then patrol until the movement source is cancelled, with PatrolCheck
            // timing each patrol.
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                await Idle();
                PatrolCheck().Forget();
                await Patrol();
            }
        }

        // 4.5초 이상 정찰지원으로 못갈경우 바로 돌아가도록 보장
        private async UniTask PatrolCheck()
        {
            // If the NPC is still patrolling after 4.5 s, cancelling the shared source ends
            // Patrol's wait and the Loop as well.
            await UniTask.Delay(TimeSpan.FromSeconds(4.5f), cancellationToken: _cancellationTokenSource.Token);
            if (CurMoveState == MoveState.Patrol)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        protected override void OnDestroy()
        {
            _onPooledCancellationTokenSource?.Cancel();
            _helpMeCancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Cancel();
        }

        private async UniTask Patrol()
        {
            _patrolRange = UnityEngine.Random.Range(1f, 3f);
            Vector3 pos;
            // 70% 확률로 주변 임의 지점 탐색
            if (startPos != Vector3.zero &&
                UnityEngine.Random.Range(0, 100) < 70)
            {
                // With a nonzero startPos, 70 of the 100 draws (0 to 99) pick a random nearby
                // point.
                pos = await SearchPositionPosition();
            }
            else
            {
                var dis = Vector3.Distance(startPos, transform.position);
                if (dis > 0.1f)
                {
                    // Otherwise the NPC steps back toward startPos by half to all of the gap,
                    // capped at the patrol range. For example, a gap of 4 and a factor of 0.75
                    // give 3, capped by range 2 to a 2-unit step.
                    pos = transform.position +
                          Mathf.Min(dis * UnityEngine.Random.Range(0.5f, 1f), _patrolRange) *
                          (startPos - transform.position).normalized;
                }
                else
                {
                    // Already within 0.1 of start, so a random point is searched instead.
                    pos = await SearchPositionPosition();
                }
            }

            CurMoveState = MoveState.Patrol;
            RigidBodyMove.SetDestination(pos);

            await UniTask.WaitUntil(() => RigidBodyMove.remainingDistance <= 0.1f,
                cancellationToken: _cancellationTokenSource.Token);
        }

        private async UniTask<Vector3> SearchPositionPosition()
        {
            CurMoveState = MoveState.SearchPosition;
            Vector3 pos;
            // A candidate is accepted only when WorldBound.IsIn(pos, 2f) holds and a point on the
            // NPC area can be sampled at any distance from it.
            do
            {
                // insideUnitCircle gives an XY offset with z 0, scaled to the patrol range.
                pos = transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * _patrolRange;
                // One try per frame keeps a long search from blocking a frame, and cancelling the
                // movement source ends the search here.
                await UniTask.Yield(_cancellationTokenSource.Token);
            } while (!WorldBound.IsIn(pos, 2f) ||
                     !NavMesh.SamplePosition(pos, out _, float.MaxValue, _npcAreaMask) ||
                     _cancellationTokenSource.IsCancellationRequested);

            return pos;
        }

        private async UniTask Idle()
        {
            _idleTime = UnityEngine.Random.Range(5f, 8f);
            CurMoveState = MoveState.Idle;
            await UniTask.Delay(TimeSpan.FromSeconds(_idleTime), cancellationToken: _cancellationTokenSource.Token);
        }

        private void OnDrawGizmosSelected()
        {
            // Restores the previous gizmo color for other gizmo drawing.
            Color origin = Gizmos.color;
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(transform.position, fleeRange);
            Gizmos.color = origin;
        }

        private enum MoveState
        {
            None,
            SearchPosition,
            Idle,
            Patrol,
            Flee,
            HelpMe,
            GoToForest,
        }
    }
}
