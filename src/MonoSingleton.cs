using System.Reflection;
using UnityEngine;

/// <summary>
/// One instance per T. [SingletonLifeTime] decides how long it lives: Scene (default) dies with its
/// scene, Network survives scene loads until the client stops, Application lives for the whole run.
/// Asking for Instance when none exists finds one in the scene, or creates one.
/// </summary>
public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _instance;
    public static bool IsExist => _instance != null;

    private static LifeTime LifeTime =>
        typeof(T).GetCustomAttribute<SingletonLifeTimeAttribute>()?.LifeTime ?? LifeTime.Scene;

    public static T Instance
    {
        get
        {
            if (_instance != null) return _instance;
            _instance = FindFirstObjectByType<T>();
            if (_instance == null) _instance = new GameObject(typeof(T).Name).AddComponent<T>();
            return _instance;
        }
    }

    protected virtual void Awake()
    {
        // A second copy (e.g. from reloading the scene of an Application singleton) removes itself.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = (T)this;
        if (LifeTime == LifeTime.Scene) return;
        DontDestroyOnLoad(gameObject);
        if (LifeTime == LifeTime.Network) CustomNetworkManager.OnClientStopEvent += OnNetworkStopped;
    }

    private void OnNetworkStopped()
    {
        CustomNetworkManager.OnClientStopEvent -= OnNetworkStopped;
        if (this != null) Destroy(gameObject);
    }

    protected virtual void OnDestroy()
    {
        CustomNetworkManager.OnClientStopEvent -= OnNetworkStopped;
        if (_instance == this) _instance = null;
    }
}
