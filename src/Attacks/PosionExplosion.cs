using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Attacks
{
    /// <summary>
    /// The cloud a poison shot leaves where it hits: on the server it hurts the targets inside its
    /// radius once, then for duration seconds keeps poisoning whoever stands in it (each poison
    /// lasting effectDuration), and returns to the pool.
    /// </summary>
    public class PosionExplosion : NetworkBehaviour
    {
        private const float TickInterval = 0.5f;

        [SerializeField] private float radius = 1.5f;
        [SerializeField] private EntityType targetType = EntityType.Player;

        public void ExplodePosion(float effectDuration, float duration, float damage)
        {
            if (!NetworkServer.active) return;
            ExplodeAsync(effectDuration, duration, damage).Forget();
        }

        private async UniTaskVoid ExplodeAsync(float effectDuration, float duration, float damage)
        {
            var token = destroyCancellationToken;
            for (var elapsed = 0f; elapsed < duration || elapsed == 0f; elapsed += TickInterval)
            {
                foreach (var entity in MonoSingleton<EntityManager>.Instance.GetEntitiesByType(targetType))
                {
                    if (entity is not LivingEntity { IsDead: false } living ||
                        Vector2.Distance(living.transform.position, transform.position) > radius) continue;
                    if (elapsed == 0f) living.TakeDamage(new AttackEvent { damage = damage, position = transform.position });
                    living.LastingEffectHolder.Add(new LastingEffects.PoisonEffect(null, effectDuration));
                }

                if (await UniTask.Delay(TimeSpan.FromSeconds(TickInterval), cancellationToken: token)
                        .SuppressCancellationThrow()) return;
            }

            NetworkPoolManager.Release(this);
        }
    }
}
