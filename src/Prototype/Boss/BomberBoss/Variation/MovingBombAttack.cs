/*
 * A bomber-map monster attacks by destroying itself. It slides onto the center of its current
 * cell, warns over the 3x3 cells around it, then explodes and kills itself. ExecuteAttackAction
 * marks the monster with StopMoveDuringAttack and starts the slide on the server. When the slide
 * ends, warnings show on server and clients and the attack animation is triggered. OnAttack then
 * damages entities in the 3x3 area on the server and has clients play the blast, break pillars and
 * spawn flames. _explosionCancelToken is created with the warnings and stops their blinking, and
 * it must exist for the explosion to go off.
 */
using System.Collections.Generic;
using System.Threading;
using Attacks;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Prototype.Boss.BomberBoss.Variation
{
    public class MovingBombAttack : Attack, IMonsterAttack
    {
        [SerializeField] private ParticleSystem explosionPrefab;

        [SerializeField] private float warningDelayTime = 0.5f;

        [SerializeField] private float moveToCenterDuration = 0.5f;

        [Header("Explosion Settings")]
        [SerializeField] private SpriteRenderer warningPrefab;

        private BomberMap _map;
        private MonsterStateController _monsterStateController;
        private CustomNetworkAnimator _networkAnimator;
        private BomberMapChase _bomberMapChase;

        /// <summary>
        /// Pooled warning renderers spawned by ShowWarnings; they stay owned here until
        /// ClearWarnings resets their color and returns them to the pool.
        /// </summary>
        private readonly List<SpriteRenderer> _spawnedWarnings = new();

        /// <summary>
        /// Created whenever warnings are shown; cancelling it stops the blink loops, and
        /// PerformExplosion refuses to run while it is null.
        /// </summary>
        private CancellationTokenSource _explosionCancelToken;
        private bool _isMovingToCenter = false;

        private static readonly int AttackTriggerHash = Animator.StringToHash("Attack");


        #region 유니티 및 초기화

        protected override void Awake()
        {
            base.Awake();
            _monsterStateController = GetComponent<MonsterStateController>();
            _networkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
            _bomberMapChase = GetComponent<BomberMapChase>();
            _map = FindAnyObjectByType<BomberMap>();
        }

        #endregion


        #region 공격 흐름

        /// <summary>
        /// 공격 시작
        /// </summary>
        public void ExecuteAttackAction()
        {
            // StopMoveDuringAttack doubles as the in-progress flag, so a second call during an
            // attack does nothing; it is removed by the explosion visuals or
            // QuitAttackAnimationState.
            if (_monsterStateController.HasState(MonsterState.StopMoveDuringAttack))
                return;

            _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);


            // Only the server drives the slide; remote clients get their warnings from
            // RpcShowWarnings at its end.
            if (NetworkServer.active) MoveToCenterPosition().Forget();
        }

        private async UniTask MoveToCenterPosition()
        {
            if (_map == null || _isMovingToCenter) return;

            _isMovingToCenter = true;

            try
            {
                // The sprite-to-root offset places the root so that the sprite, not the root,
                // lands on the cell center; with the sprite 0.5 above the root and the center at
                // (3, 4), the root goes to (3, 3.5).
                Vector3 offset = CurrentEntity.SpriteTransform.position - transform.position;

                Vector2Int targetMapPos = _map.GetMapPosition(CurrentEntity.SpriteTransform.position);
                Vector2 centerWorldPos = _map.GetWorldPosition(targetMapPos);
                Vector3 targetPosition = new Vector3(centerWorldPos.x - offset.x, centerWorldPos.y - offset.y, transform.position.z);
                Vector3 startPosition = transform.position;

                float elapsed = 0f;

                // 보간 이동
                while (elapsed < moveToCenterDuration)
                {
                    // Each step waits for the next Update and is cancelled through
                    // destroyCancellationToken if the object is destroyed; that cancellation is
                    // caught below.
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / moveToCenterDuration);

                    transform.position = Vector3.Lerp(startPosition, targetPosition, t);
                    await UniTask.Yield(PlayerLoopTiming.Update, destroyCancellationToken);
                }

                transform.position = targetPosition;


                // Warnings come after the slide so they are centered on the cell the monster has
                // just reached.
                ShowWarnings();
                if (NetworkServer.active)
                {
                    RpcShowWarnings();

                    _networkAnimator.SetTrigger(AttackTriggerHash);
                }
            }
            catch (System.OperationCanceledException)
            {
            }
            finally
            {
                _isMovingToCenter = false;
            }
        }

        /// <summary>
        /// 실제 공격 처리
        /// </summary>
        protected override void OnAttack(Vector2 direction)
        {
            PerformExplosion();
        }

        #endregion


        #region 경고

        [ClientRpc]
        private void RpcShowWarnings()
        {
            // On a host the server already called ShowWarnings itself, so running it again here
            // would spawn a second set.
            if (NetworkServer.active) return;

            ShowWarnings();
        }

        private void ShowWarnings()
        {
            // [수정] 이전 경고가 남아있다면 모두 제거 (잔상 방지)
            ClearWarnings();

            _explosionCancelToken?.Cancel();
            // Linking to destroyCancellationToken means destroying the object also stops every
            // blink started from this source.
            _explosionCancelToken = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            if (_map == null) return;

            // [수정] 보스 위치 기준
            Vector2Int currentMapPos = _map.GetMapPosition(CurrentEntity.SpriteTransform.position);

            // Covers the 3x3 block centered on the sprite's cell, the same cells PerformExplosion
            // damages; with the center at (4,4) these are x and y from 3 to 5.
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    Vector2Int warningMapPos = currentMapPos + new Vector2Int(x, y);
                    SpawnWarningAt(warningMapPos);
                }
            }
        }

        private void SpawnWarningAt(Vector2Int mapPos)
        {
            if (_map == null) return;
            // Cells off the map get no warning, so at a map edge fewer than nine are shown.
            if (!_map.IsValidMapPosition(mapPos)) return;

            var worldPos = _map.GetWorldPosition(mapPos);

            if (warningPrefab == null) return;

            var warningObj = PoolManager.Get(warningPrefab, worldPos, Quaternion.identity);
            warningObj.gameObject.SetActive(true);
            warningObj.color = Color.yellow;

            _spawnedWarnings.Add(warningObj);

            // [변경] Local Token 대신 _explosionCancelToken.Token 사용
            // 보스가 죽거나(Break) 공격이 끊기면(_explosionCancelToken.Cancel) 깜빡임도 멈춤
            if (_explosionCancelToken != null)
            {
                StartWarningBlink(warningObj, _explosionCancelToken.Token);
            }
        }

        private void StartWarningBlink(SpriteRenderer sr, CancellationToken token)
        {
            async UniTaskVoid BlinkRoutine()
            {
                try
                {
                    // [수정] 점멸 전 대기
                    await UniTask.Delay(System.TimeSpan.FromSeconds(warningDelayTime),
                        cancellationToken: token);

                    // [수정] token.IsCancellationRequested 조건 추가
                    // 토큰이 멈추면 즉시 루프 탈출 (색상 변경 방지)
                    while (!token.IsCancellationRequested)
                    {
                        // After warningDelayTime of steady yellow, the color flips every 0.1 s, a
                        // 0.2 s yellow-red cycle, until the token is cancelled.
                        sr.color = Color.yellow;
                        await UniTask.Delay(System.TimeSpan.FromSeconds(0.1f), cancellationToken: token);

                        sr.color = Color.red;
                        await UniTask.Delay(System.TimeSpan.FromSeconds(0.1f), cancellationToken: token);
                    }
                }
                catch (System.OperationCanceledException)
                {
                }
            }

            BlinkRoutine().Forget();
        }

        private void ClearWarnings()
        {
            _explosionCancelToken?.Cancel();
            _explosionCancelToken?.Dispose();
            _explosionCancelToken = null;

            if (_spawnedWarnings.Count == 0)
                return;

            foreach (var warning in _spawnedWarnings)
            {
                if (warning != null)
                {
                    // Color is reset to white before release so a reused pooled renderer does not
                    // come back red or yellow.
                    warning.color = Color.white;
                    PoolManager.Release(warning);
                }
            }

            _spawnedWarnings.Clear();
        }

        #endregion


        #region 폭발

        private void PerformExplosion()
        {
            // A null token means the warnings were cleared or never shown, so no explosion happens
            // without them.
            if (_explosionCancelToken == null) return;
            if (_map == null) return;

            // [핵심 1] 보스의 현재 맵 위치를 가져옵니다 (경고와 기준점 일치시킴)
            Vector2Int currentMapPos = _map.GetMapPosition(CurrentEntity.SpriteTransform.position);

            // [핵심 2] 대미지 처리 - 서버에서 수행
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    Vector2Int pos = currentMapPos + new Vector2Int(x, y);

                    if (_map.IsValidMapPosition(pos))
                    {
                        // Damage is applied cell by cell; each entity maps to one cell, so it is
                        // hit at most once per explosion.
                        DealDamageAtPosition(pos, 60f);
                    }
                }
            }

            // [핵심 3] 시각적 연출 및 블록 파괴
            // 모든 클라이언트에게 "여기서 터졌어"라고 알림
            RpcPerformExplosionVisuals(currentMapPos);

            // After the blast the monster kills itself with a forced-kill explosion hit, so the
            // attack ends its life.
            var attackEvent = new AttackEvent
            {
                damage = 999999f,
                damageType = DamageType.Explosion,
                attacker = CurrentEntity,
                isForceKill = true
            };
            CurrentEntity.TakeDamage(attackEvent);
        }

        [ClientRpc]
        private void RpcPerformExplosionVisuals(Vector2Int centerPos)
        {
            if (_map == null) return;

            PoolManager.Get(explosionPrefab, CurrentEntity.SpriteTransform.position, Quaternion.identity)
                .transform.localScale = Vector3.one * 5f;

            // 경고 표시 제거
            ClearWarnings();

            // 3x3 범위의 블록 파괴 및 화염 생성
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    Vector2Int pos = centerPos + new Vector2Int(x, y);

                    if (_map.IsValidMapPosition(pos))
                    {
                        // Destructible pillars in the area are broken and every valid cell gets a
                        // flame owned by this monster.
                        if (_map.GetElementAtPosition(pos) is DestructibleBomberPillar destructible)
                        {
                            destructible.Break();
                        }

                        _map.SpawnOrRefreshFlameAt(pos, CurrentEntity);
                    }
                }
            }

            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);

            _explosionCancelToken?.Cancel();
            _explosionCancelToken?.Dispose();
            _explosionCancelToken = null;
        }

        [ServerCallback]
        private void DealDamageAtPosition(Vector2Int position, float damage)
        {
            if (!NetworkServer.active) return;
            if (_map == null) return;

            // 폭발 판정 타이밍에서의 위치로 체크
            foreach (var entity in EntityManager.Instance.LivingEntities.ToArray())
            {
                // The loop walks a copy of LivingEntities, so list changes made during TakeDamage
                // cannot affect it; the monster itself, dead entities and hidden ones are skipped.
                if (entity == null
                    || entity.IsDead
                    || entity == CurrentEntity
                    || entity.IsHide.Value)
                    continue;

                if (_map.GetMapPosition(entity.transform.position) != position)
                    continue;

                var attackEvent = new AttackEvent
                {
                    damage = damage,
                    damageType = DamageType.Explosion,
                    attacker = CurrentEntity
                };

                entity.TakeDamage(attackEvent);
            }
        }

        #endregion


        #region 오브젝트 풀 / 초기화 / 라이프사이클

        public void StartAttackAniAction()
        {
        }

        public void EndAttackAniAction()
        {
        }

        /// <summary>
        /// 공격 종료 처리
        /// </summary>
        public void QuitAttackAnimationState()
        {
            // Cancelling stops the blinking but keeps the token, so the warnings stay visible
            // until ClearWarnings runs.
            _explosionCancelToken?.Cancel();

            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
            _isMovingToCenter = false;
        }

        public override void OnSpawned()
        {
            base.OnSpawned();
            // Clearing on spawn drops any warnings and token left from the previous use of this
            // pooled object.
            ClearWarnings();
            _isMovingToCenter = false;
        }

        public override void OnDespawned()
        {
            base.OnDespawned();
            // Despawn, death and destruction all tear down the same way: stop the blinks, return
            // warnings to the pool and allow a new slide.
            _explosionCancelToken?.Cancel();
            _explosionCancelToken?.Dispose();
            _explosionCancelToken = null;
            ClearWarnings();
            _isMovingToCenter = false;
        }

        protected override void OnDead(AttackEvent attackEvent)
        {
            base.OnDead(attackEvent);
            _explosionCancelToken?.Cancel();
            _explosionCancelToken?.Dispose();
            _explosionCancelToken = null;
            ClearWarnings();
            _isMovingToCenter = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _explosionCancelToken?.Cancel();
            _explosionCancelToken?.Dispose();
            _explosionCancelToken = null;
            ClearWarnings();
            _isMovingToCenter = false;
        }

        #endregion
    }
}
