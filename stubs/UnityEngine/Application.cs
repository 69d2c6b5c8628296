// Stand-in for UnityEngine.Application: play state, quitting and the log callback.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying { get; internal set; }
        public static bool isQuitRequested { get; internal set; }

        public static void Quit()
        {
            if (isQuitRequested) return;
            isQuitRequested = true;
            quitting?.Invoke();
        }

        internal static void Report(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
