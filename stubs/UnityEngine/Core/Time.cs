// Stand-in for Unity's Time: simulated time at Application.targetFrameRate frames a second (60 unless set), scaled by timeScale.
namespace UnityEngine
{
    public static class Time
    {
        internal static float FrameSeconds => Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;
        internal static bool inFixedStep;
        internal static float scaledTime, unscaledTimeValue, fixedTimeValue, lastDelta;
        internal static int frames;
        static float scale = 1f;

        public static float time => inFixedStep ? fixedTimeValue : scaledTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : lastDelta;
        public static float unscaledTime => unscaledTimeValue;
        public static float unscaledDeltaTime => FrameSeconds;
        /// <summary>
        /// Simulated unscaled time, so it stays fixed within a frame, unlike Unity's, which reads
        /// the real clock on each call.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTimeValue;
        public static float fixedTime => fixedTimeValue;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => frames;
        public static bool inFixedTimeStep => inFixedStep;
        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }

        internal static void Reset()
        {
            scaledTime = unscaledTimeValue = fixedTimeValue = lastDelta = 0f;
            frames = 0;
            scale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
