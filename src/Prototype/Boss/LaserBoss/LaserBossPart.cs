/*
 * Stores a per-part angle offset in degrees and, while selected in the editor, draws a two-unit
 * cyan line along the part's right direction rotated by that offset around Z.
 */
using Mirror;
using UnityEngine;

namespace Prototype.Boss.LaserBoss
{
    public class LaserBossPart : NetworkBehaviour
    {
        [SerializeField] float angleOffset;
        public float AngleOffset => angleOffset;

        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(transform.position, transform.position + Quaternion.Euler(0, 0, angleOffset) * transform.right * 2);
        }
    }
}
