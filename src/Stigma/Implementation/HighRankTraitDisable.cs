/*
 * For a number of days set by Params[0], switches off some of each player's strongest permanent
 * traits and switches them back on when the stigma is removed. OnCmdApply picks the traits and
 * records them in _disabledTraits. OnCmdRemove walks that list to send the matching re-enable,
 * then empties it.
 */
namespace Stigma.Implementation
{
    using System.Collections.Generic;
    using System.Linq;
    using ZLinq;
    using Data;
    using Mirror;
    using Traits;
    using UnityEngine;
    
    public class HighRankTraitDisable : DayFloorStigma
    {
        private readonly List<Trait> _disabledTraits = new();  
        protected override string UpgradeId => "Stigma_HighRankTraitDisable";
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnCmdApply()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                var traits = playerController.Player.TraitHolder.PermanentTraits;
                // King and Instant traits are never chosen. The rest are sorted by rank, highest
                // first, and the integer Random.Range(1,4) excludes 4, so 1 to 3 traits per player
                // are taken, or fewer if the player has fewer eligible traits.
                foreach (var trait in traits.Where(t =>
                                                   {
                                                       var rank = t.Data.Rank;
                                                       return !(rank == Rank.King || rank == Rank.Instant);
                                                   })
                                            .OrderByDescending(t => t.Data.Rank)
                                            .Take(Random.Range(1,4)).ToList())
                {
                    RpcDisableTrait(trait, true);
                    _disabledTraits.Add(trait);
                }
            }
        }

        [ClientRpc]
        private void RpcDisableTrait(Trait trait, bool isDisabled)
        {
            if (trait == null)
            {
                return;
            }
            
            if (isDisabled)
            {
                // The disable is keyed on this stigma, the same key that DeActive receives at
                // removal.
                trait.IsDisabled.Active(this);
            }
            else
            {
                trait.IsDisabled.DeActive(this);
            }
        }

        protected override void OnCmdRemove()
        {
            foreach (var trait in _disabledTraits)
            {
                if (trait != null)
                {
                    RpcDisableTrait(trait, false);
                }
            }
            _disabledTraits.Clear();
        }
    }
}
