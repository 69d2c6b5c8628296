/*
 * Moves a pooled bullet from a start point toward a target transform, reading the target's
 * position every frame, over duration seconds. It arcs upward and grows from scaleFrom to scaleTo,
 * then returns itself to the pool. If the target becomes inactive, it releases itself early.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using UnityEngine;

namespace Traits
{
    [ExecuteInEditMode]
    public class PingPongBullet : MonoBehaviour
    {
        public static readonly LazyResource<PingPongBullet> Prefab = new("Network/PingPongBullet");
        
        [SerializeField] private float duration = 1;
        [SerializeField] private float scaleFrom = 0.1f;
        [SerializeField] private float scaleTo = 0.3f;
        
        public async UniTask ShotAsync(Vector2 startPoint, Transform endPoint)
        {
            var time = 0f;
            while (time < duration)
            {
                if (!endPoint.gameObject.activeInHierarchy)
                {
                    NetworkPoolManager.Release(this);
                    return;
                }
                
                time += Time.deltaTime;
                var t = time / duration;
                // Height follows a half sine: 0 at the start, a peak of 1 unit when t is 0.5, and
                // 0 again at the end.
                var yOffset = Mathf.Sin(t * Mathf.PI) * 1f;
                transform.position = Vector3.Lerp(startPoint, endPoint.position, t);
                transform.position += Vector3.up * yOffset;
                transform.localScale = Vector3.Lerp(Vector3.one * scaleFrom, Vector3.one * scaleTo, t);
                await UniTask.Yield();
            }
            
            NetworkPoolManager.Release(this);
        }
    }
}
