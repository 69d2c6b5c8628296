using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// A pooled shot that every peer runs on its own copy. BulletManager takes one from the pool,
/// gives it its attack, speed, range and start, and Fires it at a point; each frame it checks its
/// range, moves along transform.right and casts ahead for an entity it may attack. Only the copy
/// that created the shot (IsCreatedBullet) deals damage; the hit is then told to every peer
/// (OnClientBulletHit, and OnServerBulletHit on the server). Life counts the hits left; the owner
/// returns the shot to the pool through BulletManager and every peer hides its copy.
/// </summary>
public class Bullet : MonoBehaviour, IPoolSpawn, IPoolDespawn
{
    [SerializeField] protected float maxDistance = 10f;
    [SerializeField] private SpriteRenderer bulletSpriteRenderer;
    [SerializeField] private int defaultLife = 1;
    [SerializeField] private GameObject penetratingEffect;

    public AttackEvent attackEvent;
    public float Speed { get; set; }
    public float OriginalSpeed { get; private set; }
    public LayerMask LayerMask { get; protected set; }
    public bool IsCreatedBullet { get; set; }
    public int Life { get; protected set; }
    public NetworkUuid NetworkUuid { get; private set; }
    public Vector2 StartPosition { get; private set; }
    public Vector2 StartDirection { get; private set; }
    public Vector2 TargetPosition { get; protected set; }
    public List<GameObject> DamagedTarget { get; } = new();
    public SpriteRenderer BulletSpriteRenderer => bulletSpriteRenderer;
    protected Player Player { get; private set; }

    public event Action<Bullet> OnLocalBulletDestroy;
    public event Action<Bullet, AttackEvent> OnServerBulletHit;
    public event Action<Bullet, AttackEvent> OnClientBulletHit;
    public event Action<Bullet, Entity> OnBulletReceived;

    private bool _isDestroyed;
    /// <summary>Whether this flight has shown its pierce effect; a shot shows it once, at its first pierce.</summary>
    protected bool _isCreatePenetratingEffect;

    public virtual void OnSpawned()
    {
        _isDestroyed = false;
        _isCreatePenetratingEffect = false;
        Life = defaultLife;
        DamagedTarget.Clear();
        if (bulletSpriteRenderer) bulletSpriteRenderer.enabled = true;
    }

    public virtual void OnDespawned()
    {
        RaiseLocalDestroy();
    }

    public virtual void SetAttackEvent(AttackEvent attackEvent)
    {
        this.attackEvent = attackEvent;
        Player = attackEvent?.attacker as Player;
        if (attackEvent?.attacker) LayerMask = AttackTargetToLayerMask(attackEvent.attacker.AttackTargets);
    }

    public virtual void SetSpeed(float speed)
    {
        Speed = speed;
        OriginalSpeed = speed;
    }

    public void SetMaxDistance(float distance) => maxDistance = distance;
    public void SetStartPosition(Vector2 position) => StartPosition = position;
    public void SetBulletID(NetworkUuid networkUuid) => NetworkUuid = networkUuid;

    public virtual void SetSprite(Sprite sprite)
    {
        if (bulletSpriteRenderer) bulletSpriteRenderer.sprite = sprite;
    }

    public void SetLife(int life) => Life = life;
    public void SetInfinityLife() => Life = int.MaxValue;

    public void AddLife(int amount)
    {
        if (Life != int.MaxValue) Life += amount;
    }

    /// <summary>Called by the weapon once the shot is set up; a new shot has hit nothing yet.</summary>
    public void OnCreateBullet() => DamagedTarget.Clear();

    /// <summary>Turns toward the target point and starts flying.</summary>
    public virtual void Fire(Vector2 target)
    {
        gameObject.SetActive(true);
        TargetPosition = target;
        var direction = target - (Vector2)transform.position;
        if (direction != Vector2.zero) transform.right = direction.normalized;
        StartDirection = transform.right;
    }

    protected virtual void Update()
    {
        DistanceCheck();
        MoveAndCheck();
    }

    protected virtual void DistanceCheck()
    {
        if (Vector2.Distance(transform.position, StartPosition) > maxDistance) DestroyBullet();
    }

