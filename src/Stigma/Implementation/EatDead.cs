/*
 * For a number of days taken from Params[0], eating anything kills the player who ate. The server
 * subscribes an eat handler to every player's item holder on apply and unsubscribes it on removal.
 */
using System.Buffers;
using Items;
using Mirror;
using UnityEngine;
using MemoryPack;
using CyvaVan.GameLog;

namespace Stigma.Implementation
{
    public class EatDead : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_EatDead";
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.ItemHolder.OnEatEvent += OnPlayerEat;
            }
        }

        private void OnPlayerEat(object sender, ItemEventArgs e)
        {
            // The sender must be an ItemHolder whose current entity is a Player; other eaters are
            // ignored.
            if (sender is not ItemHolder itemHolder)
                return;

            if (itemHolder.CurrentEntity is not Player player)
                return;

            // A huge damage value combined with force-kill, execution and ignore-rolling flags
            // makes the hit lethal, and SetIgnoreText hides its damage number.
            player.TakeDamage(new AttackEventBuilder(player, 1000000000f)
                .SetDamageType(DamageType.Execution | DamageType.IgnoreRolling)
                .SetIgnoreText(true)
                .SetIsForceKill(true)
                .Build());
        }

        protected override void OnCmdRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.ItemHolder.OnEatEvent -= OnPlayerEat;
            }
        }
    }
}
