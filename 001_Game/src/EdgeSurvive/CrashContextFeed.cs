using Game.Shell.Backend;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EdgeSurvive
{
    // Keeps the crash report honest about WHERE the player was, with a few bytes of state:
    // whatever we forget simply goes out blank.
    //
    // Game states nest inside the scene rather than overwrite it, so a report carries both.
    public sealed class CrashContextFeed : MonoBehaviour
    {
        private const float PushEverySeconds = 1f;

        private const string StateBoot = "boot";
        private const string StateTitle = "title";
        private const string StateMenu = "menu";
        private const string StateRun = "run";
        private const string StateResults = "results";

        private static CrashContextFeed _feed;

        private float _windowSeconds;
        private int _windowFrames;

        public static void Begin()
        {
            // Only the first call creates the feed, so there is never a second sceneLoaded
            // subscriber or a second frame counter.
            if (_feed != null)
            {
                return;
            }

            // The feed is hidden, never saved and kept across scene loads, so it lasts the whole
            // session without showing in the hierarchy.
            GameObject feed = new GameObject("CrashContextFeed") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(feed);
            _feed = feed.AddComponent<CrashContextFeed>();
        }

        public static void NowInTitle() => Now(StateTitle);
        public static void NowInMenu() => Now(StateMenu);
        public static void NowInRun() => Now(StateRun);
        public static void NowInResults() => Now(StateResults);

        /// <summary>
        /// Only the game state changes; the scene already on record is kept.
        /// </summary>
        private static void Now(string gameState) =>
            CrashReporter.Context.NowIn(CrashReporter.Context.Scene, gameState);

        private void Awake()
        {
            // What the log shows when a report arrives during Unity's own boot tasks, which
            // run before the first scene is live.
            CrashReporter.Context.NowIn("", StateBoot);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_feed == this)
            {
                _feed = null;
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The scene is replaced and the game state carried over.
            CrashReporter.Context.NowIn(scene.name, CrashReporter.Context.GameState);
        }

        /// <summary>
        /// Quality levels start at 0, so -1 makes the first poll always push.
        /// </summary>
        private int _tierPushed = -1;

        private void Update()
        {
            _windowFrames++;
            // Unscaled time keeps the window closing while timeScale is 0.
            _windowSeconds += Time.unscaledDeltaTime;
            if (_windowSeconds < PushEverySeconds)
            {
                return;
            }

            CrashContext context = CrashReporter.Context;
            // The window is at least one second, so this never divides by zero; 58 frames over
            // 1.02 s gives about 56.9.
            context.RunningAt(_windowFrames / _windowSeconds);
            _windowFrames = 0;
            _windowSeconds = 0f;

            // Pushed from a poll, for the same reason as the frame rate: nothing else fires
            // when somebody opens Options and turns Quality down.
            int tier = QualitySettings.GetQualityLevel();
            if (tier != _tierPushed)
            {
                context.DrawingAtTier(tier);
                _tierPushed = tier;
            }

            if (context.GameState != StateRun)
            {
                return;
            }

            WaveManager waves = WaveManager.Instance;
            GameManager manager = GameManager.Instance;
            if (waves == null || manager == null)
            {
                return;
            }

            // Time survived goes out in whole seconds: 73.6 rounds to 74.
            context.RunIsAt(waves.CurrentWave, Mathf.RoundToInt(manager.GetTimeAlive()), waves.GetActiveEnemyCount());
        }
    }
}
