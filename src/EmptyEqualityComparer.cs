/*
 * Reports no two values as equal and returns a new hash code on every call, so any two values are
 * treated as distinct.
 */
using System.Collections.Generic;
using Mirror;

public class EmptyEqualityComparer<T> : IEqualityComparer<T>
{
    public static IEqualityComparer<bool> Default => new EmptyEqualityComparer<bool>();

    public bool Equals(T x, T y)
    {
        return false;
    }

    private static int _hashCounter;

    public int GetHashCode(T obj)
    {
        return _hashCounter++;
    }
}
