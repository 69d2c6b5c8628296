/*
 * Drives one selectable trait card: it shows a trait's icon, localized name and description,
 * styled by the trait's rank, and animates the card in, out and through a flip. ShowAsync must run
 * first, because it stores the trait and the callback. Clicks come in through the base class's
 * SelectCallback, which Awake hooks to OnSelected; OnSelected passes the card's sibling index to
 * the stored callback. IsAvailable gates language refreshes, and the hide and select paths clear
 * it before shrinking the card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Data;
using Data.Traits;
using GameContent;
using CyvaVan.Util;
using LitMotion;
using LitMotion.Extensions;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

public class TraitSelectElementUI : SharedSelectionUI, IHandleUIPositionAnimation
{
    [SerializeField]
    private Image upgradeIconImage;

    [SerializeField]
    private LanguageText upgradeNameText;

    [SerializeField]
    private TMP_Text upgradeDescriptionText;

    [SerializeField]
    private GameObject front;
    [SerializeField]
    private GameObject back;

    [SerializeField]
    private Color darkNameColor;
    [SerializeField]
    private TMP_FontAsset originalFont;
    [SerializeField]
    private TMP_FontAsset darkFont;

    [SerializeField]
    private Image decorationImage;
    [SerializeField]
    private Image descriptionImage;
    [SerializeField]
    private Image backplateSprite;

    /// <summary>
    /// Loaded from the resource path on first use of Value, then used to pick decoration,
    /// description and backplate sprites by rank.
    /// </summary>
    private readonly LazyResource<TraitCardSpriteData> _traitCardSpriteData =
        new LazyResource<TraitCardSpriteData>("SO/TraitCardSpriteData");

    private UIPositionAnimation _uiPositionAnimation;
    private MotionHandle? _selectedMotionHandle;
    private Action<int> _selectCallback;

    public Trait Trait { get; private set; }

    /// <summary>
    /// The language handler is added here and removed in OnDestroy, so the static event does not
    /// keep calling a destroyed card.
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

    /// <summary>
    /// Returning while unavailable also avoids reading Trait before ShowAsync has set it.
    /// </summary>
    private void OnLanguageUpdate()
    {
        if (IsAvailable == false)
        {
            return;
        }

        // ReSharper disable once PossibleNullReferenceException
        upgradeNameText.SetKey(Trait.NameId);
        upgradeDescriptionText.text = $" {LanguageManager.Text(Trait.DescriptionId)}";
    }

    /// <summary>
    /// Availability is cleared before the 0.25 s shrink so the card takes no more input during it.
    /// The unscaled-time scheduler keeps the animation running while Time.timeScale is 0.
    /// </summary>
    public async UniTask OnSelectedAsync()
    {
        IsAvailable = false;
        _selectedMotionHandle?.Cancel();
        _selectedMotionHandle = null;

        await LMotion.Create(new Vector2(transform.localScale.x, transform.localScale.y), Vector2.zero, 0.25f)
            .WithEase(Ease.InSine)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(transform);
        ResetUI();
    }

    /// <summary>
    /// Shrinks like OnSelectedAsync, then deactivates the object, and OnDisable then hides the
    /// linked position-animation object too.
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

    /// <summary>
    /// _uiPositionAnimation stays null until Initialize runs, so the null checks matter before
    /// that.
    /// </summary>
    private void OnEnable()
    {
        _uiPositionAnimation?.gameObject.SetActive(true);
    }

    private void OnDisable()
    {
        _uiPositionAnimation?.gameObject.SetActive(false);
    }

    /// <summary>
    /// The Z rotation is not awaited and runs alongside the awaited scale; both last 0.3 s, so they
    /// end together. OutBack overshoots briefly past the end value.
    /// </summary>
    public async UniTask ShowAsync(Action<int> callback, Trait trait)
    {
        ApplyUpgradeData(trait);
        _selectCallback = callback;

        LMotion.Create(-45f, 0f, 0.3f).WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalEulerAnglesZ(transform);
        await LMotion.Create(Vector2.zero, Vector2.one, 0.3f).WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(transform);
    }

    private void ApplyUpgradeData(Trait trait)
    {
        Trait = trait;
        upgradeIconImage.sprite = Trait.Icon.Value;
        upgradeNameText.SetKey(Trait.NameId);

        // Dark-rank traits get their own font and name color; every other rank goes back to the
        // original font and white, so reused cards lose old styling.
        if (Trait.Rank == Rank.Dark)
        {
            upgradeNameText.TextFont = darkFont;
            upgradeNameText.TextColor = darkNameColor;
        }
        else
        {
            upgradeNameText.TextFont = originalFont;
            upgradeNameText.TextColor = Color.white;
        }
        try
        {
            // Params are formatted with the invariant culture so 1.5 stays "1.5" in every locale;
            // the values are highlighted in yellow.
            upgradeDescriptionText.text = $" {LanguageManager.Text(Trait.DescriptionId).FormatString(
                    Trait.Params
                        .Select(x => x
                            .ToString(CultureInfo.InvariantCulture))
                        .ToArray(), Color.yellow, new Dictionary<string, string>())}";
        }
        catch
        {
            upgradeDescriptionText.text = "THERE IS AN ERROR IN THE DESCRIPTION";
        }

        decorationImage.sprite = _traitCardSpriteData.Value.GetDecorationSprite(Trait.Rank);
        descriptionImage.sprite = _traitCardSpriteData.Value.GetDescriptionSprite(Trait.Rank);
        backplateSprite.sprite = _traitCardSpriteData.Value.GetBackgroundSprite(Trait.Rank);
    }

    public void MakeAvailable()
    {
        IsAvailable = true;
    }

    /// <summary>
    /// Each pressed or hovered flag that is set is cleared and plays the exit motion, so the card
    /// does not stay raised.
    /// </summary>
    public void MakeUnavailable()
    {
        IsAvailable = false;
        if (IsHovered)
        {
            IsHovered = false;
            PointerExitMotion();
        }

        if (IsMouseDown)
        {
            IsMouseDown = false;
            PointerExitMotion();
        }
    }

    /// <summary>
    /// The index is the card's position among its siblings, so reordering the hierarchy changes
    /// what the callback gets.
    /// </summary>
    private void OnSelected()
    {
        _selectCallback?.Invoke(transform.GetSiblingIndex());
    }

    /// <summary>
    /// The card turns edge-on (0 to 90 degrees, 0.15 s) while still showing the opposite face,
    /// swaps faces while edge-on, then turns back (0.15 s). With isFront true, the back shows first
    /// and the front ends up visible.
    /// </summary>
    public async UniTask FlipAsync(bool isFront)
    {
        front.SetActive(!isFront);
        back.SetActive(isFront);
        await LMotion.Create(0f, 90f, 0.15f).WithEase(Ease.OutSine)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalEulerAnglesY(transform);
        front.SetActive(isFront);
        back.SetActive(!isFront);
        await LMotion.Create(90f, 0f, 0.15f).WithEase(Ease.InSine)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalEulerAnglesY(transform);
    }

    /// <summary>
    /// The explicit interface method stores the object that OnEnable and OnDisable toggle.
    /// </summary>
    void IHandleUIPositionAnimation.Initialize(UIPositionAnimation uiPositionAnimation)
    {
        _uiPositionAnimation = uiPositionAnimation;
    }

    public override bool Weaved() => true;
}
