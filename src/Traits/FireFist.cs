/*
 * While FistTraitHelper reports that the fist condition holds, the trait registers an attack
 * preprocessor. The preprocessor adds a burn stack to enemy targets hit by the player's kick,
 * melee or item-throw attacks. Only the server adds the burn and fires the server-side activation.
 * Removal unregisters the preprocessor and clears the flag.
 */
using CyvaVan.Util;
using DG.Tweening.Plugins.Core.PathCore;
using UnityEngine;
using UnityEngine.TextCore.Text;
using Mirror;
using Helpers;

namespace Traits
{
    public class FireFist : Trait
    {
        private bool _isApplied = false;
        private FistTraitHelper _fistTraitHelper;
        /// <summary>
        /// Length of each burn stack, read through GetParam at index 0.
        /// </summary>
        private float Duration => GetParam(0);

        protected override void OnRpcApply()
        {
            _fistTraitHelper = FistTraitHelper.Create(this, Player, ApplyEffect, RemoveEffect);
            _fistTraitHelper.RpcApply();
        }

        protected override void OnRpcRemove()
        {
            _fistTraitHelper.Dispose();
        }

       
        private void ApplyEffect()
        {
            // Stops the same preprocessor from being registered twice.
            if (_isApplied) return;
            if (!Player) return;
            Player.AttackPreProcessor.AddPreProcessor(OnPreProcess);
            _isApplied = true;
        }

        private void OnPreProcess(AttackEvent attackEvent)
        {
            if (attackEvent.attacker != Player) return;
            // Any one of these damage flags is enough.
            if (!attackEvent.damageType.HasAnyFlag(DamageType.Kick | DamageType.Melee | DamageType.ItemThrow)) return;
            if (!EntityType.Enemy.HasFlagNonAlloc(attackEvent.target.EntityType)) return;
                
            // The attacker, damage type and target filters run on every peer. Only the server goes
            // on to add the burn.
            if (!NetworkServer.active) return;
            if (attackEvent.target is LivingEntity livingEntity)
            {
                livingEntity.LastingEffectHolder.Add(new LastingEffects.BurnStackEffect(Player, Duration));
                this.TriggerActivateTraitServer();
            }
        }

        private void RemoveEffect()
        {
            if (Player)
                Player.AttackPreProcessor.RemovePreProcessor(OnPreProcess);
            _isApplied = false;
        }
    }
}
