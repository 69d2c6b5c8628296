using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// One instance per T. [SingletonLifeTime] decides how long it lives: Scene (default) dies with its
/// scene, Network survives the scene loads of the network session and dies with the first load
/// after the network has stopped, Application lives for the whole run.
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
        if (LifeTime == LifeTime.Network) SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!NetworkClient.active && !NetworkServer.active) Destroy(gameObject);
    }

    protected virtual void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (_instance == this) _instance = null;
    }
}
