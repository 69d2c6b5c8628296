/*
 * Moves the snowman boss to the centre of the world bounds, then fires five rolling snowballs 72
 * degrees apart from the spot where it stopped. Each shot waits for the roll animation to raise
 * trigger 2, so the volley is paced by the animation rather than a timer; the first shot plays the
 * long sneeze and the rest the short one. After the volley, or after a cancellation caught inside
 * it, the skill waits waitTimeAfterAttack seconds before StopSkill.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Prototype.Boss.SnowmanBoss.Skill
{
    public class BossSkillMiddleSnow : BossSkill_SkrrProjectile
    {
        [SerializeField] private float waitTimeAfterAttack = 3.5f;
        [SerializeField] private AnimationTrigger animationTrigger;

        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            var targetPosition = WorldBound.Center;
            var distance  = Vector2.Distance(transform.position, targetPosition);
            // Travel time is distance times move speed divided by 6: a boss 12 units away with
            // speed 2 gets 4 seconds, and that one value is both the move duration and the wait
            // below.
            var moveSpeedSeconds = distance * CurrentEntity.Stat.MoveSpeed.Value / 6f;
            
            BossMove.MoveToTarget(targetPosition, moveSpeedSeconds);
            BossWatch.SetWatchDir(targetPosition - (Vector2)BossBase.transform.position);
            BossAnimator.SetBool(BossMove.IsMove, true);
            
            await UniTask.WaitForSeconds(moveSpeedSeconds, cancellationToken: cancellationToken);
            BossAnimator.SetBool(BossMove.IsMove, false);
            
            try
            {
                // Read once after the move, so all five bullets share this origin.
                var shotPosition = CurrentEntity.transform.position;
                var angles = new float[] { 0, 72, 144, 216, 288 };
                foreach (var angle in angles)
                {
                    this.BossBase.BossAnimator.SetTrigger(AnimatorHash.TriggerRollSnow);
                    if (angle == 0)
                    {
                        RpcPlaySneezeSound();
                    }
                    else
                    {
                        RpcPlayShortSneezeSound();
                    }
                    await animationTrigger.WaitTriggerAsync(2, cancellationToken);
                    Vector3 skewedDirection = Quaternion.Euler(0, 0, angle) * Vector3.right;
                    // Each bullet aims at a point 20 units out along its angle; the CreateBullet
                    // arguments give it range 20 and speed 1, and only a RollingSnowBullet result
                    // gets the 0.4 monster drop chance.
                    Vector3 targetPos = shotPosition + skewedDirection * 20f;

                    if (NetworkSingleton<BulletManager>.Instance.CreateBullet(shotPosition, targetPos, BulletType.RollingSnow, 20f, 1f,
                            new AttackEventBuilder(CurrentEntity, GetDamage).SetStrength(.6f).SetKnockBackTime(.2f)
                                .Build()) is RollingSnowBullet rollingSnowBullet)
                        rollingSnowBullet.monsterDropChance = .4f;
                }
            }
            catch (OperationCanceledException)
            {
                
            }
            finally
            {
                await UniTask.WaitForSeconds(waitTimeAfterAttack, cancellationToken: cancellationToken);
                StopSkill();
            }
        }
        
        /// <summary>
        /// Mirror client RPC: called on the server, it plays the sound on the clients at the boss
        /// position, audible from 4 to 30 units.
        /// </summary>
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
        [ClientRpc]
        private void RpcPlayShortSneezeSound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData {
                SoundEnum = SoundEnum.Snowman_ShortSneezeAttack,
                Position = BossBase.transform.position,
                Volume = 1.0f,
                MinDistance = 4.0f,
                MaxDistance = 30f,
            });
        }
    }
}
