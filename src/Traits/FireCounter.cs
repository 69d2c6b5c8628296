/*
 * When the player is hit by an enemy-team attacker that is a living entity, adds a burn stack to
 * that attacker and fires activation. A DamagedTraitHelper is created on apply and disposed on
 * removal.
 */
using CyvaVan.Util;
using Helpers;
using UnityEngine;

namespace Traits
{
    public class FireCounter : Trait
    {
        // 클라이언트에서 기능

        private float FlameDuration => Data.Params[0];
        DamagedTraitHelper _damagedTraitHelper;
        protected override void OnRpcApply()
        {
            Player.OnClientDamageTaken += OnClientDamageTaken;
            _damagedTraitHelper = DamagedTraitHelper.Create(this, Player);
            _damagedTraitHelper.RpcApply();
        }

        private void OnClientDamageTaken(AttackEvent attackEvent)
        {
            // Damage that has no attacker is ignored.
            if (attackEvent.attacker == null) return;
            if (attackEvent.attacker.Team != TeamType.Enemy) return;
            if (attackEvent.attacker is LivingEntity livingEntity)
            {
                // Adds the burn on whichever peer raises OnClientDamageTaken, with no server check
                // here.
                livingEntity.LastingEffectHolder.Add(new LastingEffects.BurnStackEffect(Player, FlameDuration));
                this.TriggerActivateTrait();
            }
        }

        protected override void OnRpcRemove()
        {
            Player.OnClientDamageTaken -= OnClientDamageTaken;
            _damagedTraitHelper?.Dispose();
        }
    }
}
