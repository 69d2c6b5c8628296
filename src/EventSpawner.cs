/*
 * Base for server-side spawners that place one networked object taken from the pool and report
 * when that object stops being available. SpawnEvent first runs EventPreAction, which by default
 * picks a random available grid position. It then plays the effect, takes the object from
 * NetworkPoolManager, and wires the object's death, destruction or own unavailability to the
 * callback registered here. Finally it runs EventPostAction and hands the spawner itself back to
 * the pool. Subclasses override InitializeDependency, EventPreAction and EventPostAction to
 * customise these steps.
 */
using System;
using Mirror;
using UnityEngine;

public class EventSpawner : NetworkBehaviour, IUnavailable
{
    //이벤트 오브젝트 제거 방지용 콜백
    private Action _unavailableCallback;
    
    /// <summary>
    /// Object produced by the latest SpawnEvent, resolved to its GameObject and overwritten on
    /// every spawn.
    /// </summary>
    protected GameObject SpawnObject;
    protected Vector2 SpawnPosition;

    /// <summary>
    /// Re-evaluated on every access, so each call asks GridSystem for a fresh random available cell
    /// and reads a random position inside it.
    /// </summary>
    private Func<Vector2> GetRandomPosition => MonoSingleton<GridSystem>.Instance.GetRandomAvailableGrid().GetRandomPosition;

    private void Awake()
    {
        InitializeDependency();
    }

    /// <summary>
    /// Replaces rather than adds: only the last registered callback is invoked.
    /// </summary>
    public void RegisterUnavailableCallback(Action callback)
    {
        _unavailableCallback = callback;
    }
    
    protected virtual void InitializeDependency()
    {
    }

    /// <summary>
    /// Places the object at SpawnPosition, which EventPreAction must set first; the base version
    /// randomises it.
    /// </summary>
    protected T SpawnEvent<T>(T spawnObj, GameObject effectObj) where T : UnityEngine.Object
    {
        EventPreAction();
        NetworkSingleton<EffectManager>.Instance.CreateEffect(effectObj, SpawnPosition);
        var obj = NetworkPoolManager.Get(spawnObj, SpawnPosition, Quaternion.identity);
        SpawnObject = ToGameObject(obj);
        // Only the first matching kind is wired: a LivingEntity wins over a StructureEntity, which
        // wins over an IUnavailable.
        if (SpawnObject.TryGetComponent<LivingEntity>(out var entity))
        {
            // Unsubscribes itself after firing, so the callback runs once per spawned entity and
            // the handler does not stay attached to a reused instance.
            void OnDead(AttackEvent attackEvent)
            {
                _unavailableCallback?.Invoke();
                entity.OnServerDeadEvent -= OnDead;
            }
            entity.OnServerDeadEvent += OnDead;
        }
        else if (SpawnObject.TryGetComponent<StructureEntity>(out var structureEntity))
        {
            void OnDestroyed(AttackEvent attackEvent)
            {
                _unavailableCallback?.Invoke();
                structureEntity.OnServerDestroyed -= OnDestroyed;
            }
            structureEntity.OnServerDestroyed += OnDestroyed;
        }
        else if (SpawnObject.TryGetComponent<IUnavailable>(out var unavailable))
        {
            // The lambda reads _unavailableCallback when it fires, so whichever callback is
            // registered on this spawner at that moment is the one invoked.
            unavailable.RegisterUnavailableCallback(() => _unavailableCallback?.Invoke());
        }
        EventPostAction();
        // The spawner hands itself back to the pool once its object is placed.
        NetworkPoolManager.Release(this);
        return obj;
    }
    
    /// <summary>
    /// Same flow at an explicit position; the effect is skipped when effectObj is null, and the
    /// SpawnPosition set by EventPreAction is not used for placement.
    /// </summary>
    protected T SpawnEvent<T>(T spawnObj, GameObject effectObj, Vector2 position) where T : UnityEngine.Object
    {
        EventPreAction();
        if (effectObj != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(effectObj, position);
        }
        var obj = NetworkPoolManager.Get(spawnObj, position, Quaternion.identity);
        SpawnObject = ToGameObject(obj);
        if (SpawnObject.TryGetComponent<LivingEntity>(out var entity))
        {
            void OnDead(AttackEvent attackEvent)
            {
                _unavailableCallback?.Invoke();
                entity.OnServerDeadEvent -= OnDead;
            }
            entity.OnServerDeadEvent += OnDead;
        }
        else if (SpawnObject.TryGetComponent<StructureEntity>(out var structureEntity))
        {
            void OnDestroyed(AttackEvent attackEvent)
            {
                _unavailableCallback?.Invoke();
                structureEntity.OnServerDestroyed -= OnDestroyed;
            }
            structureEntity.OnServerDestroyed += OnDestroyed;
        }
        else if (SpawnObject.TryGetComponent<IUnavailable>(out var unavailable))
        {
            unavailable.RegisterUnavailableCallback(() => _unavailableCallback?.Invoke());
        }
        EventPostAction();
        NetworkPoolManager.Release(this);
        return obj;
    }

    /// <summary>
    /// The pool may return either a GameObject or a component; both resolve to the owning
    /// GameObject, and any other type resolves to null.
    /// </summary>
    private GameObject ToGameObject(UnityEngine.Object obj)
    {
        if (obj is GameObject go)
            return go;

        if (obj is Component component)
            return component.gameObject;

        return null;
    }

    protected virtual void EventPreAction()
    {
        SpawnPosition = GetRandomPosition();
    }

    protected virtual void EventPostAction()
    {
    }
}
