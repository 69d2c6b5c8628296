/*
 * A breakable chest that rolls a reward list and scatters it through ItemManager once it opens.
 * Awake builds a weighted table from the Spawn record that matches the item id. Each OnEnable
 * registers SpreadItems with the child ItemAnimationTrigger and rerolls the rewards. OnDestroyed
 * runs only once per spawn: it fires the Open trigger, makes the item vanishable and raises
 * OnBreakEvent. OnDespawned clears both flags so a pooled chest can break and spread again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Data;
using Data.Items;
using CyvaVan.Data;
using Mirror;
using Tutorials;
using UnityEngine;
using Random = UnityEngine.Random;

public class BaseRewardChestItemEvent : DamagedItemEvent
{
    /// <summary>
    /// Flat rewards, spread with the default SpreadItem call; trait orbs are kept apart in
    /// _rankRewards, one list per rank.
    /// </summary>
    protected readonly List<RewordItem> RewordItems = new();
    protected ExpDropData ExpDropData;
    [SerializeField] private CustomNetworkAnimator _animator;
    [SerializeField] private Transform _itemSpawnPoint;
    protected bool IsDestroyed;

    protected Transform ItemSpawnPoint => _itemSpawnPoint;
    protected float Range => 3.4f;
    private bool _isSpreadingItems;

    private readonly List<SpawnItem> _spawnItems = new();
    private readonly Dictionary<Rank, List<RewordItem>> _rankRewards = new();
    
    private ItemAnimationTrigger _itemAnimationTrigger;
    private static readonly int Open = Animator.StringToHash("Open");
    private Spawn _spawnData;
    
    protected override void Awake()
    {
        base.Awake();
        
        _itemAnimationTrigger = GetComponentInChildren<ItemAnimationTrigger>();
        _spawnData = Database.Search<Spawn>(Item.id);
        
        // Items and Ratios are read by the same index, so Ratios must be at least as long as
        // Items.
        for (int i = 0; i < _spawnData.Items.Length; i++)
        {
            SpawnItem item = new SpawnItem
            {
                itemId = _spawnData.Items[i],
                spawnRatio = _spawnData.Ratios[i]
            };
            _spawnItems.Add(item);
        }
    }

    public void OnEnable()
    {
        // OnEnable runs after Awake on first activation, so the trigger and spawn table already
        // exist here.
        _itemAnimationTrigger.Init(SpreadItems);
        SetRewordItems();
    }

    protected virtual void SpreadItems()
    {
        // Stays set until OnDespawned, so the chest spreads its rewards only once per spawn.
        if (_isSpreadingItems) return;
        
        _isSpreadingItems = true;
        ItemLivingEntity.HpSlider.RemoveHpBar();
        NetworkSingleton<ItemManager>.Instance.SpreadItem(_itemSpawnPoint.position, RewordItems, Range);
        foreach (var (rank, rewords) in _rankRewards)
        {
            NetworkSingleton<ItemManager>.Instance.SpreadItem(_itemSpawnPoint.position, rewords, rank, Range, false);
        }
    }

    public override void OnDespawned()
    {
        IsDestroyed = false;
        _isSpreadingItems = false;
        base.OnDespawned();
    }

    protected override void OnDestroyed(AttackEvent attackEvent)
    {
        if (IsDestroyed)
            return;
        
        IsDestroyed = true;
        _animator.SetTrigger(Open);
        Item.isVanishable = true;

        OnBreakEvent?.Invoke(attackEvent);
    }

    /// <summary>
    /// Replaces only the flat list and leaves any rank-grouped orbs from the last roll in place.
    /// </summary>
    [Server]
    public virtual void SetRewordItems(IEnumerable<RewordItem> rewordItems, ExpDropData expDropData)
    {
        RewordItems.Clear();
        RewordItems.AddRange(rewordItems);
        ExpDropData = expDropData;
    }

    protected virtual void SetRewordItems()
    {
        RewordItems.Clear();
        // Both collections are cleared first because the rank lists are filled as a side effect of
        // GetSpawnItemReward.
        _rankRewards.Clear();
        RewordItems.AddRange(GetSpawnItemReward());
    }

    protected virtual IEnumerable<RewordItem> GetSpawnItemReward()
    {
        List<RewordItem> rewordItems = new();
        float spawnAmount = Random.Range(_spawnData.Amount.x, _spawnData.Amount.y + 1);
        int ratioSum = _spawnData.Ratios.Sum();

        for (int i = 0; i < spawnAmount; i++)
        {
            // Weighted pick: the running ratio total is compared with the roll. With ratios 2 and
            // 3, a roll of 1.5 picks the first entry and 4 picks the second. currentRatio restarts
            // at 0 on each outer iteration.
            float randomPercent = Random.Range(0f, ratioSum);
            float currentRatio = 0;

            string randomId = _spawnItems.FirstOrDefault(spawnItem =>
            {
                if (spawnItem.itemId == null)
                    throw new NullReferenceException($"ItemPrefab is null");

                currentRatio += spawnItem.spawnRatio;
                return (randomPercent < currentRatio);
            }).itemId;
            
            // An id found in the item database becomes one plain reward; any other id is tried as
            // a Rank name.
            Data.Items.Item spawnItem = Database.GetAll<Data.Items.Item>().FirstOrDefault(x => x.Id == randomId);
            if (spawnItem != null)
            {
                rewordItems.Add(new RewordItem { id = spawnItem.Id, count = 1, traitChance = spawnItem.TraitChance });
                continue;
            }

            var spawnRank = Rank.None;
            if (Enum.TryParse(randomId, out Rank spawnTraitOrb) == false)
                continue;

            // Only Common, Epic and Legendary become trait orbs; other parsed ranks add nothing.
            switch (spawnTraitOrb)
            {
                case Rank.Common:
                case Rank.Epic:
                case Rank.Legendary:
                    spawnRank = spawnTraitOrb;
                    break;
                default:
                    continue;
            }

            // A rank gets a list the first time it is rolled, so SpreadItems spreads one batch per
            // rank.
            if (_rankRewards.TryGetValue(spawnRank, out var existingRewords) == false)
            {
                existingRewords = new List<RewordItem>();
                _rankRewards[spawnRank] = existingRewords;
            }

            existingRewords.Add(new RewordItem
            {
                id = ItemManager.GetTraitOrb(false, spawnRank),
                count = 1,
                traitChance = 0,
            });
        }

        return rewordItems;
    }

    protected virtual IEnumerable<RewordItem> GetWeaponReward(int min, int max, float traitChance)
    {
        // The int overload of Random.Range excludes its max, so max + 1 makes max possible: (1, 3)
        // gives 1 to 3. The iterator is lazy, so each enumeration rolls the count and ids again.
        int weaponCount = Random.Range(min, max + 1);
        for (int i = 0; i < weaponCount; i++)
        {
            yield return new RewordItem
            {
                id = NetworkSingleton<BadgeHolder>.Instance.GetRandomAvailableWeaponId(),
                count = 1,
                traitChance = traitChance
            };
        }
    }

    protected virtual IEnumerable<RewordItem> GetItemReward(int min, int max, float traitChance)
    {
        int itemCount = Random.Range(min, max + 1);
        for (int i = 0; i < itemCount; i++)
        {
            yield return new RewordItem
            {
                id = NetworkSingleton<BadgeHolder>.Instance.GetRandomAvailableItemId(),
                count = 1,
                traitChance = traitChance
            };
        }
    }

    [Server]
    public void AddRewordItem(RewordItem rewordItem)
    {
        RewordItems.Add(rewordItem);
    }
}
