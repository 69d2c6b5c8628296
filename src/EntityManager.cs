/*
 * Keeps the scene's registry of entities and answers targeting queries for gameplay. Register and
 * Unregister maintain observable lists by kind (all, living, enemies, players) and a
 * collider-to-entity map. Per-type and per-team lists are built lazily from pooled lists and
 * cached until ListUpdated releases the affected keys. Queries pick the closest, furthest, random
 * or by-health target, skipping dead, ignored or held players. A static range search measures an
 * elliptical distance to collider points. Loading a scene non-additively clears all state and
 * returns pooled lists to the pool.
 */
using System;
using System.Collections.Generic;
using Contents.Class;
using ZLinq;
using Contents.Class.Controller;
using Contents.Main.EnemySystem.Script.Wave;
using Contents.Main.WorldSystem;
using CyvaVan.Util.Extensions;
using Mirror;
using ObservableCollections;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

[SingletonLifeTime(LifeTime.Scene)]
public class EntityManager : MonoSingleton<EntityManager>
{
    protected override void Awake()
    {
        base.Awake();
        gameObject.hideFlags = HideFlags.HideAndDontSave & ~HideFlags.HideInInspector;
        // Removing before adding leaves exactly one subscription even if Awake runs more than
        // once.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        // Additive loads keep the previous scene alive, so its entities stay registered.
        if (loadSceneMode == LoadSceneMode.Additive) return;
        Entities.Clear();
        foreach (var list in _entityTypeDictionary.Values)
        {
            // Cached lists came from CollectionPool, so they are released before the dictionary is
            // cleared rather than just dropped.
            CollectionPool<List<Entity>, Entity>.Release(list);
        }
        _entityTypeDictionary.Clear();
        
        foreach (var list in _teamDictionary.Values)
        {
            CollectionPool<List<Entity>, Entity>.Release(list);
        }
        _teamDictionary.Clear();
        
        Players.Clear();
        ObservableEnemies.Clear();
        Enemies.Clear();
        LivingEntities.Clear();
    }

    /// <summary>
    /// Spawns through WaveManager by the prefab's data id instead of instantiating the prefab, then
    /// tells clients to play the drop arc. Returns null for a missing prefab or when the spawned
    /// entity is not a LivingEntity.
    /// </summary>
    [Server]
    public LivingEntity DropEntity(Entity prefab, Vector3 startPosition, Vector3 endPosition, float height = 0.5f, float duration = 0.3f, float yRatio = 0, SummonType summonType = SummonType.Monster)
    {
        if (!prefab) return null;
        
        var entity = WaveManager.SpawnMonster(prefab.Data.Id, startPosition, summonType);

        entity.RpcDrop(startPosition, endPosition, height, duration, yRatio);

        return entity as LivingEntity;
    }
    
    /// <summary>
    /// Sorted nearest first by squared distance. Only living, non-dead entities are kept, and a
    /// Player only while it is not ignored.
    /// </summary>
    public Entity[] GetCloseTargets(Entity livingEntity, EntityType entityType)
    {
        // Filters the cached list without modifying it and returns a fresh array; the asking
        // entity itself is excluded.
        return GetEntitiesByType(entityType)
            .Where(entity => !entity.IsHide && entity != livingEntity && entity is LivingEntity { IsDead: false } and not Player { IsIgnore: true })
            .OrderBy(entity => (entity.CenterPos - livingEntity.CenterPos).sqrMagnitude)
            .ToArray();
    }
    
    /// <summary>
    /// Linear scan comparing squared distances, which order the same as real distances and skip a
    /// square root. On a tie the earlier entity in the list wins, and null comes back when nothing
    /// qualifies.
    /// </summary>
    public Entity GetClosestTarget(Vector2 position, EntityType entityType)
    {
        var entityList = GetEntitiesByType(entityType);
        var nearestDistance = float.MaxValue;
        
        Entity closestEntity = null;
        foreach (var entity in entityList)
        {
            if (entity is LivingEntity { IsDead: true }) continue;
            if (entity is Player { IsIgnore: true }) continue;
            if (IsHeld(entity)) continue;
            
            var distance = (entity.CenterPos - position).sqrMagnitude;
            if (distance >= nearestDistance) continue;
            
            nearestDistance = distance;
            closestEntity = entity;
        }
        return closestEntity;
    }

