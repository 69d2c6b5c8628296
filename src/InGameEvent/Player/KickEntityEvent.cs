/*
 * Event payload naming a Player and a target Entity; global:: avoids the Player namespace.
 */
using UnityEngine;

namespace InGameEvent.Player
{
	public struct KickEntityEvent : IEvent
	{
		public global::Player Player;
		public Entity Target;
	}
}
