using UnityEngine;

/// <summary>
/// Supabase project settings. Empty = local-only play.
/// Anon key is public — players can read/write only what your RLS policies allow.
/// </summary>
public static class SupabaseConfig
{
    /// <summary>Project URL → Settings → API → Project URL</summary>
    public const string SUPABASE_URL = "https://your-project.supabase.example";

    /// <summary>Project URL → Settings → API → anon public</summary>
    public const string SUPABASE_ANON_KEY =
        "YOUR_SUPABASE_ANON_KEY";

    /// <summary>
    /// Name of the table that holds player save rows.
    /// </summary>
    public const string PLAYERS_TABLE = "players";

    /// <summary>
    /// True only when both the URL and the key are non-null and non-empty.
    /// </summary>
    public static bool IsConfigured =>
        !string.IsNullOrEmpty(SUPABASE_URL) && !string.IsNullOrEmpty(SUPABASE_ANON_KEY);
}
