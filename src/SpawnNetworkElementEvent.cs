/*
 * On the server, takes one instance of elementPrefab from NetworkPoolManager at an offset from the
 * break point. If that instance is a LivingEntity, it is put into underworld mode. The same offset
 * rule feeds both the spawn and the editor gizmo.
 */
using UnityEngine;
using Mirror;

public class SpawnNetworkElementEvent : BreakedEvent
{
    [Header("Spawn Settings")]
    [SerializeField] private NetworkIdentity elementPrefab;
    [SerializeField] private Vector2 spawnOffset = Vector2.zero;
    [SerializeField] private bool useRandomOffset = false;
    [SerializeField] private float randomOffsetRadius = 1f;
    
    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent)
    {
        if (!NetworkServer.active || elementPrefab == null) return;
        
        var spawnPosition = CalculateSpawnPosition(position);
        
        var networkIdentity = NetworkPoolManager.Get(elementPrefab, spawnPosition, Quaternion.identity);

        if (networkIdentity.TryGetComponent<LivingEntity>(out var entity))
        {
            entity.EnableUnderworldMode();
        }
    }
    
    /// <summary>
    /// Random mode picks a point within randomOffsetRadius and ignores spawnOffset; otherwise the
    /// fixed spawnOffset is added.
    /// </summary>
    private Vector3 CalculateSpawnPosition(Vector3 basePosition)
    {
        if (useRandomOffset)
        {
            Vector2 randomOffset = Random.insideUnitCircle * randomOffsetRadius;
            return basePosition + new Vector3(randomOffset.x, randomOffset.y, 0);
        }
        else
        {
            return basePosition + new Vector3(spawnOffset.x, spawnOffset.y, 0);
        }
    }
    
    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
        
        if (elementPrefab == null) return;
        
        Gizmos.color = Color.cyan;
        // In random mode this marker moves to a new random point on each redraw.
        Gizmos.DrawWireSphere(CalculateSpawnPosition(position), 0.3f);
        
        if (useRandomOffset)
        {
            Gizmos.color = new Color(0f, 1f, 1f, 0.3f);
            Gizmos.DrawWireSphere(position, randomOffsetRadius);
        }
    }
}
