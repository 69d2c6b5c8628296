/*
 * Drives a monster that keeps its distance through a per-frame state machine of Chase, Idle, Run
 * and ReturnToWorld, chosen from the distance to SearchTarget's target measured against ChaseRange
 * and runSpareRange. Total run time is capped by maxRunTime and only reset through ResetRuntime,
 * so once the cap is hit the monster stops fleeing until that call. Leaving the padded world
 * bounds switches to ReturnToWorld unless the monster can't move. Fleeing near corners or edges is
 * bent to slide along them.
 */
using UnityEngine;

namespace Movements {
public class Kiting : Movement
{
    public enum MoveState
    {
        None,
        Idle,
        Chase,
        Run,
        ReturnToWorld
    }

    [SerializeField] private MoveState _curMoveState = MoveState.Chase;
    [SerializeField] private float runSpareRange;
    [SerializeField] private float maxRunTime = 3f;
    [SerializeField] private float worldBoundPadding = 4f;
    
    public float WorldBoundPadding => worldBoundPadding;
    protected MonsterStateController MonsterStateController;

    private float _curRunTime;
    private FlipByAgent _flipByAgent;
    private Transform _target;
    private Vector2 _direction;
    
    private const float CornerBreakThrowTime = 5f;
    private float _curCornerBreakThrowTime;

    /// <summary>
    /// Requires a MonsterStateController on the same object; CanMove reads it directly.
    /// </summary>
    public override bool CanMove => MonsterStateController.CanMove;

    protected override void Awake() {
        MonsterStateController = GetComponent<MonsterStateController>();
        base.Awake();
        _flipByAgent = GetComponent<FlipByAgent>();
    }

    protected override void OnUpdate() {
        base.OnUpdate();

        if (!WorldBound.IsIn(CurrentEntity.transform.position, worldBoundPadding)) {
            SetState(MoveState.ReturnToWorld);
        }
        // Runs after the bounds check, so a monster that can't move ends in Idle even outside the
        // bounds; the state is set directly, leaving the corner timer running.
        if (!CanMove) {
            RigidBodyMove.SetDestination(transform.position);
            _curMoveState = MoveState.Idle;
        }

        if (_curCornerBreakThrowTime > 0) {
            _curCornerBreakThrowTime -= Time.deltaTime;
        }
        
        switch (_curMoveState) {
            case MoveState.None :
                NoneUpdate();
                break;
            case MoveState.Idle:
                IdleUpdate();
                break;
            case MoveState.Chase:
                ChaseUpdate();
                break;
            case MoveState.Run:
                RunUpdate();
                break;
            case MoveState.ReturnToWorld:
                ReturnToWorldUpdate();
                break;
        }
    }

    private void SetState(MoveState moveState) {
        // Clearing the corner timer makes the next Run frame recompute its flee direction at once.
        _curCornerBreakThrowTime = 0;
        _curMoveState = moveState;
    }

    public void ResetRuntime()
    {
        _curRunTime = 0;
    }

    private void NoneUpdate() {
        MovementAnimation?.OnMoveStateChanged(false);
    }

    private void ReturnToWorldUpdate() {
        // Steps one unit toward the world origin per frame; once back inside the padded bounds it
        // resumes chasing.
        var returnDirection = (Vector2.zero - (Vector2)transform.position).normalized;
        var destination = (Vector2)transform.position + returnDirection;
        RigidBodyMove.SetDestination(destination);

        if(WorldBound.IsIn(CurrentEntity.transform.position, worldBoundPadding))
            SetState(MoveState.Chase);
        
        MovementAnimation?.OnMoveStateChanged(true);
    }

    private void ChaseUpdate()
    {
        var attackTarget = SearchTarget.TargetEntity;
        if (attackTarget == null)
        {
            SetState(MoveState.Idle);
            return;
        }

        var distanceToTarget = Vector2.Distance(transform.position, attackTarget.transform.position);
        // Thresholds form bands. E.g. ChaseRange 8, runSpareRange 2: at 6 or closer it runs while
        // run time remains, up to 7 it idles, beyond that it approaches. Idle holds between 6 and
        // 8 and Run flees until past 7, so states don't flicker at one boundary.
        if (distanceToTarget <= SearchTarget.ChaseRange - runSpareRange && _curRunTime < maxRunTime)
        {
            SetState(MoveState.Run);
            return;
        }

        if (distanceToTarget <= SearchTarget.ChaseRange - (runSpareRange / 2))
        {
            SetState(MoveState.Idle);
            return;
        }

        _target = attackTarget.transform;
        if (!WorldBound.IsIn(CurrentEntity.transform.position, worldBoundPadding))
            SetState(MoveState.ReturnToWorld);
        else
            RigidBodyMove.SetDestination(new Vector3(_target.position.x, _target.position.y, transform.position.z));
        
        MovementAnimation?.OnMoveStateChanged(true);
    }

