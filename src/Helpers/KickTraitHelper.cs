/*
 * Adds a flat 32-point kick-damage modifier tagged with the trait on the server when RpcApply
 * runs, and on Dispose removes every kick-damage modifier from that trait, also only on the
 * server.
 */
using System;
using Mirror;

namespace Helpers
{
    public class KickTraitHelper : IDisposable
    {
        private Player _player;
        private const int KickDamageFactor = 32;
        private Traits.Trait _trait;

        public static KickTraitHelper Create(Traits.Trait trait, Player player)
        {
            return new KickTraitHelper
            {
                _player = player,
                _trait = trait
            };
        }

        /// <summary>
        /// Despite the Rpc prefix, the change is made only where the network server is active.
        /// </summary>
        public void RpcApply()
        {
            // Server Only
            if (NetworkServer.active)
                _player.PlayerStat.KickDamage.AddStatModifier(
                    new StatModifierAdditive(_trait, KickDamageFactor, StatOrderType.BonusBase));
        }

        public void Dispose()
        {
            // Server Only
            if (NetworkServer.active)
                _player.PlayerStat.KickDamage.RemoveStatModifierFromSource(_trait);
        }
    }
}