    /// <summary>
    /// A player counts as held when its Item has a holder that is not search-able; the scans in
    /// this class use this to leave such players out.
    /// </summary>
    private static bool IsHeld(Entity entity)
    {
        return entity is Player player && player.Item.Holder != null && !player.Item.Holder.IsSearchAbleHolder;
    }
    
    /// <summary>
    /// Measures from transform.position in 3D, unlike GetClosestTarget, which uses CenterPos; on a
    /// tie the first entity found is kept.
    /// </summary>
    public Entity GetFurthestTarget(Vector3 position, EntityType entityType)
    {
        var entityList = GetEntitiesByType(entityType);
        var maxDistance = float.MinValue;
        
        Entity furthestEntity = null;
        foreach (var entity in entityList)
        {
            if (entity is LivingEntity { IsDead: true }) continue;
            if (entity is Player { IsIgnore: true }) continue;
            if (IsHeld(entity)) continue;
            
            var distance = (entity.transform.position - position).sqrMagnitude;
            if (distance <= maxDistance) continue;
            
            maxDistance = distance;
            furthestEntity = entity;
        }
        return furthestEntity;
    }

    /// <summary>
    /// Keyed by the exact queried flag combination, so Enemy and Enemy|Player are separate entries.
    /// Each list is pooled and must be released to CollectionPool when its key is removed.
    /// </summary>
    private readonly Dictionary<EntityType, List<Entity>> _entityTypeDictionary = new();
    private readonly Dictionary<TeamType, List<Entity>> _teamDictionary = new();
    public ObservableList<Entity> Entities { get; } = new();
    public ObservableList<Player> Players { get; } = new();
    public ObservableList<LivingEntity> ObservableEnemies { get; } = new();
    /// <summary>
    /// Plain-list twin of ObservableEnemies, updated alongside it in Register and Unregister.
    /// </summary>
    public List<LivingEntity> Enemies { get; } = new();
    public ObservableList<LivingEntity> LivingEntities { get; } = new();

    /// <summary>
    /// Invalidates cached lists touched by a change. None on either side drops that whole cache.
    /// Otherwise it drops every type key that HasAnyFlag matches against entityType, and the single
    /// team key equal to teamType. For example, a change with team A releases only the cached
    /// team-A list. The next query rebuilds what was dropped.
    /// </summary>
    private void ListUpdated(EntityType entityType, TeamType teamType)
    {
        if (entityType == EntityType.None)
        {
            foreach (var list in _entityTypeDictionary.Values)
            {
                CollectionPool<List<Entity>, Entity>.Release(list);
            }
            _entityTypeDictionary.Clear();
        }
        else
        {
            // Keys are copied with ToList first, because removing from the dictionary while
            // enumerating its Keys would throw.
            foreach (var entityKey in _entityTypeDictionary.Keys.Where(key => key.HasAnyFlag(entityType)).ToList())
            {
                CollectionPool<List<Entity>, Entity>.Release(_entityTypeDictionary[entityKey]);
                _entityTypeDictionary.Remove(entityKey);
            }
        }

        if (teamType == TeamType.None)
        {
            foreach (var list in _teamDictionary.Values)
            {
                CollectionPool<List<Entity>, Entity>.Release(list);
            }
            _teamDictionary.Clear();
        }
        else
        {
            foreach (var teamKey in _teamDictionary.Keys.Where(key => key == teamType).ToList())
            {
                CollectionPool<List<Entity>, Entity>.Release(_teamDictionary[teamKey]);
                _teamDictionary.Remove(teamKey);
            }
        }
    }

    public bool Contains(Entity entity)
    {
        return Entities.Contains(entity);
    }

    /// <summary>
    /// Duplicate registrations return early. Only living entities whose type is not None enter the
    /// living, enemy and player lists. The main collider and every non-null additive collider are
    /// mapped back to the entity.
    /// </summary>
    public void Register(Entity entity)
    {
        if(Entities.Contains(entity)) return;
        Entities.Add(entity);
        if (entity is LivingEntity livingEntity && entity.EntityType != EntityType.None)
        {
            LivingEntities.Add(livingEntity);
            if (EntityType.Enemy.HasFlagNonAlloc(entity.EntityType))
            {
                ObservableEnemies.Add(livingEntity);
                Enemies.Add(livingEntity);
            }

            if (entity.EntityType.HasFlagNonAlloc(EntityType.Player))
            {
                // An entity flagged as Player must be a Player instance, or this cast throws.
                Players.Add((Player) livingEntity);
            }
        }
        if(entity.Collider2D != null)
            _colliderCache[entity.Collider2D] = entity;
        foreach (var col in entity.AdditiveCollider2Ds)
        {
            if(col == null) continue;
            _colliderCache[col] = entity;
        }
        // Clears the affected caches so the next query sees the new entity.
        ListUpdated(entity.EntityType, entity.Team);
    }

