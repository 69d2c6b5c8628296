/*
 * Holds a Vector3 in place of a real transform so DOTween can animate a scale value that
 * ScaleController multiplies into its own result. DOScale tweens the private value, keeps the
 * tween in Tweener for later reuse and raises OnKill when DOTween kills it.
 */
using System;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

public class ScaleTweenVirtualTransform
{
    private Vector3 _scale = Vector3.one;
    public Tweener Tweener;
    /// <summary>
    /// All three properties return the same tweened value.
    /// </summary>
    public Vector3 lossyScale => _scale;
    public Vector3 localScale => _scale;
    public Vector3 scale => _scale;

    public event Action<ScaleTweenVirtualTransform> OnKill;
    public TweenerCore<Vector3, Vector3, VectorOptions> DOScale(Vector3 endValue, float duration)
    {
        TweenerCore<Vector3, Vector3, VectorOptions> result = DOTween.To(() => _scale, x => _scale = x, endValue, duration);
        result.OnKill(() =>
        {
            OnKill?.Invoke(this);
        });
        Tweener = result;
        return result;
    }
}
