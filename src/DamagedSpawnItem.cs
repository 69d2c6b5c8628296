/*
 * Breakable item that scatters other items each time it is hit. Start builds a weighted table from
 * the Spawn data, which is looked up by the item's id. Each call to TakeDamagePreProcessor rolls a
 * random count, picks items by weight, spawns them and drops them around itself, then defers to
 * the base hit handling.
 */
using System;
using System.Collections.Generic;
using CyvaVan.Data;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

public class DamagedSpawnItem : DamagedItemEvent, IWithData<Data.Items.Spawn>
{
    private readonly List<SpawnItem> _spawnItems = new();

    private bool _isDestroyed;

    private bool _isHaveTrait;
    private string _traitId = "";
    private Data.Items.Spawn _data;

    /// <summary>
    /// Hides the base Hit data. The base class's HitEffect still reads the Hit data.
    /// </summary>
    public new Data.Items.Spawn Data
    {
        get => _data ??= Database.Search<Data.Items.Spawn>(Item.Data.Id);
        set => _data = value;
    }

    public override void Start()
    {
        base.Start();
        // Pairs Items[i] with Ratios[i]. Ratios needs at least as many entries as Items.
        for (int i = 0; i < Data.Items.Length; i++)
        {
            SpawnItem spawnItem = new SpawnItem
            {
                itemId = Data.Items[i],
                spawnRatio = Data.Ratios[i],
            };
            _spawnItems.Add(spawnItem);
        }
    }

    public override void OnDespawned()
    {
        _isDestroyed = false;
        base.OnDespawned();
    }

    protected override void TakeDamagePreProcessor(AttackEvent evt)
    {
        if (_isDestroyed)
        {
            return;
        }

        // Spawning runs before the base checks, so it happens on every call that reaches this
        // method, including hits the base class then ignores.
        if (_spawnItems.Count != 0)
        {
            int bellRatio = _spawnItems.AsValueEnumerable()
                .Sum(item => item.spawnRatio);
            float amount = Random.Range(Data.Amount.x, Data.Amount.y);
            // The count is a float, so a fractional part adds one more item. An amount of 2.3
            // spawns 3 items, and 2.0 spawns 2.
            for (int i = 0; i < amount; i++)
            {
                float randomPercent = Random.Range(0f, bellRatio);
                float currentRatio = 0;

                // Weighted pick. With ratios 1 and 3 the total is 4. A roll of 2.5 passes the
                // running sum 1, stops at 4, and picks the second item.
                string holdItemId = _spawnItems.AsValueEnumerable().FirstOrDefault(spawnItem =>
                {
                    if (spawnItem.itemId == null)
                    {
                        throw new NullReferenceException("ItemPrefab is null");
                    }

                    currentRatio += spawnItem.spawnRatio;
                    return randomPercent < currentRatio;
                }).itemId;
                Item item = Database.GetAll<Data.Items.Item>().FirstOrDefault(x => x.Id == holdItemId).Spawn((Vector2)transform.position, Quaternion.identity);
                item.IsGrounded = false;
                // Only the first item spawned after a trait is set receives it, because the flag
                // is cleared here.
                if (_isHaveTrait)
                {
                    var traitData = Database.Search<Data.Traits.Trait>(_traitId);
                    item.AddTrait(Traits.TraitManager.CreateTrait(traitData));
                    _isHaveTrait = false;
                }

                // Each item is dropped at a random offset inside a circle of Data.Radius.
                ItemManager.Instance.RpcDrop(item, item.itemSpriteTransform.position, Random.insideUnitCircle * Data.Radius);
            }

        }

        base.TakeDamagePreProcessor(evt);
    }
}
