/*
 * Applies a stat modifier to a trait's player while the trait stays enabled. Creation adds the
 * modifier and subscribes to the trait's enable event. A disable event or an explicit Dispose
 * removes the modifier and unsubscribes.
 */
using System;
using Traits;

namespace Helpers
{
    public sealed class TraitStatHelper : IDisposable
    {
        private Trait Trait { get; }
        private StatType Stat { get; }
        private StatModifier Modifier { get; }

        private TraitStatHelper(Trait trait, StatType stat, StatModifier modifier)
        {
            Modifier = modifier;
            Stat = stat;
            Trait = trait;
            Setup();
        }

        private void Setup()
        {
            Trait.OnTraitEnableUpdated += OnTraitEnableUpdated;
            Trait.Player.Stat[Stat].AddStatModifier(Modifier);
        }

        private void OnTraitEnableUpdated(bool state)
        {
            // Only a disable disposes; re-enabling the trait does not re-add the modifier, so a
            // new helper must be created.
            if (!state)
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            Trait.Player.Stat[Stat].RemoveStatModifier(Modifier);
            Trait.OnTraitEnableUpdated -= OnTraitEnableUpdated;
        }

        public static TraitStatHelper Create(Trait trait, StatType stat, StatModifier modifier)
        {
            return new TraitStatHelper(trait, stat, modifier);
        }
    }
}
