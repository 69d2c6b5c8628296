/*
 * A friend that latches onto an enemy and poisons it. When an attack starts, it picks the first
 * non-null target in range and moves onto that target's center every frame. OnAttack, on the
 * server, then adds a poison stack and a 1-damage hit credited to the owner, clears the target and
 * kills itself.
 */
using Cysharp.Threading.Tasks;
using Friends;
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using ZLinq;


public class FriendPoisonAttack : BangSnapAttack
{
    private AttackFriend _attackFriend;
    private Entity _target;

    protected override void Awake()
    {
        base.Awake();
        _attackFriend = GetComponent<AttackFriend>();
        OnStartAttackEvent += OnAttackStarted;
    }

    private void OnAttackStarted(Vector2 direction)
    {
        FindTargetTask().Forget();
    }

    private async UniTaskVoid FindTargetTask()
    {
        // The using keeps the pooled target list for the whole follow loop and disposes it when
        // the task ends.
        using var _ = CurrentEntity.GetAttackTargetsInRange(CurrentEntity.AttackTargets,
            Data.AttackScale, out List<LivingEntity> targets);
        _target = targets.AsValueEnumerable().FirstOrDefault(x => x != null);
        // Stops once this component is disabled or OnAttack clears the target.
        while (this.isActiveAndEnabled && _target != null)
        {
            transform.position = _target.CenterPos;
            await UniTask.Yield();
        }
    }
    
    protected override bool AttackTarget(Entity target)
    {
        
        var damageTaker = target.GetComponentInParent<IDamageTaker>();
        // A target that can't take damage, or that the entity may not damage, is skipped and
        // reported as not hit.
        if (damageTaker == null || !CurrentEntity.CanDamage(target))
            return false;

        Vector2 dir = (target.CenterPos - CurrentEntity.CenterPos).normalized;

        // Damage is credited to the friend's owner; knock-back pushes along the line from attacker
        // to target, scaled by knock-back power.
        AttackEvent attackEvent = new AttackEventBuilder(_attackFriend.Owner,
                CurrentEntity.Stat.AttackDamage.Value)
            .SetDamageType(DamageType.Trait | DamageType.FriendAttack)
            .SetTarget(target)
            .SetStrength(CurrentEntity.Stat.KnockBackPower.Value)
            .SetDirection(dir.normalized * CurrentEntity.Stat.KnockBackPower.Value)
            .SetKnockBackTime(CurrentEntity.Stat.KnockBackTime.Value)
            .CalculateCritical(CurrentEntity)
            .Build();

        CreateEffectByLayer(target);

        damageTaker.TakeDamage(attackEvent);
        
        return true;
    }

    protected override void OnAttack(Vector2 direction)
    {
        if(!NetworkServer.active)
            return;

        if(_target != null)
        {
            LivingEntity castEntity = (LivingEntity)_target;
            castEntity.LastingEffectHolder.Add(
                new LastingEffects.PoisonStackEffect(_attackFriend.Owner, 
                    5f));
            castEntity.TakeDamage(new AttackEventBuilder(_attackFriend.Owner, 
                    1f)
                .Build());
        }
        // Clearing the target also ends the follow loop.
        _target = null;
        CurrentEntity.Kill();
    }
}
