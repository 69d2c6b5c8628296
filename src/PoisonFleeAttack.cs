/*
 * Poisons everything around the monster and then removes the monster. OnAttack gives each living
 * target within the data's attack scale a poison stack whose amount is the data's attack value,
 * then kills the monster over the network. The monster data is looked up by entity id on first use
 * and cached.
 */
using System.Threading;
using Attacks;
using BuildOnClient.Utils;
using Data;
using KBCore.Refs;
using CyvaVan.Data;
using Mirror;
using Movements;
using UnityEngine;
using Utils;
using ZLinq;

public class PoisonFleeAttack : Attack, IMonsterAttack, IWithData<MonsterEntity>
{
    private CancellationTokenSource _cancellationTokenSource = null;
    private MonsterEntity _data;

    public MonsterEntity Data
    {
        get { return _data ??= Database.Search<MonsterEntity>(CurrentEntity.Data.Id); }
        set { _data = value; }
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        // Created fresh on each spawn, linked to destroyCancellationToken, and cancelled on
        // despawn.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        _cancellationTokenSource.Cancel();
    }

    protected override void OnAttack(UnityEngine.Vector2 direction)
    {
        using var scope = CurrentEntity.GetAttackTargetsInRange(CurrentEntity.AttackTargets, Data.AttackScale, out var targets);
        foreach (var entity in targets)
        {
            if (entity is LivingEntity castEntity)
                castEntity.LastingEffectHolder.Add(new LastingEffects.PoisonStackEffect(CurrentEntity, Data.AttackValue));
        }
        CurrentEntity.RpcOnDead();
    }

    public void ExecuteAttackAction()
    {
    }

    public void StartAttackAniAction()
    {
    }

    public void EndAttackAniAction()
    {
    }

    public void QuitAttackAnimationState()
    {
    }
}
