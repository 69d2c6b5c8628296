/*
 * Moves a bullet along a spiral around StartPosition. The angle starts toward the target and turns
 * over time, while the radius grows from MinRadius. Each frame, a line cast along the step finds
 * hits.
 */
using UnityEngine;

public class ScrewBullet : Bullet
{
    [SerializeField]
    private float _rotateRatio = 1;

    public float MinRadius = 1f;

    private float _elapsedTime = 0;

    private float _initialAngle;

    private bool _posUpdated;

    protected override void MoveAndCheck()
    {
        // Spiral time runs at 0.6 times real time.
        _elapsedTime += Time.deltaTime * 0.6f;

        Transform tr = transform;

        float angle = _initialAngle + (_rotateRatio * _elapsedTime * 360f);
        // With _rotateRatio 1 the radius stays at MinRadius, so the path is a circle. Example with
        // _rotateRatio 0.5 and Speed 4: at spiral time 1 (about 1.67 s), the angle is the start
        // angle plus 180 degrees and the radius is 1 + 2 = 3.
        float radius = MinRadius + (Speed * _elapsedTime * (1f - _rotateRatio));

        float x = Mathf.Cos(angle * Mathf.Deg2Rad) * radius;
        float y = Mathf.Sin(angle * Mathf.Deg2Rad) * radius;

        Vector2 nextPosition = new Vector2(StartPosition.x + x, StartPosition.y + y);

        RaycastHit2D raycastHit2D = Physics2D.Linecast(tr.position, nextPosition, LayerMask);

        // draw debug line in scene view
        Debug.DrawLine(tr.position, nextPosition, Color.grey);

        tr.position = nextPosition;

        // Hits on the first step after Fire are skipped, because that step starts from the
        // bullet's position at fire time rather than from a point on the spiral.
        if (_posUpdated && raycastHit2D)
        {
            Entity other = EntityManager.Instance.GetEntityByCollider(raycastHit2D.collider);

            if (other is IDamageTaker damageTaker && other)
            {
                if (BulletHitCondition(attackEvent.attacker, other))
                {
                    if (other is LivingEntity livingEntity && livingEntity.IsDead)
                    {
                        return;
                    }

                    attackEvent.position = raycastHit2D.point;
                    OnCollision(damageTaker);
                }
            }
        }

        _posUpdated = true;
    }

    public override void Fire(Vector2 target)
    {
        _posUpdated = false;

        base.Fire(target);
        _elapsedTime = 0f;

        Vector2 startPos = transform.position;
        Vector2 direction = target - startPos;
        // The starting angle points from the bullet's position at fire time toward the target.
        _initialAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
    }
}
