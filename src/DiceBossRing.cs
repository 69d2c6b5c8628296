/*
 * When the ring is bound to a boss, moves bossController to the spawn position given by the
 * BossResolver on the current Underworld map.
 */
using DG.Tweening;
using Floor;
using UnityEngine;
using UnityEngine.Playables;

public class DiceBossRing : BossProductionSupporter
{
    [SerializeField] private Transform bossController;

    public override void SetBossBase(BossBase bossBase)
    {
        base.SetBossBase(bossBase);
        var resolver = Underworld.Instance.CurrentMap.CurrentValue.GetComponent<BossResolver>();
        bossController.position = resolver.BossSpawnPosition;
    }
}
