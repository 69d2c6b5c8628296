/*
 * Binds a trait's icon, name key and description to UI widgets through the reactive Data property.
 * Each new value disposes the previous description subscription, and a null value hides the icon
 * and clears both texts. The description is recomputed whenever LanguageManager's observable
 * language emits, so the text follows language changes.
 */
using System;
using System.Globalization;
using System.Linq;
using Data.Traits;
using CyvaVan.Data;
using CyvaVan.Util;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TraitUI : MonoBehaviour
{    
    [SerializeField] public LanguageText nameText;
    [SerializeField] public TMP_Text descriptionText;
    [SerializeField] public Image iconImage;

    public readonly ReactiveProperty<Trait> Data = new(null);
    
    private IDisposable _disposable;
    
    protected virtual void Awake()
    {
        Data.Subscribe(this, (x, state) =>
        {
            // Drops the previous trait's description stream so its late updates cannot overwrite
            // the new trait's text.
            state._disposable?.Dispose();
            state._disposable = null;

            if (x == null)
            {
                if (state.iconImage != null)
                {
                    state.iconImage.gameObject.SetActive(false);
                }

                if (state.nameText != null)
                {
                    state.nameText.SetKey("");
                }

                if (state.descriptionText != null)
                {
                    state.descriptionText.text = "";
                }
                return;
            }
            if (state.iconImage != null)
            {
                state.iconImage.gameObject.SetActive(true);
                state.iconImage.sprite = state.Data.Value.Icon;
            }
            // A missing widget or null id skips that field, so it keeps whatever the previous
            // trait set.
            if (state.nameText != null && x.NameId != null)
            {
                state.nameText.SetKey(x.NameId);
            }
            if (state.descriptionText != null && x.DescriptionId != null)
            {
                state._disposable = GetDescription(x)
                    .Subscribe(state, (description, ui) =>
                    {
                        ui.descriptionText.text = description;
                    });
            }
        }).AddTo(this);
    }

    private void OnDestroy()
    {
        _disposable?.Dispose();
        _disposable = null;
    }

    private static ReadOnlyReactiveProperty<string> GetDescription(Trait trait)
    {
        return LanguageManager.ObservableLanguage
            .Select(trait, (_, state) =>
            {
                try
                {
                    // Parameters are formatted with the invariant culture and inserted in yellow,
                    // and a leading space is prepended to the result.
                    return " " + StringFormatterUtility.FormatString(LanguageManager.Text(state.DescriptionId),
                        state.Params.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray(),
                        Color.yellow);
                }
                catch
                {
                    // Any exception from the lookup or the formatting yields a fixed error string
                    // instead of ending the stream.
                    return "IS AN ERROR IN DESCRIPTION";
                }
            })
            .ToReadOnlyReactiveProperty();
    }
}
