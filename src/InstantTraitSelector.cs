/*
 * Gives an item one fixed trait. On the server, when the client starts, it looks up the trait data
 * by the serialized _traitId, creates the trait and adds it to the Item on the same GameObject.
 */
using CyvaVan.Data;
using Traits;
using Mirror;
using UnityEngine;
using Trait = Traits.Trait;

[PrefabLabel("InstantTraitSelector")]
public class InstantTraitSelector : NetworkBehaviour
{
    [SerializeField] private string _traitId;
    
    private Item _item;
    private Trait _trait;

    public string TraitId => _traitId;

    private void Awake()
    {
        _item = GetComponent<Item>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!NetworkServer.active) return;

        var result = Database.Search<Data.Traits.Trait>(_traitId);
        _trait = TraitManager.CreateTrait(result);
        _item.AddTrait(_trait);
    }
}
