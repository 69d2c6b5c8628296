/*
 * Holds a player's upgradable gameplay stats, with their defaults taken from the first PlayerStat
 * database row. Awake caches that row and the PlayerObjectController. Each pool spawn waits
 * asynchronously until the controller has a network id, then Initialize binds every stat to that
 * identity under a string name and its default. IsInitialized reports whether that binding has
 * finished. Helper methods derive the hit count cap and a random critical multiplier, and apply
 * modifiers to both critical bounds together.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using ZLinq;

[DisallowMultipleComponent]
public class PlayerStatStorage : MonoBehaviour, IPoolable
{
    /// <summary>
    /// Every stat is constructed with 0 and only receives its data-driven default in Initialize, so
    /// reads before then see the constructor value.
    /// </summary>
    public NetworkUpgradableStat RollAnimationMultiplier { get; private init; } = new(0);
    public NetworkUpgradableStat RollDistance { get; private init; } = new(0);
    public NetworkUpgradableStat RollCoolTime { get; private init; } = new(0);
    public NetworkUpgradableStat RollDuration { get; private init; } = new(0);
    public NetworkUpgradableStat RollChance { get; private init; } = new(0);
    public NetworkUpgradableStat EatSpeed { get; private init; } = new(0);
    public NetworkUpgradableStat MaxThrowRange { get; private init; } = new(0);
    public NetworkUpgradableStat KickCoolTime { get; private init; } = new(0);
    public NetworkUpgradableStat KickPower { get; private init; } = new(0);
    public NetworkUpgradableStat KickDamage { get; private init; } = new(0);
    
    // 현재 치명타 시스템에서는 [최소치명타 데미지, 최대치명타 데미지]를 설정 가능하다.
    // 크리티컬이 발동할 때 최소-최대치명타 데미지내에서 랜덤으로 계산한 값을 CriticalDamageMultiplier로 사용한다.
    public NetworkUpgradableStat MinCriticalDamage { get; private init; } = new(0);
    public NetworkUpgradableStat MaxCriticalDamage { get; private init; } = new(0);
    
    public NetworkUpgradableStat ExpEarnRange { get; private init; } = new(0);
    public NetworkUpgradableStat HealMultiplier { get; private init; } = new(0); // 회복
    public NetworkUpgradableStat ShieldMultiplier { get; private init; } = new(0); // 보호막
    public NetworkUpgradableStat MaxHitMultiplier { get; private init; } = new(0);
    public NetworkUpgradableStat MaxHitAdditive { get; private init; } = new(0);
    public NetworkUpgradableStat HealRatioOnLevelUp { get; private init; } = new(0);
    public NetworkUpgradableStat HealRatioOnRevive { get; private init; } = new(0);
    public NetworkUpgradableStat MaxKickAttackableCount { get; private init; } = new(0);
    public NetworkUpgradableStat ThrowCoolTime { get; private init; } = new(0);
    public NetworkUpgradableStat MaxSlotCount { get; private init; } = new(0);
    public NetworkUpgradableStat AddSlotLevel { get; private init; } = new(0);
    public NetworkUpgradableStat HealAmountOnReviveAllie { get; private init; } = new(0);
    public NetworkUpgradableStat PunchDamage { get; private init; } = new(0);
    public NetworkUpgradableStat FlinchPercent { get; private init; } = new(0);
    public NetworkUpgradableStat MaxShieldAmount { get; private init; } = new(0);
    public NetworkUpgradableStat MagazineSizeAdditive { get; private init; } = new(0);
    public NetworkUpgradableStat TickEffectDurationMultiplier { get; private init; } = new(0);
    
    /// <summary>
    /// Becomes true only at the end of Initialize.
    /// </summary>
    private bool _initialize;
    private PlayerObjectController _player;
    private Data.PlayerStats.PlayerStat _playerStat;
    
    /// <summary>
    /// These three come straight from the data row and are not NetworkUpgradableStat, so modifiers
    /// cannot change them.
    /// </summary>
    public float MaxRollDistance => _playerStat.MaxRollDistance;
    public float MaxMoveSpeed => _playerStat.MaxMoveSpeed;
    public float MinThrowRange => _playerStat.MinThrowRange;
    
    /// <summary>
    /// This is a plain MonoBehaviour, so the network identity is borrowed from the
    /// PlayerObjectController on the same object.
    /// </summary>
    private NetworkIdentity netIdentity => _player.netIdentity;

    private void Awake()
    {
        _playerStat = Database.GetAll<Data.PlayerStats.PlayerStat>().First();
        _player = GetComponent<PlayerObjectController>();
    }
    
    public void OnSpawned()
    {
        // Runs on every spawn from the pool; the task is fire-and-forget, so OnSpawned returns
        // before the stats are bound.
        TryInitializeAsync().Forget();
    }
    
    public void OnDespawned() { }

    public bool IsInitialized() => _initialize;

    public int GetMaxHitMultiplier(int maxHitCount)
    {
        // For example, 3 hits × 1.5 + 0 = 4.5, which is truncated to 4; any result below 1,
        // including 0 or a negative value, is raised to 1.
        var value = maxHitCount * MaxHitMultiplier.Value + MaxHitAdditive.Value;
        return UnityEngine.Mathf.Max(1, (int)value);
    }

    public float GetRandomCriticalDamageMultiplier(bool isGroggy = false)
    {
        var minMultiplier = MinCriticalDamage.Value;
        // A groggy target multiplies only the upper bound by 5, so a 1.5–2 range becomes 1.5–10.
        var maxMultiplier = isGroggy ? MaxCriticalDamage.Value * 5f : MaxCriticalDamage.Value;

        // When the bounds are equal, the fixed value is returned without a roll; otherwise
        // Random.Range picks a float between them.
        if (UnityEngine.Mathf.Approximately(minMultiplier, maxMultiplier)) return minMultiplier;

        return UnityEngine.Random.Range(minMultiplier, maxMultiplier);
    }

    public void AddCriticalDamageModifier(StatModifier modifier)
    {
        // The same modifier goes to both bounds, so the whole range shifts and the bounds keep
        // their relative order.
        MinCriticalDamage.AddStatModifier(modifier);
        MaxCriticalDamage.AddStatModifier(modifier);
    }
    
    public void RemoveCriticalDamageModifierFromSource(object source)
    {
        // Removal also covers both bounds, matching AddCriticalDamageModifier.
        MinCriticalDamage.RemoveStatModifierFromSource(source);
        MaxCriticalDamage.RemoveStatModifierFromSource(source);
    }

    private void Initialize()
    {
        RollAnimationMultiplier.Initialize(netIdentity, "RollAnimationMultiplier", _playerStat.RollAnimationMultiplier);
        RollDistance.Initialize(netIdentity, "RollDistance", _playerStat.RollDistance);
        RollCoolTime.Initialize(netIdentity, "RollCoolTime", _playerStat.RollCoolTime);
        RollDuration.Initialize(netIdentity, "RollDuration", _playerStat.RollDuration);
        EatSpeed.Initialize(netIdentity, "EatSpeed", _playerStat.EatSpeed);
        MaxThrowRange.Initialize(netIdentity, "MaxThrowRange", _playerStat.MaxThrowRange);
        KickCoolTime.Initialize(netIdentity, "KickCoolTime", _playerStat.KickCoolTime);
        KickPower.Initialize(netIdentity, "KickPower", _playerStat.KickPower);
        KickDamage.Initialize(netIdentity, "KickDamage", _playerStat.KickDamage);
        // RollChance is bound here, out of declaration order; the order of these calls has no
        // effect on the values.
        RollChance.Initialize(netIdentity, "RollChance", _playerStat.RollChance);
        MinCriticalDamage.Initialize(netIdentity, "MinCriticalDamage", _playerStat.MinCriticalDamage);
        MaxCriticalDamage.Initialize(netIdentity, "MaxCriticalDamage", _playerStat.MaxCriticalDamage);
        ExpEarnRange.Initialize(netIdentity, "ExpEarnRange", _playerStat.ExpEarnRange);
        HealMultiplier.Initialize(netIdentity, "HealMultiplier", _playerStat.HealMultiplier);
        ShieldMultiplier.Initialize(netIdentity, "ShieldMultiplier", _playerStat.ShieldMultiplier);
        // The data field name is used as it stands.
        MaxHitMultiplier.Initialize(netIdentity, "MaxHitMultiplier", _playerStat.MaxHitMulitplier);
        // No data field backs this stat, so it starts at 0 and only modifiers change it.
        MaxHitAdditive.Initialize(netIdentity, "MaxHitAdditive", 0f);
        // This ratio is seeded from the HealAmountOnLevelUp field, and PlayerStatByLevel
        // multiplies it by max health.
        HealRatioOnLevelUp.Initialize(netIdentity, "HealRatioOnLevelUp", _playerStat.HealAmountOnLevelUp);
        HealRatioOnRevive.Initialize(netIdentity, "HealRatioOnRevive", _playerStat.HealRatioOnRevive);
        MaxKickAttackableCount.Initialize(netIdentity, "MaxKickAttackableCount", _playerStat.MaxKickAttackableCount);
        ThrowCoolTime.Initialize(netIdentity, "ThrowCoolTime", _playerStat.ThrowCoolTime);
        MaxSlotCount.Initialize(netIdentity, "MaxSlotCount", _playerStat.MaxSlotCount);
        AddSlotLevel.Initialize(netIdentity, "AddSlotLevel", _playerStat.AddSlotLevel);
        HealAmountOnReviveAllie.Initialize(netIdentity, "HealAmountOnReviveAllie", _playerStat.HealAmountOnReviveAllie);
        PunchDamage.Initialize(netIdentity, "PunchDamage", _playerStat.PunchDamage);
        FlinchPercent.Initialize(netIdentity, "FlinchPercent", _playerStat.FlinchPercent);
        MaxShieldAmount.Initialize(netIdentity, "MaxShieldAmount", _playerStat.MaxShieldAmount);
        MagazineSizeAdditive.Initialize(netIdentity, "MagazineSizeAdditive", _playerStat.MagazineSizeAdditive);
        TickEffectDurationMultiplier.Initialize(netIdentity, "TickEffectDurationMultiplier", _playerStat.TickEffectDurationMultiplier);
        
        // Set after every stat is bound, so IsInitialized never reports a partly bound set.
        _initialize = true;
    }
    
    private async UniTask TryInitializeAsync()
    {
        // In Mirror, a netId of 0 means the object is not yet spawned on the network, so binding
        // waits until the identity has a real id.
        await UniTask.WaitUntil(_player, state => state.netId != 0);
        Initialize();
    }
}
