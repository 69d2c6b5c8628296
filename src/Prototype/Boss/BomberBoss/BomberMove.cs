/*
 * Moves the boss between pillars on the bomber map by sinking it with an animation, placing it on
 * a pillar's stand point and popping it back up, while client RPCs raise or lower the pillars
 * themselves. MoveToMapPosition drives the sequence and awaits SetIsPopped, which sets the
 * animator flag and waits until a state with the matching tag is entered on layer 0. A single
 * cancellation source lets a new move or CancelMove interrupt the move in flight. Update keeps a
 * mask transform on the pillar anchor or the ground anchor, depending on what sits under the boss.
 */
using System;
using System.Threading;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.BomberBoss
{
    [RequireComponent(typeof(BomberBoss))]
    public class BomberMove : NetworkBehaviour
    {
        /// <summary>
        /// One source is used by every move; cancelling it is how a newer move or CancelMove stops
        /// the previous one.
        /// </summary>
        private readonly CancellationSource _moveCancellationTokenSource = new();
        [SerializeField] private StateEventProxy stateEventProxy;
        [SerializeField] private CustomNetworkAnimator animator;
        [SerializeField] private Transform maskTransform;
        [SerializeField] private Transform pillarMaskTransform;
        [SerializeField] private Transform groundMaskTransform;

        private BomberBoss _boss;

        private void Awake()
        {
            _boss = GetComponent<BomberBoss>();
        }

        /// <summary>
        /// The task completes when the animator enters a state tagged Idle (popped) or LittleIdle
        /// (sunk), so callers can await the whole transition rather than just the flag change.
        /// </summary>
        public async UniTask SetIsPopped(bool isPopped,
            CancellationToken cancellationToken = default)
        {
            if (isPopped)
            {
                animator.SetBool(AnimatorHash.IsPopped, true);
                await stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Idle, 0, cancellationToken);
            }
            else
            {
                animator.SetBool(AnimatorHash.IsPopped, false);
                await stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.LittleIdle, 0, cancellationToken);
            }
        }

        private void Update()
        {
            // Checked every frame because a pillar's Break removes it from the grid, which can
            // change what lies under the boss at any time.
            if (_boss.Map.GetElementAtPosition(_boss.CurrentMapPosition) is DestructibleBomberPillar)
                maskTransform.position = pillarMaskTransform.position;
            else
                maskTransform.position = groundMaskTransform.position;
        }

        public void CancelMove()
        {
            _moveCancellationTokenSource.Cancel();
        }

        public async UniTask MoveToMapPosition(Vector2Int targetPosition)
        {
            // Cancel runs first, so a move already in progress is interrupted even when this call
            // returns early below.
            _moveCancellationTokenSource.Cancel();

            var currentMapPosition = _boss.CurrentMapPosition;
            // Skips only when the boss is already on the target cell and popped; a sunk boss on
            // the same cell still runs the full sink-and-pop sequence.
            if (_boss.CurrentMapPosition == targetPosition && animator.GetBool(AnimatorHash.IsPopped)) return;

            var cancellationToken = _moveCancellationTokenSource.Token;
            _boss.SetStatus(BossStatus.Move);

            // The pillar under the boss is lowered on clients before the boss itself sinks.
            if (_boss.Map.GetElementAtPosition(currentMapPosition) is DestructibleBomberPillar currentPillar)
                RpcSetPillarPopped(currentPillar.CurrentMapPosition, false);

            try
            {
                await SetIsPopped(false, cancellationToken);
                var element = _boss.Map.GetElementAtPosition(targetPosition);
                // When the target cell holds no destructible pillar, the nearest pillar is used
                // instead; if that is not a destructible pillar either, the boss stays sunk and
                // only its status returns to Idle.
                if (element is not DestructibleBomberPillar) element = _boss.Map.FindNearestPillar(targetPosition);

                if (element is DestructibleBomberPillar pillar)
                {
                    transform.position = pillar.standTransform.position;
                    RpcSetPillarPopped(pillar.CurrentMapPosition, true);
                    await SetIsPopped(true, cancellationToken);
                }

                _boss.SetStatus(BossStatus.Idle);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the popped flag is cleared and the status reset to Idle so the
                // boss is not left in Move; the exception is then rethrown to the caller.
                animator.SetBool(AnimatorHash.IsPopped, false);
                _boss.SetStatus(BossStatus.Idle);
                throw;
            }
        }

        /// <summary>
        /// Runs on clients and looks the pillar up by grid cell; it does nothing if that cell holds
        /// no destructible pillar.
        /// </summary>
        [ClientRpc]
        private void RpcSetPillarPopped(Vector2Int position, bool isPopped)
        {
            (_boss.Map.GetElementAtPosition(position) as DestructibleBomberPillar)?.animator.SetBool(AnimatorHash.IsPopped, isPopped);
        }

        /// <summary>
        /// Teleports with no animation, status change or RPC; returns the pillar, or returns null
        /// and leaves the boss where it is when the cell holds no destructible pillar.
        /// </summary>
        public DestructibleBomberPillar MoveToMapPositionImmediately(Vector2Int targetPosition)
        {
            var element = _boss.Map.GetElementAtPosition(targetPosition);
            if (element is DestructibleBomberPillar pillar)
            {
                transform.position = pillar.standTransform.position;
                return pillar;
            }

            return null;
        }
    }
}
