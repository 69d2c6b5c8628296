/*
 * Receives Timeline notifications and, for TimelineEventMarker ones, invokes the UnityEvent at
 * index ConnecterID in _events. Other notification types and out-of-range indices are ignored, and
 * null list entries are skipped.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using R3;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;

public class EventMarkerReceiver : MonoBehaviour, INotificationReceiver
{
    [SerializeField]
    private List<UnityEvent> _events = new List<UnityEvent>();
    public void OnNotify(Playable origin, INotification notification, object context)
    {
        if (notification is TimelineEventMarker marker)
        {
            var connecterID = marker.ConnecterID;
            if (connecterID < 0 || connecterID >= _events.Count)
            {
                return;
            }
            _events[connecterID]?.Invoke();
        }
    }
}
