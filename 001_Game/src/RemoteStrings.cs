using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Server-tunable strings and numbers from the public game-config function. The first read
/// starts the fetch; until the values arrive (or when the server is unreachable) every read
/// gets its fallback, so callers that re-read later pick the server value up.
/// </summary>
public static class RemoteStrings
{
    // A failed fetch is retried on a later read, but not more often than this.
    private const float RetryAfterFailureSeconds = 30f;

    private static Dictionary<string, string> values;
    private static bool fetching;
    private static float lastFailureAt = float.NegativeInfinity;

    public static string Get(string key, string fallback)
    {
        EnsureFetched();
        if (values != null && values.TryGetValue(key, out string value)) return value;
        return fallback;
    }

    /// <summary>The config carries numbers as strings; an unparsable value reads as the fallback.</summary>
    public static int GetInt(string key, int fallback)
    {
        string raw = Get(key, null);
        if (raw != null && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            return parsed;
        return fallback;
    }

    private static void EnsureFetched()
    {
        if (values != null || fetching) return;
        if (Time.unscaledTime - lastFailureAt < RetryAfterFailureSeconds) return;
        _ = FetchAsync();
    }

    private static async Task FetchAsync()
    {
        fetching = true;
        Dictionary<string, string> fetched;
        try
        {
            fetched = await SupabaseClient.GetGameConfigAsync();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[RemoteStrings] game-config fetch failed: {e.Message}");
            fetched = null;
        }
        fetching = false;
        // Null is a failed fetch; an empty dictionary is a server with no config, which is kept.
        if (fetched != null)
            values = fetched;
        else
            lastFailureAt = Time.unscaledTime;
    }
}
