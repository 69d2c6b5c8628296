/*
 * Contract for scatter skills: fall and wait timings, firing at a point, a cancellation token and
 * the current center.
 */
using System.Threading;
using UnityEngine;

public interface IScatterSkill
{
    public float FirstBulletFallDuration { get; }
    public float TotalFallSpreadDuration { get; }
    public float ScatterWaitTime { get; }

    void ShotBulletToTarget(Vector2 targetPos, bool warn = true);

    CancellationToken GetCancellationToken();

    Vector2 GetCurrentCenterPosition();
}
