/*
 * Runs a pull zone whose radius follows scaleCurve over a set duration and deals execution damage
 * to living entities it pulls. The server starts the timing in ServerSetup, while clients get the
 * owner, radius, force and duration through RpcInitialize. Each frame Update recomputes the radius
 * before the base pull runs, and the server releases the object to the pool once when time is up.
 * A kill triggers an effect that a command relays to every client.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class ExecutionBlackHole : BlackHole
    {
        private const float DamageInterval = 0.2f;

        public AnimationCurve scaleCurve;
        /// <summary>
        /// Set only by RpcInitialize; an entity equal to it is never damaged.
        /// </summary>
        private Player _player;
        public float damage;
        private float _damageTimer;
        private float _startTime;

        private float _duration;

        // 생성 bh initialRadius
        private float _initialRadius;
        /// <summary>
        /// Elapsed fraction of _duration, clamped to 0..1; it drives both the radius curve and the
        /// damage ramp.
        /// </summary>
        private float _progress;
        /// <summary>
        /// Stops the object from being released to the pool more than once after progress reaches
        /// 1.
        /// </summary>
        private bool _released;

        [ServerCallback]
        public void ServerSetup(float initialRadius, float duration)
        {
            if (!NetworkServer.active) return;
            _initialRadius = initialRadius;
            _duration = duration;
            _startTime = Time.time;
            _progress = 0f;
            _damageTimer = 0f;
            _released = false;
        }

        [ClientRpc]
        public void RpcInitialize(Player player, float initialRadius, float blackHoleForce, float duration,
            Vector2 direction = default)
        {
            _player = player;
            _initialRadius = initialRadius;
            blackHoleRadius = initialRadius;
            this.blackHoleForce = blackHoleForce;
            _duration = duration;
            _startTime = Time.time;
            _progress = 0f;
            _released = false;
            // Visual scale is half the initial radius (radius 4 gives scale 2) and does not follow
            // later curve changes to blackHoleRadius.
            transform.localScale = Vector3.one * initialRadius / 2;
        }

        protected override void Update()
        {
            _progress = Mathf.Clamp01((Time.time - _startTime) / _duration);
            var curveValue = scaleCurve.Evaluate(_progress);
            blackHoleRadius = _initialRadius * curveValue;

            base.Update();

            // Only the server returns the object to the pool.
            if (!NetworkServer.active) return;
            if (!_released && _progress >= 1f)
            {
                _released = true;
                NetworkPoolManager.Release(this);
            }
        }

        protected override void OnPullEntities(List<Entity> entities)
        {
            _damageTimer += Time.deltaTime;

            // progress 0 → damage, progress 1 → 500
            var currentDamage = Mathf.Lerp(damage, 500f, _progress);

            foreach (var entity in entities)
            {
                // The timer test sits inside the per-entity check, so every pulled entity is hit
                // in the same tick once 0.2 s has built up.
                if (entity is LivingEntity hitEntity
                    && !hitEntity.IsDead
                    && hitEntity != _player
                    && _damageTimer >= DamageInterval)
                {
                    hitEntity.TakeDamage(new AttackEventBuilder(caster, currentDamage)
                        .SetDamageType(DamageType.Execution)
                        .Build());

                    if (hitEntity.IsDead)
                    {
                        // Effect scale is the height of the entity's center above its pivot, so
                        // taller bodies get a larger effect.
                        var scale = hitEntity.CenterPos.y - hitEntity.transform.position.y;
                        CmdCreateEffect(hitEntity.CenterPos, scale);
                    }
                }
            }

            // Subtracting one interval keeps the leftover time: 0.25 s built up leaves 0.05 s
            // toward the next hit.
            if (_damageTimer >= DamageInterval)
                _damageTimer -= DamageInterval;
        }

        /// <summary>
        /// Callable without authority; it only forwards to RpcCreateEffect so all clients spawn the
        /// effect.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdCreateEffect(Vector3 position, float scale)
        {
            RpcCreateEffect(position, scale);
        }

        [ClientRpc]
        private void RpcCreateEffect(Vector3 position, float scale)
        {
            var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.ExecuteEffect,
                position);
            effect.transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
