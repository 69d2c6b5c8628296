/*
 * On the server, spawns a random number of flashbang items at the break point and throws each one
 * to a landing point. The direction is either random or spread evenly around a circle. The items
 * are created with a trait chance of 0, and the editor gizmo shows throwRange.
 */
using CyvaVan.Data;
using UnityEngine;
using Mirror;

public class SpawnFlashbangEvent : BreakedEvent
{
    [Header("Flashbang Settings")]
    [SerializeField] private int minAmount = 1;
    [SerializeField] private int maxAmount = 3;
    [SerializeField] private float throwRange = 4f;
    [SerializeField] private float jumpHeight = 1.5f;
    [SerializeField] private float throwSpeed = 8f;
    [SerializeField] private bool randomizeDirection = true;
    
    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;
        
        // The item id is fixed here; if Database lacks it, the event logs an error and spawns
        // nothing.
        if (!Database.TrySearch<Data.Items.Item>("Item_FlashBang", out var flashbangItem))
        {
            Debug.LogError("[SpawnFlashbangEvent] Item_Flashbang을 찾을 수 없습니다.", this);
            return;
        }
        
        // The maximum is made inclusive: 1 and 3 give 1, 2 or 3 flashbangs.
        int amount = Random.Range(minAmount, maxAmount + 1);
    
        for (int i = 0; i < amount; i++)
        {
            var item = flashbangItem.Spawn((Vector2)position, Quaternion.identity, 0f, ItemSpawnType.Drop);
            item.IsGrounded = false;
            
            Vector3 targetPos;
            
            if (randomizeDirection)
            {
                // 랜덤 방향으로 던지기
                Vector2 randomDirection = Random.insideUnitCircle.normalized;
                // Lands between half and full range: with throwRange 4, from 2 to 4 units away.
                float distance = Random.Range(throwRange * 0.5f, throwRange);
                targetPos = position + new Vector3(randomDirection.x, randomDirection.y, 0) * distance;
            }
            else
            {
                // 균등하게 원형으로 던지기
                float angleStep = 360f / amount;
                // Evenly spaced at full range: 3 flashbangs fly at 0, 120 and 240 degrees.
                float currentAngle = angleStep * i;
                Vector2 direction = new Vector2(
                    Mathf.Cos(currentAngle * Mathf.Deg2Rad),
                    Mathf.Sin(currentAngle * Mathf.Deg2Rad)
                );
                targetPos = position + new Vector3(direction.x, direction.y, 0) * throwRange;
            }

            // These items move by ThrowToPoint, using jumpHeight and throwSpeed, rather than by an
            // ItemManager drop.
            item.ThrowToPoint(targetPos, jumpHeight, throwSpeed, false);
        }
        
        Debug.Log($"[SpawnFlashbangEvent] 섬광탄 {amount}개를 던졌습니다.");
    }
    
    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
        
        Gizmos.color = new Color(1f, 1f, 0f, 0.3f);
        Gizmos.DrawWireSphere(position, throwRange);
        
        Gizmos.color = Color.yellow;
        float itemSize = 0.4f;
        
        for (int i = 0; i < 8; i++)
        {
            float angle = (i / 8f) * 360f;
            float x = itemSize * Mathf.Cos(angle * Mathf.Deg2Rad);
            float y = itemSize * Mathf.Sin(angle * Mathf.Deg2Rad);
            Vector3 itemPos = position + new Vector3(x, y, 0);
            
            Gizmos.DrawLine(position, itemPos);
        }
        
        Gizmos.DrawWireSphere(position, itemSize);
    }
}
