/*
 * Chest variant whose rewards are the base set plus GetItemReward(12, 15, 0).
 */
using System.Collections.Generic;
using Data.Items;
using MapSystem;

public class PotionChestItemEvent : BaseRewardChestItemEvent
{
    protected override void SetRewordItems()
    {
        base.SetRewordItems();
            
        RewordItems.AddRange(GetItemReward(12, 15, 0));
    }
}
