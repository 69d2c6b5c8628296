/*
 * Fades a set of sprite renderers and UI images in step with the in-game UI. While enabled, it
 * listens to the InGameUI active-changed event and tweens a ratio between 0 and 1 over the show or
 * hide duration, ignoring time scale. Each tween step multiplies every target's stored base alpha
 * by the ratio, so the targets keep their opacities relative to one another. Awake sizes the
 * base-alpha arrays to match the serialized arrays index for index.
 */
using System;
using LitMotion;
using UnityEngine;
using UnityEngine.UI;
using _02.Scripts.Entity.StructureEntity.Nexus.UI;

public class InGameUIAlphaFollower : MonoBehaviour
{
    [SerializeField] private SpriteRenderer[] spriteRenderers = Array.Empty<SpriteRenderer>();

    [SerializeField] private Image[] images = Array.Empty<Image>();

    private float[] _spriteBaseAlphas = Array.Empty<float>();

    private float[] _imageBaseAlphas = Array.Empty<float>();
    private MotionHandle _motionHandle;
    /// <summary>
    /// Last ratio applied. It starts at 1, the fully shown state, and decides whether a hide
    /// captures new base alphas.
    /// </summary>
    private float _alphaRatio = 1f;

    private void Awake()
    {
        _spriteBaseAlphas = new float[spriteRenderers.Length];
        _imageBaseAlphas = new float[images.Length];
    }

    private void OnEnable()
    {
        // With no InGameUI instance nothing is subscribed, and OnDisable skips unsubscribing for
        // the same reason.
        if (!InGameUI.IsExist)
        {
            return;
        }

        InGameUI.Instance.InGameUIActiveChangedEvent += OnInGameUIActiveChanged;
    }

    private void OnDisable()
    {
        if (!InGameUI.IsExist)
        {
            return;
        }

        InGameUI.Instance.InGameUIActiveChangedEvent -= OnInGameUIActiveChanged;
    }

    private void OnInGameUIActiveChanged(bool isVisible)
    {
        // Stops a running fade so that only one tween writes alphas at a time.
        if (_motionHandle.IsActive())
        {
            _motionHandle.Cancel();
        }

        // Base alphas are captured only when hiding from a fully shown state, so showing later restores
        // those values; e.g. a base of 0.6 fades 0.6 to 0 then back to 0.6.
        if (!isVisible && _alphaRatio >= 1f)
        {
            for (var i = 0; i < spriteRenderers.Length; i++)
            {
                if (spriteRenderers[i])
                {
                    _spriteBaseAlphas[i] = spriteRenderers[i].color.a;
                }
            }

            for (var i = 0; i < images.Length; i++)
            {
                if (images[i])
                {
                    _imageBaseAlphas[i] = images[i].color.a;
                }
            }
        }

        // Every fade runs the full range, so a show that interrupts a hide at ratio 0.4 starts
        // again from 0.
        float start = isVisible ? 0f : 1f;
        float end = isVisible ? 1f : 0f;
        float duration = isVisible ? InGameUI.ShowDuration : InGameUI.HideDuration;

        _motionHandle = LMotion.Create(start, end, duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .Bind(this, (t, self) => self.ApplyAlphaRatio(t));
    }

    private void ApplyAlphaRatio(float ratio)
    {
        _alphaRatio = ratio;
        for (var i = 0; i < spriteRenderers.Length; i++)
        {
            if (spriteRenderers[i])
            {
                var color = spriteRenderers[i].color;
                // For example, a base of 0.6 at ratio 0.5 gives an alpha of 0.3.
                color.a = _spriteBaseAlphas[i] * ratio;
                spriteRenderers[i].color = color;
            }
        }

        for (var i = 0; i < images.Length; i++)
        {
            if (images[i])
            {
                var color = images[i].color;
                color.a = _imageBaseAlphas[i] * ratio;
                images[i].color = color;
            }
        }
    }
}
