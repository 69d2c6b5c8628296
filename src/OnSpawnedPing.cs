/// <summary>
/// Sends a ping with the inherited PingHandle settings each time the object is spawned from the
/// pool.
/// </summary>
public class OnSpawnedPing : PingHandle, IPoolSpawn
{
    public void OnSpawned()
    {
        Ping();
    }
}
