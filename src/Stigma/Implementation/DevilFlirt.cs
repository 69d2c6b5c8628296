/*
 * On the command side, this stigma gives each listed player one Dark-rank trait they don't already
 * own. It tries the fixed tier-one id list first and falls back to any enabled Dark trait in the
 * database. Each grant adds a trait slot and a permanent trait. The condition state is then set to
 * true, so the objective counts as met right after apply. Both condition strings are null.
 */
using System.Collections.Generic;
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Pool;
using ZLinq;

namespace Stigma.Implementation
{
    public class DevilFlirt : Stigma<bool>
    {
        /// <summary>
        /// Entries are read from the database by id, and their rank is not checked.
        /// </summary>
        private static readonly string[] Tier1Ids = {
            "Trait_BackBreaker",
            "Trait_Shyness",
            "Trait_Chopstick",
            "Trait_CurseOfEven",
            "Trait_Disk",
            "Trait_Rebound"
        };

        protected override string UpgradeId => "Stigma_DevilFlirt";
        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;

        public override ReadOnlyReactiveProperty<string> ConditionString => null;
        public override ReadOnlyReactiveProperty<string> InitalConditonString => null;

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            AssignDarkTraits();
            // Set only after every player has been handled.
            ConditionState = true;
        }

        [Server]
        private void AssignDarkTraits()
        {
            var players = PlayerManager.Players;
            if (players.Count == 0)
            {
                return;
            }

            foreach (var controller in players)
            {
                var holder = controller.Player.TraitHolder;

                // Only Dark-rank ids are collected, so ownership is checked against Dark traits
                // alone.
                var ownedDarkIds = new HashSet<string>();
                foreach (var trait in holder.PermanentTraits)
                {
                    if (trait.Data.Rank == Rank.Dark)
                    {
                        ownedDarkIds.Add(trait.Data.Id);
                    }
                }

                // The fallback runs only when PickRandom returns null.
                var chosenData = PickRandom(Tier1Ids, ownedDarkIds) ?? PickRandomFromAll(ownedDarkIds);

                // A player with no pick gets no extra slot either.
                if (chosenData != null)
                {
                    // The cap is raised first, so the trait is added to a holder whose limit
                    // already counts it; the new value is then passed to the RPC.
                    holder.SetMaxTraitCount(holder.MaxTraitCount + 1);
                    holder.RpcSetMaxTraitCount(holder.MaxTraitCount);

                    controller.Player.PlayerStat.MaxSlotCount.AddStatModifier(new StatModifierAdditive(this, 1f));
                    
                    var trait = Traits.TraitManager.CreateTrait(chosenData);
                    // Marked Permanent, so this trait shows up in PermanentTraits and counts as
                    // owned on later checks.
                    trait.TraitType = Traits.TraitType.Permanent;
                    holder.AddTrait(trait);
                }
            }
        }

        private static Data.Traits.Trait PickRandom(string[] candidateIds, HashSet<string> ownedDarkIds)
        {
            // Borrowed from the pool and returned when the method exits.
            using var _ = ListPool<Data.Traits.Trait>.Get(out var available);
            foreach (var id in candidateIds)
            {
                if (ownedDarkIds.Contains(id))
                {
                    continue;
                }

                // Ids that are already owned, missing from the database or disabled are left out.
                if (Database.TrySearch<Data.Traits.Trait>(id, out var t) && t.IsEnabled)
                {
                    available.Add(t);
                }
            }

            return available.Count > 0 ? available.RandomPick() : null;
        }

        private static Data.Traits.Trait PickRandomFromAll(HashSet<string> ownedDarkIds)
        {
            return Database.GetAll<Data.Traits.Trait>()
                .Where(x => x.Rank == Rank.Dark && x.IsEnabled && !ownedDarkIds.Contains(x.Id))
                .RandomPick();
        }
    }
}
