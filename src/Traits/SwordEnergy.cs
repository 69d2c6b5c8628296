/*
 * Pooled crescent projectile that flies along its local right axis and, each physics step, sweeps
 * a line across its arc to hit each eligible living entity once. Every hit consumes one life and
 * thins the line, and the object returns to the pool when life runs out or it leaves the world
 * bounds.
 */
using System.Collections.Generic;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;

namespace Traits
{
    public class SwordEnergy : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
    {
        [SerializeField] private LineRenderer lineRenderer;
        private HashSet<IDamageTaker> _hitTargets;

        private static readonly LazyAddressable<GameObject> CriticalHitEffect = new("CriticalHitEffect");

        private LivingEntity _attacker;
        private float _damage;
        private float _radius;
        private float _arcAngle;
        private int _life;
        private Vector2 _attackerPos;

        public void Initialize(LivingEntity attacker, float damage, float radius, float arcAngle, int life)
        {
            var pos = new Vector3[50];
            // The arc is clamped to at least 7 degrees. Each point is shifted left by radius, so
            // the arc's middle (angle 0) sits at the object's origin and the ends curve back
            // behind it.
            arcAngle = Mathf.Max(arcAngle, 7f);
            for (int i = 0; i < pos.Length; i++)
            {
                float angle = Mathf.Lerp(-arcAngle / 2f, arcAngle / 2f, (float)i / pos.Length);
                pos[i] = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad) * radius, Mathf.Sin(angle * Mathf.Deg2Rad) * radius) - Vector3.right * radius;
            }

            lineRenderer.positionCount = pos.Length;
            lineRenderer.SetPositions(pos);
            
            // The width curve is zero at both ends and peaks at 0.8 in the middle, giving a
            // tapered crescent.
            AnimationCurve widthCurve = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(0.1f, 0.2f, 2f, 2f),
                new Keyframe(0.5f, 0.8f, 0f, 0f),
                new Keyframe(0.9f, 0.2f, -2f, -2f),
                new Keyframe(1f, 0f)
            );

            lineRenderer.widthCurve = widthCurve;

            _attacker = attacker;
            // Knockback direction is measured from where the attacker stood at Initialize, not
            // where it is later.
            _attackerPos = attacker.CenterPos;
            _damage = damage;
            _radius = radius;
            _arcAngle = arcAngle;
            _life = life;

            UpdateLife();
        }

        /// <summary>
        /// Line thickness tracks remaining life: 3 lives give 0.3, dropping by 0.1 per hit.
        /// </summary>
        private void UpdateLife() => lineRenderer.widthMultiplier = _life * 0.1f;

        private void FixedUpdate()
        {
            transform.Translate(Vector3.right * (Time.fixedDeltaTime * 10f));

            // Half the cross-line length: radius 2 and arc 90 degrees give 2·tan 45° = 2, so the
            // swept line spans 4 units along local up.
            float halfArcSideLength = _radius * Mathf.Tan(_arcAngle * Mathf.Deg2Rad / 2);

            Vector3 startPos = transform.position - transform.up * halfArcSideLength;
            Vector3 endPos = transform.position + transform.up * halfArcSideLength;

            RaycastHit2D[] hits = Physics2D.LinecastAll(startPos, endPos);

            Debug.DrawLine(startPos, endPos, Color.red);

            foreach (var hit in hits)
            {
                // Each damage taker is hit at most once per spawn, and entities the attacker
                // cannot attack are skipped.
                if (!_hitTargets.Contains(hit.collider.GetComponentInParent<IDamageTaker>()))
                {
                    IDamageTaker damageTaker = hit.collider.GetComponentInParent<IDamageTaker>();
                    if (damageTaker == null) continue;
                    if (damageTaker is LivingEntity entity)
                    {
                        if (!_attacker.CanAttack(entity)) continue;


                        // Damage is applied only on the server, while the hit effect, hit record
                        // and life loss happen wherever this runs.
                        if (NetworkServer.active)
                        {
                            damageTaker.TakeDamage(new AttackEventBuilder(_attacker, _damage)
                                .SetPosition(hit.point)
                                .SetDamageType(DamageType.Trait | DamageType.Melee)
                                .SetKnockBackTime(0.1f)
                                .SetStrength(0.6f)
                                .SetDirection((entity.CenterPos - _attackerPos).normalized)
                                .Build());
                        }

                        PoolManager.Get(CriticalHitEffect.Value, entity.CenterPos, Quaternion.identity);

                        _hitTargets.Add(damageTaker);
                        _life--;

                        UpdateLife();

                        if (_life <= 0)
                        {
                            PoolManager.Release(gameObject);
                            // Stops processing the remaining hits once the object has gone back to
                            // the pool.
                            return;
                        }
                    }
                }
            }

            if (!WorldBound.IsIn(transform.position, 0f))
            {
                PoolManager.Release(gameObject);
            }
        }

        public void OnSpawned()
        {
            // The set must exist before FixedUpdate runs, so spawning through the pool is a
            // precondition; OnDespawned hands it back.
            _hitTargets = CollectionPool<HashSet<IDamageTaker>, IDamageTaker>.Get();
        }

        public void OnDespawned()
        {
            CollectionPool<HashSet<IDamageTaker>, IDamageTaker>.Release(_hitTargets);
        }
    }
}
