/*
 * Slows enemy bullets inside an elliptical field around this object and attaches a pooled trail
 * effect to each slowed bullet. Every frame, Update sorts each enemy bullet into a full-slow inner
 * ellipse, a surrounding blend band, or outside, where a tracked bullet eases back to its original
 * speed before its effect is released. Per-bullet state lives in _bulletTrails.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.Serialization;

namespace Traits
{
    public class SlowField : MonoBehaviour
    {
        /// <summary>
        /// slowFactor scales OriginalSpeed in the inner ellipse, and slowRadius is that ellipse's
        /// horizontal semi-axis. blendRadius widens it for the outer band, and speedRecoveryTime is
        /// the recovery time in seconds.
        /// </summary>
        [SerializeField] public float slowFactor;
        [SerializeField] public float slowRadius = 5f;
        [SerializeField] public float blendRadius = 2f;
        [SerializeField] public float speedRecoveryTime = 1f;

        private readonly LazyAddressable<GameObject> _bulletTrailPrefab = new("FX_BulletTimeTrail");
        /// <summary>
        /// One entry per bullet that has a trail effect, kept until recovery ends, the bullet is
        /// destroyed or leaves the list, or the field is disabled.
        /// </summary>
        private readonly Dictionary<Bullet, BulletInfo> _bulletTrails = new();
        private static readonly int Fade = Shader.PropertyToID("_Fade");

        private void Awake()
        {
            BulletManager.Instance.OnBulletDestroyed += OnBulletDestroyed;
        }

        private void OnBulletDestroyed(Bullet bullet)
        {
            if (!_bulletTrails.TryGetValue(bullet, out var trail))
                return;

            // Shrinks the trail width to zero over 0.3 s, then stops the particles and waits on
            // FixedUpdate until none are alive before returning the effect to the pool.
            DG.Tweening.DOTween.To(() => trail.Trail.widthMultiplier, x => trail.Trail.widthMultiplier = x, 0f, 0.3f).OnComplete(() => UniTask.Create(async () =>
                {
                    trail.Particle.Stop();
                    await UniTask.WaitWhile(trail.Particle.IsAlive, PlayerLoopTiming.FixedUpdate);
                    PoolManager.Release(trail.Effect);
                }
            ));
            // In parallel fades the trail material's _Fade toward 1, the reverse of the 0 set in
            // InitializeBulletEffect.
            DG.Tweening.DOTween.To(() => trail.Trail.material.GetFloat(Fade), x => trail.Trail.material.SetFloat(Fade, x), 1f, 0.3f);

            _bulletTrails.Remove(bullet);
        }

        private void Update()
        {
            var bullets = BulletManager.Instance.Bullets;
            // Snapshot taken before the loop so entries whose bullets have left the bullet list
            // can be released afterwards.
            var previousTrails = new Dictionary<Bullet, BulletInfo>(_bulletTrails);

            foreach (var bullet in bullets)
            {
                if (!EntityType.Enemy.HasFlagNonAlloc(bullet.attackEvent.attacker.EntityType))
                    continue;

                var distanceVec = bullet.transform.position - transform.position;

                // Normalised ellipse test, with the vertical axis scaled by
                // ExplosionManager.YRatio; a value below 1 means inside. With slowRadius 5, a
                // bullet 3 units to the side gives 9/25 = 0.36, so it is fully slowed.
                var radiusRatio = distanceVec.x * distanceVec.x / (slowRadius * slowRadius) + distanceVec.y * distanceVec.y / (slowRadius * ExplosionManager.YRatio * (slowRadius * ExplosionManager.YRatio));
                var blendRadiusRatio =
                    distanceVec.x * distanceVec.x / ((slowRadius + blendRadius) * (slowRadius + blendRadius)) +
                    distanceVec.y * distanceVec.y / ((slowRadius + blendRadius) * ExplosionManager.YRatio * ((slowRadius + blendRadius) * ExplosionManager.YRatio));

                var t = 0f;
                var isActive = false;

                if (radiusRatio < 1f)
                {
                    t = 1f;
                    isActive = true;

                    if (!_bulletTrails.ContainsKey(bullet))
                    {
                        InitializeBulletEffect(bullet);
                    }

                    // BulletInfo is a struct, so the copy is modified and written back; otherwise
                    // the new speed factor and reset timer would be lost.
                    var info = _bulletTrails[bullet];
                    info.CurrentSpeedFactor = slowFactor;
                    info.RecoveryTime = 0f;
                    _bulletTrails[bullet] = info;

                    // Trail length scales with slowFactor: a factor of 0.4 gives a 2-second trail,
                    // and particle lifetime is kept equal to it.
                    _bulletTrails[bullet].Trail.time = slowFactor * 5f;
                    var particleMain = _bulletTrails[bullet].Particle.main;
                    particleMain.startLifetime = _bulletTrails[bullet].Trail.time;
                    _bulletTrails[bullet].Effect.transform.position = bullet.BulletSpriteRenderer.transform.position;
                }
                else if (blendRadiusRatio < 1f)
                {
                    // t equals 1 where radiusRatio is 1, at the inner ellipse's edge.
                    t = 1f - (radiusRatio - 1f) / (blendRadiusRatio - 1f);
                    isActive = true;

                    if (!_bulletTrails.ContainsKey(bullet))
                    {
                        if (EntityType.Enemy.HasFlagNonAlloc(bullet.attackEvent.attacker.EntityType))
                            InitializeBulletEffect(bullet);
                    }

                    var info = _bulletTrails[bullet];
                    info.CurrentSpeedFactor = Mathf.Lerp(1f, slowFactor, t);
                    info.RecoveryTime = 0f;
                    _bulletTrails[bullet] = info;

                    _bulletTrails[bullet].Trail.time = slowFactor * t * 5f;
                    var particleMain = _bulletTrails[bullet].Particle.main;
                    particleMain.startLifetime = _bulletTrails[bullet].Trail.time;
                    _bulletTrails[bullet].Effect.transform.position = bullet.transform.position;
                }
                else
                {
                    t = 0f;
                    isActive = false;

                    if (_bulletTrails.ContainsKey(bullet))
                    {
                        var info = _bulletTrails[bullet];
                        // Outside both ellipses, a tracked bullet accumulates recovery time, and
                        // its factor is pulled toward 1 by a growing fraction each frame. With
                        // speedRecoveryTime 1, full progress arrives after about a second.
                        info.RecoveryTime += Time.deltaTime;
                        var recoveryProgress = Mathf.Clamp01(info.RecoveryTime / speedRecoveryTime);
                        info.CurrentSpeedFactor = Mathf.Lerp(info.CurrentSpeedFactor, 1f, recoveryProgress);

                        // At 0.99 progress the effect returns to the pool and tracking ends, so
                        // next frame the untracked branch below restores full speed.
                        if (recoveryProgress >= 0.99f)
                        {
                            PoolManager.Release(info.Effect);
                            _bulletTrails.Remove(bullet);
                        }
                        else
                        {
                            _bulletTrails[bullet] = info;

                            var inverseProgress = 1f - recoveryProgress;
                            // Trail time is multiplied every frame, so it shrinks compounding
                            // while the width falls from 0.15 toward 0.
                            info.Trail.time *= inverseProgress;
                            info.Trail.widthMultiplier = 0.15f * inverseProgress;

                            var particleMain = info.Particle.main;
                            particleMain.startLifetime = info.Trail.time;
                            info.Effect.transform.position = bullet.transform.position;
                        }
                    }
                }

                if (_bulletTrails.TryGetValue(bullet, out var bulletInfo))
                {
                    // Active bullets interpolate by t, and recovering ones map their factor back
                    // to a weight. With slowFactor 0.5 and factor 0.75, the weight is 0.5 and the
                    // speed is 0.75 times OriginalSpeed.
                    bullet.Speed = Mathf.Lerp(bullet.OriginalSpeed, bullet.OriginalSpeed * slowFactor, isActive ? t : Mathf.InverseLerp(1f, slowFactor, bulletInfo.CurrentSpeedFactor));
                }
                else
                {
                    if (!isActive)
                        bullet.Speed = bullet.OriginalSpeed;
                }
            }

            foreach (var kvp in previousTrails)
            {
                // Releases effects of bullets no longer in the bullet list; the ContainsKey check
                // skips entries already released in the loop above.
                if (!bullets.Contains(kvp.Key) && _bulletTrails.ContainsKey(kvp.Key))
                {
                    PoolManager.Release(kvp.Value.Effect);
                    _bulletTrails.Remove(kvp.Key);
                }
            }
        }

        private void InitializeBulletEffect(Bullet bullet)
        {
            // The effect comes from a pool, so its trail is cleared and its width and fade are
            // reset before use.
            var effect = PoolManager.Get(_bulletTrailPrefab.Value, bullet.transform.position, Quaternion.identity);
            var info = new BulletInfo
            {
                Bullet = bullet,
                Effect = effect,
                Trail = effect.GetComponentInChildren<TrailRenderer>(),
                Particle = effect.GetComponentInChildren<ParticleSystem>(),
                CurrentSpeedFactor = 1f,
                RecoveryTime = 0f
            };
            info.Trail.Clear();
            info.Trail.widthMultiplier = 0.15f;
            info.Trail.material.SetFloat(Fade, 0f);

            _bulletTrails.Add(bullet, info);
        }

        void DrawEllipse(float radiusX, float radiusY)
        {
            const int segments = 36;
            for (var i = 0; i < segments; i++)
            {
                var angle1 = Mathf.Deg2Rad * (i * (360f / segments));
                var angle2 = Mathf.Deg2Rad * ((i + 1) * (360f / segments));

                Vector2 point1 = new Vector2(Mathf.Cos(angle1) * radiusX, Mathf.Sin(angle1) * radiusY);
                Vector2 point2 = new Vector2(Mathf.Cos(angle2) * radiusX, Mathf.Sin(angle2) * radiusY);

                Gizmos.DrawLine(transform.position + (Vector3)point1, transform.position + (Vector3)point2);
            }
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            DrawEllipse(slowRadius, slowRadius * ExplosionManager.YRatio);

            Gizmos.color = Color.blue;
            DrawEllipse(slowRadius + blendRadius, (slowRadius + blendRadius) * ExplosionManager.YRatio);
        }

        private void OnDisable()
        {
            // Restores each tracked bullet's original speed before releasing its effect, so none
            // stays slowed after the field goes away.
            if (BulletManager.IsExist) BulletManager.Instance.OnBulletDestroyed -= OnBulletDestroyed;
            foreach (var kvp in _bulletTrails)
            {
                kvp.Value.Bullet.Speed = kvp.Value.Bullet.OriginalSpeed;
                kvp.Value.Particle.Stop();
                PoolManager.Release(kvp.Value.Effect);
            }

            _bulletTrails.Clear();
        }

        private struct BulletInfo
        {
            public Bullet Bullet;
            public GameObject Effect;
            public TrailRenderer Trail;
            public ParticleSystem Particle;
            public float CurrentSpeedFactor;
            public float RecoveryTime;
        }
    }
}