    public void Unregister(Entity entity)
    {
        if(!Entities.Contains(entity)) return;
        Entities.Remove(entity);
        if (entity is LivingEntity livingEntity)
        {
            LivingEntities.Remove(livingEntity);
            if (EntityType.Enemy.HasFlagNonAlloc(entity.EntityType))
            {
                ObservableEnemies.Remove(livingEntity);
                Enemies.Remove(livingEntity);
            }

            if (entity.EntityType.HasFlagNonAlloc(EntityType.Player))
            {
                Players.Remove((Player) livingEntity);
            }
        }

        // Scans the whole collider map by value, so this also removes colliders added through
        // RegisterCollider. The matches are collected before any removal.
        foreach (var col in _colliderCache.Where(pair => pair.Value == entity).Select(pair => pair.Key).ToList())
        {
            _colliderCache.Remove(col);
        }
        ListUpdated(entity.EntityType, entity.Team);
    }

    /// <summary>
    /// Hidden entities are left out when the cached lists are built, so a change in IsHide must
    /// drop those lists.
    /// </summary>
    public void UpdatedIsHide(Entity entity)
    {
        ListUpdated(entity.EntityType, entity.Team);
    }

    /// <summary>
    /// Maps the given collider only when the entity already has a main Collider2D; the caches are
    /// invalidated either way.
    /// </summary>
    public void RegisterCollider(Collider2D collider, Entity entity)
    {
        if (entity.Collider2D != null)
            _colliderCache[collider] = entity;
        ListUpdated(entity.EntityType, entity.Team);
    }
    
    /// <summary>
    /// A call with a single argument binds to this overload rather than the next one, because C#
    /// prefers the candidate without an omitted optional parameter. Hidden entities yield null
    /// here.
    /// </summary>
    public Entity GetEntityByCollider(Collider2D targetCollider)
    {
        var entity = _colliderCache.GetValueOrDefault(targetCollider);
        if (entity == null)
            return null;

        if (entity.IsHide)
            return null;

        return entity;
    }
    
    /// <summary>
    /// With getRootCollider, a living entity is returned only when the collider is its
    /// RootCollider. This overload does not check IsHide.
    /// </summary>
    public Entity GetEntityByCollider(Collider2D targetCollider, bool getRootCollider = false)
    {
        var entity = _colliderCache.GetValueOrDefault(targetCollider);
        if (entity is LivingEntity livingEntity && getRootCollider)
        {
            if(livingEntity.RootCollider == targetCollider)
                return livingEntity;
            return null;
        }
        
        return _colliderCache.GetValueOrDefault(targetCollider);
    }

    /// <summary>
    /// Returns the cached list itself, so callers must not modify it or keep it past the next
    /// register, unregister or hide change, when it goes back to the pool. It is built from
    /// entities that are activeSelf, not hidden, and share at least one bit with entityType;
    /// None-typed entities never match. For example, querying Enemy|Player collects both kinds into
    /// one list cached under that combined key. activeSelf is read only at build time.
    /// </summary>
    public List<Entity> GetEntitiesByType(EntityType entityType)
    {
        if (_entityTypeDictionary.TryGetValue(entityType, out var list)) return list;
        CollectionPool<List<Entity>, Entity>.Get(out list);
        
        foreach (var entity in Entities)
        {
            if (!entity.gameObject.activeSelf) continue;
            if ((entityType & entity.EntityType) == 0 || entity.EntityType == EntityType.None) continue;
            if(entity.IsHide) continue;
            list.Add(entity);
        }
        
        _entityTypeDictionary.Add(entityType, list);
        return list;
    }
    
