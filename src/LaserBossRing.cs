/*
 * Caches the bound boss's SortingGroup so it can be switched on and off. When the boss has no
 * group, ChangeEnableSortingGroup does nothing.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;

public class LaserBossRing : BossProductionSupporter
{
    private SortingGroup _sortingGroup;
    
    public override void SetBossBase(BossBase bossBase)
    {
        base.SetBossBase(bossBase);
        _sortingGroup = bossBase.GetComponent<SortingGroup>();
    }

    public void ChangeEnableSortingGroup(bool enable)
    {
        if (_sortingGroup != null)
        {
            _sortingGroup.enabled = enable;
        }
    }
}
