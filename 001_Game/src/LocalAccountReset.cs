using UnityEngine;

/// <summary>
/// "Reset Account" — wipes ALL locally persisted progress so you can play the tutorial and
/// Hunts from a brand-new account on the SAME device (for testing). PlayerPrefs is stored
/// per package-name / iOS bundle ID, so a dev build and the store build otherwise share
/// progress.
///
/// Deliberately NOT a generic "delete this one key" helper: the only caller-facing
/// API is the nuclear ResetAll(). If you need one key, use PlayerPrefs directly.
///
/// Caller MUST return to the main menu afterwards: every game manager caches these
/// prefs in memory and won't notice the wipe until it next reads from scratch.
/// </summary>
public static class LocalAccountReset
{
    /// <summary>
    /// Upper bound on bag slot indices probed per item type; keys at or above this index survive a
    /// wipe.
    /// </summary>
    private const int MaxBagSlots = 20;
    /// <summary>
    /// Upper bound on stat slot indices probed for the statXP, pActivity, pFracBuf and pManual
    /// keys; higher indices are left untouched.
    /// </summary>
    private const int MaxStatSlots = 16;

    /// <summary>
    /// Holds the Application.version last seen by this install; its presence marks that the version
    /// check has already run on this build.
    /// </summary>
    private const string DataVersionKey = "edge_local_data_version";

    /// <summary>
    /// The caller-facing entry point always takes the full path, tutorial included.
    /// </summary>
    public static int ResetAll() => ResetAll(fullAccountReset: true);

    /// <param name="fullAccountReset">
    /// true  = the "Reset Account" path: also replays the tutorial, clears its grant
    ///         counters and the parked-upload snapshot — a brand-new account.
    /// false = the automatic post-update wipe ([RuntimeInitializeOnLoadMethod] below):
    ///         must NOT touch tutorial state. Progression keys (quests, bag, currencies)
    ///         are cleared on purpose — see that method.
    /// </param>
    public static int ResetAll(bool fullAccountReset)
    {
        // Counts only keys that existed, so a second wipe in a row returns 0.
        int deleted = 0;
        void Del(string key)
        {
            // HasKey guard keeps the count honest; DeleteKey on an absent key would not change the
            // count.
            if (PlayerPrefs.HasKey(key)) { PlayerPrefs.DeleteKey(key); deleted++; }
        }

        // Complete state wipe: also replays the tutorial + clears its one-shot grant
        // markers and the "never show this again" flag. Skipped on the post-update wipe:
        // a user who already played must not be dragged back through the tutorial by a
        // game update they never asked for.
        if (fullAccountReset)
        {
            TutorialState.ResetForReplay();
            TutorialState.ResetGrantCounters();
            Del("tutorial_offer_count");
            Del("tutorial_offer_never");

            // The run parked for upload belongs to the old account — a Reset Account
            // must not resurrect it on the next login.
            RunSaveManager.ClearParkedSnapshot();
        }

        // Quest timeline cursor.
        Del("quest_proving_state");

        // Bag / inventory. Normal, mega-charged (mc) and cursed-charge (cc) balances are
        // separate persisted keys.
        foreach (ShopItemType s in System.Enum.GetValues(typeof(ShopItemType)))
        {
            // Enumerates every ShopItemType value, so a new enum member is covered without editing
            // this list.
            Del($"inv_{s}");
            Del($"inv_mc_{s}");
            Del($"inv_cc_{s}");
            Del($"quest_{s}");
            Del($"inv_hub_{s}");
            for (int i = 0; i < MaxBagSlots; i++)
            {
                Del($"inv_bag_{i}_{s}");
                // Typed slots use the numeric enum value, e.g. the type with value 3, slot 5 gives
                // "bag_t3_5".
                Del($"bag_t{(int)s}_{i}");
                Del($"bagCount_t{(int)s}_{i}");
            }
        }
        // Untyped slot keys are cleared alongside the typed ones.
        for (int i = 0; i < MaxBagSlots; i++) { Del($"bag_{i}"); Del($"bagCount_{i}"); }
        foreach (QuestSampleType q in System.Enum.GetValues(typeof(QuestSampleType))) Del($"quest_{q}");
        Del("pet_slot_type");
        Del("bag_slot_type");

        // Meta progression (cores + unclaimed MC).
        foreach (string k in new[] { "meta_creditedLevel", "meta_checkpointWave", "meta_cores",
            "meta_enemiesKilled", "meta_highestWave", "meta_gold", "meta_mcPending",
            "meta_mcCreditedToday", "meta_mcDailyCap", "meta_mcVaultCap",
            "meta_mcCreditedTodayDate", "meta_mcLastReleaseAt",
            "meta_totalMcEarned", "meta_totalMcSpent", "meta_totalMcConverted",
            "meta_totalCcorePaid", "meta_totalCcoreSpent" }) Del(k);

        // Level stat points ("Points" badge) + stat XP.
        foreach (string k in new[] { "pSTR", "pVIT", "pSPD", "pDEX", "pINT", "pPER", "pDEF", "pEVA",
            "pFAVOR", "pUnspent", "pTotalLevels", "pAtkSlots", "pPerkSlots",
            "pManualPER", "pLUCK", "pDODGE" }) Del(k);
        // Indices 0 to MaxStatSlots - 1, i.e. 0 to 15.
        for (int i = 0; i < MaxStatSlots; i++)
        {
            Del($"statXP_{i}"); Del($"statXPLv_{i}");
            Del($"pActivity_{i}"); Del($"pFracBuf_{i}"); Del($"pManual_{i}");
        }

        // Companions.
        Del("pet_orby_level"); Del("pet_orby_xp"); Del("pet_sprout_level"); Del("pet_sprout_xp");
        Del("edgesurvive_equipped_skin"); Del("ybot_owned_local");

        // In-progress run + on-disk save. Cleared on EVERY wipe, deliberately, so the old
        // player's open run isn't handed to whoever plays on this device next.
        Del("EdgeRunSnapshot"); Del("EdgeRunSnapshotSig"); Del("EdgeSaveState");
        Del("EdgeSaveTimer");

        // Gem-use clock.
        Del("statGemLastUseUtcTicks");

        // Deletions only hit disk on Save; without it a crash or kill before the next save could
        // bring the old keys back.
        PlayerPrefs.Save();
        Debug.Log($"[LocalAccountReset] wiped {deleted} local keys (+ tutorial state).");
        return deleted;
    }

