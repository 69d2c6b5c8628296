/*
 * Base for the wizard boss's marker skills. Skill fires the animator trigger named by _skillHash
 * and turns the boss's watch toward Direction, while OnAttack launches AttackAsync with the
 * skill's cancellation token without awaiting it. Subclasses override AttackAsync and place
 * markers through SpawnMagicJean, which hands them to the boss.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DataCenter;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;

public class SpawnWizardSkill_MagicJean : BossSkillHolder
{
    [SerializeField] private string _skillHash = "Attack";
    protected SpawnWizard SpawnWizard;
    protected int AttackHash;

    [SerializeField] private uint _magicJeanID = 0;

    protected virtual void Awake()
    {
        AttackHash = Animator.StringToHash(_skillHash);
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // The cast yields null for any other boss type, and SpawnMagicJean relies on this field
        // being set.
        SpawnWizard = bossBase as SpawnWizard;
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }

    public override void OnAttack()
    {
        // Not awaited, so cancelling the skill's token is what ends a pending wait inside
        // AttackAsync.
        AttackAsync(SkillCancellationTokenSource.Token).Forget();
    }

    protected virtual UniTask AttackAsync(CancellationToken cancellationToken)
    {
        return UniTask.CompletedTask;
    }

    protected virtual void SpawnMagicJean(Vector2 pos,float size, float time)
    {
        
        // Every marker spawned by this skill carries the serialized _magicJeanID.
        SpawnWizard.SpawnMagicJean(pos, size, time, _magicJeanID);
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(AttackHash);
        BossWatch.SetWatchDir(Direction, 0, Ease.Linear);
        return UniTask.CompletedTask;
    }

    protected Vector2 GetPosition(float distance, float angleInDegrees)
    {
        float angleInRadians = angleInDegrees * Mathf.PI / 180;

        Vector2 direction = new Vector2(Mathf.Cos(angleInRadians), Mathf.Sin(angleInRadians) / 2);

        // Unlike the teleport skill's GetPositionByAngle, this offset is measured from the boss's
        // current position.
        return distance * direction + (Vector2)BossBase.transform.position;
    }
}
