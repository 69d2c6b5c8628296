/*
 * Runs the snake boss's chase skill. While the skill is active, the boss moves toward the current
 * target, and the loop stops once the target is within ChaseRange, is lost, or the token is
 * cancelled. Every hit on a player also tries a chain knockback away from the attack point. The
 * skill is offered only when the base conditions hold, the boss can use a skill, its path chase is
 * in preset movement, and NaedanItem is null.
 */
using Cysharp.Threading.Tasks;
using KBCore.Refs;
using Mirror;
using R3;
using System.Threading;
using UnityEngine;

public class SnakeChaseToTarget : BossSkill_ChaseTarget
{
    [SerializeField] private float _chainKnockBackDistance = 2f;
    [SerializeField] private float _chainKnockBackDuration = 0.2f;
    private SnakeBoss _snakeBoss;

    /// <summary>
    /// The required phase is read from the boss each time, so it matches whatever phase the boss is
    /// in at that moment.
    /// </summary>
    public override int SkillTargetPhase => BossBase.CurrentPhase;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // The `as` cast gives null for a boss that is not a SnakeBoss. Later uses are
        // null-conditional, and IsAttackable returns false in that case.
        _snakeBoss = bossBase as SnakeBoss;
    }

    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
        if (target is Player player)
        {
            // A default pos, which is (0,0), means "use the boss position". An explicit attack
            // point at exactly (0,0) is therefore treated the same way.
            var dir = ((Vector2)target.Center.position -
                       (pos == default ? (Vector2)BossBase.transform.position : pos)).normalized;
            _snakeBoss?.TryChainKnockBack(pos == default ? BossBase.transform.position : (Vector3)pos, player, dir,
                _chainKnockBackDistance, _chainKnockBackDuration);
        }

        // The knockback is attempted before the base attack, and the base result is returned
        // either way.
        return base.AttackTarget(target, pos);
    }

    public override bool IsAttackable
    {
        get
        {
            if (base.IsAttackable)
            {
                if (_snakeBoss != null && _snakeBoss.CanUseSkill())
                {
                    // The `== true` comparison makes a null BossPathChase count as false.
                    if (_snakeBoss.BossPathChase?.IsPresetMove == true)
                    {
                        return _snakeBoss.NaedanItem == null;
                    }
                }
            }

            return false;
        }
    }

    protected async override UniTask Skill(CancellationToken cancellationToken)
    {
        if (BossBase.SearchTarget.TargetEntity == null)
        {
            StopSkill();
            return;
        }

        RpcPlaySound();

        // The chase is fire-and-forget. This loop only decides when to stop and feeds the facing
        // direction to the path chase.
        BossMove.ChaseTarget(BossBase.SearchTarget.TargetEntity.Center, CurrentEntity.Stat.MoveSpeed.Value).Forget();
        while (!cancellationToken.IsCancellationRequested)
        {
            BossAnimator.SetBool(BossMove.IsMove, true);
            if (BossBase.SearchTarget.TargetEntity == null)
            {
                StopSkill();
                return;
            }

            // For example, with a ChaseRange of 3, a distance of 2.5 ends the loop and stops the
            // skill normally.
            if (Vector2.Distance(BossBase.SearchTarget.TargetEntity.Center.position,
                    BossBase.CurrentEntity.Center.position) < ChaseRange)
            {
                break;
            }

            Direction = (BossBase.SearchTarget.TargetEntity.Center.position - BossBase.CurrentEntity.Center.position)
                .normalized;

            _snakeBoss?.BossPathChase?.SetCurrentMoveDirection(Direction);
            // If the token is cancelled, this await throws, so the animator reset and StopSkill
            // below do not run on that path.
            await UniTask.Yield(cancellationToken);
        }

        BossAnimator.SetBool(BossMove.IsMove, false);
        StopSkill();
    }

    [ClientRpc]
    private void RpcPlaySound()
    {
        // The sound plays on each client at the boss position, audible from 3 to 30 units away.
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.SnakeBoss_Slidder,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 3f,
            MaxDistance = 30f
        });
    }
}
