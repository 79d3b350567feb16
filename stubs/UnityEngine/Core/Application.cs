// Stand-in for Unity's Application: version, data path (GAME_DATA_DIR), platform, frame rate, Quit and the log event.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, Android = 11, IPhonePlayer = 8, WebGLPlayer = 17 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static Assembly gameAssembly;

        public static string version
        {
            get
            {
                var asm = gameAssembly ?? Assembly.GetEntryAssembly();
                var info = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (info != null && info.IndexOf('+') >= 0) info = info.Substring(0, info.IndexOf('+'));
                return info ?? asm?.GetName().Version?.ToString() ?? "0.0.0";
            }
        }

        public static string buildGUID => (gameAssembly ?? Assembly.GetEntryAssembly())?.ManifestModule.ModuleVersionId.ToString("N") ?? "";

        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "game-data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        /// <summary>
        /// Always Linux in this stub, whatever machine runs it, where Unity reports the platform
        /// the player is running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static bool isPlaying => true;
        /// <summary>The frame loop's rate (Time's frame length and the host's pacing follow it); -1 or 0 is the default 60.</summary>
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            StandIn.Engine.RequestQuit(exitCode);
        }

        /// <summary>
        /// Only logs the address in this stub; Unity opens it in the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) => StandIn.Engine.Log?.Invoke("[open url] " + url);

        internal static void ClearHandlers() => logMessageReceived = null;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }


    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless the engine sets them, unlike Unity, which reports the real
        /// window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }
}
