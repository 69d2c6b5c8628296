/*
 * Component that raises one chosen stat's base value by a fixed step each interval until it
 * reaches the max, playing an effect on each step. On spawn it records the base value and creates
 * a paused effect attached to the entity's center; on despawn it restores the recorded base value,
 * removes modifiers from this source on the server and stops the effect.
 */
using CyvaVan.Util;
using UnityEngine;
using Mirror;

public class StatRaiseEnemy : LivingEntityComponent, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private StatType _raiseStat = StatType.None;
    [SerializeField] private float _interval = 1f;
    [SerializeField] private float _raiseValue = 1f;
    [SerializeField] private float _maxValue = 1f;
    /// <summary>
    /// 같은 표현은 여러개일 수 있음.
    /// </summary>
    [SerializeField] private GameObject _effectPrefab;
    /// <summary>
    /// 이펙트는 풀링 되는 대상, 이펙트는 몬스터에 붙으므로 프리팹 그대로 쓰면 안됨. 근데 몬스터들끼리 이펙트 프리팹 공유 못해서 쩜. 필요하면 시스템 개선
    /// 일단 그래서 String으로 받는 중
    /// </summary>
    private readonly LazyAddressable<GameObject> _swiftnessEffect = new LazyAddressable<GameObject>("SwiftnessEffect");

    private ParticleSystem _effect;
    
    private float _raiseStartTime;
    private float _baseValue;
    private float _currentStat;

    public void OnDespawned()
    {
        if (NetworkServer.active)
        {
            CurrentEntity.Stat[_raiseStat].RemoveStatModifierFromSource(this);
        }
        
        // Restoring the recorded base undoes every raise, so the pooled entity starts from the
        // same value on its next spawn.
        CurrentEntity.Stat[_raiseStat].BaseValue = _baseValue;
        _effect.Stop();
    }

    public void OnSpawned()
    {
        _raiseStartTime = Time.time;
        _baseValue = CurrentEntity.Stat[_raiseStat].BaseValue;
        _currentStat = CurrentEntity.Stat[_raiseStat].BaseValue;

        _effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(_swiftnessEffect.Value, CurrentEntity.CenterPos, Quaternion.identity, default, -1f, CurrentEntity.Center.gameObject).GetComponent<ParticleSystem>();
        // Stays paused until a raise plays it.
        _effect.Pause();
    }

    protected void Update()
    {
        // Base 1, step 1 and max 3 give two raises, to 2 and then 3, after which this returns at
        // once.
        if (_currentStat >= _maxValue)
            return;
        
        // The interval counts from the last raise or from spawn, so raises come once per interval.
        if (Time.time - _raiseStartTime > _interval)
        {
            _raiseStartTime = Time.time;
            RaiseStat();
        }
    }

    private void RaiseStat()
    {
        CurrentEntity.Stat[_raiseStat].BaseValue += _raiseValue;
        _currentStat = CurrentEntity.Stat[_raiseStat].BaseValue;
        CmdPlayEffect();
    }
    
    [Command(requiresAuthority = false)]
    public void CmdPlayEffect()
    {
        RpcPlayEffect();
    }

    [ClientRpc]
    private void RpcPlayEffect()
    {
        // Replays the attached particle; the optional prefab adds a separate effect on each raise.
        _effect.Play();
        if (_effectPrefab != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_effectPrefab, CurrentEntity.CenterPos, Quaternion.identity, default, -1f, CurrentEntity.Center.gameObject);
        }
    }

    public override bool Weaved()
    {
        return true;
    }
}
