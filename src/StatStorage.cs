/*
 * Keeps a player's stats in a dictionary keyed by StatType, creating each stat with value 1 on its
 * first lookup. On the server, each created stat reports real changes by serializing itself
 * through OnStatChanged, and clients apply those bytes with ApplyChange. Other methods pass a call
 * on to every stored stat, such as refreshing, clearing or removing modifiers from one source. The
 * current values can also be copied into an NCalc expression's parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NCalc;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// Storage for all the player's stats
/// </summary>
[Serializable]
public class StatStorage {
    public readonly Dictionary<StatType, UpgradableStat> Stats = new();

    public event Action<StatType, byte[]> OnStatChanged;

    public UpgradableStat this[StatType statType] => GetStat(statType);

    public UpgradableStat MaxHealth => GetStat(StatType.MaxHealth);
    public UpgradableStat AttackDamage => GetStat(StatType.AttackDamage);
    public UpgradableStat Armor => GetStat(StatType.Armor);
    public UpgradableStat CriticalPercent => GetStat(StatType.CriticalChance);
    public UpgradableStat AttackSpeed => GetStat(StatType.AttackSpeed);
    public UpgradableStat MoveSpeed => GetStat(StatType.MoveSpeed);
    public UpgradableStat AttackRange => GetStat(StatType.AttackRange);
    public UpgradableStat LifeSteal => GetStat(StatType.LifeSteal);
    public UpgradableStat KnockBackPower => GetStat(StatType.KnockbackPower);
    public UpgradableStat KnockBackTime => GetStat(StatType.KnockbackTime);
    public UpgradableStat KnockBackResistance => GetStat(StatType.KnockbackResistance);
    public UpgradableStat WeaponHardness => GetStat(StatType.WeaponHardness);
    public UpgradableStat ShakeCamera => GetStat(StatType.ShakeCamera);

    public UpgradableStat Luck => GetStat(StatType.Luck);

    /// <summary>
    /// A Luck of 0 gives 1, a Luck of 50 gives 1.5, and a Luck of -100 gives 0.
    /// </summary>
    public float LuckMultiplier => (Luck.Value + 100f) / 100f;

    public bool IsLucky(Player player, float chance) {
        // Random.value lies in 0..1, so the roll lies in 0..100. With chance 20 and a luck
        // multiplier of 1.5, the roll succeeds when it is at most 30.
        float randomNumber = UnityEngine.Random.value * 100f;
        // Uses the given player's multiplier, not this storage's own.
        if (randomNumber > chance * player.Stat.LuckMultiplier) return false;

        player.CmdOnLucky(chance);
        return true;
    }

    public UpgradableStat GetStat(StatType statType) {
        // Any lookup of a missing type creates it, so even the named properties and the indexer
        // add entries.
        if (!Stats.TryGetValue(statType, out UpgradableStat value)) {
            return AddStat(statType);
        }

        return value;
    }

    private UpgradableStat AddStat(StatType statType) {
        Stats.Add(statType, new UpgradableStat(1f));
        // Only the server subscribes. Mathf.Approximately filters out changes too small to count,
        // so they are not sent.
        if (NetworkServer.active) {
            Stats[statType].OnValueChanged += (old, value) => {
                if (!Mathf.Approximately(old, value))
                    OnStatValueChanged(statType);
            };
        }
        return Stats[statType];
    }

    public void RemoveStatModifiersFromSource(object source) {
        // Iterates a copy of the values.
        foreach (UpgradableStat stat in Stats.Values.ToList()) {
            stat.RemoveStatModifierFromSource(source);
        }
    }

    public void InitStat(StatType statType, float baseValue) {
        var stat = GetStat(statType);
        stat.Initialize();
        stat.BaseValue = baseValue;
        stat.ForceCalculateValue();
    }

    [Server]
    public void OnStatValueChanged(StatType statType) {
        OnStatChanged?.Invoke(statType, GetStat(statType).Serialize());
        TrackingHelper.UpdateContext();
    }

    [Client]
    public void ApplyChange(StatType statType, byte[] value) {
        GetStat(statType).Deserialize(value);
    }

    public void Refresh() {
        foreach (UpgradableStat stat in Stats.Values.ToList()) {
            stat.Refresh();
        }
    }

    public void Initialize() {
        // Every StatType enum member is looked up, so each one gets an entry even if nothing set
        // it.
        foreach (UpgradableStat stat in Enum.GetValues(typeof(StatType)).Cast<StatType>().Select(GetStat)) {
            stat.Initialize();
        }
    }

    public void RemoveStatModifier(StatType statType, StatModifier modifier) {
        UpgradableStat updatableStat = GetStat(statType);
        updatableStat.RemoveStatModifier(modifier);
    }

    public override string ToString() {
        string result = "Stats: ";
        // Produces text such as "Stats: MaxHealth: 100, Armor: 5".
        result += string.Join(", ", Stats.Select(x => $"{x.Key}: {x.Value.Value}"));
        return result;
    }

    public void Update() {
        // Iterates the dictionary directly, so no stat may be added while this loop runs.
        foreach (UpgradableStat value in Stats.Values) {
            value.InvokeValueChanged();
        }
    }

    public void ApplyExpressionParameter(Expression expression) {
        foreach (var (statType, value) in Stats) {
            // Parameters are named Stat_ plus the enum name, for example Stat_Armor, so
            // expressions can refer to current values.
            expression.Parameters[$"Stat_{statType}"] = value.Value;
        }
    }

    public void Clear() {
        foreach (var (_, value) in Stats) {
            value.Clear();
        }
    }
}