    /// <summary>
    /// includeHidden builds a fresh, uncached list on every call, so the caller owns it and may
    /// change it.
    /// </summary>
    public List<Entity> GetEntitiesByType(EntityType entityType, bool includeHidden)
    {
        if(!includeHidden) return GetEntitiesByType(entityType);
        var list = new List<Entity>();
        foreach (var entity in Entities)
        {
            if (!entity.gameObject.activeSelf) continue;
            if ((entityType & entity.EntityType) == 0 || entity.EntityType == EntityType.None) continue;
            list.Add(entity);
        }
        
        return list;
    }

    /// <summary>
    /// Team version of GetEntitiesByType, with the same ownership rule: the cached pooled list is
    /// returned as-is. Querying TeamType.None always yields an empty list.
    /// </summary>
    public List<Entity> GetEntitiesByTeam(TeamType teamType)
    {
        if (_teamDictionary.TryGetValue(teamType, out var list)) return list;
        CollectionPool<List<Entity>, Entity>.Get(out list);
        
        foreach (var entity in Entities)
        {
            if (!entity.gameObject.activeSelf) continue;
            if (entity.Team != teamType || entity.Team == TeamType.None) continue;
            if(entity.IsHide) continue;
            list.Add(entity);
        }
        
        _teamDictionary.Add(teamType, list);
        return list;
    }
    
    /// <summary>
    /// The hidden-inclusive result is a new list that is never cached.
    /// </summary>
    public List<Entity> GetEntitiesByTeam(TeamType teamType, bool includeHidden)
    {
        if(!includeHidden) return GetEntitiesByTeam(teamType);
        var list = new List<Entity>();
        foreach (var entity in Entities)
        {
            if (!entity.gameObject.activeSelf) continue;
            if (entity.Team != teamType || entity.Team == TeamType.None) continue;
            list.Add(entity);
        }
        
        return list;
    }

    /// <summary>
    /// Passes no ignoreLayerMask, so the layer filter is off and every layer counts.
    /// </summary>
    public static List<Entity> GetAttackTargetsInRange(
        EntityType entityType,
        float detectionRange,
        Vector2 centerPos,
        float yRatio = 0.64f,
        bool isBottomAttack = false,
        bool ignoreInvincible = false,
        bool ignoreIsHide = false,
        bool detectOnlyLandedEntities = false)
    {
        return GetAttackTargetsAndPointInRange(entityType, detectionRange, centerPos, yRatio, isBottomAttack, ignoreInvincible, ignoreIsHide, detectOnlyLandedEntities: detectOnlyLandedEntities).Keys.ToList();
    }

