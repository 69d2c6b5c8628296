/*
 * On server apply, turns off the three eat box spawners, turns on the one named by SpawnerId and
 * starts a spawn burst from it. Locally, it hides each of the three eat box badges whose id
 * differs from UpgradeId.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class EatBoxUpgrade : SpawnerUpgrade
{
    protected override string UpgradeId => "";
    protected override string SpawnerId { get; }

    protected override void OnCmdApply()
    {
        var spawner1 = BaseItemSpawner.Instance.GetSpawnData("Spawner_EatBox_1");
        spawner1.IsEnabled = false;
        var spawner2 = BaseItemSpawner.Instance.GetSpawnData("Spawner_EatBox_2");
        spawner2.IsEnabled = false;
        var spawner3 = BaseItemSpawner.Instance.GetSpawnData("Spawner_EatBox_3");
        spawner3.IsEnabled = false;

        BaseItemSpawner.Instance.GetSpawnData(SpawnerId).IsEnabled = true;

        SpawnAsync(SpawnerId).Forget();
    }

    protected override void OnRpcApply()
    {
        base.OnRpcApply();
        HidePreviousBadges("Badge_EatBox_1");
        HidePreviousBadges("Badge_EatBox_2");
        HidePreviousBadges("Badge_EatBox_3");
    }
}
