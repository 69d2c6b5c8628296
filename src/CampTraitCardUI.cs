/*
 * Colors a camp trait card by the rank of its bound trait. Each time Data changes, a null trait
 * hides the icon background, background and outline images. Otherwise it shows them and, when the
 * rank has an entry in UIColors, recolors them and the inherited name text. Any of the three
 * images may be left unassigned, so each use is null-checked.
 */
using System.Collections.Generic;
using Data;
using R3;
using UnityEngine;
using UnityEngine.UI;

public class CampTraitCardUI : TraitUI
{
    [SerializeField]
    private Image iconBackgroundImage;

    [SerializeField]
    private Image backgroundImage;

    [SerializeField]
    private Image outlineImage;

    private struct TraitUIColor
    {
        public Color BackgroundColor;
        public Color OutlineColor;
        public Color IconBackgroundColor;
        public Color TextColor;
    }

    /// <summary>
    /// A rank with no entry here leaves the card with the colors of the previous trait, because
    /// colors are written only when the lookup hits. TextColor is white for every listed rank.
    /// </summary>
    private static readonly Dictionary<Rank, TraitUIColor> UIColors = new()
    {
        { Rank.Dark, new TraitUIColor { BackgroundColor = new Color(0.4f, 0.2f, 0.6f), OutlineColor = new Color(0.2f, 0.1f, 0.3f), IconBackgroundColor = new Color(0.5f, 0.3f, 0.8f), TextColor = new Color(1f, 1f, 1f) } },
        { Rank.Common, new TraitUIColor { BackgroundColor = new Color(0.93f, 0.90f, 0.82f), OutlineColor = new Color(0.47f, 0.29f, 0.21f), IconBackgroundColor = new Color(0.78f, 0.71f, 0.65f), TextColor = new Color(1f, 1f, 1f) } },
        { Rank.Epic, new TraitUIColor { BackgroundColor = new Color(0.63f, 0.78f, 0.86f), OutlineColor = new Color(0.3f, 0.35f, 0.36f), IconBackgroundColor = new Color(0.4f, 0.67f, 0.78f), TextColor = new Color(1f, 1f, 1f) } },
        { Rank.Legendary, new TraitUIColor { BackgroundColor = new Color(1f, 0.89f, 0.53f), OutlineColor = new Color(0.71f, 0.4f, 0f), IconBackgroundColor = new Color(0.98f, 0.76f, 0.27f), TextColor = new Color(1f, 1f, 1f) } },
    };
    protected override void Awake()
    {
        base.Awake();

        // Passing this as state lets the lambda reach the fields through state without capturing
        // anything. AddTo(this) disposes the subscription when this component is destroyed.
        Data.Subscribe(this, (x, state) =>
        {
            // A null trait returns before any color write, so nameText keeps whatever color it
            // last had.
            if (x == null)
            {
                if (state.iconBackgroundImage != null)
                    state.iconBackgroundImage.gameObject.SetActive(false);
                if (state.backgroundImage != null)
                    state.backgroundImage.gameObject.SetActive(false);
                if (state.outlineImage != null)
                    state.outlineImage.gameObject.SetActive(false);
                return;
            }

            // Images are shown again before the color lookup, so a card hidden by a null trait
            // reappears even when its rank has no colors.
            if (state.iconBackgroundImage != null)
                state.iconBackgroundImage.gameObject.SetActive(true);
            if (state.backgroundImage != null)
                state.backgroundImage.gameObject.SetActive(true);
            if (state.outlineImage != null)
                state.outlineImage.gameObject.SetActive(true);

            if (UIColors.TryGetValue(x.Rank, out TraitUIColor colors))
            {
                if (state.backgroundImage != null)
                    state.backgroundImage.color = colors.BackgroundColor;
                if (state.outlineImage != null)
                    state.outlineImage.color = colors.OutlineColor;
                if (state.iconBackgroundImage != null)
                    state.iconBackgroundImage.color = colors.IconBackgroundColor;
                if (state.nameText != null)
                    state.nameText.TextColor = colors.TextColor;
            }
        }).AddTo(this);
    }
}
