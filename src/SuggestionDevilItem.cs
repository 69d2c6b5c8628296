/*
 * Devil suggestion item that only the server can interact with; picking it up opens the suggestion
 * UI from the prefab, then blocks further interaction.
 */
using Scripts.Room.Event.Devil;
using UnityEngine;

public class SuggestionDevilItem : ItemEventBehaviour
{
    [SerializeField]
    private SuggestEvent suggestEventPrefab;

    public override void OnStartClient()
    {
        base.OnStartClient();
        
        Item.IsInteractable = isServer;
    }

    protected override void OnPickup(object sender, ItemEventArgs e)
    {
        if(!isServer)
            return;
        
        suggestEventPrefab.TriggerUI();
        Item.IsInteractable = false;
    }
}
