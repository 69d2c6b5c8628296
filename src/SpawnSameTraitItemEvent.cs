/*
 * Drops a random count of the base event's item where every copy carries the same trait. Items
 * spawn with a trait chance of 0, and the rank of the first item's NormalTraitSelector picks one
 * trait definition. Each item's selector is switched off, and each item gets its own trait created
 * from that definition before ItemManager drops it within DropRadius.
 */
using Items = Data.Items;
using UnityEngine;
using Mirror;

public class SpawnSameTraitItemEvent : SpawnItemEvent
{
    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;
        
        var itemData = GetItemData();
        if (itemData == null)
        {
            return;
        }
        
        // An amount of zero spawns nothing.
        int amount = Random.Range(MinAmount, MaxAmount + 1);
        if (amount <= 0)
        {
            return;
        }
        
        // All items are spawned before any are dropped, because the trait choice needs the first
        // one.
        Item[] spawnedItems = new Item[amount];
        
        for (int i = 0; i < amount; i++)
        {
            var item = itemData.Spawn((Vector2)position, Quaternion.identity, 0f, ItemSpawnType.Drop);
            item.IsGrounded = false;
            spawnedItems[i] = item;
        }
        
        var firstItem = spawnedItems[0];
        var traitSelector = firstItem.GetComponent<NormalTraitSelector>();
        // If the first item has no selector, no trait is added to any of them.
        var selectedTraitData = traitSelector != null ? Traits.TraitSelector.GetTraitData(traitSelector.Rank) : null;
        
        for (int i = 0; i < amount; i++)
        {
            var item = spawnedItems[i];
            
            var itemTraitSelector = item.GetComponent<NormalTraitSelector>();
            if (itemTraitSelector != null)
            {
                itemTraitSelector.IsAvailable = false;
            }
            
            if (selectedTraitData != null)
            {
                item.AddTrait(Traits.TraitManager.CreateTrait(selectedTraitData));
            }
            
            Vector2 offset = Random.insideUnitCircle * DropRadius;
            NetworkSingleton<ItemManager>.Instance.RpcDrop(item, position, (UnityEngine.Vector3)offset, 1f, 8f);
        }
        
        Debug.Log($"[SpawnSameTraitItemEvent] {itemData.Id}을(를) {amount}개 소환, 특성: {selectedTraitData?.Id ?? "없음"}");
    }
}
