/*
 * Event value naming the player and the trait just added, both read-only fields.
 */
using Traits;

namespace InGameEvent.Player
{
    public struct TraitAddedEvent : IEvent
    {
        public readonly global::Player Player;
        public readonly Trait Trait;

        public TraitAddedEvent(global::Player player, Trait trait)
        {
            Player = player;
            Trait = trait;
        }
    }
}
