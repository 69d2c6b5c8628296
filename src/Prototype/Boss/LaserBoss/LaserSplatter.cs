/*
 * When a wide enough beam hits it while its parent Item is grounded and not already firing, spawns
 * one pooled laser at the midpoint of each edge of targetCollider. Each laser shows a warning and
 * then fires. After laserDuration seconds, all of them fade out and are disposed. _isShotting
 * blocks retriggering and keeps the Item unavailable in the meantime. Each child beam is incoming
 * width × laserWidthDecreaseRate, so chains of splatters narrow until they fall below
 * laserMinWidth.
 */
using System;
using Mirror;
using R3;
using UnityEngine;
using Utils;

namespace Prototype.Boss.LaserBoss
{
    public class LaserSplatter : MonoBehaviour, ILaserHittable
    {
        [SerializeField] private LaserOrigin laserOriginPrefab;
        [SerializeField] private PolygonCollider2D targetCollider;
        [UnityEngine.Serialization.FormerlySerializedAs("_animator")] [SerializeField] private Animator animator;
        [SerializeField] private float laserWidthDecreaseRate = 0.5f;
        [SerializeField] private float laserMinWidth = 0.3f;
        [SerializeField] private float waitTime = 0.4f;
        [SerializeField] private float laserDuration = 3f;

        private readonly System.Collections.Generic.List<Skill.LaserHandle> _activeLaserHandles = new();

        private static readonly int LaserHash = Animator.StringToHash("Laser");
        private readonly ReactiveProperty<bool> _isShotting = new(false);
        private Item _item;

        private void Awake()
        {
            _item = GetComponentInParent<Item>();

            // R3's ReactiveProperty sends its current value on subscribe, so the item starts out
            // available. The subscription ends with this component through AddTo(this).
            _isShotting.Subscribe((isShotting) =>
            {
                _item.IsAvailable = !isShotting;
            }).AddTo(this);
        }


        private LineSegment2D[] GetLaserTargetEdges()
        {
            var points = targetCollider.points;
            var edges = new LineSegment2D[points.Length];

            for (var i = 0; i < points.Length; i++)
            {
                var start = targetCollider.transform.TransformPoint(points[i]);
                // The modulo joins the last vertex back to the first, so a triangle's 3 points
                // give 3 edges.
                var end = targetCollider.transform.TransformPoint(points[(i + 1) % points.Length]);
                edges[i] = new LineSegment2D(start, end);
            }

            return edges;
        }

        private void ClearLaserHandles()
        {
            // Each handle fades and is then disposed in its own fire-and-forget task. The list and
            // _isShotting are reset right away, so a new hit can fire while the old beams are
            // still fading.
            foreach (var handle in _activeLaserHandles)
                Cysharp.Threading.Tasks.UniTask.Void(async () =>
                {
                    await handle.TurnOffAsync();
                    handle.Dispose();
                });

            _activeLaserHandles.Clear();
            _isShotting.Value = false;
        }

        public void LaserHit(LaserHitInfo laserHitInfo)
        {
            if (_isShotting.CurrentValue) return;

            if (!_item.IsGrounded) return;

            // LaserHit arrives every frame while the incoming width is still tweening up from 0,
            // so the first call at or above laserMinWidth wins, and the child width comes from
            // that passing value. With a rate of 0.5 and a minimum of 0.3, a 1.0 beam yields 0.5
            // children, those yield 0.25, and 0.25 triggers nothing.
            if (laserHitInfo.laserOrigin.width < laserMinWidth) return;

            var laserTargetEdges = GetLaserTargetEdges();
            foreach (var edge in laserTargetEdges)
            {
                // The new handle's damage comes from the attacker's AttackDamage stat, so the
                // incoming attacker has to be a LivingEntity.
                var handle = new Skill.LaserHandle(PoolManager.Get(laserOriginPrefab, transform),
                    laserHitInfo.attacker as LivingEntity, laserHitInfo.laserOrigin.width * laserWidthDecreaseRate);
                handle.Origin.transform.position = edge.Center;
                handle.Origin.SetAttacker(laserHitInfo.laserOrigin.Attacker);

                var normal = -edge.Normal;
                handle.LookAt((Vector2)handle.Origin.transform.position + normal);

                // Runs the warning and then the turn-on, and is cancelled if this component is
                // destroyed first.
                Cysharp.Threading.Tasks.UniTask.Void(async () =>
                {
                    await handle.WarningAsync(destroyCancellationToken);

                    await handle.TurnOnAsync(destroyCancellationToken);
                });

                _activeLaserHandles.Add(handle);
            }

            _isShotting.Value = true;

            // Once laserDuration seconds have passed, turns off and releases every handle spawned
            // by this hit.
            Cysharp.Threading.Tasks.UniTask.Void(async () =>
            {
                await Cysharp.Threading.Tasks.UniTask.Delay(
                    TimeSpan.FromSeconds(laserDuration));

                ClearLaserHandles();
            });
        }
    }
}
