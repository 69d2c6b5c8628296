/*
 * Pairs an item id with an integer ratio, both set once at construction.
 */
namespace Traits
{
    public class SpawnItemRatio
    {
        public string Id { get; }
        public int Ratio { get; }
        
        public SpawnItemRatio(string id, int ratio)
        {
            Id = id;
            Ratio = ratio;
        }
    }
}
