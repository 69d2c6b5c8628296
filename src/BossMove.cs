/*
 * Moves a boss in one of two modes: normal pathing through the rigidbody mover, or direct
 * transform moves (DOTween moves and per-frame chase or straight-line loops) that disable that
 * mover and set IsTweening. StopMove ends a direct move and hands control back to the mover at the
 * current position. MoveToTarget, ChaseTarget and MoveToDir share MoveCancellationTokenSource, so
 * starting one cancels the one before. The animator's move flag and speed ratio are also set from
 * here.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(MonsterStateController))]
public class BossMove : Movement, IMovementAnimation
{
    public Vector2 MoveDirection { get; set; }
    
    private CustomNetworkAnimator _bossAnimator;
    
    protected BossBase BossBase;
    
    protected MonsterStateController MonsterStateController;

    [FormerlySerializedAs("_moveAnimationSpeedMultiplier")] 
    [SerializeField]
    float moveAnimationSpeedMultiplier = 1f;

    private float _baseMoveSpeed;
    
    public static readonly int IsMove = Animator.StringToHash("isMove");
    
    private static readonly int MoveSpeed = Animator.StringToHash("MoveSpeed");

    protected CancellationTokenSource MoveCancellationTokenSource;

    protected bool IsTweening;

    protected virtual float ChaseRange => SearchTarget.ChaseRange;
    public override bool CanMove => MonsterStateController.CanMove;

    private NetworkTransformBase _networkTransformBase;
    /// <summary>
    /// Fetched on first use and cached; Unity's object truth test makes it fetch again if the
    /// cached component was destroyed.
    /// </summary>
    public NetworkTransformBase NetworkTransformBase => _networkTransformBase ? _networkTransformBase : _networkTransformBase = GetComponent<NetworkTransformBase>();

    /// <summary>
    /// Called when the boss's state may have barred movement (it stops to attack): a move in progress
    /// is stopped.
    /// </summary>
    public void UpdateMove()
    {
        if (!CanMove) StopMove();
    }

    protected override void Awake()
    {
        BossBase = GetComponent<BossBase>();
        
        _bossAnimator = GetComponentInChildren<CustomNetworkAnimator>();
        
        MonsterStateController = GetComponent<MonsterStateController>();
        
        // Subscribes to stat initialisation, so the animator speed baseline follows the entity's
        // move speed stat.
        CurrentEntity.OnInitStatEvent += OnInitStat;
        
        base.Awake();
    }

    public void OnIsAttackingChanged(bool isAttacking)
    {
        
    }

    public void OnMoveStateChanged(bool isMoving)
    {
        if (!isServer)
            return;
        
        _bossAnimator.SetBool(IsMove, isMoving);
    }

    /// <summary>
    /// While no baseline is set, the first speed passed becomes it (ratio 1). After that the
    /// animator gets speed divided by baseline times the multiplier; for example, baseline 4, speed
    /// 6 and multiplier 1.5 give 1.5 × 1.5 = 2.25.
    /// </summary>
    public void SetMoveSpeed(float moveSpeed)
    {
        if (_baseMoveSpeed == 0f)
        {
            _baseMoveSpeed = moveSpeed;
        }
        
        var ratio = moveSpeed / _baseMoveSpeed;

        _bossAnimator.SetFloat( MoveSpeed , ratio * moveAnimationSpeedMultiplier);
    }

    /// <summary>
    /// Resets the baseline to the current stat, so the animator's speed becomes exactly the
    /// multiplier.
    /// </summary>
    private void OnInitStat()
    {
        _baseMoveSpeed = CurrentEntity.Stat.MoveSpeed.Value;
        SetMoveSpeed(CurrentEntity.Stat.MoveSpeed.Value);
    }

    /// <summary>
    /// Re-enabling the mover and aiming it at the current position leaves the boss standing where
    /// the direct move put it.
    /// </summary>
    public override void StopMove()
    {
        MoveCancellationTokenSource?.Cancel();
        IsTweening = false;
        RigidBodyMove.enabled = true;
        RigidBodyMove.SetDestination(transform.position);
    }

    public virtual void OnPauseValueChanged(bool isPause)
    {
        if (isPause)
        {
            StopMove();
        }
    }

    /// <summary>
    /// Knockback is ignored during a direct move, which owns the transform until StopMove.
    /// </summary>
    protected override void KnockBack(AttackEvent attackEvent)
    {
        if(IsTweening)
            return;
        
        base.KnockBack(attackEvent);
    }

    /// <summary>
    /// The new source is linked to the destroy token, so destroying the object also ends the tween;
    /// a time of 0 teleports and stops at once.
    /// </summary>
    public override void MoveToTarget(Vector2 pos, float time = 0f, Ease ease = Ease.Linear)
    {
        MoveCancellationTokenSource?.Cancel();
        MoveCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        SetDestination(pos);
        IsTweening = true;
        RigidBodyMove.enabled = false;
        var destination = new Vector3(pos.x, pos.y, transform.position.z);
        MoveDirection = ( destination - transform.position).normalized;

        if (time == 0)
        {
            transform.position = destination;
            StopMove();

            return;
        }
        
        // Completing the tween calls StopMove to hand control back to the mover.
        transform.DOMove(destination, time)
            .SetEase(ease)
            .OnComplete(() =>
            {
                StopMove();
            })
            .WithCancellation(MoveCancellationTokenSource.Token);
    }

    /// <summary>
    /// Unlike MoveToTarget, this uses only the caller's token and leaves
    /// MoveCancellationTokenSource untouched.
    /// </summary>
    public virtual async UniTask MoveToTargetTimeAsync(Vector2 pos, float time, CancellationToken cancellationToken, Ease ease = Ease.Linear)
    {
        SetDestination(pos);
        IsTweening = true;
        RigidBodyMove.enabled = false;
        var destination = new Vector3(pos.x, pos.y, transform.position.z);
        MoveDirection = ( destination - transform.position).normalized;

        if (time == 0)
        {
            transform.position = destination;
            StopMove();

            return;
        }

        await transform.DOMove(destination, time)
            .SetEase(ease)
            .OnComplete(() =>
            {
                StopMove();
            })
            .OnKill(() =>
            {
                if(IsTweening)
                    StopMove();
            })
            .WithCancellation(cancellationToken);
    }

    /// <summary>
    /// A default token falls back to the destroy token; the loop ends when it or a later move
    /// cancels the linked source, or when the target is gone.
    /// </summary>
    public virtual async UniTask ChaseTarget(Transform target, float moveSpeed, CancellationToken cancellationToken = default)
    {
        if(cancellationToken == CancellationToken.None)
            cancellationToken = destroyCancellationToken;
        
        MoveCancellationTokenSource?.Cancel();
        MoveCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        
        IsTweening = true;
        RigidBodyMove.enabled = false;
        
        
        while (!MoveCancellationTokenSource.IsCancellationRequested)
        {
            if(target == null)
            {
                StopMove();
                return;
            }
            
            // Direction is taken from the boss's centre point, but the step moves the transform:
            // at speed 5 and 0.02 s per frame it moves 0.1 units.
            var direction = (target.position - BossBase.CalculateCenter.position).normalized;
            MoveDirection = direction;
            BossBase.BossWatch.SetWatchDir(MoveDirection);
            
            transform.position += direction.normalized * (moveSpeed * Time.deltaTime);
            
            // Yields one frame; cancellation ends the task here with a cancellation exception.
            await UniTask.Yield(MoveCancellationTokenSource.Token);
        }
    }
    
    public virtual async UniTask ChaseTarget(Transform target, float moveSpeed, float chaseRange, CancellationToken cancellationToken = default)
    {
        if(cancellationToken == CancellationToken.None)
            cancellationToken = destroyCancellationToken;
        
        MoveCancellationTokenSource?.Cancel();
        MoveCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        
        IsTweening = true;
        RigidBodyMove.enabled = false;
        
        
        while (!MoveCancellationTokenSource.IsCancellationRequested)
        {
            if(target == null)
            {
                StopMove();
                return;
            }
            
            var direction = (target.position - BossBase.CalculateCenter.position).normalized;
            MoveDirection = direction;
            // Stops and returns once the centre is within chaseRange; MoveDirection is still
            // updated on that final frame.
            var distance = Vector2.Distance(target.position,BossBase.CalculateCenter.position);
            if (distance < chaseRange)
            {
                StopMove();
                return;
            }
            BossBase.BossWatch.SetWatchDir(MoveDirection);
            
            transform.position += direction.normalized * (moveSpeed * Time.deltaTime);
            
            await UniTask.Yield(MoveCancellationTokenSource.Token);
        }
    }
    
    /// <summary>
    /// Moves along dir every frame with no end condition other than cancellation; dir is normalized
    /// each step, so a zero dir keeps the boss still.
    /// </summary>
    public virtual async UniTask MoveToDir(Vector2 dir ,float moveSpeed, CancellationToken cancellationToken = default)
    {
        if(cancellationToken == CancellationToken.None)
            cancellationToken = destroyCancellationToken;
        MoveCancellationTokenSource?.Cancel();
        MoveCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        
        IsTweening = true;
        RigidBodyMove.enabled = false;
        
        
        while (!MoveCancellationTokenSource.IsCancellationRequested)
        {
                BossBase.BossWatch.SetWatchDir(dir);

                MoveDirection = dir;
                transform.position += (Vector3)dir.normalized * (moveSpeed * Time.deltaTime);
                
                await UniTask.Yield(MoveCancellationTokenSource.Token);
        }
    }
}
