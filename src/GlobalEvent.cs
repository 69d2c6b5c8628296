/*
 * Two event channels. The first is four plain C# events, each with a matching raise method. The
 * second is typed GlobalEvent<T> buses, reached through the generic forwarding methods. A
 * Single-mode scene load clears only the four plain events. GlobalEvent<T> subscribers are never
 * cleared by scene changes; they stay until Unsubscribe or Clear is called.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Scripts.Util;

public class GlobalEvent
{
    /// <summary>
    /// BeforeSceneLoad runs the hook before the first scene finishes loading, so that first Single
    /// load already triggers the reset.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Initialize()
    {
        // 씬 로드 시점에 구독 state 만 정리한다. 실제 Event 인스턴스는 각 GlobalEvent<T>
        // 정적 필드로 유지되며, Clear()만 필요할 때 호출하면 된다.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single) return;

        // Assigning null from inside the declaring class removes every handler of the event at
        // once.
        OnExplosionEvent = null;
        OnApplyLastingEffectEvent = null;
        OnRemoveLastingEffectEvent = null;
        OnSpawnedLivingEntityEvent = null;
    }

    public static event Action<Player, Vector2, float, float> OnExplosionEvent;
    public static void ExplosionEvent(Player player, Vector2 position, float size, float damage)
    {
        // Arguments are passed through unchanged in the order player, position, size, damage. With
        // no subscribers, nothing happens.
        OnExplosionEvent?.Invoke(player, position, size, damage);
    }

    public static event Action<LivingEntity, LastingEffects.LastingEffect> OnApplyLastingEffectEvent;
    public static void ApplyLastingEffectEvent(LivingEntity livingEntity,
        LastingEffects.LastingEffect lastingEffect)
    {
        OnApplyLastingEffectEvent?.Invoke(livingEntity, lastingEffect);
    }

    public static event Action<LivingEntity, LastingEffects.LastingEffect> OnRemoveLastingEffectEvent;
    public static void RemoveLastingEffectEvent(LivingEntity livingEntity,
        LastingEffects.LastingEffect lastingEffect)
    {
        OnRemoveLastingEffectEvent?.Invoke(livingEntity, lastingEffect);
    }


    public static event Action<LivingEntity> OnSpawnedLivingEntityEvent;
    /// <summary>
    /// Despite its On prefix, this method raises OnSpawnedLivingEntityEvent rather than handling
    /// it.
    /// </summary>
    public static void OnSpawnedLivingEntity(LivingEntity entity)
    {
        OnSpawnedLivingEntityEvent?.Invoke(entity);
    }

    public static void Invoke<T>(T e) where T : struct, IEvent
        => GlobalEvent<T>.Invoke(e);

    public static Unobservable Subscribe<T>(Action<T> action) where T : struct, IEvent
        => GlobalEvent<T>.Subscribe(action);

    public static void Unsubscribe<T>(Action<T> action) where T : struct, IEvent
        => GlobalEvent<T>.Unsubscribe(action);
}

/// <summary>
/// Unlike GameEvent&lt;T&gt;, this bus has no sceneLoaded hook.
/// </summary>
public static class GlobalEvent<T> where T : struct, IEvent
{
    /// <summary>
    /// The property initializer creates the Event&lt;T&gt; on first use of each closed type.
    /// </summary>
    static Event<T> Event { get; } = new Event<T>();

    public static void Invoke(T e)
        => Event.Invoke(e);

    public static Unobservable Subscribe(Action<T> action)
        => Event.Subscribe(action);

    public static void Unsubscribe(Action<T> action)
        => Event.Unsubscribe(action);

    public static void Clear()
        => Event.Clear();
}
