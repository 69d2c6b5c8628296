/*
 * Switches which ranged-box spawner is active. OnCmdApply disables the four Spawner_RangedBox
 * entries, enables this upgrade's SpawnerId and starts spawning from it. OnRpcApply hides
 * Badge_RangedBox_1 through _3.
 */
using Cysharp.Threading.Tasks;

public class RangedBoxUpgrade : SpawnerUpgrade
{
    protected override string UpgradeId => "";
    protected override string SpawnerId { get; }

    protected override void OnCmdApply()
    {
        var spawner = NetworkSingleton<BaseItemSpawner>.Instance;
        spawner.GetSpawnData("Spawner_RangedBox_0").IsEnabled = false;
        spawner.GetSpawnData("Spawner_RangedBox_1").IsEnabled = false;
        spawner.GetSpawnData("Spawner_RangedBox_2").IsEnabled = false;
        spawner.GetSpawnData("Spawner_RangedBox_3").IsEnabled = false;
        // This runs after the four disables, so if SpawnerId is one of them it still ends up
        // enabled.
        spawner.GetSpawnData(SpawnerId).IsEnabled = true;
        SpawnAsync(SpawnerId).Forget();
    }

    protected override void OnRpcApply()
    {
        base.OnRpcApply();
        HidePreviousBadges("Badge_RangedBox_1");
        HidePreviousBadges("Badge_RangedBox_2");
        HidePreviousBadges("Badge_RangedBox_3");
    }
}
