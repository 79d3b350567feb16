// Stand-in for the game's fixed server addresses: the setting GAME_URL_MAP (`https://from=http://127.0.0.1:port;…`)
// rewrites the start of any URL it matches, longest match first, so requests reach the stand-ins on this machine.
using System;

namespace UnityEngine.StandIn
{
    public static class UrlMap
    {
        public static string Rewrite(string url)
        {
            string map = Environment.GetEnvironmentVariable("GAME_URL_MAP");
            if (string.IsNullOrEmpty(map) || url == null) return url;
            string from = null, to = null;
            foreach (var entry in map.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                string prefix = entry.Substring(0, eq).Trim();
                if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (from == null || prefix.Length > from.Length))
                {
                    from = prefix;
                    to = entry.Substring(eq + 1).Trim();
                }
            }
            return from == null ? url : to + url.Substring(from.Length);
        }
    }
}
