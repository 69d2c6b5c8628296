using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared yield instructions for coroutines, so waiting does not allocate a new one each time.
/// </summary>
public static class Yields
{
    private static readonly Dictionary<float, WaitForSeconds> Seconds = new();

    public static WaitForSeconds WaitForSeconds(float seconds)
    {
        if (!Seconds.TryGetValue(seconds, out var wait)) Seconds[seconds] = wait = new WaitForSeconds(seconds);
        return wait;
    }
}