    /// <summary>
    /// Install-path wipe, checked on EVERY launch: does nothing once this install is on
    /// this build, wipes on the first launch of a different one — update, cache-clear,
    /// reinstall.
    ///
    /// Wipes PROGRESSION but not the tutorial: someone who already finished it must not
    /// be dragged back through it because an update landed. First launch after install
    /// counts too (marker key absent).
    ///
    /// Timing: BeforeSceneLoad runs before the first scene's Awake, so no game manager
    /// has cached the prefs yet.
    ///
    /// Deliberately a LOCAL heuristic (version string vs a prefs marker): a server
    /// round-trip must never be a precondition for clearing local data.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void WipeOnVersionChange()
    {
        // A null version becomes empty, which matches the default of an absent marker, so a
        // null-version build with no marker wipes nothing.
        string version = Application.version ?? "";
        string seen = PlayerPrefs.GetString(DataVersionKey, "");
        // Same build as last launch: nothing to do, and this runs on every launch.
        if (seen == version) return;

        // Reached on both fresh install (seen empty) and an update. Park whatever the
        // previous build left on disk for upload before the wipe clears it.
        RunSaveManager.ParkSnapshotForUpload();

        // Passes false so tutorial state and the parked snapshot survive the wipe.
        int wiped = ResetAll(fullAccountReset: false);
        // Written only after the wipe, so if the wipe throws, the next launch retries it.
        PlayerPrefs.SetString(DataVersionKey, version);
        PlayerPrefs.Save();
        string from = string.IsNullOrEmpty(seen) ? "(none)" : seen;
        Debug.Log($"[LocalAccountReset] update wipe: local data version {from} -> {version}; " +
                  $"cleared {wiped} keys.");
    }
}
