/*
 * Fires a burst of exploding bullets from the boss's muzzles, aimed at the closest targets first
 * and then at random points around the boss. Skill writes the attack count into the animator's
 * RifleCount value and fires the Rifle trigger, and each parameterless OnAttack call shakes the
 * screen and counts that value down by one. The async OnAttack fires Data.AttackValue bullets 50
 * ms apart, and a circular warning area of half the skill scale marks each impact point.
 * OnAttackEnd stops the skill.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using ZLinq;

public class BossSkill_Cannon : BossSkillHolder
{
    [Serializable]
    public class BossBulletInfo
    {
        public Sprite Sprite;
        public Transform ShotTransform;
    }

    private static readonly int RifleHash = Animator.StringToHash("Rifle");
    private static readonly int RifleCountHash = Animator.StringToHash("RifleCount");

    [SerializeField] private List<BossBulletInfo> bulletInfos;

    /// <summary>
    /// Angle in degrees that persists across shots and casts, so the random fallback points keep
    /// moving around the boss. For example, 0 can become 130 and then 265.
    /// </summary>
    private float _rotation;

    public override void StopSkill()
    {
        base.StopSkill();
    }

    public override void OnAttack()
    {
        base.OnAttack();
        RpcShake(3, 0.3f, Data.AttackSpeed);

        // Counts down the value that Skill set. With AttackCount 3, it reads 2, 1 and 0 after
        // three calls.
        BossAnimator.SetInteger(RifleCountHash, BossAnimator.GetInteger(RifleCountHash) - 1);
    }

    protected override async UniTask OnAttack(CancellationToken cancellationToken)
    {
        var entities = EntityManager.Instance.GetCloseTargets(BossBase.CurrentEntity, this.Data.SkillTargetType);
        RpcShake(1.5f, 0.25f, 0);
        for (int i = 0; i < Data.AttackValue; i++)
        {
            // Muzzles are reused round-robin, so with two entries, bullets 0, 1 and 2 use muzzles
            // 0, 1 and 0. The list must not be empty, or the modulo has nothing to divide by.
            var bulletInfo = bulletInfos[i % bulletInfos.Count];
            Vector2 pos;
            
            // Once the closest targets run out, the remaining bullets go to random points instead.
            if (entities.Count() > i)
            {
                pos = entities[i].transform.position;
            }
            else
            {
                // Each step adds 90–180°, so consecutive random points never fall on the same side
                // of the boss.
                _rotation += UnityEngine.Random.Range(90f, 180f);
                float distance = UnityEngine.Random.Range(2, Data.AttackRange /2);
                pos = this.GetPosition(distance, _rotation);
            }
            
            var warningRange = WarningRangeManager.Instance.GetWarningRange(WarningType.Circle, pos, pos, Data.AttackSpeed, this.SkillScale / 2);
            WarningRangeManager.Instance.SpawnWarningRange(warningRange);
            // Only an OresterBullet gets its blast radius, target and explosion callback set here.
            if (BulletManager.Instance.CreateBullet(bulletInfo.ShotTransform.position, pos, BulletType.BlasterBullet,
                    Data.AttackRange, Data.AttackSpeed, GetAttackEvent().Build()) is OresterBullet bullet)
            {
                bullet.AttackRange = this.SkillScale / 2;
                bullet.Fire(pos);
                bullet.BulletExplosionEvent = Explosion;
            }

            await UniTask.Delay(50, cancellationToken: SkillCancellationTokenSource.Token);
        }
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        // AttackCount is truncated to an int, so 3.9 becomes 3.
        BossAnimator.SetInteger(RifleCountHash, (int)Data.AttackCount);
        BossAnimator.SetTrigger(RifleHash);
        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Converts polar offsets to world space around the boss. A distance of 3 at 90° gives the boss
    /// position plus (0, 3).
    /// </summary>
    private Vector2 GetPosition(float distance, float angleInDegrees)
    {
        float angleInRadians = angleInDegrees * Mathf.Deg2Rad;

        float x = Mathf.Cos(angleInRadians);
        float y = Mathf.Sin(angleInRadians);

        return distance * new Vector2(x, y) + (Vector2)BossBase.transform.position;
    }
}
