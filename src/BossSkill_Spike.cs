/*
 * Rains spike bullets over a grid of positions around the boss, using one of five scatter patterns
 * chosen by _spikePatternType. Skill starts ExecuteScatterPatternAsync without awaiting it. That
 * method makes sure every pattern exists and ends through this holder's OnAttackEnd, then gets the
 * positions from RafflesiaBoss. It passes the positions and this holder to the chosen pattern. The
 * pattern can call back ShotBulletToTarget, GetCancellationToken and GetCurrentCenterPosition.
 * OnAttackEnd stops the skill.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_Spike : BossSkillHolder, IScatterSkill
{
    public enum SpikePatternType
    {
        Wave,
        Arc,
        RotatingArc,
        Custom,
        TargetLurker
    }
    

    [Header("Seed Spike Settings")]
    [SerializeField] private float _firstBulletFallDuration = 0.5f;
    [SerializeField] private float _totalFallSpreadDuration = 5f;
    [SerializeField] private float _scatterWaitTime = 1.5f;
    [SerializeField] private float _spikeDamageMultiplier = 1f;
    
    [SerializeField] SpikeWaveScatterPattern _waveScatterPattern;
    [SerializeField] SpikeArcScatterPattern _arcScatterPattern;
    [SerializeField] SpikeRotatingArcScatterPattern _rotatingArcScatterPattern;
    [SerializeField] CustomArcScatterPattern _customArcScatterPattern;
    [SerializeField] SpikeTargetLurkerPattern _targetLurkerPattern;
    [SerializeField] private SpikePatternType _spikePatternType = SpikePatternType.Wave;
    
    public float FirstBulletFallDuration => _firstBulletFallDuration;
    public float TotalFallSpreadDuration => _totalFallSpreadDuration;
    public float ScatterWaitTime => _scatterWaitTime;
    
    protected RafflesiaWatch RafflesiaWatch;
    protected RafflesiaBoss RafflesiaBoss;


    protected override UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        RafflesiaWatch?.SetWatchCurrentTarget();

        Shot();

        return UniTask.CompletedTask;
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        // Init throws unless the boss is a RafflesiaBoss and the watch is a RafflesiaWatch.
        RafflesiaBoss = bossBase as RafflesiaBoss ?? throw new Exception("BossSkill_Spike can only be used with RafflesiaBoss.");
        RafflesiaWatch = bossWatch as RafflesiaWatch ?? throw new Exception("BossSkill_Spike can only be used with RafflesiaWatch.");
    }

    protected void Shot()
    {
        ExecuteScatterPatternAsync().Forget();
    }
    
    /// <summary>
    /// Patterns not assigned in the inspector are created with default settings. The callback is
    /// reassigned on every run, so whichever pattern runs, it finishes through OnAttackEnd.
    /// </summary>
    private void InitializePatterns()
    {
        if (_waveScatterPattern == null)
        {
            _waveScatterPattern = new SpikeWaveScatterPattern();
        }
        _waveScatterPattern.OnAttackEnd = OnAttackEnd; // Set the attack end action for the wave pattern
        
        if (_arcScatterPattern == null)
        {
            _arcScatterPattern = new SpikeArcScatterPattern();
        }
        _arcScatterPattern.OnAttackEnd = OnAttackEnd; // Set the attack end action for the arc pattern
        
        if (_rotatingArcScatterPattern == null)
        {
            _rotatingArcScatterPattern = new SpikeRotatingArcScatterPattern();
        }
        _rotatingArcScatterPattern.OnAttackEnd = OnAttackEnd; // Set the attack end action for the rotating arc pattern
        
        if (_customArcScatterPattern == null)
        {
            _customArcScatterPattern = new CustomArcScatterPattern();
        }
        _customArcScatterPattern.OnAttackEnd = OnAttackEnd; // Set the attack end action for the custom arc pattern
        
        if (_targetLurkerPattern == null)
        {
            _targetLurkerPattern = new SpikeTargetLurkerPattern();
        }
        
        _targetLurkerPattern.OnAttackEnd = OnAttackEnd; // Set the attack end action for the target lurker pattern
    }
    
    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        
        // Ending a pattern's attack ends the whole skill after the base handling.
        StopSkill();
    }
    
    private async UniTask ExecuteScatterPatternAsync()
    {
        InitializePatterns();
        
        var allAvailablePositions = 
            RafflesiaBoss?.GetCurrentFilledCirclePositions();
        
        // The custom arc is re-aimed on every run: it is centered on the current Direction angle
        // and spans 60 degrees.
        _customArcScatterPattern.SetArc(Direction.GetAngle(), 60f);
        _targetLurkerPattern.RafflesiaBoss = RafflesiaBoss;
        // An enum value not listed here falls back to the wave pattern.
        var pattern = _spikePatternType
            switch
            {
                SpikePatternType.Wave => _waveScatterPattern,
                SpikePatternType.Arc => _arcScatterPattern,
                SpikePatternType.RotatingArc => _rotatingArcScatterPattern,
                SpikePatternType.Custom => _customArcScatterPattern,
                SpikePatternType.TargetLurker => _targetLurkerPattern,
                _ => (ScatterPatternBase)_waveScatterPattern
            };
        
        // Safety check: ensure we have positions available
        if (allAvailablePositions == null || allAvailablePositions.Count == 0)
        {
            Debug.LogWarning("No positions available for spike pattern.");
            // Ending the attack here keeps the skill from staying active when there is nowhere to
            // shoot.
            OnAttackEnd();
            return;
        }

        // Execute the pattern with all available positions
        await pattern.ExecutePattern(this, allAvailablePositions);
    }
    
    public SpikeTargetLurkerPattern SpikeTargetLurkerPattern => _targetLurkerPattern;

    public virtual void ShotBulletToTarget(Vector2 targetPos, bool warn)
    {
        // The event is built with a multiplier of 1 and then scaled. Example: a base damage of 10
        // with _spikeDamageMultiplier 1.5 gives 15. Direction points from the boss entity to the
        // target, and strength is fixed at 1.
        var attackEvent = GetAttackEvent(default(Vector3), 1f).Build();
        attackEvent.damage *= _spikeDamageMultiplier;
        attackEvent.direction = (targetPos - (Vector2)BossBase.CurrentEntity.transform.position).normalized;
        attackEvent.strength = 1f;

        // Shoot bullet with spike-specific parameters
        RafflesiaBoss?.Shot(
            attackEvent,
            targetPos,
            FirstBulletFallDuration,
            RafflesiaBoss?.CircleRadius * 2 ?? 1,  // Spike-specific radius multiplier
            RafflesiaBoss?.YRatio ?? 1f,
            false,         // Don't use impact
            warn           // Show warning indicator
        );
    }

    /// <summary>
    /// Get cancellation token for this skill holder
    /// </summary>
    /// <returns>Cancellation token</returns>
    public System.Threading.CancellationToken GetCancellationToken()
    { 
        // When the source is null, this throws instead of returning a default token.
        if (SkillCancellationTokenSource == null)
        {
            throw new Exception("SkillCancellationTokenSource is null in BossSkill_Spike.");
        }
        
        return SkillCancellationTokenSource.Token;
    }
    
    /// <summary>
    /// Get current center position for the scatter pattern
    /// </summary>
    /// <returns>Center position</returns>
    public Vector2 GetCurrentCenterPosition()
    {
        // The center is read from the boss's current entity on every call, so a pattern follows
        // the boss if it moves.
        return BossBase.CurrentEntity.transform.position;
    }
}
