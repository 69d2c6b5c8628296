/*
 * Casts a 2D laser from this object along its local right axis, bouncing off colliders that have a
 * LaserReflector in a parent. Each Update rebuilds the path into _laserPathPoints and then resizes
 * the pooled LaserLine segments to match it. FixedUpdate reads that same path on every second
 * physics step and damages targeted entities whose colliders come within half the width of it. Hit
 * effects are pooled per collider, and ILaserHittable components get LaserHit calls during the
 * path trace while isCanDamage is set. width and maxDistance go back to their authored values on
 * each enable, so tweens on them start from known values.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.VFX;
using Utils;

namespace Prototype.Boss.LaserBoss
{
    public class LaserOrigin : MonoBehaviour
    {
        [SerializeField]
        public float width = 0.1f;

        /// <summary>
        /// Caps the number of bounces. The loop stops before reflecting once reflectCount reaches
        /// this value, so 0 gives one straight segment that ends at the first blocking hit.
        /// </summary>
        [SerializeField] public uint maxReflectCount = 5;
        [SerializeField] public float maxDistance = 100f;
        /// <summary>
        /// When set, the beam is not shortened by what it hits. Only the first valid hit gets an
        /// effect and a LaserHit call, and the path then runs to the full remaining distance.
        /// </summary>
        [SerializeField] public bool penetrateEverything;
        /// <summary>
        /// Colliders that resolve to a LivingEntity are skipped during the trace, so the beam
        /// passes through them. ProcessLaserDamage still damages them by distance.
        /// </summary>
        [SerializeField] public bool penetrateLivingEntities = true;

        [SerializeField] private LaserLine laserLinePrefab;

        [SerializeField] private Color color = Color.green;

        [SerializeField]
        private VisualEffect
            hitEffectPrefab;

        [SerializeField] private LayerMask collisionLayer;
        [SerializeField] private Collider2D ignoreCollider;

        [SerializeField] public Skill.LaserWarning warningPrefab;
        [SerializeField] private float startOffset;

        [SerializeField] private Entity attacker;
        /// <summary>
        /// Damage doubles for every this many consecutive damage ticks on the same entity. With 5,
        /// streak ticks 0–4 deal ×1, 5–9 deal ×2 and 10–14 deal ×4. A value of 0 or less turns
        /// doubling off.
        /// </summary>
        [SerializeField] public int ticksPerDamageDouble = 5;
        public Entity Attacker => attacker;
        public Collider2D IgnoreCollider => ignoreCollider;
        /// <summary>
        /// Holds one pooled line per path segment, kept in the same order as _laserPathPoints.
        /// </summary>
        private readonly List<LaserLine> _laserLines = new();
        private readonly List<Vector3> _laserPathPoints = new();
        /// <summary>
        /// A reusable result buffer for Physics2D.Raycast, so no new list is allocated on each
        /// cast.
        /// </summary>
        private readonly List<RaycastHit2D> _raycastHits = new(10);

        /// <summary>
        /// Keyed by collider instance ID, so a collider hit twice in one bounce chain shares one
        /// effect, placed at the later hit.
        /// </summary>
        private readonly Dictionary<int, VisualEffect> _activeEffects = new();
        /// <summary>
        /// Keyed by entity instance ID. An entry is removed on any damage tick that misses the
        /// entity, so a single gap resets the streak.
        /// </summary>
        private readonly Dictionary<int, int> _entityHitStreaks = new(); // 엔티티별 연속 피격 횟수
        private readonly HashSet<int> _hitEntitiesThisFrame = new(); // 이번 프레임에 맞은 엔티티

        private float _originalWidth;
        private float _originalDistance;
        /// <summary>
        /// Gates both the LaserHit calls in CalculateLaserPath and the damage in
        /// ProcessLaserDamage.
        /// </summary>
        public bool isCanDamage = false;
        public float damageMultiplier = 2;
        /// <summary>
        /// Base damage for one damage tick. It is also sent as damagePerSecond in LaserHitInfo.
        /// SetTickDamage stores its argument unchanged, while Init multiplies it by
        /// damageMultiplier.
        /// </summary>
        public float tickDamage = 0;

        private void Awake()
        {
            // Hides the referenced templates. Pooled copies are switched on explicitly when they
            // are used.
            laserLinePrefab.gameObject.SetActive(false);
            if (hitEffectPrefab) hitEffectPrefab.gameObject.SetActive(false);

            // These captured values are what OnEnable restores, which undoes any tweened width or
            // length left over from earlier use of a pooled instance.
            _originalWidth = width;
            _originalDistance = maxDistance;
        }

        private void OnEnable()
        {
            width = _originalWidth;
            maxDistance = _originalDistance;
        }

        private void Update()
        {
            // The path must be built first, because UpdateLaserVisuals and ProcessLaserDamage both
            // read _laserPathPoints.
            CalculateLaserPath();
            UpdateLaserVisuals();
        }

        /// <summary>
        /// Flips on every FixedUpdate so damage runs on every other physics step. At a fixed step
        /// of 0.02 s that gives 25 damage ticks per second.
        /// </summary>
        bool _damageTickSkip = false;

        private void FixedUpdate()
        {
            _damageTickSkip = !_damageTickSkip;
            // The first FixedUpdate after load flips the flag to true and returns, so the first
            // damage tick comes on the second step.
            if (_damageTickSkip) return;
            ProcessLaserDamage();
        }

        public void SetTickDamage(float damagePerSecond)
        {
            tickDamage = damagePerSecond;
        }

        private void OnDisable()
        {
            // Returns all segments to the pool. Effects are stopped and released a second later,
            // and streaks are cleared so a re-enabled laser starts at ×1 damage.
            foreach (var line in _laserLines) PoolManager.Release(line);
            _laserLines.Clear();
            // 활성 이펙트 정리
            foreach (var effect in _activeEffects)
            {
                // 이펙트 정지 후 지연 반환
                ReleaseEffectAfterDelayAsync(effect.Value, 1).Forget();
            }

            _activeEffects.Clear();
            _entityHitStreaks.Clear();
        }

        /// <summary>
        ///     Raycast 기반 레이저 경로 계산
        /// </summary>
        private void CalculateLaserPath()
        {
            _laserPathPoints.Clear();
            // Every path starts at the origin, and each later point is the end of one segment.
            _laserPathPoints.Add(transform.position);

            if (width <= 0f || !enabled)
            {
                // A duplicate origin point makes one zero-length segment. UpdateLaserVisuals hides
                // it, and ProcessLaserDamage skips this case through its width check.
                _laserPathPoints.Add(transform.position);
                foreach (var effect in _activeEffects) ReleaseEffectAfterDelayAsync(effect.Value, 1).Forget();
                _activeEffects.Clear();
                return;
            }

            // 레이 요격 정보
            var rayOrigin = (Vector2)transform.position;
            // The beam follows the transform's right axis, so rotating the object about Z aims it,
            // as LaserHandle.LookAt does.
            var rayDirection = (Vector2)transform.right;
            var reflectCount = 0u;
            // Each hit subtracts its distance from this value, so the total length over all
            // bounces stays within maxDistance. For example, with 100, a mirror at 30 and a wall
            // 50 further on, 20 is left when the beam reaches the wall.
            var remainingDistance = maxDistance;

            // 레이저 충돌 필터
            var filter = new ContactFilter2D
            {
                layerMask = collisionLayer,
                useTriggers = false,
                useLayerMask = true
            };

            // 이번 계산에서 활성화된 충돌 지점을 추적
            var currentFrameHitPoints = new HashSet<int>();

            // 레이저 반사 계산
            while (reflectCount <= maxReflectCount && remainingDistance > 0.001f)
            {
                // Raycast 실행
                var hitCount = Physics2D.Raycast(rayOrigin, rayDirection, filter, _raycastHits, remainingDistance);

                // Nothing on the layer mask lies within the remaining distance, so this segment
                // runs to its full length.
                if (hitCount == 0)
                {
                    // 충돌 없음 - 레이저가 최대 거리까지 전파
                    _laserPathPoints.Add(rayOrigin + rayDirection * remainingDistance);
                    break;
                }

                // This ends up as the first result that is not ignoreCollider, not a trigger, and
                // not a LivingEntity when penetrateLivingEntities is set.
                var hit = default(RaycastHit2D);
                var foundValidHit = false;

                // 여러 충돌체 중에서 적절한 것 찾기
                for (var i = 0; i < hitCount; i++)
                {
                    var currentHit = _raycastHits[i];

                    // 무시할 충돌체가 있는 경우 건너뜀
                    if (ignoreCollider != null && currentHit.collider == ignoreCollider) continue;

                    // 트리거인지 확인
                    if (currentHit.collider.isTrigger) continue;

                    // LivingEntity인지 확인
                    var entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(currentHit.collider) as
                                     LivingEntity;

                    // Colliders that do not resolve to a LivingEntity, such as walls and
                    // reflectors, stop the beam.

                    if (entity is LivingEntity && penetrateLivingEntities)
                        continue; // LivingEntity는 관통 설정이 되어있으면 건너뜀

                    hit = currentHit;
                    foundValidHit = true;
                    break;
                }

                // Every result was skipped, for example when only living entities were in the way,
                // so the beam continues to full length.
                if (!foundValidHit)
                {
                    // 유효한 충돌이 없으면 최대 거리까지 표시
                    _laserPathPoints.Add(rayOrigin + rayDirection * remainingDistance);
                    break;
                }

                if (!penetrateEverything)
                {
                    // hit.distance is measured from the current rayOrigin, so this subtracts only
                    // the length of this segment.
                    remainingDistance -= hit.distance;

                    // 충돌 지점 추가
                    _laserPathPoints.Add(hit.point);
                }

                // 충돌 지점의 고유 ID 생성 (동일 지점을 추적하기 위해)
                var hitPointId = hit.collider.GetInstanceID();
                // Records which colliders are still hit on this pass, so that effects on colliders
                // no longer hit can be released after the loop.
                currentFrameHitPoints.Add(hitPointId);

                // 충돌 이펙트 업데이트 또는 생성
                if (hitEffectPrefab)
                {
                    // Width and color are set only when an effect is created. A later width change
                    // does not reach an effect already in _activeEffects.
                    if (!_activeEffects.TryGetValue(hitPointId, out var effect))
                    {
                        effect = PoolManager.Get(hitEffectPrefab);
                        effect.SetFloat("Width", width);
                        effect.SetVector4("Color", color * 5);

                        // 새 이펙트 등록
                        _activeEffects.Add(hitPointId, effect);
                    }

                    // 이펙트 위치 업데이트
                    effect.transform.position = hit.point;
                    // Looking along +Z with the hit normal as the up vector turns the effect's up
                    // axis to face out of the surface.
                    effect.transform.rotation = Quaternion.LookRotation(Vector3.forward, hit.normal);
                    effect.gameObject.SetActive(true);
                    effect.Play();
                }

                if (isCanDamage)
                {
                    // Every ILaserHittable on the collider's object and its parents is called once
                    // per Update frame while the beam rests on it, not once per damage tick, so
                    // receivers must guard against repeat calls.
                    var laserHits = hit.collider.GetComponentsInParent<ILaserHittable>();

                    foreach (var laserHittable in laserHits)
                        laserHittable.LaserHit(new LaserHitInfo
                        {
                            attacker = attacker,
                            hitPoint = hit.point,
                            hitNormal = hit.normal,
                            laserOrigin = this,
                            damagePerSecond = tickDamage
                        });
                }

                // 관통 가능 여부 확인
                if (penetrateEverything)
                {
                    // 최대 거리까지 계속 표시
                    _laserPathPoints.Add(rayOrigin + rayDirection * remainingDistance);
                    // remainingDistance was not reduced in this mode, so the end point lies a full
                    // remaining distance from the current rayOrigin, past the hit.
                    break;
                }

                // 필요 조건 충족하지 않으면 종료
                if (!hit.collider.GetComponentInParent<LaserReflector>() || reflectCount >= maxReflectCount)
                    break;

                // 반사 계산 (다음 반사 진입)
                rayOrigin = hit.point + hit.normal * 0.001f; // 약간 밀어서 재진입 방지
                // The new origin was nudged 0.001 along the normal so the next cast does not start
                // inside the same surface. The direction is then mirrored about the normal.
                rayDirection = Vector2.Reflect(rayDirection, hit.normal);
                reflectCount++;
            }

            // 이번 프레임에 사용되지 않은 활성 이펙트를 찾아 반환
            var effectsToRemove = new List<int>();
            // Effects whose collider was not hit on this pass are faded out. Their keys are
            // gathered first and removed afterwards, because a Dictionary cannot change while it
            // is being enumerated.
            foreach (var activeEffect in _activeEffects)
                if (!currentFrameHitPoints.Contains(activeEffect.Key))
                {
                    // 이펙트 정지 후 지연 반환
                    ReleaseEffectAfterDelayAsync(activeEffect.Value, 1).Forget();
                    effectsToRemove.Add(activeEffect.Key);
                }

            // 더 이상 사용하지 않는 키 제거
            foreach (var key in effectsToRemove) _activeEffects.Remove(key);
        }

        /// <summary>
        /// Stops emission at once and then waits delay seconds. It releases the effect only if it
        /// still exists, is still active and is not already pooled, so an effect returned by
        /// another path is not released twice.
        /// </summary>
        private static async UniTask ReleaseEffectAfterDelayAsync(VisualEffect effect, float delay)
        {
            effect.Stop();

            await UniTask.WaitForSeconds(delay);
            if (effect != null && effect.gameObject.activeInHierarchy && !PoolManager.IsPooled(effect))
                PoolManager.Release(effect);
        }


        /// <summary>
        ///     레이저 시각적 효과 업데이트
        /// </summary>
        private void UpdateLaserVisuals()
        {
            // N path points make N−1 segments. Lines are taken from or returned to the pool until
            // the counts match.
            var requiredSegments = _laserPathPoints.Count - 1;

            while (_laserLines.Count < requiredSegments)
            {
                var newLine = PoolManager.Get(laserLinePrefab, transform);
                newLine.gameObject.SetActive(true);
                _laserLines.Add(newLine);
            }

            while (_laserLines.Count > requiredSegments)
            {
                PoolManager.Release(_laserLines[^1]);
                _laserLines.RemoveAt(_laserLines.Count - 1);
            }

            // 필요한 선분 업데이트
            for (var i = 0; i < requiredSegments; i++)
            {
                var segment = _laserPathPoints[i + 1] - _laserPathPoints[i];
                // Hides zero-length segments, such as the collapsed path for zero width, instead
                // of drawing them.
                if (segment.sqrMagnitude < float.Epsilon)
                {
                    _laserLines[i].gameObject.SetActive(false);
                    continue;
                }

                _laserLines[i].gameObject.SetActive(true);
                // Every segment's drawn start, including each reflected one, is pushed forward by
                // startOffset along the segment. A segment from (0,0) to (10,0) with an offset of
                // 0.5 is drawn from (0.5,0).
                _laserLines[i].SetPositions(_laserPathPoints[i] + (_laserPathPoints[i + 1] - _laserPathPoints[i]).normalized * startOffset,
                    _laserPathPoints[i + 1]);
                _laserLines[i].SetWidth(width);
            }
        }

        // 점에서 선분까지의 가장 가까운 점을 찾는 함수
        private Vector3 ClosestPointOnLineSegment(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
        {
            // Projects the point onto the segment as t = dot/length² and clamps t to [0,1]. For
            // (0,0)→(10,0), the point (3,4) gives t 0.3 and returns (3,0), while (−2,1) clamps to
            // the start.
            Vector3 line = lineEnd - lineStart;
            float lineLenSq = line.sqrMagnitude;

            // A near-zero-length segment would divide by almost nothing, so the start point is
            // returned instead.
            if (lineLenSq < 0.0001f)
                return lineStart;

            float t = Mathf.Clamp01(Vector3.Dot(point - lineStart, line) / lineLenSq);
            return lineStart + line * t;
        }

        /// <summary>
        ///     레이저 피격 처리 - 둘레 기반 연속 히트 시스템
        /// </summary>
        private void ProcessLaserDamage()
        {
            // Uses the path from the latest Update. Zero width, a disabled component, a path
            // without a segment, or damage being off all skip the whole tick.
            if (width <= 0f || !enabled || _laserPathPoints.Count < 2 || !isCanDamage) return;

            // EntityManager에서 활성화된 엔티티 목록 가져오기
            var activeEntities = MonoSingleton<EntityManager>.Instance.GetEntitiesByType(attacker?.AttackTargets ??
                EntityType.Player);
            _hitEntitiesThisFrame.Clear();

            // 모든 엔티티에 대해 충돌 검사
            foreach (var entity in activeEntities)
            {
                // null 체크 및 LivingEntity 확인
                if (!(entity is LivingEntity livingEntity) || livingEntity.IsDead || entity is Player
                    {
                        // Rolling players are skipped and are not marked as hit, so their streak
                        // is reset at the end of this tick.
                        PlayerRoll.IsRolling: true
                    })
                    continue;

                // 엔티티의 콜라이더 가져오기
                var entityCollider = livingEntity.Collider2D;
                if (entityCollider == null) continue;

                // 엔티티 중심점으로부터 레이저 경로까지 가장 가까운 지점 찾기
                var entityCenter = entityCollider.bounds.center;
                var minDistance = float.MaxValue;
                var closestPointOnLaser = Vector3.zero;

                // 레이저 경로의 모든 선분에 대해 가장 가까운 점 찾기
                for (var i = 0; i < _laserPathPoints.Count - 1; i++)
                {
                    Vector3 start = _laserPathPoints[i];
                    Vector3 end = _laserPathPoints[i + 1];

                    Vector3 pointOnSegment = ClosestPointOnLineSegment(entityCenter, start, end);
                    var distance = Vector3.Distance(entityCenter, pointOnSegment);

                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        closestPointOnLaser = pointOnSegment;
                    }
                }

                // 콜라이더 표면과 레이저 사이의 실제 최단 거리 계산
                Vector2 closestColliderPoint = entityCollider.ClosestPoint(closestPointOnLaser);
                // Collider2D.ClosestPoint returns the point itself when it lies inside the
                // collider, which gives a distance of 0. With width 1, any gap of 0.5 or less
                // counts as a hit.
                var actualDistance = Vector3.Distance(closestColliderPoint, closestPointOnLaser);

                // 레이저의 둘레(폭) 기준으로 충돌 판정
                if (actualDistance <= width * 0.5f)
                {
                    var entityId = entity.GetInstanceID();
                    _hitEntitiesThisFrame.Add(entityId);

                    // 연속 히트 카운트 업데이트
                    if (!_entityHitStreaks.TryGetValue(entityId, out var hitStreak)) hitStreak = 0;

                    // The stored streak is incremented, but the multiplier uses the value before
                    // that, so the first hit counts as streak 0.
                    _entityHitStreaks[entityId] = hitStreak + 1;

                    // 몇 번 이상 히트시 데미지 두 배
                    var doubleCount = ticksPerDamageDouble > 0
                        ? hitStreak / ticksPerDamageDouble
                        : 0;

                    // For example, with tickDamage 10, ticksPerDamageDouble 5 and hitStreak 12,
                    // doubleCount is 2 and the damage is 10 × 4 = 40.
                    var damage = tickDamage * (1 << doubleCount); // 2^doubleCount

                    // Damage is applied only where Mirror reports this instance as owned, so each
                    // entity takes it on its owning side.
                    if (livingEntity.isOwned)
                        livingEntity.TakeDamage(
                            new AttackEventBuilder(attacker, damage).SetDamageType(DamageType.Ranged | DamageType.IgnoreInvincible)
                                .Build());
                }
            }

            // 히트하지 않은 엔티티는 카운트를 리셋
            using (CollectionPool<List<int>, int>.Get(out var entitiesToRemove))
            {
                // Drops streaks for entities not hit this tick. A pooled list avoids allocating
                // one each tick.
                foreach (var kvp in _entityHitStreaks)
                    if (!_hitEntitiesThisFrame.Contains(kvp.Key))
                        entitiesToRemove.Add(kvp.Key);

                foreach (var id in entitiesToRemove) _entityHitStreaks.Remove(id);
            }
        }


        // 디버그용
        private void OnDrawGizmos()
        {
            // Before any path has been computed, draws a 5-unit red line along the aim direction.
            if (_laserPathPoints.Count < 2)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(transform.position, transform.position + transform.right * 5f);
                return;
            }

            Gizmos.color = Color.green;
            for (var i = 0; i < _laserPathPoints.Count - 1; i++)
                Gizmos.DrawLine(_laserPathPoints[i], _laserPathPoints[i + 1]);
        }

        public void SetAttacker(Entity newAttacker)
        {
            attacker = newAttacker;
        }

        public void Init(Entity newAttacker, float newTickDamage)
        {
            attacker = newAttacker;
            // The stored damage is scaled by damageMultiplier, so 10 with the default 2 gives 20
            // per tick.
            tickDamage = newTickDamage * damageMultiplier;
        }
    }
}
