using UnityEngine;

/// <summary>
/// Sound-effect and music volumes (0..1). The live values are what SFXManager and MusicPlayer
/// read; the settings sliders change them as they move, and Commit stores them in PlayerPrefs.
/// </summary>
public static class SettingsAudio
{
    private const string SfxVolumeKey = "settings_sfx_volume";
    private const string MusicVolumeKey = "settings_music_volume";

    // Defaults: effects at full, music at half.
    private const float DefaultSfxVolume = 1f;
    private const float DefaultMusicVolume = 0.5f;

    public static float SfxVolume { get; private set; } = DefaultSfxVolume;
    public static float MusicVolume { get; private set; } = DefaultMusicVolume;

    /// <summary>Makes the saved volumes the live ones (at boot).</summary>
    public static void Apply()
    {
        SfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxVolumeKey, DefaultSfxVolume));
        MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumeKey, DefaultMusicVolume));
    }

    public static void SetSfxVolume(float volume)
    {
        SfxVolume = Mathf.Clamp01(volume);
    }

    public static void SetMusicVolume(float volume)
    {
        MusicVolume = Mathf.Clamp01(volume);
    }

    /// <summary>Stores the live volumes.</summary>
    public static void Commit()
    {
        PlayerPrefs.SetFloat(SfxVolumeKey, SfxVolume);
        PlayerPrefs.SetFloat(MusicVolumeKey, MusicVolume);
        PlayerPrefs.Save();
    }
}
