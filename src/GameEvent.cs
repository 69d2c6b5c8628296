/*
 * A typed event bus with one static Event<T> per event struct type. The non-generic GameEvent only
 * forwards to GameEvent<T>. When a scene loads in Single mode, every GameEvent<T> that has been
 * used drops all of its subscribers.
 */
using System;
using Scripts.Util;
using UnityEngine.SceneManagement;

public static class GameEvent
{
    public static void Invoke<T>(T e) where T : struct, IEvent
        => GameEvent<T>.Invoke(e);

    public static Unobservable Subscribe<T>(Action<T> action) where T : struct, IEvent
        => GameEvent<T>.Subscribe(action);

    public static void Unsubscribe<T>(Action<T> action) where T : struct, IEvent
        => GameEvent<T>.Unsubscribe(action);
}

public static class GameEvent<T> where T : struct, IEvent
{
    static Event<T> Event { get; }

    /// <summary>
    /// The static constructor runs on the first use of each GameEvent&lt;T&gt;, so only event types
    /// that have been touched hook sceneLoaded.
    /// </summary>
    static GameEvent()
    {
        Event = new Event<T>();

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive scene loads keep the existing subscribers.
        if (mode != LoadSceneMode.Single) return;

        Event.Clear();
    }

    public static void Invoke(T e)
        => Event?.Invoke(e);

    public static Unobservable Subscribe(Action<T> action)
        => Event.Subscribe(action);

    public static void Unsubscribe(Action<T> action)
        => Event.Unsubscribe(action);

    public static void Clear()
        => Event.Clear();
}
