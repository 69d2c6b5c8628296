/*
 * Base for badges that switch item spawners. SpawnAsync reads the spawn ratio row for the coming
 * day, takes the min and max for the spawner id, and spawns that many items 0.1 seconds apart,
 * stopping if the spawner instance is gone. HidePreviousBadges hides a named badge unless it
 * carries this badge's own id.
 */
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using UnityEngine;

public abstract class SpawnerUpgrade : Badge
{
    protected abstract string SpawnerId { get; }
    protected override string UpgradeId => "";

    protected async UniTask SpawnAsync(string id)
    {
        var spawnData = BaseItemSpawner.Instance.GetSpawnData(id);

        var currentRatio = Database.Search<SpawnerRatio>(
            (DayCycleManager.IsExist ? DayCycleManager.Instance.DayCount + 1 : 1).ToString()
            ).Spawner[id];

        var min = currentRatio.x;
        var max = currentRatio.y;
        // The count is drawn once between min and max.
        var spawnCount = Random.Range(min, max);
        for (var i = 0; i < spawnCount; i++)
        {
            if (!BaseItemSpawner.IsExist)
                break;

            BaseItemSpawner.Instance.Spawn(spawnData, spawnData.Prefab);
            await UniTask.WaitForSeconds(0.1f);
        }
    }

    protected void HidePreviousBadges(string badgeId)
    {
        if (badgeId != UpgradeId)
        {
            var targetBadge = BadgeHolder.Instance.GetBadge(badgeId);
            BadgeHolder.Instance.HideBadge(targetBadge);
        }
    }
}
