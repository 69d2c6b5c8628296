/*
 * Grants overwhelming damage for a set number of days: every attack made by a player against a
 * non-player target gets at least 999999 damage, and a damage value above the target's max health
 * for enemies. OnCmdApply adds the static OnAttack handler to each player's attack pre-processor,
 * and OnCmdRemove removes that same method reference from each player again.
 */
using Enums;
using ZLinq;

namespace Stigma.Implementation
{
    public class OnePunchMan : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_OnePunchMan";
        /// <summary>
        /// The first data parameter is truncated to a whole number of days.
        /// </summary>
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnCmdApply()
        {
            foreach (Player player in PlayerManager.Players.Select(x => x.Player))
            {
                if (player == null) continue;
                player.AttackPreProcessor.AddPreProcessor(OnAttack, true);
            }
        }
        
        private static void OnAttack(AttackEvent attackEvent)
        {
            // Attacks that hit another player are left unchanged.
            if (attackEvent.target is Player) return;

            attackEvent.damage = 999999f;
        
            if (attackEvent.target is LivingEntity livingEntity)
            {
                float maxHealth = livingEntity.Stat.MaxHealth.Value;

                // Non-enemy living targets return here: they keep the flat 999999 damage and do
                // not get the Execution type.
                if (!livingEntity.EntityType.HasAnyFlag(EntityType.Enemy)) return;
                
                if (maxHealth <= 0f) return;
                if (float.IsInfinity(maxHealth)) return;
                if (float.IsNaN(maxHealth)) return;

                // Appends a digit 9 until the damage exceeds max health; for example, a max health
                // of 5,000,000 turns 999999 into 9999999 after one step. The guards above exclude
                // max health values that this loop could never pass.
                while (attackEvent.damage <= livingEntity.Stat.MaxHealth.Value)
                    attackEvent.damage = attackEvent.damage * 10 + 9;
            }

            // Only non-living targets and enemies with a usable max health reach this line.
            attackEvent.damageType = DamageType.Execution;
        }

        protected override void OnCmdRemove()
        {
            foreach (Player player in PlayerManager.Players.Select(x => x.Player))
            {
                if (player == null) continue;
                player.AttackPreProcessor.RemovePreProcessor(OnAttack);
            }
        }

        public override bool Weaved() => true;
    }
}
