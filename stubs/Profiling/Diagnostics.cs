// Stand-in for Unity.Profiling, UnityEngine.CrashReportHandler and the engine namespaces that src/ only imports (Assertions, Bindings, TextCore.Text, UIElements, Experimental.Rendering.Universal).
using System;
using System.Collections.Generic;

namespace Unity.Profiling
{
    /// <summary>
    /// Holds a profiler attribute and crash-report settings, keeps user metadata in a dictionary
    /// where a null value removes the key, and declares empty classes so that imported namespaces
    /// exist.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class IgnoredByDeepProfilerAttribute : Attribute { }
}

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        static readonly Dictionary<string, string> s_Metadata = new();

        public static bool enableCaptureExceptions { get; set; } = true;
        public static uint logBufferSize { get; set; } = 10;
        public static string GetUserMetadata(string key) => s_Metadata.TryGetValue(key, out var v) ? v : null;
        public static void SetUserMetadata(string key, string value) { if (value == null) s_Metadata.Remove(key); else s_Metadata[key] = value; }
    }
}

namespace UnityEngine.Assertions { internal static class ImportedByModules { } }
namespace UnityEngine.Bindings { internal static class ImportedByModules { } }
namespace UnityEngine.TextCore.Text { internal static class ImportedByModules { } }
namespace UnityEngine.UIElements { internal static class ImportedByModules { } }
namespace UnityEngine.Experimental.Rendering.Universal { internal static class ImportedByModules { } }
