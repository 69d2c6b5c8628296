/*
 * Adds a flat 25-point max-health modifier tagged with the trait when RpcApply runs, and takes
 * every max-health modifier from that trait back off on Dispose. Create sets the player and trait,
 * so it must be used before either call.
 */
using System;
using Mirror;

namespace Helpers
{
    public class DamagedTraitHelper : IDisposable
    {
        private Player _player;
        private const int MaxHealthFactor = 25;
        private Traits.Trait _trait;

        public static DamagedTraitHelper Create(Traits.Trait trait, Player player)
        {
            return new DamagedTraitHelper
            {
                _player = player,
                _trait = trait
            };
        }

        public void RpcApply()
        {
            _player.Stat.MaxHealth.AddStatModifier(
                new StatModifierAdditive(_trait, MaxHealthFactor, StatOrderType.BonusBase));
        }

        public void Dispose()
        {
            // Removal goes by source rather than by instance, so no reference to the added
            // modifier needs to be kept.
            _player.Stat.MaxHealth.RemoveStatModifierFromSource(_trait);
        }
    }
}
