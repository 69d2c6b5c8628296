/*
 * Drives one badge card in the pick screen. ShowAsync fills the icon, name and formatted
 * description, stores the badge and its index, then plays a scale-in. Only after the scale-in does
 * it arm SelectCallback. A pick then calls the stored callback with this card's index. The
 * callback is cleared first, so it reports at most once per show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Data.Badges;
using CyvaVan.Data;
using CyvaVan.Util;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using ZLinq;

public class BadgeSelectElementUI : SharedSelectionUI
{
    [SerializeField]
    private Image upgradeIconImage;

    [SerializeField]
    private LanguageText upgradeNameText;

    [SerializeField]
    private TMP_Text upgradeDescriptionText;

    private Data.Badges.Badge _badgeData;
    private Action<int> _callback;
    private int _index;
    
    /// <summary>
    /// Valid only after ShowAsync has stored a badge; before that _badgeData is null.
    /// </summary>
    public string BadgeId => _badgeData.Id;

    public override void ResetUI()
    {
        base.ResetUI();
        upgradeIconImage.sprite = null;
        upgradeNameText.SetKey(string.Empty);
        upgradeDescriptionText.text = string.Empty;
    }

    public async UniTask ShowAsync(Action<int> callback, Data.Badges.Badge badgeData, int index)
    {
        upgradeIconImage.sprite = badgeData.Icon;
        upgradeNameText.SetKey(badgeData.NameId);
        // Params are turned into strings with the invariant culture, so a value such as 1.5 stays
        // "1.5" under any locale.
        upgradeDescriptionText.text = LanguageManager.Text(badgeData.DescriptionId).FormatString(badgeData.Params.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray(), Color.yellow, new Dictionary<string, string?>());
        _badgeData = badgeData;
        _index = index;
        await ShowAsync(callback);
    }

    private async UniTask ShowAsync(Action<int> callback)
    {
        await LMotion.Create(Vector3.zero, Vector3.one, 0.2f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScale(transform);
        // Callback and SelectCallback are set only after the scale-in has finished, so a pick made
        // during the animation is not reported.
        _callback = callback;
        SelectCallback = OnSelected;
    }

    private void OnSelected()
    {
        // Cleared before invoking, so a second select on the same card does nothing until
        // ShowAsync arms it again.
        SelectCallback = null;
        _callback?.Invoke(_index);
    }

    public async UniTask OnSelectedAsync()
    {
        // Replays the same zero-to-one scale with an OutQuad ease, ignoring time scale, as
        // feedback for the chosen card.
        await LMotion.Create(Vector3.zero, Vector3.one, 0.2f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScale(transform);
    }
    
    public void MakeAvailable()
    {
        IsAvailable = true;
    }
    
    public void MakeUnavailable()
    {
        IsAvailable = false;
    }

    public override bool Weaved() => true;
}
