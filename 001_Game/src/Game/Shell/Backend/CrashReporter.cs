using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace Game.Shell.Backend
{
    // Sends every error and exception the game logs to the crash endpoint, with the breadcrumbs of
    // Context. Reports are kept sparse: one per distinct error per session, none closer together
    // than a few seconds, and no more than a handful per session, so an error repeating every frame
    // costs one request.
    public static class CrashReporter
    {
        private const float MinSecondsBetweenReports = 5f;
        private const int MaxReportsPerSession = 20;
        private const int TimeoutSeconds = 10;

        [Serializable]
        private class Report
        {
            public string kind;
            public string message;
            public string stackTrace;
            public string appVersion;
            public string buildId;
            public string platform;
            public string occurredAt;
            public CrashContext context;
        }

        // Never null: callers write breadcrumbs without checking, even if Begin never ran.
        public static CrashContext Context { get; private set; } = new CrashContext();

        private static CrashSettings settings;
        private static int mainThreadId;
        private static readonly HashSet<string> reported = new HashSet<string>();
        private static int reportsSent;
        private static float lastReportAt = float.NegativeInfinity;

        public static void Begin(ref CrashSettings crashSettings)
        {
            settings = crashSettings;
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            Context = new CrashContext();
            reported.Clear();
            reportsSent = 0;
            lastReportAt = float.NegativeInfinity;

            Application.logMessageReceived -= OnLogMessage;
            Application.logMessageReceived += OnLogMessage;
        }

        private static void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception) return;

            // Requests and the breadcrumbs belong to the frame thread.
            if (Thread.CurrentThread.ManagedThreadId != mainThreadId)
            {
                MainThreadDispatcher.Enqueue(() => OnLogMessage(condition, stackTrace, type));
                return;
            }

            string signature = type + "|" + condition + "|" + FirstLine(stackTrace);
            if (reported.Contains(signature)) return;
            if (reportsSent >= MaxReportsPerSession) return;
            float now = Time.realtimeSinceStartup;
            if (now - lastReportAt < MinSecondsBetweenReports) return;

            reported.Add(signature);
            reportsSent++;
            lastReportAt = now;

            try
            {
                Send(new Report
                {
                    kind = type == LogType.Exception ? "exception" : "error",
                    message = condition,
                    stackTrace = stackTrace,
                    appVersion = settings.AppVersion,
                    buildId = settings.BuildId,
                    platform = Application.platform.ToString(),
                    occurredAt = DateTime.UtcNow.ToString("o"),
                    context = Context,
                });
            }
            catch (Exception e)
            {
                // This runs inside whoever logged the error; the reporter must never break the caller.
                Debug.LogWarning("[CrashReporter] report not sent: " + e.Message);
            }
        }

        private static void Send(Report report)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(report));
            UnityWebRequest req = new UnityWebRequest(settings.Endpoint, "POST");
            req.uploadHandler = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.timeout = TimeoutSeconds;
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader(settings.TokenHeader, settings.AuthToken);

            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            op.completed += _ =>
            {
                // A warning, not an error: a report that failed must not report itself.
                if (req.result != UnityWebRequest.Result.Success)
                    Debug.LogWarning("[CrashReporter] report not delivered: " + req.error);
                req.Dispose();
            };
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int end = text.IndexOf('\n');
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
