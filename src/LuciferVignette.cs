/*
 * Pulses a child sprite's opacity as a screen vignette, and does nothing while the in-game UI is
 * hidden. Start caches the sprite and the parent camera and registers OnUpdate to run at
 * LastPostLateUpdate. LateUpdate is left empty. DoLuciferCameraEffect rebuilds one fade sequence,
 * and hiding the UI kills it and zeroes the alpha through the event subscribed in OnEnable and
 * removed in OnDisable.
 */
using _02.Scripts.Entity.StructureEntity.Nexus.UI;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using UnityEngine;

public class LuciferVignette : ART_FitToScreenSize
{
    private SpriteRenderer _spriteRenderer;

    protected override void Start()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        Camera = GetComponentInParent<Camera>();
        UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.LastPostLateUpdate);
    }
    
    private Sequence _sequence;
    
    public void DoLuciferCameraEffect(float second)
    {
        if (MonoSingleton<InGameUI>.IsExist
            && MonoSingleton<InGameUI>.Instance.IsVisible.Value == false)
        {
            return;
        }
        // Killing the running sequence first stops two sequences from fighting over the same
        // alpha.
        _sequence?.Kill();
        _sequence = DOTween.Sequence();
        _sequence.Append(_spriteRenderer.DOFade(1f, 0.5f).SetEase(Ease.Linear));
        _sequence.Append(_spriteRenderer.DOFade(0f, 0.5f).SetEase(Ease.Linear));

        // Each loop lasts 1 second (0.5 in, 0.5 out), and the cast truncates, so 2.7 seconds gives
        // 2 loops.
        _sequence.SetLoops((int)second);
    }
    protected override void LateUpdate(){}

    protected override void OnEnable()
    {
        // The handler is attached only if InGameUI already exists when this object is enabled.
        if (MonoSingleton<InGameUI>.IsExist)
        {
            MonoSingleton<InGameUI>.Instance.InGameUIActiveChangedEvent += OnInGameUIActiveChanged;
        }
    }

    private void OnDisable()
    {
        if (MonoSingleton<InGameUI>.IsExist)
        {
            MonoSingleton<InGameUI>.Instance.InGameUIActiveChangedEvent -= OnInGameUIActiveChanged;
        }
    }

    private void OnInGameUIActiveChanged(bool isVisible)
    {
        if (isVisible == true)
        {
            return;
        }
        _sequence?.Kill();
        Color color = _spriteRenderer.color;
        color.a = 0f;
        _spriteRenderer.color = color;
    }
}
