/*
 * A kick that hits a player knocks one random ranked permanent trait out of that player as a
 * thrown trait orb. Apply and remove attach and detach the kick handler on each player listed at
 * that moment. The handler acts only on the server. The ejection spawns an orb at the target's
 * feet, stores a new copy of the trait in it, and removes the trait from the holder.
 */
using System;
using Data;
using ZLinq;
using Traits;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Stigma.Implementation
{
    public class Greed : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_Greed";
        protected override bool InitialState => false;

        protected override bool ConditionObjective(bool state) => state;

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            foreach (var playerController in PlayerManager.Players)
            {
                playerController.Player.Kick.OnKickDetectPlayer += OnKickDetectPlayer;
            }
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            foreach (var playerController in PlayerManager.Players)
            {
                playerController.Player.Kick.OnKickDetectPlayer -= OnKickDetectPlayer;
            }
        }

        void OnKickDetectPlayer(AttackEvent attackEvent)
        {
            if (!NetworkServer.active) return;
            if (attackEvent.target is not Player targetPlayer) return;
            EjectRandomTrait(targetPlayer);
        }

        [Server]
        void EjectRandomTrait(Player targetPlayer)
        {
            var holder = targetPlayer.TraitHolder;

            // Only Common, Epic, King and Legendary traits qualify. A player with none of these
            // loses nothing.
            var eligibleTraits = holder.PermanentTraits
                .Where(t => t.Data.Rank is Rank.Common or Rank.Epic or Rank.King or Rank.Legendary)
                .ToArray();
            if (eligibleTraits.Length == 0)
            {
                return;
            }

            Trait target = eligibleTraits.RandomPick();

            if (target == null) return;

            var traitData = Database.Search<Data.Traits.Trait>(target.Data.Id);
            var orbId = ItemManager.GetTraitOrb(false, traitData.Rank);
            var itemData = Database.Search<Data.Items.Item>(orbId);

            Vector3 feetPos = targetPlayer.PlayerFootTransform.position;
            var orb = itemData.Spawn(feetPos, Quaternion.identity, 0f, ItemSpawnType.Trait);

            // The throw is aimed up to 15 degrees to either side of straight up, toward a point
            // 1.5 units from the feet. For example, an angle of 0 targets feetPos plus (0, 1.5).
            float angleCondition = Random.Range(-15f, 15f);
            var dir = Quaternion.Euler(0f, 0f, angleCondition) * Vector2.up;

            orb.ThrowToPoint((Vector2)feetPos + (Vector2)(dir * 1.5f), 0.7f, 8f, true);

            orb.AddTrait(Traits.TraitManager.CreateTrait(traitData));
            holder.RemoveTrait(target);
        }
    }
}
