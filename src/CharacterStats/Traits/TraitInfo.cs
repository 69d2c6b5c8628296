/*
 * Identifies a trait by its id string and fetches the full trait record from the database on first
 * access. The id alone is compared, hashed and serialized with MemoryPack. The static constructor
 * registers a formatter for the struct and for arrays of it; that formatter calls the static
 * Serialize and Deserialize, which write or read a one-member object header followed by the id.
 */
#nullable enable
#pragma warning disable CS0169
#pragma warning disable CS0219

using MemoryPack.Compression;
using System.Buffers;
using System.Runtime.CompilerServices;
using MemoryPack;

namespace CharacterStats.Traits
{
    public struct TraitInfo : MemoryPack.IMemoryPackable<TraitInfo>, global::MemoryPack.IMemoryPackFormatterRegister
    {
        /// <summary>
        /// Only this field is serialized; the trait record is rebuilt from it.
        /// </summary>
        private string traitId;

        [MemoryPackIgnore]
        private global::Data.Traits.Trait _traitData;

        public string TraitId
        {
            readonly get => traitId;
            set => traitId = value;
        }

        /// <summary>
        /// The search runs on first access and the result is stored in this instance. A null result
        /// is not stored, so the search repeats. A copy of the struct made before first access does
        /// not share the cached record.
        /// </summary>
        [MemoryPackIgnore]
        public global::Data.Traits.Trait TraitData =>
            _traitData ?? (_traitData = global::CyvaVan.Data.Database.Search<global::Data.Traits.Trait>(TraitId));

        public static TraitInfo From(global::Data.Traits.Trait trait)
        {
            return new TraitInfo { TraitId = trait.Id };
        }

        /// <summary>
        /// Only the id is compared, so two values with the same id are equal whether or not either
        /// has loaded its trait data.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is TraitInfo other)
            {
                return TraitId == other.TraitId;
            }
            return false;
        }

        private bool Equals(TraitInfo other)
        {
            return TraitId == other.TraitId;
        }

        public override int GetHashCode()
        {
            // A null id hashes to 0, which agrees with two null ids comparing equal.
            return TraitId?.GetHashCode() ?? 0;
        }

        public static bool operator ==(TraitInfo left, TraitInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TraitInfo left, TraitInfo right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Registers the formatters before the type is first used. The IsRegistered checks leave
        /// any existing registration in place.
        /// </summary>
        static TraitInfo()
        {
            RegisterFormatter();
        }

        [global::MemoryPack.Internal.Preserve]
        public static void RegisterFormatter()
        {
            if (!MemoryPackFormatterProvider.IsRegistered<TraitInfo>())
            {
                MemoryPackFormatterProvider.Register<TraitInfo>(new TraitInfoFormatter());
            }
            if (!MemoryPackFormatterProvider.IsRegistered<TraitInfo[]>())
            {
                MemoryPackFormatterProvider.Register<TraitInfo[]>(new global::MemoryPack.Formatters.ArrayFormatter<TraitInfo>());
            }
        }

        [global::MemoryPack.Internal.Preserve]
        sealed class TraitInfoFormatter : MemoryPackFormatter<TraitInfo>
        {
            [global::MemoryPack.Internal.Preserve]
            public override void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref TraitInfo value)
            {
                TraitInfo.Serialize(ref writer, ref value);
            }

            [global::MemoryPack.Internal.Preserve]
            public override void Deserialize(ref MemoryPackReader reader, scoped ref TraitInfo value)
            {
                TraitInfo.Deserialize(ref reader, ref value);
            }
        }

        [global::MemoryPack.Internal.Preserve]
        public static void Serialize<TBufferWriter>(ref MemoryPackWriter<TBufferWriter> writer, scoped ref TraitInfo value)
            where TBufferWriter : IBufferWriter<byte>
        {
            // The count of 1 tells Deserialize how many members follow.
            writer.WriteObjectHeader(1);
            writer.WriteString(value.TraitId);
        }

        [global::MemoryPack.Internal.Preserve]
        public static void Deserialize(ref MemoryPackReader reader, scoped ref TraitInfo value)
        {
            // False means a null object was written, so the result is the default struct with a
            // null id.
            if (!reader.TryReadObjectHeader(out var memberCount))
            {
                value = default;
                return;
            }

            string traitIdValue;

            // A count of 1 reads the id, a count above 1 throws, and 0 leaves the id null.
            if (memberCount == 1)
            {
                traitIdValue = reader.ReadString();
            }
            else
            {
                if (memberCount > 1)
                {
                    MemoryPackSerializationException.ThrowInvalidPropertyCount(typeof(TraitInfo), 1, memberCount);
                    return;
                }
                traitIdValue = null;
                if (memberCount != 0)
                {
                    traitIdValue = reader.ReadString();
                }
            }

            // The new value has no cached record, so TraitData searches again.
            value = new TraitInfo() { TraitId = traitIdValue };
        }
    }
}
