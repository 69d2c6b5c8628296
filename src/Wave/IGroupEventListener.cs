namespace Wave
{
    /// <summary>
    /// Something spawned by a wave that reacts when an event is raised for its spawn group.
    /// </summary>
    public interface IGroupEventListener
    {
        void OnGroupEvent(SpawnPosition.GroupData group);
    }
}
