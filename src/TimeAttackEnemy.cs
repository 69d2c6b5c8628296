/*
 * Drives an enemy that attacks its current target whenever it is idle and able. No range check is
 * made: it aims straight at the target, executes the attack and waits for it to finish before
 * checking again.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class TimeAttackEnemy : Enemy
{
    
    protected override async UniTask AttackLoop(CancellationToken cancellationToken)
    {
        await UniTask.WaitUntil(() => !LivingEntity.IsDead,
            PlayerLoopTiming.Update, cancellationToken);
        while (!cancellationToken.IsCancellationRequested && !LivingEntity.IsDead)
        {
            await UniTask.Yield();
            // Yielding first means each check runs at most once per frame, even while the attack
            // is busy.
            if (Attack.Status != AttackStatus.Idle) continue;
            if (SearchTarget.TargetEntity == null) continue;
            var direction = (SearchTarget.TargetEntity.transform.position - transform.position).normalized;
            if (Attack.CanAttack())
            {
                Attack.Execute(direction);
                await UniTask.WaitUntil(() => Attack.Status == AttackStatus.Idle,
                    PlayerLoopTiming.Update, cancellationToken);
            }
        }
    }
}
