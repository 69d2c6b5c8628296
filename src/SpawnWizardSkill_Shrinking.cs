/*
 * Marks the target's current position, waits, damages that area, and applies a shrink effect to
 * each grounded player the attack hits. Dead or airborne living entities are skipped, and other
 * entities that pass the checks receive nothing.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DataCenter;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class SpawnWizardSkill_Shrinking : SpawnWizardSkill_MagicJean
{
    [SerializeField]
    private float _waitTime = 0.3f;
    private List<Player> _players = new List<Player>();

    StatusHandle _statusHandle;
    protected override void Awake()
    {
        base.Awake();
        _statusHandle = GetComponent<StatusHandle>();
    }

    protected override async UniTask AttackAsync(CancellationToken cancellationToken)
    {
        // Captured once, so a target that moves during the wait can leave the damaged area.
        Vector3 pos = Target.transform.position;
        SpawnMagicJean(pos, SkillRange*2, _waitTime);

        await UniTask.WaitForSeconds(_waitTime + 0.07f, cancellationToken: cancellationToken);
        RpcAttackInRangePosition(SkillRange, pos, 0.766f, false, DamageType.Melee);
        StopSkill();
    }

    protected override void OnEntityCollision(Entity target)
    {
        if (target == null) return;
        if (target is LivingEntity livingEntity)
        {
            if (livingEntity.IsDead || !livingEntity.IsGroundedEntity)
                return;
        }
        // A player needs both the entity ground flag checked above and its item's ground flag.
        if(target is Player player && player.Item.IsGrounded)
        {
            player.LastingEffectHolder.Add(new LastingEffects.ShrinkedEffect(CurrentEntity, 10, 2));
        }
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
    }
}
