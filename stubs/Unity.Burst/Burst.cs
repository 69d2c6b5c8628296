// Stand-in for Unity.Burst: the compile attribute (no effect) and the compiler's options.
using System;

namespace Unity.Burst
{
    public enum FloatPrecision { Standard, High, Medium, Low }

    public enum FloatMode { Default, Strict, Deterministic, Fast }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public FloatPrecision FloatPrecision { get; set; }
        public FloatMode FloatMode { get; set; }
    }

    /// <summary>
    /// Empty here; Burst's real options carry settings such as EnableBurstCompilation.
    /// </summary>
    public sealed class BurstCompilerOptions { }

    public static class BurstCompiler
    {
        public static readonly BurstCompilerOptions Options = new();
    }
}
