/*
 * Hooks subclasses into the day cycle once the network has loaded. The registration is cancelled
 * if the object is destroyed first.
 */
using Mirror;
using UnityEngine;

public abstract class WaveHandler : NetworkBehaviour
{
    public void Start()
    {
        CustomNetworkManager.RunOnLoaded(BindAction, destroyCancellationToken);
    }
    
    private void BindAction()
    {
        Debug.Log("BindAction");
        DayCycleManager.Instance.OnStatusChanging += OnStatusChanging;
        DayCycleManager.Instance.OnDayEnd += OnWaveEnd;
    }
    
    /// <summary>
    /// Empty by default, so subclasses override only the hooks they need.
    /// </summary>
    protected virtual void OnStatusChanging(DayCycleType dayCycleType) {}
    
    protected virtual void OnWaveEnd(int dayCount) {}
}
