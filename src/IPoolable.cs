/// <summary>
/// Told by PoolManager/NetworkPoolManager each time its object is taken from a pool.
/// </summary>
public interface IPoolSpawn
{
    void OnSpawned();
}

/// <summary>
/// Told by PoolManager/NetworkPoolManager each time its object goes back to a pool.
/// </summary>
public interface IPoolDespawn
{
    void OnDespawned();
}

public interface IPoolable : IPoolSpawn, IPoolDespawn
{
}
