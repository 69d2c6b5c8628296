/*
 * Chooses between a merchant prefab and a no-show sign prefab, depending on whether the merchant
 * badge is applied, just before the base class spawns.
 */
using Mirror;

namespace Floor
{
    /// <summary>상인 스폰 조건을 가진 MapNetworkElement.</summary>
    public class MapMerchantSpawner : MapNetworkElement
    {
        protected override bool IsSpawnCondition()
        {
            // The choice overwrites the shared prefab field, and returning true means one of the
            // two prefabs always spawns.
            prefab = NetworkSingleton<BadgeHolder>.Instance.IsApplied<MerchantBadge>() ? merchantPrefab : noShowSignPrefab;
            return true;
        }

        public NetworkIdentity merchantPrefab;
        public NetworkIdentity noShowSignPrefab;
    }
}
