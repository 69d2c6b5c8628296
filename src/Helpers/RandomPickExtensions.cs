using ZLinq;

/// <summary>RandomPick for ZLinq queries, which are not IEnumerable.</summary>
public static class RandomPickExtensions
{
    /// <summary>A random element, or default when there is none.</summary>
    public static T RandomPick<TEnumerator, T>(this ValueEnumerable<TEnumerator, T> source)
        where TEnumerator : struct, IValueEnumerator<T>, allows ref struct
        => source.ToArray().RandomPick();
}
