/*
 * Switches a localized label between a grounded key and a picked key. Awake sets the grounded key
 * locally, and the server sends every client the picked key on pickup and the grounded key on drop
 * or landing. On each late network update the label is placed at the holder or the item plus the
 * offset measured in Awake, with its rotation reset so it stays upright.
 */
using _02.Scripts;
using Mirror;
using UnityEngine;

public class OnPickUpChangeTextItem : ItemEventBehaviour
{
    [SerializeField] private string _groundedTextKey;
    [SerializeField] private string _pickedTextKey;
    [SerializeField]
    private LanguageText _textComponent;
    private Vector2 _originalPosition;
    protected override void Awake()
    {
        base.Awake();
        if (_textComponent != null)
        {
           _textComponent.SetKey(_groundedTextKey);
           // The offset keeps the label's initial placement relative to the item; it stays zero
           // without a text component, but then nothing moves the label.
           _offset = _textComponent.transform.position - Item.transform.position;
        }
    }
    
    private void OnEnable()
    {
        // Subscribed only while enabled, so a disabled item gets no position updates.
        CustomGameLoop.OnLateNetworkUpdate += LateNetworkUpdate;
    }
    private void OnDisable()
    {
        CustomGameLoop.OnLateNetworkUpdate -= LateNetworkUpdate;
    }

    protected override void OnPickup(object sender, ItemEventArgs e)
    {
        base.OnPickup(sender, e);
        if (!NetworkServer.active)
            return;
        RpcOnInteract(_pickedTextKey);
    }
    
    [ClientRpc]
    private void RpcOnInteract(string textKey)
    {
        if (_textComponent != null)
        {
           _textComponent.SetKey(textKey);
        }
    }

    private Vector3 _offset;
    private void LateNetworkUpdate()
    {
        if (_textComponent != null)
        {
            if (Item.IsHeld)
            {
                _textComponent.transform.position = Item.Holder.transform.position  + _offset;
            }
            else
            {
                _textComponent.transform.position = Item.transform.position + _offset;
            }
            _textComponent.transform.rotation = Quaternion.identity;
        }
    }

    protected override void OnDrop(object sender, ItemEventArgs e)
    {
        base.OnDrop(sender, e);
        if (!NetworkServer.active)
            return;
        RpcOnInteract(_groundedTextKey);
        
    }
    
    protected override void OnGrounded(object sender, ItemEventArgs e)
    {
        base.OnGrounded(sender, e);
        if (!NetworkServer.active)
            return;
        RpcOnInteract(_groundedTextKey);
    }
}
