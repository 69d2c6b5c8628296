/*
 * Runs a targeted spike attack from the skill's current center against the players reported by
 * PlayerManager, leaving out TargetPlayer. Each repeat picks up to _bigAttackCount of the
 * remaining players at random for a big strike through RafflesiaBoss and starts a line of spikes
 * toward every other active player, all lines running at once. The big strikes fire after
 * BigSpikeWaitTime while the lines continue, and the repeat ends when every line finishes. After
 * the last repeat the pattern waits for the skill's fall and scatter times before raising
 * OnAttackEnd.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;
using ZLinq;

[System.Serializable]
public class SpikeTargetLurkerPattern : ScatterPatternBase
{
    /// <summary>
    /// Mean gap between consecutive spikes on a line; it also divides _attackDistance to size the
    /// line.
    /// </summary>
    [SerializeField] private float _lineSpacing = 1f;
    [SerializeField] private float _spikeInterval = 0.1f;
    [SerializeField] private float _attackDistance = 10f;
    [SerializeField] private int _maxSpikesPerLine = 10;
    
    /// <summary>
    /// Maximum sideways jitter of each spike; the jitter along the line is half of it.
    /// </summary>
    [SerializeField] private float _randomOffset = 1.5f;
    /// <summary>
    /// Fractional spread of each gap: 0.3 makes gaps range from 0.7 to 1.3 times _lineSpacing.
    /// </summary>
    [SerializeField] private float _distanceVariation = 0.3f;
    
    [SerializeField] private int _repeatCount = 1;
    [SerializeField] private float _repeatInterval = 0.5f;
    
    /// <summary>
    /// Spikes landing farther than this from the center are fired without the full-warning flag.
    /// </summary>
    [SerializeField] private float _maxWarningDistance = 15f;
    
    /// <summary>
    /// Delay between starting the lines and firing the big strikes.
    /// </summary>
    [SerializeField] private float BigSpikeWaitTime = 1f;
    
    /// <summary>
    /// Players per repeat chosen for a big strike instead of a line; 0 turns big strikes off.
    /// </summary>
    [SerializeField]private int _bigAttackCount = 0;
    
    public float LineSpacing
    {
        get => _lineSpacing;
        set => _lineSpacing = Mathf.Max(0.1f, value);
    }
    
    public float SpikeInterval
    {
        get => _spikeInterval;
        set => _spikeInterval = Mathf.Max(0f, value);
    }
    
    public float AttackDistance
    {
        get => _attackDistance;
        set => _attackDistance = Mathf.Max(0.1f, value);
    }
    
    public int MaxSpikesPerLine
    {
        get => _maxSpikesPerLine;
        set => _maxSpikesPerLine = Mathf.Max(1, value);
    }
    
    public float RandomOffset
    {
        get => _randomOffset;
        set => _randomOffset = Mathf.Max(0f, value);
    }
    
    public float DistanceVariation
    {
        get => _distanceVariation;
        set => _distanceVariation = Mathf.Clamp(value, 0f, 1f);
    }
    
    public int RepeatCount
    {
        get => _repeatCount;
        set => _repeatCount = Mathf.Max(1, value);
    }
    
    public float RepeatInterval
    {
        get => _repeatInterval;
        set => _repeatInterval = Mathf.Max(0f, value);
    }
    
    public float MaxWarningDistance
    {
        get => _maxWarningDistance;
        set => _maxWarningDistance = Mathf.Max(0f, value);
    }

    public int BigAttackCount
    {
        get => _bigAttackCount;
        set => _bigAttackCount = Mathf.Max(0, value);
    }
    
    /// <summary>
    /// Excluded from both line and big-strike targets in every repeat.
    /// </summary>
    public Player TargetPlayer = null;
    public RafflesiaBoss RafflesiaBoss = null;
    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        // Read once, so every repeat's lines start from this point.
        Vector2 centerPos = skill.GetCurrentCenterPosition();
        
        // Without a boss the method returns before OnAttackEnd; the positions argument is not
        // used.
        if (RafflesiaBoss == null) return;
        
        List<Player> bigAttackTargets = new List<Player>();
        
        for (int repeat = 0; repeat < _repeatCount; repeat++)
        {
            bigAttackTargets.Clear();
            
            // Rebuilt each repeat so players who become unavailable drop out.
            var availablePlayers = PlayerManager.GetAvailablePlayers().ToList();
            
            if (TargetPlayer != null && availablePlayers.Contains(TargetPlayer))
            {
                availablePlayers.Remove(TargetPlayer);
            }
            
            if (_bigAttackCount > 0 && availablePlayers.Count > 0)
            {
                int attackCount = Mathf.Min(_bigAttackCount, availablePlayers.Count);
                // Fisher-Yates shuffle of a copy; taking the first attackCount then picks that
                // many distinct players uniformly.
                var shuffled = availablePlayers.ToList();
                for (int i = 0; i < shuffled.Count; i++)
                {
                    var temp = shuffled[i];
                    int randomIndex = Random.Range(i, shuffled.Count);
                    shuffled[i] = shuffled[randomIndex];
                    shuffled[randomIndex] = temp;
                }
                
                for (int i = 0; i < attackCount; i++)
                {
                    // The chosen player is handed to the boss's SearchTarget and removed from the
                    // line targets, so no player gets both.
                    RafflesiaBoss.SearchTarget.SetTarget(shuffled[i], false);
                    bigAttackTargets.Add(shuffled[i]);
                    availablePlayers.Remove(shuffled[i]);
                }
            }
            
            List<Vector2> regularAttackTargets = new List<Vector2>();
            foreach (var player in availablePlayers)
            {
                // Big-strike targets skip this active check; they are tested only for null before
                // firing.
                if (player != null && player.gameObject.activeInHierarchy)
                {
                    regularAttackTargets.Add(player.transform.position);
                }
            }
            
            // Stops repeating when no player is left for a line or a big strike.
            if (regularAttackTargets.Count == 0 && bigAttackTargets.Count == 0) break;
            
            var lineTasks = new List<UniTask>();
            foreach (var targetPos in regularAttackTargets)
            {
                // Each line starts running here and fires its first spike before the wait below,
                // so the lines and the big-strike delay overlap.
                lineTasks.Add(ExecuteLineAttack(skill, centerPos, targetPos));
            }

            await UniTask.WaitForSeconds(BigSpikeWaitTime, cancellationToken: skill.GetCancellationToken());

            foreach (var target in bigAttackTargets)
            {
                if (target != null)
                {
                    // Aims at where the player is predicted to be a fifth of the boss's
                    // BigSpikeDelayTime ahead.
                    Vector2 futurePosition = target.GetFuturePosition(RafflesiaBoss.BigSpikeDelayTime * 0.2f);
                    RafflesiaBoss.CreateBigShot(futurePosition);
                }
            }
            
            // The repeat finishes only when every line has fired its last spike.
            await UniTask.WhenAll(lineTasks);

            if (repeat < _repeatCount - 1)
            {
                await UniTask.WaitForSeconds(_repeatInterval, cancellationToken: skill.GetCancellationToken());
            }
        }
        
        await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime, cancellationToken: skill.GetCancellationToken());
        OnAttackEnd?.Invoke();
    }
    
    /// <summary>
    /// Fires up to spikeCount spikes one after another along the ray from centerPos toward
    /// targetPos, each jittered sideways and along the ray.
    /// </summary>
    private async UniTask ExecuteLineAttack(IScatterSkill skill, Vector2 centerPos, Vector2 targetPos)
    {
        // If targetPos equals centerPos, direction and perpendicular are zero, so every spike
        // lands on the center.
        Vector2 direction = (targetPos - centerPos).normalized;
        Vector2 perpendicular = new Vector2(-direction.y, direction.x);
        
        // Defaults give min(10, floor(10 / 1)) = 10 spikes; a spacing above _attackDistance gives
        // 0 and no spikes.
        int spikeCount = Mathf.Min(_maxSpikesPerLine, Mathf.FloorToInt(_attackDistance / _lineSpacing));
        
        if (spikeCount <= 0)
        {
            return;
        }
        
        float accumulatedDistance = 0f;
        
        for (int i = 0; i < spikeCount; i++)
        {
            float spacingVariation = Random.Range(-_distanceVariation, _distanceVariation);
            float currentSpacing = _lineSpacing * (1f + spacingVariation);
            accumulatedDistance += currentSpacing;
            
            // Distance is capped at _attackDistance, so when random gaps run long the last spikes
            // pile up at the line's end.
            if (accumulatedDistance > _attackDistance)
            {
                accumulatedDistance = _attackDistance;
            }
            
            Vector2 basePosition = centerPos + direction * accumulatedDistance;
            
            float randomPerpendicularOffset = Random.Range(-_randomOffset, _randomOffset);
            float randomDirectionOffset = Random.Range(-_randomOffset * 0.5f, _randomOffset * 0.5f);
            
            Vector2 offsetVector = perpendicular * randomPerpendicularOffset + direction * randomDirectionOffset;
            Vector2 finalPosition = basePosition + offsetVector;
            
            float distanceFromCenter = Vector2.Distance(centerPos, finalPosition);
            // With defaults the farthest base point is 10, plus jitter up to 0.75 along and 1.5
            // across, which stays under 15, so every spike gets full warning.
            bool isFullWarning = distanceFromCenter <= _maxWarningDistance;

            skill.ShotBulletToTarget(finalPosition, isFullWarning);
            
            if (i < spikeCount - 1)
            {
                // The gap jitters by up to 0.02 s and never drops below 0.05 s, so 0.1 becomes
                // 0.08 to 0.12 s.
                float intervalVariation = Random.Range(-0.02f, 0.02f);
                float currentInterval = Mathf.Max(0.05f, _spikeInterval + intervalVariation);
                await UniTask.WaitForSeconds(currentInterval, cancellationToken: skill.GetCancellationToken());
            }
        }
    }
}
