/*
 * Swaps the day and night clock backgrounds when the day cycle is about to change. Once the local
 * player is initialized, it subscribes to the shared DayCycleManager's changing event. On each
 * change, the outgoing background becomes the base layer and the incoming one drops in on top of
 * it with a bounce.
 */
using DG.Tweening;
using SolmeLia;
using UnityEngine;

public class ClockBackground : MonoBehaviour
{
    [SerializeField] private Transform nightBackground;
    [SerializeField] private Transform dayBackground;

    private DayCycleManager _dayCycleManager;

    private void Awake()
    {
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
        if (_dayCycleManager != null)
        {
            _dayCycleManager.OnStatusChanging -= OnStatusChanging;
        }
    }
    
    private void OnLocalPlayerInitialized()
    {
        // This can run more than once, so the handler is removed from the previously stored
        // manager first and only one subscription stays attached.
        if (_dayCycleManager != null)
        {
            _dayCycleManager.OnStatusChanging -= OnStatusChanging;
        }
        _dayCycleManager = NetworkSingleton<DayCycleManager>.Instance;
        _dayCycleManager.OnStatusChanging += OnStatusChanging;
    }

    private void OnStatusChanging(DayCycleType daycycletype)
    {
       
        switch (daycycletype)
        {
            case DayCycleType.Day:
            {
                // Night becomes the base layer: as first sibling it draws behind the other
                // children of this transform.
                nightBackground.SetParent(transform);
                nightBackground.SetAsFirstSibling();
                // SetParent keeps the world position, so y is reset to 0 to seat the layer in its
                // new parent.
                var pos = nightBackground.localPosition;
                pos.y = 0;
                nightBackground.localPosition = pos;
                // As a child of night, day draws on top of it; From(180) starts it 180 units up,
                // and it bounces to 0 over 0.8 s.
                dayBackground.SetParent(nightBackground);
                dayBackground.DOLocalMoveY(0, 0.8f).SetEase(Ease.OutBounce).From(180);
                break;
            }
            case DayCycleType.Night:
            {
                // Mirror of the Day case with the two backgrounds' roles swapped.
                dayBackground.SetParent(transform);
                dayBackground.SetAsFirstSibling();
                var pos = dayBackground.localPosition;
                pos.y = 0;
                dayBackground.localPosition = pos;
                nightBackground.SetParent(dayBackground);
                nightBackground.DOLocalMoveY(0, 0.8f).SetEase(Ease.OutBounce).From(180);
                break;
            }
        }
    }
}
