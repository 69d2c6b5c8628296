/*
 * Carries an item and whether its skimming bounce is the last one, as read-only values set once in
 * the constructor.
 */
namespace Traits
{
    public class SkimmingBounceEventArgs : System.EventArgs
    {
        public SkimmingBounceEventArgs(Item item, bool isLastBounce)
        {
            Item = item;
            IsLastBounce = isLastBounce;
        }
        
        public Item Item { get; }
        public bool IsLastBounce { get;}
    }
}
