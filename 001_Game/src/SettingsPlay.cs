using UnityEngine;

/// <summary>
/// Gameplay options kept in PlayerPrefs. AutoLevelUp makes the level-up screen take a random card
/// without showing. A Set changes the value at once; Commit writes it to disk.
/// </summary>
public static class SettingsPlay
{
    private const string AutoLevelUpKey = "settings_auto_level_up";

    public static bool AutoLevelUp => PlayerPrefs.GetInt(AutoLevelUpKey, 0) == 1;

    public static void SetAutoLevelUp(bool on)
    {
        PlayerPrefs.SetInt(AutoLevelUpKey, on ? 1 : 0);
    }

    public static void Commit()
    {
        PlayerPrefs.Save();
    }
}
