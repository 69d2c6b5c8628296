/*
 * Lets the player's melee hits on enemies call down lightning by chance. FistTraitHelper decides
 * when ApplyEffect and RemoveEffect run; ApplyEffect registers OnPreProcess on the attack
 * pre-processor. A lucky hit makes the server tell every client to summon lightning at the hit
 * position.
 */
using Mirror;

namespace Traits
{
    public class ThunderPunch : Trait
    {
        private float Chance => Data.Params[0];
        /// <summary>
        /// Stops the pre-processor from being registered twice; RemoveEffect resets it.
        /// </summary>
        private bool _isApplied = false;

        private Helpers.FistTraitHelper _fistTraitHelper;
        
        protected override void OnRpcApply()
        {
            _fistTraitHelper = Helpers.FistTraitHelper.Create(this, Player, ApplyEffect, RemoveEffect);
            _fistTraitHelper.RpcApply();
        }

        protected override void OnRpcRemove()
        {
            _fistTraitHelper.Dispose();
        }
        
        private void ApplyEffect()
        {
            if (_isApplied)
                return;
            
            if (!Player)
                return;
            
            Player.AttackPreProcessor.AddPreProcessor(OnPreProcess, true);

            _isApplied = true;
        }

        private void OnPreProcess(AttackEvent attackEvent)
        {
            if (attackEvent.attacker != Player)
                return;

            if (!EntityType.Enemy.HasFlagNonAlloc(attackEvent.target.EntityType))
                return;
           
            if (!attackEvent.damageType.HasAnyFlag(DamageType.Kick | DamageType.Melee | DamageType.ItemThrow))
                return;
            
            // Together with the check above, only attacks whose type also matches Melee go on to
            // the luck roll.
            if (!DamageType.Melee.HasAnyFlag(attackEvent.damageType))
                return;
            
            if (!Player.Stat.IsLucky(Player, Chance))
                return;
            
            // A lucky hit on a target that is not a LivingEntity summons nothing.
            if (attackEvent.target is LivingEntity livingEntity)
            {
                RpcSpawnLightning(attackEvent.position, livingEntity);

                this.TriggerActivateTraitServer();
            }
        }

        [ClientRpc]
        private void RpcSpawnLightning(UnityEngine.Vector2 position, LivingEntity livingEntity)
        {
            if (!Player)
                return;
            
            Helpers.LightningHelper.SummonLightning(Player, livingEntity, position);
        }

        private void RemoveEffect()
        {
            // Removes the pre-processor only while the player exists, but always clears the flag
            // so a later ApplyEffect can register again.
            if (Player)
            {
                Player.AttackPreProcessor.RemovePreProcessor(OnPreProcess);
            }

            _isApplied = false;
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
