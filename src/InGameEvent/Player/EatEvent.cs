namespace InGameEvent.Player
{
    /// <summary>
    /// Carries the player and the item the player ate.
    /// </summary>
    public struct EatEvent : IEvent
    {
        public EatEvent(global::Player player, Item item)
        {
            this.Player = player;
            this.Item = item;
        }

        public global::Player Player { get; }
        public Item Item { get; }
    }
}
