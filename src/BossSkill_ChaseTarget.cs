/*
 * Moves the boss toward its current target until the target is within a range that depends on
 * direction. Skill starts a chase on BossMove, then checks each frame. On each check it updates
 * Direction and passes the elapsed time to OnMoveUpdate, so subclasses can end the chase early. It
 * calls StopSkill when the target is lost or reached, or when the token is cancelled.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class BossSkill_ChaseTarget : BossSkillHolder
{
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private float _chaseRange = 3f;
    private float _chaseStartTime;
    
    public override bool IsAttackable => !BossBase.LockMove;
    public override int PhaseCondition => BossBase.CurrentPhase;
    /// <summary>
    /// Shrinks vertical offsets to match the tilted floor; at 45 degrees it is about 0.707.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    public float ChaseRange => _chaseRange * GoodgoodMagnitude;
    
    public float GoodgoodMagnitude
    {
        get
        {
            if (BossBase.SearchTarget.TargetEntity == null)
            {
                return 1f;
            }
            
            Vector3 dir = BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position;
            dir.z = 0f;
            dir.Normalize();
            // Only the vertical part of the unit direction is shrunk, so a target straight to the
            // side gives 1 and one straight above or below gives YRatio, about 0.707 at 45
            // degrees.
            dir.y *= YRatio;
            
            return dir.magnitude;
        }
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossMove.ChaseTarget(BossBase.SearchTarget.TargetEntity.Center, CurrentEntity.Stat.MoveSpeed.Value).Forget();


        _chaseStartTime = Time.time;
        
        while (!cancellationToken.IsCancellationRequested)
        {
            BossAnimator.SetBool(global::BossMove.IsMove, true);
            if (BossBase.SearchTarget.TargetEntity == null)
            {
                StopSkill();
                return;
            }

            // Elapsed seconds since the chase began, measured from _chaseStartTime set just before
            // the loop.
            OnMoveUpdate(Time.time - _chaseStartTime);

            if (Vector2.Distance(BossBase.SearchTarget.TargetEntity.Center.position,
                    BossBase.CurrentEntity.Center.position) < ChaseRange)
            {
                break;
            }

            Direction = (Vector2)(BossBase.SearchTarget.TargetEntity.Center.position -
                                  BossBase.CurrentEntity.Center.position).normalized;

            await UniTask.Yield(cancellationToken);
        }

        StopSkill();
    }

    protected virtual void OnMoveUpdate(float moveTime)
    {
        
    }
    public override void StopSkill()
    {
        base.StopSkill();
        BossAnimator.SetBool(global::BossMove.IsMove, false);
        BossMove.StopMove();

    }
}
