/*
 * Drives a 2D light on the same object: when a day cycle manager exists its intensity follows the
 * cycle, 1 at night and 0.5 otherwise, and its outer radius pulses between 3 and 4 forever.
 */
using DG.Tweening;
using UnityEngine.Rendering.Universal;
using UnityEngine;

public class CampFireLightController : MonoBehaviour
{
    private Light2D _light2D;

    private void Awake()
    {
        _light2D = GetComponent<Light2D>();
    }

    private void Start()
    {
        if(NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging += LightOn;
            // Applies the current cycle right away so the light matches before any status change
            // is raised.
            LightOn(NetworkSingleton<DayCycleManager>.Instance.DayCycleType);
        }

        _light2D.pointLightOuterRadius = 3f;
        // A loop count of -1 with Yoyo repeats forever: 3 to 4 over 2 seconds, then back to 3 over
        // 2 seconds.
        DOTween.To(() => _light2D.pointLightOuterRadius, x => _light2D.pointLightOuterRadius = x, 4f, 2f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutQuad);
    }

    private void OnDestroy()
    {
        if(NetworkSingleton<DayCycleManager>.IsExist)
        {
            // Removes the handler so the singleton no longer calls into this destroyed light.
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= LightOn;
        }
    }

    private void LightOn(DayCycleType cycleType)
    {
        if(cycleType.Equals(DayCycleType.Night))
        {
            _light2D.intensity = 1f;
        }
        else
        {
            _light2D.intensity = 0.5f;
        }
    }
}
