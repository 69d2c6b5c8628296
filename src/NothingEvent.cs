/*
 * A break outcome with no effect. On the server it only logs a note when showDebugLog is set, and
 * in the editor it marks its spot with a grey cross.
 */
using UnityEngine;
using Mirror;

public class NothingEvent : BreakedEvent
{
    [Header("Nothing Settings")]
    [SerializeField] private bool showDebugLog;
    
    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;
        
        if (showDebugLog)
        {
            Debug.Log("[NothingEvent] 꽝! 아무 일도 일어나지 않았습니다.");
        }
    }
    
    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
        
        Gizmos.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        float size = 0.5f;
        
        Gizmos.DrawLine(position + new Vector3(-size, -size, 0), position + new Vector3(size, size, 0));
        Gizmos.DrawLine(position + new Vector3(-size, size, 0), position + new Vector3(size, -size, 0));
        
        // The ring's radius is 0.6, which is 1.2 times the cross's half-size.
        Gizmos.DrawWireSphere(position, size * 1.2f);
    }
}
