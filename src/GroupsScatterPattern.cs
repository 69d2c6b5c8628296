/*
 * Fires a skill's bullets at the target positions in waves. Positions are dealt round-robin into a
 * fixed number of groups, and each group fires in the same frame. The waits between groups
 * together span the skill's total fall spread duration. After the last group it waits for the
 * first bullet's fall time plus the scatter wait, then raises OnAttackEnd.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

[Serializable]
public class GroupsScatterPattern : ScatterPatternBase
{
    [SerializeField] private int _groupCount = 5;
    
    public int GroupCount
    {
        get => _groupCount;
        set => _groupCount = value;
    }
    
    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        if (positions.Count == 0) return;
    
        // positions를 그룹별로 나누기
        List<List<Vector2>> groups = new List<List<Vector2>>();
        // All groups are created even when there are fewer positions than groups. An empty group
        // fires nothing but still uses a delay slot: with 3 positions and 5 groups, groups 3 and 4
        // stay empty, yet four waits still happen.
        for (int i = 0; i < _groupCount; i++)
        {
            groups.Add(new List<Vector2>());
        }
        
        // 위치들을 그룹별로 분배 (라운드로빈 방식)
        for (int i = 0; i < positions.Count; i++)
        {
            // Deals positions in rotation: with 7 positions and 3 groups, group 0 gets indices 0,
            // 3, 6, group 1 gets 1, 4 and group 2 gets 2, 5.
            groups[i % _groupCount].Add(positions[i]);
        }
        
        // 각 그룹별로 분산 발사
        float delayBetweenGroups = groups.Count > 1 ? 
            skill.TotalFallSpreadDuration / (groups.Count - 1) : 0f;
        
        // Waits fall only between groups, so they sum to the spread duration. With 5 groups and a
        // 2-second spread, there are 4 waits of 0.5 s each.
        for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            // 현재 그룹의 모든 위치에 동시 발사
            foreach (var pos in groups[groupIndex])
            {
                skill.ShotBulletToTarget(pos, true);
            }
            
            // 다음 그룹 발사까지 대기 (마지막 그룹 제외)
            if (groupIndex < groups.Count - 1)
            {
                // The skill's cancellation token aborts the remaining waves, and in that case
                // OnAttackEnd is not raised.
                await UniTask.WaitForSeconds(delayBetweenGroups, cancellationToken: skill.GetCancellationToken());
            }
        }
        
        // 모든 그룹 발사 후 대기
        await UniTask.WaitForSeconds(
            skill.FirstBulletFallDuration + skill.ScatterWaitTime, 
            cancellationToken: skill.GetCancellationToken()
        );
        
        OnAttackEnd?.Invoke();
    }
}
