/*
 * Allows the inherited item drop unless a time-attack timer is still running with 5 seconds or
 * less left; with no TimeAttackUI instance the drop is allowed.
 */
using CyvaVan.Data;
using UnityEngine;

public class SpawnItemWithTimeCheckEvent : SpawnItemEvent
{
    // 남은 시간이 이 초 이하일 경우 제외
    private const float ExcludeThreshold = 5f;

    public override bool CanExecute()
    {
        if (TimeAttackUI.Instance == null)
            return true;
        
        return TimeAttackUI.Instance.RemainingTime > ExcludeThreshold || TimeAttackUI.Instance.IsTimerEnded;
    }
}
