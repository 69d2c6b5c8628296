/*
 * A badge whose OnCmdApply enables the Spawner_VendingMachine spawn entry without spawning right
 * away. Its OnRpcApply plays the vending-machine cut scene unless the player is in the Underworld.
 */
using CutSceneContents.Core;
using Floor;
using UnityEngine;

public class VendingMachineBadge : SpawnerUpgrade
{
    protected override string UpgradeId => "Badge_VendingMachine";
    protected override string SpawnerId => "Spawner_VendingMachine";

    protected override void OnCmdApply()
    {
        var spawner = NetworkSingleton<BaseItemSpawner>.Instance;
        var data = spawner.GetSpawnData(SpawnerId);
        data.IsEnabled = true;
    }

    protected override void OnRpcApply()
    {
        base.OnRpcApply();

        // With no Underworld singleton present, the cut scene always plays.
        if (!NetworkSingleton<Underworld>.IsExist || 
            !NetworkSingleton<Underworld>.Instance.IsUnderworld.CurrentValue)
        {
            CutAni.StartCutAni(CutAniEnum.VendingMachine);
        }
    }
}
