/*
 * Draws a pooled arc from Owner to Target with a LineRenderer and fades it in and out through the
 * material's _AlphaProgress shader value. OnSpawned starts a fade-in. Release starts a fade-out
 * that ends by handing the object back to PoolManager. OnDespawned cancels whichever fade is
 * running. Both fades share one cancellation source that is linked to the object's destruction.
 * Update rebuilds the arc every frame as offsets from Owner, while FixedUpdate keeps the object on
 * Owner's position.
 */
#nullable enable

using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Traits
{
    /// <summary>
    /// 피 기부 이펙트 표시
    /// </summary>
    public class BloodDonateEffect : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
    {
        private static readonly int SpeedHash = Shader.PropertyToID("_Speed");
        private static readonly int AlphaProgressHash = Shader.PropertyToID("_AlphaProgress");

        /// <summary>
        /// Writes the shader's _Speed value directly with no null check, so it must only be set
        /// after Awake has cached the material.
        /// </summary>
        public float Speed { set => _material.SetFloat(SpeedHash, value); }

        private float AlphaProgress
        {
            get => _material == null ? 0 : _material.GetFloat(AlphaProgressHash);
            set
            {
                if (_material != null)
                    _material.SetFloat(AlphaProgressHash, value);
            }
        }

        private LineRenderer _lineRenderer = null!;
        private Vector3[] _positions = null!;
        private Material _material = null!;
        private CancellationTokenSource? _cancellationTokenSource;

        public Transform Target { private get; set; } = null!;
        public Transform Owner { private get; set; } = null!;

        public int numPoints = 20;
        public float curvature = 1f;
        public float duration = 0.3f;

        private void Awake()
        {
            _lineRenderer = GetComponent<LineRenderer>();
            // numPoints is read only here, so the point count and the array size are fixed at
            // Awake and stay equal for SetPositions.
            _lineRenderer.positionCount = numPoints;
            _positions = new Vector3[numPoints];
            // Reading LineRenderer.material gives this renderer its own material instance, so one
            // effect's alpha does not change other effects.
            _material = _lineRenderer.material;
            AlphaProgress = 0;
        }

        private void Update()
        {
            if (Owner == null)
                return;

            UpdateLineRenderer();
        }

        private void FixedUpdate()
        {
            if (Owner == null)
                return;

            transform.position = Owner.position;
        }

        private void UpdateLineRenderer()
        {
            var start = Vector3.zero;
            var end = Target.position - Owner.position;

            _positions[0] = Vector3.zero;

            for (var i = 1; i < numPoints; i++)
            {
                // t runs from 1/(numPoints-1) up to exactly 1, so the last point lands on end.
                var t = i / (float)(numPoints - 1);
                var point = Vector3.Lerp(start, end, t);

                var arcOffset = Vector3.up;
                // With curvature 1 the bulge is sin(t·π)·0.5, which is 0 at both ends and 0.5
                // units at t = 0.5; curvature 2 gives an S-shaped wave that is back to 0 at the
                // middle.
                arcOffset *= Mathf.Sin(t * Mathf.PI * curvature) * 0.5f;

                // The rotation is skipped when Target and Owner coincide, since LookRotation needs
                // a non-zero direction.
                if ((end - start).sqrMagnitude > 0)
                {
                    var rotatedArcOffset = Quaternion.LookRotation(end - start) * arcOffset;
                    point += rotatedArcOffset;
                }

                _positions[i] = point;
            }

            _lineRenderer.SetPositions(_positions);
        }

        public void OnSpawned()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            FadeInTask(_cancellationTokenSource.Token).Forget();
        }

        private async UniTask FadeInTask(CancellationToken token)
        {
            // Starting from the current AlphaProgress lets an interrupted fade continue from its
            // level; with duration 0.3 at 60 fps, each frame adds about 0.056.
            var timer = AlphaProgress;
            while (!token.IsCancellationRequested && timer < 1f)
            {
                timer += Time.deltaTime / duration;
                AlphaProgress = timer;
                await UniTask.Yield(token);
            }
        }

        public void OnDespawned()
        {
            _cancellationTokenSource?.Cancel();
        }

        public void Release()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            FadeOutTask(_cancellationTokenSource.Token).Forget();
        }

        private async UniTask FadeOutTask(CancellationToken token)
        {
            var timer = AlphaProgress;
            while (!token.IsCancellationRequested && timer > 0f)
            {
                timer -= Time.deltaTime / duration;
                AlphaProgress = timer;
                await UniTask.Yield(token);
            }
            
            // If the token is cancelled during the await, UniTask.Yield throws, so a fade-out
            // interrupted by OnSpawned, OnDespawned or another Release never reaches this pool
            // release.
            PoolManager.Release(this);
        }
    }
}
