// Stand-in for UnityEngine.Debug: log calls go to Application.logMessageReceived; drawing is a no-op.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static string Text(object message) => message?.ToString() ?? "Null";
        /// <summary>
        /// This is always true here, while Unity gives false in release player builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        public static void Log(object message) => Application.Report(Text(message), "", LogType.Log);
        /// <summary>
        /// The context object is ignored here and in every overload below that takes one, while
        /// Unity uses it to point at that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Report(Text(message), "", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Report(Text(message), "", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Application.Report(exception == null ? "Null" : $"{exception.GetType().Name}: {exception.Message}", exception?.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogAssertion(object message) => Application.Report(Text(message), "", LogType.Assert);

        public static void Assert(bool condition) { if (!condition) Application.Report("Assertion failed", "", LogType.Assert); }
        public static void Assert(bool condition, object message) { if (!condition) Application.Report(Text(message), "", LogType.Assert); }
        public static void Assert(bool condition, string message) { if (!condition) Application.Report(message, "", LogType.Assert); }
        public static void Assert(bool condition, object message, Object context) => Assert(condition, message);
        public static void Assert(bool condition, Object context) => Assert(condition);
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Application.Report(string.Format(format, args), "", LogType.Assert); }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        /// <summary>
        /// This does nothing, unlike Unity, which pauses the editor.
        /// </summary>
        public static void Break() { }
    }
}
