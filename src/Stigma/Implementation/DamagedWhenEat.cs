/*
 * Punishes eating while the stigma is active. The command apply step hooks each listed player's
 * eat event, and the remove step unhooks it. Every meal adds a stomachache effect and a poison
 * stack to the eater, both scaled by the second data parameter.
 */
using LastingEffects;
using Mirror;

namespace Stigma.Implementation
{
    public class DamagedWhenEat : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_DamagedWhenEat";
        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;

        private float DamageAmount => Data.Params[1];

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.ItemHolder.OnEatEvent += OnPlayerEat;
            }
        }

        private void OnPlayerEat(object sender, ItemEventArgs e)
        {
            // Ignores events whose sender is not an ItemHolder, or whose holder's current entity
            // is not a Player.
            if (sender is not ItemHolder itemHolder)
            {
                return;
            }
            
            if (itemHolder.CurrentEntity is not Player player)
            {
                return;
            }
            
            // The poison gets half the stomachache amount: with a parameter of 10, the stomachache
            // gets 10 and the poison stack gets 5.
            player.LastingEffectHolder.Add(new StomachacheEffect(player, DamageAmount));
            player.LastingEffectHolder.Add(new PoisonStackEffect(null, DamageAmount / 2));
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
