using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Fires at the positions one after another, spread evenly over the skill's fall spread duration,
/// so it ends together with the instant and group patterns.
/// </summary>
[Serializable]
public class SequentialScatterPattern : ScatterPatternBase
{
    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        float delay = positions.Count > 1 ? skill.TotalFallSpreadDuration / (positions.Count - 1) : 0f;
        for (int i = 0; i < positions.Count; i++)
        {
            skill.ShotBulletToTarget(positions[i], true);
            if (i < positions.Count - 1)
            {
                await UniTask.WaitForSeconds(delay, cancellationToken: skill.GetCancellationToken());
            }
        }

        await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime,
            cancellationToken: skill.GetCancellationToken());
        OnAttackEnd?.Invoke();
    }
}
