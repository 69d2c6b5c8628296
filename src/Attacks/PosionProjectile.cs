using UnityEngine;

namespace Attacks
{
    public class PosionProjectile : Bullet
    {
        [SerializeField] PosionExplosion posionExplosion;

        private void Awake()
        {
            // Subscribing in Awake attaches the handler before the bullet can report any hit.
            OnServerBulletHit += OnServerHit;
        }

        private void OnServerHit(Bullet bullet, AttackEvent hitEvent)
        {
            // Takes an explosion from the network pool, placed where the projectile is at the
            // moment of the hit, with no rotation.
            var explosion = NetworkPoolManager.Get(posionExplosion, transform.position, Quaternion.identity);
            explosion.ExplodePosion(effectDuration,duration,damage);
        }

        /// <summary>
        /// These three inspector values, each defaulting to 2, are handed to the explosion on every
        /// hit.
        /// </summary>
        [SerializeField] float effectDuration = 2f;
        [SerializeField] float duration = 2f;
        [SerializeField] float damage = 2f;
    }
}
