/*
 * Scatters small falling rocks when the mole surfaces, built on the small-rock throwing skill.
 * OnMoveToHole replaces the inherited hole step: it sends a dig-up effect to clients and starts
 * one of five scatter patterns, chosen by _scatterPatternType, without waiting for it. The pattern
 * receives this skill and the random positions from the Mole's slices. Through this skill the
 * pattern has access to timing values, per-target shots, a wait for the Mole going underground and
 * the skill's cancellation token. Each shot's bullet falls for _firstBulletFallDuration, is
 * preceded by a warning circle, and on explosion deals damage in a radius of half
 * _smallStoneDamageScale. Pattern end events call StopSkill.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_ScatterSmallRockWhileDigging : BossSkill_ThrowSmallRocks, IScatterSkill
{
    [SerializeField] private GameObject _digUpEffect;
    /// <summary>
    /// Sets both the impact damage radius (half of this value) and the rock effect scale (the full
    /// value).
    /// </summary>
    [SerializeField] private float _smallStoneDamageScale = 2;

    [Header("패턴 설정")]
    [SerializeField] private ScatterPatternType _scatterPatternType = ScatterPatternType.Sequential;

    [Header("타이밍 설정")]
    [SerializeField] private float _firstBulletFallDuration = 3f;
    [SerializeField] private float _totalFallSpreadDuration = 5f;
    /// <summary>
    /// Seconds of warning before impact; the warning starts _firstBulletFallDuration minus this
    /// after the shot, or at once if that is not positive.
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
    /// Called from Start and again before each scatter, so patterns exist even if Start has not run
    /// yet.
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
    /// Runs on clients: spawns the dig-up effect at this object, calls FakeShot(50) and shakes the
    /// camera.
    /// </summary>
    [ClientRpc]
    void RpcDigUpEffect()
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_digUpEffect, transform.position, Vector3.zero);
        Mole.FakeShot(50);
        MonoSingleton<ShakeCamera>.Instance.GoShake(5, 0.5f);
    }
    
    protected override void OnMoveToHole()
    {
        RpcDigUpEffect();
        ExecuteScatterPatternAsync().Forget();
    }
    
    private async UniTask ExecuteScatterPatternAsync()
    {
        InitializePatterns();
        List<Vector2> randomPositions = GetRandomPositions();

        // Unknown enum values use the sequential pattern.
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
        // Returns an empty list until the slices are ready.
        if (!Mole.IsSliceInitialized)
            return new List<Vector2>();
        
        return Mole.GetRandomPositionsFromAllSlices();
    }
    
    /// <summary>
    /// Sets the Mole to Underground, which completes WaitForUnderGround, and releases the hole.
    /// </summary>
    public override void OnAttackEnd()
    {
        Mole.SetState(Mole.MoleState.Underground);
        Hole.IsUsing = false;
    }

    public async void ShotBulletToTarget(Vector2 targetPos, bool warn = true)
    {
        var direction = (targetPos - (Vector2)Mole.transform.position).normalized;
        // The start point is always 2 units back from the target toward the Mole, so the flight
        // distance is 2 unless the target sits exactly on the Mole. For example, with the target
        // 10 units to the right, the start is 8 units to the right.
        Vector2 startPoint = targetPos - direction * 2f;
        var distance = Vector2.Distance(startPoint, targetPos);
        var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(startPoint, targetPos, BulletType.MoleBullet, distance, _firstBulletFallDuration, new AttackEventBuilder(CurrentEntity, GetDamage).SetKnockBackTime(0).CalculateCritical(CurrentEntity).Build()) as OresterBullet;
        // Explosion damage is wired only when the created bullet is an OresterBullet.
        if (bullet != null)
            bullet.BulletExplosionEvent = BulletExplosion;
        
        // With the defaults of 3 s and 2 s, this is 1 s, so the warning covers the final 2 s of
        // the fall.
        float warningDelay = Mathf.Max(0, _firstBulletFallDuration - _warningShowDuration);
        if (warningDelay > 0)
        {
            await UniTask.Delay((int)(warningDelay * 1000));
        }
        
        // Stops if the skill object was destroyed during the delay or no warning manager exists.
        if (this == null || !NetworkSingleton<WarningRangeManager>.IsExist)
            return;
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, targetPos, targetPos, _warningShowDuration, _smallStoneDamageScale / 2, true, YRatio, false, 0.5f, default);
    }
    
    private void BulletExplosion(Vector2 pos, float range)
    {
        // Damage is centered on the impact point, with a radius of _smallStoneDamageScale / 2.
        RpcAttackInRangePosition(_smallStoneDamageScale / 2, pos, YRatio, true, DamageType.Melee);
        RpcRockEffect(pos);
    }

    public async UniTask WaitForUnderGround()
    {
        // Finishes when OnAttackEnd sets Underground, or is cancelled when the skill's token
        // source cancels.
        await UniTask.WaitUntil(() => Mole.CurrentState == Mole.MoleState.Underground, cancellationToken: GetCancellationToken());
    }
    
    public System.Threading.CancellationToken GetCancellationToken()
    {
        return SkillCancellationTokenSource.Token;
    }

    [ClientRpc]
    void RpcRockEffect(Vector2 pos)
    {
        // Runs on clients, scaling the effect by the full _smallStoneDamageScale.
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_effect.gameObject, pos, Vector3.zero).SetScale(Vector3.one * _smallStoneDamageScale);
        MonoSingleton<ShakeCamera>.Instance.GoShake(1f, 0.2f);
    }

    /// <summary>
    /// The center comes from WorldBound, not from the Mole's position.
    /// </summary>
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
