/*
 * On the server only, when the item starts, picks a random enabled trait of Rank.Dark from the
 * database. It creates that trait and adds it to the Item on the same GameObject, which Awake
 * caches.
 */
using Data;
using CyvaVan.Data;
using Traits;
using Mirror;
using UnityEngine;
using ZLinq;

public class DarkTraitSelector : NetworkBehaviour
{
    private Item _item;
    private Trait _trait;

    private void Awake()
    {
        _item = GetComponent<Item>();
    }

    public void OnDespawned()
    {
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!NetworkServer.active) return;

        var result = Database
            .GetAll<Data.Traits.Trait>()
            .Where(trait => trait.Rank == Rank.Dark)
            .Where(x => x.IsEnabled)
            .ToList()
            .RandomPick();

        _trait = TraitManager.CreateTrait(result);
        _item.AddTrait(_trait);
    }
}
