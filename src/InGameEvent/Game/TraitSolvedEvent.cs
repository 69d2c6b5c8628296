/*
 * Event payload that implements IEvent and carries one Trait.
 */
using JetBrains.Annotations;
using UnityEngine;
using Traits.Tutorial;

namespace InGameEvent.Game
{
	public struct TraitSolvedEvent : IEvent
	{
		public Traits.Trait Trait;
	}
}
