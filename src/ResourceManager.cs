/*
 * Caches Resources assets by path, with a separate dictionary for each asset type; the non-generic
 * wrapper only forwards to it.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ResourceManager<T> where T : Object
{
    private static readonly Dictionary<string, T> Resources = new();

    public static T Load(string path)
    {
        if (Resources.TryGetValue(path, out T resource))
        {
            return resource;
        }

        resource = UnityEngine.Resources.Load<T>(path);
        // A path that loads nothing is stored as null, so later calls return null without retrying
        // until Clear runs.
        Resources.Add(path, resource);

        return resource;
    }

    public static void Clear()
    {
        Resources.Clear();
    }
}

public static class ResourceManager
{
    public static T Load<T>(string path) where T : Object
    {
        return ResourceManager<T>.Load(path);
    }
}
