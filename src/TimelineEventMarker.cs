/*
 * Timeline marker whose ConnecterID picks which EventMarkerReceiver event to invoke.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

public class TimelineEventMarker : Marker, INotification
{
    public int ConnecterID;

    public PropertyName id => new PropertyName();
}
