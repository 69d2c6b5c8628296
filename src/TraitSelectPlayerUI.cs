/*
 * Drives a selectable player button that shows a player's face sprite and colored name, using the
 * same show, shrink and hide animations as the trait cards. Clicks reach OnSelected through the
 * base SelectCallback, which reports the Index given to ShowAsync.
 */
using System;
using Cysharp.Threading.Tasks;
using Data;
using LitMotion;
using LitMotion.Extensions;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TraitSelectPlayerUI : SharedSelectionUI
{
    [SerializeField]
    private Image playerIconImage;

    [SerializeField]
    private TMP_Text playerNameText;

    private Action<int> _selectCallback;

    public int PlayerId { get; private set; }
    public int Index { get; private set; }

    private void Awake()
    {
        ResetUI();
        SelectCallback += OnSelected;
    }

    /// <summary>
    /// Data is set before the animation starts; the unawaited rotation and the awaited scale both
    /// last 0.3 s.
    /// </summary>
    public async UniTask ShowAsync(Action<int> callback, int index, PlayerObjectController player)
    {
        _selectCallback = callback;
        Index = index;
        PlayerId = player.PlayerId;
        playerIconImage.sprite = player.PlayerFaceSprite;
        playerNameText.text = player.ColoredUsername;

        LMotion.Create(-45f, 0f, 0.3f).WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalEulerAnglesZ(transform);
        await LMotion.Create(Vector2.zero, Vector2.one, 0.3f).WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(transform);
    }

    /// <summary>
    /// The callback is only stored by ShowAsync, so before it runs a click does nothing.
    /// </summary>
    public void OnSelected()
    {
        _selectCallback?.Invoke(Index);
    }

    public async UniTask OnSelectedAsync()
    {
        IsAvailable = false;
        await LMotion.Create(new Vector2(transform.localScale.x, transform.localScale.y), Vector2.zero, 0.25f)
            .WithEase(Ease.InSine)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(transform);
        ResetUI();
    }

    /// <summary>
    /// Clears availability so the button takes no input during the 0.25 s shrink, then deactivates
    /// it.
    /// </summary>
    public async UniTask HideAsync()
    {
        IsAvailable = false;
        await LMotion.Create(new Vector2(transform.localScale.x, transform.localScale.y), Vector2.zero, 0.25f)
            .WithEase(Ease.InSine)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(transform);
        gameObject.SetActive(false);
    }

    public void MakeAvailable()
    {
        IsAvailable = true;
    }

    public override bool Weaved() => true;
}