    /// <summary>
    /// Returns each entity in range together with its nearest collider point, added in order of
    /// distance. The distance is elliptical: the y offset is divided by yRatio before it is
    /// compared to detectionRange. With yRatio 0.64 and range 2, a point 1.28 below still counts
    /// (1.28 / 0.64 = 2), while sideways the limit is 2. The search starts from the
    /// hidden-inclusive list and drops hidden entities unless ignoreIsHide is set.
    /// </summary>
    public static Dictionary<Entity, Vector2> GetAttackTargetsAndPointInRange(
        EntityType entityType,
        float detectionRange,
        Vector2 centerPos,
        float yRatio = 0.64f,
        bool isBottomAttack = false,
        bool ignoreInvincible = false,
        bool ignoreIsHide = false,
        bool ignoreLayerMask = true,
        bool detectOnlyLandedEntities = false)
    {
        var result = new List<(Entity entity, Vector2 point, float distance)>();
        // Without ignoreLayerMask only entities on the layers named after the asked types count.
        var layerMask = ignoreLayerMask ? ~0 : (int)Bullet.AttackTargetToLayerMask(entityType);
        foreach (var t in MonoSingleton<EntityManager>.Instance.GetEntitiesByType(entityType, true))
        {
            if(t.IsHide && !ignoreIsHide) continue;
            // The shift binds before &, so this tests the entity's layer bit against the mask; a
            // mask of ~0 passes every layer.
            if ((layerMask & 1 << t.gameObject.layer) == 0) continue;
            // With detectOnlyLandedEntities, living entities that are not grounded and players
            // whose Item is not grounded are skipped.
            if (detectOnlyLandedEntities && (t is LivingEntity { IsGroundedEntity: false } || t is Player { Item.IsGrounded: false })) continue;
            // Bottom attacks measure a player against its root collider instead of its main and
            // additive colliders.
            if (isBottomAttack && t is Player player)
            {
                if (!player.rootCollider2D.gameObject.activeInHierarchy) continue;
                var col = player.rootCollider2D;
                var point = col.ClosestPoint(centerPos);
                    
                var diff = point - centerPos;
                diff.y /= yRatio;
                var distSqr = Vector2.SqrMagnitude(diff);
                
                if (distSqr > detectionRange * detectionRange) continue;
                
                Debug.DrawLine(centerPos, point, Color.magenta, 1f);

                if (player.IsInvincible && !ignoreInvincible) continue;

                result.Add((player, point, Mathf.Sqrt(distSqr)));
            }
            else
            {
                if (t.Collider2D is not {enabled: true}) continue;
                // An inactive main collider yields an infinite point, so any active additive
                // collider replaces it. If none does, the squared distance stays infinite and the
                // range check drops the entity.
                var point = !t.Collider2D.gameObject.activeInHierarchy ? Vector2.positiveInfinity : t.Collider2D.ClosestPoint(centerPos);
                var dist = Vector2.Distance(centerPos, point);
                foreach (var col in t.AdditiveCollider2Ds)
                {
                    if (!col || !col.gameObject.activeInHierarchy) continue;

                    var additivePoint = col.ClosestPoint(centerPos);
                    var additiveDist = Vector2.Distance(centerPos, additivePoint);

                    // Keeps whichever collider point is nearest in plain distance; the elliptical
                    // scaling is applied only afterwards.
                    if (additiveDist >= dist) continue;
                    dist = additiveDist;
                    point = additivePoint;
                }
                    
                var diff = point - centerPos;
                diff.y /= yRatio;
                var distSqr = Vector2.SqrMagnitude(diff);
                if (distSqr > detectionRange * detectionRange) continue;
                
                Debug.DrawLine(centerPos, point, Color.magenta, 1f);

                // Invincibility is checked after the range test, so the debug line is drawn even
                // for targets that are then skipped.
                if (t is LivingEntity {IsInvincible: true} && !ignoreInvincible) continue;

                result.Add((t, point, Mathf.Sqrt(distSqr)));
            }
        }

        // Sorted ascending by the scaled distance, so the first entry added to the result is the
        // nearest.
        result.Sort((a, b) => a.distance.CompareTo(b.distance));
        var dic = new Dictionary<Entity, Vector2>();
        foreach (var (x, point, _) in result)
            dic.Add(x, point);
        return dic;
    }

    /// <summary>
    /// Non-living entities count as 0 health, so one of them beats any living entity with positive
    /// health. On a tie the first entity found wins, and null is returned when no entity qualifies.
    /// </summary>
    public Entity GetLowHpTarget(EntityType entityType)
    {
        var entityList = GetEntitiesByType(entityType);
        var lowestHp = float.MaxValue;
        
        Entity target = null;
        foreach (var entity in entityList)
        {
            if (entity is LivingEntity { IsDead: true }) continue;
            if (entity is Player { IsIgnore: true }) continue;
            if (IsHeld(entity)) continue;
            
            var hp = entity is LivingEntity livingEntity ? livingEntity.Health : 0f; 
            if (hp >= lowestHp) continue;
            
            lowestHp = hp;
            target = entity;
        }
        return target;
    }
    
    /// <summary>
    /// Same filters as GetLowHpTarget. With a strict comparison, the first entity found with the
    /// highest health is kept.
    /// </summary>
    public Entity GetHighHpTarget(EntityType entityType)
    {
        var entityList = GetEntitiesByType(entityType);
        var highestHp = float.MinValue;
        
        Entity target = null;
        foreach (var entity in entityList)
        {
            if (entity is LivingEntity { IsDead: true }) continue;
            if (entity is Player { IsIgnore: true }) continue;
            if (IsHeld(entity)) continue;
            
            var hp = entity is LivingEntity livingEntity ? livingEntity.Health : 0f; 
            if (hp <= highestHp) continue;
            
            highestHp = hp;
            target = entity;
        }
        return target;
    }
    
