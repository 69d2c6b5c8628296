/*
 * Breakable box that turns a trait list set on the server into items. The first OnDestroyed call
 * fires the Open animation and marks the item vanishable. When the animation trigger then calls
 * back on the server, each trait is attached to a newly spawned Item_OrangeMatter placed near the
 * spawn point. Afterwards the sprites fade on clients and the box's item is removed. _isDestroyed
 * blocks repeat openings until the pooled object is despawned.
 */
using CyvaVan.Data;
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using DG.Tweening;
using ItemManagerUnsafe;
using CyvaVan.Util.CommandInterpreter;
using Mirror;
using Traits;
using UnityEngine;

public class TraitBoxItemEvent : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private readonly List<Data.Traits.Trait> _rewordTraits = new();
    
    [SerializeField] private CustomNetworkAnimator animator;

    [SerializeField] private Transform itemSpawnPoint;
    
    private static readonly int Open = Animator.StringToHash("Open");
    
    private ItemAnimationTrigger _itemAnimationTrigger;
    private SpriteRenderer[] _spriteRenderers;
    private bool _isDestroyed;
    private Item _item;

    private void Awake()
    {
        _itemAnimationTrigger = GetComponentInChildren<ItemAnimationTrigger>();
        _spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
        _item = GetComponent<Item>();
    }

    public void OnEnable()
    {
        _itemAnimationTrigger.Init(SpreadItems);
        foreach (SpriteRenderer spriteRenderer in _spriteRenderers)
        {
            // A zero-duration fade puts alpha back to 1 on each enable, undoing an earlier
            // RpcFade.
            spriteRenderer.DOFade(1f, 0);
        }
    }
    
    protected virtual void SpreadItems()
    {
        foreach (Data.Traits.Trait rewardTrait in _rewordTraits)
        {
            // insideUnitCircle scaled by 5.4 places each item at a random point within 5.4 units
            // of the spawn point.
            Vector2 randomPosition =
                (Vector2)itemSpawnPoint.position + UnityEngine.Random.insideUnitCircle * 5.4f;
            
            var item = Database.Search<Data.Items.Item>("Item_OrangeMatter")
                .Spawn(randomPosition, Quaternion.identity);
            // Each reward gets its own trait instance built by TraitManager from the trait data.
            item.AddTrait(TraitManager.CreateTrait(rewardTrait));
        }

        FadeOutAndRemove().Forget();
    }
    
    [ClientRpc]
    private void RpcFade()
    {
        foreach (SpriteRenderer spriteRenderer in _spriteRenderers)
        {
            spriteRenderer.DOFade(0f, 2f);
        }
    }

    public void OnSpawned()
    {
    }

    public void OnDespawned()
    {
        _isDestroyed = false;
    }

    public void OnDestroyed(AttackEvent attackEvent)
    {
        // Hits after the first are ignored, so Open fires only once per spawn.
        if (_isDestroyed)
        {
            return;
        }
        
        _isDestroyed = true;

        animator.SetTrigger(Open);

        _item.isVanishable = true;
    }
    
    [Server]
    public void SetRewordTraits(IEnumerable<Data.Traits.Trait> rewordTraits)
    {
        _rewordTraits.Clear();
        _rewordTraits.AddRange(rewordTraits);
    }
    
    /// <summary>
    /// Waits 3 s, fades clients over 2 s, waits out that fade, then removes the item.
    /// </summary>
    private async UniTask FadeOutAndRemove()
    {
        await UniTask.Delay(TimeSpan.FromSeconds(3));

        RpcFade();

        await UniTask.Delay(TimeSpan.FromSeconds(2));

        _item.Remove();
    }
}
