/*
 * Fires volleys of exploding bullets in a honeycomb pattern around each of the closest targets.
 * Skill fires the CannonExit trigger Data.AttackCount times, 1.7 s apart, and then stops the
 * skill. Each OnAttack call shakes the screen and fires one volley. For each of up to
 * Data.AttackValue targets, the volley covers the target's centre plus six points on a ring
 * squashed vertically by half. One of those seven points, chosen at random, is left out, and two
 * more points are always added straight above and below the centre. Every point gets a circular
 * warning area before its bullet lands.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using ZLinq;

public class BossSkill_CannonExit : BossSkillHolder
{
    [Serializable]
    public class BossBulletInfo
    {
        public Sprite Sprite;
        public Transform ShotTransform;
    }

    private static readonly int CannonExitHash = Animator.StringToHash("CannonExit");
    private static readonly int RifleCountHash = Animator.StringToHash("RifleCount");

    [SerializeField] private List<BossBulletInfo> bulletInfos;

    public override void OnAttack()
    {
        ShotOreBullet();
        
        RpcShake(3, 0.3f, Data.AttackSpeed);
    }

    private void ShotOreBullet()
    {
        RpcShake(1.5f, 0.3f, 0);
        
        var entities = EntityManager.Instance.GetCloseTargets(BossBase.CurrentEntity, this.Data.SkillTargetType);
        for (int i = 0; i < Data.AttackValue; i++)
        {
            // Targets are taken in order, so the volley ends at the first index with no target.
            if (entities.Count() <= i)
            {
                break;
            }
            
            float halfDistance = 0;
            Vector2 center = entities[i].transform.position;

            // The int overload of Random.Range excludes its upper bound, so this picks 0–6. The
            // counter drops once per point and reaches −1 only when j equals the picked value. For
            // example, 3 gives 2, 1, 0, −1, which skips point 3. Exactly one of the seven points
            // is left out.
            int prevent = UnityEngine.Random.Range(0, 7);
            
            for (int j = 0; j <= 6; j++)
            {
                prevent--;
                
                // At j = 6, the angle is 360°, which gives the ring point that j = 0 would have
                // produced, so the centre plus j = 1..6 covers the whole ring.
                var bulletInfo = bulletInfos[j % bulletInfos.Count()];
                // y 중심점
                var direction = GetPosition(SkillScale, j * 60);
                
                // The first point is moved onto the target itself.
                if(j == 0)
                    direction = Vector2.zero;
                
                var pos = center + direction;
                
                // At 60°, the vertical offset is SkillScale·sin60°/2, about 0.433·SkillScale. The
                // two extra points use twice this value.
                if(j == 1)
                    halfDistance = Mathf.Abs(pos.y - center.y);

                if (prevent != -1)
                {
                    var warningRange = WarningRangeManager.Instance.GetWarningRange(WarningType.Circle, pos, pos,
                        Data.AttackSpeed, this.SkillScale / 2);
                    WarningRangeManager.Instance.SpawnWarningRange(warningRange);
                    if (BulletManager.Instance.CreateBullet(bulletInfo.ShotTransform.position, pos, BulletType.BlasterBullet,
                            Data.AttackRange, Data.AttackSpeed, GetAttackEvent().Build()) is OresterBullet bullet)
                    {
                        bullet.AttackRange = this.SkillScale / 2;
                        bullet.Fire(pos);
                        bullet.BulletExplosionEvent = Explosion;
                    }
                }
            }

            // These two points are never skipped. With SkillScale 2, they sit about 1.73 above and
            // below the target.
            for (int k = 0; k < 2; k++)
            {
                var bulletInfo = bulletInfos[k % bulletInfos.Count()];
                var pos = center + new Vector2(0, halfDistance * 2) * (k == 0 ? 1 : -1);
                var warningRange = WarningRangeManager.Instance.GetWarningRange(WarningType.Circle, pos, pos,
                    Data.AttackSpeed, this.SkillScale / 2);
                WarningRangeManager.Instance.SpawnWarningRange(warningRange);
                
                if (BulletManager.Instance.CreateBullet(bulletInfo.ShotTransform.position, pos, BulletType.BlasterBullet,
                        Data.AttackRange, Data.AttackSpeed, GetAttackEvent().Build()) is OresterBullet bullet)
                {
                    bullet.AttackRange = this.SkillScale / 2;
                    bullet.Fire(pos);
                    bullet.BulletExplosionEvent = Explosion;
                }
            }
        }
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        for (int i = 0; i < Data.AttackCount; i++)
        {
            BossAnimator.SetTrigger(CannonExitHash);
            // The wait is tied to SkillCancellationTokenSource, so stopping the skill cancels the
            // remaining triggers.
            await UniTask.WaitForSeconds(1.7f, cancellationToken: SkillCancellationTokenSource.Token);
        }
        
        StopSkill();
    }

    private Vector2 GetPosition(float distance, float angleInDegrees)
    {
        float angleInRadians = angleInDegrees * Mathf.Deg2Rad;

        float x = Mathf.Cos(angleInRadians);
        float y = Mathf.Sin(angleInRadians);

        // Returns an offset, not a world position, with the y component halved to squash the ring
        // vertically.
        return distance * new Vector2(x, y/2);
    }
}
