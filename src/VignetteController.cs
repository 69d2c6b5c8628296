/*
 * Scales every registered vignette object's size multiplier together. Show tweens each one to 1
 * and Hide tweens each one to 1.5, over 0.3 seconds of unscaled time.
 */
using System.Collections.Generic;
using LitMotion;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class VignetteController : MonoSingleton<VignetteController>
{
    [SerializeField]
    private List<ART_FitToScreenSize> vignetteObjects = new List<ART_FitToScreenSize>();

    public void Show()
    {
        foreach (var obj in vignetteObjects)
        {
            // Destroyed or unassigned entries compare equal to null and are skipped.
            if (obj == null) continue;

            LMotion
                .Create(obj.SizeMultiplier, 1, 0.3f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .Bind(value =>
                {
                    obj.SizeMultiplier = value;
                });
        }
    }

    public void Hide()
    {
        foreach (var obj in vignetteObjects)
        {
            if (obj == null) continue;

            // Starts from the current multiplier, so an object at 1, for example, grows to 1.5.
            LMotion
                .Create(obj.SizeMultiplier, 1.5f, 0.3f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .Bind(value =>
                {
                    obj.SizeMultiplier = value;
                });
        }
    }

    public void RegisterVignetteObject(ART_FitToScreenSize obj)
    {
        // The Contains check keeps each object in the list only once, so it is not tweened twice.
        if (!vignetteObjects.Contains(obj))
        {
            vignetteObjects.Add(obj);
        }
    }

    public void UnregisterVignetteObject(ART_FitToScreenSize obj)
    {
        if (vignetteObjects.Contains(obj))
        {
            vignetteObjects.Remove(obj);
        }
    }
}
