/*
 * Blocks healing for Params[0] days, truncated to whole days. On apply it registers a preprocessor
 * on each current player's heal pipeline that marks every heal event as not processable. On
 * removal it unregisters the preprocessor from each player.
 */
using CyvaVan.Util;
using UnityEngine;

namespace Stigma.Implementation
{
    public class DisableHeal : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_DisableHeal";
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnRpcApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.TakeHealPreProcessor.AddPreProcessor(OnPlayerTakeHeal, true);
            }
        }

        private void OnPlayerTakeHeal(HealEvent healEvent)
        {
            // Clearing IsProcessable stops the heal from being applied.
            healEvent.IsProcessable = false;
        }

        protected override void OnRpcRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.TakeHealPreProcessor.RemovePreProcessor(OnPlayerTakeHeal);
            }
        }
    }
}
