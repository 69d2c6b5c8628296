/*
 * Wraps a uint identifier in a value type whose equality, hashing and == / != all compare only
 * that Id, so equal Ids act as the same dictionary or set key.
 */
namespace Wave.SpawnPosition
{
    public struct GroupData : System.IEquatable<GroupData>
    {
        public uint Id;

        public GroupData(uint id)
        {
            Id = id;
        }

        public bool Equals(GroupData other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (obj is GroupData other)
            {
                return Equals(other);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Ids above int.MaxValue wrap to negative hashes in an unchecked context, e.g.
            // 4294967295 gives -1.
            return (int)Id;
        }

        public static bool operator ==(GroupData left, GroupData right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(GroupData left, GroupData right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Id 0 makes this equal to default(GroupData), since Id is the only field.
        /// </summary>
        public static GroupData Default
        {
            get
            {
                return new GroupData(0);
            }
        }
    }
}
