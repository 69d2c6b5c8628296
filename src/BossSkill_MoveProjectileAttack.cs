using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using Unity.Mathematics;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif
using Random = UnityEngine.Random;

public class BossSkill_MoveProjectileAttack : BossSkillHolder, ISkrrBossSkill
{
    [SerializeField] private Transform _shotTransform;
    [SerializeField] private GameObject _projectilePrefab;
    private static readonly int ChargeHash = Animator.StringToHash("Charge");
    private static readonly int FireHash = Animator.StringToHash("Fire");
    [SerializeField] private float _boundDistance = 4f;
    [SerializeField] private float _chargeTime = 2f;
    [SerializeField] private int _bulletCount = 6;
    [SerializeField] private float _attackEndDelay = 0.2f;
    [SerializeField] private float _floatSpeed = 5f;
    [SerializeField] private float _floatAmplitude = 0.2f;
    [SerializeField] private float _projectileOffset = 1f;
    [SerializeField] private float _maxShakeStrength = 0.1f;
    [SerializeField] private int _divideShotCount = 1;
    [SerializeField] private float _divideShotTime = 0.2f;
    [SerializeField] private BulletType _bulletType = BulletType.WitchBullet;
    [SerializeField] private float _bulletSpeed = 4f;

    private Dictionary<int, GameObject> _floatingProjectileDict = new Dictionary<int, GameObject>();
    private List<Vector2> _directions = new List<Vector2>();
    private Dictionary<int, float> _projectileStartTimes = new Dictionary<int, float>();
    private Vector2 _attackTargetPos;
    private CancellationTokenSource _animationCancellationTokenSource;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        // Generate directions instead of syncing lists
        GenerateDirections();
    }

    private void GenerateDirections()
    {
        _directions.Clear();

        float anglePerBullet = 360f / _bulletCount;
        for (int i = 0; i < _bulletCount; i++)
        {
            float bulletAngle = i * anglePerBullet;
            Vector2 direction = new Vector2(
                Mathf.Cos(bulletAngle * Mathf.Deg2Rad),
                Mathf.Sin(bulletAngle * Mathf.Deg2Rad)
            );
            _directions.Add(direction);
        }
    }

    // ReSharper disable Unity.PerformanceAnalysis
    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    // ReSharper disable Unity.PerformanceAnalysis
    public override void StopSkill()
    {
        RpcCancelChargeAnimation();
        base.StopSkill();
    }

    [ClientRpc]
    private void RpcCancelChargeAnimation()
    {
        _animationCancellationTokenSource?.Cancel();
        foreach (GameObject projectile in _floatingProjectileDict.Values)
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

        Vector2 pos = GetAttackStartPos();
        pos -= pos.normalized * _boundDistance;

        float time = Vector2.Distance(pos, BossBase.transform.position) * _moveToVertexTime / 6f;
        Vector2 center = WorldBound.Collider2D.bounds.center;

        BossMove.MoveToTarget(pos, time);
        BossWatch.SetWatchDir(pos - (Vector2)BossBase.transform.position);

        await UniTask.WaitForSeconds(time, cancellationToken: cancellationToken);
        WarningRangeManager.Instance.GetWarningRange(WarningType.InvisibleWarning, transform.position,
            transform.position, _chargeTime, 10, true, 0.5f);

        _attackTargetPos = center - (pos - center);

        BossWatch.SetWatchDir(_attackTargetPos - (Vector2)BossBase.transform.position);
        BossAnimator.SetBool(BossMove.IsMove, false);

        OnAttackStart();
        RpcChargeAnimation();
        await ChargeAndShotAttack();

        await UniTask.Delay(TimeSpan.FromSeconds(_attackEndDelay), cancellationToken: cancellationToken);
        OnAttackEnd();
    }

    [ClientRpc]
    private void RpcChargeAnimation()
    {
        if (NetworkServer.active) return;
        if (_directions.Count == 0)
        {
            GenerateDirections();
        }

        ChargeAndShotAttack().Forget();
    }

    private async UniTask ChargeAndShotAttack()
    {
        if (NetworkServer.active)
        {
            BossAnimator.SetTrigger(ChargeHash);
        }

        _animationCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        await StartChargingAnimation();

        if (NetworkServer.active)
        {
            BossAnimator.SetTrigger(FireHash);
            BossMove.MoveToTarget(_attackTargetPos,
                _divideShotCount * _divideShotTime * (BossBase.CurrentPhase == 1 ? 1f : 0.7f));
        }


        for (int k = 0; k < _divideShotCount; k++)
        {
            for (int s = 0; s < _directions.Count / _divideShotCount; s++)
            {
                if (NetworkServer.active)
                {
                    RemoveFloatingProjectile(k + s * _divideShotCount);
                }

                if (NetworkServer.active)
                {
                    ShotBullet(_directions[k + s * _divideShotCount]);
                }
            }

            await UniTask.Delay(
                TimeSpan.FromSeconds(_divideShotTime * (BossBase.CurrentPhase == 1 ? 1f : 0.7f)),
                cancellationToken: _animationCancellationTokenSource.Token);
        }

        _animationCancellationTokenSource.Cancel();
    }

    public float GetAttackDuration()
    {
        Vector2 pos = GetAttackStartPos();
        pos -= pos.normalized * _boundDistance;
        return Vector2.Distance(pos, BossBase.transform.position) * _moveToVertexTime / 6f + _chargeTime +
               _divideShotCount * _divideShotTime *
               (BossBase.CurrentPhase == 1
                   ? 1f
                   : 0.7f) +
               _attackEndDelay;
    }

    private async UniTask StartChargingAnimation()
    {
        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();

        for (int j = 0; j < _divideShotCount; j++)
        {
            for (int i = 0; i < _directions.Count / _divideShotCount; i++)
            {
                int index = j + i * _divideShotCount;
                Vector2 projectileStartPos =
                    (Vector2)_shotTransform.position + _directions[index] * _projectileOffset;
                GameObject obj =
                    PoolManager.Get(_projectilePrefab, projectileStartPos, Quaternion.identity, null);
                _floatingProjectileDict.Add(index, obj);
                _additiveAnimatedPositions.Add(index, new Vector2(0, 0));
                _projectileStartTimes.Add(index, Time.time);
                await UniTask.Delay(TimeSpan.FromSeconds(_chargeTime / (_bulletCount + 1)),
                    cancellationToken: _animationCancellationTokenSource?.Token ?? CancellationToken.None);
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
        if (_animationCancellationTokenSource is { Token.IsCancellationRequested: false })
        {
            List<int> keys = new(_floatingProjectileDict.Keys);
            foreach (int key in keys)
            {
                if (_additiveAnimatedPositions.TryGetValue(key, out Vector2 _) &&
                    _projectileStartTimes.TryGetValue(key, out float startTime))
                {
                    float floatAmount = Mathf.Sin(Time.time * _floatSpeed) * _floatAmplitude;
                    float shakeStrength = Mathf.Lerp(0f, _maxShakeStrength, (Time.time - startTime) / _chargeTime);
                    Vector3 randomShake = new(Random.Range(-shakeStrength, shakeStrength),
                        Random.Range(-shakeStrength, shakeStrength),
                        0); // 노이즈 계산

                    _additiveAnimatedPositions[key] =
                        new Vector3(0, floatAmount, 0) + randomShake + (Vector3)_directions[key] * _projectileOffset;
                }

                if (_floatingProjectileDict.TryGetValue(key, out GameObject obj))
                {
                    obj.transform.position = (Vector3)(_additiveAnimatedPositions[key] + (Vector2)_shotTransform.position);
                }
            }
        }
    }

    [Server]
    private void ShotBullet(Vector2 direction)
    {
        Vector2 bulletStartPos = (Vector2)_shotTransform.position + direction.normalized;
        NetworkSingleton<BulletManager>.Instance.CreateBullet(bulletStartPos,
            bulletStartPos + direction.normalized,
            _bulletType, SkillScale, _bulletSpeed,
            new AttackEventBuilder(CurrentEntity, Data.AttackDamage * CurrentEntity.Stat.AttackDamage.Value)
                .SetKnockBackTime(0)
                .CalculateCritical(CurrentEntity)
                .Build());
    }

    [ClientRpc]
    private void RemoveFloatingProjectile(int index)
    {
        if (!_floatingProjectileDict.TryGetValue(index, out GameObject projectile)) return;
        projectile.SetActive(false);
    }

    private Vector2 GetAttackStartPos()
    {
        return WorldBound.FindClosestVertexPoint(BossBase.CurrentEntity.Center.position);
    }

    public virtual void OnAttackStart()
    {
    }

    [SerializeField] private float _moveToVertexTime = 2f;

    private Dictionary<int, Vector2> _additiveAnimatedPositions = new Dictionary<int, Vector2>();
}
