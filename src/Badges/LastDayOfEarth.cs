/*
 * Spawns the "Network/Meteor" prefab at a random point inside WorldBound, with delays between
 * Params[0] and Params[1].
 */
using CyvaVan.Util;
using UnityEngine;

namespace Badges
{
    public class LastDayOfEarth : SpawnObjectBadge
    {
        protected override string UpgradeId => "Badge_LastDayOfEarth";

        protected override LazyResource<GameObject> SpawnObjectPrefab => new("Network/Meteor");

        protected override float MinDelay => Data.Params[0];
        protected override float MaxDelay => Data.Params[1];

        /// <summary>
        /// The modified range keeps the normal minimum but doubles the maximum, e.g. 5 to 10
        /// becomes 5 to 20.
        /// </summary>
        protected override float ModifiedMinDelay => MinDelay;
        protected override float ModifiedMaxDelay => MaxDelay * 2.0f;

        protected override Vector2 GetSpawnPosition()
        {
            return WorldBound.GetRandomPosition(0.0f);
        }

        public override bool Weaved() => true;
    }
}
