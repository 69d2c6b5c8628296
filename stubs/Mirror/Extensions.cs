// Stand-in for Mirror's string extensions: a string hash that is the same in every process.
namespace Mirror
{
    public static class Extensions
    {
        /// <summary>A hash of the characters alone, unlike string.GetHashCode, which is seeded per process.</summary>
        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                int hash = 23;
                foreach (char c in text) hash = hash * 31 + c;
                return hash;
            }
        }
    }
}
