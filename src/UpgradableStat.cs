/*
 * A numeric stat whose Value is its base passed, on the server, through a list of StatModifiers in
 * order. Changing the base or the modifiers recalculates it. A change marks the stat dirty, and
 * InvokeValueChanged later raises OnValueChanged with the last reported and the current value.
 * MemoryPack stores only the base, current and last reported values, and Deserialize marks the
 * stat dirty so listeners hear of the loaded value.
 */
using MemoryPack;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using ZLinq;

[Serializable]
[MemoryPackable]
public partial class UpgradableStat
{
    [MemoryPackIgnore] public bool IsDirty { get; private set; }

    [MemoryPackIgnore] private List<StatModifier> _statModifiers = new();

    [MemoryPackInclude] private float _baseValue;
    [MemoryPackInclude] private float _lastCalclatedValue;
    [MemoryPackInclude] private float _calclatedValue;

    [MemoryPackConstructor]
    public UpgradableStat()
    {
        _baseValue = 0;
        _calclatedValue = 0;
    }

    public UpgradableStat(float baseValue)
    {
        _baseValue = baseValue;
        _calclatedValue = baseValue;

        // The stat is marked dirty while _lastCalclatedValue is still 0, so the first
        // InvokeValueChanged reports 0 to baseValue.
        ValueChanged();
    }

    [MemoryPackIgnore] public float Value => _calclatedValue;

    [MemoryPackIgnore]
    public float BaseValue
    {
        get { return _baseValue; }
        set
        {
            _baseValue = value;
            CalculateValue();
        }
    }

    [ServerCallback]
    public void AddStatModifier(StatModifier statModifier)
    {
        if (!NetworkServer.active) return;
        if (!_statModifiers.Contains(statModifier))
            _statModifiers.Add(statModifier);
        CalculateValue();
    }

    [ServerCallback]
    public void RemoveStatModifier(StatModifier statModifier)
    {
        if (!NetworkServer.active) return;
        if (_statModifiers.Contains(statModifier))
            _statModifiers.Remove(statModifier);
        CalculateValue();
    }

    [ServerCallback]
    public void RemoveStatModifierFromSource(object source)
    {
        if (!NetworkServer.active) return;
        _statModifiers.RemoveAll(x => ReferenceEquals(x.Source, source));
        CalculateValue();
    }

    public void RemoveAllStatModifiers()
    {
        _statModifiers.Clear();
        CalculateValue();
    }

    public byte[] Serialize() => MemoryPackSerializer.Serialize(this);

    public void Deserialize(byte[] data)
    {
        var self = this;
        MemoryPackSerializer.Deserialize(data, ref self);
        ValueChanged();
    }

    public void ForceCalculateValue()
    {
        _calclatedValue = _baseValue;
        ValueChanged();
    }

    private void CalculateValue()
    {
        if (!NetworkServer.active) return;
        var lastValue = _calclatedValue;
        // Modifiers are sorted by OrderType, then by CalculateOrderType, and each one receives the
        // previous result. For example, if one returns x + 5 and the next x * 2, a base of 10
        // becomes 30.
        var final = BaseValue;
        _statModifiers
            .OrderBy(x => (int)x.OrderType)
            .ThenBy(x => (int)x.CalculateOrderType)
            .ToArray().ForEach(x => final = x.CalculateStat(final));

        _calclatedValue = final;
        if (!Mathf.Approximately(lastValue, _calclatedValue))
            ValueChanged();
    }

    private void ValueChanged()
    {
        IsDirty = true;
    }

    /// <summary>
    /// Fires once per batch of changes. Several changes between calls give a single event, from the
    /// last reported value to the current one.
    /// </summary>
    public void InvokeValueChanged()
    {
        if (!IsDirty) return;
        IsDirty = false;
        OnValueChanged?.Invoke(_lastCalclatedValue, _calclatedValue);
        _lastCalclatedValue = _calclatedValue;
    }

    public event Action<float, float> OnValueChanged;

    public void AddBaseValue(float amount) => BaseValue = BaseValue + amount;
    public void SetBaseValue(float amount) => BaseValue = amount;

    public void Refresh() => CalculateValue();

    /// <summary>
    /// Runs the same ordered chain on any given value without storing the result. Off the server
    /// the value comes back unchanged.
    /// </summary>
    public float GetCalculateValue(float value)
    {
        var calculatedValue = value;
        if (NetworkServer.active)
        {
            _statModifiers
                .OrderBy(x => (int)x.OrderType)
                .ThenBy(x => (int)x.CalculateOrderType)
                .ToArray().ForEach(x => calculatedValue = x.CalculateStat(calculatedValue));
        }

        return calculatedValue;
    }

    public void Initialize()
    {
        _statModifiers = new List<StatModifier>();
        CalculateValue();
    }

    /// <summary>
    /// Resets to 1, not 0, and drops all modifiers. The stat is left dirty, so the next
    /// InvokeValueChanged reports 1 to 1.
    /// </summary>
    public void Clear()
    {
        _baseValue = 1;
        _calclatedValue = 1;
        _lastCalclatedValue = 1;

        _statModifiers.Clear();

        ValueChanged();
    }
}
