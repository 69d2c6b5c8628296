/*
 * Base networked component for every game entity: it registers with EntityManager while enabled
 * and loads its Data record from the Database by registryId. Awake and OnSpawned copy the entity
 * type, attack-target flags and team from that record; the targeting queries then filter on them.
 * CanAttack answers whether a target is valid and keeps its answers for the rest of the frame. The
 * range queries ask EntityManager for candidates, filter them with CanAttack, CanDamage-style team
 * rules or same-team checks, and measure distance with EntityIfInRange. RpcDrop waits for the
 * network object, then plays a drop animation on clients through DropDrop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using JetBrains.Annotations;
using CyvaVan.CommandInterpreter.Attributes;
using CyvaVan.Data;
using CyvaVan.GameLog;
using Mirror;
using R3;
using Scripts.Util.State;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.VFX;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[PrefabLabel("Entity")]
public class Entity : NetworkBehaviour, IWithData<Data.Entity>, IPoolable
{
    /// <summary>
    /// Key for Database.Search in Data; changing it with SetId after Data has been read does not
    /// refresh the cached record.
    /// </summary>
    [SerializeField, FormerlySerializedAs("id")]
    protected string registryId;

    [SerializeField] public Transform Center;

    public Transform Transform;
    public Vector3 CenterOffset;
    [SerializeField] protected Collider2D EarlyCollider2D;

    /// <summary>
    /// Set in Awake from EarlyCollider2D or the first Collider2D in the children; EntityIfInRange
    /// measures distance to it.
    /// </summary>
    [NonSerialized]
    public Collider2D Collider2D;
    
    [SerializeField]
    public Collider2D[] AdditiveCollider2Ds;
    public string Id => registryId;
    public string GetId() => registryId;
    public void SetId(string id) => registryId = id;

    public EntityType EntityType { get; set; }
    public EntityType AttackTargets { get; set; }
    public TeamType Team { get; set; }

    public bool IsRegistered => EntityManager.Instance.Entities.Contains(this);

    private Data.Entity _data;

    /// <summary>
    /// Keyed by target and the ignoreInvincible flag, so the two variants of a query are cached
    /// apart; LateUpdate empties it, so a result holds for one frame at most.
    /// </summary>
    private Dictionary<(Entity, bool), bool> _canAttackCache = new Dictionary<(Entity, bool), bool>();

    public readonly State IsHide = new State();

    [ServerCallback, ClientRpc]
    public void RpcSetIsHide(bool isHide, NetworkBehaviour caller)
    {
        if (isHide)
            IsHide.Active(caller);
        else
            IsHide.DeActive(caller);
    }

    /// <summary>
    /// Returns zero for a destroyed component or when neither Center nor transform exists;
    /// otherwise uses Center's position and falls back to the object's own transform.
    /// </summary>
    public Vector2 CenterPos
    {
        get
        {
            if (!this)
            {
                return Vector2.zero;
            }

            if (!Center && !transform)
            {
                return Vector2.zero;
            }

            return Center?.position ?? transform.position;
        }
        private set => Center.position = value;
    }

    public Data.Entity Data
    {
        // The first read looks the record up by registryId and keeps it; a value assigned through
        // the setter replaces that lookup.
        get => _data ??= Database.Search<Data.Entity>(registryId);
        set => _data = value;
    }

    protected virtual void LateUpdate()
    {
        _canAttackCache.Clear();
    }

    /// <summary>
    /// Center has to be set before CenterOffset is taken, and reading Data here triggers the lazy
    /// Database lookup, so registryId must already be serialized.
    /// </summary>
    protected virtual void Awake()
    {
        Transform = transform;
        if (!Center)
        {
            Center = transform;
        }

        CenterOffset = Center.position - transform.position;
        this.EntityType = Data.EntityType;
        AttackTargets = Data.AttackTargets;
        Team = Data.TeamType;

        if (!EarlyCollider2D)
        {
            Collider2D = GetComponentInChildren<Collider2D>();
        }
        else
        {
            Collider2D = EarlyCollider2D;
        }

        // Each change of IsHide is reported to EntityManager, so any lists it keeps of hidden
        // entities stay current.
        IsHide.ToReactiveState().Subscribe(OnIsHideChanged).AddTo(this);
    }

    private void OnIsHideChanged(bool isHide)
    {
        EntityManager.Instance.UpdatedIsHide(this);
    }

    /// <summary>
    /// OnDisable and OnDestroy both unregister, so a pooled entity leaves EntityManager's list
    /// while inactive and rejoins when enabled again.
    /// </summary>
    protected virtual void OnEnable()
    {
        this.Register();
    }

    protected virtual void OnDisable()
    {
        this.Unregister();
    }

    protected virtual void OnDestroy()
    {
        this.Unregister();
    }

    public bool CanAttack(Entity otherEntity, bool ignoreInvincible)
    {
        // this문이 여기 감지안하는 이유
        // https://discussions.unity.com/t/why-does-unity-say-the-destroyed-object-this-its-not-because-of-this-reference/915546
        if (otherEntity == null || otherEntity.Data == null)
        {
            return false;
        }

        // The cheap flag and team checks run before the cache lookup, so only targets that pass
        // them are cached.
        if (!AttackTargets.HasFlagNonAlloc(otherEntity.EntityType))
        {
            return false;
        }

        if (!Team.IsCanAttack(otherEntity.Team))
        {
            return false;
        }

        if (_canAttackCache.TryGetValue((otherEntity, ignoreInvincible), out var value))
        {
            return value;
        }

        bool result;
        // A target counts only if it is an IDamageTaker, passes the IsHide test, is not a rolling
        // Player and is not a dead LivingEntity. An invincible LivingEntity counts only when
        // ignoreInvincible is true.
        if (otherEntity is IDamageTaker && !otherEntity.IsHide)
        {
            if (otherEntity is not Player { IsRolling: true } && otherEntity is not LivingEntity { IsDead: true } && (otherEntity is not LivingEntity { IsInvincible: true } || ignoreInvincible))
            {
                result = true;
            }
            else
            {
                result = false;
            }
        }
        else
        {
            result = false;
        }

        _canAttackCache[(otherEntity, ignoreInvincible)] = result;

        return result;
    }

    public bool CanAttack(Entity otherEntity) => CanAttack(otherEntity, false);

    /// <summary>
    /// Unlike CanAttack, this checks only the damage-taker interface and team rules; it ignores
    /// type flags, hiding, death, invincibility and the cache.
    /// </summary>
    public bool CanDamage(Entity otherEntity)
    {
        if (otherEntity is not IDamageTaker) return false;
        if (!Team.IsCanAttack(otherEntity.Team)) return false;
        return true;
    }

    /// <summary>
    /// Buffs go only to LivingEntity targets on exactly the same team.
    /// </summary>
    public bool CanBuff(Entity otherEntity)
    {
        if (otherEntity is not LivingEntity) return false;
        if (Team != otherEntity.Team) return false;
        return true;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single)
        {
            return;
        }

        OnEnable();
    }

    private bool IsMyTeam(Entity entity)
    {
        return Team == entity.Team;
    }

    /// <summary>
    /// Measures from this entity's CenterPos. The entity itself is on its own team and is not
    /// excluded, so it is returned too when its own collider lies within range.
    /// </summary>
    public List<Entity> GetTeamInRange(float detectionRange)
    {
        List<Entity> result = new();
        foreach (var entity in EntityManager.Instance.Entities)
        {
            if (IsMyTeam(entity))
            {
                var attackPos = CenterPos;
                if (EntityIfInRange(entity, attackPos, detectionRange) is { } entityInRange)
                    result.Add(entityInRange);
            }
        }

        return result;
    }

    /// <summary>
    /// The list comes from CollectionPool, so the caller must dispose the returned PooledObject to
    /// give the list back; the list is not valid after that.
    /// </summary>
    [MustDisposeResource]
    public PooledObject<List<LivingEntity>> GetAttackTargetsInRange(EntityType entityType, float detectionRange, out List<LivingEntity> list, Vector2 attackPosition = default)
    {
        // A default (0,0) argument means "use CenterPos", so an explicit origin at exactly the
        // world origin also falls back to CenterPos.
        var attackPos = attackPosition == default ? CenterPos : attackPosition;
        var entitiesByType = EntityManager.Instance.GetEntitiesByType(entityType);
        var collectionPool = CollectionPool<List<LivingEntity>, LivingEntity>.Get(out list);
        foreach (var entity in entitiesByType)
        {
            if (CanAttack(entity))
            {
                if (entity is LivingEntity { IsDead: true })
                {
                    continue;
                }

                if (EntityIfInRange(entity, attackPos, detectionRange) is LivingEntity entityInRange)
                    list.Add(entityInRange);
            }
        }

        return collectionPool;
    }

    /// <summary>
    /// Collects entities of the given type that can attack this one, no matter whether this one can
    /// attack them back.
    /// </summary>
    public List<Entity> GetThreatTargetsInRange(EntityType entityType, float detectionRange)
    {
        List<Entity> result = new();
        var entitiesByType = EntityManager.Instance.GetEntitiesByType(entityType);
        foreach (var entity in entitiesByType)
        {
            if (entity.CanAttack(this))
            {
                var attackPos = CenterPos;
                if (EntityIfInRange(entity, attackPos, detectionRange) is { } entityInRange)
                    result.Add(entityInRange);
            }
        }

        return result;
    }

    /// <summary>
    /// Yields lazily, so the filtering and distance checks run only as the caller enumerates; both
    /// entities must be able to attack each other.
    /// </summary>
    public IEnumerable<Entity> GetHostileTargetsInRange(EntityType entityType, float detectionRange)
    {
        var entitiesByType = EntityManager.Instance.GetEntitiesByType(entityType);
        foreach (var entity in entitiesByType)
        {
            if (entity.CanAttack(this) && CanAttack(entity))
            {
                var attackPos = CenterPos;
                if (EntityIfInRange(entity, attackPos, detectionRange) is { } entityInRange)
                    yield return entityInRange;
            }
        }
    }

    public void AddAdditiveCollider(Collider2D col2d)
    {
        // Builds a new array on each call, then maps the collider to this entity in EntityManager.
        AdditiveCollider2Ds = this.AdditiveCollider2Ds.Append(col2d).ToArray();

        EntityManager.Instance.RegisterCollider(col2d, this);
    }
    
    /// <summary>
    /// Takes the smallest distance from attackPos to the closest point on the main collider and on
    /// every active additive collider. With no active collider the distance stays float.MaxValue,
    /// so the entity is out of any finite range. For example, main collider 3 away, additive 1.5
    /// away, range 2: the minimum is 1.5, so the entity is returned.
    /// </summary>
    private static Entity EntityIfInRange(Entity entity, Vector2 attackPos, float detectionRange)
    {
        var closestPointDistance = float.MaxValue;

        if (entity.Collider2D && entity.Collider2D.gameObject.activeInHierarchy)
        {
            closestPointDistance = Vector2.Distance(entity.Collider2D.ClosestPoint(attackPos), attackPos);
        }

        foreach (var addionalCol2d in entity.AdditiveCollider2Ds)
        {
            if (addionalCol2d && addionalCol2d.gameObject.activeInHierarchy)
            {
                var point = addionalCol2d.ClosestPoint(attackPos);
                var distance = Vector2.Distance(attackPos, point);
                if (distance >= closestPointDistance) continue;
                closestPointDistance = distance;
            }
        }

        return closestPointDistance <= detectionRange ? entity : null;
    }

    /// <summary>
    /// Repeats Awake's copy from Data each time OnSpawned runs.
    /// </summary>
    public virtual void OnSpawned()
    {
        this.EntityType = Data.EntityType;
        AttackTargets = Data.AttackTargets;
        Team = Data.TeamType;
    }

    public virtual void OnDespawned()
    {
        
    }

    private async UniTask WaitForConnect()
    {
        // Yields one frame at a time and stops once netIdentity exists or the object is a client.
        while (!netIdentity && !this.isClient)
        {
            await UniTask.Yield();
        }
    }

    /// <summary>
    /// Not an RPC itself; it starts the async wait and returns at once, and the ClientRpc is sent
    /// only after WaitForConnect completes.
    /// </summary>
    public void RpcDrop(Vector3 startPosition, Vector2 endPosition, float height, float duration, float yRatio = 0)
    {
        WaitAndDrop(startPosition, endPosition, height, duration, yRatio).Forget();
    }

    private async UniTask WaitAndDrop(Vector3 startPosition, Vector2 endPosition, float height, float duration, float yRatio = 0)
    {
        await WaitForConnect();
        yRatio = yRatio == 0 ? ExplosionManager.YRatio : yRatio;
        DropDrop(startPosition, endPosition, height, duration);
    }

    /// <summary>
    /// A LivingEntity slides its root in a straight line to startPosition plus the offset while its
    /// sprite makes one local jump of the given height, which gives an arc. Other entities jump
    /// from their current position by the offset; startPosition is unused in that branch.
    /// </summary>
    [ClientRpc]
    private void DropDrop(Vector3 startPosition, Vector3 randomPos, float height, float duration)
    {
        if (this is LivingEntity livingEntity)
        {
            transform.DOMove(startPosition + randomPos, duration).SetEase(Ease.Linear);
            livingEntity.SpriteTransform.DOLocalJump(livingEntity.SpriteTransformOffset, height, 1, duration).SetEase(Ease.Linear);
        }
        else
        {
            transform.DOJump(transform.position + randomPos, height, 1, duration).SetEase(Ease.Linear);
        }
    }
}
