/*
 * An AI state that halts the controlled player, turns it toward a fixed direction for a random 0.5
 * to 1.5 second wind-up, then throws the held item at a point a set distance along that direction.
 * SetAIController and Initialize must run before OnEnter, because OnEnter reads the controller and
 * OnUpdate reads the stored direction and distance. OnEnter stops movement and the destination
 * tracker, OnUpdate counts down and throws once, and OnExit lets the tracker move again.
 */
using UnityEngine;

namespace AI.PlayerControllerState
{
    public class ThrowDirectionAction : IAIState, IUpdate, IDrawGizmos, IEnter, IExit
    {
        private IAIPlayerController _controller;

        private Vector2 _throwDirection;     // 投掷方向
        private float _delayTimer;           // 0.5~1.5 秒的预备期
        private bool _isThrowing = false;    // 只执行一次
        private float _throwDistance;        // 投掷落点距离

        public bool IsFinished { get; private set; }

        /// <summary>
        /// 初始化投掷方向
        /// </summary>
        public void Initialize(Vector2 throwDirection, float throwDistance = 3f)
        {
            // Normalizing makes _throwDistance the real length from the player; a zero direction
            // stays zero, so the target becomes the player's own position.
            _throwDirection = throwDirection.normalized;
            _throwDistance = throwDistance;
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

            // Losing the item during the wind-up ends the state with no throw, and this check
            // keeps reporting finished on later frames.
            if (IsFinished || !player.ItemHolder.IsHoldingItem)
            {
                IsFinished = true;
                return;
            }

            if (!_isThrowing)
            {
                _delayTimer -= Time.deltaTime;
                player.Watching.LookDir(_throwDirection);

                if (_delayTimer <= 0f)
                {
                    // The flag is set before throwing so the countdown and throw happen once; e.g.
                    // standing at (2,1) facing (0,1) with distance 3, the target is (2,4).
                    _isThrowing = true;

                    // 计算投掷目标位置（玩家位置 + 方向 * 距离）
                    Vector2 targetPos = (Vector2)player.transform.position + _throwDirection * _throwDistance;

                    // 执行投掷
                    if (!player.PlayerThrow.AIThrowToPosition(targetPos))
                    {
                        // When the throw is refused, the item is dropped instead, unless the
                        // player is in the Production state, where it stays held.
                        if (!player.State.HasState(PlayerState.Production))
                        {
                            player.ItemHolder.HoldingItem?.Drop();
                        }
                    }

                    IsFinished = true;
                }
            }
        }

        public void OnExit()
        {
            _controller.DestinationTracker.IsStopped = false;
        }

        public void OnDrawGizmos() { }
    }
}
