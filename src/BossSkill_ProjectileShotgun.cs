using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
#if UNITY_EDITOR
using UnityEditor;
#endif
using Random = UnityEngine.Random;

public class BossSkill_ProjectileShotgun : BossSkillHolder, ISkrrBossSkill
{
    [SerializeField] private Transform _shotTransform;
    [SerializeField] private GameObject _projectilePrefab;
    private static readonly int ChargeHash = Animator.StringToHash("Charge");
    private static readonly int FireHash = Animator.StringToHash("Fire");
    [SerializeField] private float _chargeTime = 2f;
    [SerializeField] private int _bulletCount = 6;
    [SerializeField] private float _attackEndDelay = 0.2f;
    [SerializeField] private float _floatSpeed = 5f;
    [SerializeField] private float _floatAmplitude = 0.2f;
    [SerializeField] private float _projectileOffset = 1f;
    [SerializeField] private float _maxShakeStrength = 0.1f;
    [SerializeField] private int _divideShotCount = 1;
    [SerializeField] private float _divideShotTime = 0.2f;
    [SerializeField] private float _shotArc = 90f;
    [SerializeField] private int _shotAngleCount = 1;
    [SerializeField] private float _bulletSpeed = 4f;
    [SerializeField] private BulletType _bulletType = BulletType.WitchBullet;

    private Dictionary<int, GameObject> _floatingProjectileDict = new Dictionary<int, GameObject>();
    private List<Vector2> _directions = new List<Vector2>();
    private Dictionary<int, float> _projectileStartTimes = new Dictionary<int, float>();
    private CancellationTokenSource _animationCancellationTokenSource;

    private void GenerateDirections(float lookAngle, int seed = 0)
    {
        System.Random random = new System.Random(seed);
        _directions.Clear();

        float anglePerShot = 360f / _shotAngleCount;
        for (int i = 0; i < _shotAngleCount; i++)
        {
            for (int j = 0; j < _bulletCount; j++)
            {
                float bulletAngle = (float)random.NextDouble() * _shotArc + anglePerShot * i;
                var direction = (Vector2)(Quaternion.Euler(0, 0, lookAngle) * new Vector2(
                    Mathf.Cos(bulletAngle * Mathf.Deg2Rad),
                    Mathf.Sin(bulletAngle * Mathf.Deg2Rad)
                ));
                _directions.Add(direction);
            }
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
        WarningRangeManager.Instance.GetWarningRange(WarningType.InvisibleWarning, transform.position,
            transform.position, _divideShotCount * _divideShotTime, 10, true, 0.5f);

        float lookAngle = Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg - _shotArc / 2;
        int randomSeed = Random.Range(0, 10000);

        OnAttackStart();
        RpcChargeAnimation(lookAngle, randomSeed);
        GenerateDirections(lookAngle, randomSeed);
        await ChargeAndShotAttack();

        if (!NetworkServer.active)
            return;

        await UniTask.Delay(TimeSpan.FromSeconds(_attackEndDelay), cancellationToken: cancellationToken);
        OnAttackEnd();
    }

    [ClientRpc]
    private void RpcChargeAnimation(float angle, int seed)
    {
        if (NetworkServer.active) return;
        GenerateDirections(angle, seed);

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
        }

        for (int i = 0; i < _divideShotCount; i++)
        {
            for (int j = 0; j < _directions.Count / _divideShotCount; j++)
            {
                if (NetworkServer.active)
                {
                    RemoveFloatingProjectile(i + j * _divideShotCount);
                }

                if (NetworkServer.active)
                {
                    ShotBullet(_directions[i + j * _divideShotCount]);
                }
            }

            await UniTask.WaitForSeconds(_divideShotTime,
                cancellationToken: _animationCancellationTokenSource.Token);
        }

        _animationCancellationTokenSource.Cancel();
    }

    public float GetAttackDuration()
    {
        return _chargeTime + _divideShotTime * _divideShotCount;
    }


    private async UniTask StartChargingAnimation()
    {
        _floatingProjectileDict.Clear();
        _additiveAnimatedPositions.Clear();
        _projectileStartTimes.Clear();

        for (int i = 0; i < _divideShotCount; i++)
        {
            for (int j = 0; j < _directions.Count / _divideShotCount; j++)
            {
                int index = i + j * _divideShotCount;
                Vector2 projectileStartPos =
                    _directions[index] * _projectileOffset;
                GameObject obj =
                    PoolManager.Get(_projectilePrefab, (Vector3)projectileStartPos, Quaternion.identity, null);
                _floatingProjectileDict.Add(index, obj);
                _additiveAnimatedPositions.Add(index, new Vector2(0, 0));

                _projectileStartTimes.Add(index, Time.time);
                await UniTask.WaitForSeconds(_chargeTime / (_bulletCount + 1),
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
            new AttackEventBuilder(CurrentEntity, GetDamage)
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

    public virtual void OnAttackStart()
    {
    }

    private Dictionary<int, Vector2> _additiveAnimatedPositions = new Dictionary<int, Vector2>();
}
