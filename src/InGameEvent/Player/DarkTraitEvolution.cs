/*
 * Event payload pairing a TraitHolder owner with the DarkTrait it concerns.
 */
using Data;
using Data.Traits;
using Traits;
using UnityEngine;
using UnityEngine.Serialization;

namespace InGameEvent.Player
{
	public struct DarkTraitEvolution : IEvent
	{
		public TraitHolder Owner;
		public DarkTrait Trait;
	}
}
