using Unity.Burst;
using UnityEngine;

/// <summary>
/// Reading BurstCompiler.Options once, right after assemblies load, keeps Burst referenced so its
/// code is not stripped from the build.
/// </summary>
internal static class BurstCodeStripping
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    private static void Initialize()
    {
        // Another option is to touch BurstCompilerOptions but you don't even have to do that, just accessing BurstCompiler.Options will do the trick for you:
        BurstCompilerOptions options = BurstCompiler.Options;
    }
}
