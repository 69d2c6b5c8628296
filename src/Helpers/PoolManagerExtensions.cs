using UnityEngine;

public static class PoolManagerExtensions
{
    /// <summary>Gives the object back to its pool (through the network pool when it is spawned on the network).</summary>
    public static void ReturnToPool<T>(this T obj) where T : Object => NetworkPoolManager.Release(obj);
}
