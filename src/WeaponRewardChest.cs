/*
 * Chest variant that adds GetWeaponReward(12, 15, 0) and GetWeaponReward(2, 3, 1) to the base
 * rewards.
 */
using MapSystem;

public class WeaponRewardChest : BaseRewardChestItemEvent
{
    protected override void SetRewordItems()
    {
        base.SetRewordItems();
        RewordItems.AddRange(GetWeaponReward(12, 15, 0));
        RewordItems.AddRange(GetWeaponReward(2, 3, 1));
    }
}
