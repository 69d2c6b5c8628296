/*
 * Timeline marker that carries the settings DeadMarkerReceiver reads to launch or magnet-move the
 * SimulationConnecter matching ConnecterID.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

public class DeadBodyMarker : Marker, INotification
{
    public enum SimulateType
    {
        PhysicsSimulate,
        MagnetSimulate,
    }

    public float Force;
    public SimulateType Type;
    public float RotationForce = 130;
    public float Duration = 1.2f;
    public int ConnecterID;
    public PropertyName id => new PropertyName();
}
