/*
 * Event value naming the player who ate and the item eaten, both fixed by the constructor.
 */
namespace InGameEvent.Player
{
    public struct EatEvent : IEvent
    {
        public EatEvent(global::Player player, global::Item item)
        {
            this.Player = player;
            this.Item = item;
        }

        public global::Player Player { get; }
        public global::Item Item { get; }
    }
}
