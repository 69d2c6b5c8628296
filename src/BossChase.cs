/*
 * Drives a boss toward its current target on the server each update through the path mover,
 * turning it to face the target while chasing. It chases only while the target is beyond
 * ChaseRange, movement is allowed and the boss is neither paused nor move-locked. Otherwise it
 * stops after a 0.3 s grace period, or at once when paused, locked or without a target.
 * _prevIsMove makes each stop apply once per chase rather than on every update.
 */
using UnityEngine;

public class BossChase : BossMove
{
    private const float ChaseSpareTime = 0.3f;
    
    private float _lastChaseTime;
    
    private bool _mustStopMove;

    private bool _prevIsMove;
    
    protected override float ChaseRange => BossBase.ChaseRange;

    protected override void OnUpdate()
    {
        ChaseUpdate();
    }

    public override void StopMove()
    {
        base.StopMove();
        
        _prevIsMove = false;
        
        RigidBodyMove.SetDestination(transform.position);
        MovementAnimation?.OnMoveStateChanged(false);
    }

    protected virtual void ChaseUpdate()
    {
        if (!isServer)
            return;
        
        var target = SearchTarget.TargetEntity;

        if (target != null)
        {
            var shouldChase = Vector2.Distance(BossBase.CalculateCenter.position, target.transform.position) > ChaseRange && CanMove;
            
           var mustStopMove = BossBase.PauseBoss || BossBase.LockMove;
           _mustStopMove = mustStopMove;

            if (!CanMove)
            {
                // Each update in which movement is barred pulls the last chase time back 0.3 s, so
                // the grace check below fires at once: chased at t=10 and now t=10.1, it becomes
                // 9.7, and 9.7+0.3 < 10.1.
                _lastChaseTime -= ChaseSpareTime;
            }
            
            if (shouldChase && !mustStopMove)
            {
                _prevIsMove = true;
                
                RigidBodyMove.SetDestination(target.transform.position);

                var dir = (target.transform.position - BossBase.CalculateCenter.position).normalized;
                MoveDirection = dir;
                BossBase.BossWatch.SetWatchDir(dir);
                
                _lastChaseTime = Time.time;
                
                MovementAnimation?.OnMoveStateChanged(true);
            }
            else
            {
                // Keeps walking for 0.3 s after the target comes within range; for example, last
                // chased at t=10, the stop happens on the first update after t=10.3.
                if (_lastChaseTime + ChaseSpareTime < Time.time || mustStopMove)
                {
                    // Once stopped, later updates return here, so the destination is not reset
                    // every frame.
                    if (!_prevIsMove)
                    {
                        return;
                    }
                    
                    _prevIsMove = false;
                    
                    MovementAnimation?.OnMoveStateChanged(false);
                    RigidBodyMove.SetDestination(transform.position);
                }
            }
        }
        else
        {
            if (!_prevIsMove)
            {
                return;
            }
            _prevIsMove = false;
            MovementAnimation?.OnMoveStateChanged(false);
            RigidBodyMove.SetDestination(transform.position);
        }
    }
}
