using TMPro;
using UnityEngine;

/// <summary>
/// Interact-key prompt that names what the key does with the hovered item (its localized
/// interaction text); the label keeps the last item's text while nothing is hovered.
/// </summary>
public class InteractionKeyButtonUI : KeyButtonUI
{
    [SerializeField]
    private TMP_Text interactionText;

    public void SetHoveredItemInteraction(string interaction)
    {
        if (interactionText == null || interaction == null || interactionText.text == interaction)
            return;
        interactionText.text = interaction;
    }
}
