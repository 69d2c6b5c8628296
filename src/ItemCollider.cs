/*
 * Pushes pushable items out of this object's collider every frame. Awake builds eight unit
 * directions and a radius bound for the collider. Update then checks each item in
 * ItemManager.Items whose position lies inside the collider. Airborne items have their throw tween
 * cancelled, and grounded non-player items are moved to the nearest of eight boundary points found
 * with ClosestPoint. On the server, the moved items are sent to clients in batches of 20, and a
 * host skips reapplying them.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;

public class ItemCollider : NetworkBehaviour
{
    private Collider2D _collider2D;
    private readonly Vector2[] _directions = new Vector2[DirectionCount];
    private const int DirectionCount = 8;

    private float _maxRadius;
    
    private void Awake()
    {        
        _collider2D = GetComponent<Collider2D>();
        // Directions are 45° apart; i = 2 gives (0, 1).
        for (int i = 0; i < DirectionCount; i++)
        {
            float angle = (2f * Mathf.PI * i) / DirectionCount;
            _directions[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        if (_collider2D != null)
        {
            _maxRadius = CalculateMaxRadius();
        }
    }
    
    private void Update()
    {
        if (_collider2D == null)
            return;
        UpdateItems();
    }
    
        /// <summary>
        /// Returns an upper bound on how far any collider on this object reaches, plus a 1-unit
        /// margin. Circles use the radius times the larger lossy scale. Boxes and unknown shapes
        /// use the half-diagonal of their world bounds. Polygons use the farthest world vertex from
        /// the first collider's bounds center. It is computed once in Awake, so later scale changes
        /// are not reflected.
        /// </summary>
        private float CalculateMaxRadius()
    {
        if (_collider2D == null) return 0f;
        
        Vector3 center = _collider2D.bounds.center;
        Collider2D[] allColliders = GetComponents<Collider2D>();
        float maxRadius = 0f;
        
        foreach (Collider2D col in allColliders)
        {
            if (col is CircleCollider2D circle)
            {
                float radius = circle.radius * Mathf.Max(circle.transform.lossyScale.x, circle.transform.lossyScale.y);
                maxRadius = Mathf.Max(maxRadius, radius);
            }
            else if (col is BoxCollider2D box)
            {
                float extents = box.bounds.extents.magnitude;
                maxRadius = Mathf.Max(maxRadius, extents);
            }
            else if (col is PolygonCollider2D poly)
            {
                Transform t = poly.transform;
                for (int p = 0; p < poly.pathCount; p++)
                {
                    Vector2[] path = poly.GetPath(p);
                    foreach (Vector2 point in path)
                    {
                        Vector2 worldPoint = t.TransformPoint(point);
                        float dist = Vector2.Distance(center, worldPoint);
                        maxRadius = Mathf.Max(maxRadius, dist);
                    }
                }
            }
            else
            {
                float extents = col.bounds.extents.magnitude;
                maxRadius = Mathf.Max(maxRadius, extents);
            }
        }
        
        return maxRadius + 1f;
    }

    private void UpdateItems()
    {
        // The pooled list goes back to the pool when the using block ends.
        using (CollectionPool<List<Item>, Item>.Get(out List<Item> itemsToPull))
        {
            foreach (var item in ItemManager.Items)
            {
                ProcessItem(item, _maxRadius, itemsToPull);
            }
            
            if (NetworkServer.active)
            {
                SyncItems(itemsToPull);
            }
        }
    }

    private void ProcessItem(Item item, float maxRadius, List<Item> itemsToPull)
    {
        if (!item.Data.Interaction.IsPushable)
        {
            return;
        }

        // Only the item's pivot is tested, not its whole shape.
        if (!_collider2D.OverlapPoint(item.transform.position))
        {
            return;
        }

        if (!item.IsGrounded)
        {
            item.ServerCancelThrowTween();
            return;
        }

        // Player items are neither moved nor synced.
        if (!item.isPlayerItem)
        {
            Vector2 itemPos = item.transform.position;

            Vector2 bestPos = itemPos;
            float minDistance = float.MaxValue;
            
            for (int i = 0; i < _directions.Length; i++)
            {
                Vector2 dir = _directions[i];
                // The item lies within the radius bound of the collider, so a probe twice that far
                // away falls outside it. ClosestPoint then returns a boundary point on that side,
                // and the nearest of the eight becomes the exit position.
                Vector2 probe = itemPos + dir * (maxRadius * 2);
                
                Vector2 projected = _collider2D.ClosestPoint(probe);
        
                float dist = Vector2.Distance(itemPos, projected);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    bestPos = projected;
                }
            }

            item.transform.position = bestPos;
            itemsToPull.Add(item);
        }
    }

    [ServerCallback]
    private void SyncItems(List<Item> itemsToPull)
    {
        if (!NetworkServer.active)
            return;
        
        // Example: 45 items are sent as chunks of 20, 20 and 5, for three RPCs.
        int count = itemsToPull.Count;
        const int batch = 20;
        
        for (int offset = 0; offset < count; offset += batch)
        {
            int chunk = Mathf.Min(batch, count - offset);
            
            Item[] items = new Item[chunk];
            Vector2[] poses = new Vector2[chunk];
            
            for (int i = 0; i < chunk; i++)
            {
                Item item = itemsToPull[offset + i];
                items[i] = item;
                poses[i] = item.transform.position;
            }
            
            RpcSyncPosition(items, poses);
        }
    }

    [ClientRpc]
    private void RpcSyncPosition(Item[] item, Vector2[] position)
    {
        // The host already moved these items in ProcessItem.
        if (NetworkServer.active)
            return;
        
        for (int i = 0; i < item.Length; i++)
        {
            // Skips entries that did not resolve to an item on this client.
            if (item[i] == null)
                continue;
            
            item[i].transform.position = position[i];
        }
    }
}
