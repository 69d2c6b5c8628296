/*
 * Every frame, tests each item known to ItemManager against an elliptical area and a set of
 * optional filters, and raises OnDetectItem for each match. Changing any filter observable raises
 * OnFilterUpdated. The subscriptions made in Awake are cleared in OnDestroy.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using ZLinq;
using Scripts.Util;
using Data;

public class CircleDetector : MonoBehaviour
{
    [field: SerializeField] public float Radius { get; set; } = 1f;
    [field: SerializeField] public float Ratio { get; set; } = 1f;
    [field: SerializeField] public Vector2 Offset { get; set; } = Vector2.zero;

    public Vector2 Center => (Vector2)transform.position + Offset;

    [field: SerializeField] public Observable<bool> IsDetectable { get; set; } = new(true);
    [field: SerializeField] public Observable<bool> FilterById { get; set; } = new(false);
    [field: SerializeField] public Observable<string[]> Id { get; set; } = new(Array.Empty<string>());
    [field: SerializeField] public Observable<bool> FilterByType { get; set; } = new(false);
    [field: SerializeField] public Observable<ItemType> Type { get; set; } = new(ItemType.None);
    [field: SerializeField] public UnityEvent<Item> OnDetectItem { get; set; }
    [field: SerializeField] public UnityEvent OnFilterUpdated { get; set; }
    

    /// <summary>
    /// These subscriptions are paired with the Clear calls in OnDestroy.
    /// </summary>
    private void Awake()
    {
        FilterById.Subscribe(_ => FilterUpdated());
        Id.Subscribe(_ => FilterUpdated());
        FilterByType.Subscribe(_ => FilterUpdated());
        Type.Subscribe(_ => FilterUpdated());
    }

    private void Update()
    {
        Detect();
    }

    private void OnDestroy()
    {
        FilterById.Clear();
        Id.Clear();
        FilterByType.Clear();
        Type.Clear();
    }

    private void OnDrawGizmosSelected()
    {
    }

    private void FilterUpdated()
    {
        OnFilterUpdated.Invoke();
    }

    private void Detect()
    {
        if (IsDetectable.Value == false)
            return;

        // The items come in a rented pooled array. It may be longer than length, so only the first
        // length entries are read.
        var (items, length) = ItemManager.Items.ToArrayPool();

        for (var i = 0; i < length; i++)
        {
            var item = items[i];

            if (IsItemDetected(item))
                OnDetectItem.Invoke(item);
        }

        // Clearing the array on return keeps the pool from holding Item references.
        System.Buffers.ArrayPool<Item>.Shared.Return(items, clearArray: true);
    }

    /// <summary>
    /// Items with a holder never match. The type filter is a flag test, and the Id filter needs an
    /// exact match in the Id array. Items must also lie inside the area and be grounded.
    /// </summary>
    public bool IsItemDetected(Item item)
    {
        if (item.Holder is not null)
            return false;

        if (FilterByType.Value && item.Type.HasFlagNonAlloc(Type.Value) == false)
            return false;

        if (FilterById.Value && Array.IndexOf(Id.Value, item.Data.Id) == -1)
            return false;

        if (!CheckItemPosition(item.itemSpriteTransform.position))
            return false;

        if (!item.IsGrounded)
            return false;

        return true;
    }

    /// <summary>
    /// Tests the point against an ellipse with a horizontal semi-axis of Radius and a vertical one
    /// of Radius*Ratio. For example, Radius 2, Ratio 0.5 and an offset of (1.5, 0.5) give 0.5625 +
    /// 0.25 = 0.8125, which is inside.
    /// </summary>
    public bool CheckItemPosition(Vector2 itemPosition)
    {
        var center = (Vector2)transform.position + Offset;

        // When detection is off, every position counts as inside.
        if (IsDetectable.Value == false)
            return true;

        var dx = itemPosition.x - center.x;
        var dy = itemPosition.y - center.y;

        var nx = dx / Radius;
        var ny = dy / (Radius * Ratio);

        return (nx * nx) + (ny * ny) <= 1f;
    }
}
