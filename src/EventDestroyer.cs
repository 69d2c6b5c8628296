/*
 * Breaks a pooled network object when the next day starts (if _breakOnNextDay is set) or when the
 * linked LivingEntity raises OnClientDeadEvent, and plays a spawn effect and a tinted break effect
 * at its position. OnSpawned and OnDespawned pair the event subscriptions with the pool cycle.
 * Break also unsubscribes, so a later day start or death does nothing more.
 */
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class EventDestroyer : NetworkBehaviour, IPoolable
{
    [SerializeField] private Color _breakEffectColor;
    [SerializeField] private LivingEntity _livingEntity;
    /// <summary>
    /// Set while the object sits in the pool, so Break ignores any event that still arrives then.
    /// </summary>
    private bool _isDespawned;
    private readonly LazyAddressable<GameObject> _spawnEffectPrefab = "ItemSpawnEffect";
    private readonly LazyAddressable<GameObject> _breakEffectPrefab = "MiscBreakEffect";
    [SerializeField] private bool _breakOnNextDay = true;

    public void OnDespawned()
    {
        if (_breakOnNextDay)
        {
            DayCycleManager.Instance.OnDayStart -= OnDayStart;
        }

        if (_livingEntity != null)
        {
            _livingEntity.OnClientDeadEvent -= OnDeath;
        }

        _isDespawned = true;
    }

    public void OnSpawned()
    {
        if (_breakOnNextDay)
        {
            DayCycleManager.Instance.OnDayStart += OnDayStart;
        }

        if (_livingEntity != null)
        {
            _livingEntity.OnClientDeadEvent += OnDeath;
        }

        _isDespawned = false;
    }

    private void OnDeath(AttackEvent attackEvent)
    {
        Break();
    }

    private void OnDayStart(int dayValue)
    {
        Break();
    }

    private void Break()
    {
        if (_isDespawned)
        {
            return;
        }

        if (this == null)
        {
            // Server Destroy 한 케이스
            return;
        }

        EffectManager.Instance.CreateEffect(_spawnEffectPrefab.Value, transform.position, Quaternion.identity);
        // The break effect is drawn at twice unit scale in x and y.
        EffectManager.Instance.CreateEffect(_breakEffectPrefab.Value, transform.position, Quaternion.identity,
                _breakEffectColor)
            .transform.localScale = Vector2.one * 2;
        // Only the server returns the object to the network pool; clients just play the effects.
        if (isServer)
        {
            NetworkPoolManager.Release(gameObject);
        }

        if (_breakOnNextDay)
        {
            DayCycleManager.Instance.OnDayStart -= OnDayStart;
        }

        if (_livingEntity != null)
        {
            _livingEntity.OnClientDeadEvent -= OnDeath;
        }
    }
}
