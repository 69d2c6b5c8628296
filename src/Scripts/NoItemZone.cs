/*
 * Keeps loose objects out of a 2D zone on the server. Every frame it checks grounded items,
 * available experience motes and non-fixed boss pieces against the zone collider. Any that overlap
 * it are moved outward from the collider's bounds center. Items and grounded boss pieces are
 * thrown to a point just past the collider edge that also lies within the world bounds. Motes are
 * pushed three units outward, and airborne boss pieces bounce off when heading back in.
 */
using Mirror;
using UnityEngine;

namespace Scripts
{
    public class NoItemZone : MonoBehaviour
    {
        [SerializeField] private Collider2D zoneCollider;

        /// <summary>
        /// Probes along the outward direction at a distance longer than the whole collider, takes
        /// the collider point closest to that probe and steps one unit further. Example: a 4 by 2
        /// box at the origin and an object at (1,0) give probe (5,0), edge point (2,0) and target
        /// (3,0).
        /// </summary>
        private Vector3 CalculatePushOutPosition(Vector3 objectPosition, Vector3? normalOverride = null)
        {
            var outNormal = normalOverride ??
                            (objectPosition - zoneCollider.bounds.center)
                            .normalized;

            var maxDistance = Mathf.Max(zoneCollider.bounds.size.x, zoneCollider.bounds.size.y);
            return
                (Vector3)zoneCollider.ClosestPoint(objectPosition + outNormal * maxDistance) +
                outNormal; // target position
        }

        /// <summary>
        /// If the straight-out target falls outside the world bounds, tries the direction rotated
        /// in 45 degree steps, up to eight times, and keeps the first target inside; if none is
        /// inside, the last attempt is returned.
        /// </summary>
        private Vector3 GetCalculatedPushOutPosition(Vector3 objectPosition, float angleOffset = 45f)
        {
            var validPosition = CalculatePushOutPosition(objectPosition);

            if (!WorldBound.IsIn(validPosition))
            {
                var dir = (objectPosition - zoneCollider.bounds.center).normalized;
                var currentAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

                for (int i = 1; i <= 8; i++)
                {
                    var newAngle = currentAngle + angleOffset * i;

                    var newDir = new Vector3(
                        Mathf.Cos(newAngle * Mathf.Deg2Rad),
                        Mathf.Sin(newAngle * Mathf.Deg2Rad));

                    validPosition = CalculatePushOutPosition(objectPosition, newDir);

                    if (WorldBound.IsIn(validPosition))
                        break;
                }
            }

            return validPosition;
        }

        private void Awake()
        {
        }

        private void Update()
        {
            if (!NetworkServer.active)
                return;

            // ✅ 아이템이 no item 영역에 들어가면 밀어낸다.
            foreach (var item in ItemManager.Items)
            {
                if (!item || !item.IsGrounded || item.IgnorePush) continue;
                var position = item.transform.position;

                if (!zoneCollider.OverlapPoint(position)) continue;

                var target = GetCalculatedPushOutPosition(position);
                item.ThrowToPoint(target);
            }

            // ✅ 경험치 구슬이 no item 영역에 들어가면 밀어낸다.
            foreach (var expMote in ExpMote.AvailableExpMotes)
            {
                if (!expMote || !expMote.IsAvailable) continue;
                var position = expMote.transform.position;

                if (!zoneCollider.OverlapPoint(position)) continue;

                var target = position + ((position - zoneCollider.bounds.center).normalized * 3);
                expMote.Push(target);
            }

            // ✅ 보스 조각이 no item 영역에 들어가면 밀어낸다.
            foreach (var bossPiece in BossPieceManager.Pieces)
            {
                if (!bossPiece || bossPiece is FixedBossPiece) continue;
                var position = bossPiece.transform.position;


                if (!zoneCollider.OverlapPoint(position)) continue;

                var target = GetCalculatedPushOutPosition(position);
                if (bossPiece.IsGrounded)
                {
                    Debug.DrawLine(position, target, UnityEngine.Random.ColorHSV(), 1f);
                    bossPiece.ThrowToPoint(target);
                }
                else if (!bossPiece.IsMovementStopped)
                {
                    var toTargetVector = (target - position).normalized;
                    var toCenterOutVector = (position - zoneCollider.bounds.center).normalized;
                    // A negative dot product means the piece is moving away from its escape point,
                    // back into the zone, so it is bounced outward.
                    if (Vector2.Dot(toTargetVector, bossPiece.CurrentVelocity.normalized) < 0)
                        bossPiece.Bounce(toCenterOutVector);
                }
            }
        }
    }
}
