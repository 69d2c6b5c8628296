/*
 * On server apply, enables the first bomb box spawner and starts a spawn burst from it, sized by
 * the coming day's ratio.
 */
using Cysharp.Threading.Tasks;

public class BombBoxUpgrade : SpawnerUpgrade
{
    protected override string UpgradeId => "Badge_BombBoxUpgrade";
    protected override string SpawnerId => "Spawner_BombBox_1";
  
    protected override void OnCmdApply()
    {
        var prevSpawner = BaseItemSpawner.Instance.GetSpawnData("Spawner_BombBox_1");
        prevSpawner.IsEnabled = true;
        BaseItemSpawner.Instance.GetSpawnData(SpawnerId).IsEnabled = true;

        SpawnAsync(SpawnerId).Forget();
    }
}
