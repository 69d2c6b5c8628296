/*
 * Sorts the positions into arcs by their angle around the skill's centre, fires each arc in turn,
 * then waits for the bullets to land before raising OnAttackEnd.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Splits the circle round the skill's centre into arcs of _arcAngle and fires one arc at a time,
/// turning from a random start angle, _arcInterval apart.
/// </summary>
[Serializable]
public class SpikeArcScatterPattern : ScatterPatternBase
{
    [SerializeField] private float _arcAngle = 60f;
    [SerializeField] private float _arcInterval = 0.3f;

    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        // With no positions nothing fires and OnAttackEnd is not raised.
        if (positions.Count == 0) return;

        Vector2 center = skill.GetCurrentCenterPosition();
        float arcAngle = Mathf.Clamp(_arcAngle, 1f, 360f);
        // With _arcAngle 60 there are 6 arcs; with 100, CeilToInt(3.6) gives 4, the last only 60
        // degrees wide.
        int arcCount = Mathf.CeilToInt(360f / arcAngle);
        float startAngle = UnityEngine.Random.Range(0f, 360f);
        var arcs = new List<Vector2>[arcCount];
        for (int i = 0; i < arcCount; i++) arcs[i] = new List<Vector2>();
        foreach (var position in positions)
        {
            var offset = position - center;
            // Repeat folds the angle measured from startAngle into 0 to 360, so each position
            // falls in one arc.
            float angle = Mathf.Repeat(Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg - startAngle, 360f);
            // Min keeps the index in range if rounding makes the angle reach 360.
            arcs[Mathf.Min(arcCount - 1, (int)(angle / arcAngle))].Add(position);
        }

        for (int i = 0; i < arcCount; i++)
        {
            foreach (var position in arcs[i])
            {
                skill.ShotBulletToTarget(position, true);
            }
            // An empty arc still takes its turn and its wait; only the last arc has none.
            if (i < arcCount - 1)
            {
                await UniTask.WaitForSeconds(_arcInterval, cancellationToken: skill.GetCancellationToken());
            }
        }

        await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime,
            cancellationToken: skill.GetCancellationToken());
        OnAttackEnd?.Invoke();
    }
}
