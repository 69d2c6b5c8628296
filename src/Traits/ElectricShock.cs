/*
 * On the server, each critical hit by this player on a living target triggers the trait and asks
 * every client to draw a lightning from the attacker to the target. The handler is attached to the
 * static server damage event on apply and detached on remove.
 */
using Helpers;
using Manager;
using Mirror;

namespace Traits
{
    public class ElectricShock : Trait
    {
        protected override void OnRpcApply()
        {
            LivingEntityManager.OnServerDamageTaken += OnServerDamageTaken;
        }

        private void OnServerDamageTaken(IDamageTaker taker, AttackEvent attackEvent)
        {
            if(attackEvent.isCritical is false)
                return;
            if(attackEvent.attacker != Player)
                return;
            
            if(attackEvent.target is LivingEntity)
            {
                this.TriggerActivateTraitServer();
                RpcSummonLightning(attackEvent);
            }
        }
        
        [ClientRpc]
        private void RpcSummonLightning(AttackEvent attackEvent)
        {
            // The event holds attacker and target as more general types; if either is not a living
            // entity, nothing is drawn.
            LivingEntity attackerEntity = attackEvent.attacker as LivingEntity;
            var targetEntity = attackEvent.target as LivingEntity;
            
            if(targetEntity != null && attackerEntity != null)
                LightningHelper.SummonLightning(attackerEntity, targetEntity, targetEntity.CenterPos, 0);
        }

        protected override void OnRpcRemove()
        {
            LivingEntityManager.OnServerDamageTaken -= OnServerDamageTaken;
        }
    }
}
