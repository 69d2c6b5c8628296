/*
 * Grants the player a shield each time they kill an enemy that is still burning. Every peer
 * subscribes to the global death event, but only the server grants the shield and fires
 * activation. A ShieldTraitHelper is created on apply and disposed on removal.
 */
using CyvaVan.Util;
using DG.Tweening.Plugins.Core.PathCore;
using Mirror;
using Helpers;
using UnityEngine;

namespace Traits
{
    public class FireShield : Trait
    {
        private ShieldTraitHelper _shieldTraitHelper;
        private float ShieldAmount => Data.Params[0];
        protected override void OnRpcApply()
        {
            GameEvent.Subscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
            _shieldTraitHelper = ShieldTraitHelper.Create(this, Player);
            _shieldTraitHelper.RpcApply();
        }
        
        private void OnDeath(InGameEvent.LivingEntity.DeathEvent deathEvent)
        {
            if (!NetworkServer.active) return;
            if (!EntityType.Enemy.HasFlagNonAlloc(deathEvent.Target.EntityType)) return;
            if (deathEvent.Attacker != Player) return;
            // Burning is checked on the target at the moment of death. Targets that are not living
            // entities grant nothing.
            if (deathEvent.Target is not LivingEntity livingEntity || !livingEntity.LastingEffectHolder.HasEffect<LastingEffects.BurnStackEffect>()) return;
            Player.AddShield(new ShieldEvent(Player, ShieldAmount, ShieldEventTypes.Trait));
            this.TriggerActivateTraitServer();
        }

        protected override void OnRpcRemove()
        {
            GameEvent.Unsubscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
            _shieldTraitHelper.Dispose();
        }
    }
}
