/*
 * Chases one player with the snowman boss while spraying single snowballs in a random spread
 * toward them until a second animation trigger ends the burst. A linked token source joins the
 * skill token and the object's destroy token, and a one-shot subscription to trigger 1 cancels
 * that source, which is what stops the fire loop. The target is kept across casts while alive and
 * is otherwise replaced by a random living player. The finally block stops the chase, clears
 * animator state, disposes the subscription and calls StopSkill.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using R3;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

namespace Prototype.Boss.SnowmanBoss.Skill
{
    /// <summary>
    /// 보스 스킬: 타겟 추적하면서 부채꼴 범위로 눈덩이 발사 (바닥 몬스터 속도 값에 곱으로 이동)
    /// </summary>
    public class BossSkillSnowShotgun : BossSkill<SnowmanBoss>
    {
        [SerializeField] private Vector2 fireInterval = new Vector2(0f, 0.14f); // 발사 간격(초)

        [SerializeField] private float arcDegrees = 20f;

        // 사거리(총알 maxRange)
        [SerializeField] private float maxDistance = 18f;

        // 총알 이동 속도
        [SerializeField] private float bulletSpeed = 6f;

        // 추적 이동 속도 배율(= 멀쩡한 상태 절반 추천)
        [SerializeField] private float moveSpeedMultiplier = 0.5f;

        // 총알 타입
        [SerializeField] private BulletType bulletType = BulletType.SnowballBullet;
        
        // 총알 발사 위치
        [SerializeField] private Transform shootTransform;
        
        private void Awake()
        {
            
        }

        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            using var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, destroyCancellationToken);
            var shotCancellationToken = cancellationTokenSource.Token;
            
            var alivePlayers = new System.Collections.Generic.List<Player>();
            foreach (var playerObjectController in PlayerManager.Players)
            {
                if (!playerObjectController.Player.IsDead)
                {
                    alivePlayers.Add(playerObjectController.Player);
                }
            }
            if(alivePlayers.Count == 0)
            {
                StopSkill();
                return;
            }
            // Target carries over from earlier casts; it is replaced only when null or dead,
            // chosen uniformly among the living players.
            if (Target == null || (Target is LivingEntity l && l.IsDead))
            {
                var index = Random.Range(0, alivePlayers.Count);
                Target = alivePlayers[index];
            }
            if (Target == null)
            {
                StopSkill();
                return;
            }
            
            // 1) 준비/발사 모션
            Boss.BossAnimator.SetTrigger(AnimatorHash.TriggerShot);
            await Boss.animationTrigger.WaitTriggerAsync(0, shotCancellationToken);
                
            // 2) "추적 이동" 시작 (타겟을 계속 따라감)
            float speed = BossBase.CurrentEntity.Stat.MoveSpeed.Value * moveSpeedMultiplier;
            BossAnimator.SetBool(BossMove.IsMove, true);
            BossMove.ChaseTarget(Target.transform, speed).Forget();
            
            // Subscribed only after trigger 0, so the burst spans the animation between triggers 0
            // and 1; Take(1) means only the first trigger 1 event cancels.
            var subscription = Boss.animationTrigger.onTriggers[1].events
                .AsObservable()
                .Take(1)
                .Subscribe(_ =>
                {
                    cancellationTokenSource.Cancel();
                });

            try
            {
                // 3) 시전 도중 계속 발사 (취소될 때까지 반복)
                while (!shotCancellationToken.IsCancellationRequested)
                {
                    if (Target == null)
                        break;

                    Vector2 forwardDir = (Target.CenterPos - BossBase.CurrentEntity.CenterPos).normalized;
                    BossWatch.SetWatchDir(forwardDir);
                    FireOne(forwardDir);

                    // Each gap is drawn between fireInterval.x and fireInterval.y seconds; a
                    // cancellation during this wait throws and leaves the loop through the catch.
                    await UniTask.WaitForSeconds(Random.Range(fireInterval.x, fireInterval.y),
                        cancellationToken: shotCancellationToken);
                }

                await UniTask.Yield(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                
            }
            finally
            {
                // 4) 마무리
                BossMove.StopMove();
                BossAnimator.SetBool(BossMove.IsMove, false);

                // 트리거 리셋
                Boss.BossAnimator.ResetTrigger(AnimatorHash.TriggerShot);
                // Disposed here, before the using declaration disposes the token source at method
                // exit, so the callback is detached before its source goes away.
                subscription.Dispose();
                StopSkill();
            }
        }

        private void FireOne(Vector2 forwardDir)
        {
            // Deviation is uniform within half the arc on each side: 20 degrees gives -10 to 10
            // around the aim; the bullet aims at a point maxDistance away, which is also its
            // range.
            float half = arcDegrees * 0.5f;
            float deg = Random.Range(-half, half);

            var spreadDir = Quaternion.Euler(0f, 0f, deg) * forwardDir;

            // 눈덩이 스폰
            Vector2 start = shootTransform.position;
            Vector2 target = start + (Vector2)spreadDir * maxDistance;
            var attackEvent = new AttackEventBuilder(BossBase.CurrentEntity, GetDamage).Build();
            
            NetworkSingleton<BulletManager>.Instance.CreateBullet(start, target, bulletType,
                maxDistance, bulletSpeed, attackEvent);
        }
    }
}
