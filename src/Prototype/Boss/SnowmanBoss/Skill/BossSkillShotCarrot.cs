/*
 * Picks a living player, sneezes, fires a short burst of rolling snowballs at that player's
 * position, then backs the boss away from the target before ending. Frozen players are preferred
 * as targets; with no living player the skill stops at once. The retreat point is fixed before
 * shooting and pulled inside the world bounds, and StopSkill is overridden so ending through it
 * also clears the roll trigger from the animator.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Mirror;
using ZLinq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Prototype.Boss.SnowmanBoss.Skill
{
    public class BossSkillShotCarrot : BossSkill<SnowmanBoss>
    {
        [SerializeField] private float chargingTime = 1;
        
        [SerializeField] private float freeSpace = 1;
        [SerializeField] private float shotDelay = 0.2f;
        [SerializeField] private float bulletSpeed = 10;
        [SerializeField] private int shotCount = 3;
        
        [SerializeField] private float backwardsSpeed = 0.2f;
        
        [SerializeField] private float warningSize = 2;
        
        [SerializeField] private Transform shotPosition;
        
        [SerializeField] private float backwardsDistance = 10f;
        private Vector3 _targetPosition;
        
        private void Awake()
        {
            
        }

        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            // The last sort is on the freeze flag, so a frozen player outranks a closer unfrozen
            // one; FirstOrDefault yields null when every player is dead.
            var target = PlayerManager.Players.AsValueEnumerable().Where(x => !x.Player.IsDead)
                .OrderBy(x => Vector2.Distance(BossBase.transform.position, x.Player.transform.position))
                .OrderByDescending(x => x.Player.LastingEffectHolder.HasEffect<LastingEffects.FreezeEffect>())
                .FirstOrDefault()?.Player;
            
            if(target == null)
            {
                StopSkill();
                return;
            }

            Boss.BossAnimator.SetTrigger(AnimatorHash.TriggerRollSnow);
            RpcPlaySneezeSound();
            await Boss.animationTrigger.WaitTriggerAsync(2, cancellationToken);  
            Direction = target.transform.position - BossBase.transform.position;
            // The retreat point lies backwardsDistance units from the boss, directly away from the
            // target; if it is not inside the bounds with a margin of 2, it moves to the nearest
            // edge point and then 2 units along the direction toward the target.
            var targetMovePos = transform.position - (Vector3)(Direction.normalized * backwardsDistance);
            if(!WorldBound.IsIn(targetMovePos,2))
                targetMovePos = WorldBound.FindClosestEdgePoint(targetMovePos) + Direction.normalized * 2;
            Boss.BossWatch.SetWatchDir(Direction);
            // Shooting finishes before the retreat starts, so the boss holds its position for the
            // whole burst.
            await ShootProjectileAsync(target, cancellationToken);
            await JustMoveBackWard(targetMovePos);
            Boss.BossAnimator.ResetTrigger(AnimatorHash.TriggerRollSnow);
            StopSkill();
        }

        public override void StopSkill()
        {
            Boss.BossAnimator.ResetTrigger(AnimatorHash.TriggerRollSnow);
            base.StopSkill();
        }

        /// <summary>
        /// Duration is 0.15 seconds plus distance over backwardsSpeed, so 4 units at speed 8 gives
        /// 0.65 seconds. The boss is turned to face the destination and Direction is then stored
        /// pointing the other way; the wait uses the skill's own token source rather than a
        /// caller's token.
        /// </summary>
        private async UniTask JustMoveBackWard(Vector2 targetPos)
        {
            var distance = Vector2.Distance(BossBase.transform.position, targetPos);
            var time = 0.15f + distance / backwardsSpeed;
            Direction = targetPos - (Vector2)BossBase.transform.position;
            BossWatch.SetWatchDir(Direction);
            Direction = -Direction;
            BossMove.MoveToTarget(targetPos, time);
            // This clamp comes after MoveToTarget already got the raw time, so only the wait is
            // held to at least 0.2 seconds: 0.17 seconds of movement still waits 0.2.
            time = Mathf.Max(time, 0.2f);
            BossAnimator.SetBool(BossMove.IsMove, true);
            await UniTask.WaitForSeconds(time, cancellationToken: SkillCancellationTokenSource.Token);
            BossAnimator.SetBool(BossMove.IsMove, false);
        }
        
        private async ValueTask ShootProjectileAsync(Entity target, CancellationToken cancellationToken)
        {
            // The aim is read once, so every bullet in the burst flies to where the target was
            // when shooting began; each has range 20, bulletSpeed and a drop chance of 1, with
            // shotDelay after each shot (3 shots at 0.2 seconds take 0.6 seconds).
            var targetPos = target.Center.position;
            for (var i = 0; i < shotCount; i++)
            {
                if(NetworkSingleton<BulletManager>.Instance.CreateBullet(shotPosition.position, targetPos, BulletType.RollingSnow, 20f, bulletSpeed, 
                       new AttackEventBuilder(CurrentEntity, GetDamage).SetStrength(.6f).SetKnockBackTime(.2f).Build()) is RollingSnowBullet rollingSnowBullet)
                    rollingSnowBullet.monsterDropChance = 1;
                await UniTask.Delay(TimeSpan.FromSeconds(shotDelay), cancellationToken: cancellationToken);
            }
        }

        [ClientRpc]
        private void RpcPlaySneezeSound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData {
                SoundEnum = SoundEnum.Snowman_SneezeAttack,
                Position = BossBase.transform.position,
                Volume = 1.0f,
                MinDistance = 4.0f,
                MaxDistance = 30f,
            });
        }
    }
}
