using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

/// <summary>
/// How a monster or NPC moves. The server runs OnUpdate every frame while the entity lives: the
/// base keeps the mover's speed at the entity's MoveSpeed stat, and subclasses pick where to go
/// (SetDestination on the RigidBodyMove). Hits push the entity back by their force, less its
/// knockback resistance; MoveToTarget glides it to a point over a set time.
/// </summary>
[RequireComponent(typeof(RigidBodyMove))]
public class Movement : LivingEntityComponent, IPoolSpawn, IPoolDespawn
{
    private const float KnockBackDuration = 0.2f;

    protected RigidBodyMove RigidBodyMove;
    protected SearchTarget SearchTarget;
    protected IMovementAnimation MovementAnimation;

    private CancellationTokenSource _moveCts;
    private float _lastMoveSpeed = -1f;

    public virtual bool CanMove => !CurrentEntity.IsDead && !CurrentEntity.IsFreeze && !IsStopped;

    /// <summary>Stopping halts the mover where it is; OnStopMoving and OnStartMoving follow the change.</summary>
    public virtual bool IsStopped
    {
        get => RigidBodyMove.IsStopped;
        set
        {
            RigidBodyMove.IsStopped = value;
            if (value) OnStopMoving();
            else OnStartMoving();
        }
    }

    protected virtual void OnStopMoving() => MovementAnimation?.OnMoveStateChanged(false);

    /// <summary>Moving again: the next update hands the current speed to the animation anew.</summary>
    protected virtual void OnStartMoving() => _lastMoveSpeed = -1f;

    protected override void Awake()
    {
        base.Awake();
        RigidBodyMove = GetComponent<RigidBodyMove>();
        SearchTarget = GetComponent<SearchTarget>();
        MovementAnimation = GetComponent<IMovementAnimation>();
        CurrentEntity.OnServerDamageTaken += KnockBack;
    }

    protected virtual void Start()
    {
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _moveCts?.Cancel();
        if (CurrentEntity) CurrentEntity.OnServerDamageTaken -= KnockBack;
    }

    public virtual void OnSpawned()
    {
        _lastMoveSpeed = -1f;
        RigidBodyMove.enabled = true;
        RigidBodyMove.SetDestination(transform.position);
    }

    public virtual void OnDespawned()
    {
        _moveCts?.Cancel();
        RigidBodyMove.SetDestination(transform.position);
    }

    protected virtual void Update()
    {
        if (!NetworkServer.active || CurrentEntity.IsDead) return;
        OnUpdate();
    }

    protected virtual void OnUpdate()
    {
        var moveSpeed = CurrentEntity.Stat.MoveSpeed.Value;
        RigidBodyMove.speed = moveSpeed;
        if (Mathf.Approximately(moveSpeed, _lastMoveSpeed)) return;
        _lastMoveSpeed = moveSpeed;
        MovementAnimation?.SetMoveSpeed(moveSpeed);
    }

    public void SetDestination(Vector3 destination) => RigidBodyMove.SetDestination(destination);

    public virtual void StopMove()
    {
        _moveCts?.Cancel();
        RigidBodyMove.enabled = true;
        RigidBodyMove.SetDestination(transform.position);
        MovementAnimation?.OnMoveStateChanged(false);
    }

    /// <summary>Glides to pos over time seconds with the mover off, then stops there.</summary>
    public virtual void MoveToTarget(Vector2 pos, float time, Ease ease = Ease.Linear)
    {
        var target = new Vector3(pos.x, pos.y, transform.position.z);
        if (time <= 0)
        {
            transform.position = target;
            StopMove();
            return;
        }

        TweenTo(target, time, ease).Forget();
    }

    private async UniTaskVoid TweenTo(Vector3 target, float time, Ease ease)
    {
        _moveCts?.Cancel();
        _moveCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        var token = _moveCts.Token;
        RigidBodyMove.enabled = false;
        if (await transform.DOMove(target, time).SetEase(ease).WithCancellation(token).SuppressCancellationThrow())
            return;
        RigidBodyMove.enabled = true;
        RigidBodyMove.SetDestination(transform.position);
    }

    /// <summary>A hit with strength pushes the entity along its force.</summary>
    protected virtual void KnockBack(AttackEvent attackEvent)
    {
        if (attackEvent.strength <= 0 || attackEvent.direction == Vector2.zero) return;
        KnockBack(attackEvent.Force);
    }

    /// <summary>
    /// Pushes the entity by force (less its knockback resistance: resistance 1 stands firm), over
    /// a short slide that ends any glide in progress.
    /// </summary>
    public void KnockBack(Vector3 force)
    {
        var push = (Vector2)force * (1f - Mathf.Clamp01(CurrentEntity.Stat.KnockBackResistance.Value));
        if (push == Vector2.zero || CurrentEntity.IsDead) return;
        TweenTo(transform.position + (Vector3)push, KnockBackDuration, Ease.OutQuad).Forget();
    }
}
