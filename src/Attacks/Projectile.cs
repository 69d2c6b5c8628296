/*
 * Moves a pooled, networked projectile in a straight line and reports hits on entities to
 * subscribers. Initialize sets direction, speed and range; on the server, Update then advances the
 * position each frame and linecasts ahead, while the 2D collision and trigger callbacks also
 * report hits. Only colliders that EntityManager maps to an entity count as hits. A server-side
 * watcher returns the object to the network pool after it travels its maximum distance, and
 * OnDespawned spawns a tinted hit effect and resets per-use state for reuse.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using CyvaVan.Util;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Attacks
{
    public class Projectile : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
    {
        public static LazyResource<ParticleSystem> HitEffect = new("Prefab/ProjectileHitEffect");

        [SerializeField]
        private LayerMask bulletLayerMask;

        [SerializeField]
        private float radius = 0.5f;

        private CancellationTokenSource _cancellationTokenSource;
        private float Radius => radius * transform.localScale.x;

        /// <summary>
        /// Normalized by Initialize and zeroed on despawn.
        /// </summary>
        public Vector2 Direction;

        protected float _speed = 5;

        public Vector2 Velocity => Direction * _speed;
        public float Speed => _speed;
        private float _maxDistance;

        private SpriteRenderer _spriteRenderer;

        public event Action<Projectile, Entity, Vector2> OnHit;
        public event Action<Projectile> OnUpdate;

        private void Awake()
        {
            // Cached so OnDespawned can copy the sprite's tint onto the hit effect.
            _spriteRenderer = GetComponent<SpriteRenderer>();
        }

        protected virtual void Update()
        {
            // Raised before the server check, so subscribers run on clients as well.
            OnUpdate?.Invoke(this);

            if (!isServer)
            {
                return;
            }

            transform.position += (Vector3)Direction * (_speed * Time.deltaTime);

            // The cast starts at the already moved position and covers one more frame step: at
            // speed 5 and deltaTime 0.02 it checks the next 0.1 units.
            var to = transform.position + (Vector3)Direction * (_speed * Time.deltaTime);
            var ray = Physics2D.Linecast(transform.position, to, bulletLayerMask);

            Debug.DrawLine(transform.position, to, Color.red);

            if (!ray)
            {
                return;
            }

            var entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(ray.collider);

            if (entity == null)
            {
                return;
            }

            OnHit?.Invoke(this, entity, Direction);
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.red;
        }

        private void OnDestroy()
        {
            _cancellationTokenSource?.Cancel();
        }

        protected virtual void OnCollisionEnter2D(Collision2D other)
        {
            var entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(other.collider);

            if (entity)
            {
                OnHit?.Invoke(this, entity, Velocity);
            }
        }

        protected virtual void OnTriggerEnter2D(Collider2D other)
        {
            var entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(other);

            if (entity)
            {
                OnHit?.Invoke(this, entity, Velocity);
            }
        }

        [ClientRpc]
        public virtual void Initialize(Vector2 direction, float speed, float maxDistance)
        {
            _maxDistance = maxDistance;
            Direction = direction.normalized;
            _speed = speed;
            transform.right = Direction;

            // Linking to destroyCancellationToken stops the distance wait when the object is
            // destroyed, as well as when OnDespawned cancels it.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            if (isServer)
            {
                DestroyAfterDistanceAsync(transform.position, _cancellationTokenSource.Token).Forget();
            }
        }

        private async UniTask DestroyAfterDistanceAsync(Vector2 startPosition, CancellationToken cancellationToken)
        {
            // Distance is measured from the position captured at Initialize; with maxDistance 10
            // and speed 5 the release comes after about two seconds.
            await UniTask.WaitUntil(() => Vector2.Distance(startPosition, transform.position) > _maxDistance,
                PlayerLoopTiming.Update, cancellationToken);

            NetworkPoolManager.Release(gameObject);
        }

        public virtual void OnSpawned()
        {
        }

        public virtual void OnDespawned()
        {
            // The effect is placed and aimed using Direction, so this must run before Direction is
            // cleared below.
            var effect = PoolManager.Get(HitEffect.Value);
            effect.transform.position = transform.position;
            effect.transform.LookAt2D((Vector2)transform.position + Direction);
            var main = effect.main;
            main.startColor = _spriteRenderer.color;
            // At speed 5, particles start between 2.5 and 7.5.
            main.startSpeed = new ParticleSystem.MinMaxCurve(_speed * 0.5f, _speed * 1.5f);
            Direction = Vector2.zero;
            // Cancelling ends this use's distance watcher, so it cannot release the instance again
            // after reuse.
            _cancellationTokenSource?.Cancel();
            // Dropping subscribers keeps a reused instance from calling the previous owner's hit
            // handlers.
            OnHit = null;
        }
    }
}
