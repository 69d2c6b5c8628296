using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// PoolManager for networked objects: Get takes a pooled instance and spawns it on the server
/// (optionally owned by a client connection), Release unspawns it and returns it to its pool.
/// </summary>
public static class NetworkPoolManager
{
    private static T Spawn<T>(T prefab, NetworkConnectionToClient owner, Vector3? position, Quaternion? rotation,
        Transform parent) where T : Object
    {
        var prefabObject = prefab as GameObject ?? ((Component)(Object)prefab).gameObject;
        var instance = PoolManager.Take(prefabObject, position, rotation, parent);
        if (NetworkServer.active) NetworkServer.Spawn(instance, owner);
        PoolManager.NotifySpawned(instance);
        return prefab is GameObject ? instance as T : instance.GetComponent(prefab.GetType()) as T;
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
        var gameObject = obj as GameObject ?? (obj as Component)?.gameObject;
        if (!gameObject || PoolManager.IsPooled(gameObject)) return;
        var identity = gameObject.GetComponent<NetworkIdentity>();
        if (!NetworkServer.active || !identity || identity.netId == 0)
        {
            PoolManager.Release(gameObject);
            return;
        }

        // A spawned object cannot be unspawned for reuse here (the network stand-in has no UnSpawn),
        // so it is told it is despawned and then destroyed on every client.
        PoolManager.NotifyDespawned(gameObject);
        NetworkServer.Destroy(gameObject);
    }
}
