/*
 * Runs a boss attack that walks to the world origin, charges a ring of floating projectiles and
 * then fires bullets outward in one or more volleys. The server drives Skill, and
 * RpcChargeAnimation makes remote clients run the same ChargeAndShotAttack so they spawn and
 * animate their own floating projectiles. Firing indexes link the directions list, the three
 * index-keyed dictionaries and the spawn order. A linked cancellation source marks the charge as
 * live: Update positions projectiles only while it is uncancelled. RpcCancelChargeAnimation
 * returns the projectiles to the pool.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using NCalc;
using UnityEngine;
using System;
using Mirror;
using Random = UnityEngine.Random;

public class BossSkill_MiddleLegende : BossSkillHolder, ISkrrBossSkill
{
    [SerializeField] private float _chargeTime = 2f; // 차징 시간
    [SerializeField] private int _bulletCount = 6; // 탄환 개수
    [SerializeField] private Transform _shotTransform; // 발사 위치
    [SerializeField] private float _attackEndDelay = 0.2f; // 공격 끝나고 대기 시간
    [SerializeField] private float _floatSpeed = 5f; // 둥실둥실 속도
    [SerializeField] private float _floatAmplitude = 0.2f; // 둥실둥실 진폭
    [SerializeField] private float _projectileOffset = 1f; // 투사체가 캐릭터로부터 떨어진 거리
    [SerializeField] private float _maxShakeStrength = 0.1f; // 최대 떨림 세기
    [SerializeField] private int _divideShotCount = 1;
    [SerializeField] private float _divideShotTime = 0.2f;
    [SerializeField] private BulletType _bulletType = BulletType.WitchBullet;
    [SerializeField] private float _bulletSpeed = 4f;
    [SerializeField] private GameObject _projectilePrefab; // 등등 떠다니는 투사체 prefab

    /// <summary>
    /// Keyed by firing index; an entry is added here together with its entries in
    /// _additiveAnimatedPositions and _projectileStartTimes, and all three are cleared together.
    /// </summary>
    private Dictionary<int, GameObject> _floatingProjectileDict = new();
    private List<Vector2> _directions = new();
    
    [SerializeField] private float _rotateRatio = 1f;
    
    /// <summary>
    /// 투사체별 생성 시간
    /// </summary>
    private Dictionary<int, float> _projectileStartTimes = new Dictionary<int, float>();
    
    /// <summary>
    /// Update에서 적용되는 투사체 위치 변화
    /// </summary>
    private Dictionary<int, Vector2> _additiveAnimatedPositions = new Dictionary<int, Vector2>();
    private SkrrBoss _skrrBoss;
    private static readonly int ChargeHash = Animator.StringToHash("Charge");
    private static readonly int FireHash = Animator.StringToHash("Fire");
    private CancellationTokenSource _animationCancellationTokenSource;
    /// <summary>
    /// False when the boss is not a SkrrBoss, because the cast in Init then leaves _skrrBoss null.
    /// </summary>
    public override bool IsAttackable => _skrrBoss?.IsFastFxxkBoi == true;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        
        // The as-cast yields null for any other BossBase type.
        _skrrBoss = bossBase as SkrrBoss;
        GenerateDirections();
    }
    
    /// <summary>
    /// 전방향 발사 리스트 생성
    /// </summary>
    private void GenerateDirections()
    {
        // Angles run counter-clockwise from +x; with 6 bullets the step is 60 degrees, so index 0
        // points right and index 1 points at 60 degrees.
        _directions.Clear();
        float angleStep = 360f / _bulletCount;

        for (int i = 0; i < _bulletCount; i++)
        {
            float angle = i * angleStep;
            Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            _directions.Add(direction);
        }
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        // Routes through StopSkill, so ending the attack also sends the cancel RPC that clears the
        // floating projectiles.
        StopSkill();
    }


    public override void StopSkill()
    {
        RpcCancelChargeAnimation();
        base.StopSkill();
    }

    [ClientRpc]
    private void RpcCancelChargeAnimation()
    {
        // Cancelling first stops UpdateAllProjectilePositions from moving objects that are about
        // to be released.
        _animationCancellationTokenSource?.Cancel();
        foreach (var projectile in _floatingProjectileDict.Values)
        {
            PoolManager.Release(projectile);
        }
        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetBool(BossMove.IsMove, true);
        // 화면 중앙으로 이동
        Vector2 centerPosition = Vector2.zero;
        // This value is both the tween's duration and the wait, in seconds. For example, a
        // distance of 6 with MoveSpeed 1 gives 1.
        float moveDuration = Vector2.Distance(transform.position, centerPosition) * CurrentEntity.Stat.MoveSpeed.Value / 6;
        BossMove.MoveToTarget(centerPosition, moveDuration);
        BossWatch.SetWatchDir(centerPosition - (Vector2)BossBase.transform.position);
        
        await UniTask.WaitForSeconds(moveDuration, cancellationToken: cancellationToken);
        
        BossAnimator.SetBool(BossMove.IsMove, false);
               
        OnAttackStart();

        RpcChargeAnimation();
        
        // The invisible warning lasts exactly _chargeTime, the same span the floating projectiles
        // take to appear.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.InvisibleWarning, 
            this.transform.position,
            this.transform.position,
            _chargeTime,
            10, true);
        
        // Runs on its own linked token, not the skill token; it ends when its volleys finish or
        // when the cancel RPC fires.
        await ChargeAndShotAttack();

        
        await UniTask.Delay(TimeSpan.FromSeconds(_attackEndDelay), cancellationToken: cancellationToken);
        
        // Cleanup waits for _attackEndDelay, so the hidden projectiles stay pooled-out until then.
        RpcCancelChargeAnimation();
        
        BossBase.GoGoGroggy();
    }

    [ClientRpc]
    private void RpcChargeAnimation()
    {
        // The server already runs ChargeAndShotAttack from Skill, so a host must not start a
        // second copy.
        if (NetworkServer.active)
            return;

        // Regenerates the directions when the list is empty, because GetDirection and the volley
        // loop index into it.
        if (_directions.Count == 0)
        {
            GenerateDirections();
        }
        this.ChargeAndShotAttack().Forget();
    }

    /// <summary>
    /// 실제로 Shot 함수가 발동하는 index -> 방향 Vector 값 리턴
    /// </summary>
    private Vector2 GetDirection(int index)
    {
        // Remaps an index inside its volley by _rotateRatio. Example: 6 directions, 2 volleys
        // gives 3 per volley; index 4 has mod 1 and realIndex 3, so a ratio of 1 returns direction
        // 4.
        int divideShotCount = _directions.Count / _divideShotCount;
        int mod = index % divideShotCount;
        int realIndex = index - mod;
        return _directions[(realIndex + (int)(mod * _rotateRatio)) % _directions.Count];
    }

    private async UniTask ChargeAndShotAttack()
    {
        if (NetworkServer.active)
        {
            BossAnimator.SetTrigger(ChargeHash);
        }
        // Linked to the destroy token so that destroying the object also stops the charge loop.
        _animationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.destroyCancellationToken);
        await StartChargingAnimation();
        
        if (NetworkServer.active)
        {
            BossAnimator.SetTrigger(FireHash);
        }
        
        // Volley i fires indexes i, i + _divideShotCount, and so on. With 6 directions and 2
        // volleys, the first volley fires 0, 2, 4 and the second fires 1, 3, 5, with
        // _divideShotTime between them.
        for (int i = 0; i < _divideShotCount; i++)
        {
            for (int j = 0; j < _directions.Count / _divideShotCount; j++)
            {
                int index = i + j * _divideShotCount;
                // Only the server sends the hide RPC and creates bullets; clients just wait
                // through the same delays.
                if (NetworkServer.active)
                {
                    RemoveFloatingProjectile(index);
                }

                if (NetworkServer.active)
                {
                    ShotBullet(GetDirection(index));
                }
            }
            await UniTask.Delay(TimeSpan.FromSeconds(_divideShotTime), cancellationToken: _animationCancellationTokenSource.Token);
        }
        
        // Stops per-frame positioning; the objects stay in place until RpcCancelChargeAnimation
        // releases them.
        _animationCancellationTokenSource.Cancel();
    }
    
    public float GetAttackDuration()
    {
        Vector2 centerPosition = Vector2.zero;
        // Adds the same move time Skill computes to the charge time, the volley delays and the end
        // delay.
        return Vector2.Distance(transform.position, centerPosition) * CurrentEntity.Stat.MoveSpeed.Value / 6
               + _chargeTime + _divideShotCount * _divideShotTime + _attackEndDelay;
    }
    protected override void Update()
    {
        base.Update();

        UpdateAllProjectilePositions();
    }

    /// <summary>
    /// 실제 존재하는 모든 투사체 위치 업데이트
    /// </summary>
    private void UpdateAllProjectilePositions()
    {
        // A null source makes the comparison false, so nothing moves before the first charge
        // starts.
        if (_animationCancellationTokenSource?.Token.IsCancellationRequested == false)
        {
            foreach (var index in _floatingProjectileDict.Keys)
            {
                if (_additiveAnimatedPositions.TryGetValue(index, out var cachedAddPos)
                    && _projectileStartTimes.TryGetValue(index, out var start))
                {
                    // 둥실둥실 효과 계산
                    float floatOffset = Mathf.Sin(Time.time * _floatSpeed) * _floatAmplitude;
                    // 떨림 효과 계산
                    float shakeStrength = Mathf.Lerp(0, _maxShakeStrength, (Time.time - start) / _chargeTime);
                    Vector3 shakeOffset = new Vector3(
                        UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                        UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                        0
                    );
                    // 캐릭터로부터 projectileOffset 만큼 떨어진 위치에서 떨림과 둥실둥실 효과 추가
                    _additiveAnimatedPositions[index] = new Vector3(0, floatOffset, 0) + shakeOffset + (Vector3)GetDirection(index) * _projectileOffset;
                }

                if (_floatingProjectileDict.TryGetValue(index, out var projectile))
                {
                    projectile.transform.position = _additiveAnimatedPositions[index] + (Vector2)_shotTransform.position;
                }
            }
            
        }
    }
    
    /// <summary>
    /// 차징 시작 : 차징 시간 동안 FloatingProjectile 순차 생성
    /// </summary>
    private async UniTask StartChargingAnimation()
    {
        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();
        // Spawns are spaced evenly across the charge. Example: 2 seconds and 6 bullets gives one
        // spawn about every 0.333 seconds.
        float unitTime = _chargeTime / _bulletCount; 
        float startTime = Time.time;
        int currentIndex = 0;
        
        while (_animationCancellationTokenSource?.Token.IsCancellationRequested == false)
        {
            int count = 0;
            float elapsedTime = Time.time - startTime;
            // The post-increment lets count take the values 0, 1 and 2, so at most three
            // projectiles spawn per frame when a long frame falls behind schedule.
            while (currentIndex < _bulletCount && currentIndex * unitTime < elapsedTime && count++ <= 2)
            {
                // The index is raised after each spawn, and spawning stops once every index from 0
                // to _bulletCount - 1 has appeared.
                var animateIndex = AnimateCountToIndex(currentIndex++);
                Vector2 spawnPosition = (Vector2)_shotTransform.position + GetDirection(animateIndex) * _projectileOffset;
                GameObject projectile = PoolManager.Get(_projectilePrefab, spawnPosition, Quaternion.identity);
                _floatingProjectileDict.Add(animateIndex, projectile);
                _additiveAnimatedPositions.Add(animateIndex, Vector2.zero);
                _projectileStartTimes.Add(animateIndex, Time.time);
            }

            // Returns only after every projectile exists and the full charge time has passed, even
            // if the spawns finished earlier.
            if (currentIndex >= _bulletCount && elapsedTime >= _chargeTime)
            {
                return;
            }
            
            await UniTask.Yield(_animationCancellationTokenSource.Token);
        }
    }
    
    /// <summary>
    /// 애니메이션 순서와 발동 순서가 다름을 보정
    /// </summary>
    private int AnimateCountToIndex(int animateCount)
    {
        // Converts spawn order into firing index so projectiles appear in the order they fire.
        // With 6 directions and 2 volleys, counts 0 to 5 map to 0, 2, 4, 1, 3, 5.
        return animateCount / (_directions.Count / _divideShotCount) +
               (animateCount % (_directions.Count / _divideShotCount)) * _divideShotCount;
    }

    [Server]
    private void ShotBullet(Vector2 direction)
    {
        // 실제 탄환 발사
        Vector2 shotPosition = (Vector2)_shotTransform.position + direction.normalized;

        AttackEvent attackEvent = new AttackEventBuilder(CurrentEntity, this.Data.AttackDamage * CurrentEntity.Stat.AttackDamage.Value)
            .SetKnockBackTime(0)
            .CalculateCritical(CurrentEntity)
            .Build();
            
        // The second point lies one further unit along the direction, which gives the bullet its
        // heading.
        NetworkSingleton<BulletManager>.Instance.CreateBullet(shotPosition, shotPosition + direction.normalized, _bulletType, SkillScale, _bulletSpeed, attackEvent);
    }
    
    [ClientRpc]
    private void RemoveFloatingProjectile(int index)
    {
        if (!_floatingProjectileDict.TryGetValue(index, out var projectile))
        {
            return;
        }
        // The projectile is only deactivated; its dictionary entry stays until
        // RpcCancelChargeAnimation releases it to the pool.
        projectile.SetActive(false);
    }
    
    public virtual void OnAttackStart()
    {
        
    }
}
