/*
 * Runs a two-part boss attack. The boss walks to the world origin. A ring of floating orbs then
 * charges and fires as bullets in one or more waves, while three rounds of orbiting screw orbs
 * charge and fire as screw bullets at the same time. The server drives Skill and fires every
 * bullet, and RpcChargeAnimation makes each client run the same ChargeAndShotAttack sequence
 * locally so the orbs animate there too. Ring orbs live in dictionaries keyed by direction index
 * and screw orbs in index-aligned lists, and Update repositions both each frame while the shared
 * token is live.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_MiddleLegende2 : BossSkillHolder, ISkrrBossSkill
{
    /// <summary>
    /// Length of the ring charge: orb spawns are spaced by _chargeTime / _bulletCount, the shake
    /// ramps up over it, and the warning range lasts this long.
    /// </summary>
    [SerializeField] private float _chargeTime = 2.0f;
    [SerializeField] int _bulletCount = 6;
    [SerializeField] float _attackEndDelay = 0.2f;
    [SerializeField] float _floatSpeed = 5f;
    [SerializeField] float _floatAmplitude = 0.2f;
    [SerializeField] float _projectileOffset = 1f;
    [SerializeField] private float _maxShakeStrength = 0.1f;
    /// <summary>
    /// Number of waves; the ring is split into DivideCount bullets per wave, and the waves are
    /// fired _divideShotTime apart.
    /// </summary>
    [SerializeField] int _divideShotCount = 1;
    [SerializeField] float _divideShotTime = 0.2f;
    [SerializeField] private BulletType _bulletType = BulletType.WitchBullet;
    [SerializeField] private float _bulletSpeed = 4.0f;
    [SerializeField] private float _rotateRatio = 1.0f;
    
    [Header("스크류")]
    [SerializeField] private float _screwProjectileOffset = 1.5f;
    [SerializeField] private float _screwChargeTime = 2.0f;
    [SerializeField] private int _screwBulletCount = 6;
    [SerializeField] private float _screwRotationSpeed = 1f;
    [SerializeField] private float _rotateTimeRatio = 0.5f;


    [SerializeField] private Transform _shotTransform;
    [SerializeField] private GameObject _projectilePrefab;
    [SerializeField] private GameObject _screwProjectilePrefab;
    
    /// <summary>
    /// Screw orbs of the current round with their per-orb float offset, orbit offset and spawn
    /// time; these four lists stay index-aligned, so every add or removal must touch all four.
    /// </summary>
    private List<GameObject> _floatingProjectileList = new List<GameObject>();
    private List<Vector2> _additiveScrewRotateAnimatedPositions = new List<Vector2>();
    private List<Vector2> _additiveScrewAnimatedPositions = new List<Vector2>();
    private List<float> _screwProjectileStartTimes = new List<float>();

    /// <summary>
    /// Ring orb state keyed by direction index, not spawn order; these and
    /// _additiveAnimatedPositions are filled together in StartChargingAnimation.
    /// </summary>
    private Dictionary<int, float> _projectileStartTimes = new Dictionary<int, float>();
    private Dictionary<int, GameObject> _floatingProjectileDict = new Dictionary<int, GameObject>();

    private List<Vector2> _directions = new List<Vector2>();
    private List<Vector2> _screwDirections = new List<Vector2>();

    private SkrrBoss _skrrBoss;
    [SerializeField] private bool isGroggySkill = true;

    /// <summary>
    /// A null _skrrBoss counts as false, so only isAwakenOnlySkill can make the skill attackable
    /// then.
    /// </summary>
    public override bool IsAttackable => _skrrBoss?.IsFastFxxkBoi == true || isAwakenOnlySkill;
    /// <summary>
    /// Bullets per wave, using integer division: 6 directions and 2 waves give 3, and 6 directions
    /// and 4 waves give 1; Max keeps the result at least 1 for the modulo in GetDirection and
    /// AnimateCountToIndex.
    /// </summary>
    private int DivideCount => Mathf.Max(1, _directions.Count / _divideShotCount);

    private static readonly int ChargeHash = Animator.StringToHash("Charge");
    private static readonly int FireHash = Animator.StringToHash("Fire");
    
    private Dictionary<int, Vector2> _additiveAnimatedPositions = new Dictionary<int, Vector2>();
    
    private float _startScrewTime = 0;
    /// <summary>
    /// Recreated by each ChargeAndShotAttack; Update, the charge loops and every delay read it, so
    /// null or cancelled means nothing is animating.
    /// </summary>
    private CancellationTokenSource _animationCancellationTokenSource;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _skrrBoss = bossBase as SkrrBoss;
        // Directions must exist before GetDirection is called from Update or ChargeAndShotAttack.
        GenerateDirections();
    }

    /// <summary>
    /// Builds evenly spaced unit vectors, counter-clockwise from +x, for both the ring and the
    /// screw; with 6 bullets the step is 60°, giving 0°, 60°, up to 300°.
    /// </summary>
    private void GenerateDirections()
    {
        _directions.Clear();
        float angleStep = 360f / _bulletCount;

        for (int i = 0; i < _bulletCount; i++)
        {
            float angle = i * angleStep;
            Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            _directions.Add(direction);
        }
        
        _screwDirections.Clear();
        angleStep = 360f / _screwBulletCount;

        for (int i = 0; i < _screwBulletCount; i++)
        {
            float angle = i * angleStep;
            Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            _screwDirections.Add(direction);
        }
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    /// <summary>
    /// OnAttackEnd also comes through here, so client orbs are cleared before the base stop logic
    /// runs.
    /// </summary>
    public override void StopSkill()
    {
        RpcCancelChargeAnimation();
        base.StopSkill();
    }

    /// <summary>
    /// Cancelling first stops Update from moving orbs and ends any charge loop waiting on the
    /// token. Every ring and screw orb is then returned to the pool and all state is cleared, so a
    /// second call finds nothing to release.
    /// </summary>
    [ClientRpc]
    private void RpcCancelChargeAnimation()
    {
        _animationCancellationTokenSource?.Cancel();

        foreach (var projectile in _floatingProjectileDict.Values)
        {
            PoolManager.Release(projectile);
        }

        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();

        for(var index = 0; index < _floatingProjectileList.Count; index++)
        {
            var projectile = _floatingProjectileList[index];
            PoolManager.Release(projectile);
        }

        _floatingProjectileList.Clear();
        _additiveScrewAnimatedPositions.Clear();
        _additiveScrewRotateAnimatedPositions.Clear();
        _screwProjectileStartTimes.Clear();
    }

    /// <summary>
    /// Server flow: walk to the origin, charge and fire, wait _attackEndDelay, clear the orbs, then
    /// either send the boss into groggy or stop the skill.
    /// </summary>
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetBool(BossMove.IsMove, true);
        Vector2 targetPosition = Vector2.zero;

        float distance = Vector2.Distance(transform.position, targetPosition);
        // Move time grows with both distance and MoveSpeed: 6 units at MoveSpeed 1 take 6 * 1 / 6
        // = 1 second.
        float moveDuration = distance * CurrentEntity.Stat.MoveSpeed.Value / 6f;
        BossMove.MoveToTarget(targetPosition, moveDuration, Ease.Linear);
        BossWatch.SetWatchDir(targetPosition - (Vector2)BossBase.transform.position, 0, Ease.Linear);
        
        await UniTask.WaitForSeconds(moveDuration, cancellationToken: cancellationToken);

        BossAnimator.SetBool(BossMove.IsMove, false);
        OnAttackStart();
        RpcChargeAnimation();
        WarningRangeManager.Instance.GetWarningRange(WarningType.InvisibleWarning, transform.position, transform.position, _chargeTime, 10f, true, 0.5f);

        // Not given the skill token; this part runs on its own source, linked to the object's
        // destroy token.
        await ChargeAndShotAttack();
        
        await UniTask.Delay(System.TimeSpan.FromSeconds(_attackEndDelay), cancellationToken: cancellationToken);
        
        RpcCancelChargeAnimation();
        
        if (isGroggySkill)
        {
            BossBase.GoGoGroggy();
        }
        else
        {
            StopSkill();
        }
    }

    [ClientRpc]
    private void RpcChargeAnimation()
    {
        // The server already runs ChargeAndShotAttack from Skill, so only pure clients start a
        // local copy, and their NetworkServer.active checks skip all firing.
        if (NetworkServer.active)
            return;
        
        // Fills the directions on a client instance where Init has not done so.
        if (_directions.Count == 0)
            GenerateDirections();

        ChargeAndShotAttack().Forget();
    }

    /// <summary>
    /// Three screw rounds. Each round spawns its orbs over time and waits _screwChargeTime. The
    /// server then sends a removal of orb 0 once per direction, emptying the round front to back,
    /// and fires one screw bullet per direction.
    /// </summary>
    private async UniTask ChargeAndScrewShotAttack()
    {
        int charge = 0;
        while (charge < 3)
        {
            StartScrewChargingAnimation().Forget();
            await UniTask.Delay(System.TimeSpan.FromSeconds(_screwChargeTime), cancellationToken: _animationCancellationTokenSource?.Token ?? default);

            for (int i = 0; i < _screwDirections.Count; i++)
            {
                if (NetworkServer.active)
                {
                    RemoveScrewFloatingProjectile(0);    
                }

                if (NetworkServer.active)
                {
                    ShotScrewBullet(_screwDirections[i]);
                }
            }

            charge++;
        }
    }

    /// <summary>
    /// Maps a direction index to a ring direction, rotated within its wave by _rotateRatio. With 6
    /// directions, DivideCount 3 and ratio 0.5, index 4 has remain 1 and roundIndex 3, giving
    /// directions[(3 + 0) % 6] = directions[3]. With ratio 1, every index maps to itself.
    /// </summary>
    Vector2 GetDirection(int index)
    {
        int remain = index % DivideCount;
        int roundIndex = index - remain;

        return _directions[(roundIndex + (int)(remain * _rotateRatio)) % _directions.Count];
    }

    private async UniTask ChargeAndShotAttack()
    {
        if (NetworkServer.active)
            BossAnimator.SetTrigger(ChargeHash);

        // A single token source is shared by both charge loops, the screw rounds and the Update
        // position logic. It is cancelled once the last wave and the screw rounds have both ended.
        _animationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        var screwTask = ChargeAndScrewShotAttack();
        await StartChargingAnimation();
        
        if (NetworkServer.active)
            BossAnimator.SetTrigger(FireHash); 
        
        // Wave j fires every _divideShotCount-th index starting at j: with 6 directions and 2
        // waves, wave 0 fires 0, 2, 4 and wave 1 fires 1, 3, 5, each orb hidden just before its
        // bullet.
        for (int j = 0; j < _divideShotCount; j++)
        {
            for (int i = 0; i < DivideCount; i++)
            {
                int index = j + i * _divideShotCount;
                if (NetworkServer.active)
                {
                    RemoveFloatingProjectile(index);    
                }

                if (NetworkServer.active)
                {
                    ShotBullet(GetDirection(index));
                }
            }
            
            await UniTask.Delay(System.TimeSpan.FromSeconds(_divideShotTime), cancellationToken: _animationCancellationTokenSource?.Token ?? default);
        }
        
        // The screw rounds are awaited first, so they all fire before the shared token is cancelled.
        await screwTask;
        _animationCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Uses the same move formula as Skill, plus charge, waves, end delay and three screw charges;
    /// a 1 s move with the default fields gives 1 + 2 + 0.2 + 0.2 + 6 = 9.4 s.
    /// </summary>
    public float GetAttackDuration()
    {
        Vector2 targetPosition = Vector2.zero;
        float distance = Vector2.Distance(transform.position, targetPosition);
        float moveDuration = distance * CurrentEntity.Stat.MoveSpeed.Value / 6f;
        return moveDuration + _chargeTime + _divideShotCount * _divideShotTime + _attackEndDelay + _screwChargeTime * 3;
    }

    protected override void Update()
    {
        base.Update();
        UpdateAllProjectilePositions();
        UpdateAllScrewProjectilePositions();
    }

    private void UpdateAllProjectilePositions()
    {
        // Skipped while no token source exists or after it is cancelled, so the orbs only move
        // during an attack.
        if (_animationCancellationTokenSource?.Token.IsCancellationRequested == false)
        {
            foreach (var index in _floatingProjectileDict.Keys)
            {
                if(_additiveAnimatedPositions.TryGetValue(index, out var animatedPosition)
                   && _projectileStartTimes.TryGetValue(index, out var start))
                {
                    // 흔들림 효과 추가
                    float floatOffset = Mathf.Sin(Time.time * _floatSpeed) * _floatAmplitude;
                    // Shake amplitude ramps from 0 at this orb's spawn to _maxShakeStrength after
                    // _chargeTime; Lerp clamps t, so it then stays at the maximum.
                    float shakeStrength = Mathf.Lerp(0, _maxShakeStrength, (Time.time - start) / _chargeTime);
                    Vector3 shakeOffset = new Vector3(Random.Range(-shakeStrength, shakeStrength), Random.Range(-shakeStrength, shakeStrength), 0);
                    // Stored relative to _shotTransform, so the ring follows the boss while it
                    // charges.
                    _additiveAnimatedPositions[index] = new Vector3(0, floatOffset, 0) + shakeOffset + (Vector3)(GetDirection(index) * _projectileOffset);
                }

                if (_floatingProjectileDict.TryGetValue(index, out var proj))
                {
                    proj.transform.position = _additiveAnimatedPositions[index] + (Vector2)_shotTransform.position;
                }
            }
        }
    }

    private void UpdateAllScrewProjectilePositions()
    {
        if (_animationCancellationTokenSource?.Token.IsCancellationRequested == false)
        {
            // _startScrewTime is reset at the start of each round, so rotation restarts every
            // round while the shake uses each orb's own spawn time.
            float startTime = _startScrewTime;
            float current = Time.time;
            for (int index = 0; index < _floatingProjectileList.Count; index++)
            {
                // Stops at the shortest of the parallel lists so indexing never runs past any of
                // them.
                if (index >= _additiveScrewAnimatedPositions.Count 
                    || index >= _additiveScrewRotateAnimatedPositions.Count
                    || index >= _screwProjectileStartTimes.Count)
                    break;

                var start = _screwProjectileStartTimes[index];
                
                float floatOffset = Mathf.Sin(current * _floatSpeed) * _floatAmplitude;
                float shakeStrength = Mathf.Lerp(0, _maxShakeStrength, (current - start) / _screwChargeTime);
                Vector3 shakeOffset = new Vector3(Random.Range(-shakeStrength, shakeStrength), Random.Range(-shakeStrength, shakeStrength), 0);
                _additiveScrewAnimatedPositions[index] = new Vector3(0, floatOffset, 0) + shakeOffset;
                
                float chargeTime = current - startTime;
                float angleStep = 360f / _screwBulletCount * index;
                float t = Mathf.Clamp01(chargeTime / _screwChargeTime);
                // The angle eases in quadratically and stops once t reaches 1: with
                // _screwRotationSpeed 1, orbs turn a quarter circle (90°) by half the charge and a
                // full circle by its end, and the index step keeps them evenly spaced.
                float currentAngle = 360f * _screwRotationSpeed * t * t + angleStep;
                // (sin(-a), cos(-a)) puts angle 0 directly above the shot point and moves
                // counter-clockwise as the angle grows: 90° lands on the left.
                _additiveScrewRotateAnimatedPositions[index] = new Vector2(
                    Mathf.Sin(-currentAngle * Mathf.Deg2Rad) * _screwProjectileOffset,
                    Mathf.Cos(-currentAngle * Mathf.Deg2Rad) * _screwProjectileOffset);
                
                _floatingProjectileList[index].transform.position =
                    _additiveScrewAnimatedPositions[index] + 
                    _additiveScrewRotateAnimatedPositions[index] + 
                    (Vector2)_shotTransform.position;
                
            }
        }
    }

    /// <summary>
    /// Fire-and-forget; adds one orb per direction to all four lists together, spaced by
    /// _screwChargeTime / (_screwBulletCount + 1) * _rotateTimeRatio; the defaults give 2 / 7 * 0.5
    /// ≈ 0.14 s, so six orbs appear within about 0.86 s.
    /// </summary>
    private async UniTaskVoid StartScrewChargingAnimation()
    {
        _startScrewTime = Time.time;
        foreach (var dir in _screwDirections)
        {
            Vector2 position = (Vector2)_shotTransform.position + dir * _screwProjectileOffset;
            GameObject projectile = PoolManager.Get(_screwProjectilePrefab, position, Quaternion.identity);
            _floatingProjectileList.Add(projectile);
            _additiveScrewAnimatedPositions.Add(Vector2.zero);
            _additiveScrewRotateAnimatedPositions.Add(Vector2.zero);
            _screwProjectileStartTimes.Add(Time.time);
            
            await UniTask.Delay(System.TimeSpan.FromSeconds(_screwChargeTime / (_screwBulletCount + 1) * _rotateTimeRatio), cancellationToken: _animationCancellationTokenSource?.Token ?? default);
        }
    }

    /// <summary>
    /// Spawns ring orbs at interval _chargeTime / _bulletCount, catching up at most three per frame
    /// after a long frame. It returns once animateCount reaches _bulletCount - 1. With 6 bullets
    /// and a 2 s charge, counts 1 to 4 appear about 0.33 s apart from the start, and it returns
    /// after about 1.33 s, when firing begins.
    /// </summary>
    private async UniTask StartChargingAnimation()
    {
        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();
        
        float interval = _chargeTime / _bulletCount;
        var start = Time.time;
        int animateCount = 0;
        
        while (_animationCancellationTokenSource?.Token.IsCancellationRequested == false)
        {
            int countInFrame = 0;
            float elapsed = Time.time - start;
            while (animateCount * interval < elapsed)
            {
                if (countInFrame > 2)
                    break;

                animateCount++;
                countInFrame++;

                if (animateCount >= _bulletCount - 1)
                    return;

                var index = AnimateCountToIndex(animateCount);
                Vector2 position = (Vector2)_shotTransform.position + (GetDirection(index) * _projectileOffset);

                GameObject projectile = PoolManager.Get(_projectilePrefab, position, Quaternion.identity);
                
                _floatingProjectileDict.Add(index, projectile);
                _additiveAnimatedPositions.Add(index, Vector2.zero);
                _projectileStartTimes.Add(index, Time.time);
            }

            await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken: _animationCancellationTokenSource?.Token ?? default);
        }
    }

    /// <summary>
    /// Follows the wave order so orbs appear in the order they fire: with DivideCount 3 and 2
    /// waves, counts 0 to 5 map to 0, 2, 4, 1, 3, 5; count 4 gives 4 / 3 + (4 % 3) * 2 = 3.
    /// </summary>
    private int AnimateCountToIndex(int animateCount)
    {
        return animateCount / DivideCount + animateCount % DivideCount * _divideShotCount;
    }

    /// <summary>
    /// Spawns one unit out from the shot point along the direction and aims one further unit along
    /// it; damage is the skill's base times the entity's attack stat, with a critical roll and zero
    /// knockback time.
    /// </summary>
    [Server]
    private void ShotBullet(Vector2 direction)
    {
        Vector2 shotPos = (Vector2)_shotTransform.position + direction.normalized;
        var attackEvent = new AttackEventBuilder(CurrentEntity, Data.AttackDamage * CurrentEntity.Stat.AttackDamage.Value)
            .SetKnockBackTime(0)
            .CalculateCritical(CurrentEntity)
            .Build();
        NetworkSingleton<BulletManager>.Instance.CreateBullet(shotPos, (shotPos) + direction.normalized, _bulletType, SkillScale, _bulletSpeed, attackEvent);
    }

    /// <summary>
    /// Starts at the shot point, aimed 90° counter-clockwise from the direction, at speed 10; when
    /// the result is a ScrewBullet, its MinRadius is set to the orbit radius.
    /// </summary>
    [Server]
    private void ShotScrewBullet(Vector2 direction)
    {
        var attackEvent = new AttackEventBuilder(CurrentEntity, GetDamage)
            .SetKnockBackTime(0)
            .CalculateCritical(CurrentEntity)
            .Build();
        ScrewBullet screw = NetworkSingleton<BulletManager>.Instance.CreateBullet(_shotTransform.position, _shotTransform.position + Quaternion.Euler(0, 0, 90) * direction.normalized, BulletType.ScrewBullet, SkillScale, 10f, attackEvent) as ScrewBullet;
        if (screw != null)
        {
            screw.MinRadius = _screwProjectileOffset;
        }
    }

    /// <summary>
    /// Only hides the orb; it stays in the dictionary until RpcCancelChargeAnimation returns it to
    /// the pool.
    /// </summary>
    [ClientRpc]
    private void RemoveFloatingProjectile(int index)
    {
        if (!_floatingProjectileDict.TryGetValue(index, out var projectile))
            return;
        
        projectile.SetActive(false);
    }
    
    /// <summary>
    /// Removes the entry at index from all four parallel lists so Update stays aligned, then
    /// releases the orb; an index past the end is ignored.
    /// </summary>
    [ClientRpc]
    private void RemoveScrewFloatingProjectile(int index)
    {
        if(_floatingProjectileList.Count <= index)
            return;

        var projectile = _floatingProjectileList[index];
        _floatingProjectileList.RemoveAt(index);
        _additiveScrewAnimatedPositions.RemoveAt(index);
        _additiveScrewRotateAnimatedPositions.RemoveAt(index);
        _screwProjectileStartTimes.RemoveAt(index);
        PoolManager.Release(projectile);
        projectile.SetActive(false);
    }
    
    /// <summary>
    /// Called on the server right after the boss reaches the origin and before the charge starts;
    /// empty here.
    /// </summary>
    public virtual void OnAttackStart()
    { }
}
