/*
 * Drives one selectable upgrade card. ShowAsync looks up a badge by id, fills in the icon,
 * localized name, formatted description and category sprite, then scales the card in from zero.
 * The base class's SelectCallback reaches OnSelected, which passes the card's sibling index to the
 * callback given to ShowAsync. OnSelectedAsync starts an endless wobble and grows the card
 * slightly; HideAsync cancels that wobble, shrinks the card to zero and resets it. Every motion
 * uses the realtime scheduler, so animations run on unscaled time.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Badges;
using CyvaVan.Data;
using CyvaVan.Util;
using LitMotion;
using LitMotion.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

public class UpgradeCardSelectUI : SharedSelectionUI
{
    [SerializeField] private Image upgradeIconImage;

    [SerializeField] private LanguageText upgradeNameText;
    [SerializeField] private TMP_Text upgradeDescriptionText;

    [SerializeField] private GameObject front;
    [SerializeField] private GameObject back;

    [SerializeField] private Color darkNameColor;
    [SerializeField] private TMP_FontAsset originalFont;
    [SerializeField] private TMP_FontAsset darkFont;

    [SerializeField] private Image gradeImage;
    [SerializeField] private Sprite angelSprite;
    [SerializeField] private Sprite devilSprite;
    [SerializeField] private Sprite debuffSprite;

    /// <summary>
    /// Holds the looping wobble from OnSelectedAsync so HideAsync can cancel it; null when no
    /// wobble is running.
    /// </summary>
    private MotionHandle? _selectedMotionHandle;
    private Data.Badges.Badge _badge;
    private Action<int> _selectCallback;

    public Data.Badges.Badge Event { get; private set; }

    /// <summary>
    /// Looks the badge up again by Event.Id on each access, so Event must be set by
    /// ApplyUpgradeData before any use.
    /// </summary>
    private Data.Badges.Badge UpgradeData => Database.Search<Data.Badges.Badge>(Event.Id);


    private void Awake()
    {
        ResetUI();

        // Routes the base class's selection event to OnSelected, which forwards it to the callback
        // stored by ShowAsync.
        SelectCallback += OnSelected;

        LanguageManager.OnLanguageChanged += OnLanguageUpdate;
    }

    private void OnDestroy()
    {
        // Unsubscribes from the static language event so a destroyed card is no longer refreshed.
        LanguageManager.OnLanguageChanged -= OnLanguageUpdate;
    }

    private void OnLanguageUpdate()
    {
        // Cards not marked available are skipped, which also avoids reading UpgradeData before
        // Event is set.
        if (!IsAvailable) return;
        upgradeNameText.SetKey(UpgradeData.NameId);
        upgradeDescriptionText.text = $" {LanguageManager.Text(UpgradeData.DescriptionId)}";
    }

    public async UniTask OnSelectedAsync()
    {
        IsAvailable = false;

        // Rocks the card between -2.5 and 2.5 degrees on Z every 0.2 s, yoyo looping forever (-1)
        // until HideAsync cancels it.
        _selectedMotionHandle = LMotion.Create(-2.5f, 2.5f, 0.2f)
            .WithEase(Ease.InOutQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .WithLoops(-1, LoopType.Yoyo)
            .BindToLocalEulerAnglesZ(transform);

        // Grows from the current scale to 1.05 over 0.25 s; only X and Y are animated.
        var scale = new Vector2(transform.localScale.x, transform.localScale.y);
        var motion = LMotion.Create(scale, Vector2.one * 1.05f, 0.25f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleXY(transform);
        await motion;
    }



    public async UniTask HideAsync()
    {
        IsAvailable = false;
        // Cancels the endless wobble first, otherwise it would keep rotating the card after
        // hiding.
        if (_selectedMotionHandle != null)
        {
            _selectedMotionHandle.Value.Cancel();
            _selectedMotionHandle = null;
        }

        var scale = new Vector2(transform.localScale.x, transform.localScale.y);
        var motion = LMotion.Create(scale, Vector2.zero, 0.25f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleXY(transform);
        await motion;
        ResetUI();
    }

    public async UniTask ShowAsync(Action<int> callback, string badgeId)
    {
        var data = Database.Search<Data.Badges.Badge>(badgeId);
        ApplyUpgradeData(data);

        _selectCallback = callback;
        // This rotation from -45 to 0 degrees is not awaited; it runs alongside the awaited
        // scale-in, both lasting 0.3 s.
        LMotion.Create(-45f, 0f, 0.3f)
            .WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalEulerAnglesZ(transform);


        var motion = LMotion.Create(Vector2.zero, Vector2.one, 0.3f)
            .WithEase(Ease.OutBack)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalScaleXY(transform);


        await motion;
    }


    private void ApplyUpgradeData(Data.Badges.Badge badge)
    {
        // Event and _badge both hold the given badge; UpgradeData re-resolves it from the database
        // by Event.Id.
        Event = badge;

        _badge = badge;


        upgradeIconImage.sprite = UpgradeData.Icon.Value;

        upgradeNameText.SetKey(UpgradeData.NameId);
        try
        {
            // Parameters become strings with the invariant culture, so 1.5 stays "1.5" in any
            // locale, and are passed to the formatter with Color.yellow and an empty dictionary.
            upgradeDescriptionText.text =
                @$" {
                    StringFormatterUtility.FormatString(
                        LanguageManager.Text(UpgradeData.DescriptionId),
                        UpgradeData.Params.AsValueEnumerable().Select(x =>
                            x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray(), Color.yellow,
                        new Dictionary<string, string>())
                }";
        }
        catch
        {
            // Any exception during formatting leaves a fixed error text, and setup still continues
            // to the category sprite below.
            upgradeDescriptionText.text = "THERE IS AN ERROR IN THE DESCRIPTION";
        }


        // Badges outside the three handled categories show no grade sprite.
        switch (_badge.Category)
        {
            case BadgeCategory.Blessing:
                gradeImage.sprite = angelSprite;
                break;
            case BadgeCategory.Trial:
                gradeImage.sprite = devilSprite;
                break;
            case BadgeCategory.Curse:
                gradeImage.sprite = debuffSprite;
                break;
            default:
                gradeImage.sprite = null;
                break;
        }
    }

    public void MakeAvailable()
    {
        IsAvailable = true;
    }

    private void OnSelected()
    {
        // Reports the card's position among its siblings, e.g. the third child of its parent gives
        // 2.
        _selectCallback?.Invoke(transform.GetSiblingIndex());
    }

    public async UniTask FlipAsync(bool isFront)
    {
        // The faces shown during the first half turn are the opposite of the requested ones; they
        // swap at 90 degrees, when the card is edge-on, and the second 0.15 s turns it back to 0.
        front.SetActive(!isFront);
        back.SetActive(isFront);

        await LMotion.Create(0f, 90f, 0.15f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalEulerAnglesY(transform);
        front.SetActive(isFront);
        back.SetActive(!isFront);

        await LMotion.Create(90f, 0f, 0.15f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .BindToLocalEulerAnglesY(transform);
    }

    public void MakeUnavailable()
    {
        IsAvailable = false;
    }
}
