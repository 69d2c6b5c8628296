/*
 * An AI state that halts the controlled player, keeps it facing a target player for a random 0.5
 * to 1.5 second wind-up, then throws the held item at that player's position. SetAIController and
 * Initialize must come before OnEnter. OnEnter stops movement and the tracker, OnUpdate aims and
 * throws once, and OnExit releases the tracker.
 */
using UnityEngine;

namespace AI.PlayerControllerState
{
    public class ThrowToPlayerAction : IAIState, IUpdate, IDrawGizmos, IEnter, IExit
    {
        private IAIPlayerController _controller;

        private Player _targetPlayer;
        private float _delayTimer;          // 0.5~1.5 秒的预备期
        private bool _isThrowing = false;   // 一次性触发

        public bool IsFinished { get; private set; }

        /// <summary>
        /// 外部初始化（仅接受 Player 类型）
        /// </summary>
        public void Initialize(Player targetPlayer)
        {
            _targetPlayer = targetPlayer;
        }

        public void SetAIController(IAIPlayerController controller)
        {
            _controller = controller;
        }

        public void OnEnter()
        {
            _delayTimer = Random.Range(0.5f, 1.5f);
            _isThrowing = false;
            IsFinished = false;

            // 停止移动
            _controller.PlayerController.PlayerMove.SetInputDirection(Vector2.zero);
            _controller.DestinationTracker.IsStopped = true;
        }

        public void OnUpdate()
        {
            var player = _controller.PlayerController.Player;

            // A missing or dead target, or no item in hand, ends the state at once without
            // throwing.
            if (_targetPlayer == null || _targetPlayer.IsDead || IsFinished || !player.ItemHolder.IsHoldingItem)
            {
                IsFinished = true;
                return;
            }

            // 已经执行过一次的话直接返回
            if (_isThrowing) return;

            // 减少计时器
            _delayTimer -= Time.deltaTime;

            // 方向计算
            Vector2 direction = _targetPlayer.transform.position - player.transform.position;

            // The direction is rebuilt every frame from both positions, so the player keeps facing
            // a target that moves during the wind-up.
            player.Watching.LookDir(direction);

            if (_delayTimer > 0f) return;

            // 立即执行一次（只进来一次，因为之后 _isThrowing=true）
            _isThrowing = true;

            // The throw aims where the target stands on the frame the timer runs out; a refused
            // throw drops the item unless the player is in Production.
            if (!player.PlayerThrow.AIThrowToPosition(_targetPlayer.transform.position))
            {
                if (!player.State.HasState(PlayerState.Production))
                {
                    player.ItemHolder.HoldingItem?.Drop();
                }
            }

            IsFinished = true;
        }

        public void OnExit()
        {
            _controller.DestinationTracker.IsStopped = false;
        }

        public void OnDrawGizmos() { }

    }
}
