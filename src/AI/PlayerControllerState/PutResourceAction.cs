/*
 * Delivers the held item to an ItemDetector.ItemCollector by throwing it. OnEnter paths toward the
 * collector. OnUpdate waits out a random pre-throw delay, keeps walking while the player's center
 * is farther than the throw distance, then asks PlayerThrow.AIThrowToPosition to throw. After a
 * successful throw it waits another 0.5 s before finishing. It also finishes if the collector
 * becomes inactive or the player stops holding an item.
 */
using Game;
using BrawlBrio.Economy;
using UnityEngine;

namespace AI.PlayerControllerState
{
    /// <summary>
    /// Executes a put resource attempt
    /// </summary>
    public class PutResourceAction : IAIState, IEnter, IExit
    {
        private IAIPlayerController _controller = null!;
        private ItemDetector.ItemCollector _collector = null!;
        
        private float _throwTimer;
        /// <summary>
        /// Randomized in Initialize, not OnEnter, so re-entering without a new Initialize starts
        /// with the delay already spent.
        /// </summary>
        private float _preThrowTimer;
        private bool _isThrowing;
        private float _throwDistance;
        
        public bool IsFinished { get; private set; }

        public void Initialize(ItemDetector.ItemCollector collector, float throwDistance = 3f)
        {
            _collector = collector;
            _throwDistance = throwDistance;
            _preThrowTimer = UnityEngine.Random.Range(0.5f, 1.5f);
        }
        
        public void SetAIController(IAIPlayerController controller) => _controller = controller;

        public void OnEnter()
        {
            IsFinished = false;
            _isThrowing = false;
            _throwTimer = 0f;
            _controller.DestinationTracker.SetDestination(_collector.transform.position);
        }

        public void OnUpdate()
        {
            if (_collector == null ||
                !_collector.gameObject.activeInHierarchy ||
                !_controller.PlayerController.Player.ItemHolder.IsHoldingItem)
            {
                IsFinished = true;
                return;
            }

            _preThrowTimer -= Time.deltaTime;
            // Movement toward the collector set in OnEnter continues during this delay.
            if (_preThrowTimer > 0) return;
            
            if (_isThrowing)
            {
                _throwTimer += Time.deltaTime;
                // The post-throw wait ends after 0.5 s. It can end sooner through the check above
                // once the player no longer holds an item.
                if (_throwTimer > 0.5f) IsFinished = true;
                return;
            }

            var collectorPos = _collector.transform.position;

            // Compares the player's center with the collector's pivot. Example: with the default
            // 3, the throw starts only within 3 units, and the destination is refreshed every
            // frame until then.
            if (Vector2.Distance(_controller.PlayerController.Player.CenterPos, collectorPos) > _throwDistance)
            {
                _controller.PlayerController.PlayerWatching.SetLookPos((Vector2)collectorPos - _controller.PlayerController.Player.CenterPos);
                _controller.DestinationTracker.SetDestination(collectorPos);
                return;
            }

            _controller.PlayerController.PlayerWatching.SetLookPos((Vector2)collectorPos - _controller.PlayerController.Player.CenterPos);
            bool thrown = _controller.PlayerController.Player.PlayerThrow.AIThrowToPosition(collectorPos);
            
            // A failed throw leaves _isThrowing false, so the throw is retried on the next frame.
            if (thrown)
            {
                _isThrowing = true;
            }
        }
        
        public void OnExit() => _controller.DestinationTracker.ResetPath();
        
        public void OnDrawGizmos() {}
    }
}
