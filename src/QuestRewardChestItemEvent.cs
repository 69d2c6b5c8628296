/*
 * Quest chest that holds a reward list set on the server. When its animation trigger fires on the
 * server, it drops every reward at the spawn point, fades its sprites on clients and then removes
 * its item. SetRewordItems replaces the whole list and must run before the trigger fires.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using ItemManagerUnsafe;
using Mirror;
using Tutorials;
using UnityEngine;

public class QuestRewardChestItemEvent : ItemEventBehaviour
{
    [SerializeField] private Transform _itemSpawnPoint;

    protected readonly List<RewordItem> RewordItems = new();
    private ItemAnimationTrigger _itemAnimationTrigger;
    private SpriteRenderer[] _spriteRenderers;

    protected override void Awake()
    {
        base.Awake();
        _itemAnimationTrigger = GetComponentInChildren<ItemAnimationTrigger>();
        _spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
    }

    public void OnEnable()
    {
        _itemAnimationTrigger.Init(SpreadItems);
        foreach (SpriteRenderer spriteRenderer in _spriteRenderers)
        {
            // A zero-duration fade puts alpha back to 1 on each enable, undoing an earlier RpcFade
            // on this pooled object.
            spriteRenderer.DOFade(1f, 0);
        }
    }
    
    private void SpreadItems()
    {
        foreach (RewordItem rewardItem in RewordItems)
        {
            NetworkSingleton<ItemManager>.Instance.DropItem(rewardItem, _itemSpawnPoint.position, 1f);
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
    
    [Server]
    public void SetRewordItems(IEnumerable<RewordItem> rewordItems)
    {
        RewordItems.Clear();
        RewordItems.AddRange(rewordItems);
    }

    /// <summary>
    /// Waits 3 s, starts a 2 s fade on clients, then waits those 2 s, so the item is removed only
    /// after the fade finishes.
    /// </summary>
    private async UniTask FadeOutAndRemove()
    {
        await UniTask.Delay(TimeSpan.FromSeconds(3));
        
        RpcFade();
        
        await UniTask.Delay(TimeSpan.FromSeconds(2));

        Item.Remove();
    }
}
