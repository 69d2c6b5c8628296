/*
 * Shows the localized name of the local player's held item, taken from its trait, with the current
 * weapon's rank on the line above it. The text is rebuilt when either hold-item event fires, when
 * the weapon changes and when the language changes. The plain localized name is cached so the rank
 * line can be rebuilt without looking up the item again.
 */
using System;
using _02.Scripts.Data.Traits;
using _02.Scripts.Data.Weapons;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using Data.Traits;
using Data.Weapons;
using R3;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LocalPlayerWeapon : MonoBehaviour
{
    private Player _player;
    [SerializeField] private TMP_Text weaponNameText;
    /// <summary>
    /// The localized name without rank markup; when it is empty, UpdateRankText leaves the text as
    /// it is.
    /// </summary>
    private string _originalWeaponName = "";

    private void Start()
    {
        InitializeAsync().Forget();
    }

    private async UniTaskVoid InitializeAsync()
    {
        var player = await PlayerManager.WaitForLocalPlayerAsync();
        _player = player;
        
        await UniTask.NextFrame();
        if (this == null)
        {
            return;
        }
        
        // Both the real and the regular hold-item events go to the same handler.
        _player.ItemHolder.OnRealHoldItemChangedEvent += OnHoldItemChanged;
        _player.ItemHolder.OnHoldItemChangedEvent += OnHoldItemChanged;
        _player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
        LanguageManager.ObservableLanguage
            .Subscribe(_ => OnLanguageChanged())
            .AddTo(this);
        UpdateNameText(_player.ItemHolder.HoldingItem);
    }

    private void OnDestroy()
    {
        // The player is null when the component is destroyed before initialization finished, so
        // there is nothing to unsubscribe.
        if (_player == null) return;
        if (_player.ItemHolder != null)
        {
            _player.ItemHolder.OnRealHoldItemChangedEvent -= OnHoldItemChanged;
            _player.ItemHolder.OnHoldItemChangedEvent -= OnHoldItemChanged;
        }
        if (_player.WeaponHandler != null)
        {
            _player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
        }
    }

    private void OnDrop(object sender, ItemEventArgs e)
    {
        UpdateNameText(null);
    }

    private void OnWeaponChanged(NetworkWeapon weapon)
    {
        if (weapon != null && weapon.RankController != null)
        {
            UpdateRankText();
        }
    }

    private void OnHoldItemChanged(object sender, HoldItemChangedEventArgs e)
    {
        UpdateNameText(e.Item);
    }
    
    private void OnLanguageChanged()
    {
        if (_player != null && _player.ItemHolder != null)
        {
            UpdateNameText(_player.ItemHolder.HoldingItem);
            if (_player.WeaponHandler.CurrentWeapon != null)
            {
                UpdateRankText();
            }
        }
    }

    private void UpdateNameText(Item item)
    {
        if (item == null)
        {
            _originalWeaponName = "";
            weaponNameText.text = "";
            return;
        }

        // Items whose trait id is not found in the database clear both the cached name and the
        // text.
        if (Database.TrySearch(item.Data.TraitId, out Trait trait))
        {
            _originalWeaponName = LanguageManager.Text(trait.NameId);
            weaponNameText.text = _originalWeaponName;
            // Replaces the plain name just written with the rank line and name when the current
            // weapon has a rank.
            UpdateRankText(); // Apply rank text immediately
        }
        else
        {
            _originalWeaponName = "";
            weaponNameText.text = "";
        }
    }

    private void UpdateRankText()
    {
        var weapon = _player.WeaponHandler.CurrentWeapon;
        
        if (weapon == null || weapon.RankController == null) return;

        if (string.IsNullOrEmpty(_originalWeaponName)) return;

        WeaponRank rank = weapon.RankController.RankData.Rank.CurrentValue;
        
        string colorTemplate = LanguageManager.Text(rank.ToColorStringId());
        string rankString = LanguageManager.Text(rank.ToDisplayStringId());

        // The rank's display template is filled with an empty string and the result is placed
        // inside the rank's color template.
        string rankText = colorTemplate.Format(rankString.Format(""));
        string colorWhite = "white"; 

        // The result is two lines: the colored rank label, then the name in a white rich-text
        // color tag.
        weaponNameText.text = $"{rankText}\n<color={colorWhite}>{_originalWeaponName}</color>";
    }
}
