/*
 * Forwards the two animation-event callbacks, door placed and force-can-go, as events that other
 * components subscribe to.
 */
using System;
using UnityEngine;

public class DoorAnimationEvent : MonoBehaviour
{
    protected void OnDoorPlaced()
    {
        OnDoorPlacedEvent?.Invoke();
    }

    protected void ForceCanGoNow()
    {
        ForceCanGoNowEvent?.Invoke();
    }
    
    public event Action OnDoorPlacedEvent;
    public event Action ForceCanGoNowEvent;
}
