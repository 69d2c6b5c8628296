/*
 * Ring supporter for a battery boss that passes plug-out events on to it.
 */
using System;

public class BatteryBossRing : BossProductionSupporter
{
    private BatteryBoss _batteryBoss;

    public override void SetBossBase(BossBase bossBase)
    {
        base.SetBossBase(bossBase);
        // Throws if the boss passed in is anything other than a BatteryBoss.
        _batteryBoss = bossBase as BatteryBoss ?? throw new Exception("BatteryBossRing SetBossBase Failed");
    }

    public void PlugOutBatteryBoss()
    {
        _batteryBoss.DetectPlugOut();
    }
}
