using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Random = UnityEngine.Random;

/// <summary>
/// Flag tests on any enum without boxing it (unlike Enum.HasFlag).
/// </summary>
public static class EnumExtensions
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
}
