/*
 * Defines read-only argument objects for item events, with values set only through their
 * constructors. The base type carries the item and its holder, and the throw variant adds a target
 * position. Other types carry a held-item change with the previous and new item, a thrown-item hit
 * on a living target with its hit point, and a hover flag.
 */
using System;
using UnityEngine;

public class ItemEventArgs : EventArgs
{
    public ItemEventArgs(Item item, ItemHolder itemHolder)
    {
        Item = item;
        ItemHolder = itemHolder;
    }

    public Item Item { get; }
    public ItemHolder ItemHolder { get; }
}

public class ThrowItemEventArgs : ItemEventArgs
{
    public ThrowItemEventArgs(Item item, ItemHolder itemHolder, Vector3 targetPosition)
        : base(item, itemHolder)
    {
        TargetPosition = targetPosition;
    }

    public Vector3 TargetPosition { get; }
}

public class HoldItemChangedEventArgs : EventArgs
{
    public HoldItemChangedEventArgs(Item prevItem, Item item)
    {
        PrevItem = prevItem;
        Item = item;
    }

    public Item PrevItem { get; }
    public Item Item { get; }
}

public class ThrowItemHitEntityEventArgs : EventArgs
{
    public ThrowItemHitEntityEventArgs(Item item, Entity attacker, LivingEntity target, Vector2 hitPoint)
    {
        Item = item;
        Attacker = attacker;
        Target = target;
        HitPoint = hitPoint;
    }

    public Item Item { get; }
    public Entity Attacker { get; }
    public LivingEntity Target { get; }
    public Vector2 HitPoint { get; }
}

/// <summary>
/// A struct that does not derive from EventArgs, so it is copied by value when passed.
/// </summary>
public struct HoveredStateChangedEventArgs
{
    public HoveredStateChangedEventArgs(bool isHovered)
    {
        IsHovered = isHovered;
    }

    public bool IsHovered { get; }
}
