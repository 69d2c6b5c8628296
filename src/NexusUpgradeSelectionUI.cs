/*
 * Shows one upgrade choice card built from a BadgeInfo, with its icon, localized name and
 * description, and animates it in, out or as picked. ShowAsync stores the data and a callback and
 * pops the card in, and MakeAvailable then marks it usable. A selection raised by the base class
 * runs OnSelected, which reports the card's sibling index through the stored callback.
 * OnSelectedAsync and HideAsync each clear IsAvailable before animating and call ResetUI when
 * done, so language refreshes and further hides stop once either has begun.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

public class NexusUpgradeSelectionUI : SharedSelectionUI
{
    [SerializeField]
    private Image upgradeIconImage;
    [SerializeField]
    private LanguageText upgradeNameText;
    [SerializeField]
    private TMP_Text upgradeDescriptionText;

    private BadgeInfo _badgeInfo;
    private Action<int> _nexusUISelectCallback;

    #region AWAKE
    /// <summary>
    /// The language handler is subscribed here and removed in OnDestroy, so the static event does
    /// not keep calling a destroyed card.
    /// </summary>
    private void Awake()
    {
        ResetUI();

        SelectCallback += OnSelected;
        LanguageManager.OnLanguageChanged += OnLanguageUpdate;
    }

    private void OnDestroy()
    {
        LanguageManager.OnLanguageChanged -= OnLanguageUpdate;
    }

    private void OnLanguageUpdate()
    {
        // Skips the refresh while the card is unavailable, such as during the hide or select
        // animations.
        if (!IsAvailable)
            return;

        upgradeNameText.SetKey(_badgeInfo.UpgradeData.NameId);
        upgradeDescriptionText.text = " " + string.Format(LanguageManager.Text(_badgeInfo.UpgradeData.DescriptionId), _badgeInfo.UpgradeData.Params
             .Select(x => string.Format("<color=#0D00FF>{0}</color>", x))
             .Cast<object>()
             .ToArray()
        );
    }
    #endregion
    /// <summary>
    /// The horizontal squeeze is not awaited and runs alongside the two vertical steps. Those steps
    /// take 0.1125 s each, 0.225 s in all, which matches the squeeze. Every motion uses the
    /// real-time scheduler, so it plays on unscaled time.
    /// </summary>
    public async UniTask OnSelectedAsync()
    {
        IsAvailable = false;

        var horizontalAnimation = LMotion.Create(0.95f, 0.4f, 0.225f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleX(transform);


        // 세로 확대 애니메이션 생성 (한 번만 튕기기)
        var verticalScaleUpAnimation = LMotion.Create(0.95f, 1.2f, 0.1125f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleY(transform);
        await verticalScaleUpAnimation;

        var verticalScaleDownAnimation = LMotion.Create(1.1f, 0f, 0.1125f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleY(transform);

        await verticalScaleDownAnimation;
        ResetUI();
    }

    public async UniTask HideAsync()
    {
        // Returning early keeps a card that is already picked or hiding from being hidden a second
        // time.
        if (!IsAvailable)
            return;

        IsAvailable = false;

        // The shrink starts from the current scale, so a card that is still growing shrinks from
        // wherever it has reached.
        var scaleDown = LMotion.Create(new Vector2(transform.localScale.x, transform.localScale.y),
            Vector2.zero, 0.25f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleXY(transform);

        await scaleDown;
        ResetUI();
    }



    /// <summary>
    /// The rotation is not awaited, but it lasts the same 0.3 s, so awaiting the scale covers both.
    /// IsAvailable stays unchanged here; the caller makes the card usable later through
    /// MakeAvailable.
    /// </summary>
    public async UniTask ShowAsync(Action<int> addNewHistoryAsync, BadgeInfo badge)
    {
        ApplyUpgradeData(badge);
        _nexusUISelectCallback = addNewHistoryAsync;

        var rotationAnimation = LMotion.Create(-45f, 0f, 0.3f)
            .WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalEulerAnglesZ(transform);

        var horizontalAnimation = LMotion.Create(Vector2.zero,
            Vector2.one, 0.3f)
            .WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleXY(transform);

        // 애니메이션 완료까지 대기
        await horizontalAnimation;
    }

    private void ApplyUpgradeData(BadgeInfo badge)
    {
        _badgeInfo = badge;
        upgradeIconImage.sprite = badge.UpgradeData.Icon.Value;
        upgradeNameText.SetKey(badge.UpgradeData.NameId);
        // Each param is wrapped in a color tag, so 10 becomes <color=#0D00FF>10</color>. The
        // object array then fills the {0}, {1} placeholders in order, after a leading space.
        upgradeDescriptionText.text = " " + string.Format(LanguageManager.Text(badge.UpgradeData.DescriptionId), badge.UpgradeData.Params
            .Select(x => string.Format("<color=#0D00FF>{0}</color>", x))
            .Cast<object>()
            .ToArray()
        );
    }

    public void MakeAvailable()
    {
        IsAvailable = true;
    }

    private void OnSelected()
    {
        // The sibling index identifies the card by its position under its parent. Before the first
        // ShowAsync the callback is null, so nothing is reported.
        _nexusUISelectCallback?.Invoke(transform.GetSiblingIndex());
    }
}
