/*
 * Ends when the local player comes within completeDistance of the target transform, checked every
 * frame while the phase is running.
 */
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public class MoveToPhase : StringPhase, ITargetTransformPhase, IUIPhase
    {
        [SerializeField]
        public Transform target;
        [SerializeField] private float completeDistance;
        public Transform TargetTransform => target;
        /// <summary>
        /// Keeps the target's last known position, so the distance check still works if the target
        /// object is destroyed during the phase.
        /// </summary>
        private Vector2 _targetLastPosition;
        private global::Player _player;

        protected override void OnStartPhase()
        {
            if (!target)
            {
                throw new System.NullReferenceException("target is null.");
            }
            _player = LocalPlayer.Player;
        }

        private void Update()
        {
            if (!IsRunning)
            {
                return;
            }

            if (target)
            {
                _targetLastPosition = target.position;
            }
            if (!_player)
            {
                return;
            }
            // The stored position is a Vector2, so its z is 0 here. For example, a player at (3,
            // 4, 5) and a target at the origin are about 7.07 apart, not 5.
            var distance = Vector3.Distance(_player.transform.position, _targetLastPosition);
            // The comparison is strict, so a distance exactly equal to completeDistance doesn't
            // end the phase.
            if (distance < completeDistance)
            {
                EndPhase();
            }
        }

        protected override void OnEndPhase()
        {
        }
    }
}
