/*
 * Holds one stat value computed from a base value and a list of modifiers, and keeps it in step
 * between server and clients through NetworkStatManager. Initialize waits for the manager, builds
 * the StatId, registers the stat and listens for incoming values. On the server, the value is
 * recomputed from the base and the modifiers, and each change is queued for clients. A client
 * instead takes its value from the manager's event and, once ready, asks the server for the
 * current value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DefaultNamespace;
using Mirror;
using StatSystem;

public class NetworkUpgradableStat {
    public event Action OnValueChanged;

    private float _baseValue = 0;
    private StatId _statId;
    private List<StatModifier> _statModifiers;

    private float _value;

    public NetworkUpgradableStat(float baseValue) {
        // _statId is still default here, so this stores the value without raising OnValueChanged.
        Value = baseValue;
        _baseValue = baseValue;
        _statModifiers = new List<StatModifier>();
    }

    public float Value {
        get {
            // Reading Value before Initialize has set the StatId throws.
            if (_statId == default) {
                throw new Exception("This stat is not initialized");
            }

            return _value;
        }
        private set {
            _value = value;
            // Events are held back until the StatId is set, so nothing is queued before the stat
            // is registered.
            if (_statId != default) {
                OnValueChanged?.Invoke();
            }
        }
    }

    public float BaseValue {
        get { return _baseValue; }
        [ServerCallback]
        set {
            _baseValue = value;
            CalculateValue();
        }
    }

    public bool IsInitialized { get; private set; }
    
    public async void Initialize(NetworkIdentity networkIdentity, string statId, float baseValue) {
        await NetworkStatManager.WaitForInitializeAsync();

        _statId = StatId.Create(networkIdentity.netId, statId);
        NetworkStatManager.Instance.RegisterStat(networkIdentity, statId, this);
        NetworkStatManager.Instance.OnStatValueChangedEvent += OnStatValueChanged;
        
        if (NetworkServer.active) {
            // The property setter recomputes the value, which raises OnValueChanged and queues it
            // for clients.
            BaseValue = baseValue;
            IsInitialized = true;
        } else {
            // Clients store only the field; their value arrives from the server later.
            _baseValue = baseValue;
        }

        InvokeValueChanged(0, Value);
        
        // The request is made only after the client connection is ready.
        await UniTask.WaitUntil(() => NetworkClient.ready);
        if (!NetworkServer.active) {
            NetworkStatManager.Instance.RequestStatValue(_statId);
        }
    }

    private void OnStatValueChanged(StatId id, float value) {
        if (id.Equals(_statId))
        {
            Value = value;
            IsInitialized = true;
        }
    }

    [ServerCallback]
    public void AddStatModifier(StatModifier statModifier) {
        _statModifiers.Add(statModifier);
        statModifier.OnValueChanged += CalculateValue;
        CalculateValue();
    }

    [ServerCallback]
    public void RemoveStatModifier(StatModifier statModifier) {
        _statModifiers.Remove(statModifier);
        statModifier.OnValueChanged -= CalculateValue;
        CalculateValue();
    }

    [ServerCallback]
    public void RemoveStatModifierFromSource(object source) {
        // ToArray takes a copy of the matches first, because RemoveStatModifier changes the list
        // during the loop.
        foreach (StatModifier e in _statModifiers.Where(x => x.Source == source).ToArray()) {
            RemoveStatModifier(e);
        }
        CalculateValue();
    }

    [ServerCallback]
    private void CalculateValue() {
        float value = BaseValue;

        // Modifiers are sorted by OrderType, then CalculateOrderType. Each CalculateStat receives
        // the previous result, starting from BaseValue.
        _statModifiers = _statModifiers.OrderBy(x => x.OrderType)
            .ThenBy(x => x.CalculateOrderType).ToList();

        value = _statModifiers.Aggregate(value, (current, statModifier) => statModifier.CalculateStat(current));

        Value = value;
    }
    
    public void Refresh() {
        var oldValue = Value;
        CalculateValue();
        InvokeValueChanged(oldValue, Value);
    }

    private void InvokeValueChanged(float oldValue, float newValue) {
        OnValueChanged?.Invoke();
    }
}
