/*
 * Once the local player is initialized, subscribes to the day cycle manager's day-end event. Only
 * the player-initialized subscription is removed on destroy.
 */
using UnityEngine;

public class WaveRewardService : MonoBehaviour
{
    private void Start()
    {
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
    }

    private void OnLocalPlayerInitialized()
    {
        NetworkSingleton<DayCycleManager>.Instance.OnDayEnd += OnDayEnd;
    }

    private void OnDayEnd(int day)
    {
    }
}
