namespace InGameEvent.Game
{
    /// <summary>
    /// Raised when the set of badges changes (one is chosen), so badge effects re-check theirs.
    /// </summary>
    public struct BadgeRefreshEvent : IEvent
    {
    }
}
