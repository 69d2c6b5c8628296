/*
 * Tracks progress toward a set of required item stacks. NeededItems and CollectedItems are
 * parallel arrays matched by index: TryCollectItem raises one collected count by one up to its
 * need, and IsCollectedAllItems compares the two arrays pair by pair. An Id of Ulid.Empty marks
 * the session as ended, and an ended session accepts no items.
 */
using System;
using MemoryPack;
using UnityEngine;

[MemoryPackable]
public partial struct ItemCollectSession
{
    [MemoryPackIgnore]
    public bool IsEnded => Id == Ulid.Empty;
    public Ulid Id { get; set; }
    public ItemStack[] NeededItems { get; set; }
    public ItemStack[] CollectedItems { get; set; }
    [MemoryPackIgnore]
    public bool IsCollectedAllItems {
        get
        {
            // Without this check, an ended session with empty arrays, such as Empty, would report
            // true.
            if (IsEnded)
                return false;
            var (needs, collects) = (this.NeededItems, this.CollectedItems);
            for (var i = 0; i < needs.Length; i++)
            {
                var need = needs[i];
                // CollectedItems is read with each index of NeededItems, so it must be at least as
                // long.
                var collect = collects[i];
                if (need.Amount > collect.Amount)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public bool TryCollectItem(Item item)
    {
        if (IsEnded)
        {
            return false;
        }
        var itemIndex =
            Array.FindIndex(NeededItems, x => x.Id == item.Data.Id);
        if (itemIndex == -1)
        {
            return false;
        }
        // Refuses an item whose need is already met; for example, with a need of 3 and 3
        // collected, it returns false and nothing changes.
        if (CollectedItems[itemIndex].Amount >= NeededItems[itemIndex].Amount)
        {
            return false;
        }
        CollectedItems[itemIndex].Amount++;
        return true;
    }

    public bool IsAvailable => Id != Ulid.Empty;

    public static ItemCollectSession Empty => new()
    {
        Id = Ulid.Empty,
        NeededItems = Array.Empty<ItemStack>(),
        CollectedItems = Array.Empty<ItemStack>()
    };
}
