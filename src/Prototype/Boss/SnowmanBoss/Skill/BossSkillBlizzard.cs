/*
 * Runs the snowman boss's blizzard: a pooled brush object grows from zero to 50 times scale over
 * 2.5 seconds while a pooled snow particle plays, and both go back to the pool in stages before
 * StopSkill. Use is gated by health, so the skill becomes available again only after the boss
 * loses another third of its health ratio since the last cast.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

namespace Prototype.Boss.SnowmanBoss.Skill
{
    public class BossSkillBlizzard : BossSkill<SnowmanBoss>
    {
        [SerializeField] private GameObject brushPrefab;
        [SerializeField] private ParticleSystem snowParticle;

        /// <summary>
        /// The starting infinity lets the first check pass at any health; after a cast at ratio 0.9
        /// it passes again only below 0.57.
        /// </summary>
        public override bool IsAttackable => HealthRatio < _lastUsedRatio - 0.33f;
        private float _lastUsedRatio = float.PositiveInfinity;
        private float HealthRatio => BossBase.CurrentEntity.Health / BossBase.CurrentEntity.Stat.MaxHealth.Value;

        private void Awake()
        {
            
        }

        protected override async UniTask RpcSkill(CancellationToken cancellationToken)
        {
            _lastUsedRatio = HealthRatio;
            var brush = PoolManager.Get<GameObject>(brushPrefab, transform.position, Quaternion.identity);
            var particle = PoolManager.Get<ParticleSystem>(snowParticle, transform.position, Quaternion.identity);
            particle.gameObject.SetActive(true);
            particle.Play();
            brush.SetActive(true);
            LMotion.Create(Vector2.zero, Vector2.one * 50, 2.5f)
                .BindToLocalScaleXY(brush.transform)
                .AddTo(this)
                .ToUniTask(cancellationToken)
                .Forget();
            // The brush is released half a second after its growth ends, while the particle is
            // only stopped here and kept another 2.5 seconds before release.
            await UniTask.Delay(TimeSpan.FromSeconds(3), cancellationToken: destroyCancellationToken);
            PoolManager.Release(brush);
            particle.Stop();
            await UniTask.Delay(TimeSpan.FromSeconds(2.5), cancellationToken: destroyCancellationToken);
            PoolManager.Release(particle);
            StopSkill();
        }
    }
}
