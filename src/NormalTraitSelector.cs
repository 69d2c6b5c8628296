/*
 * On the server, when the client starts, asks TraitSelector for trait data of the serialized rank
 * and adds the created trait to the Item on this GameObject. Setting IsAvailable to false turns
 * this off, and OnDespawned sets it back to true so a reused object selects again.
 */
using Data;
using Traits;
using Mirror;
using UnityEngine;
using Trait = Traits.Trait;

public class NormalTraitSelector : NetworkBehaviour
{
    [SerializeField] private Rank _rank = Rank.Normal;

    public bool IsAvailable { get; set; } = true;
    public Rank Rank => _rank;

    private Item _item;
    private Trait _trait;

    private void Awake()
    {
        _item = GetComponent<Item>();
    }

    public void OnDespawned()
    {
        IsAvailable = true;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!NetworkServer.active) return;
        if (!IsAvailable) return;
        var result = TraitSelector.GetTraitData(_rank);
        // No trait is added when TraitSelector finds no data for the rank.
        if (result == null) return;
        _trait = TraitManager.CreateTrait(result);
        _item.AddTrait(_trait);
    }
}