    /// <summary>Moves one frame's step and casts that far ahead for an entity the attacker may hit.</summary>
    protected virtual void MoveAndCheck()
    {
        var step = (Vector2)transform.right * (Speed * Time.deltaTime);
        var from = (Vector2)transform.position;
        var hit = Physics2D.Linecast(from, from + step, LayerMask);
        transform.position += (Vector3)step;
        if (!hit || attackEvent?.attacker == null) return;
        var target = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider);
        if (target is not IDamageTaker damageTaker || !BulletHitCondition(attackEvent.attacker, target)) return;
        attackEvent.position = hit.point;
        OnCollision(damageTaker);
    }

    protected virtual bool BulletHitCondition(Entity attacker, Entity target) =>
        attacker != null && target != null && attacker != target && attacker.CanAttack(target);

    /// <summary>
    /// A hit counts once per target and costs one Life. A player's shot deals damage on its
    /// owner's peer, any other shot on the server.
    /// </summary>
    protected virtual void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet || other is not Entity target || attackEvent?.attacker == null) return;
        if (!BulletHitCondition(attackEvent.attacker, target)) return;
        if (attackEvent.attacker is Player ? !attackEvent.attacker.isOwned : !NetworkServer.active) return;
        if (target is LivingEntity { IsDead: true } || DamagedTarget.Contains(target.gameObject)) return;

        AttackThis(other);
        DamagedTarget.Add(target.gameObject);
        BulletHitTrigger();
        if (--Life <= 0) DestroyBullet();
        else if (!_isCreatePenetratingEffect && penetratingEffect)
        {
            _isCreatePenetratingEffect = true;
            Instantiate(penetratingEffect, attackEvent.position, transform.rotation);
        }
    }

    protected virtual void AttackThis(IDamageTaker target)
    {
        attackEvent.target = target as Entity;
        target.TakeDamage(attackEvent);
    }

    /// <summary>Tells every peer that this shot hit (with the target in the attack event).</summary>
    protected void BulletHitTrigger()
    {
        if (NetworkClient.ready || NetworkServer.active)
            NetworkSingleton<BulletManager>.Instance.CmdExecuteBulletHit(NetworkUuid, attackEvent);
        else
            ExecuteBulletHit(this, attackEvent);
    }

    public void ExecuteBulletHit(Bullet bullet, AttackEvent hitEvent)
    {
        OnClientBulletHit?.Invoke(bullet, hitEvent);
        if (NetworkServer.active) OnServerBulletHit?.Invoke(bullet, hitEvent);
    }

    /// <summary>Shares a new target with the other peers' copies.</summary>
    public void Send(Entity target) =>
        NetworkSingleton<BulletManager>.Instance.CmdBulletDataSyncer(NetworkUuid, target);

    public void Receive(Entity target)
    {
        if (attackEvent != null) attackEvent.target = target;
        OnBulletReceived?.Invoke(this, target);
    }

    /// <summary>The owner returns the shot to the pool on every peer; every peer hides its copy.</summary>
    public void DestroyBullet()
    {
        if (_isDestroyed) return;
        RaiseLocalDestroy();
        if (NetworkUuid.IsOwned) NetworkSingleton<BulletManager>.Instance.DestroyBullet(this);
        gameObject.SetActive(false);
    }

    /// <summary>Removes the shot whoever owns it (used by the server to clear shots).</summary>
    public void Destroy()
    {
        if (_isDestroyed) return;
        RaiseLocalDestroy();
        NetworkSingleton<BulletManager>.Instance.DestroyBullet(this);
        gameObject.SetActive(false);
    }

    /// <summary>Stops and hides the shot, lets its trail fade, then removes it.</summary>
    public void WaitAndRelease() => WaitAndReleaseAsync().Forget();

    private async UniTaskVoid WaitAndReleaseAsync()
    {
        enabled = false;
        if (bulletSpriteRenderer) bulletSpriteRenderer.enabled = false;
        var trail = GetComponentInChildren<TrailRenderer>();
        if (await UniTask.WaitForSeconds(trail ? trail.time : 0.1f, cancellationToken: destroyCancellationToken)
                .SuppressCancellationThrow()) return;
        enabled = true;
        Destroy();
    }

    private void RaiseLocalDestroy()
    {
        if (_isDestroyed) return;
        _isDestroyed = true;
        OnLocalBulletDestroy?.Invoke(this);
        OnLocalBulletDestroy = null;
    }

    /// <summary>The physics layers of the entity types given: each type named in the set is its layer.</summary>
    public static LayerMask AttackTargetToLayerMask(EntityType entityType)
    {
        var names = new List<string>();
        foreach (EntityType type in Enum.GetValues(typeof(EntityType)))
            if (type != EntityType.None && (entityType & type) == type)
                names.Add(type.ToString());
        return LayerMask.GetMask(names.ToArray());
    }
}
