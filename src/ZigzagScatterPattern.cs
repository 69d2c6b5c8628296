/*
 * Order sorts the positions into zigzag rows, and then one shot is fired per position with equal
 * gaps. The last shot fires TotalFallSpreadDuration after the first: 5 positions over 2 seconds
 * give a 0.5 second gap, and a single position fires at once. After the last shot it waits the
 * first bullet's fall time plus the scatter wait, then raises OnAttackEnd.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Cuts the positions into _rowCount horizontal rows from the top and fires them one by one, left
/// to right on one row and right to left on the next, over the fall spread duration.
/// </summary>
[Serializable]
public class ZigzagScatterPattern : ScatterPatternBase
{
    [SerializeField] private int _rowCount = 4;

    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        var ordered = Order(positions);
        float delay = ordered.Count > 1 ? skill.TotalFallSpreadDuration / (ordered.Count - 1) : 0f;
        for (int i = 0; i < ordered.Count; i++)
        {
            skill.ShotBulletToTarget(ordered[i], true);
            if (i < ordered.Count - 1)
            {
                await UniTask.WaitForSeconds(delay, cancellationToken: skill.GetCancellationToken());
            }
        }

        await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime,
            cancellationToken: skill.GetCancellationToken());
        OnAttackEnd?.Invoke();
    }

    private List<Vector2> Order(List<Vector2> positions)
    {
        var result = new List<Vector2>(positions.Count);
        if (positions.Count == 0) return result;

        float minY = float.MaxValue, maxY = float.MinValue;
        foreach (var position in positions)
        {
            minY = Mathf.Min(minY, position.y);
            maxY = Mathf.Max(maxY, position.y);
        }
        int rowCount = Mathf.Max(1, _rowCount);
        // The floor keeps the row height above zero when all positions share one y. With y from 0
        // to 8 and 4 rows, the height is 2: y 8 lands in row 0, y 5 in row 1, and y 0 would give
        // row 4, which is clamped to 3.
        float rowHeight = Mathf.Max(0.01f, (maxY - minY) / rowCount);
        var rows = new List<Vector2>[rowCount];
        for (int i = 0; i < rowCount; i++) rows[i] = new List<Vector2>();
        foreach (var position in positions)
        {
            // Row 0 is the top row.
            int row = Mathf.Clamp((int)((maxY - position.y) / rowHeight), 0, rowCount - 1);
            rows[row].Add(position);
        }
        for (int i = 0; i < rowCount; i++)
        {
            // Even rows run by rising x and odd rows by falling x.
            bool leftToRight = i % 2 == 0;
            rows[i].Sort((a, b) => leftToRight ? a.x.CompareTo(b.x) : b.x.CompareTo(a.x));
            result.AddRange(rows[i]);
        }
        return result;
    }
}