    /// <summary>
    /// Picks the upper median of the eligible health values. For example, sorted health values 10,
    /// 30, 50, 70 give index 4 / 2 = 2, so 50. It then returns the first entity in list order whose
    /// health approximately equals that value.
    /// </summary>
    public Entity GetMiddleHpTarget(EntityType entityType)
    {
        var entityList = GetEntitiesByType(entityType);
        var hpList = new List<float>();
        Entity entityTarget = null;

        foreach (var entity in entityList)
        {
            if (entity is LivingEntity { IsDead: true }) continue;
            if (entity is Player { IsIgnore: true }) continue;
            if (IsHeld(entity)) continue;
            
            var hp = entity is LivingEntity livingEntity ? livingEntity.Health : 0f; 
            hpList.Add(hp);
        }
        
        if (hpList.Count == 0) return null;
        
        hpList.Sort();
        var middleIndex = hpList.Count / 2;
        var targetHp = hpList[middleIndex];
        
        // The second pass repeats the first pass's filters, so it can only land on an entity whose
        // health was counted.
        foreach (var entity in entityList)
        {
            if (entity is LivingEntity { IsDead: true }) continue;
            if (entity is Player { IsIgnore: true }) continue;
            if (IsHeld(entity)) continue;
            
            var hp = entity is LivingEntity livingEntity ? livingEntity.Health : 0f;
            if (!Mathf.Approximately(hp, targetHp)) continue;
            
            entityTarget = entity;
            break;
        }
        
        return entityTarget;
    }

    /// <summary>
    /// Maps each main, additive or explicitly registered collider to its owning entity; several
    /// colliders may point to one entity.
    /// </summary>
    private readonly Dictionary<Collider2D, Entity> _colliderCache = new();

    /// <summary>
    /// ToList copies the cached list, so removing ineligible entries never alters the shared cache.
    /// </summary>
    internal Entity GetRandomTarget(EntityType entityType)
    {
        var entityList = GetEntitiesByType(entityType).ToList();
        if (entityList.Count == 0)
            return null;

        for (int i = 0; i < entityList.Count; i++)
        {
            var t = entityList[i];
            // Entities that are alive, not ignored and not held are kept; all others are removed.
            if (t is not LivingEntity { IsDead: true } && t is not Player { IsIgnore: true } && !IsHeld(t)) continue;

            entityList.RemoveAt(i);
            // Steps back so the element shifted into slot i is checked too.
            i--;
        }

        if (entityList.Count == 0) return null;

        // The int overload of Random.Range excludes the upper bound, so the index always falls
        // within the list.
        var index = UnityEngine.Random.Range(0, entityList.Count);

        return entityList[index];
    }
}

/// <summary>
/// Shortcuts that route entity registration through the scene's EntityManager, plus nearest-entity
/// searches over any sequence of entities.
/// </summary>
public static class EntityExtensions
{
    public static void Register(this Entity entity)
    {
        MonoSingleton<EntityManager>.Instance.Register(entity);
    }

    /// <summary>
    /// Acts only while the manager exists, so unregistering during teardown does nothing once the
    /// manager is gone.
    /// </summary>
    public static void Unregister(this Entity entity)
    {
        if(MonoSingleton<EntityManager>.IsExist)
            MonoSingleton<EntityManager>.Instance.Unregister(entity);
    }

    /// <summary>
    /// Uses real 3D distance to transform.position and skips only ignored players; dead or hidden
    /// entities are not filtered. Returns null for an empty sequence.
    /// </summary>
    public static T FindClosest<T>(this IEnumerable<T> entities, Vector3 position) where T : Entity
    {
        var nearestDistance = float.MaxValue;
        T closestEntity = null;
        foreach (var entity in entities)
        {
            if (entity is Player { IsIgnore: true }) continue;
            var distance = Vector3.Distance(entity.transform.position, position);
            if (distance >= nearestDistance) continue;
            nearestDistance = distance;
            closestEntity = entity;
        }

        return closestEntity;
    }
    
    /// <summary>
    /// Keeps only entities whose type passes HasFlagNonAlloc against entityType; this overload does
    /// not skip ignored players.
    /// </summary>
    public static T FindClosest<T>(this IEnumerable<T> entities, Vector3 position, EntityType entityType) where T : Entity
    {
        var nearestDistance = float.MaxValue;
        T closestEntity = null;
        foreach (var entity in entities)
        {
            if(!entity.EntityType.HasFlagNonAlloc(entityType)) continue;
            var distance = Vector3.Distance(entity.transform.position, position);
            if (distance >= nearestDistance) continue;
            nearestDistance = distance;
            closestEntity = entity;
        }

        return closestEntity;
    }
}
