/*
 * Fades a group of child sprites and TextMeshPro texts in and out together. Awake records each
 * child's authored alpha as its target, then sets every alpha to zero so the group starts hidden.
 * Show and Hide each kill any running sequence, then build a new DOTween sequence that joins one
 * fade per element, so all the fades run in parallel. Show fades back to the recorded alphas and
 * Hide fades to zero. IsShow turns true at once in Show, but it only turns false when Hide's
 * sequence completes.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class DisplayTextUI : MonoBehaviour
{
    private Sequence _fadeSequence;
    
    [SerializeField]
    private float enableFadeDuration = 0.1f;
    [SerializeField]
    private float disableFadeDuration = 0.2f;
    
    
    /// <summary>
    /// Each entry pairs a renderer with the alpha it had when Awake ran, and Show restores that
    /// alpha; a sprite authored at 0.5 fades back to 0.5, not 1.
    /// </summary>
    private (SpriteRenderer renderer, float value)[] _spriteInfos;
    private (TMPro.TMP_Text Text, float value)[] _textInfos;
    
    private UpdatableText _updatableText;
    
    public bool IsShow { get; private set; } = false;
    public bool IsTweening => _fadeSequence is not null && _fadeSequence.IsPlaying();

    private void Awake()
    {
        _updatableText = GetComponentInChildren<UpdatableText>();
        
        var renderers = GetComponentsInChildren<SpriteRenderer>();
        _spriteInfos = new (SpriteRenderer, float)[renderers.Length];

        for (var i = 0; i < renderers.Length; i++)
        {
            _spriteInfos[i] = (renderers[i], renderers[i].color.a);
        }

        var texts = GetComponentsInChildren<TMPro.TMP_Text>();
        _textInfos = new (TMPro.TMP_Text, float)[texts.Length];

        for (var i = 0; i < texts.Length; i++)
        {
            _textInfos[i] = (texts[i], texts[i].alpha);
        }

        // Zeroing must come after the alphas are captured; if these steps were swapped, 0 would be
        // stored as every target and Show would fade to nothing.
        foreach (var (render, _) in _spriteInfos)
        {
            var color = render.color;
            color.a = 0.0f;
            render.color = color;
        }

        foreach (var (text, _) in _textInfos)
        {
            text.alpha = 0.0f;
        }
    }

    public void Show()
    {
        if (_fadeSequence != null)
        {
            // Killing the old sequence first stops its tweens from fighting the new ones over the
            // same alpha values.
            _fadeSequence.Kill();
            _fadeSequence = null;
        }

        IsShow = true;

        _fadeSequence = DOTween.Sequence();

        foreach (var (renderer, value) in _spriteInfos)
        {
            _fadeSequence.Join(renderer.DOFade(value, enableFadeDuration));
        }

        foreach (var (text, value) in _textInfos)
        {
            _fadeSequence.Join(text.DOFade(value, enableFadeDuration));
        }
        
        // Binds the sequence to this object's destroy token through UniTask's DOTween extension,
        // so destroying the object cancels the fade.
        _fadeSequence.WithCancellation(destroyCancellationToken);
    }

    public void Hide()
    {
        if (_fadeSequence != null)
        {
            _fadeSequence.Kill();
            _fadeSequence = null;
        }

        _fadeSequence = DOTween.Sequence();

        foreach (var (renderer, value) in _spriteInfos)
        {
            _fadeSequence.Join(renderer.DOFade(0, disableFadeDuration));
        }

        foreach (var (text, value) in _textInfos)
        {
            _fadeSequence.Join(text.DOFade(0, disableFadeDuration));
        }

        // If Show kills this sequence before it finishes, OnComplete never runs and IsShow stays
        // true.
        _fadeSequence.OnComplete(() => IsShow = false);
        _fadeSequence.WithCancellation(destroyCancellationToken);
    }
}
