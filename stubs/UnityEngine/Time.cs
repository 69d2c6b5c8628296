// Stand-in for UnityEngine.Time: advanced by EngineDriver a fixed step per frame, so runs repeat exactly.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameStep = 1f / 60f;
        static float s_TimeScale = 1f;

        internal static double s_Time, s_UnscaledTime, s_FixedTime;
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// This is the raw deltaTime here, with no smoothing as in Unity.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = value < 0 ? 0 : value; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Unity reads the real wall clock for this value; here it is the stepped unscaled time and
        /// does not advance within a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => s_UnscaledTime;
        public static float timeSinceLevelLoad => time;
        public static bool inFixedTimeStep { get; internal set; }
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate { get; set; }
    }
}
