/*
 * Event marking the start of combat, with a flag for boss waves that defaults to false.
 */
namespace InGameEvent.UnderworldEvent
{
    public struct OnCombatStartEvent : IEvent
    {
        public bool isBossWave;
        public OnCombatStartEvent(bool isBossWave = false)
        {
            this.isBossWave = isBossWave;
        }
    }
}
