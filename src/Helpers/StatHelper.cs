/*
 * Holds a stat type and a modifier, and adds it to or removes it from any entity passed in. This
 * lets one modifier instance be reused across many entities. Both calls act only on the server.
 */
using CyvaVan.Util;
using Mirror;

namespace Helpers
{
    public readonly struct StatHelper
    {
        private StatModifier Modifier { get; }
        private StatType Stat { get; }

        private StatHelper(StatType stat, StatModifier modifier)
        {
            Modifier = modifier;
            Stat = stat;
        }

        public static StatHelper Create(StatType stat, StatModifier modifier)
        {
            return new StatHelper(stat, modifier);
        }

        public void ApplyTo(LivingEntity entity)
        {
            if (NetworkServer.active)
                entity.Stat[Stat].AddStatModifier(Modifier);
        }

        /// <summary>
        /// The same instance passed to ApplyTo is removed, so the helper must be kept to undo the
        /// change.
        /// </summary>
        public void RemoveFrom(LivingEntity entity)
        {
            if (NetworkServer.active)
                entity.Stat[Stat].RemoveStatModifier(Modifier);
        }
    }
}
