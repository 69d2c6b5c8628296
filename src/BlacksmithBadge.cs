/*
 * On server apply, enables the merchant spawner; on every apply, plays the merchant cut animation
 * unless an underworld is present and active.
 */
using Floor;
using UnityEngine;

public class BlacksmithBadge : SpawnerUpgrade
{
    protected override string UpgradeId => "Badge_Blacksmith";
    protected override string SpawnerId => "Spawner_Merchant";

    protected override void OnCmdApply()
    {
        BaseItemSpawner.Instance.GetSpawnData(SpawnerId).IsEnabled = true;
    }

    protected override void OnRpcApply()
    {
        base.OnRpcApply();

        if(!Underworld.IsExist || !Underworld.Instance.IsUnderworld.CurrentValue)
            CutAni.StartCutAni(CutAniEnum.Merchant);
    }
}
