/*
 * Groups target positions into rings by their distance from the skill's current centre, drops any
 * that fall outside the arc, and fires each ring's shots together, nearest ring first, with
 * _stepInterval between rings. After the last ring it waits the skill's fall and scatter times,
 * then raises OnAttackEnd. SetArc changes the arc used by later ExecutePattern calls.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Fires only inside the arc set by SetArc, spreading outward from the skill's centre in steps of
/// _stepDistance, _stepInterval apart.
/// </summary>
[Serializable]
public class CustomArcScatterPattern : ScatterPatternBase
{
    [SerializeField] private float _centerAngle;
    [SerializeField] private float _arcAngle = 60f;
    [SerializeField] private float _stepDistance = 1.5f;
    [SerializeField] private float _stepInterval = 0.15f;

    /// <summary>
    /// Angles in degrees, 0 along +x and counterclockwise; arcAngle is the full width of the arc.
    /// </summary>
    public void SetArc(float centerAngle, float arcAngle)
    {
        _centerAngle = centerAngle;
        _arcAngle = Mathf.Clamp(arcAngle, 0f, 360f);
    }

    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        Vector2 center = skill.GetCurrentCenterPosition();
        // Sorted keys make nearer rings fire first; a distance band with no positions gets no
        // entry and so adds no wait.
        var steps = new SortedDictionary<int, List<Vector2>>();
        foreach (var position in positions)
        {
            var offset = position - center;
            float angle = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
            // DeltaAngle wraps around, so with centre 350 a shot at 10 degrees is 20 off and stays
            // inside a 60 degree arc.
            if (Mathf.Abs(Mathf.DeltaAngle(_centerAngle, angle)) > _arcAngle * 0.5f) continue;
            // A point 4 units out at 1.5 spacing lands in ring 1; Max keeps a zero spacing from
            // dividing by zero.
            int step = Mathf.FloorToInt(offset.magnitude / Mathf.Max(0.01f, _stepDistance));
            if (!steps.TryGetValue(step, out var list))
            {
                steps.Add(step, list = new List<Vector2>());
            }
            list.Add(position);
        }

        int index = 0;
        foreach (var step in steps.Values)
        {
            foreach (var position in step)
            {
                skill.ShotBulletToTarget(position, true);
            }
            // The wait is skipped after the last ring.
            if (++index < steps.Count)
            {
                await UniTask.WaitForSeconds(_stepInterval, cancellationToken: skill.GetCancellationToken());
            }
        }

        await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime,
            cancellationToken: skill.GetCancellationToken());
        OnAttackEnd?.Invoke();
    }
}
