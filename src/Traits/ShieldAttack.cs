/*
 * Adds the owner's current shield to the damage of each attack on another team through an attack
 * pre-processor, and creates a shield helper that lives as long as the trait.
 */
using Data;

namespace Traits
{
    public class ShieldAttack : Trait
    {
        private Helpers.ShieldTraitHelper _shieldTraitHelper;

        protected override void OnRpcApply()
        {
            Player.AttackPreProcessor.AddPreProcessor(OnClientProcessed);

            _shieldTraitHelper = Helpers.ShieldTraitHelper.Create(this, Player);
            _shieldTraitHelper.RpcApply();
        }

        /// <summary>
        /// Attacks made without shield or against the same team pass unchanged; 30 damage with 12
        /// shield becomes 42.
        /// </summary>
        private void OnClientProcessed(AttackEvent attackEvent)
        {
            var shieldAmount = Player.Shield.ShieldAmount;
            if (shieldAmount <= 0) return;
            if (attackEvent.attacker.Team == attackEvent.target.Team) return;

            attackEvent.damage += shieldAmount;
            
            this.TriggerActivateTraitServer();
        }

        protected override void OnRpcRemove()
        {
            Player.AttackPreProcessor.RemovePreProcessor(OnClientProcessed);
            
            // _shieldTraitHelper is set only in OnRpcApply.
            _shieldTraitHelper.Dispose();
        }
    }
}
