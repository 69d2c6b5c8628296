/*
 * Base drop event. On the server it looks up itemId, spawns a random count between minAmount and
 * maxAmount inclusive, and has ItemManager drop each item at a random offset within dropRadius.
 * Execute only forwards to the virtual ExecuteSpawn. Subclasses reuse the settings through the
 * protected properties, GetItemData and SpawnItem.
 */
using CyvaVan.Data;
using UnityEngine;
using Mirror;

public class SpawnItemEvent : BreakedEvent
{
    [Header("Item Settings")]
    [SerializeField] private string itemId = "Item_Coin";
    [SerializeField] private int minAmount = 1;
    [SerializeField] private int maxAmount = 5;
    [SerializeField] private float dropRadius = 2f;
    [SerializeField] private bool spawnWithoutTrait = false;

    protected int MinAmount => minAmount;
    protected int MaxAmount => maxAmount;
    protected float DropRadius => dropRadius;

    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent)
    {
        ExecuteSpawn(position, attackEvent);
    }

    [Server]
    protected virtual void ExecuteSpawn(Vector3 position, AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;
        
        // An unknown item id logs an error and drops nothing.
        if (!Database.TrySearch<Data.Items.Item>(itemId, out var itemData))
        {
            Debug.LogError($"[SpawnItemEvent] 아이템을 찾을 수 없습니다: {itemId}", this);
            return;
        }
        
        int amount = Random.Range(minAmount, maxAmount + 1);
        for (var i = 0; i < amount; i++)
        {
            // spawnWithoutTrait forces a trait chance of 0 instead of the item's own.
            float traitChance = spawnWithoutTrait ? 0f : itemData.TraitChance;
            var item = itemData.Spawn((Vector2)position, Quaternion.identity, traitChance, ItemSpawnType.Drop);
            item.IsGrounded = false;
            Vector2 offset = Random.insideUnitCircle * dropRadius;
            NetworkSingleton<ItemManager>.Instance.RpcDrop(item, position, (UnityEngine.Vector3)offset, 1f, 8f);
        }
    }

    /// <summary>
    /// Quiet lookup for subclasses: it returns null for an unknown id without logging.
    /// </summary>
    protected Data.Items.Item GetItemData()
    {
        if (!Database.TrySearch<Data.Items.Item>(itemId, out var itemData))
        {
            return null;
        }
        return itemData;
    }

    /// <summary>
    /// Spawns and drops like ExecuteSpawn but skips the server check and the lookup, so the caller
    /// handles both and must pass non-null itemData; an amount of 0 or less spawns nothing.
    /// </summary>
    protected void SpawnItem(Vector3 position, Data.Items.Item itemData, int amount)
    {
        for (var i = 0; i < amount; i++)
        {
            float traitChance = spawnWithoutTrait ? 0f : itemData.TraitChance;
            var item = itemData.Spawn((Vector2)position, Quaternion.identity, traitChance, ItemSpawnType.Drop);
            item.IsGrounded = false;
            Vector2 offset = Random.insideUnitCircle * dropRadius;
            NetworkSingleton<ItemManager>.Instance.RpcDrop(item, position, (UnityEngine.Vector3)offset, 1f, 8f);
        }
    }

    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
        
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(position, dropRadius);
    }
}
