/*
 * Movement for the wall boss that, before each timed move, sets a speed multiplier equal to
 * distance over time, turns the boss toward the destination, then runs the base move; StopMove
 * removes the multiplier. Awake throws unless the boss base is a WallBoss.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using System;
using System.Threading;
using UnityEngine;

public class WallBossMove : BossNotMove
{    
    private WallBoss _wallBoss;

    protected override void Awake()
    {
        base.Awake();
        
        _wallBoss = BossBase as WallBoss ?? throw new Exception("WallBoss is not assigned.");
    }

    public override void MoveToTarget(Vector2 pos, float time, Ease ease = Ease.Linear)
    {
        var direction = (pos - (Vector2)transform.position).normalized;
        // Speed is distance over time with a floor of 0.1, e.g. 6 units in 2 seconds gives 3;
        // removing this source's modifier first keeps repeated moves from stacking.
        var speed = Vector2.Distance(transform.position, pos) / time;
        speed = Mathf.Max(speed, 0.1f);
        CurrentEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
        _wallBoss.CurrentEntity.Stat.MoveSpeed.AddStatModifier(new StatModifierFix(this, speed, StatOrderType.Mult));
        _wallBoss.ForceChangeDirection(direction);
        base.MoveToTarget(pos, time, ease);
    }

    public override async UniTask MoveToTargetTimeAsync(Vector2 pos, float time, CancellationToken cancellationToken, Ease ease = Ease.Linear)
    {
        var direction = (pos - (Vector2)transform.position).normalized;
        var speed = Vector2.Distance(transform.position, pos) / time;
        speed = Mathf.Max(speed, 0.1f);
        CurrentEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
        _wallBoss.CurrentEntity.Stat.MoveSpeed.AddStatModifier(new StatModifierFix(this, speed, StatOrderType.Mult));
        _wallBoss.ForceChangeDirection(direction);
        await base.MoveToTargetTimeAsync(pos, time, cancellationToken, ease);
    }

    public override void StopMove()
    {
        base.StopMove();
        _wallBoss.CurrentEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
    }
}
