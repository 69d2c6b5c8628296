/*
 * FistTraitHelper reports when the fist condition starts and ends by calling ApplyEffect and
 * RemoveEffect. While the condition holds, the server adds a PercentAdd attack speed modifier and
 * every peer fires the activation feedback.
 */
using CyvaVan.Util;
using UnityEngine;
using Mirror;
using Helpers;

namespace Traits
{
    public class FastFist : Trait
    {
        /// <summary>
        /// Stops repeated ApplyEffect calls from stacking extra modifiers.
        /// </summary>
        private bool _isApplied = false;
        private FistTraitHelper _fistTraitHelper;
        private float Multiplier => Data.Params[0];

        protected override void OnRpcApply()
        {
            _fistTraitHelper = FistTraitHelper.Create(this, Player, ApplyEffect, RemoveEffect);
            _fistTraitHelper.RpcApply();
        }

        protected override void OnRpcRemove()
        {
            _fistTraitHelper?.Dispose();
        }

       
        private void ApplyEffect()
        {
            if (_isApplied) return;
            if (NetworkServer.active && Player)
                Player.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, Multiplier, StatOrderType.PercentAdd));
            _isApplied = true;
            this.TriggerActivateTrait(true);
        }

        private void RemoveEffect()
        {
            if (NetworkServer.active && Player)
                Player.Stat.RemoveStatModifiersFromSource(this);
            _isApplied = false;
            this.TriggerDeactivateTrait();
        }
    }
}
