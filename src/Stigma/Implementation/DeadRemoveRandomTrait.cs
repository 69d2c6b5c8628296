/*
 * When a player dies on the server, this stigma strips up to three of their permanent traits of
 * Common, Epic, King or Legendary rank. Each trait is thrown out as a trait orb carrying a fresh
 * copy of that trait. The command apply and remove steps add and drop the server death handler on
 * each listed player.
 */
using Data;
using Floor;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Stigma.Implementation
{
    public class DeadRemoveRandomTrait : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_DeadRemoveRandomTrait";
        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;


        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            foreach (var player in PlayerManager.Players)
            {
                player.Player.OnServerDeadEvent += OnPlayerDead;
            }
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            foreach (var player in PlayerManager.Players)
            {
                player.Player.OnServerDeadEvent -= OnPlayerDead;
            }
        }

        private void OnPlayerDead(AttackEvent attackEvent)
        {
            // The handler returns early unless a server is running, which keeps trait removal and
            // item spawning on the server.
            if (!NetworkServer.active)
            {
                return;
            }

            if (attackEvent.target is not Player player)
            {
                return;
            }

            EjectRandomTrait(player);
        }

        [Server]
        private void EjectRandomTrait(Player deadPlayer)
        {
            var traitHolder = deadPlayer.TraitHolder;

            // Traits of any other rank are never chosen.
            var traits = traitHolder.PermanentTraits
                .Where(t => t.Data.Rank is Rank.Common or Rank.Epic or Rank.King or Rank.Legendary).ToArray();
            // Runs at most three times and stops early when no candidates are left.
            for (var i = 0; i < 3; i++)
            {
                if (traits.Length == 0)
                {
                    return;
                }

                var trait = traits.RandomPick();
                if (trait == null)
                {
                    return;
                }

                // The chosen trait is dropped from the local array so it cannot be picked twice.
                traits = traits.Where(t => t != trait).ToArray();

                var traitData = Database.Search<Data.Traits.Trait>(trait.Data.Id);
                // The orb matches the trait's rank as read from the database record.
                var orbId = ItemManager.GetTraitOrb(false, traitData.Rank);
                var itemData = Database.Search<Data.Items.Item>(orbId);
                var itemSpawnPosition = deadPlayer.PlayerFootTransform.position;
                var item = itemData.Spawn(itemSpawnPosition, Quaternion.identity, 0f, ItemSpawnType.Trait);
                var angle = UnityEngine.Random.Range(-15f, 15f);
                // The direction is straight up rotated by up to 15 degrees either way; at an angle
                // of 0 the orb is aimed 1.5 units directly above the feet.
                var dir = Quaternion.Euler(0, 0, angle) * Vector2.up;
                item.ThrowToPoint((Vector2) itemSpawnPosition + (Vector2) (dir * 1.5f), 0.7f, 8f, true);
                item.AddTrait(Traits.TraitManager.CreateTrait(traitData));

                // The trait is removed only after the orb has been given its copy.
                traitHolder.RemoveTrait(trait);
            }
        }
    }
}
