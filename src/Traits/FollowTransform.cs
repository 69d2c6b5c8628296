/*
 * Copies the target's world position onto this object every frame, and does nothing while no
 * target is assigned.
 */
using UnityEngine;

namespace Traits
{
    public class FollowTransform : MonoBehaviour
    {
        [SerializeField] private Transform target;
        
        private void Update()
        {
            if (target == null)
            {
                return;
            }

            transform.position = target.position;
        }
    }
}
