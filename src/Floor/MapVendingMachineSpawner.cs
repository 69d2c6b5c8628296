/*
 * Spawns only while the VendingMachineBadge is applied on the BadgeHolder.
 */
namespace Floor
{
    public class MapVendingMachineSpawner : MapNetworkElement
    {
        protected override bool IsSpawnCondition()
        {
            return BadgeHolder.Instance.IsApplied<VendingMachineBadge>();
        }
    }
}
