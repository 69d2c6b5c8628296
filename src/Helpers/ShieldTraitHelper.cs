/*
 * On the server, adds a flat 25-point max-shield modifier tagged with the trait, and on Dispose
 * removes every max-shield modifier from that trait. Removal then clamps the current shield to the
 * lowered maximum.
 */
using Mirror;
using UnityEngine;

namespace Helpers
{
    public class ShieldTraitHelper : System.IDisposable
    {
        private Player _player;
        private const int MaxShieldAmountFactor = 25;
        private Traits.Trait _trait;

        public static ShieldTraitHelper Create(Traits.Trait trait, Player player)
        {
            return new ShieldTraitHelper
            {
                _player = player,
                _trait = trait
            };
        }

        public void RpcApply()
        {
            // Server Only
            if (NetworkServer.active)
                _player.PlayerStat.MaxShieldAmount.AddStatModifier(
                    new StatModifierAdditive(_trait, MaxShieldAmountFactor, StatOrderType.BonusBase));
        }

        public void Dispose()
        {
            // Server Only
            if (NetworkServer.active)
            {
                _player.PlayerStat.MaxShieldAmount.RemoveStatModifierFromSource(_trait);
                // Clamp example: with the maximum at 40 after removal and 55 shield held, the
                // shield is set to 40. A shield already at or below the maximum is left alone.
                if (_player.PlayerStat.MaxShieldAmount.Value < _player.Shield.ShieldAmount)
                    _player.Shield.ShieldAmount = _player.PlayerStat.MaxShieldAmount.Value;
            }
        }
    }
}
