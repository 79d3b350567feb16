using Game.Shell.Backend;
using UnityEngine;

namespace EdgeSurvive
{
    // The reporter's whole job starts here, before a single scene exists, so anything a playtester
    // does wrong is caught from the first scene they see.
    public static class CrashReporterBoot
    {
        /// <summary>
        /// BeforeSceneLoad runs after assemblies load, ahead of the first scene's Awake calls.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Begin()
        {
            try
            {
                CrashSettings settings = new CrashSettings(
                    endpoint: "https://crash-reports.example/functions/v1/report-crash",
                    authToken: "YOUR_CRASH_REPORT_TOKEN",
                    appVersion: Application.version,
                    buildId: Application.buildGUID,
                    tokenHeader: "token");

                CrashReporter.Begin(ref settings);
                // This call must come after the reporter starts, because the feed's Awake already
                // writes to CrashReporter.Context.
                CrashContextFeed.Begin();
            }
            catch (System.Exception)
            {
                // A reporter that cannot start must never be the thing that stops the game from starting.
            }
        }
    }
}
