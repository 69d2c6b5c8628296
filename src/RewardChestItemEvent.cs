/*
 * Reward chest that adds three weapon and item reward batches to the base set. When it opens, it
 * also spreads one more GetWeaponReward(2, 3, 0) batch at Common rank within Range of the spawn
 * point.
 */
using System.Linq;
using ItemManagerUnsafe;

public class RewardChestItemEvent : BaseRewardChestItemEvent
{
    protected override void SetRewordItems()
    {
        base.SetRewordItems();
        
        RewordItems.AddRange(GetWeaponReward(5, 7, 1));
        RewordItems.AddRange(GetWeaponReward(8, 10, 0));
        RewordItems.AddRange(GetItemReward(10, 14, 0));
    }

    protected override void SpreadItems()
    {
        base.SpreadItems();
    
        var rewordItems = GetWeaponReward(2,3, 0).ToList();
        NetworkSingleton<ItemManager>.Instance.SpreadItem(ItemSpawnPoint.position, rewordItems, global::Data.Rank.Common,
            Range);
    }
}
