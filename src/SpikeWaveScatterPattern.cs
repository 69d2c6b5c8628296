using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

[System.Serializable]
public class SpikeWaveScatterPattern : ScatterPatternBase
{
    [SerializeField] private float _waveDistanceThreshold = 2f;
    [SerializeField] private float _waveInterval = 0.5f;
    [SerializeField] private int _waveCount = 2; // 파도 패턴 반복 횟수
    
    public float WaveDistanceThreshold
    {
        get => _waveDistanceThreshold;
        set => _waveDistanceThreshold = value;
    }
    
    /// <summary>
    /// Positions are sorted in place, so the caller's list comes back ordered by distance from the
    /// center. An empty list returns before OnAttackEnd is invoked.
    /// </summary>
    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        if (positions.Count == 0)
            return;

        // The center is read once, so every cycle reuses the same waves even if the center moves
        // while the pattern runs.
        Vector2 centerPos = skill.GetCurrentCenterPosition();
        
        // 위치들을 거리별로 그룹화하여 파도 생성
        var waves = CreateWavesFromPositions(positions, centerPos);
        
        // 설정된 횟수만큼 파도 패턴 반복
        for (int i = 0; i < _waveCount; i++)
        {
            // Each cycle fires every wave, nearest first. A _waveCount of zero or less fires
            // nothing, but the final wait and OnAttackEnd still run.
            await ExecuteWaveCycle(skill, waves);
            
            // 마지막 파도가 아니면 다음 파도까지 대기
            if (i < _waveCount - 1)
            {
                await UniTask.WaitForSeconds(_waveInterval, cancellationToken: skill.GetCancellationToken());
            }
        }
        
        // 모든 파도 발사 완료 후 추가 대기
        await UniTask.WaitForSeconds(
            skill.FirstBulletFallDuration + skill.ScatterWaitTime, 
            cancellationToken: skill.GetCancellationToken());
        
        // Raised only after the last bullets have had time to fall. Cancellation through the
        // skill's token stops this from being reached.
        OnAttackEnd?.Invoke();
    }

    /// <summary>
    /// Groups the sorted positions by distance bands. A wave begins at distance d and spans d to d
    /// + threshold. The next wave starts only past d + 2 * threshold. With a threshold of 2 and
    /// distances 0, 1, 3.9 and 4.5, the groups are {0, 1, 3.9} and {4.5}.
    /// </summary>
    private List<List<Vector2>> CreateWavesFromPositions(List<Vector2> positions, Vector2 centerPos)
    {
        // 거리순으로 정렬하여 파도 형태로 그룹화
        positions.Sort((a, b) => Vector2.Distance(a, centerPos).CompareTo(Vector2.Distance(b, centerPos)));
        
        var waves = new List<List<Vector2>>();
        // A negative value marks that no wave has started yet, so the first position always opens
        // a wave.
        float lastWaveStartDistance = -1f;
        float lastWaveEndDistance = -1f;
        
        // _waveDistanceThreshold 간격으로 웨이브 그룹 생성
        List<Vector2> currentWave = new List<Vector2>();
        
        foreach (var position in positions)
        {
            float distance = Vector2.Distance(position, centerPos);
            
            // 새로운 웨이브 시작 조건
            if (lastWaveStartDistance < 0f || 
                distance > lastWaveEndDistance + _waveDistanceThreshold)
            {
                // 기존 웨이브 저장
                if (currentWave.Count > 0)
                {
                    // A copy is stored because currentWave is cleared and reused for the next
                    // group.
                    waves.Add(new List<Vector2>(currentWave));
                    currentWave.Clear();
                }
                
                // 새 웨이브 범위 설정
                lastWaveStartDistance = distance;
                lastWaveEndDistance = distance + _waveDistanceThreshold;
            }
            
            currentWave.Add(position);
        }
        
        // 마지막 웨이브 추가
        if (currentWave.Count > 0)
        {
            // The last group is added without a copy, since the list is not reused afterwards.
            waves.Add(currentWave);
        }
        
        return waves;
    }

    private async UniTask ExecuteWaveCycle(IScatterSkill skill, List<List<Vector2>> waves)
    {
        // Delay is capped at 0.3 s and shrinks with more waves. For example, a
        // TotalFallSpreadDuration of 2 with 5 waves gives 2 / 10 = 0.2 s. A single wave needs no
        // delay.
        if (waves.Count == 0) return;
        
        // 웨이브 간 간격 계산
        float delayBetweenWaves = waves.Count > 1 ? 
            Mathf.Min(0.3f, skill.TotalFallSpreadDuration / (waves.Count * 2f)) : 0f;

        // 각 파도별로 순차 발사
        for (int waveIndex = 0; waveIndex < waves.Count; waveIndex++)
        {
            // 현재 파도의 모든 위치에 동시 발사
            foreach (var position in waves[waveIndex])
            {
                // Every position in one wave is fired in the same frame.
                skill.ShotBulletToTarget(position, true);
            }
            
            // 마지막 파도가 아니면 다음 파도까지 대기
            if (waveIndex < waves.Count - 1)
            {
                await UniTask.WaitForSeconds(
                    delayBetweenWaves, 
                    cancellationToken: skill.GetCancellationToken());
            }
        }
    }
    
}
