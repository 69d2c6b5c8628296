/*
 * Plays a melee cannon blast. Skill faces the boss left or right and raises the MeleeCannon
 * trigger. OnAttack hits the target, plays an explosion at the first bullet muzzle, pushes the
 * boss back and shakes. OnAttackEnd then stops the skill.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class BossSkill_MeleeCannon : BossSkillHolder
{
    private static readonly int MeleeCannonHash = Animator.StringToHash("MeleeCannon");

    [SerializeField] private List<BossBulletInfo> bulletInfos;

    public override void StopSkill()
    {
        base.StopSkill();
    }

    public override void OnAttack()
    {
        ShotOreBullet();
    }

    private void ShotOreBullet()
    {
        // Zeroing y keeps the boss facing only left or right.
        BossWatch.SetWatchDir(new Vector2(Direction.x, 0), 0f, Ease.Linear);
        AttackTarget(Target, Vector2.zero);

        // bulletInfos needs at least one entry; only the first ShotTransform is used here.
        RpcCreateExplosionEffect(bulletInfos[0].ShotTransform.position, 3);
        BossWatch.SetWatchDir(new Vector2(Direction.x, 0), 0f, Ease.Linear);
        // Recoil moves the boss by Data.AttackValue times Direction backwards over 0.35 s. At
        // (5,0) with Direction (1,0) and AttackValue 2, it ends at (3,0).
        BossMove.MoveToTarget((Vector2)(CurrentEntity.transform.position - (Vector3)Direction * Data.AttackValue), 0.35f, Ease.Linear);
        RpcShake(3f, 0.3f, 0f);

    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossWatch.SetWatchDir(new Vector2(Direction.x, 0), 0f, Ease.Linear);
        BossAnimator.SetTrigger(MeleeCannonHash);
        return UniTask.CompletedTask;
    }

    [System.Serializable]
    public class BossBulletInfo
    {
        public Sprite Sprite;
        public Transform ShotTransform;
    }
}
