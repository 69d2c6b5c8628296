/*
 * Holds an entity captive. Once SetEntity assigns a target, each Update pulls that target back to
 * within _maxLength of the cage. The cage opens when the target dies, or when the cage's own
 * LivingEntity dies on the server. Targets is a static list shared by every cage: entries are
 * added in SetEntity and removed on death or despawn.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class CageItem : OpenableItemEvent
{
    private CustomNetworkAnimator _animator;
    private ItemAnimationTrigger _itemAnimationTrigger;

    [SerializeField]
    private float _maxLength = .2f;

    private static readonly int OpenHash = Animator.StringToHash("Open");
    private static readonly int FailOpenHash = Animator.StringToHash("FailOpen");

    /// <summary>
    /// Shared by all cages. SetEntity adds without checking for duplicates, and each Remove drops
    /// only one occurrence.
    /// </summary>
    public static List<Entity> Targets = new List<Entity>();

    public Entity Target => _entity;

    [SyncVar]
    private Entity _entity;

    private LivingEntity _currentEntity;

    protected override void Awake()
    {
        base.Awake();

        _animator = GetComponentInChildren<CustomNetworkAnimator>();
        _itemAnimationTrigger = _animator.GetComponent<ItemAnimationTrigger>();
        _currentEntity = GetComponent<LivingEntity>();
        _currentEntity.OnServerDeadEvent += OnDead;
    }

    public override void OnSpawned()
    {
        base.OnSpawned();

        // Hands RemoveObject to the animation trigger as its callback, so the item is removed when
        // that trigger invokes it.
        _itemAnimationTrigger.Init(RemoveObject);
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        Targets.Remove(_entity);
        _entity = null;
    }

    protected void RemoveObject()
    {
        Item.Remove();
    }

    private void OnDead(AttackEvent attackEvent)
    {
        IsOpen = true;
        Targets.Remove(_entity);
    }

    protected override void Open(ItemHolder itemHolder)
    {
        _animator.SetTrigger(OpenHash);
        base.Open(itemHolder);
    }

    protected override void FailOpening()
    {
        _animator.SetTrigger(FailOpenHash);
        base.FailOpening();
    }

    protected override void OnInteract(ItemHolder itemHolder)
    {
        base.OnInteract(itemHolder);
    }

    public void SetEntity(Entity entity)
    {
        _entity = entity;
        Targets.Add(entity);
    }

    private void Update()
    {
        if (_entity == null || IsOpen)
        {
            return;
        }

        if (_entity is LivingEntity { IsDead: true })
        {
            // Only the server fires the trigger and sets IsOpen; on clients this branch only skips
            // the pull.
            if (isServer)
            {
                _animator.SetTrigger(OpenHash);
                IsOpen = true;
            }

            return;
        }

        Vector3 diff = _entity.transform.position - transform.position;

        // The cast to Vector2 sets the target's z to 0. Example with _maxLength 0.2: a target 0.5
        // units right of the cage is moved to 0.2 units right, while one 0.1 away keeps its x and
        // y.
        _entity.transform.position = (Vector2)transform.position + Vector2.ClampMagnitude(diff, _maxLength);
    }
}
