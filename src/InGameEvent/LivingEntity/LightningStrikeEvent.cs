/*
 * Event payload with attacker, target, damage, chain count and hit position; global:: picks the
 * LivingEntity type over the namespace.
 */
using UnityEngine;

namespace InGameEvent.LivingEntity
{
    public struct LightningStrikeEvent : IEvent
    {
        public global::LivingEntity Attacker;
        public global::LivingEntity Target;
        public float Damage;
        public int ChainCount;
        public Vector2 HitPos;
    }
}
