using System;
using UnityEngine;

/// <summary>
/// A gum bubble: when it lands (thrown or dropped) it pops into a sticky floor under it, which
/// slows whoever stands there, credited to whoever held it last; OnGumSpawned hands the floor over
/// and the bubble is removed.
/// </summary>
public class GumItem : ItemEventBehaviour
{
    [SerializeField] private GumFloorAttack gumFloorAttackPrefab;
    [SerializeField] private float radius = 1.5f;
    [SerializeField] private float holdingTime = 10f;

    public event Action<GumFloorAttack> OnGumSpawned;

    protected override void OnGrounded(object sender, ItemEventArgs e)
    {
        base.OnGrounded(sender, e);
        if (Item.IsHeld || Item.IsWillRemove) return;

        var floor = PoolManager.Get(gumFloorAttackPrefab, transform.position, Quaternion.identity);
        floor.Init(Item.PrevHolder ? Item.PrevHolder.CurrentEntity : null, radius, 0f, holdingTime);
        OnGumSpawned?.Invoke(floor);
        Item.Remove();
    }
}
