/*
 * Base for networked badges whose settings come from a database record found by UpgradeId. Apply
 * runs OnCmdApply only when a server is active, then runs OnRpcApply locally, enables the
 * successor badge named in the data, and marks itself applied and no longer enabled. Remove
 * mirrors this with the remove hooks, disposes the DisposableBag and flips both flags back.
 * Localized name and description text are refreshed whenever the language stream emits.
 */
using Data.Badges;
using CyvaVan;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using R3;
using R3.Triggers;
using System;
using System.Collections.Generic;
using System.Globalization;
using Traits;
using UnityEngine;
using ZLinq;
using BadgeData = Data.Badges.Badge;

public abstract class Badge : NetworkBehaviour
{
    #region Fields

    private BadgeData _data;
    protected DisposableBag DisposableBag;

    #endregion

    #region Properties

    public bool IsEnabled { get; set; } = true;
    protected abstract string UpgradeId { get; }


    public BadgeHolder UpgradeHolder { get; set; }
    public BadgeInitializer Initializer { get; private set; }
    public bool IsApplied { get; private set; }
    /// <summary>
    /// Looked up on first read and cached; a null result is searched again on the next read.
    /// </summary>
    public BadgeData Data => _data ??= Database.Search<BadgeData>(UpgradeId);
    public float[] Params => Data.Params;

    public virtual ReadOnlyReactiveProperty<string> BadgeName
        => LanguageManager.ObservableLanguage.Select(this, (_, badge) => LanguageManager.Text(badge.Data.NameId))
            .ToReadOnlyReactiveProperty();

    /// <summary>
    /// Seeded with GetDescription(this) so readers get text before the language stream next emits;
    /// each read of this property builds a new one.
    /// </summary>
    public virtual ReadOnlyReactiveProperty<string> BadgeDescription
        => LanguageManager.ObservableLanguage
            .Select(this, (_, badge) => GetDescription(badge))
            .ToReadOnlyReactiveProperty(GetDescription(this));

    #endregion

    #region Methods

    #region Unity Event

    protected virtual void Awake()
    {
        // AddTo(this) ends the subscription along with this component; the direct call fills the
        // description before any language change.
        LanguageManager.ObservableLanguage.Subscribe(_ => OnLanguageChanged()).AddTo(this);
        OnLanguageChanged();
    }

    protected virtual void OnLanguageChanged()
    {
        var name = $"<b><size=120%>{LanguageManager.Text(Data.NameId)}</size></b>";
        var description = LanguageManager.Text(Data.DescriptionId);
        _badgeDescription.Value = $"{name}\n{description}";
    }


    protected readonly ReactiveProperty<string> _badgeDescription = new(string.Empty);

    protected static string GetDescription(Badge badge)
    {
        // Parameters are formatted with the invariant culture, so 0.5 becomes "0.5" on every
        // locale, and are substituted in yellow.
        var paramString = StringFormatterUtility.FormatString(LanguageManager.Text(badge._badgeDescription.CurrentValue), badge.Data.Params.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray(), Color.yellow, new Dictionary<string, string>());
        return $" {paramString}";
    }

    #endregion


    public void SetInitializer(BadgeInitializer initializer) => Initializer = initializer;

    public void Apply()
    {
        if (NetworkServer.active)
            OnCmdApply();

        OnRpcApply();

        // The string "None" marks a badge with no successor.
        if (Data.NextUpgrade != "None")
            UpgradeHolder.GetBadge(Data.NextUpgrade).IsEnabled = true;

        IsEnabled = false;
        IsApplied = true;
    }

    public void Remove()
    {
        if (NetworkServer.active)
            OnCmdRemove();

        OnRpcRemove();

        // Disposes what the hooks registered while applied, then starts an empty bag for the next
        // apply.
        DisposableBag.Dispose();
        DisposableBag.Clear();

        DisposableBag = new DisposableBag();

        IsApplied = false;
        IsEnabled = true;
    }

    protected virtual void OnCmdApply() { }

    protected virtual void OnRpcApply() { }

    protected virtual void OnCmdRemove() { }

    protected virtual void OnRpcRemove() { }

    public override string ToString() => UpgradeId;

    public bool IsActiveUnique() => UpgradeHolder.IsActiveUniqueBadge(this);
    #endregion
}
