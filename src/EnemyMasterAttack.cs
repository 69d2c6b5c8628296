/*
 * Runs a monster attack made of several animation steps. Execute, on the server, locks movement,
 * faces the attack direction, plays the first step and tells every client (the host too) to start
 * the async AttackTask for step 0. Each animation end calls EndAttackAniAction, which advances
 * CurrentAttackIndex and then either plays and launches the next step or calls OnAttackEnd. Each
 * step's task runs on AttackCancellationTokenSource, which is cancelled by a new step, the end of
 * the attack, death or despawn. While IsAttacking is set, incoming hits have their strength
 * zeroed.
 */
using System.Collections.Generic;
using System.Threading;
using Attacks;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using Mirror;
using Movements;
using UnityEngine;

public class EnemyMasterAttack : Attack, IWithData<MonsterEntity>, IMonsterAttack
{
    /// <summary>
    /// Number of animation steps in one attack; the attack ends once CurrentAttackIndex reaches
    /// this value.
    /// </summary>
    [SerializeField]
    protected int AttackLength = 1;
    protected MonsterStateController MonsterStateController;
    private MonsterEntity _data;
    protected FlipByAgent FlipByAgent;
    protected Movement Movement;
    protected int CurrentAttackIndex = 0;
    protected List<Entity> AttackedTargets = new();
    public MonsterEntity Data
    {
        // Looked up from the database by the entity's id on first read, then cached until the
        // setter replaces it.
        get { return _data ??= Database.Search<MonsterEntity>(CurrentEntity.Data.Id); }
        set { _data = value; }
    }

    protected virtual void Start()
    {
        FlipByAgent = GetComponent<FlipByAgent>();
        Movement = GetComponent<Movement>();
        MonsterStateController = GetComponent<MonsterStateController>();
        // Registers OnTakeDamage with the entity's pre-processing of incoming damage.
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
    }

    public event System.Action OnStopCurrentAttack;

    protected virtual void StopCurrentAttack()
    {
        OnStopCurrentAttack?.Invoke();
    }

    protected override void OnDead(AttackEvent attackEvent)
    {
        base.OnDead(attackEvent);
        // Cancels the running step on every client, not only on the server where the death is
        // handled.
        RpcCancelTask();
    }

    [ClientRpc(includeOwner = true)]
    public void RpcCancelTask()
    {
        CancelTask();
    }

    protected virtual void CancelTask()
    {
        AttackCancellationTokenSource?.Cancel();
    }

    protected CancellationTokenSource AttackCancellationTokenSource = null;

    protected bool IsAttacking;

    private void OnTakeDamage(AttackEvent attackEvent)
    {
        // Hits taken mid-attack keep their damage but lose their strength.
        if (IsAttacking)
            attackEvent.strength = 0;
    }

    public void ExecuteAttackAction()
    {
    }

    public void StartAttackAniAction()
    {
    }

    public override void OnAttackEnd()
    {
        AttackedTargets.Clear();
        AttackCancellationTokenSource?.Cancel();
        Movement.StopMove();
        IsAttacking = false;
        // Lets the monster move again.
        MonsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        base.OnAttackEnd();
    }

    public virtual void EndAttackAniAction()
    {
        // With AttackLength 3, steps 0, 1 and 2 play; the third animation end raises the index to
        // 3 and ends the attack.
        CurrentAttackIndex++;
        if (AttackLength <= CurrentAttackIndex)
        {
            OnAttackEnd();
        }
        else
        {
            GoAttackAnimation();
            RpcAttackTask(CurrentAttackIndex);
        }
    }

    protected override void OnAttack(Vector2 direction)
    {
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        CancelTask();
    }

    [ClientRpc(includeOwner = true)]
    protected void RpcAttackTask(int index)
    {
        // Cancels the previous step's task first, and links the new source to
        // destroyCancellationToken so that destroying the object also stops the task.
        AttackCancellationTokenSource?.Cancel();
        AttackCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        AttackTask(index).Forget();
    }

    protected virtual UniTask AttackTask(int index)
    {
        // Subclasses override this with per-step behaviour; the base does nothing.
        return UniTask.CompletedTask;
    }

    public override void Execute(Vector2 direction)
    {
        IsAttacking = true;
        MonsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        ResetCoolTime();
        Status = AttackStatus.Attacking;
        // A zero direction falls back to facing right, so the synced direction is never zero.
        NetworkDirection = direction == Vector2.zero ? Vector2.right : direction;
        FlipByAgent.WatchAttackDirection(direction);
        OnStartAttack();
        CurrentAttackIndex = 0;
        GoAttackAnimation();
        // Only the server starts the step tasks, and it does so through the RPC.
        if (NetworkServer.active)
        {
            RpcAttackTask(CurrentAttackIndex);
        }
    }

    public void GoAttackAnimation(float speed = 1f)
    {
        if (NetworkServer.active)
        {
            AttackAnimation?.SetAttackSpeed(speed);
            AttackAnimation?.SetAttackValue(CurrentAttackIndex);
            AttackAnimation?.OnAttack();
        }
    }

    public void QuitAttackAnimationState()
    {
        // Frees movement without clearing IsAttacking or ending the attack.
        MonsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
    }
}
