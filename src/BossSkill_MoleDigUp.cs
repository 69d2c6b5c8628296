using System.Linq;

using UnityEngine;
using Cysharp.Threading.Tasks;
/// <summary>
/// Digs the mole up from a randomly chosen hole with a slash aimed at its target, pushing grounded
/// items away from the hole and hitting the entities among them. Before the slash, CheckRock marks
/// the hole as in use and reacts differently in phase 1 and phase 2 if the hole is blocked.
/// Subclasses can add behaviour through OnMoveToHole. OnAttackEnd releases the hole and sends the
/// mole underground, so it must run after Skill has set Hole.
/// </summary>
public class BossSkill_MoleDigUp : BossSkillHolder
{
    protected Mole Mole;
    protected static readonly int SlashUpHash = Animator.StringToHash("SlashUp");
    protected static readonly int AttackHash = Animator.StringToHash("Attack");
    protected static readonly int AttackAngleHash = Animator.StringToHash("AttackAngle");
    protected static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
    protected static readonly int BreakHash = Animator.StringToHash("Break");
    protected static readonly int BreakEndHash = Animator.StringToHash("BreakEnd");
    [SerializeField] private float _floorAngle = 45f;
    protected Vector2 HolePosition;
    protected Hole Hole;
    protected float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    protected virtual void OnMoveToHole()
    {
    }

    protected async UniTask CheckRock()
    {
        Hole = Mole.GetRandomHole();
        Mole.CurrentHole = Hole;
        // Stays marked as in use until OnAttackEnd clears it.
        Hole.IsUsing = true;

        HolePosition = Hole.transform.position;
        Mole.SetState(global::Mole.MoleState.Ground);
        BossMove.MoveToTarget(HolePosition, 0f);
        if (Hole.IsThereSomethingInTheHole)
        {
            // Only phases 1 and 2 react to a blocked hole; any other phase carries on straight to
            // the slash.
            switch (PhaseCondition)
            {
                case 1:
                    Hole.ClearRock();
                    // Phase 1 passes the chosen hole to CleanUpHoles, while phase 2 passes null.
                    Mole.CleanUpHoles(Hole);
                    Mole.GoGroggy().Forget();
                    await UniTask.WaitForSeconds(1f, cancellationToken: SkillCancellationTokenSource.Token);
                    break;
                case 2:
                    // BreakEnd is cleared before the trigger and set again after two seconds, so
                    // the break animation holds until then.
                    BossAnimator.SetBool(BreakEndHash, false);
                    BossAnimator.SetTrigger(BreakHash);
                    Mole.CleanUpHoles(null);
                    await UniTask.WaitForSeconds(2f, cancellationToken: SkillCancellationTokenSource.Token);
                    BossAnimator.SetBool(BreakEndHash, true);
                    await UniTask.WaitForSeconds(0.5f, cancellationToken: SkillCancellationTokenSource.Token);
                    break;
            }
        }
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        await CheckRock();
        Direction =
            (Vector2)(BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position)
            .normalized;

        // Angle from straight down, from 0 to 180 degrees, regardless of left or right; a target
        // directly above gives 180.
        var angle = Vector2.Angle(Vector2.down, new Vector2(Direction.x, Direction.y));
        BossAnimator.SetFloat(AttackAngleHash, angle);
        BossAnimator.SetTrigger(SlashUpHash);
        
        OnMoveToHole();
        // Radius is half of SkillScale, measured from the hole and not from the boss.
        var itemsInRange = ItemManager.GetItemsInRange(HolePosition, SkillScale / 2);

        foreach (var item in itemsInRange)
        {
            if (item.IgnorePush || !item.IsGrounded)
                continue;
            
            var entity = item.GetComponent<Entity>();
            if (entity != null)
            {
                // Entities already hit, and player items, are skipped entirely, including the
                // throw below.
                if (AttackedEntity.Contains(entity) || item.isPlayerItem)
                    continue;
                
                if(AttackTarget(entity))
                    AttackedEntity.Add(entity);
            }

            // An item sitting exactly on the hole gets a zero direction and is not pushed away.
            var direction = ((Vector2)item.transform.position - HolePosition).normalized;
            item.ThrowToPoint((Vector2)item.transform.position + direction * 2f, 0.5f, 8f, true);
        }
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        Mole = bossBase as Mole;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        Mole.SetState(global::Mole.MoleState.Underground);
        Hole.IsUsing = false;
        StopSkill();
    }
}
