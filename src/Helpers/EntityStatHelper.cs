/*
 * Binds one stat modifier to one entity's stat. Apply adds it and Remove or Dispose takes it off
 * again. Both act only while the network server is active, so on clients they do nothing.
 */
using System;

namespace Helpers
{
    public readonly struct EntityStatHelper : IDisposable
    {
        private StatModifier Modifier { get; }
        private StatType Stat { get; }
        private LivingEntity Entity { get; }

        private EntityStatHelper(LivingEntity entity, StatType stat, StatModifier modifier)
        {
            Entity = entity;
            Stat = stat;
            Modifier = modifier;
        }

        public static EntityStatHelper Create(LivingEntity entity, StatType stat, StatModifier modifier)
        {
            return new EntityStatHelper(entity, stat, modifier);
        }

        public void Apply()
        {
            // Stat changes are made only on the server, so clients leave their stats as they are.
            if (Mirror.NetworkServer.active)
                Entity.Stat[Stat].AddStatModifier(Modifier);
        }

        public void Remove()
        {
            if (Mirror.NetworkServer.active)
                Entity.Stat[Stat].RemoveStatModifier(Modifier);
        }

        /// <summary>
        /// Removes the same modifier instance that Apply added, so a using block undoes Apply on
        /// the server.
        /// </summary>
        public void Dispose()
        {
            Remove();
        }
    }
}
