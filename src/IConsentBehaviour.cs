/*
 * On the server, spawns an "Item_Consent" item offset from the wire start point. It links that
 * item back to this behaviour and sets the item's start position to the wire start. It then sends
 * the reference to clients and raises the creation event. Despawning or RemoveConsentPlug removes
 * the spawned item.
 */
using _02.Scripts.Entity.Item;
using Data.Items;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class IConsentBehaviour : IPlugConsentBehaviour
{
    public ConsentPlugItem Consent;
    [SerializeField] private Vector2 _consentOffset = new (-2f, 0f);
    [SerializeField] public Transform _wireStartTransform;
    private const string ConsentId = "Item_Consent";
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
        // Only the server spawns the item; pure clients get the reference through SyncConsent.
        if (!NetworkServer.active) return;
        Consent = Database.Search<Data.Items.Item>(ConsentId).Spawn(_wireStartTransform.position + (Vector3)_consentOffset).GetComponent<ConsentPlugItem>();
        Consent.AddPlugBehaviour(this);
        Consent.SetStartPos(_wireStartTransform.position);
        SyncConsent(Consent);
        OnCreateConsentPlug();
    }
    [ClientRpc]
    private void SyncConsent(ConsentPlugItem consent)
    {
        // On a host the server already assigned Consent, so the RPC body is skipped.
        if (NetworkServer.active) return;
        Consent = consent;
    }
    
    public override void OnDespawned()
    {
        Consent?.Item.Remove();
        base.OnDespawned();
    }

    public override void RemoveConsentPlug()
    {
        Consent?.Item.Remove();
    }
}
