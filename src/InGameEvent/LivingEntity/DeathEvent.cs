/*
 * Event payload holding the attacker, target, position, direction, strength and AttackEvent of a
 * death.
 */
using UnityEngine;

namespace InGameEvent.LivingEntity
{
	public struct DeathEvent : IEvent
	{
		public Entity Attacker;
		public Entity Target;
		public Vector2 Position;
		public Vector2 Direction;
		public float Strength;
		public AttackEvent AttackEvent;
	}
}
