/*
 * A boss skill that charges up and then fires a ring of evenly spaced bullets from a shot point,
 * optionally split into several timed volleys. The server's Skill shows a warning and sends
 * RpcChargeAnimation so remote clients run the same ChargeAndShotAttack locally, then runs it
 * itself. The charge spawns pooled floating projectiles one at a time, and Update bobs and shakes
 * them around the shot point. Each volley then hides its floating projectiles and creates real
 * bullets through BulletManager. A shared cancellation source ends the waits and stops Update's
 * positioning, and StopSkill releases the pooled objects on every client.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Data.Field;
using Mirror;
using UnityEngine;

public class BossSkill_ProjectileStarAttack : BossSkillHolder, ISkrrBossSkill
{
    [SerializeField] private float _chargeTime = 2f;
    /// <summary>
    /// Number of ring directions; GenerateDirections spreads them over 360 degrees, so 6 gives
    /// 60-degree steps.
    /// </summary>
    [SerializeField] private int _bulletCount = 6;
    [SerializeField] private float _attackEndDelay = 0.2f;
    [SerializeField] private float _floatSpeed = 5f;
    [SerializeField] private float _floatAmplitude = 0.2f;
    [SerializeField] private float _projectileOffset = 1f;
    [SerializeField] private Transform _shotTransform;
    [SerializeField] private float _maxShakeStrength = 0.1f; // 최대 흔들림 강도
    
    [SerializeField] private GameObject _projectilePrefab;

    /// <summary>
    /// Number of volleys; direction index k fires in volley k % _divideShotCount, because spawning
    /// and firing both use the index i + x * _divideShotCount.
    /// </summary>
    [SerializeField] private int _divideShotCount = 1;
    [SerializeField] private float _divideShotTime = 0.2f;
    
    [SerializeField] private BulletType _bulletType = BulletType.WitchBullet;
    [SerializeField] private float _bulletSpeed = 8f;
    
    /// <summary>
    /// Floating projectile state is keyed by direction index, so hiding one projectile leaves the
    /// others in their own slots.
    /// </summary>
    private Dictionary<int, GameObject> _floatingProjectileDict = new Dictionary<int, GameObject>();
    private List<Vector2> _directions = new List<Vector2>();
    private Dictionary<int, float> _projectileStartTimes = new Dictionary<int, float>();
    private Dictionary<int, Vector2> _additiveAnimatedPositions = new Dictionary<int, Vector2>();
    /// <summary>
    /// Linked to destroyCancellationToken; Update moves the floating projectiles only while this
    /// exists and is not cancelled.
    /// </summary>
    private CancellationTokenSource _animationCancellationTokenSource;
    
    private static readonly int ChargeHash = Animator.StringToHash("Charge");
    private static readonly int FireHash = Animator.StringToHash("Fire");

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        GenerateDirections();
    }

    /// <summary>
    /// Builds unit vectors starting at +x and turning counterclockwise, so 6 bullets give 0, 60,
    /// ..., 300 degrees; clearing first keeps a repeated call from appending a second ring.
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
        // Runs on all clients, host included, so the charge is cancelled and pooled projectiles
        // are returned before the base stop logic.
        RpcCancelChargeAnimation();
        
        base.StopSkill();
    }

    [ClientRpc]
    private void RpcCancelChargeAnimation()
    {
        _animationCancellationTokenSource?.Cancel();
        foreach (var projectile in _floatingProjectileDict.Values)
            PoolManager.Release(projectile);

        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.InvisibleWarning,
            gameObject.transform.position,
            gameObject.transform.position,
            _chargeTime,
            10f);

        OnAttackStart();
        // Remote clients replay the charge locally; the host skips the RPC body because the next
        // line already drives it.
        RpcChargeAnimation();
        await ChargeAndShotAttack();

        
        // Only the server waits out the end delay and ends the attack.
        if (NetworkServer.active == false)
            return;

        await UniTask.Delay(TimeSpan.FromSeconds(_attackEndDelay),
            cancellationToken: cancellationToken);
        OnAttackEnd();
    }

    [ClientRpc]
    private void RpcChargeAnimation()
    {
        if (NetworkServer.active)
            return;
        
        // Builds directions if this instance has none yet, so client indices match the server's.
        if (_directions.Count == 0)
            GenerateDirections();
        
        ChargeAndShotAttack().Forget();
    }

    private async UniTask ChargeAndShotAttack()
    {
        if (NetworkServer.active)
            BossAnimator.SetTrigger(ChargeHash);
        
        // A new source per run; linking it to destroyCancellationToken also stops the waits when
        // the object is destroyed.
        _animationCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        await StartChargingAnimation();
        
        if (NetworkServer.active)
            BossAnimator.SetTrigger(FireHash);

        for (var i = 0; i < _divideShotCount; i++)
        {
            // Integer division: with 6 bullets and 2 volleys, volley 0 fires indices 0, 2, 4 and
            // volley 1 fires 1, 3, 5; with 7 bullets, index 6 is in no volley.
            for (var x = 0; x < _directions.Count / _divideShotCount; x++)
            {
                // The server hides the floating projectile on all clients by RPC, then spawns the
                // real bullet in that direction.
                if (NetworkServer.active)
                    RemoveFloatingProjectile(i + x * _divideShotCount);
                
                if (NetworkServer.active)
                    ShotBullet(_directions[i + x * _divideShotCount]);
            }
            // This wait also follows the last volley, so the attack lasts about _divideShotTime
            // longer after the final shot.
            await UniTask.WaitForSeconds(_divideShotTime, cancellationToken: _animationCancellationTokenSource.Token);
        }

        // Cancelling stops Update from moving the now-hidden projectiles; they stay out of the
        // pool until StopSkill releases them.
        _animationCancellationTokenSource.Cancel();
    }

    public float GetAttackDuration()
    {
        // Charge plus one wait per volley, so 2 + 0.2 × 1 = 2.2 s with the defaults.
        return _chargeTime + _divideShotTime * _divideShotCount;
    }

    private async UniTask StartChargingAnimation()
    {
        // Clears leftovers so the Add calls below cannot hit duplicate keys.
        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();

        for (var i = 0; i < _divideShotCount; i++)
        {
            for (var j = 0; j < _directions.Count / _divideShotCount; j++)
            {
                var index = i + j * _divideShotCount;
                // Relative to the world origin; Update moves it to the shot point on its next run.
                var pos = _directions[index] * _projectileOffset;
                var obj = PoolManager.Get(_projectilePrefab, pos, Quaternion.identity);
                _floatingProjectileDict.Add(index, obj);
                _additiveAnimatedPositions.Add(index, Vector2.zero);
                _projectileStartTimes.Add(index, Time.time);
                // Each spawn waits _chargeTime / (_bulletCount + 1): 2 s and 6 bullets give about
                // 0.29 s each, about 1.71 s in total.
                await UniTask.Delay(TimeSpan.FromSeconds(_chargeTime / (_bulletCount + 1)), cancellationToken: _animationCancellationTokenSource.Token);
            }
        }
    }

    protected override void Update()
    {
        base.Update();
        
        UpdateAllProjectilePositions();
    }

    private void UpdateAllProjectilePositions()
    {
        // Does nothing before a charge starts or after its source is cancelled.
        if (_animationCancellationTokenSource is not { IsCancellationRequested: false })
            return;

        foreach (var index in _floatingProjectileDict.Keys)
        {
            if (_additiveAnimatedPositions.TryGetValue(index, out var currentPositionOffset) &&
                _projectileStartTimes.TryGetValue(index, out var startTime))
            {
                // The bob uses the shared Time.time, so all projectiles move up and down in phase.
                var floatOffset = Mathf.Sin(Time.time * _floatSpeed) * _floatAmplitude;
                // Shake grows from 0 to _maxShakeStrength over _chargeTime after each projectile's
                // own spawn; Lerp clamps, so it stays at the maximum afterwards.
                var shakeStrength = Mathf.Lerp(0f, _maxShakeStrength, (Time.time - startTime) / _chargeTime);
                var shake = new Vector3(
                    UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                    UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                    0
                );
                // Offset from the shot point: bob plus shake plus the ring position at
                // _projectileOffset.
                _additiveAnimatedPositions[index] = (Vector2)(new Vector3(0, floatOffset, 0) + shake + (Vector3)_directions[index] * _projectileOffset);
            }
            
            if (_floatingProjectileDict.TryGetValue(index, out var projectile))
            {
                projectile.transform.position = _additiveAnimatedPositions[index] + (Vector2)_shotTransform.position;
            }
        }
    }

    [Server]
    private void ShotBullet(Vector2 direction)
    {
        // The bullet starts one unit out from the shot point and aims one more unit along the same
        // direction.
        var pos = (Vector2)_shotTransform.position + direction.normalized;
        NetworkSingleton<BulletManager>.Instance.CreateBullet(pos,
            pos + direction.normalized,
            _bulletType,
            SkillScale,
            _bulletSpeed,
            new AttackEventBuilder(CurrentEntity, GetDamage).SetKnockBackTime(0).CalculateCritical(CurrentEntity)
                .Build());
    }

    [ClientRpc]
    private void RemoveFloatingProjectile(int index)
    {
        // Only deactivates the object; it stays in the dictionary until RpcCancelChargeAnimation
        // releases it.
        if (_floatingProjectileDict.TryGetValue(index, out var projectile) == false)
            return;

        projectile.SetActive(false);
    }
}
