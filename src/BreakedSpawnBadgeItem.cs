/*
 * On destruction, drops a random number of items, each picked by weight from Data.Items, at the
 * item's position. On the server, each item's ratio becomes 1 if its id matches an upgraded
 * ItemUnlockUpgrade badge, or every item's ratio becomes 1 when no BadgeHolder exists. Items left
 * at 0 never drop. Each spawned item is dropped through an ItemManager RPC with a random offset
 * within Data.Radius. _isDestroyed limits this to once per life until OnDespawned.
 */
using System.Collections.Generic;
using System;
using ZLinq;
using Badges;
using ItemBadge = Badges.ItemBadge;
using Data.Badges;
using Data.Items;
using Data.Traits;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using Traits;
using UnityEngine;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(BreakHandle))]
public class BreakedSpawnBadgeItem : DamagedItemEvent, IWithData<Spawn>
{
    public Spawn Data { get; set; }
    
    [SerializeField] private bool _isSpawnNonTraitItem;
    
    private List<SpawnItem> _spawnItems = new();
    private static int[] _ratios;
    private bool _isDestroyed;

    private string _traitId = "";
    private bool _isHaveTrait;
    
    private int[] Ratios => _ratios ??= Data.Items.Length == 0 ? Array.Empty<int>() : new int[Data.Items.Length];
    
    public override void Start()
    {
        base.Start();

        // One entry per data item, starting at ratio 0, so nothing can drop until OnDestroyed
        // raises the ratios.
        for (int i = 0; i < Data.Items.Length; i++)
        {
            SpawnItem item = new()
            {
                itemId = Data.Items[i],
                spawnRatio = 0
            };
            _spawnItems.Add(item);
        }
    }
    
    #region DEBUG

    private void OnDrawGizmosSelected()
    {
        // The empty catch skips the gizmo when Data is not yet set.
        try
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position, Data.Radius);
        }
        catch
        {
        }
    }
    #endregion

    public override void OnDespawned()
    {
        _isDestroyed = false;
        base.OnDespawned();
    }

    protected override void OnDestroyed(AttackEvent attackEvent)
    {
        if (_isDestroyed)
            return;

        _isDestroyed = true;
        // Only the server raises ratios; where none were raised, the total below is 0 and only the
        // base destruction runs.
        if (NetworkServer.active && _spawnItems.Count != 0)
        {
            if (NetworkSingleton<BadgeHolder>.IsExist)
            {
                foreach (var badgeId in NetworkSingleton<BadgeHolder>.Instance.GetUpgradedBadges())
                {
                    if (NetworkSingleton<BadgeHolder>.Instance.GetBadge(badgeId) is ItemBadge.ItemUnlockUpgrade)
                    {
                        for (int i = 0; i < _spawnItems.Count; i++)
                        {
                            // Matching entries are replaced whole with ratio 1; several badges for
                            // the same id leave it at 1.
                            if (_spawnItems[i].itemId == ((ItemBadge.ItemUnlockUpgrade)NetworkSingleton<BadgeHolder>.Instance.GetBadge(badgeId)).ItemId)
                            {
                                _spawnItems[i] = new SpawnItem()
                                {
                                    itemId = _spawnItems[i].itemId,
                                    spawnRatio = 1
                                };
                            }
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < _spawnItems.Count; i++)
                {
                    SpawnItem spawnItem = _spawnItems[i];
                    _spawnItems[i] = new SpawnItem()
                    {
                        itemId = spawnItem.itemId,
                        spawnRatio = 1
                    };
                }
            }
        }

        // Ratios are 0 or 1, so the total equals the number of unlocked items.
        float totalRatio = _spawnItems.Sum(spawnItem => spawnItem.spawnRatio); // 전체 확률 계산
        if (totalRatio == 0)
        {
            base.OnDestroyed(attackEvent);
            return;
        }
        
        // The integer Random.Range excludes its maximum, so the +1 makes Amount.y inclusive:
        // Amount (1, 3) yields 1, 2 or 3.
        int amount = UnityEngine.Random.Range((int)Data.Amount.x, (int)Data.Amount.y + 1);
        for (int i = 0; i < amount; i++)
        {
            // Ratios 1, 0 and 1 give a total of 2. A roll of 1.4 reaches cumulative 1, 1 and then
            // 2, so it picks the third item. A zero-ratio entry never raises the sum and is never
            // picked.
            float randomPercent = UnityEngine.Random.Range(0f, totalRatio); // 확률 계산용 랜덤 값
            float currentRatio = 0; // 구간 계산용 값
            
            if (Database.TrySearch(_spawnItems.FirstOrDefault(spawnItem =>
                {
                    // A null id throws before its ratio is counted.
                    if (spawnItem.itemId == null)
                    {
                        throw new NullReferenceException("ItemPrefab is null");
                    }
                    currentRatio += spawnItem.spawnRatio;
                    return randomPercent < currentRatio; // 구간에 해당하는 아이템을 찾았는지 확인
                }).itemId, out global::Data.Items.Item item))
            {
                // Trait chance is the item's own only in the "GameMerge" scene and when
                // _isSpawnNonTraitItem is off; otherwise it is 0.
                var traitChance = _isSpawnNonTraitItem
                    ? 0
                    : SceneManager.GetActiveScene().name == "GameMerge"
                        ? item.TraitChance
                        : 0;
                var spawnedItem = item.Spawn(transform.position, Quaternion.identity, traitChance, ItemSpawnType.Drop);
                spawnedItem.IsGrounded = false;
                if (_isHaveTrait)
                {
                    global::Data.Traits.Trait trait = Database.Search<global::Data.Traits.Trait>(_traitId);
                    spawnedItem.AddTrait(TraitManager.CreateTrait(trait));
                    _isHaveTrait = false;
                }
                
                // The landing offset is a random point inside a circle of Data.Radius.
                NetworkSingleton<ItemManager>.Instance.RpcDrop(spawnedItem, spawnedItem.itemSpriteTransform.position, UnityEngine.Random.insideUnitCircle * Data.Radius, 1f, 8f);
            }
        }

        // The base destruction runs only after all drops are spawned.
        base.OnDestroyed(attackEvent);
    }
}
