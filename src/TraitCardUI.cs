/*
 * Tints a trait card by the rank of the trait in Data, on top of what the TraitUI base sets up.
 * After the base Awake, a subscription looks up the rank in a lazily built table and applies
 * outline, three background layers, description background, rank sprites and tags. A null trait
 * only hides the two rank images. The table's sprites are loaded from Resources the first time a
 * trait with a value arrives.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Data;
using R3;
using UnityEngine;
using UnityEngine.UI;

public class TraitCardUI : TraitUI
{
    /// <summary>
    /// These arrays are walked with foreach, so each must be assigned in the inspector, even if
    /// empty.
    /// </summary>
    [SerializeField] private Graphic[] outlineColorImages = null!;
    [SerializeField] private Graphic[] backgroundColorImages = null!;
    [SerializeField] private Graphic[] secondaryBackgroundColorImages = null!;
    [SerializeField] private Graphic[] thirdBackgroundColorImages = null!;
    [SerializeField] private Graphic descriptionBackgroundImage = null!;

    [SerializeField] private Image rankDecorationImage = null!;
    [SerializeField] private Image rankImage = null!;

    [SerializeField] private TraitTagContainer traitTagContainer = null!;

    /// <summary>
    /// Lazy defers the Resources.Load calls until a card first shows a trait; the field is per
    /// instance, so each card builds its own table. Instant has no entry, so such a trait fails the
    /// lookup below and the card keeps whatever it showed before.
    /// </summary>
    private readonly Lazy<Dictionary<Rank,TraitUIColor>> _uiColors = new(() => new Dictionary<Rank, TraitUIColor>
    {
        [Rank.Dark] = new()
        {
            BackgroundColor = new Color(0.37f,0.31f,0.45f),
            OutlineColor = new Color(0.01f,0.01f,0),
            SecondaryBackgroundColor = new Color(0.31f,0.27f,0.31f),
            ThirdBackgroundColor = new Color(0.31f,0.27f,0.31f),
            DescriptionBackgroundColor = new Color(0.2f,0.2f,0.2f),
            RankDecorationSprite = null,
            RankSprite = Resources.Load<Sprite>("UI/Cards/card_dark_finger")
        },
        [Rank.Common] = new()
        {
            BackgroundColor = new Color(0.93f,0.90f,0.82f),
            OutlineColor = new Color(0.47f,0.29f,0.21f),
            SecondaryBackgroundColor = new Color(0.78f,0.71f,0.65f),
            ThirdBackgroundColor = new Color(0.78f,0.71f,0.65f),
            DescriptionBackgroundColor = Color.white,
            RankDecorationSprite = null,
            RankSprite = Resources.Load<Sprite>("UI/Cards/card_normal_finger")
        },
        [Rank.Epic] = new()
        {
            BackgroundColor = new Color(0.53f,0.75f,0.96f),
            OutlineColor = new Color(0.09f,0.36f,0.61f),
            SecondaryBackgroundColor = new Color(0.23f,0.52f,0.95f),
            ThirdBackgroundColor = new Color(0.44f,0.89f,1f),
            DescriptionBackgroundColor = Color.white,
            RankDecorationSprite = Resources.Load<Sprite>("UI/Cards/card_epic_decoration"),
            RankSprite = Resources.Load<Sprite>("UI/Cards/card_epic_finger")
        },
        [Rank.Legendary] = new()
        {
            BackgroundColor = new Color(1f,0.89f,0.53f),
            OutlineColor = new Color(0.71f,0.4f,0),
            SecondaryBackgroundColor = new Color(0.98f,0.76f,0.27f),
            ThirdBackgroundColor = new Color(0.98f,0.76f,0.27f),
            DescriptionBackgroundColor = Color.white,
            RankDecorationSprite = Resources.Load<Sprite>("UI/Cards/card_legend_decoration"),
            RankSprite = Resources.Load<Sprite>("UI/Cards/card_legend_finger")
        },
        [Rank.King] = new()
        {
            BackgroundColor = new Color(0.72f,0.61f,0.48f),
            OutlineColor = new Color(0.38f,0.22f,0.21f),
            SecondaryBackgroundColor = new Color(0.53f,0.34f,0.32f),
            ThirdBackgroundColor = new Color(0.53f,0.34f,0.32f),
            DescriptionBackgroundColor = Color.white,
            RankDecorationSprite = Resources.Load<Sprite>("UI/Cards/card_king_decoration"),
            RankSprite = Resources.Load<Sprite>("UI/Cards/card_king_finger")
        }
    });
    
    /// <summary>
    /// When false, tags are set without the local player's trait holder.
    /// </summary>
    public bool ShouldPulse { get; set; } = true;

    protected override void Awake()
    {
        base.Awake();
        Data.Subscribe(this, static (x, state) =>
        {
            // Only the rank images are hidden; colors and tags from the previous trait stay on the
            // card.
            if (x == null)
            {
                if(state.rankImage != null)
                    state.rankImage.gameObject.SetActive(false);
                if(state.rankDecorationImage != null)
                    state.rankDecorationImage.gameObject.SetActive(false);
                
                return;
            }
            if (!state._uiColors.Value.TryGetValue(x.Rank, out var uiColor))
                return;
            
            // Re-shown here because a previous null trait may have hidden them.
            if(state.rankImage != null)
                state.rankImage.gameObject.SetActive(true);
            if(state.rankDecorationImage != null)
                state.rankDecorationImage.gameObject.SetActive(true);

            foreach (var image in state.outlineColorImages)
            {
                image.color = uiColor.OutlineColor;
            }
            foreach (var image in state.backgroundColorImages)
            {
                image.color = uiColor.BackgroundColor;
            }

            foreach (var image in state.secondaryBackgroundColorImages)
            {
                image.color = uiColor.SecondaryBackgroundColor;
            }
            
            foreach (var image in state.thirdBackgroundColorImages)
            {
                image.color = uiColor.ThirdBackgroundColor;
            }
            
            if(state.descriptionBackgroundImage != null)
                state.descriptionBackgroundImage.color = uiColor.DescriptionBackgroundColor;

            if (state.rankDecorationImage != null)
            {
                // Dark and Common have no decoration sprite, so the decoration image is active but
                // shows nothing for them.
                state.rankDecorationImage.sprite = uiColor.RankDecorationSprite;
            }
            
            if (state.rankImage != null)
            {
                state.rankImage.sprite = uiColor.RankSprite;
            }

            if (state.traitTagContainer != null)
            {
                // Uses the local player's trait holder when ShouldPulse is set and a local player
                // exists; otherwise null is passed.
                state.traitTagContainer.SetTags(x.Tag, state.ShouldPulse ? PlayerManager.LocalPlayer?.TraitHolder : null, true);
            }
        });
    }

    /// <summary>
    /// Per-rank look of a card; the sprite fields are null when Resources.Load finds no asset at
    /// the path.
    /// </summary>
    private struct TraitUIColor
    {
        public Color OutlineColor;
        public Color BackgroundColor;
        public Color SecondaryBackgroundColor;
        public Color ThirdBackgroundColor;
        public Color DescriptionBackgroundColor;
        public Sprite RankDecorationSprite;
        public Sprite RankSprite;
    }
    
}
