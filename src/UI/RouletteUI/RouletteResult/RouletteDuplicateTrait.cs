/*
 * On the server, runs count draws. Each draw picks a random player who has permanent traits, then
 * one of that player's permanent traits whose IsCanEvolve value is false and that was not drawn
 * before. It then spawns a trait orb item of that trait's rank, throws it to a nearby point and
 * gives it a new copy of the trait.
 */
using Data.Items;
using Data.Traits;
using Items;
using CyvaVan.Data;
using Traits;
using ZLinq;
using UnityEngine;
using Data;

namespace UI.RouletteUI.RouletteResult
{
    public class RouletteDuplicateTrait : RouletteResult
    {
        [SerializeField] private int count = 2;

        private Traits.Trait[] _selectedTraits;

        protected override void CmdApply()
        {
            _selectedTraits = new Traits.Trait[count];

            for (var i = 0; i < count; i++)
            {
                var player = PlayerManager.Players.Where(x => x.Player.TraitHolder.PermanentTraits.Count() > 0).RandomPick();
                if (player == null) continue;

                // A skipped draw leaves a null slot in _selectedTraits, and that null never
                // matches a real trait, so it excludes nothing.
                var trait = player.Player.TraitHolder.PermanentTraits.Where(x => !_selectedTraits.Contains(x)).Where(x => !x.IsCanEvolve.CurrentValue).RandomPick();
                if (trait == null) continue;

                _selectedTraits[i] = trait;

                var traitData = Database.Search<Data.Traits.Trait>(trait.Data.Id);
                var itemData = Database.Search<Data.Items.Item>(ItemManager.GetTraitOrb(false, traitData.Rank));

                var item = itemData.Spawn(transform.position);
                item.ThrowToPoint(item.transform.position + Random.insideUnitSphere * 1.5f, 1);
                item.AddTrait(TraitManager.CreateTrait(traitData));
            }
        }
    }
}
