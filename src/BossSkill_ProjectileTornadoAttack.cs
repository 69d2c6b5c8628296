/*
 * A boss skill that repeats a charge-and-fire round _divideShotCount times. In each round,
 * floating projectiles appear around the shot point, spiral around it while bobbing and shaking,
 * and are then replaced by screw bullets fired along every ring direction. The server's Skill
 * sends RpcChargeAndAttack so remote clients run the same ChargeAndShotAttack locally, runs it
 * itself, and waits _attackEndDelay after each round. Floating state lives in four parallel lists
 * indexed by spawn order. Update rewrites positions only while the current cancellation source is
 * live, and firing removes list entries from the front through a client RPC, while StopSkill
 * releases whatever is left on every client.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Data.Field;
using Mirror;
using UnityEngine;

public class BossSkill_ProjectileTornadoAttack : BossSkillHolder, ISkrrBossSkill
{
    [SerializeField] private float _chargeTime = 2f;
    [SerializeField] private int _bulletCount = 6;
    /// <summary>
    /// Full turns added over the charge: 1 spins the ring 360 degrees by its end.
    /// </summary>
    [SerializeField] private float _screwRotationSpeed = 1f;
    /// <summary>
    /// Number of complete charge-and-fire rounds, each firing every direction.
    /// </summary>
    [SerializeField] private int _divideShotCount = 3;
    [SerializeField] private float _attackEndDelay = 0.2f;
    [SerializeField] private float _floatSpeed = 5f;
    /// <summary>
    /// Fraction of the per-projectile spawn gap actually waited; see StartChargingAnimation.
    /// </summary>
    [SerializeField] private float _rotateTimeRatio = 0.5f;
    [SerializeField] private float _floatAmplitude = 0.2f;
    [SerializeField] private float _projectileOffset = 1f;
    [SerializeField] private Transform _shotTransform;
    [SerializeField] private float _maxShakeStrength = 0.1f; // 최대 흔들림 강도

    [SerializeField] private GameObject _projectilePrefab;
    [SerializeField] private float _bulletSpeed = 10f;

    /// <summary>
    /// Parallel lists: entry i in each belongs to the same projectile, so every removal must hit
    /// all four at the same index.
    /// </summary>
    private List<GameObject> _floatingProjectileList = new();
    private List<Vector2> _directions = new();
    private List<Vector2> _additiveAnimatedPositions = new();
    private List<Vector2> _additiveRotateAnimatedPositions = new();
    private List<float> _projectileStartTimes = new();
    /// <summary>
    /// When the current charge began; drives the shared spiral angle.
    /// </summary>
    private float _startCommonTime;
    private CancellationTokenSource _animationCancellationTokenSource;

    private static readonly int ChargeHash = Animator.StringToHash("Charge");
    private static readonly int FireHash = Animator.StringToHash("Fire");

    private float ChargeTime => _chargeTime;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        GenerateDirections();
    }

    /// <summary>
    /// Same evenly spaced ring used for firing: 6 bullets give 0, 60, ..., 300 degrees from +x.
    /// </summary>
    private void GenerateDirections()
    {
        _directions.Clear();
        var angleStep = 360f / _bulletCount;
        for (var i = 0; i < _bulletCount; i++)
        {
            var angle = i * angleStep;
            Vector2 dir = new(
                Mathf.Cos(angle * Mathf.Deg2Rad),
                Mathf.Sin(angle * Mathf.Deg2Rad)
            );
            _directions.Add(dir);
        }
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.InvisibleWarning,
            gameObject.transform.position,
            gameObject.transform.position,
            _chargeTime,
            10f);

        BossWatch.SetWatchDir(Direction);

        OnAttackStart();
        // Each round runs the server's copy after signalling clients, then waits the end delay
        // before the next round starts.
        for (var i = 0; i < _divideShotCount; i++)
        {
            RpcChargeAndAttack();
            await ChargeAndShotAttack();
            await UniTask.Delay(TimeSpan.FromSeconds(_attackEndDelay),
                cancellationToken: cancellationToken);
        }

        OnAttackEnd();
    }

    [ClientRpc]
    private void RpcChargeAndAttack()
    {
        // The host skips this because the server loop already runs the round.
        if (NetworkServer.active)
            return;
        
        if (_directions.Count == 0)
            GenerateDirections();
        
        ChargeAndShotAttack().Forget();
    }

    private async UniTask ChargeAndShotAttack()
    {   
        if (NetworkServer.active)
            BossAnimator.SetTrigger(ChargeHash);
        
        // A new linked source each round; the previous one was cancelled near the end of the last
        // round.
        _animationCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        await StartChargingAnimation();
        
        if (NetworkServer.active)
            BossAnimator.SetTrigger(FireHash);
        
        // Cancelling before any removal stops Update, so it never indexes the lists while
        // RemoveFloatingProjectile shifts them.
        _animationCancellationTokenSource.Cancel();

        // Clients stop here; the server's RPCs remove their floating projectiles.
        if (NetworkServer.active == false)
            return;
        
        for (var i = 0; i < _directions.Count; i++)
        {
            // Each call removes the current front entry, so _directions.Count calls empty a list
            // of that length in spawn order.
            RemoveFloatingProjectile(0);
            ShotBullet(_directions[i]);
        }
    }

    protected override void Update()
    {
        base.Update();
        
        UpdateAllProjectilePositions();
    }

    private void UpdateAllProjectilePositions()
    {
        if (_animationCancellationTokenSource is not { IsCancellationRequested: false })
            return;
        
        var currentTime = Time.time;

        for (var i = 0; i < _floatingProjectileList.Count; i++)
        {
            // Skips entries whose parallel lists are shorter, so a partly filled set cannot throw.
            if (i >= _additiveAnimatedPositions.Count || i >= _additiveRotateAnimatedPositions.Count ||
                i >= _projectileStartTimes.Count) continue;

            var startTime = _projectileStartTimes[i];
            var floatOffset = Mathf.Sin(currentTime * _floatSpeed) * _floatAmplitude;
            // Shake grows from 0 to _maxShakeStrength over the charge after this projectile's own
            // spawn time.
            var shakeStrength = Mathf.Lerp(0f, _maxShakeStrength, (currentTime - startTime) / ChargeTime);
            var shake = new Vector3(
                UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                0
            );
            _additiveAnimatedPositions[i] = (Vector2)(new Vector3(0, floatOffset, 0) + shake);

            var elapsed = currentTime - _startCommonTime;
            // Each projectile keeps its own slot on the ring, 360 / _bulletCount degrees apart by
            // list index.
            var directionAngle = 360f / _bulletCount * i;
            var progress = Mathf.Clamp01(elapsed / ChargeTime);
            // Squaring eases in: with ChargeTime 2 and speed 1, at 1 s the extra turn is 0.25 ×
            // 360 = 90 degrees, and at 2 s it is a full 360.
            var smoothProgress = progress * progress;
            var finalAngle = 360f * _screwRotationSpeed * smoothProgress + directionAngle;
            // (sin(-a), cos(-a)) puts angle 0 straight up and turns counterclockwise as the angle
            // grows, so 90 degrees points left.
            _additiveRotateAnimatedPositions[i] = new Vector2(
                Mathf.Sin(-finalAngle * Mathf.Deg2Rad),
                Mathf.Cos(-finalAngle * Mathf.Deg2Rad)
            ) * _projectileOffset;

            // 최종 회전 적용
            _floatingProjectileList[i].transform.position = _additiveAnimatedPositions[i] +
                                                            _additiveRotateAnimatedPositions[i] +
                                                            (Vector2)_shotTransform.position;
        }
    }

    public virtual void OnAttackStart()
    {
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        
        StopSkill();
    }

    public override void StopSkill()
    {
        // Runs on all clients, host included, so any floating projectiles still listed return to
        // the pool before the base stop logic.
        RpcReleaseAllProjectiles();
        
        base.StopSkill();
    }

    [ClientRpc]
    private void RpcReleaseAllProjectiles()
    {
        _animationCancellationTokenSource?.Cancel();
        for (var i = 0; i < _floatingProjectileList.Count; i++)
            PoolManager.Release(_floatingProjectileList[i]);
        _floatingProjectileList.Clear();
        _additiveAnimatedPositions.Clear();
        _additiveRotateAnimatedPositions.Clear();
        _projectileStartTimes.Clear();
    }

    public float GetAttackDuration()
    {
        // Each round costs its charge plus its end delay: (2 + 0.2) × 3 = 6.6 s with the defaults.
        return (_chargeTime + _attackEndDelay) * _divideShotCount;
    }

    private async UniTask StartChargingAnimation()
    {
        // All projectiles share this start for the spiral, while each also records its own spawn
        // time for shake.
        _startCommonTime = Time.time;
        
        foreach (var direction in _directions)
        {
            // Initial spot from the firing direction; Update replaces it with the spiral position
            // on its next run.
            var pos = (Vector2)_shotTransform.position + direction * _projectileOffset;
            var obj = PoolManager.Get(_projectilePrefab, pos, Quaternion.identity);
            _floatingProjectileList.Add(obj);
            _additiveAnimatedPositions.Add(Vector2.zero);
            _additiveRotateAnimatedPositions.Add(Vector2.zero);
            _projectileStartTimes.Add(Time.time);
            // With _rotateTimeRatio 0.5, 2s and 6 bullets, the gap is 2/7 × 0.5 ≈ 0.14s, so all
            // spawn in the first half of the charge. The rest of _chargeTime is waited out after
            // this loop.
            await UniTask.Delay(TimeSpan.FromSeconds(ChargeTime / (_bulletCount + 1) * _rotateTimeRatio), cancellationToken: _animationCancellationTokenSource?.Token ?? default);
        }

        // Tops up the wait so the charge ends _chargeTime after it began; if the spawns already
        // took longer, there is no extra wait.
        var remaining = _startCommonTime + ChargeTime - Time.time;
        if (remaining > 0f)
            await UniTask.Delay(TimeSpan.FromSeconds(remaining), cancellationToken: _animationCancellationTokenSource?.Token ?? default);
    }

    private void ShotBullet(Vector2 direction)
    {
        // Bullets start at the shot point and aim 90 degrees counterclockwise from their
        // direction, so +x aims toward +y.
        var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet( _shotTransform.position,
            _shotTransform.position + Quaternion.Euler(0, 0, 90) * direction.normalized,
            BulletType.ScrewBullet,
            SkillScale,
            _bulletSpeed,
            new AttackEventBuilder(CurrentEntity, GetDamage).SetKnockBackTime(0).CalculateCritical(CurrentEntity)
                .Build());

        // Only a ScrewBullet gets MinRadius, set to the same radius the floating projectiles
        // circled at.
        if (bullet is ScrewBullet screwBullet)
            screwBullet.MinRadius = _projectileOffset;
    }

    [ClientRpc]
    private void RemoveFloatingProjectile(int index)
    {
        // Ignores an index past the end, such as a call arriving after the list is already empty.
        if (_floatingProjectileList.Count <= index) return;

        var projectile = _floatingProjectileList[index];
        _floatingProjectileList.RemoveAt(index);
        _additiveAnimatedPositions.RemoveAt(index);
        _additiveRotateAnimatedPositions.RemoveAt(index);
        _projectileStartTimes.RemoveAt(index);
        PoolManager.Release(projectile);
    }
}
