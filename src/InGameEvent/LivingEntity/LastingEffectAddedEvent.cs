/*
 * Event payload linking a caster, a target and the LastingEffect involved.
 */
using LastingEffects;

namespace InGameEvent.LivingEntity
{
	public struct LastingEffectAddedEvent : IEvent
	{
		public global::LivingEntity Caster;
		public global::LivingEntity Target;
		public LastingEffect LastingEffect;
	}
}
