/*
 * Interaction whose OnInteract does nothing. Hovering shows the text UI; leaving deactivates the
 * ui object and hides the text, after the base hover handling runs.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class UIInteraction : InteractionItemEvent
{
    [SerializeField] private GameObject ui;
    
    [SerializeField] private DisplayTextUI textUi;
    
    [TargetRpc]
    protected override void OnInteract(ItemHolder itemHolder)
    {
    }

    protected override void OnHoveredChanged(object sender, HoveredStateChangedEventArgs e)
    {
        base.OnHoveredChanged(sender, e);
        
        if (e.IsHovered)
        {
            textUi.Show();
        }
        else
        {
            ui.SetActive(false);
            textUi.Hide();
        }
    }
}
