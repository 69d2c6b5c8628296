// Stand-in for UnityEngine.Debug: log calls go to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Application.Report(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Report(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Report(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) => Application.Report(exception?.Message, exception?.StackTrace ?? "", LogType.Exception);
    }
}
