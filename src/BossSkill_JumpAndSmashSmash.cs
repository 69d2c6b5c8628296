/*
 * Adds a second slam after the inherited jump. The base Skill ends by calling OnAttackEnd, which
 * is empty here, so the base does not stop the skill and control returns to this override. The
 * second slam repeats the warning, eating, area attack, effect and sound at TargetPosition using
 * shorter durations. It then re-enables the root collider and stops the skill. The animation
 * trigger is JumpJump instead of Jump.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_JumpAndSmashSmash : BossSkill_JumpAndSmash
{
    [SerializeField] private float _delayDuration = 0.2f;
    [SerializeField] private float _moveDuration = 0.3f;
    [SerializeField] private float _waitDuration = 0.3f;
    
    public override int JumpTrigger => Animator.StringToHash("JumpJump"); 

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        await base.Skill(cancellationToken);

        if (EaterBoss == null)
        {
            StopSkill();
            return;
        }
        
        // Reuses the TargetPosition chosen by the base GetTargetPos, so the second slam's warning
        // sits on the first landing spot.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, TargetPosition, 
            TargetPosition, (_delayDuration + _moveDuration) / AttackSpeed, AttackRange * EaterBoss.BossScale * 1.5f, true, YRatio);
        
        await UniTask.WaitForSeconds(_delayDuration / AttackSpeed, cancellationToken: cancellationToken);
        BossMove.StopMove();
        BossBase.SetSortingOrder(1);
        
        await UniTask.WaitForSeconds(_moveDuration / AttackSpeed, cancellationToken: cancellationToken);

        if (EaterBoss == null)
        {
            StopSkill();
            return;
        }
        if (IsEatable)
        {
            Item[] items = ItemManager.GetItemsInRange(TargetPosition, AttackRange * EaterBoss.BossScale * 1.5f).ToArray();
            foreach (Item item in items)
            {
                if (item.isPlayerItem)
                {
                    continue;
                }
                EaterBoss.EatFood(item);
            }  
        }
        
        EaterBoss.IsGrounded = true;
        float range = AttackRange * EaterBoss.BossScale * 1.5f;
        float yRatio = YRatio;
        // This range includes the 1.5 factor, matching the warning and eating radius.
        RpcAttackInRange(range, default, yRatio, true);
        SpawnSkillEffect1();
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = _soundEnum,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 10f,
        });
        BossBase.SetSortingOrder(0);
        
        await UniTask.WaitForSeconds(_waitDuration / AttackSpeed, cancellationToken: cancellationToken);
        // A cancelled token returns here without calling StopSkill itself.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        
        RpcActiveRootCollider(true);
        StopSkill();
        return;
    }

    /// <summary>
    /// Left empty so the base Skill's final OnAttackEnd does not end the skill before the second
    /// slam.
    /// </summary>
    public override void OnAttackEnd()
    {
        
    }
}
