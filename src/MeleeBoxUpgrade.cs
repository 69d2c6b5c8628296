/*
 * On server apply, turns off the four melee box spawners (tiers 0 to 3), turns on the one named by
 * SpawnerId and starts a spawn burst from it. Locally, it hides the melee box badges 1 to 3 whose
 * id differs from UpgradeId.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
public class MeleeBoxUpgrade : SpawnerUpgrade
{
    protected override string UpgradeId => "";
    protected override string SpawnerId { get; }

    protected override void OnCmdApply()
    {
        var spawner1 = BaseItemSpawner.Instance.GetSpawnData("Spawner_MeleeBox_0");
        spawner1.IsEnabled = false;
        var spawner2 = BaseItemSpawner.Instance.GetSpawnData("Spawner_MeleeBox_1");
        spawner2.IsEnabled = false;
        var spawner3 = BaseItemSpawner.Instance.GetSpawnData("Spawner_MeleeBox_2");
        spawner3.IsEnabled = false;
        var spawner4 = BaseItemSpawner.Instance.GetSpawnData("Spawner_MeleeBox_3");
        spawner4.IsEnabled = false;

        // Runs after the disables, so a tier named here stays on.
        BaseItemSpawner.Instance.GetSpawnData(SpawnerId).IsEnabled = true;

        SpawnAsync(SpawnerId).Forget();
    }

    protected override void OnRpcApply()
    {
        base.OnRpcApply();
        HidePreviousBadges("Badge_MeleeBox_1");
        HidePreviousBadges("Badge_MeleeBox_2");
        HidePreviousBadges("Badge_MeleeBox_3");
    }
}
