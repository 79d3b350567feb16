using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The tutorial's progress, kept in PlayerPrefs so it survives a restart: the done flag, the step
/// a tour can resume from, the replay-practice flag, how many real stat grants each lesson has
/// handed out, and the server's view of the tutorial (done, free potion claimed).
/// </summary>
public static class TutorialState
{
    private const string DoneKey = "tutorial_done";
    private const string SavedStepKey = "tutorial_saved_step";
    private const string ReplayPracticeKey = "tutorial_replay_practice";
    private const string GrantCountsKey = "tutorial_grant_counts";
    private const string ServerDoneKey = "tutorial_server_done";
    private const string PotionClaimedKey = "tutorial_potion_claimed";

    public static bool IsComplete => PlayerPrefs.GetInt(DoneKey, 0) == 1;

    public static void MarkComplete()
    {
        PlayerPrefs.SetInt(DoneKey, 1);
        // A finished tour leaves nothing to resume.
        PlayerPrefs.DeleteKey(SavedStepKey);
        PlayerPrefs.Save();
    }

    public static bool ReplayPractice
    {
        get => PlayerPrefs.GetInt(ReplayPracticeKey, 0) == 1;
        set
        {
            PlayerPrefs.SetInt(ReplayPracticeKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static bool HasSavedStep => !string.IsNullOrEmpty(SavedStepId);

    public static string SavedStepId => PlayerPrefs.GetString(SavedStepKey, "");

    public static void SaveStep(string stepId)
    {
        PlayerPrefs.SetString(SavedStepKey, stepId);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Makes the tour playable from the top again. The grant counters stay, so a replay cannot
    /// hand out the same real stat levels twice.
    /// </summary>
    public static void ResetForReplay()
    {
        PlayerPrefs.DeleteKey(DoneKey);
        PlayerPrefs.DeleteKey(SavedStepKey);
        PlayerPrefs.DeleteKey(ReplayPracticeKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Real grants are for a wallet going through the tutorial for the first time. A wallet the
    /// server already counts as done, or one whose tutorial contract was already cleared, got them
    /// before (perhaps on another device, where the local counters don't reach).
    /// </summary>
    public static bool RealGrantsAllowed => PlayerPrefs.GetInt(ServerDoneKey, 0) == 0 && !ReplayPractice;

    public static int GrantCount(string key)
    {
        return ReadGrantCounts().TryGetValue(key, out int count) ? count : 0;
    }

    public static void NoteGrant(string key)
    {
        Dictionary<string, int> counts = ReadGrantCounts();
        counts.TryGetValue(key, out int count);
        counts[key] = count + 1;
        WriteGrantCounts(counts);
    }

    public static void ResetGrantCounters()
    {
        PlayerPrefs.DeleteKey(GrantCountsKey);
        PlayerPrefs.Save();
    }

    public static bool ServerPotionClaimed => PlayerPrefs.GetInt(PotionClaimedKey, 0) == 1;

    /// <summary>The free first potion was just claimed; the server records the same.</summary>
    public static void NotePotionClaimed()
    {
        PlayerPrefs.SetInt(PotionClaimedKey, 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Mirrors the server's tutorial flags after a progression pull. A tutorial the server counts
    /// as done is done here too; a server that says "not done" never clears the local flag.
    /// </summary>
    public static void ApplyServerFlags(bool tutorialDone, bool potionClaimed)
    {
        PlayerPrefs.SetInt(ServerDoneKey, tutorialDone ? 1 : 0);
        if (tutorialDone) PlayerPrefs.SetInt(DoneKey, 1);
        PlayerPrefs.SetInt(PotionClaimedKey, potionClaimed ? 1 : 0);
        PlayerPrefs.Save();
    }

    // The counters live in one key ("eva=1;spd=4"), so a reset clears every lesson's count at
    // once without a list of lesson names.
    private static Dictionary<string, int> ReadGrantCounts()
    {
        var counts = new Dictionary<string, int>();
        string raw = PlayerPrefs.GetString(GrantCountsKey, "");
        foreach (string pair in raw.Split(';'))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            if (int.TryParse(pair.Substring(eq + 1), out int count))
                counts[pair.Substring(0, eq)] = count;
        }
        return counts;
    }

    private static void WriteGrantCounts(Dictionary<string, int> counts)
    {
        var pairs = new List<string>(counts.Count);
        foreach (var kv in counts) pairs.Add(kv.Key + "=" + kv.Value);
        PlayerPrefs.SetString(GrantCountsKey, string.Join(";", pairs));
        PlayerPrefs.Save();
    }
}
