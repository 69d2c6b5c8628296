using Mirror;
using UnityEngine;

/// <summary>
/// Picks and keeps the entity its owner goes after. The server searches among the entity types
/// asked (by default the owner's attack targets) and tells clients; a search within
/// searchInterval of the last one keeps the current target unless told to ignore the interval.
/// ChaseRange is how close the owner comes before it stops closing in.
/// </summary>
public class SearchTarget : LivingEntityComponent, IPoolSpawn
{
    [SerializeField] private float chaseRange = 1f;
    [SerializeField] private float searchInterval = 0.5f;

    private float _lastSearchTime = float.NegativeInfinity;

    public float ChaseRange => chaseRange;

    /// <summary>The target as last set, even if it has died or gone since.</summary>
    public Entity InternalTargetEntity { get; set; }

    /// <summary>The target while it is still there and alive; null otherwise.</summary>
    public Entity TargetEntity =>
        InternalTargetEntity && InternalTargetEntity.gameObject.activeInHierarchy &&
        InternalTargetEntity is not LivingEntity { IsDead: true }
            ? InternalTargetEntity
            : null;

    public void OnSpawned()
    {
        InternalTargetEntity = null;
        _lastSearchTime = float.NegativeInfinity;
    }

    /// <summary>Searches the owner's attack targets, closest first; an attack search is never held back.</summary>
    public Entity Search(bool isAttackSearch = false) =>
        Search(CurrentEntity.AttackTargets, true, TargetType.CloseTarget, isAttackSearch);

    public virtual Entity Search(EntityType entityType, bool setTarget = true, TargetType targetType = TargetType.CloseTarget,
        bool ignoreLastSearchTime = false)
    {
        if (!ignoreLastSearchTime && Time.time - _lastSearchTime < searchInterval && TargetEntity != null)
            return TargetEntity;
        _lastSearchTime = Time.time;

        var entityManager = MonoSingleton<EntityManager>.Instance;
        var target = targetType switch
        {
            TargetType.LowHpTarget => entityManager.GetLowHpTarget(entityType),
            TargetType.MiddleHpTarget => entityManager.GetMiddleHpTarget(entityType),
            TargetType.HighHpTarget => entityManager.GetHighHpTarget(entityType),
            TargetType.FurthestTarget => entityManager.GetFurthestTarget(CurrentEntity.CenterPos, entityType),
            TargetType.RandomTarget => entityManager.GetRandomTarget(entityType),
            _ => entityManager.GetClosestTarget(CurrentEntity.CenterPos, entityType),
        };
        if (target == CurrentEntity) target = null;
        if (setTarget) SetTarget(target);
        return target;
    }

    /// <summary>Sets the target; from the server it is also sent to clients unless isSync is false.</summary>
    public void SetTarget(Entity target, bool isSync = true)
    {
        InternalTargetEntity = target;
        if (isSync && NetworkServer.active && netId != 0) RpcSetTarget(target);
    }

    [ClientRpc]
    private void RpcSetTarget(Entity target)
    {
        if (!NetworkServer.active) InternalTargetEntity = target;
    }
}
