/*
 * Event payload naming one Item; global:: makes Item resolve to the type, not this namespace.
 */
using UnityEngine;

namespace InGameEvent.Item
{
	public struct ItemGroundedEvent : IEvent
	{
		public global::Item Item;
	}
}
