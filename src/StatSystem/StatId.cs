/*
 * Identifies a stat by pairing a networked object's id with an int key; string keys go through
 * Mirror's stable hash so every peer gets the same key.
 */
using Mirror;

namespace StatSystem
{
    public readonly struct StatId
    {
        public readonly uint NetworkId;
        public readonly int Id;

        private StatId(uint networkId, int id)
        {
            NetworkId = networkId;
            Id = id;
        }
        
        /// <summary>
        /// Unlike string.GetHashCode, this hash is the same in every process; two different names
        /// can still share an Id.
        /// </summary>
        public static StatId Create(uint networkId, string id)
        {
            return new StatId(networkId, id.GetStableHashCode());
        }

        public static StatId Create(uint networkId, int id)
        {
            return new StatId(networkId, id);
        }

        /// <summary>
        /// Combines the same two fields Equals compares, so StatId works as a dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            return (NetworkId, Id).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is StatId id && Equals(id);
        }

        public bool Equals(StatId other)
        {
            return NetworkId == other.NetworkId && Id == other.Id;
        }

        public override string ToString() => $"NetworkId={NetworkId} Id={Id}";

        public static bool operator ==(StatId left, StatId right) => left.Equals(right);
        public static bool operator !=(StatId left, StatId right) => !left.Equals(right);
    }
}
