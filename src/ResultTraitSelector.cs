using Data;
using CyvaVan.Data;
using Traits;
using Mirror;
using UnityEngine;
using ZLinq;

public class ResultTraitSelector : NetworkBehaviour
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
        // Skips the trait when the roll is at or above TraitChance, so a TraitChance of 30 adds an
        // Epic trait about 30% of the time.
        if (Random.Range(0f, 100f) >= _item.TraitChance) return;
        _trait = TraitManager.CreateTrait(GetRewardTraitData(Rank.Epic));
        _item.AddTrait(_trait);
    }

    private Data.Traits.Trait GetRewardTraitData(Rank rank)
    {
        var rewards = Database.GetAll<Data.Traits.Trait>()
            .Where(x => x.IsEnabled && x.Rank == rank)
            .ToArray();

        // Uniform pick; an empty set of enabled Epic traits makes this index out of range.
        return rewards[Random.Range(0, rewards.Length)];
    }
}
