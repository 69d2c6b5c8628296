/*
 * For a number of days, scales every player's critical chance and adds a critical damage
 * multiplier, both taken from percentage parameters. Apply adds the modifiers under this stigma as
 * source, and removal strips them by that same source.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Stigma.Implementation
{
    public class EveryoneCritical : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_EveryoneCritical";
        protected override int DurationInDays => (int)Data.Params[0];
        /// <summary>
        /// Params[1] and Params[2] are percentages, so a value of 150 becomes 1.5.
        /// </summary>
        float BonusCritChance => Data.Params[1] / 100;
        float BonusCritDamage => Data.Params[2] / 100;

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                if (player == null) continue;
                var playerInstance = player.Player;
                if (playerInstance == null) continue;
                // The additive modifier equals current × bonus − current, so the final value
                // becomes current × BonusCritChance; for example, 10% crit with Params[1] = 200
                // adds 10, giving 20. The value is read once, at apply time.
                var value = playerInstance.Stat.CriticalPercent.Value * BonusCritChance -
                            playerInstance.Stat.CriticalPercent.Value;
                var modifier = new StatModifierAdditive(this, value, StatOrderType.End);

                playerInstance.Stat.CriticalPercent.AddStatModifier(modifier);
                // Critical damage gets a multiplicative modifier of BonusCritDamage, applied at
                // the end of the stat order.
                playerInstance.PlayerStat.AddCriticalDamageModifier(new StatModifierMultiplicative(this,
                    BonusCritDamage, StatOrderType.End));
                // Stat-increase texts are created only on the server.
                if (NetworkServer.active)
                {
                    CreateStatTexts(playerInstance);
                }
            }
        }

        /// <summary>
        /// Shows the critical chance text, then the critical damage text half a second later at the
        /// player's current position.
        /// </summary>
        private async void CreateStatTexts(Player player)
        {
            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(
                pos: player.transform.position,
                text: new StatIncreaseString { StatType = StatType.CriticalChance },
                length: 2,
                npcTextType: NPCTextType.Normal);

            await UniTask.WaitForSeconds(0.5f);

            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(
                pos: player.transform.position,
                text: new StatIncreaseString { OtherType = "CriticalDamage" },
                2,
                npcTextType: NPCTextType.Normal);
        }

        protected override void OnCmdRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                if (player == null) continue;
                var playerInstance = player.Player;
                if (playerInstance == null) continue;

                // Removing by source drops both modifiers added in OnCmdApply.
                playerInstance.Stat.CriticalPercent.RemoveStatModifierFromSource(this);
                playerInstance.PlayerStat.RemoveCriticalDamageModifierFromSource(this);
            }
        }
    }
}
