/*
 * Fades a boss-name cinematic overlay in and out with DOTween through two canvas groups. The outer
 * group follows the base show and hide calls. The inner name group is faded on its own by
 * ShowBossName and HideBossName. Hiding the overlay also fades the name group. Every tween is
 * linked to this GameObject, and running fades are killed on destroy.
 */
using TMPro;
using UnityEngine;
using DG.Tweening;

public class BossNameCinematicUI : CinematicUI
{

    [SerializeField] private TextMeshProUGUI _bossNameText;
    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField] private CanvasGroup _nameCanvasGroup;

    [SerializeField] private float _fadeInDuration = 1f;
    [SerializeField] private float _fadeOutDuration = 1f;

    public void ShowBossName(string name)
    {
        _bossNameText.text = name;
        // The text is set before the fade starts, so the name is already filled in as it appears.
        // SetLink ties the tween to this GameObject's lifetime.
        _nameCanvasGroup.DOFade(1, _fadeInDuration).SetLink(gameObject);
    }

    internal void HideBossName()
    {
        _nameCanvasGroup.DOFade(0, _fadeOutDuration).SetLink(gameObject);
    }

    public override void ShowCinematicCanvas()
    {
        base.ShowCinematicCanvas();
        _canvasGroup.DOFade(1, _fadeInDuration).SetLink(gameObject);
    }

    public override void HideCinematicCanvas()
    {
        base.HideCinematicCanvas();
        // The name group is faded here as well, so a shown name goes away with the overlay even if
        // HideBossName was never called.
        _nameCanvasGroup.DOFade(0, _fadeOutDuration).SetLink(gameObject);
        _canvasGroup.DOFade(0, _fadeOutDuration).SetLink(gameObject);
    }

    void OnDestroy()
    {
        // Each group is null-checked before DOKill, which stops any fade still running on it.
        if (_nameCanvasGroup != null)
        {
            _nameCanvasGroup.DOKill();
        }
        if (_canvasGroup != null)
        {
            _canvasGroup.DOKill();
        }
    }

    public override ICinematicUI.CinematicUIType GetCinematicUIType()
    {
        return ICinematicUI.CinematicUIType.Boss;
    }
}
