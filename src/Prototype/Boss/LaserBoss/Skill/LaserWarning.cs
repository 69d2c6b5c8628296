/*
 * Shows the red warning strip for a laser. ShowAsync stretches this object along its local right
 * axis to maxDistance by width and fades the sprite's red alpha. At the same time it draws a child
 * LineRenderer over the same path on the EnvMask layer. A fire-and-forget loop recasts the beam
 * every frame for max(timeSec, 1) seconds and shortens both the strip and the line to the first
 * hit that blocks it. Awake builds the line renderer that ShowAsync draws with.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

#nullable enable
namespace Prototype.Boss.LaserBoss.Skill
{
    public class LaserWarning : MonoBehaviour
    {
        /// <summary>
        /// Hits on this collider are skipped, so the beam passes through it.
        /// </summary>
        public UnityEngine.Collider2D IgnoreCollider { get; set; }

        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private AnimationCurve curve;
        [SerializeField] private LayerMask layerMask;
        /// <summary>
        /// When set, no raycast is done and the strip always has full length.
        /// </summary>
        [SerializeField] private bool penetrateEverything;
        /// <summary>
        /// When true, living entities let the beam through and only other colliders stop it.
        /// </summary>
        [SerializeField] private bool penetrateLivingEntities = true;
        [SerializeField] private float timeSec = 0.5f;
        /// <summary>
        /// Reused each frame and cleared before every raycast, so no new list is allocated per
        /// frame.
        /// </summary>
        private readonly List<RaycastHit2D> _raycastHits = new List<RaycastHit2D>(10);
       
        private LineRenderer _maskLightLineRenderer;
        [System.NonSerialized] public float time = 0.5f;

        private void Awake()
        {
            // GameObject 생성 및 부모 설정
            GameObject maskLightLineObj = new GameObject("MaskLightLine");
            maskLightLineObj.transform.SetParent(this.transform, false);

            // LineRenderer 추가 및 설정
            _maskLightLineRenderer = maskLightLineObj.AddComponent<LineRenderer>();
            // Two points: the beam origin and its end, both written each frame by the trace loop
            // in ShowAsync.
            _maskLightLineRenderer.positionCount = 2;
            _maskLightLineRenderer.numCapVertices = 90;
            Shader shader = Shader.Find("Sprites/Default");
            _maskLightLineRenderer.material = new Material(shader);
            _maskLightLineRenderer.gameObject.layer = LayerMask.NameToLayer("EnvMask");

            // 렌더링 순서 설정
            SortingGroup sortingGroup = maskLightLineObj.AddComponent<SortingGroup>();
            sortingGroup.sortingOrder = 100; // 원하는 sortingOrder 값으로 설정
            sortingGroup.sortingLayerName = "EnvMask"; // 원하는 sortingLayerName으로 설정
            sortingGroup.sortAtRoot = true;
        }
        
        private void OnEnable()
        {
            // Resets time from timeSec each time the object is enabled.
            time = timeSec;
        }

        public async UniTask ShowAsync(float maxDistance, float width, CancellationToken token)
        {
            // Linked with the destroy token, so destroying this object also cancels the fade and
            // the trace loop.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token, this.GetCancellationTokenOnDestroy());
            token = cts.Token;

            transform.localScale = new Vector3(maxDistance, width, 1f);
            // The line is drawn at twice the strip's width.
            _maskLightLineRenderer.startWidth = width * 2f;
            _maskLightLineRenderer.endWidth = width * 2f;
            UniTask.Void(async () =>
            {
                // This local time counts the loop's own elapsed seconds. With timeSec 0.5 the loop
                // still runs for 1 second.
                for (float time = 0;
                     time < Mathf.Max(timeSec, 1f);
                     time += Time.deltaTime)
                {
                    var rayOrigin = transform.position;
                    var rayEnd = rayOrigin + transform.right * maxDistance;

                    _maskLightLineRenderer.SetPosition(0, rayOrigin);
                    _maskLightLineRenderer.SetPosition(1, rayEnd);
                    if (penetrateEverything)
                    {
                        transform.localScale = new Vector3(maxDistance, width, 1f);
                        await UniTask.Yield(token);
                        continue;
                    }

                    // Only colliders on layerMask are tested and triggers are excluded; triggers
                    // are checked and skipped again below.
                    var contactFilter2D = new ContactFilter2D
                    {
                        layerMask = layerMask,
                        useLayerMask = true,
                        useTriggers = false
                    };

                    _raycastHits.Clear();
                    int hitCount = Physics2D.Raycast(
                        transform.position,
                        transform.right,
                        contactFilter2D,
                        _raycastHits,
                        maxDistance
                    );
                    
                    var containHit = new RaycastHit2D();
                    var isContainHit = false;
                    // Hits are checked in result order, and the first one that blocks ends the
                    // search.
                    for (var index = 0; index < hitCount; index++)
                    {
                        var hit = _raycastHits[index];
                        if ((IgnoreCollider != null) && (hit.collider == IgnoreCollider))
                        {
                            continue;
                        }

                        if (hit.collider.isTrigger)
                        {
                            continue;
                        }

                        // Hits that are not living entities, such as walls and reflectors, stop
                        // the beam.
                        var entity = EntityManager.Instance.GetEntityByCollider(hit.collider) as LivingEntity;
                        
                        // A living entity stops it only when living entities block.
                        if (entity == null || !penetrateLivingEntities)
                        {
                            containHit = hit;
                            isContainHit = true;
                            break;
                        }
                    }

                    if (!isContainHit)
                    {
                        // No blocking hit, so the full length is restored, since an earlier frame
                        // may have shortened it.
                        transform.localScale = new Vector3(maxDistance, width, 1f);
                        rayEnd = rayOrigin + transform.right * maxDistance;

                        _maskLightLineRenderer.SetPosition(1, rayEnd);
                        await UniTask.Yield(token);
                        continue;
                    }

                    float distance = Vector2.Distance(transform.position, containHit.point);
                    // Only the length shrinks to the hit distance; the width from scale y is kept.
                    transform.localScale = new Vector3(distance, transform.localScale.y, 1f);
                    rayEnd = containHit.point;
                    _maskLightLineRenderer.SetPosition(1, rayEnd);
                    await UniTask.Yield(token);
                }
            });
            // Fades the first alpha stretch over timeSec - 1 seconds, then the last second follows
            // the curve. With timeSec of 1 or less this first stretch takes no time.
            await LMotion.Create(0f, 0.25f, Mathf.Max(timeSec - 1f, 0f)).WithEase(Ease.Linear)
                .Bind(spriteRenderer, (v, r) => r.color = new Color(1f, 0f, 0f, v)).ToUniTask(token);
            // Both fades together last max(timeSec, 1) seconds, the same span as the trace loop.
            // With timeSec 3 that is 2 seconds linear to 0.25, then 1 second along the curve to
            // 0.5.
            await LMotion.Create(0.25f, 0.5f, 1f).WithEase(curve)
                .Bind(spriteRenderer, (v, r) => r.color = new Color(1f, 0f, 0f, v)).ToUniTask(token);
        }

        private void OnDestroy()
        {
            Destroy(_maskLightLineRenderer.gameObject);
        }
    }
}
