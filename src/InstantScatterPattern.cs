/*
 * Fires at every position in the same frame, then waits first fall plus the full spread plus the
 * scatter wait, matching the grouped pattern's total span, before raising OnAttackEnd.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

[Serializable]
public class InstantScatterPattern : ScatterPatternBase
{
    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        // 모든 위치에 동시 발사 (연출 스킬에서는 부채꼴 지연이 없음)
        foreach (var pos in positions)
        {
            skill.ShotBulletToTarget(pos, true);
        }
        
        await UniTask.WaitForSeconds(
            skill.FirstBulletFallDuration + skill.TotalFallSpreadDuration + skill.ScatterWaitTime, 
            cancellationToken: skill.GetCancellationToken()
        );
        
        OnAttackEnd?.Invoke();
    }
}
