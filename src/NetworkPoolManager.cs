using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// PoolManager for networked objects: Get takes a pooled instance and spawns it on the server
/// (optionally owned by a client connection); Release tells it it is despawned and destroys it on
/// every client (the network stand-in has no UnSpawn to keep it for reuse). An object that was
/// never spawned goes back to its pool.
/// </summary>
public static class NetworkPoolManager
{
    private static T Spawn<T>(T prefab, NetworkConnectionToClient owner, Vector3? position, Quaternion? rotation,
        Transform parent) where T : Object
    {
        var instance = PoolManager.Take(PoolManager.GameObjectOf(prefab), position, rotation, parent);
        if (NetworkServer.active) NetworkServer.Spawn(instance, owner);
        PoolManager.NotifySpawned(instance);
        return PoolManager.As(instance, prefab);
    }

    public static T Get<T>(T prefab, Transform parent = null) where T : Object => Spawn(prefab, null, null, null, parent);

    public static T Get<T>(T prefab, NetworkConnectionToClient owner, Transform parent) where T : Object =>
        Spawn(prefab, owner, null, null, parent);

    public static T Get<T>(T prefab, Vector3 position, Transform parent = null) where T : Object =>
        Spawn(prefab, null, position, null, parent);

    public static T Get<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object =>
        Spawn(prefab, null, position, rotation, parent);

    public static T Get<T>(T prefab, NetworkConnectionToClient owner, Vector3 position, Quaternion rotation,
        Transform parent = null) where T : Object => Spawn(prefab, owner, position, rotation, parent);

    /// <summary>Completes once the NetworkManager the pool spawns through is up, so hosting or joining can go on.</summary>
    public static UniTask WaitUntilReady() => UniTask.WaitUntil(() => NetworkManager.singleton);

    public static void Release<T>(T obj) where T : Object
    {
        var gameObject = PoolManager.GameObjectOf(obj);
        if (!gameObject || PoolManager.IsPooled(gameObject)) return;
        var identity = gameObject.GetComponent<NetworkIdentity>();
        if (!NetworkServer.active || !identity || identity.netId == 0)
        {
            PoolManager.Release(gameObject);
            return;
        }

        PoolManager.Discard(gameObject);
        NetworkServer.Destroy(gameObject);
    }
}
