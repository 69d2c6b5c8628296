/*
 * Plays a short scale bounce when an entity is hit, driven by shared tuning loaded from
 * Addressables before the first scene. Each instance tweens the virtual scale transform it gets
 * from a ScaleController. Bounce rewinds and kills any running tween before starting a new one, so
 * repeated hits restart from the resting scale instead of piling up.
 */
using System;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core.PathCore;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.AddressableAssets;
using static DG.Tweening.DOTweenModuleUI;

public class EntityHitBounce
{
    private static HitBounceParameterSo _hitBounceParameter;

    private readonly ScaleTweenVirtualTransform _transform;
    private Tweener _scaleTweener;
    private readonly float _bounceGap;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static async void InitializeOnLoad()
    {
        _hitBounceParameter = await Addressables.LoadAssetAsync<HitBounceParameterSo>("HitBounceParameter").Task;
    }

    public static HitBounceParameterSo HitBounceParameter => _hitBounceParameter;

    public EntityHitBounce(float bounceGap, ScaleController scaleController)
    {
        _transform = scaleController.GetScaleTweenVirtualTransform(this);
        _bounceGap = bounceGap;
    }

    /// <summary>
    /// Kills only a live tween; the OnKill handler registered in Bounce rewinds it, and then the
    /// reference is cleared.
    /// </summary>
    public void Kill()
    {
        if (_scaleTweener != null && _scaleTweener.IsActive())
        {
            _scaleTweener.Kill();
        }

        _scaleTweener = null;
    }

    public void Bounce()
    {
        // Rewinding first puts the scale back to where the running bounce began, so the next
        // target is built from the resting scale.
        if (_scaleTweener != null && _scaleTweener.IsActive() && _scaleTweener.IsPlaying())
        {
            _scaleTweener.Rewind();
        }

        if (_hitBounceParameter == null)
        {
            return;
        }

        Kill();

        var bounce = _hitBounceParameter.scale;

        // With a gap g the lossy scale cancels out: bounce = (scale + scalePerRatio·g) ·
        // localScale.y / g. For example, scale 0.1, scalePerRatio 0.05, g 2, localScale.y 1 gives
        // 0.2 / 2 = 0.1. A zero gap uses scale unchanged.
        if (_bounceGap != 0)
        {
            var ratio = _transform.lossyScale.y / _bounceGap;
            bounce = (_hitBounceParameter.scale + _hitBounceParameter.scalePerRatio * _bounceGap) * ratio * _transform.localScale.y / _transform.lossyScale.y;
        }

        // AutoKill is off so the tween can be rewound later; SetUpdate(true) makes it ignore
        // Time.timeScale, and pausing or killing it rewinds to the start scale.
        _scaleTweener = _transform
                       .DOScale(_transform.localScale + bounce * Vector3.one, _hitBounceParameter.duration)
                       .SetEase(_hitBounceParameter.hitBounceCurve)
                       .SetAutoKill(false)
                       .SetUpdate(true)
                       .OnPause(() => _scaleTweener?.Rewind())
                       .OnKill(() => _scaleTweener?.Rewind());
    }
}
