using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// One item's state for the push pass of ItemManager: where it stands, how far it reaches and
/// whether it may be moved. An unspawned item is passed by id alone and is left out.
/// </summary>
public struct ItemInfo
{
    public int ItemId;
    public bool IsPhysicsControlled;
    public Vector2 Position;
    public Vector2 PreviousPosition;
    public bool IsHoveredCache;
    public bool IsPlayerItem;
    public bool IsOwnedEntity;
    public bool Ignore;
    public float CollisionRange;
    public bool IsPushable;
    public float Weight;
    public bool IsActive;

    public ItemInfo(int itemId, bool isPhysicsControlled = false, Vector2 position = default,
        Vector2 previousPosition = default, bool isHoveredCache = false, bool isPlayerItem = false,
        bool isOwnedEntity = false, bool ignore = false, float collisionRange = 0f, bool isPushable = false,
        float weight = 1f, bool isActive = false)
    {
        ItemId = itemId;
        IsPhysicsControlled = isPhysicsControlled;
        Position = position;
        PreviousPosition = previousPosition;
        IsHoveredCache = isHoveredCache;
        IsPlayerItem = isPlayerItem;
        IsOwnedEntity = isOwnedEntity;
        Ignore = ignore;
        CollisionRange = collisionRange;
        IsPushable = isPushable;
        Weight = weight;
        IsActive = isActive;
    }

    internal bool Collides => IsPhysicsControlled && IsActive && !Ignore && CollisionRange > 0f;

    /// <summary>Players walk on their own, so the pass never moves them; they still push.</summary>
    internal bool Movable => Collides && IsPushable && !IsPlayerItem;
}

/// <summary>The push pass ItemManager runs every frame over all items.</summary>
public static class ItemManagerBurst
{
    /// <summary>
    /// Pushes overlapping items apart, in place: each pair that overlaps separates by the overlap,
    /// the lighter item moving more (a pair of weights 1 and 3 moves 3/4 and 1/4 of it). Items on
    /// the same spot part along x.
    /// </summary>
    public static Span<ItemInfo> UpdateItems(List<ItemInfo> items)
    {
        var span = CollectionsMarshal.AsSpan(items);
        for (var i = 0; i < span.Length; i++)
        for (var j = i + 1; j < span.Length; j++)
        {
            ref var a = ref span[i];
            ref var b = ref span[j];
            if (!a.Collides || !b.Collides || (!a.Movable && !b.Movable)) continue;
            var delta = b.Position - a.Position;
            var reach = a.CollisionRange + b.CollisionRange;
            var distance = delta.magnitude;
            if (distance >= reach) continue;
            var normal = distance > 0.0001f ? delta / distance : Vector2.right;
            var wa = a.Movable ? Mathf.Max(b.Weight, 0.01f) : 0f;
            var wb = b.Movable ? Mathf.Max(a.Weight, 0.01f) : 0f;
            var overlap = reach - distance;
            a.Position -= normal * (overlap * wa / (wa + wb));
            b.Position += normal * (overlap * wb / (wa + wb));
        }

        return span;
    }
}
