/*
 * Mirrors the consent side for the plug end. On the server it spawns an "Item_Plug" item beside
 * the wire start and links it to this behaviour. It sets the item's start position, syncs the
 * reference to clients and raises the creation event. OnDespawned and RemoveConsentPlug remove the
 * item.
 */
using _02.Scripts.Entity.Item;
using Data.Items;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class IPlugBehaviour : IPlugConsentBehaviour
{
    public ConsentPlugItem Plug;
    [SerializeField] private Vector2 _consentOffset = new (2f, 0f);
    [SerializeField] public Transform _wireStartTransform;
    private const string PlugId = "Item_Plug";

    public override void OnDetected()
    {
        base.OnDetected();
    }

    public override void OnPlugOut()
    {
        base.OnPlugOut();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!NetworkServer.active) return;
        // By default the plug spawns two units right of the wire start, opposite the consent end's
        // two units left.
        Plug = Database.Search<Data.Items.Item>(PlugId).Spawn(_wireStartTransform.position + (Vector3)_consentOffset).GetComponent<ConsentPlugItem>();
        Plug.AddPlugBehaviour(this);
        Plug.SetStartPos(_wireStartTransform.position);
        SyncConsent(Plug);
        OnCreateConsentPlug();
    }
    [ClientRpc]
    private void SyncConsent(ConsentPlugItem plug)
    {
        // The host keeps the reference it assigned when spawning.
        if (NetworkServer.active) return;
        Plug = plug;
    }
    
    public override void OnDespawned()
    {
        Plug?.Item.Remove();
        base.OnDespawned();
    }

    public override void RemoveConsentPlug()
    {
        Plug?.Item.Remove();
    }
}
