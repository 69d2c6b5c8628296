/*
 * Shows one trait held in the reactive Data property as a name, description, tags, icon,
 * background and outline tinted by the trait's rank. Each change of Data runs the Awake
 * subscription. It first disposes the subscriptions made for the previous trait. It then either
 * clears the widgets, when there is no trait or the trait has no owner, or fills them from the
 * trait and the static rank color table. The icon, background and outline updaters also watch the
 * trait's IsDisabled state and swap in disabledMaterial while it holds. OnDestroy releases the
 * remaining subscriptions.
 */
#nullable enable
using System.Collections.Generic;
using Data;
using R3;
using Scripts.Util.State;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LocalTraitUI : MonoBehaviour
{
    /// <summary>
    /// Trait currently shown; null means an empty slot, drawn by ClearUI with Common colors.
    /// </summary>
    public readonly ReactiveProperty<Traits.Trait?> Data = new(null);
    public readonly ReactiveProperty<bool> IsPostShuffleDetailVisible = new(false);
    [SerializeField]
    public LanguageText nameText;
    [SerializeField]
    public TMP_Text descriptionText;
    [SerializeField]
    public Image iconImage;
    [SerializeField]
    public Material disabledMaterial;
    [SerializeField]
    public TraitTagContainer traitTagContainer;
    
    /// <summary>
    /// Holds only the subscriptions tied to the trait now shown; it is disposed and replaced on
    /// every Data change, so an old trait's streams stop writing into these widgets.
    /// </summary>
    private R3.DisposableBag _disposableBag;

    /// <summary>
    /// Per-rank tint for the card's background, outline and description text.
    /// </summary>
    private struct TraitUIColor
    {
        public Color BackgroundColor;
        public Color OutlineColor;
        public Color TextColor;
    }
    
    [SerializeField]
    public Image backgroundImage;
    
    [SerializeField]
    public Image outlineImage;

    [SerializeField]
    public GameObject RotatingOutlineObject;

    /// <summary>
    /// Indexed directly by rank everywhere below, so a rank missing from this table would throw
    /// KeyNotFoundException when shown.
    /// </summary>
    private static readonly Dictionary<Rank, TraitUIColor> UIColors = new()
    {
        [Rank.Dark] = new TraitUIColor
        {
            BackgroundColor = new Color(0.4f,0.2f,0.6f), OutlineColor = new Color(0.2f,0.1f,0.3f), TextColor = new Color(1, 1, 1),
        },
        [Rank.Instant] = new TraitUIColor
        {
            BackgroundColor = new Color(1, 1, 1), OutlineColor = new Color(0.5f,0.5f,0.5f), TextColor = new Color(0.1f, 0.1f, 0.1f),
        },
        [Rank.Common] = new TraitUIColor
        {
            BackgroundColor = new Color(0.93f, 0.90f, 0.82f), OutlineColor = new Color(0.47f, 0.29f, 0.21f), TextColor = new Color(0.1f, 0.1f, 0.1f)
        },
        [Rank.Epic] = new TraitUIColor
        {
            BackgroundColor = new Color(0.53f, 0.75f, 0.96f), OutlineColor = new Color(0.09f, 0.36f, 0.61f), TextColor = new Color(0.1f, 0.1f, 0.1f)
        },
        [Rank.Legendary] = new TraitUIColor
        {
            BackgroundColor = new Color(1f, 0.89f, 0.53f), OutlineColor = new Color(0.71f, 0.4f, 0), TextColor = new Color(0.1f, 0.1f, 0.1f)
        },
        [Rank.King] = new TraitUIColor
        {
            BackgroundColor = new Color(0.72f, 0.61f, 0.48f), OutlineColor = new Color(0.39f, 0.22f, 0.21f), TextColor = new Color(0.1f, 0.1f, 0.1f)
        }
    };

    /// <summary>
    /// Preview of the background one rank up. Example: a Common trait maps to Epic and returns
    /// (0.53, 0.75, 0.96). King also maps to Legendary, Legendary stays Legendary, and Dark or
    /// Instant fall to the default arm and keep their own color.
    /// </summary>
    public Color BackgroundColorNext
    {
        get
        {
            if (Data.Value == null)
                return UIColors[Rank.Common].BackgroundColor;
            
            Rank nextRank = Data.Value.Data.Rank switch
            {
                Rank.Common => Rank.Epic,
                Rank.Epic => Rank.Legendary,
                Rank.King => Rank.Legendary,
                Rank.Legendary => Rank.Legendary,
                _ => Data.Value.Data.Rank
            };
            return UIColors[nextRank].BackgroundColor;
        }
    }

    /// <summary>
    /// Uses the same rank step as BackgroundColorNext, so the two switches must be changed together
    /// to keep the preview background and outline matching.
    /// </summary>
    public Color OutlineColorNext
    {
        get
        {
            if (Data.Value == null)
                return UIColors[Rank.Common].OutlineColor;
            
            Rank nextRank = Data.Value.Data.Rank switch
            {
                Rank.Common => Rank.Epic,
                Rank.Epic => Rank.Legendary,
                Rank.King => Rank.Legendary,
                Rank.Legendary => Rank.Legendary,
                _ => Data.Value.Data.Rank
            };
            return UIColors[nextRank].OutlineColor;
        }
    }

    /// <summary>
    /// Colors of the current rank, falling back to Common when no trait is set.
    /// </summary>
    public Color BackgroundColor => Data.Value != null ? UIColors[Data.Value.Data.Rank].BackgroundColor : UIColors[Rank.Common].BackgroundColor;
    public Color OutlineColor => Data.Value != null ? UIColors[Data.Value.Data.Rank].OutlineColor : UIColors[Rank.Common].OutlineColor;

    void Awake()
    {
        _disposableBag = new();
        // R3 ReactiveProperty emits its current value on subscribe, so this runs once in Awake
        // with null and clears the UI before any trait arrives; AddTo(this) ends the subscription
        // when the GameObject is destroyed.
        Data.Subscribe(this, static (x, state) =>
        {
            
            // Must run before any updater below, because they add their new subscriptions to the
            // fresh bag.
            state._disposableBag.Dispose();
            state._disposableBag = new();
            
            // A trait without an owner is drawn as empty, since the tag and disabled-state code
            // reads the owner and its player.
            if (x == null || x.Owner == null)
            {
                ClearUI(state);
                return;
            }

            if (state.nameText != null) state.nameText.SetKey(x.Data.NameId);
            if (state.traitTagContainer != null) state.traitTagContainer.SetTags(x.Data.Tag, x.Owner);
                
             // Each image updater registers its own IsDisabled subscription into the new bag.
             UpdateIconImage(state, x);
             UpdateBackgroundImage(state, x);
             UpdateOutlineImage(state, x);
             UpdateDescriptionText(state, x);
             UpdateTraitTags(state, x);
        }).AddTo(this);
    }

    /// <summary>
    /// Text follows the trait's Description stream. The color takes the rank's text color but keeps
    /// the current alpha: at alpha 0.5 a Dark trait becomes (1, 1, 1, 0.5), so any fade set
    /// elsewhere survives.
    /// </summary>
    private static void UpdateDescriptionText(LocalTraitUI state, Traits.Trait trait)
    {
        if (state.descriptionText == null)
            return;
        
        var dispDescription = trait.Description;
        state._disposableBag.Add(dispDescription.Subscribe(state, static (realDescription, d) =>
        {
            // Checked again because the callback can fire later, after the text component has been
            // destroyed.
            if (d.descriptionText == null)
                return;
            
            d.descriptionText.text = realDescription;
        }));

        var a = state.descriptionText.color.a;
        var uiColor = UIColors[trait.Data.Rank].TextColor;
        uiColor.a = a;
        state.descriptionText.color = uiColor;
    }

    private static void UpdateTraitTags(LocalTraitUI state, Traits.Trait trait)
    {
        if(state.traitTagContainer == null)
            return;
        state.traitTagContainer.SetTags(trait.Data.Tag, trait.Owner);
    }

    private static void UpdateOutlineImage(LocalTraitUI state, Traits.Trait trait)
    {
        if (state.outlineImage == null)
            return;
        
        
        state.outlineImage.gameObject.SetActive(true);
        state.outlineImage.color = UIColors[trait.Data.Rank].OutlineColor;
        
        
        // The emitted value is ignored; the trait is re-read, and the result is true only when the
        // trait has an owner, IsDisabled evaluates true, and it is not activated from the owner's
        // player.
        state._disposableBag.Add(trait.IsDisabled.ToReactiveState().Select(trait, static (_, data) => data.Owner && data.IsDisabled && !data.IsDisabled.IsActivatedFrom(data.Owner.Player)).Subscribe(state, static (x, c) =>
        {
            if (c.outlineImage == null)
                return;
            
            // A null material returns the Image to its default rendering.
            c.outlineImage.material = x ? c.disabledMaterial : null;
        }));
    }

    /// <summary>
    /// Same pattern as the outline: show it, tint it by rank, and swap to disabledMaterial while
    /// the trait is disabled.
    /// </summary>
    private static void UpdateBackgroundImage(LocalTraitUI state, Traits.Trait trait)
    {
        if (state.backgroundImage == null)
            return;
        
        state.backgroundImage.gameObject.SetActive(true);
        state.backgroundImage.color = UIColors[trait.Data.Rank].BackgroundColor;
        state._disposableBag.Add(trait.IsDisabled.ToReactiveState().Select(trait, static (_, data) => data.Owner && data.IsDisabled && !data.IsDisabled.IsActivatedFrom(data.Owner.Player)).Subscribe(state, static (x, c) =>
        {
            if (c.backgroundImage == null)
                return;
            
            c.backgroundImage.material = x ? c.disabledMaterial : null;
        }));
    }
    
    private static void UpdateIconImage(LocalTraitUI state, Traits.Trait trait)
    {
        if (state.iconImage == null)
            return;
        // Instant-rank traits show no icon; the sprite is cleared when the icon path is blank and
        // loaded through Icon.Value otherwise.
        state.iconImage.gameObject.SetActive(state.Data.Value?.Data.Rank != Rank.Instant);
        state.iconImage.sprite = string.IsNullOrWhiteSpace(state.Data.Value?.Icon.Path) ? null : state.Data.Value?.Icon.Value;
        state._disposableBag.Add(trait.IsDisabled.ToReactiveState().Select(trait, static (_, data) => data.Owner && data.IsDisabled && !data.IsDisabled.IsActivatedFrom(data.Owner.Player)).Subscribe(state, static (x, c) =>
        {
            if(c.iconImage == null)
                return;
            
            c.iconImage.material = x ? c.disabledMaterial : null;
        }));
    }

    /// <summary>
    /// Hides the icon, resets background and outline to Common colors without hiding them, drops
    /// the disabled material and empties both texts. The description keeps its alpha, as in
    /// UpdateDescriptionText.
    /// </summary>
    private static void ClearUI(LocalTraitUI state)
    {
        if (state.iconImage != null)
        {
            state.iconImage.gameObject.SetActive(false);
            state.iconImage.material = null;
        }

        if (state.backgroundImage != null)
        {
            state.backgroundImage.color = UIColors[Rank.Common].BackgroundColor;
            state.backgroundImage.material = null;
        }

        if (state.outlineImage != null)
        {
            state.outlineImage.color = UIColors[Rank.Common].OutlineColor;
            state.outlineImage.material = null;
        }
        
        if(state.nameText != null) state.nameText.SetKey("");
        if(state.descriptionText != null) state.descriptionText.text= "";

        if (state.descriptionText != null)
        {
            var a = state.descriptionText.color.a;
            var uiColor = UIColors[Rank.Common].TextColor;
            uiColor.a = a;
            state.descriptionText.color = uiColor;    
        }
    }

    /// <summary>
    /// Disposing the bag stops the current trait's Description and IsDisabled streams; the Data
    /// subscription itself ends through AddTo.
    /// </summary>
    void OnDestroy()
    {
        IsPostShuffleDetailVisible.Dispose();
        _disposableBag.Dispose();
    }
}
