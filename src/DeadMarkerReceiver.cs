/*
 * Receives Timeline notifications and, for each DeadBodyMarker, finds the entry whose connecter's
 * ConnecterID matches the marker. It then starts either a physics launch or a magnet move on that
 * connecter. The two curves, the target transform and the height of each entry feed the magnet
 * move. The selection gizmo draws each entry's height as a line below its target.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;

public class DeadMarkerReceiver : MonoBehaviour, INotificationReceiver
{
    [System.Serializable]
    public struct MarkerData
    {
        public SimulationConnecter connecter;
        public Transform targetTransform;
        public float height;
    }

    public AnimationCurve HeightCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    public AnimationCurve MoveDistanceCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [SerializeField] private List<MarkerData> connecters = new List<MarkerData>();

    public void OnNotify(Playable origin, INotification notification, object context)
    {
        if (notification is DeadBodyMarker deadBodyMarker)
        {
            // On a list of structs, FirstOrDefault returns a default MarkerData with a null
            // connecter when nothing matches, and the next line checks for that. If two entries
            // share an ID, the first one wins.
            var connecter = connecters.FirstOrDefault(c => c.connecter.ConnecterID == deadBodyMarker.ConnecterID);
            if (connecter.connecter == null) return;

            switch (deadBodyMarker.Type)
            {
                case DeadBodyMarker.SimulateType.PhysicsSimulate:
                    // Force is applied along +x only, so the sign of Force picks the direction.
                    connecter.connecter.Simulate(Vector2.right * deadBodyMarker.Force,
                        deadBodyMarker.RotationForce);
                    break;

                case DeadBodyMarker.SimulateType.MagnetSimulate:
                    connecter.connecter.MagnetSimulate(
                        connecter.targetTransform, HeightCurve, MoveDistanceCurve,
                        deadBodyMarker.Duration, connecter.height);
                    break;
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.magenta;
        foreach (var connecter in connecters)
        {
            // 타겟 TR높이에서 height만큼 직선 그리기
            if (connecter.targetTransform == null) continue;
            // A line from the target down by height, e.g. height 2 draws to two units below the
            // target.
            Gizmos.DrawLine(connecter.targetTransform.position, connecter.targetTransform.position - new Vector3(0, connecter.height, 0));
        }
    }
}
