/*
 * Keeps a ball drawn above other sprites once it is let go, by raising its sorting group's order
 * when the hold ends.
 */
using DG.Tweening;
using Items;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(Item))]
public class BallItem : UnHoldItemEvent
{
    private SortingGroup _sortingGroup;
    
    private void Start()
    {
        // Read once in Start; UnHold relies on a SortingGroup being present on the same object.
        _sortingGroup = GetComponent<SortingGroup>();
    }
    
    protected override void UnHold()
    {
        _sortingGroup.sortingOrder = 1;
    }
    
    public override bool Weaved() => true;
}
