/*
 * Shows a full-screen flash made of three stacked sprite layers sized to the UI camera. Start
 * hides all layers. Each DoFlashVignette call stops the previous fade-outs and tints the layers.
 * It then raises every layer's alpha to _maxAlpha over one 1/30 s frame and holds. Last, it fades
 * the two inner layers and, after an extra delay, the outer vignette back to zero. The integer
 * ratio fields split the requested duration, and every tween reads and writes only the alpha of
 * the renderers' shared colors.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using flanne;
using Helpers;
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

public class FlashVignette : ART_FitToScreenSize
{
    [SerializeField] SpriteRenderer _vignette;
    [SerializeField] SpriteRenderer _innerVignette;
    [SerializeField] SpriteRenderer _innerVignette2;


    /// <summary>
    /// These are relative weights, not seconds. DoFlashVignette divides each by hold plus the
    /// larger of inner fade and vignette delay plus fade, then scales by the duration.
    /// </summary>
    [Header("시간초 비율 설정")]
    [SerializeField] int _holdFrameRatio = 5;
    [SerializeField] int _innerFadeOutTimeRatio = 30;
    [SerializeField] int _vignetteDelayTimeRatio = 20;
    [SerializeField] int _vignetteFadeOutTimeRatio = 10;

    [Range(0f, 1f)]
    [SerializeField] float _maxAlpha = 1f;

    /// <summary>
    /// These are kept so that a new flash can kill fades still running from the last one.
    /// </summary>
    private Tween _vignetteTween;
    private Tween _innerVignetteTween;
    private Tween _innerVignette2Tween;

    /// <summary>
    /// The UI camera must be assigned before UpdateSize so the sizing uses it. The layers start
    /// invisible until the first flash.
    /// </summary>
    protected override void Start()
    {
        Camera = Define.UICam;
        UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.LastPostLateUpdate);


        UpdateSize();

        SetVignetteAlpha(0f);
    }

    /// <summary>
    /// Each renderer is null-checked, so a missing layer is skipped rather than throwing.
    /// </summary>
    private void SetVignetteAlpha(float alpha)
    {
        if (_vignette != null)
        {
            var vignetteColor = _vignette.color;
            vignetteColor.a = alpha;
            _vignette.color = vignetteColor;
        }

        if (_innerVignette != null)
        {
            var innerVignetteColor = _innerVignette.color;
            innerVignetteColor.a = alpha;
            _innerVignette.color = innerVignetteColor;
        }   

        if (_innerVignette2 != null)
        {
            var innerVignette2Color = _innerVignette2.color;
            innerVignette2Color.a = alpha;
            _innerVignette2.color = innerVignette2Color;
        }
    }

    public void DoFlashVignette(float second)
    {
        _vignetteTween?.Kill();
        _innerVignetteTween?.Kill();
        _innerVignette2Tween?.Kill();

        // second 에서 한프레임(1/30) 을 빼준다
        // 그 시간을 다시 int, in2, vi2의 비율에 곱해줘서 만든다.
        // delayEnd는 hf, ifo, vdt + vfo 비율로 만든다.
        // vdt, vfo는 그냥 각각 곱해진다.
        const float frameTime = 1 / 30f;
        // A zero or negative duration falls back to 1 second, and the fade-in frame is taken off
        // first.
        var newSecond = (second > 0 ? second : 1) - frameTime;
        // totalRatio is a float, so the divisions below are not integer divisions. With defaults
        // 5, 30, 20 and 10, totalRatio = 5 + max(30, 30) = 35. For second = 1, newSecond ≈ 0.967,
        // giving hold ≈ 0.138, inner fade ≈ 0.829, vignette delay ≈ 0.552 and vignette fade ≈
        // 0.276.
        float totalRatio = _holdFrameRatio + Mathf.Max(_innerFadeOutTimeRatio, _vignetteDelayTimeRatio + _vignetteFadeOutTimeRatio);

        var holdTime = newSecond * (_holdFrameRatio / totalRatio);
        var innerFadeTime = newSecond * (_innerFadeOutTimeRatio / totalRatio);
        var vignetteDelayTime = newSecond * (_vignetteDelayTimeRatio / totalRatio);
        var vignetteFadeOutTime = newSecond * (_vignetteFadeOutTimeRatio / totalRatio);

        var sequence = DOTween.Sequence();

        var brightness = Setting.Settings.Game.Graphic.FlashBrightness.Value;

        // When the setting is on, the RGB is dimmed to 0.3 grey and keeps the outer vignette's
        // current alpha.
        if (brightness.Value == true)
        {
            var color = new Color(0.3f, 0.3f, 0.3f, _vignette.color.a);

            _vignette.color = color;
            _innerVignette.color = color;
            _innerVignette2.color = color;
        }
        else
        {
            _vignette.color = Color.white;
            _innerVignette.color = Color.white;
            _innerVignette2.color = Color.white;
        }

        // 첫 프레임  0 -> 1 비네트, 내부 비네트, 내부 비네트2 까지 다 차오
        sequence.Append(DOTween.To(() => _vignette.color.a,
            x =>
            {
                var color = _vignette.color;
                color.a = x;
                _vignette.color = color;
            }, _maxAlpha, frameTime));

        sequence.Join(DOTween.To(() => _innerVignette.color.a,
            x =>
            {
                var color = _innerVignette.color;
                color.a = x;
                _innerVignette.color = color;
            }, _maxAlpha, frameTime));

        sequence.Join(DOTween.To(() => _innerVignette2.color.a,
            x =>
            {
                var color = _innerVignette2.color;
                color.a = x;
                _innerVignette2.color = color;
            }, _maxAlpha, frameTime));

        // 두번째 프레임 부터 홀드
        sequence.AppendInterval(holdTime);


        // 다 지워짐 (innerVig1, innerVig2 부터 1 → 0)
        _innerVignetteTween = DOTween.To(() => _innerVignette.color.a,
            x =>
            {
                var color = _innerVignette.color;
                color.a = x;
                _innerVignette.color = color;
            }, 0, innerFadeTime).SetDelay(frameTime + holdTime).SetEase(Ease.OutQuad);

        _innerVignette2Tween = DOTween.To(() => _innerVignette2.color.a,
            x =>
            {
                var color = _innerVignette2.color;
                color.a = x;
                _innerVignette2.color = color;
            }, 0, innerFadeTime).SetDelay(frameTime + holdTime).SetEase(Ease.OutQuad);

        // 비네트 마지막 감소
        _vignetteTween = DOTween.To(() => _vignette.color.a,
            x =>
            {
                var color = _vignette.color;
                color.a = x;
                _vignette.color = color;
            }, 0, vignetteFadeOutTime).SetDelay(frameTime + holdTime + vignetteDelayTime).SetEase(Ease.OutQuad);

        
    }

    /// <summary>
    /// The empty LateUpdate and OnEnable overrides stand in for the base class's versions.
    /// Per-frame work here goes through the callback registered in Start.
    /// </summary>
    protected override void LateUpdate()
    {
    }

    protected override void OnEnable()
    {
    }
}
