/*
 * When the owning object is destroyed, the server rolls a drop count from Data.Amount. For each
 * drop it picks an item id by weighted random over the id and ratio pairs that Start built, spawns
 * the item and has ItemManager send it to a point within Data.Radius. A flag set on the first
 * destruction and cleared in OnDespawned keeps one destruction from dropping twice.
 */
using System.Linq;
using CyvaVan.Data;
using Mirror;
using R3;
using UnityEngine;

[RequireComponent(typeof(BreakHandle))]
public class BreakedSpawnItem : DamagedItemEvent, IWithData<Data.Items.Spawn>
{
    [SerializeField] private bool _isSpawnNonTraitItem = false;
    public Data.Items.Spawn Data { get; set; }
    private System.Collections.Generic.List<SpawnItem> _spawnItems = new ();
    private string _traitId = "";
    private bool _isDestroyed = false;
    private bool _isHaveTrait = false;
    public override void Start()
    {
        // Pairs Data.Items[i] with Data.Ratios[i] by index, so Data must be assigned before Start,
        // and Ratios must be at least as long as Items or the indexing throws.
        base.Start();
        for (var i = 0; i < Data.Items.Length; i++)
        {
            var spawnItem = new SpawnItem()
            {
                itemId = Data.Items[i],
                spawnRatio = Data.Ratios[i]
            };
            _spawnItems.Add(spawnItem);
        }

    }

    private void OnDrawGizmosSelected()
    {
        // Reading the radius throws while Data is still unassigned, and the catch makes the gizmo
        // skip drawing instead.
        try
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position, Data.Radius);
        }
        catch
        {
        }
    }

    public override void OnDespawned()
    {
        _isDestroyed = false;
        base.OnDespawned();
    }

    protected override void OnDestroyed(AttackEvent attackEvent)
    {
        if (_isDestroyed) return;
        _isDestroyed = true;
        if (NetworkServer.active && _spawnItems.Count != 0)
        {
            int totalRatio = _spawnItems.Sum(item => item.spawnRatio);

            // Unity's integer Random.Range excludes its maximum, so the +1 makes Amount.y
            // inclusive: Amount (1, 3) gives 1, 2 or 3 drops.
            int dropCount = UnityEngine.Random.Range((int)Data.Amount.x, (int)Data.Amount.y + 1);
            for(int i = 0; i < dropCount; i++)
            {
                // Cumulative pick: with ratios 70 and 30 the total is 100, and a roll of 85 fails
                // 85 < 70 but passes 85 < 100, so the second id wins.
                var randomPercent = UnityEngine.Random.Range(0f, totalRatio);
                var currentRatio = 0f;
                var itemId =
                    _spawnItems.FirstOrDefault(spawnItem =>
                    {
                        if (spawnItem.itemId is null)
                            throw new System.NullReferenceException("ItemPrefab is null");
                        currentRatio += spawnItem.spawnRatio;
                        return randomPercent < currentRatio;
                    })
                        .itemId;
                var item = Database.Search<Data.Items.Item>(itemId);
                // Setting _isSpawnNonTraitItem passes a trait chance of 0 to Spawn instead of the
                // item's own.
                float traitChance = _isSpawnNonTraitItem ? 0f : item.TraitChance;
                var spawnedItem = item.Spawn((Vector2)transform.position, Quaternion.identity, traitChance, ItemSpawnType.Drop);
                spawnedItem.IsGrounded = false;
                if (_isHaveTrait)
                {
                    var trait = Database.Search<Data.Traits.Trait>(_traitId);
                    spawnedItem.AddTrait(Traits.TraitManager.CreateTrait(trait));
                    _isHaveTrait = false;
                }
                NetworkSingleton<ItemManager>.Instance.RpcDrop(spawnedItem, spawnedItem.itemSpriteTransform.position, (UnityEngine.Vector3)(UnityEngine.Random.insideUnitCircle * this.Data.Radius), 1f, 8f);
            }
        }
        base.OnDestroyed(attackEvent);
    }
}
