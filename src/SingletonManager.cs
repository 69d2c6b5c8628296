using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Gives a networked singleton the lifetime its [SingletonLifeTime] asks for, as MonoSingleton does
/// for its own: Scene (default) dies with its scene, Network survives scene loads until the first
/// load after the network has stopped, Application lives for the whole run.
/// </summary>
public static class SingletonManager
{
    public static void Register<T>(T instance) where T : Component
    {
        if (instance == null) return;
        var lifeTime = typeof(T).GetCustomAttribute<SingletonLifeTimeAttribute>()?.LifeTime ?? LifeTime.Scene;
        if (lifeTime == LifeTime.Scene) return;

        var gameObject = instance.gameObject;
        Object.DontDestroyOnLoad(gameObject);
        if (lifeTime != LifeTime.Network) return;

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!gameObject)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                return;
            }
            if (NetworkClient.active || NetworkServer.active) return;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Object.Destroy(gameObject);
        }

        SceneManager.sceneLoaded += OnSceneLoaded;
    }
}
