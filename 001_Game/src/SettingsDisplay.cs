using UnityEngine;

/// <summary>
/// Display options kept in PlayerPrefs: the frame-rate readout (FrameRateReadout) and the
/// frame-rate cap (Application.targetFrameRate). A Set changes the value at once; Commit writes it
/// to disk.
/// </summary>
public static class SettingsDisplay
{
    private const string ShowFpsKey = "settings_show_fps";
    private const string TargetFpsKey = "settings_target_fps";

    private const int DefaultTargetFps = 60;

    public static bool ShowFps => PlayerPrefs.GetInt(ShowFpsKey, 0) == 1;

    public static int TargetFps => PlayerPrefs.GetInt(TargetFpsKey, DefaultTargetFps);

    /// <summary>The caps the settings screen steps through, lowest first.</summary>
    public static int[] AvailableFrameRates() => new[] { 30, 60, 120 };

    public static void SetShowFps(bool show)
    {
        PlayerPrefs.SetInt(ShowFpsKey, show ? 1 : 0);
    }

    public static void SetTargetFps(int fps)
    {
        PlayerPrefs.SetInt(TargetFpsKey, fps);
        Application.targetFrameRate = fps;
    }

    /// <summary>The saved cap holds from the first frame.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplyAtBoot() => Application.targetFrameRate = TargetFps;

    public static void Commit()
    {
        PlayerPrefs.Save();
    }
}
