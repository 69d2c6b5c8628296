/*
 * Each time the object is enabled, fades the attached CanvasGroup's alpha from 0 to 1 over 0.3
 * seconds. Any unfinished fade is cancelled first, and again on disable.
 */
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.UI;
using LitMotion;
[RequireComponent(typeof(CanvasGroup))]
public class FadeIn : MonoBehaviour
{
    private CanvasGroup _canvasGroup;
    private MotionHandle? _motion;
    
    void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    void OnEnable()
    {
        _motion?.TryCancel();
        if (!_canvasGroup) return;
        // Unscaled time keeps the fade advancing even while Time.timeScale is 0.
        _motion = LMotion.Create(0f, 1f, 0.3f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAlpha(_canvasGroup)
            .AddTo(_canvasGroup);
    }

    void OnDisable()
    {
        _motion?.TryCancel();
    }
}
