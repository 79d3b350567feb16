using System;
using System.Globalization;

/// <summary>
/// Central time handling: read/write UTC and convert to local only at display time.
/// </summary>
public static class TimeUtil
{
    /// <summary>
    /// The Z is a literal, so ToIsoUtc stamps it on any value it is given; callers must pass UTC.
    /// </summary>
    public const string IsoUtcFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
    public const string LocalDateFormat = "MMM d";
    public const string LocalDateTimeFormat = "MMM d h:mmtt";

    /// <summary>Current timestamp as ISO-8601 UTC string (always ends in Z).</summary>
    public static string NowIsoUtc()
    {
        return DateTime.UtcNow.ToString(IsoUtcFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Convert any DateTime to UTC ISO string.</summary>
    public static string ToIsoUtc(DateTime utc)
    {
        return utc.ToString(IsoUtcFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Unix timestamp (seconds since 1970 UTC).</summary>
    public static long NowUnixSeconds()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>Parse server ISO string to local time for display.</summary>
    public static string ToLocalDisplay(string serverUtc, string format = LocalDateTimeFormat)
    {
        // Null or empty input returns an empty string.
        if (string.IsNullOrEmpty(serverUtc))
            return "";

        // AssumeUniversal reads strings without an offset as UTC.
        if (DateTimeOffset.TryParse(
                serverUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var dto))
        {
            var local = dto.ToLocalTime();
            // Invariant culture gives English month names and AM/PM, which are then lowercased,
            // e.g. "Mar 5 3:07pm".
            return local.ToString(format, CultureInfo.InvariantCulture)
                .Replace("AM", "am")
                .Replace("PM", "pm");
        }

        // Unparseable input falls back to its first 10 characters, the date part of an ISO string.
        if (serverUtc.Length >= 10)
            return serverUtc.Substring(0, 10);
        return serverUtc;
    }
}