    private void RunUpdate()
    {
        var attackTarget = SearchTarget.TargetEntity;
        if (attackTarget == null)
        {
            return;
        }

        // 빙결시 카이팅 시간 중지
        if (!CurrentEntity.IsFreeze)
        {
            _curRunTime += Time.deltaTime;
        }

        if (_curRunTime >= maxRunTime)
        {
            SetState(MoveState.Idle);
            return;
        }

        var distanceToTarget = Vector2.Distance(transform.position, attackTarget.transform.position);
        
        if (!WorldBound.IsIn(CurrentEntity.transform.position, worldBoundPadding)) {
            SetState(MoveState.ReturnToWorld);
            return;
        }

        if (distanceToTarget > SearchTarget.ChaseRange)
        {
            SetState(MoveState.Chase);
            return;
        }
        
        if (distanceToTarget > SearchTarget.ChaseRange - (runSpareRange / 2))
        {
            SetState(MoveState.Idle);
            return;
        }

        
        // The flee direction is recomputed only when the corner timer has run out; after a corner
        // escape it is held for CornerBreakThrowTime seconds.
        if (_curCornerBreakThrowTime <= 0) {
            var atkPos = attackTarget.transform.position;
            var nearCorner = WorldBound.FindClosestVertexPoint(transform.position);
            _direction = (Vector2)(transform.position - atkPos).normalized;
            var border = WorldBound.FindClosestEdgePoint(transform.position);
                
            // Within 2.5 of a corner it heads away along one axis: the larger component of the
            // escape vector is zeroed, so (0.8, 0.6) becomes (0, 1).
            if (Vector2.Distance(nearCorner, transform.position) < 2.5f) {

                var escapeCorner = ((Vector2)transform.position - nearCorner).normalized;
                    
                _direction = escapeCorner;

                if (Mathf.Abs(escapeCorner.x) > Mathf.Abs(escapeCorner.y)) {
                    _direction.x = 0;
                }
                else {
                    _direction.y = 0;
                }

                _direction = _direction.normalized;
                    
                _curCornerBreakThrowTime = CornerBreakThrowTime;
            }
            else if (Vector2.Distance(border, transform.position) < 2f) {
                // This vector points from the monster to the nearest edge point; a positive dot
                // means fleeing into the edge, so the axis toward the edge is zeroed and the
                // monster slides along it.
                var inner = (border - (Vector2)transform.position).normalized;
                if (Vector3.Dot(_direction, inner) > 0) {
                    if (Mathf.Abs(inner.x) > Mathf.Abs(inner.y)) {
                        _direction.x = 0;
                    }
                    else {
                        _direction.y = 0;
                    }
                    
                    _direction = _direction.normalized;
                }
            }
        }
        
        
        // The goal is one ChaseRange ahead along the flee direction, re-issued from the current
        // position every frame.
        var destination = transform.position + (Vector3)_direction * SearchTarget.ChaseRange;
        RigidBodyMove.SetDestination(destination);
        _target = attackTarget.transform;
        MovementAnimation?.OnMoveStateChanged(true);
    }

    private void IdleUpdate()
    {
        RigidBodyMove.SetDestination(transform.position);
        var attackTarget = SearchTarget.TargetEntity;
        if (attackTarget == null)
        {
            return;
        }

        var distanceToTarget = Vector2.Distance(transform.position, attackTarget.transform.position);

        if (!WorldBound.IsIn(CurrentEntity.transform.position, worldBoundPadding))
        {
            SetState(MoveState.ReturnToWorld);
            return;
        }
        
        if (distanceToTarget > SearchTarget.ChaseRange)
        {
            SetState(MoveState.Chase);
            return;
        }

        if (distanceToTarget <= SearchTarget.ChaseRange - runSpareRange && _curRunTime < maxRunTime)
        {
            SetState(MoveState.Run);
        }
        
        MovementAnimation?.OnMoveStateChanged(false);
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        // Respawned monsters start chasing; run time is not reset here.
        _curMoveState = MoveState.Chase;
    }
}
}
