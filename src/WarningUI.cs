/*
 * Plays a warning banner as one DOTween sequence. The background widens and fades in while two
 * warning icons pulse their glow color. The text slides across and fades from transparent red to
 * white, then the whole group fades out. Each icon gets its own material copy in Awake, so the
 * glow change affects only that icon. OnDestroy kills the tweens and destroys those copies.
 */
using System.Diagnostics.CodeAnalysis;
using DG.Tweening;
using JetBrains.Annotations;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WarningUI : NetworkBehaviour
{
    private static readonly int GlowColor = Shader.PropertyToID("_GlowColor");
    
    [SerializeField] private RectTransform backgroundObjectRectTransform;
    [SerializeField] private CanvasGroup backgroundObjectCanvasGroup;
    [SerializeField] protected TextMeshProUGUI bossText;
    [SerializeField] protected Image warningIcon1;
    [SerializeField] protected Image warningIcon2;

    [SerializeField] protected float animationDuration = 0.25f;
    [SerializeField] protected float textHoldDurationMultiplier = 1f;

    [SerializeField] private AnimationCurve bossTextAnimationCurve;

    protected CanvasGroup _canvasGroup;
    Sequence _sequence;
    private Material _warningMat1;
    private Material _warningMat2;

    protected virtual void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();

        // Each icon is given a copy of its material, and the copy is kept for destruction in
        // OnDestroy.
        _warningMat1 = warningIcon1.material = new Material(warningIcon1.material);
        _warningMat2 = warningIcon2.material = new Material(warningIcon2.material);
    }

    public void DirectBossWarning()
    {
        // A call while a sequence is still playing is ignored, so the warning never restarts
        // mid-animation.
        if (_sequence != null && _sequence.IsPlaying()) return;

        _sequence = DOTween.Sequence();

        _sequence.Append(backgroundObjectRectTransform.DOScaleX(1f, animationDuration).From(0.7f).SetEase(Ease.OutQuad));
        _sequence.Join(backgroundObjectCanvasGroup.DOFade(1f, animationDuration).From(0.1f).SetEase(Ease.OutSine));
        
        var joinedSequence = DOTween.Sequence();
        // Each glow tween lasts animationDuration + 0.5 s and yoyos 4 times; with the default
        // 0.25, that is 0.75 s per leg and 3 s overall.
        var iconMotionDuration = animationDuration + 0.5f;
        // Color channels are floats, so 30 sets red to 30 rather than 30/255.
        joinedSequence.Join(
            DOTween.To(
                    () => warningIcon1.material.GetColor(GlowColor),
                    value => warningIcon1.material.SetColor(GlowColor, value),
                    new Color(30, 0, 0, 1), iconMotionDuration
                )
                .SetLoops(4, LoopType.Yoyo)
                .SetEase(Ease.Linear)
            );
        joinedSequence.Join(
            DOTween.To(
                    () => warningIcon2.material.GetColor(GlowColor),
                    value => warningIcon2.material.SetColor(GlowColor, value),
                    new Color(30, 0, 0, 1), iconMotionDuration
                )
                .SetLoops(4, LoopType.Yoyo)
                .SetEase(Ease.Linear)
            );

        // The icon pulses join the background tweens at time 0, so the sequence length comes from
        // whichever is longer.
        _sequence.Join(joinedSequence);
        
        // With defaults the duration is 3 s, so the text tweens last 3 s and the final fade starts
        // at 3 s; a larger multiplier shortens this.
        var textDuration = _sequence.Duration() / textHoldDurationMultiplier;

        // Starts fully transparent red and ends opaque white.
        _sequence.Insert(0, bossText
            .DOColor(Color.white, textDuration).From(new Color(Color.red.r, Color.red.b, Color.red.g, 0f))
            .SetEase(Ease.OutQuint));
        _sequence.Insert(0, bossText.rectTransform.DOAnchorPosX(160, textDuration + 0.5f).From(new Vector2(-160, 0))
            .SetEase(bossTextAnimationCurve));
        // The whole panel fades out over 0.5 s, starting when the text color tween ends.
        _sequence.Insert(textDuration, _canvasGroup.DOFade(0f, 0.5f).From(1f));
    }

    protected virtual void OnDestroy()
    {
        _sequence?.Kill();
        if (_canvasGroup != null) _canvasGroup.DOKill();
        if (backgroundObjectCanvasGroup != null) backgroundObjectCanvasGroup.DOKill();

        // Only the copies made in Awake are destroyed; the materials they were copied from are
        // left alone.
        if (_warningMat1)
        {
            Destroy(_warningMat1);
            _warningMat1 = null;
        }

        if (_warningMat2)
        {
            Destroy(_warningMat2);
            _warningMat2 = null;
        }
    }
}
