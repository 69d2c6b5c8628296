using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Random = UnityEngine.Random;

/// <summary>
/// Flag tests on any enum without boxing it (unlike Enum.HasFlag), called as extensions or statically.
/// </summary>
public static class FlagExtensionsGenerated
{
    private static ulong Bits<T>(T value) where T : unmanaged, Enum => Unsafe.SizeOf<T>() switch
    {
        1 => Unsafe.As<T, byte>(ref value),
        2 => Unsafe.As<T, ushort>(ref value),
        4 => Unsafe.As<T, uint>(ref value),
        _ => Unsafe.As<T, ulong>(ref value),
    };

    /// <summary>Every bit of flag is set in value.</summary>
    public static bool HasFlagNonAlloc<T>(this T value, T flag) where T : unmanaged, Enum => (Bits(value) & Bits(flag)) == Bits(flag);

    /// <summary>At least one bit of flag is set in value.</summary>
    public static bool HasAnyFlag<T>(this T value, T flag) where T : unmanaged, Enum => (Bits(value) & Bits(flag)) != 0;
}

public static class CollectionExtensions
{
    /// <summary>A random element, or default when there is none.</summary>
    public static T RandomPick<T>(this IEnumerable<T> source)
    {
        var list = source as IList<T> ?? source.ToList();
        return list.Count == 0 ? default : list[Random.Range(0, list.Count)];
    }

    /// <summary>A random element of a ZLinq query, or default when there is none.</summary>
    public static T RandomPick<TEnumerator, T>(this ZLinq.ValueEnumerable<TEnumerator, T> source)
        where TEnumerator : struct, ZLinq.IValueEnumerator<T>, allows ref struct
        => ZLinq.ValueEnumerableExtensions.ToArray(source).RandomPick();

    /// <summary>Appends every element of a ZLinq query.</summary>
    public static void AddRange<TEnumerator, T>(this List<T> list, ZLinq.ValueEnumerable<TEnumerator, T> source)
        where TEnumerator : struct, ZLinq.IValueEnumerator<T>, allows ref struct
    {
        list.AddRange(ZLinq.ValueEnumerableExtensions.ToArray(source));
    }

    /// <summary>The value under key, added as a new one first when missing.</summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out var value))
            dictionary[key] = value = new TValue();
        return value;
    }

    /// <summary>Shuffles the list in place (Fisher-Yates).</summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        for (var i = list.Count - 1; i > 0; i--)
        {
            var j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}

public static class StringExtensions
{
    /// <summary>string.Format with this string as the format.</summary>
    public static string Format(this string format, params object[] args) => string.Format(format, args);

    /// <summary>The text of this language key in the current language.</summary>
    public static string Text(this string key) => LanguageManager.Text(key);

    /// <summary>Puts value in place of every "{name}".</summary>
    public static string ReplaceBraceText(this string text, string name, string value) => text.Replace("{" + name + "}", value);
}

public static class FloatExtensions
{
    /// <summary>Maps a 0..1 value into the range min..max.</summary>
    public static void Normalize(this ref float value, ref float min, ref float max) => value = Mathf.LerpUnclamped(min, max, value);

    /// <summary>The whole part of the value as text, e.g. 12.7 gives "12".</summary>
    public static string ToIntString(this float value) => ((int)value).ToString();
}

public static class TransformExtensions
{
    public static void SetPosZ(this Transform transform, float z)
    {
        var position = transform.position;
        position.z = z;
        transform.position = position;
    }

    public static void SetLocalPosX(this Transform transform, float x)
    {
        var position = transform.localPosition;
        position.x = x;
        transform.localPosition = position;
    }

    public static void SetLocalPosY(this Transform transform, float y)
    {
        var position = transform.localPosition;
        position.y = y;
        transform.localPosition = position;
    }

    /// <summary>Turns the transform about z so that its right (x) axis points at the target.</summary>
    public static void LookAt2D(this Transform transform, Vector2 target)
    {
        var direction = target - (Vector2)transform.position;
        transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
    }
}

public static class EventTriggerExtensions
{
    /// <summary>Calls the action on every event of the type the trigger receives.</summary>
    public static void BindAction(this EventTrigger trigger, EventTriggerType type, UnityAction<BaseEventData> action)
    {
        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(action);
        trigger.triggers.Add(entry);
    }
}

public static class ValueExtensions
{
    /// <summary>+1 when value equals positive, else -1 (a facing flag as a sign).</summary>
    public static int ToResult(this bool value, bool positive = true) => value == positive ? 1 : -1;

    /// <summary>A percent number as a fraction (50 gives 0.5).</summary>
    public static float Percent2Float(this float percent) => percent / 100f;

    /// <summary>The number with one decimal place.</summary>
    public static string ToF1(this float value) => value.ToString("F1");

    public static TimeSpan AsSeconds(this float seconds) => TimeSpan.FromSeconds(seconds);
}
