using UnityEngine;

namespace _02.Scripts.Entity.Item
{
    /// <summary>
    /// The stage door's chain: keeps the rope's hand within the chain distance of where the rope
    /// starts, so the chained player cannot walk farther from the door than the chain allows.
    /// </summary>
    public class DoorVine : MonoBehaviour
    {
        private RopePhysics _rope;
        // No limit until the door sets one.
        private float _distance = float.PositiveInfinity;

        public void SetDistance(float distance) => _distance = distance;

        private void LateUpdate()
        {
            _rope ??= GetComponentInChildren<RopePhysics>();
            if (_rope == null || _rope.HandTransform == null) return;

            Vector2 offset = (Vector2)_rope.HandTransform.position - _rope.StartPos;
            if (offset.magnitude <= _distance) return;
            _rope.HandTransform.position = _rope.StartPos + Vector2.ClampMagnitude(offset, _distance);
        }
    }
}
