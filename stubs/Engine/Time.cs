// Stand-in for UnityEngine.Time: a frame clock advanced by the host, not the wall clock.
namespace UnityEngine
{
    public static class Time
    {
        private static float scale = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedUnscaledTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// Equals deltaTime in this stub, whereas Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeSinceLevelLoad => time - levelLoadedAt;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static bool inFixedTimeStep { get; private set; }
        public static float timeScale { get => scale; set => scale = Mathf.Max(0f, value); }
        private static float levelLoadedAt;

        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            unscaledTime += delta;
            deltaTime = Mathf.Min(delta, maximumDeltaTime) * scale;
            time += deltaTime;
        }
        internal static void AdvanceFixed()
        {
            fixedTime += fixedDeltaTime;
            fixedUnscaledTime += fixedDeltaTime;
        }
        internal static void LevelLoaded() => levelLoadedAt = time;
    }
}
