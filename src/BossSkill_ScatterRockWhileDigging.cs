/*
 * Surfacing at the hole scatters falling rocks over the arena instead of running the base hole
 * step. OnMoveToHole sends a dig-up effect to clients. It then picks one of five pattern objects
 * by _scatterPatternType and passes this skill, together with random positions from the Mole's
 * slices, to that pattern's ExecutePattern. The pattern is given the timing properties,
 * ShotBulletToTarget, WaitForUnderGround and GetCancellationToken. Each shot creates a bullet that
 * falls for _firstBulletFallDuration and shows a warning circle for the last _warningShowDuration
 * seconds. Its explosion deals area damage and plays a rock effect on clients. Any pattern's
 * OnAttackEnd event stops the skill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_ScatterRockWhileDigging : BossSkill_RollRock, IScatterSkill
{
    [SerializeField] private GameObject _digUpEffect;

    [SerializeField] private float _stoneDamageScale = 3;

    [SerializeField] private Transform _shotTransform;
    [SerializeField] private GameObject _effect;

    [Header("패턴 설정")]
    [SerializeField] private ScatterPatternType _scatterPatternType = ScatterPatternType.Sequential;

    [Header("타이밍 설정")]
    [SerializeField] private float _firstBulletFallDuration = 3f;
    [SerializeField] private float _totalFallSpreadDuration = 5f;
    /// <summary>
    /// Warning length at the end of each flight: with 3 s of flight and 2 s here, the warning
    /// appears 1 s after the shot.
    /// </summary>
    [SerializeField] private float _warningShowDuration = 2f;
    [SerializeField] private float _scatterWaitTime = 1.5f;
    
    [Header("발사 설정")]
    [SerializeField] private float _shootingDistance = 5f;

    [SerializeField] private InstantScatterPattern _instantPattern;
    [SerializeField] private SequentialScatterPattern _sequentialPattern;
    [SerializeField] private WaveScatterPattern _wavePattern;
    [SerializeField] private GroupsScatterPattern _groupsPattern;
    [SerializeField] private ZigzagScatterPattern _zigzagPattern;

    public float FirstBulletFallDuration => _firstBulletFallDuration;
    public float TotalFallSpreadDuration => _totalFallSpreadDuration;
    public float ScatterWaitTime => _scatterWaitTime;
    
    void Start()
    {
        InitializePatterns();
    }

    /// <summary>
    /// Creates any pattern not assigned in the inspector and subscribes StopSkill to each pattern's
    /// OnAttackEnd.
    /// </summary>
    private void InitializePatterns()
    {
        if (_instantPattern == null)
            _instantPattern = new InstantScatterPattern();
        if (_sequentialPattern == null)
            _sequentialPattern = new SequentialScatterPattern();
        if (_wavePattern == null)
            _wavePattern = new WaveScatterPattern();
        if (_groupsPattern == null)
            _groupsPattern = new GroupsScatterPattern();
        if (_zigzagPattern == null)
            _zigzagPattern = new ZigzagScatterPattern();
        
        _instantPattern.OnAttackEnd += StopSkill;
        _sequentialPattern.OnAttackEnd += StopSkill;
        _wavePattern.OnAttackEnd += StopSkill;
        _groupsPattern.OnAttackEnd += StopSkill;
        _zigzagPattern.OnAttackEnd += StopSkill;
    }

    /// <summary>
    /// Runs on clients: spawns the dig-up effect at this skill's position, calls FakeShot(50) on
    /// the Mole and shakes the camera.
    /// </summary>
    [ClientRpc]
    void RpcDigUpEffect()
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_digUpEffect, transform.position, Vector2.zero);
        Mole.FakeShot(50);
        MonoSingleton<ShakeCamera>.Instance.GoShake(5, 0.5f);
    }

    /// <summary>
    /// Replaces the inherited hole step without calling base; the scatter is started
    /// fire-and-forget.
    /// </summary>
    protected override void OnMoveToHole()
    {
        RpcDigUpEffect();
        ExecuteScatterPatternAsync().Forget();
    }
    
    private async UniTask ExecuteScatterPatternAsync()
    {
        InitializePatterns();
        List<Vector2> randomPositions = GetRandomPositions();
        // Any enum value outside the five cases falls back to the sequential pattern.
        ScatterPatternBase pattern = _scatterPatternType switch
        {
            ScatterPatternType.Instant => _instantPattern,
            ScatterPatternType.Sequential => _sequentialPattern,
            ScatterPatternType.Wave => _wavePattern,
            ScatterPatternType.Groups => _groupsPattern,
            ScatterPatternType.Zigzag => _zigzagPattern,
            _ => _sequentialPattern
        };
        
        await pattern.ExecutePattern(this, randomPositions);
    }

    private List<Vector2> GetRandomPositions()
    {
        // Until the Mole's slices are initialized, the pattern receives an empty position list.
        if (!Mole.IsSliceInitialized)
            return new List<Vector2>();
        
        return Mole.GetRandomPositionsFromAllSlices();
    }

    
    /// <summary>
    /// Setting the Mole underground is what lets WaitForUnderGround complete; the hole is also
    /// marked free.
    /// </summary>
    public override void OnAttackEnd()
    {
        Mole.SetState(Mole.MoleState.Underground);
        Hole.IsUsing = false;
    }

    public async void ShotBulletToTarget(Vector2 targetPos, bool warn = true)
    {
        var direction = (targetPos - (Vector2)Mole.transform.position).normalized;
        // The bullet starts 2 units before the target, on the line from the Mole: with the Mole at
        // (0,0) and the target at (4,3), the direction is (0.8,0.6) and the start is (2.4,1.8). If
        // the target equals the Mole's position, the direction is zero and the distance is 0.
        Vector2 startPoint = targetPos - direction * 2f;
        var distance = Vector2.Distance(startPoint, targetPos);
        var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(startPoint, targetPos, BulletType.MoleBullet, distance, _firstBulletFallDuration, new AttackEventBuilder(CurrentEntity, GetDamage).SetKnockBackTime(0).CalculateCritical(CurrentEntity).Build()) as OresterBullet;
        // Only an OresterBullet gets the explosion handler; any other result deals no area damage
        // from this skill.
        if (bullet != null)
            bullet.BulletExplosionEvent = BulletExplosion;
        
        // If the warning is as long as the flight or longer, the delay is 0 and the warning shows
        // at once.
        float warningDelay = Mathf.Max(0, _firstBulletFallDuration - _warningShowDuration);
        if (warningDelay > 0)
        {
            await UniTask.Delay((int)(warningDelay * 1000));
        }
        
        // After the await, Unity's null check catches a destroyed skill object.
        if (this == null || !NetworkSingleton<WarningRangeManager>.IsExist)
            return;
        // The circle radius is half of _stoneDamageScale, the same radius BulletExplosion damages.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, targetPos, targetPos, _warningShowDuration, _stoneDamageScale / 2, true, YRatio, false, 0.5f, default);
    }

    private void BulletExplosion(Vector2 pos, float range)
    {
        // The radius is always _stoneDamageScale / 2, whatever range the bullet reports.
        RpcAttackInRangePosition(_stoneDamageScale / 2, pos, YRatio, true, DamageType.Melee);
        RpcRockEffect(pos);
    }

    public async UniTask WaitForUnderGround()
    {
        await UniTask.WaitUntil(() => Mole.CurrentState == Mole.MoleState.Underground, cancellationToken: SkillCancellationTokenSource.Token);
    }
    
    public System.Threading.CancellationToken GetCancellationToken()
    {
        return SkillCancellationTokenSource.Token;
    }
    
    [ClientRpc]
    void RpcRockEffect(Vector2 pos)
    {
        // The effect is scaled by the full _stoneDamageScale, while the damage uses half of it.
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_effect.gameObject, pos, Vector2.zero).SetScale(Vector3.one * _stoneDamageScale);
        MonoSingleton<ShakeCamera>.Instance.GoShake(1f, 0.2f);
    }

    public Vector2 GetCurrentCenterPosition()
    {
        return WorldBound.GetCenterPos();
    }
    
    public enum ScatterPatternType
    {
        Instant,
        Sequential,
        Wave,
        Groups,
        Zigzag
    }

    public override bool Weaved() => true;
}
