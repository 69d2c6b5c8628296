namespace InGameEvent.UnderworldEvent
{
    /// <summary>
    /// Raised when combat ends (a wave or boss fight is over).
    /// </summary>
    public struct OnCombatEndEvent : IEvent
    {
    }
}
