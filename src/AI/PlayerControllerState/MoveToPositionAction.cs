/*
 * Moves the AI to a fixed point and finishes once within the stop distance, 0.5 by default,
 * measured in 2D so z is ignored. Each frame it re-aims toward the point and re-sends the
 * destination with z set to 0, and OnExit resets the path.
 */
using UnityEngine;

namespace AI.PlayerControllerState
{
    /// <summary>
    /// Executes a move to position attempt
    /// </summary>
    public class MoveToPositionAction : IAIState, IEnter, IExit
    {
        private IAIPlayerController _controller = null!;
        private Vector3 _targetPosition;
        private float _stopDistance;
        
        public bool IsFinished { get; private set; }

        public void Initialize(Vector3 targetPosition, float stopDistance = 0.5f)
        {
            _targetPosition = targetPosition;
            _stopDistance = stopDistance;
        }
        
        public void SetAIController(IAIPlayerController controller) => _controller = controller;

        public void OnEnter()
        {
            IsFinished = false;
        }

        public void OnUpdate()
        {
            var playerPos = _controller.PlayerController.Player.transform.position;
            // Vector2.Distance drops z from both positions, so a point with nonzero z still counts
            // as reached.
            float distance = Vector2.Distance(playerPos, _targetPosition);
            
            // Check if reached
            if (distance <= _stopDistance)
            {
                IsFinished = true;
                return;
            }
            
            // The look direction is the raw 3D difference, including any z component.
            _controller.PlayerController.PlayerWatching.SetLookPos(_targetPosition - playerPos);
            _controller.DestinationTracker.SetDestination(new Vector3(_targetPosition.x, _targetPosition.y, 0));
        }
        
        public void OnExit() => _controller.DestinationTracker.ResetPath();
        
        public void OnDrawGizmos() {}
    }
}
