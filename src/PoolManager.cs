using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Pools instances per prefab. Get reuses a released instance (or instantiates one), places it and
/// tells its IPoolSpawn components; Release tells IPoolDespawn, deactivates it and keeps it for the
/// next Get. Objects that did not come from a pool are destroyed on Release.
/// </summary>
public static class PoolManager
{
    private class Pool
    {
        public GameObject Prefab;
        public bool IsPinned;
        public readonly Stack<GameObject> Inactive = new();
    }

    private static readonly Dictionary<GameObject, Pool> Pools = new();
    private static readonly Dictionary<GameObject, Pool> Instances = new();
    private static Transform _root;

    private static Transform Root
    {
        get
        {
            if (_root) return _root;
            _root = new GameObject(nameof(PoolManager)).transform;
            Object.DontDestroyOnLoad(_root.gameObject);
            return _root;
        }
    }

    internal static GameObject GameObjectOf(Object obj) => obj as GameObject ?? (obj as Component)?.gameObject;

    private static Pool PoolOf(GameObject prefab)
    {
        if (!Pools.TryGetValue(prefab, out var pool)) Pools[prefab] = pool = new Pool { Prefab = prefab };
        return pool;
    }

    internal static T As<T>(GameObject instance, T prefab) where T : Object =>
        prefab is GameObject ? instance as T : instance.GetComponent(prefab.GetType()) as T;

    /// <summary>Takes an instance without telling IPoolSpawn yet (NetworkPoolManager spawns it first).</summary>
    internal static GameObject Take(GameObject prefab, Vector3? position, Quaternion? rotation, Transform parent)
    {
        var pool = PoolOf(prefab);
        GameObject instance = null;
        while (pool.Inactive.Count > 0 && !instance) instance = pool.Inactive.Pop();
        if (!instance)
        {
            instance = Object.Instantiate(prefab);
            instance.name = prefab.name;
            Instances[instance] = pool;
        }

        instance.transform.SetParent(parent, false);
        instance.transform.localPosition = prefab.transform.localPosition;
        instance.transform.localRotation = prefab.transform.localRotation;
        instance.transform.localScale = prefab.transform.localScale;
        if (position.HasValue) instance.transform.position = position.Value;
        if (rotation.HasValue) instance.transform.rotation = rotation.Value;
        instance.SetActive(true);
        return instance;
    }

    internal static void NotifySpawned(GameObject instance)
    {
        foreach (var spawn in instance.GetComponentsInChildren<IPoolSpawn>(true)) spawn.OnSpawned();
    }

    private static void NotifyDespawned(GameObject instance)
    {
        foreach (var despawn in instance.GetComponentsInChildren<IPoolDespawn>(true)) despawn.OnDespawned();
    }

    /// <summary>Tells the instance it is despawned and lets go of it, for a caller that destroys it.</summary>
    internal static void Discard(GameObject instance)
    {
        NotifyDespawned(instance);
        Instances.Remove(instance);
    }

    internal static T Spawn<T>(T prefab, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
    {
        var instance = Take(GameObjectOf(prefab), position, rotation, parent);
        NotifySpawned(instance);
        return As(instance, prefab);
    }

    public static T Get<T>(T prefab, Transform parent = null) where T : Object => Spawn(prefab, null, null, parent);

    public static T Get<T>(T prefab, Vector3 position, Transform parent = null) where T : Object =>
        Spawn(prefab, position, null, parent);

    public static T Get<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object =>
        Spawn(prefab, position, rotation, parent);

    /// <summary>True while the object sits released in its pool.</summary>
    public static bool IsPooled<T>(T obj) where T : Object
    {
        var gameObject = GameObjectOf(obj);
        return gameObject && Instances.TryGetValue(gameObject, out var pool) && pool.Inactive.Contains(gameObject);
    }

    public static void Release<T>(T obj) where T : Object
    {
        var gameObject = GameObjectOf(obj);
        if (!gameObject) return;
        if (!Instances.TryGetValue(gameObject, out var pool))
        {
            Object.Destroy(gameObject);
            return;
        }

        if (pool.Inactive.Contains(gameObject)) return;
        NotifyDespawned(gameObject);
        gameObject.SetActive(false);
        gameObject.transform.SetParent(Root, false);
        pool.Inactive.Push(gameObject);
    }

    public static void Release<T>(T obj, float delay) where T : Object => ReleaseAsync(obj, delay).Forget();

    private static async UniTaskVoid ReleaseAsync<T>(T obj, float delay) where T : Object
    {
        await UniTask.Delay(TimeSpan.FromSeconds(delay));
        if (obj) Release(obj);
    }

    /// <summary>
    /// Fills the prefab's pool up to count released instances. Pinned pools keep them through
    /// ClearInactiveObjects.
    /// </summary>
    public static void Preload<T>(T prefab, int count, bool isPinned = false, Type type = null) where T : Object
    {
        var pool = PoolOf(GameObjectOf(prefab));
        pool.IsPinned |= isPinned;
        while (pool.Inactive.Count < count)
        {
            var instance = Object.Instantiate(pool.Prefab, Root);
            instance.name = pool.Prefab.name;
            instance.SetActive(false);
            Instances[instance] = pool;
            pool.Inactive.Push(instance);
        }
    }

    /// <summary>Destroys the released instances of every pool that is not pinned.</summary>
    public static void ClearInactiveObjects()
    {
        foreach (var pool in Pools.Values)
        {
            if (pool.IsPinned) continue;
            while (pool.Inactive.Count > 0)
            {
                var instance = pool.Inactive.Pop();
                Instances.Remove(instance);
                if (instance) Object.Destroy(instance);
            }
        }
    }
}

public static class PoolManagerExtensions
{
    /// <summary>Releases the object (a pooled instance, or a component of one) to its pool.</summary>
    public static void ReturnToPool<T>(this T obj) where T : Object => PoolManager.Release(obj);
}
