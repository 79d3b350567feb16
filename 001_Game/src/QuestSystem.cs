/*
 * Keeps the player's quest and contract state as a singleton Unity component. Server data arrives
 * as one list-contracts snapshot, which ApplyListContractsSnapshot unpacks into caches: the static
 * QUEST_DEFS templates, the player's contracts, rank, samples, shop stock, stat-gem timing and
 * reward rows. RefreshFromServerAsync throttles and shares those fetches, and accept, turn-in,
 * abandon and the death forfeit each call the server and then force a refresh. Gameplay hooks feed
 * per-run counters (proving objectives, family kills, pending samples), which GetProgress combines
 * with the cached server counts. Proving state is stored in PlayerPrefs, overridden by the
 * server's completion flag, and re-checked once a second from Update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Quest and contract state for the player.
///
///   Server-authoritative (mirrored locally for reads):
///     - Contract templates and the player's active contracts (list_contracts).
///     - License rank, G license flag and proving-quest completion.
///     - Sample inventory counts, shop stock, stat gem cooldown,
///       recent completions, boss kill rewards and guild config.
///     - Accept / turn-in / abandon / forfeit go through server calls and
///       are followed by a refresh.
///
///   Client-local:
///     - Proving quest state (PlayerPrefs) and per-run proving progress.
///     - Per-run family kill counts and pending run sample drops.
/// </summary>
public class QuestSystem : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the first live instance and cleared in OnDestroy; Ensure creates one on
    /// demand when none exists.
    /// </summary>
    public static QuestSystem Instance { get; private set; }

    public const int MAX_CONCURRENT = 5;

    // -------------------------------------------------------------
    // Proving Quest objective thresholds
    // -------------------------------------------------------------
    public const int   PROVING_LEVEL_REQUIRED     = 10;
    public const int   PROVING_BOSS_KILLS_REQUIRED = 2;
    /// <summary>
    /// Both the tree's maximum HP and its current HP must reach this value; see NotifyTreeHpChanged
    /// and TryCompleteProvingQuest.
    /// </summary>
    public const float PROVING_TREE_HP_REQUIRED   = 500f;
    public const int   PROVING_CARD_UPGRADES_REQUIRED = 1;

    // -------------------------------------------------------------
    // Server-authoritative state mirrored locally for read only
    // -------------------------------------------------------------
    // Server-set: rank + G license flag. Local cache refreshed from
    // list_contracts response and the explicit claim_g_license call.
    private LicenseRank cachedRank = LicenseRank.None;
    private bool cachedHasGLicense = false;
    // Server-authoritative flag for the tutorial→proving transition.
    // Mirrored from list_contracts; drives sign-up eligibility alongside the
    // local proving state.
    private bool cachedServerProvingComplete = false;
    // Server-authoritative shop inventory state, mirrored from list_contracts.
    private SupabaseClient.ShopStateBlock cachedShopState = null;
    /// <summary>
    /// Set true by the first applied snapshot and never reset, so callers can tell an empty
    /// contract list from one that has not been fetched yet.
    /// </summary>
    private bool everRefreshed = false;

    /// <summary>
    /// PlayerPrefs key holding the ProvingQuestState as an int; it is written only through
    /// SetProvingState.
    /// </summary>
    private const string PREFS_PROVING_STATE = "quest_proving_state";

    // Sample counts from the server's sample_inventory list.
    private Dictionary<QuestSampleType, int> cachedServerSampleCounts
        = new Dictionary<QuestSampleType, int>();

    // Sample drops collected during the current run, not yet reflected in the
    // server counts. Cleared on every refresh and at run reset / death.
    private Dictionary<QuestSampleType, int> pendingRunSamples
        = new Dictionary<QuestSampleType, int>();

    // Read-only cache from list_contracts response.
    private List<ActiveContract> cachedContracts = new List<ActiveContract>();
    /// <summary>
    /// The stat gem cooldown is predicted from the server's clock, not the device clock. The
    /// server's 'now' and the local time it arrived are stored together, so elapsed local time can
    /// be added to the server time. MinValue for the last reset means no cooldown is running.
    /// </summary>
    private DateTime cachedStatGemLastResetUtc = DateTime.MinValue;
    private DateTime cachedStatGemServerNowUtc = DateTime.UtcNow;
    private DateTime cachedStatGemReceivedAtLocal = DateTime.UtcNow;
    /// <summary>
    /// Fallback of 300 seconds, also used whenever the server sends zero or a negative cooldown.
    /// </summary>
    private int cachedStatGemCooldownSeconds = 300;
    private SupabaseClient.RecentCompletedContractRow[] cachedRecentCompleted = Array.Empty<SupabaseClient.RecentCompletedContractRow>();
    private SupabaseClient.BossKillRewardRow[] cachedBossKillRewards = Array.Empty<SupabaseClient.BossKillRewardRow>();

    // Per-run family kill counter.
    private readonly Dictionary<QuestSampleSource, int> runFamilyKills = new Dictionary<QuestSampleSource, int>();

    /// <summary>
    /// Returns 0 for None and for any type the last snapshot did not list, so callers never need a
    /// key check.
    /// </summary>
    public int GetServerSampleCount(QuestSampleType type)
    {
        if (type == QuestSampleType.None) return 0;
        return cachedServerSampleCounts.TryGetValue(type, out var v) ? v : 0;
    }

    public int GetPendingRunSampleCount(QuestSampleType type)
    {
        if (type == QuestSampleType.None) return 0;
        return pendingRunSamples.TryGetValue(type, out var v) ? v : 0;
    }

    /// <summary>
    /// Server count plus this run's unsynced drops. For example, 3 on the server and 2 picked up
    /// this run gives 5, which GetProgress caps at the contract's required count.
    /// </summary>
    public int GetTotalSampleCount(QuestSampleType type)
    {
        return GetServerSampleCount(type) + GetPendingRunSampleCount(type);
    }

    /// <summary>
    /// Non-positive amounts and None are ignored, so pending counts can only grow until cleared;
    /// TryGetValue leaves cur at 0 for a new type.
    /// </summary>
    public void AddPendingRunSample(QuestSampleType type, int amount)
    {
        if (type == QuestSampleType.None || amount <= 0) return;
        pendingRunSamples.TryGetValue(type, out int cur);
        pendingRunSamples[type] = cur + amount;
    }

    /// <summary>
    /// Called from ResetCurrentRunProgress, OnPlayerDeath and every applied snapshot.
    /// </summary>
    public void ClearPendingRunSamples()
    {
        pendingRunSamples.Clear();
    }

    /// <summary>Client prediction remaining; authoritative cooldown is on the server.</summary>
    public float GetStatGemCooldownRemainingSec()
    {
        if (cachedStatGemLastResetUtc == DateTime.MinValue)
            return 0f;
        // Worked example: the snapshot reported server time T and a last reset 100 s before T.
        // Since then 60 s of local time have passed, so the predicted server time is T+60 and 160
        // s have elapsed since the reset. With a 300 s cooldown, 140 s remain; negative results
        // clamp to 0.
        var elapsed = DateTime.UtcNow - cachedStatGemReceivedAtLocal;
        var serverNow = cachedStatGemServerNowUtc + elapsed;
        var since = (serverNow - cachedStatGemLastResetUtc).TotalSeconds;
        var remaining = cachedStatGemCooldownSeconds - since;
        return remaining > 0 ? (float)remaining : 0f;
    }

    // True once the server-mirrored stock snapshot has been received.
    public bool HasServerShopState => cachedShopState != null
        && !string.IsNullOrEmpty(cachedShopState.restock_at);

    // Maps a server item_key ('health_potion', 'hi_potion', 'super_potion',
    // 'mana_magnet', 'pure_water', 'pickaxe', 'orby') to the authoritative
    // stock value. If no shop state has been received yet the caller's
    // fallback is returned.
    public int GetShopStockOrFallback(string serverItemKey, int localMaxFallback)
    {
        // Without a snapshot that carried a restock time, or without a stock block, the caller's
        // local maximum is used instead of a server figure.
        if (!HasServerShopState || cachedShopState.stock == null) return localMaxFallback;
        // Keys must match exactly, including case; any other key also falls back.
        switch (serverItemKey)
        {
            case "health_potion": return cachedShopState.stock.health_potion;
            case "hi_potion":     return cachedShopState.stock.hi_potion;
            case "super_potion":  return cachedShopState.stock.super_potion;
            case "mana_magnet":   return cachedShopState.stock.mana_magnet;
            case "pure_water":    return cachedShopState.stock.pure_water;
            case "pickaxe":       return cachedShopState.stock.pickaxe;
            case "orby":          return cachedShopState.stock.orby;
            default:              return localMaxFallback;
        }
    }

    public DateTime GetServerShopRestockAt()
    {
        // MinValue is the 'unknown' result both when no shop state exists and when the string
        // fails to parse.
        if (cachedShopState == null || string.IsNullOrEmpty(cachedShopState.restock_at))
            return DateTime.MinValue;
        // RoundtripKind keeps the time zone information the string carries instead of treating it
        // as local time.
        if (DateTime.TryParse(cachedShopState.restock_at,
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime t))
            return t;
        return DateTime.MinValue;
    }

    /// <summary>
    /// Raised after each applied snapshot and after a successful sign-up.
    /// </summary>
    public event Action OnContractsChanged;
    // Fires when the local user-visible CC mirror changes.
    public event Action<int> OnLocalCCChanged;
    /// <summary>
    /// Raised by every proving hook that changes run progress, and by SetProvingState.
    /// </summary>
    public event Action OnProvingProgressChanged;
    /// <summary>
    /// Raised on each counted family kill, whether or not the proving quest is active.
    /// </summary>
    public event Action OnRunKillProgressChanged;

    // ---------------------------------------------------------------
    // Proving Quest run-progress tracking
    // ---------------------------------------------------------------
    public struct ProvingProgress
    {
        public bool treeHealed;     // tree HP reached the required value during run
        public int  bossKills;      // boss kills this run
        public bool levelReached;   // level 10 reached during run
        public int  cardUpgrades;   // card upgrades this run
    }

    /// <summary>
    /// Proving Quest state lives with UI flow — global, not per-run.
    /// "NotAccepted" is the fresh-player state.
    /// "Active" means the player accepted the quest, run-progress is tracked.
    /// "Complete" means the quest is done.
    /// </summary>
    public enum ProvingQuestState
    {
        /// <summary>
        /// Stored in PlayerPrefs as the underlying int, so the member order here fixes the
        /// persisted values: NotAccepted 0, Active 1, Complete 2.
        /// </summary>
        NotAccepted,
        Active,
        Complete
    }

    /// <summary>
    /// Held by value, so the hooks mutate this field in place and CurrentRunProgress hands out
    /// copies.
    /// </summary>
    private ProvingProgress runProgress = new ProvingProgress();

    // Cadence target for Update-driven proving-completion probe.
    private float nextProvingHeartbeatTime = 0f;

    /// <summary>Local proving state; reported as Complete once the server says so.</summary>
    public ProvingQuestState ProvingState
    {
        get
        {
            // Reads PlayerPrefs on every access, with NotAccepted as the default. A server-side
            // completion flag wins over any local value, so a stored NotAccepted or Active still
            // reads as Complete once the server flag is set; the stored value itself is not
            // rewritten.
            var state = (ProvingQuestState)PlayerPrefs.GetInt(PREFS_PROVING_STATE, (int)ProvingQuestState.NotAccepted);
            if (cachedServerProvingComplete && state != ProvingQuestState.Complete)
                return ProvingQuestState.Complete;
            return state;
        }
    }

    /// <summary>
    /// Returns a copy of the struct; changing it does not affect the tracked progress.
    /// </summary>
    public ProvingProgress CurrentRunProgress => runProgress;

    public bool ProvingComplete  => ProvingState == ProvingQuestState.Complete;
    public bool ProvingActive     => ProvingState == ProvingQuestState.Active;
    public bool ProvingNotAccepted => ProvingState == ProvingQuestState.NotAccepted;

    /// <summary>
    /// All four objectives must hold at once. For example, tree healed, level reached and one card
    /// upgrade with only one of two boss kills still gives false.
    /// </summary>
    public bool RunProvingObjectivesMet =>
        runProgress.treeHealed &&
        runProgress.bossKills >= PROVING_BOSS_KILLS_REQUIRED &&
        runProgress.levelReached &&
        runProgress.cardUpgrades >= PROVING_CARD_UPGRADES_REQUIRED;

    /// <summary>
    /// Sign-up is offered only after the server records proving completion and before the G license
    /// is held; the local PlayerPrefs state plays no part here.
    /// </summary>
    public bool IsSignUpEligible { get { return cachedServerProvingComplete && !cachedHasGLicense; } }
    public bool ServerProvingComplete { get { return cachedServerProvingComplete; } }

    /// <summary>
    /// Only moves NotAccepted to Active; in any other state, including a server-forced Complete,
    /// the call does nothing. Run progress starts fresh, so objectives met before accepting do not
    /// count.
    /// </summary>
    public void AcceptProvingQuest()
    {
        if (ProvingState != ProvingQuestState.NotAccepted) return;
        SetProvingState(ProvingQuestState.Active);
        runProgress = new ProvingProgress();
    }

    /// <summary>
    /// Clears every per-run counter: proving progress, family kills and pending sample drops. The
    /// proving state itself is left unchanged.
    /// </summary>
    public void ResetCurrentRunProgress()
    {
        runProgress = new ProvingProgress();
        runFamilyKills.Clear();
        ClearPendingRunSamples();
        OnProvingProgressChanged?.Invoke();
    }

    // ---------------------------------------------------------------
    // Proving evaluation hooks
    // ---------------------------------------------------------------

    public void NotifyTreeHpChanged(float currentHp, float maxHp)
    {
        // The ledger sees every HP reading, even when the proving quest is inactive or this
        // objective is already met.
        if (RunLedger.Instance != null) RunLedger.Instance.LogTreeHpObserved(currentHp);
        if (ProvingState != ProvingQuestState.Active) return;
        // Once set, treeHealed stays true for the run, so later damage does not undo the
        // objective.
        if (runProgress.treeHealed) return;
        // Both values must reach the threshold: with max 600 and current 480 nothing changes, and
        // after healing to 520 the flag is set.
        if (maxHp >= PROVING_TREE_HP_REQUIRED && currentHp >= PROVING_TREE_HP_REQUIRED)
        {
            runProgress.treeHealed = true;
            TryCompleteProvingQuest();
            OnProvingProgressChanged?.Invoke();
        }
    }

    /// <summary>
    /// Counts each call while Active with no cap; RunProvingObjectivesMet needs at least two.
    /// </summary>
    public void NotifyBossKilled()
    {
        if (ProvingState != ProvingQuestState.Active) return;
        runProgress.bossKills++;
        TryCompleteProvingQuest();
        OnProvingProgressChanged?.Invoke();
    }

    /// <summary>
    /// Like NotifyBossKilled, counts every call while the proving quest is Active.
    /// </summary>
    public void NotifyCardUpgraded()
    {
        if (ProvingState != ProvingQuestState.Active) return;
        runProgress.cardUpgrades++;
        TryCompleteProvingQuest();
        OnProvingProgressChanged?.Invoke();
    }

    /// <summary>
    /// Sets the flag at most once per run; the call is ignored when the quest is inactive, the
    /// level is already reached, or the level is below 10.
    /// </summary>
    public void OnLevelReached(int level)
    {
        if (ProvingState != ProvingQuestState.Active) return;
        if (runProgress.levelReached) return;
        if (level < PROVING_LEVEL_REQUIRED) return;
        runProgress.levelReached = true;
        TryCompleteProvingQuest();
        OnProvingProgressChanged?.Invoke();
    }

    /// <summary>
    /// Counts kills per family for kill-based contracts regardless of proving state. Enemy types
    /// with no family are dropped without raising the event.
    /// </summary>
    public void NotifyEnemyKilledForQuests(EnemyType typeId)
    {
        var fam = FamilyFromEnemyType(typeId);
        if (fam == QuestSampleSource.None) return;
        runFamilyKills.TryGetValue(fam, out int cur);
        runFamilyKills[fam] = cur + 1;
        OnRunKillProgressChanged?.Invoke();
    }

    /// <summary>
    /// Zero for families with no kills this run, including None.
    /// </summary>
    public int GetRunFamilyKills(QuestSampleSource source)
    {
        return runFamilyKills.TryGetValue(source, out int v) ? v : 0;
    }

    /// <summary>
    /// Several enemy types can share a family: Hunter and Attacker both count as slime kills.
    /// </summary>
    public static QuestSampleSource FamilyFromEnemyType(EnemyType typeId)
    {
        switch (typeId)
        {
            case EnemyType.Hunter:
            case EnemyType.Attacker:
                return QuestSampleSource.SlimeFamily;
            case EnemyType.Splitter:
                return QuestSampleSource.SplitterFamily;
            case EnemyType.Sporekin:
                return QuestSampleSource.SporekinFamily;
            case EnemyType.Boss:
                return QuestSampleSource.BossSlime;
            default:
                return QuestSampleSource.None;
        }
    }

    /// <summary>
    /// Turns a template's enemy_family string into the key used by runFamilyKills. Matching is
    /// exact and case-sensitive; null or unknown strings give None, for which no kills are ever
    /// recorded.
    /// </summary>
    public static QuestSampleSource FamilyFromString(string family)
    {
        switch (family)
        {
            case "slime":    return QuestSampleSource.SlimeFamily;
            case "splitter": return QuestSampleSource.SplitterFamily;
            case "boss":     return QuestSampleSource.BossSlime;
            case "sporekin": return QuestSampleSource.SporekinFamily;
            default:         return QuestSampleSource.None;
        }
    }

    /// <summary>
    /// Plural noun for display; anything not listed, including null and 'slime', reads as 'slimes'.
    /// </summary>
    public static string EnemyFamilyNoun(string family)
    {
        switch (family)
        {
            case "splitter": return "splitters";
            case "boss":     return "bosses";
            case "sporekin": return "sporekin";
            default:         return "slimes";
        }
    }

    /// <summary>
    /// Pulls tree HP and player level straight from their singletons, so objectives are caught even
    /// when the matching hook never fired. It only sets the run flags and raises
    /// OnProvingProgressChanged. It is reached from each hook and from the once-per-second Update
    /// tick.
    /// </summary>
    private void TryCompleteProvingQuest()
    {
        if (ProvingState != ProvingQuestState.Active) return;

        // Re-check tree HP from TreeHealth.Instance (event may have missed if
        // healer fired while we were inactive or on a different scene).
        if (!runProgress.treeHealed && TreeHealth.Instance != null)
        {
            float hp = TreeHealth.Instance.GetCurrentHealth();
            float maxHp = TreeHealth.Instance.GetMaxHealth();
            if (maxHp >= PROVING_TREE_HP_REQUIRED && hp >= PROVING_TREE_HP_REQUIRED)
            {
                runProgress.treeHealed = true;
                OnProvingProgressChanged?.Invoke();
            }
        }

        // The level comes from ExperienceSystem rather than waiting for OnLevelReached, which also
        // covers levels gained before the quest was accepted.
        if (!runProgress.levelReached && ExperienceSystem.Instance != null
            && ExperienceSystem.Instance.CurrentLevel >= PROVING_LEVEL_REQUIRED)
        {
            runProgress.levelReached = true;
            OnProvingProgressChanged?.Invoke();
        }
    }

    /// <summary>
    /// Saves at once so the state is on disk before listeners are notified.
    /// </summary>
    private void SetProvingState(ProvingQuestState state)
    {
        PlayerPrefs.SetInt(PREFS_PROVING_STATE, (int)state);
        PlayerPrefs.Save();
        OnProvingProgressChanged?.Invoke();
    }

    // ---------------------------------------------------------------
    // Queries
    // ---------------------------------------------------------------

    public static QuestDef[] QUEST_DEFS = new QuestDef[0];

    /// <summary>
    /// Scans the player's cached contracts, not the templates, so contracts that are completed but
    /// not yet turned in count as well as active ones.
    /// </summary>
    public bool HasActiveContract(string questId)
    {
        for (int i = 0; i < cachedContracts.Count; i++)
            if (cachedContracts[i].questId == questId) return true;
        return false;
    }

    /// <summary>
    /// Only sample-gathering contracts count here; kill-based contracts are skipped even if their
    /// template names a sample type, as are contracts whose template is missing.
    /// </summary>
    public bool HasActiveContractForSample(QuestSampleType type)
    {
        for (int i = 0; i < cachedContracts.Count; i++)
        {
            var def = GetQuestDef(cachedContracts[i].questId);
            if (def.HasValue && !def.Value.killBased && def.Value.sampleType == type)
                return true;
        }
        return false;
    }

    // A contract the server already reports as completed shows full progress.
    public (int progress, int required, bool met) GetProgress(string questId)
    {
        // Unknown quest ids report (0, 0, false).
        var maybe = GetQuestDef(questId);
        if (!maybe.HasValue) return (0, 0, false);
        var d = maybe.Value;

        // Contract completion is determined by actual gameplay:
        // kill count for kill-based contracts, sample inventory for samples.
        for (int i = 0; i < cachedContracts.Count; i++)
        {
            // Only the first cached row for this id is consulted. If the server marks it
            // completed, progress is full; otherwise the loop stops and live gameplay counts
            // decide.
            if (cachedContracts[i].questId != questId)
                continue;

            if (cachedContracts[i].state != ContractState.Complete)
                break;

            return (d.requiredCount, d.requiredCount, true);
        }

        if (d.killBased)
        {
            // Tutorial contracts count kills from the tutorial run controller, or 0 when no
            // tutorial run is active. Other contracts count this run's kills for the template's
            // family.
            int kills = d.isTutorial
                ? (TutorialRunController.IsActive ? TutorialRunController.Instance.KillCount : 0)
                : GetRunFamilyKills(FamilyFromString(d.enemyFamily));
            // Capped for display: 12 kills against 10 required reports (10, 10, true).
            int capped = Mathf.Min(kills, d.requiredCount);
            return (capped, d.requiredCount, capped >= d.requiredCount);
        }

        // Sample contracts use the server count plus this run's pending drops, capped the same
        // way.
        int p = Mathf.Min(GetTotalSampleCount(d.sampleType), d.requiredCount);
        return (p, d.requiredCount, p >= d.requiredCount);
    }

    /// <summary>
    /// Derived purely from GetProgress, so a contract can read Complete locally before the server
    /// has recorded it.
    /// </summary>
    public ContractState GetState(string questId)
    {
        return GetProgress(questId).met ? ContractState.Complete : ContractState.Active;
    }

    /// <summary>
    /// Linear search by exact id, first match wins. It returns null rather than a default struct,
    /// so callers can tell a missing template apart.
    /// </summary>
    public static QuestDef? GetQuestDef(string questId)
    {
        for (int i = 0; i < QUEST_DEFS.Length; i++)
            if (QUEST_DEFS[i].questId == questId) return QUEST_DEFS[i];
        return null;
    }

    /// <summary>
    /// Builds a fresh list on each call from the current templates, filtered by rank only; locked
    /// templates are still included.
    /// </summary>
    public List<QuestDef> GetAvailableQuests()
    {
        var result = new List<QuestDef>();
        for (int i = 0; i < QUEST_DEFS.Length; i++)
        {
            // Rank gate uses the server-mirrored rank; the server re-checks on accept.
            if (QUEST_DEFS[i].requiredRank > cachedRank) continue;
            result.Add(QUEST_DEFS[i]);
        }
        return result;
    }

    /// <summary>
    /// Both mirror the latest snapshot or sign-up reply; sign-up can change them without a full
    /// refresh.
    /// </summary>
    public LicenseRank CurrentRank => cachedRank;
    public bool HasGLicense => cachedHasGLicense;

    // CC balance comes from WalletManager's cached on-chain dust (6 decimals).
    public int LocalCCBalance =>
        WalletManager.Instance != null
            ? (int)(WalletManager.Instance.CachedCcoreDust / 1_000_000L)
            : 0;

    /// <summary>Expose raw dust amount for callers that need sub-CC precision.</summary>
    public long LocalCCBalanceDust
    {
        get
        {
            // Raw dust, or 0 without a wallet manager. LocalCCBalance divides the same value by
            // 1,000,000 and truncates, so 2,500,000 dust shows as 2 CC.
            if (WalletManager.Instance == null) return 0;
            return WalletManager.Instance.CachedCcoreDust;
        }
    }

    /// <summary>
    /// A read-only view over the live cache. It is cleared and refilled by every snapshot, so
    /// callers should not hold indexes across a refresh.
    /// </summary>
    public IReadOnlyList<ActiveContract> ActiveContracts => cachedContracts;
    public int ActiveCount => cachedContracts.Count;
    public bool EverRefreshed => everRefreshed;

    // Server-side guild config snapshot (payout tax bps). Refreshed on every
    // successful refresh (rides along the list_contracts response). Used by
    // ComputeGuildTaxCC for preview copy.
    public SupabaseClient.GuildConfigSnapshot LastGuildConfig { get; private set; }

    // Guild tax for a given payout, rounded up; defaults to 2000 bps when the
    // server has not supplied a rate.
    public int ComputeGuildTaxCC(int payoutCC)
    {
        // Zero or negative payouts owe no tax.
        if (payoutCC <= 0) return 0;
        int taxBps = LastGuildConfig != null && LastGuildConfig.payout_tax_bps > 0
            ? LastGuildConfig.payout_tax_bps
            : 2000;
        // A rate of 100% or more would make the denominator zero or negative, so such rates yield
        // no tax.
        if (taxBps >= 10000) return 0;
        // The tax is grossed up so that it is the given share of payout plus tax. At 2000 bps a
        // payout of 100 gives 200000/8000 = 25, and 25 of 125 is 20%. A payout of 101 gives 25.25,
        // which the ceiling division turns into 26.
        long numerator = (long)payoutCC * taxBps;
        long denominator = 10000 - taxBps;
        return (int)((numerator + denominator - 1L) / denominator);
    }

    // Recent completions mirrored from the server response.
    public IReadOnlyList<SupabaseClient.RecentCompletedContractRow> RecentCompleted => cachedRecentCompleted;
    public IReadOnlyList<SupabaseClient.BossKillRewardRow> BossKillRewards => cachedBossKillRewards;

    /// <summary>
    /// Waves of zero or below are never awarded, and null rows are skipped. A reward row counts
    /// whether it is finished or still processing, so a wave whose payout is under way already
    /// reports true.
    /// </summary>
    public bool IsBossWaveRewardAwarded(int wave)
    {
        if (wave <= 0) return false;
        for (int i = 0; i < cachedBossKillRewards.Length; i++)
        {
            var row = cachedBossKillRewards[i];
            if (row != null
                && row.wave == wave
                && (row.status == "completed" || row.status == "processing"))
                return true;
        }
        return false;
    }

    // ---------------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------------

    private TreeHealth subscribedTree;
    /// <summary>
    /// Guards against subscribing twice, since both Awake and the polling coroutine call
    /// TrySubscribeWallet.
    /// </summary>
    private bool subscribedWallet;

    /// <summary>
    /// Keeps one instance: a later duplicate destroys its whole GameObject and returns before
    /// touching Instance or subscribing.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        TrySubscribeWallet();
    }

    /// <summary>
    /// Idempotent. When the wallet manager already exists, it subscribes and immediately pushes the
    /// current balance so listeners start with a value.
    /// </summary>
    void TrySubscribeWallet()
    {
        if (subscribedWallet) return;
        if (WalletManager.Instance == null) return;
        WalletManager.Instance.OnCcoreBalanceChanged += HandleWalletCcoreChanged;
        subscribedWallet = true;
        HandleWalletCcoreChanged(WalletManager.Instance.CachedCcoreDust);
    }

    /// <summary>
    /// Polls every half second of real time until the wallet manager appears; Unity's null check on
    /// this ends the loop once the component is destroyed.
    /// </summary>
    System.Collections.IEnumerator SubscribeWalletWhenReady()
    {
        while (!subscribedWallet && this != null)
        {
            TrySubscribeWallet();
            if (subscribedWallet) yield break;
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }

    /// <summary>
    /// Listeners receive the whole-CC figure from LocalCCBalance, recomputed from the wallet's
    /// cached dust.
    /// </summary>
    void HandleWalletCcoreChanged(long dust)
    {
        OnLocalCCChanged?.Invoke(LocalCCBalance);
    }

    /// <summary>
    /// Both subscriptions retry from coroutines because the tree and wallet singletons may be
    /// created after this component.
    /// </summary>
    private void Start()
    {
        StartCoroutine(SubscribeTreeWhenReady());
        StartCoroutine(SubscribeWalletWhenReady());
    }

    /// <summary>
    /// Once the tree appears, it subscribes and at once feeds the tree's current HP through
    /// NotifyTreeHpChanged, so a tree already above the threshold is seen.
    /// </summary>
    private System.Collections.IEnumerator SubscribeTreeWhenReady()
    {
        while (subscribedTree == null && this != null)
        {
            var tree = TreeHealth.Instance;
            if (tree != null)
            {
                tree.OnHealthChanged += HandleTreeHealthChanged;
                subscribedTree = tree;
                NotifyTreeHpChanged(tree.GetCurrentHealth(), tree.GetMaxHealth());
                yield break;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }

    private void HandleTreeHealthChanged(float current, float max)
    {
        NotifyTreeHpChanged(current, max);
    }

    private void Update()
    {
        // Heartbeat for Proving completion. Tree-HP and level chains are event-driven, but
        // if TreeHealth.OnHealthChanged missed the max-HP signal (e.g. heal arrived before the player
        // was actually in a proving-eligible scene) we'd never notice. A 1Hz tick makes completion
        // deterministic without per-frame cost.
        if (ProvingState != ProvingQuestState.Active) return;
        // Uses unscaled time, so the check keeps running while game time is paused or slowed.
        if (Time.unscaledTime < nextProvingHeartbeatTime) return;
        nextProvingHeartbeatTime = Time.unscaledTime + 1f; // 1Hz cadence on unscaledTime
        TryCompleteProvingQuest();
    }

    /// <summary>
    /// Unsubscribes from the exact tree it joined, and from the wallet if it ever subscribed.
    /// Instance is cleared only if it still points here, so destroying a rejected duplicate leaves
    /// the live instance in place.
    /// </summary>
    private void OnDestroy()
    {
        if (subscribedTree != null)
        {
            subscribedTree.OnHealthChanged -= HandleTreeHealthChanged;
        }
        if (subscribedWallet && WalletManager.Instance != null)
            WalletManager.Instance.OnCcoreBalanceChanged -= HandleWalletCcoreChanged;
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Returns the live instance or creates a new GameObject; AddComponent runs Awake, which sets
    /// Instance.
    /// </summary>
    public static QuestSystem Ensure()
    {
        if (Instance != null) return Instance;
        var go = new GameObject("QuestSystem");
        return go.AddComponent<QuestSystem>();
    }

    // -------------------------------------------------------------
    // Refresh — fetch server-authoritative quest/rank/contract state.
    // -------------------------------------------------------------

    private static readonly float LIST_FRESH_SECONDS = 8f;
    /// <summary>
    /// Starts far in the past so the first non-forced refresh always fetches. It is set only after
    /// a successful apply, so failed fetches are not throttled.
    /// </summary>
    private float lastListFetchRealtime = -999f;
    /// <summary>
    /// The shared task for the current non-tutorial fetch; concurrent callers await the same
    /// request instead of starting another.
    /// </summary>
    private Task<bool> listRefreshInFlight;

    public Task<bool> RefreshFromServerAsync(
        bool includeTutorial = false,
        bool force = false)
    {
        // Tutorial fetches bypass both the in-flight sharing and the 8-second throttle, and are
        // not tracked as in flight.
        if (includeTutorial)
            return RefreshFromServerCoreAsync(includeTutorial: true);

        // Checked before force, so a forced refresh during a running fetch gets that fetch's
        // result rather than a new request.
        if (listRefreshInFlight != null && !listRefreshInFlight.IsCompleted)
            return listRefreshInFlight;

        // Within 8 seconds of the last successful fetch, a non-forced call returns true without
        // contacting the server.
        if (!force
            && Time.realtimeSinceStartup - lastListFetchRealtime
                < LIST_FRESH_SECONDS)
        {
            return Task.FromResult(true);
        }

        listRefreshInFlight = RefreshFromServerCoreAsync(includeTutorial: false);
        return listRefreshInFlight;
    }

    private async Task<bool> RefreshFromServerCoreAsync(
        bool includeTutorial)
    {
        SupabaseClient.ListContractsResult snap =
            await SupabaseClient.ListContractsAsync(
                includeTutorial: includeTutorial);
        // Null or not-ok replies leave all caches untouched and return false.
        if (snap == null || !snap.ok) return false;
        ApplyListContractsSnapshot(snap);
        lastListFetchRealtime = Time.realtimeSinceStartup;
        return true;
    }

    // -------------------------------------------------------------
    // Sign-up — one-time G License rank grant.
    // -------------------------------------------------------------
    public async Task<long> SignUpAsync()
    {
        // Returns -1 on failure. On success it updates the G license flag and rank from the reply
        // without a full refresh, then returns the granted dust.
        SupabaseClient.ClaimGLicenseResult resp = await SupabaseClient.ClaimGLicenseAsync();
        if (resp == null || !resp.ok)
            return -1;

        cachedHasGLicense = resp.g_license;
        cachedRank = ParseRank(resp.license_rank);
        OnContractsChanged?.Invoke();

        return resp.grant_dust;
    }

    // -------------------------------------------------------------
    // Accept Contract
    // -------------------------------------------------------------
    public struct TakeOutcome
    {
        public bool   ok;
        public string reason;
        /// <summary>
        /// Copied from the server's auto_completed flag on a successful accept.
        /// </summary>
        public bool autoCompleted;
        /// <summary>
        /// Set only when the server refuses with tutorial_already_completed.
        /// </summary>
        public bool alreadyCompleted;
    }

    /// <summary>
    /// A null reply means the call itself failed. On success the MC balance is applied first, then
    /// a forced refresh completes before the outcome returns, so callers find the new contract in
    /// the cache.
    /// </summary>
    public async Task<TakeOutcome> AcceptContractAsync(string questId)
    {
        SupabaseClient.AcceptContractResult resp = await SupabaseClient.AcceptContractAsync(questId);
        if (resp == null)
        {
            return new TakeOutcome
            {
                ok = false,
                reason = "Server unreachable",
            };
        }

        // MC-fee accepts return the new MC balance; apply it to the local MC
        // mirror right away so the following refresh does not render a stale value.
        if (resp.ok
            && resp.fee_currency == "mc"
            && MetaProgression.Instance != null)
        {
            MetaProgression.Instance.ApplyMcSpend(
                resp.accept_fee_dust, resp.new_mc_balance);
        }

        if (resp.ok)
        {
            // includeTutorial follows the tutorial tour so tutorial contracts are fetched while it
            // runs; force makes sure the throttle cannot skip the refresh.
            await RefreshFromServerAsync(includeTutorial: TutorialManager.IsTourActive, force: true);
            return new TakeOutcome
            {
                ok = true,
                autoCompleted = resp.auto_completed,
            };
        }

        // This refusal gets its own flag and shorter text than AcceptReasonToText gives for the
        // same code.
        if (resp.reason_code == "tutorial_already_completed")
        {
            return new TakeOutcome
            {
                ok = false,
                alreadyCompleted = true,
                reason = "Already cleared.",
            };
        }

        // All other refusals, including unknown codes, are turned into text.
        return new TakeOutcome
        {
            ok = false,
            reason = AcceptReasonToText(resp.reason_code, resp),
        };
    }

    // -------------------------------------------------------------
    // Turn In Contract
    // -------------------------------------------------------------
    public struct TurnInOutcome
    {
        public bool   ok;
        public int    rewardCredited;
        public bool   rewardIsMc;
        /// <summary>
        /// Raw payout dust for CC rewards; 0 for MC rewards.
        /// </summary>
        public long   ccDeltaDust;
        public string reason;
    }

    /// <summary>
    /// The server call needs the row id, so the quest id must be found among cached contracts; a
    /// contract never fetched reports not found without contacting the server.
    /// </summary>
    public async Task<TurnInOutcome> TurnInContractAsync(string questId)
    {
        ActiveContract active = FindActiveContractByKey(questId);
        if (active == null)
            return new TurnInOutcome { ok = false, reason = "Contract not found." };

        SupabaseClient.TurnInContractV3Result resp = await SupabaseClient.TurnInContractV3Async(active.serverId);
        if (resp == null)
            return new TurnInOutcome { ok = false, reason = "Server unreachable" };

        if (resp.ok)
        {
            bool rewardIsMc = resp.reward_currency == "mc";
            // MC payouts are shown as raw amounts clamped to int. CC payouts are converted from
            // dust by integer division, so 5,500,000 dust shows as 5.
            int rewardShown = rewardIsMc
                ? (int)Math.Min(resp.payout_dust, int.MaxValue)
                : (int)(resp.payout_dust / 1_000_000L);

            // MC pays out in-game only. Pull the server's MC balance into the
            // local MC mirror immediately, even if Refresh below races.
            if (rewardIsMc
                && MetaProgression.Instance != null
                && resp.new_mc_balance > 0)
            {
                MetaProgression.Instance.ApplyServerMcBalance(resp.new_mc_balance);
            }

            // Awaited before returning, so the cache reflects the server after the turn-in when
            // the caller redraws.
            await RefreshFromServerAsync(force: true);
            return new TurnInOutcome
            {
                ok             = true,
                rewardCredited = rewardShown,
                rewardIsMc     = rewardIsMc,
                ccDeltaDust    = rewardIsMc ? 0L : resp.payout_dust
            };
        }

        return new TurnInOutcome { ok = false, reason = TurnInReasonToText(resp.reason_code) };
    }

    // -------------------------------------------------------------
    // Abandon Contract
    // -------------------------------------------------------------
    public struct AbandonOutcome
    {
        public bool   ok;
        public string reason;
    }

    /// <summary>
    /// Same lookup and refresh pattern as TurnInContractAsync: the cached row id, the server call,
    /// then a forced refresh on success.
    /// </summary>
    public async Task<AbandonOutcome> AbandonContractAsync(string questId)
    {
        ActiveContract active = FindActiveContractByKey(questId);
        if (active == null)
            return new AbandonOutcome { ok = false, reason = "Contract not active." };

        SupabaseClient.AbandonContractV3Result resp = await SupabaseClient.AbandonContractV3Async(active.serverId);
        if (resp == null)
            return new AbandonOutcome { ok = false, reason = "Server unreachable" };

        if (resp.ok)
        {
            await RefreshFromServerAsync(force: true);
            return new AbandonOutcome { ok = true };
        }

        return new AbandonOutcome { ok = false, reason = AbandonReasonToText(resp.reason_code) };
    }

    /// <summary>
    /// Returns the first cached row for the id, whether it is active or completed.
    /// </summary>
    private ActiveContract FindActiveContractByKey(string questId)
    {
        for (int i = 0; i < cachedContracts.Count; i++)
            if (cachedContracts[i].questId == questId) return cachedContracts[i];
        return null;
    }

    // -------------------------------------------------------------
    // Death
    // -------------------------------------------------------------
    public void OnPlayerDeath()
    {
        // Local run data is cleared synchronously. The forfeit task is not awaited, so
        // OnPlayerDeath returns before the server replies; proving run progress is not reset here.
        ClearPendingRunSamples();
        runFamilyKills.Clear();
        ForfeitOnServerAsync();
    }

    /// <summary>
    /// Any exception is swallowed; a refresh follows only a successful forfeit.
    /// </summary>
    private async Task ForfeitOnServerAsync()
    {
        try
        {
            SupabaseClient.ForfeitContractsResult result = await SupabaseClient.ForfeitActiveContractsAsync();
            if (result != null && result.ok)
                await RefreshFromServerAsync(force: true);
        }
        catch (Exception)
        {
            // ignore — client already reset local run state
        }
    }

    // -------------------------------------------------------------
    // Server refresh helpers
    // -------------------------------------------------------------
    private void ApplyListContractsSnapshot(SupabaseClient.ListContractsResult snap)
    {
        // Templates go first, so GetQuestDef, which is used while building the contract rows
        // below, resolves against this snapshot. A missing template list empties QUEST_DEFS rather
        // than keeping the old templates.
        if (snap.contracts != null)
        {
            QUEST_DEFS = new QuestDef[snap.contracts.Length];
            for (int i = 0; i < snap.contracts.Length; i++)
                QUEST_DEFS[i] = TemplateToQuestDef(snap.contracts[i]);
        }
        else
        {
            QUEST_DEFS = new QuestDef[0];
        }

        // The contract cache is rebuilt from scratch, so rows absent from the snapshot disappear.
        cachedContracts.Clear();
        if (snap.player_contracts != null)
        {
            for (int i = 0; i < snap.player_contracts.Length; i++)
            {
                SupabaseClient.PlayerContractRow pc = snap.player_contracts[i];
                // A state of 'completed' in any letter case maps to Complete; every other string,
                // including null, reads as Active.
                cachedContracts.Add(new ActiveContract
                {
                    questId     = pc.contract_key,
                    state       = string.Equals(pc.state, "completed", StringComparison.OrdinalIgnoreCase)
                        ? ContractState.Complete
                        : ContractState.Active,
                    lastProgress = ComputeProgressFromInventory(pc.contract_key),
                    takenAt     = pc.accepted_at,
                    serverId    = pc.id
                });
            }
        }

        // Without a player block, rank, license and proving flags keep their previous values.
        if (snap.player != null)
        {
            cachedHasGLicense = snap.player.has_g_license;
            cachedRank = ParseRank(snap.player.license_rank);
            cachedServerProvingComplete = snap.player.proving_quest_complete;
            // A locally stored Complete is reset to NotAccepted when the server shows neither
            // proving completion nor a G license, so a local Complete survives only alongside the
            // server flag or a held license.
            if (!cachedServerProvingComplete
                && !cachedHasGLicense
                && PlayerPrefs.GetInt(PREFS_PROVING_STATE, (int)ProvingQuestState.NotAccepted)
                   == (int)ProvingQuestState.Complete)
                SetProvingState(ProvingQuestState.NotAccepted);
        }

        // Sample counts are rebuilt from scratch. Rows with a null or empty item id, or an id the
        // inventory key map does not recognise, are skipped; a repeated item keeps the last row's
        // count.
        cachedServerSampleCounts.Clear();
        if (snap.sample_inventory != null)
        {
            for (int i = 0; i < snap.sample_inventory.Length; i++)
            {
                SupabaseClient.SampleInventoryRow row = snap.sample_inventory[i];
                if (row == null || string.IsNullOrEmpty(row.item_id))
                    continue;
                QuestSampleType type = InventoryKeys.QuestSampleFromServerKey(row.item_id);
                if (type != QuestSampleType.None)
                    cachedServerSampleCounts[type] = row.count;
            }
        }
        ClearPendingRunSamples();

        // Clearing family kills here means a refresh in the middle of a run restarts kill progress
        // for non-tutorial kill-based contracts.
        runFamilyKills.Clear();

        // A missing stat_gem block keeps the previous cooldown prediction intact.
        if (snap.stat_gem != null)
        {
            // Stamped here so the prediction measures local time elapsed since this reply arrived.
            cachedStatGemReceivedAtLocal = DateTime.UtcNow;
            cachedStatGemCooldownSeconds = snap.stat_gem.cooldown_seconds > 0
                ? snap.stat_gem.cooldown_seconds : 300;
            if (DateTime.TryParse(snap.stat_gem.server_now,
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out DateTime srvNow))
                cachedStatGemServerNowUtc = srvNow;
            // An empty last reset clears the cooldown to MinValue; an unparsable one keeps the
            // previous value.
            if (string.IsNullOrEmpty(snap.stat_gem.last_reset_at))
            {
                cachedStatGemLastResetUtc = DateTime.MinValue;
            }
            else if (DateTime.TryParse(snap.stat_gem.last_reset_at,
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out DateTime lrAt))
            {
                cachedStatGemLastResetUtc = lrAt;
            }
        }

        // Null arrays become empty ones, so the public views never return null.
        cachedRecentCompleted = snap.recent_completed
            ?? Array.Empty<SupabaseClient.RecentCompletedContractRow>();
        cachedBossKillRewards = snap.boss_kill_rewards
            ?? Array.Empty<SupabaseClient.BossKillRewardRow>();

        // May be null, in which case HasServerShopState is false and stock lookups fall back.
        cachedShopState = snap.shop_state;

        LastGuildConfig = snap.guild_config;

        everRefreshed = true;
        // The wallet refresh is started but not awaited, so the CC event below carries the balance
        // cached before it finishes.
        if (WalletManager.Instance != null)
            WalletManager.Instance.RefreshCcoreBalanceAsync();
        OnLocalCCChanged?.Invoke(LocalCCBalance);
        OnContractsChanged?.Invoke();
    }

    /// <summary>
    /// Caps the server count of a template's sample at the required count; unknown templates give
    /// 0. The method is static, so it reads counts through Instance, which gives 0 when no instance
    /// exists.
    /// </summary>
    private static int ComputeProgressFromInventory(string contractKey)
    {
        QuestDef? def = GetQuestDef(contractKey);
        if (!def.HasValue) return 0;
        int have = Instance != null ? Instance.GetServerSampleCount(def.Value.sampleType) : 0;
        return Mathf.Min(have, def.Value.requiredCount);
    }

    /// <summary>
    /// Converts a server template into a QuestDef. Dust amounts become whole CC by dividing by
    /// 1,000,000, while MC amounts are kept raw and clamped to int.
    /// </summary>
    private static QuestDef TemplateToQuestDef(SupabaseClient.ContractTemplateRow t)
    {
        QuestSampleType sample = SampleTypeFromArtKey(t.subject_art_key);

        // This key is kill-based even without a kill_count objective. Otherwise the first non-null
        // kill_count objective makes a template kill-based and supplies its enemy family.
        bool killBased = t.contract_key == "slime_culling_tutorial";
        string enemyFamily = "";
        if (t.objectives != null)
        {
            for (int i = 0; i < t.objectives.Length; i++)
            {
                SupabaseClient.ContractObjectiveRow obj = t.objectives[i];
                if (obj == null) continue;
                if (obj.kind == "kill_count")
                {
                    killBased = true;
                    enemyFamily = obj.enemy_family ?? "";
                    break;
                }
            }
        }

        // Templates that pay in MC zero out the CC fields and vice versa. For example, a CC
        // template with accept_fee_dust 3,000,000 gives costCC 3 and costMC 0.
        bool paysMc = t.reward_currency == "mc";

        // The display name falls back to the key, the required count is floored at 0 and the drop
        // chance is clamped to 0..1.
        return new QuestDef
        {
            questId       = t.contract_key,
            displayName   = string.IsNullOrEmpty(t.display_name) ? t.contract_key : t.display_name,
            requiredRank  = ParseRank(t.required_rank),
            sampleType    = sample,
            requiredCount = Mathf.Max(0, t.required_count),
            dropChance    = Mathf.Clamp01(t.sample_drop_chance),
            costCC        = paysMc ? 0 : (int)(t.accept_fee_dust / 1_000_000L),
            rewardCC      = paysMc ? 0 : (int)(t.payout_dust / 1_000_000L),
            costMC        = paysMc ? (int)Math.Min(t.accept_fee_dust, int.MaxValue) : 0,
            rewardMC      = paysMc ? (int)Math.Min(t.payout_dust, int.MaxValue) : 0,
            displayColor  = ColorForSample(sample),
            loreBlurb     = t.lore_blurb ?? "",
            subjectArtKey = t.subject_art_key ?? "",
            isLocked      = t.is_locked,
            killBased     = killBased,
            enemyFamily   = enemyFamily,
            paysMc        = paysMc,
            isTutorial    = t.is_tutorial_only,
        };
    }

    /// <summary>
    /// The sample type comes from the template's art key, matched exactly. Other keys mean no
    /// sample, which also makes ColorForSample return white.
    /// </summary>
    private static QuestSampleType SampleTypeFromArtKey(string artKey)
    {
        if (string.IsNullOrEmpty(artKey)) return QuestSampleType.None;
        switch (artKey)
        {
            case "SlimeContract":     return QuestSampleType.SlimeSample;
            case "SplitterContract":  return QuestSampleType.SplitterSample;
            case "BossSlimeContract": return QuestSampleType.BossSlimeSample;
            case "RedDragonContract": return QuestSampleType.DragonScale;
            case "SporekinContract":  return QuestSampleType.SporekinSample;
            default:                  return QuestSampleType.None;
        }
    }

    private static Color ColorForSample(QuestSampleType type)
    {
        switch (type)
        {
            case QuestSampleType.SlimeSample:     return new Color(0.95f, 0.30f, 0.30f);
            case QuestSampleType.SplitterSample:  return new Color(0.30f, 0.85f, 0.40f);
            case QuestSampleType.BossSlimeSample: return new Color(0.30f, 0.55f, 0.95f);
            case QuestSampleType.SporekinSample:  return new Color(0.74f, 0.56f, 1.00f);
            case QuestSampleType.DragonScale:     return new Color(1.00f, 0.32f, 0.18f);
            default:                              return Color.white;
        }
    }

    /// <summary>
    /// Case-insensitive, so 'SS' and 'ss' both map to SS; empty, null or unknown ranks give None.
    /// </summary>
    private static LicenseRank ParseRank(string s)
    {
        if (string.IsNullOrEmpty(s)) return LicenseRank.None;
        switch (s.ToLowerInvariant())
        {
            case "g":  return LicenseRank.G;
            case "f":  return LicenseRank.F;
            case "e":  return LicenseRank.E;
            case "d":  return LicenseRank.D;
            case "c":  return LicenseRank.C;
            case "b":  return LicenseRank.B;
            case "a":  return LicenseRank.A;
            case "s":  return LicenseRank.S;
            case "ss": return LicenseRank.SS;
            default:   return LicenseRank.None;
        }
    }

    // -------------------------------------------------------------
    // Server reason-code → user-visible text mapping.
    // -------------------------------------------------------------
    private static string AcceptReasonToText(string code, SupabaseClient.AcceptContractResult r)
    {
        // Unknown codes are shown raw, and an empty code gives 'Failed.'; the turn-in and abandon
        // mappers use the same fallback.
        switch (code)
        {
            case "g_license_required":   return "G License required.";
            // Falls back to '?' when the reply does not name the rank needed.
            case "rank_required":        return "Need rank " + (string.IsNullOrEmpty(r.need_rank) ? "?" : r.need_rank) + ".";
            case "weekly_cap":           return "Weekly contract cap reached.";
            case "treasury_low":         return "Guild treasury fully committed for today.";
            case "insufficient_cc":      return "Insufficient CC.";
            case "insufficient_mc":      return "Not enough MC.";
            case "already_active":       return "Already accepted.";
            case "tutorial_already_completed": return "Already cleared. This is a one-time contract.";
            case "contract_locked":      return "Contract locked.";
            case "contract_retired":     return "Contract no longer offered.";
            case "unknown_contract":     return "Unknown contract.";
            case "player_not_found":     return "Player record missing.";
            case "bad_request":          return "Bad request.";
            case "on_chain_pull_failed": return "Couldn't reach Solana. Your CC is safe; please try again.";
            case "rollback_failed_after_pull_refused": return "On-chain transfer failed and the rollback also failed. Queued for review.";
            case "account_banned":       return "Account is banned. Contact support.";
            default:                     return string.IsNullOrEmpty(code) ? "Failed." : code;
        }
    }

    /// <summary>
    /// Text for turn-in refusals; codes not listed pass through unchanged.
    /// </summary>
    private static string TurnInReasonToText(string code)
    {
        switch (code)
        {
            case "contract_not_found":    return "Contract not found.";
            case "not_completed":         return "Not yet complete.";
            case "bad_request":           return "Bad request.";
            case "on_chain_mint_failed":  return "Couldn't reach Solana. Your reward is reserved; please try again.";
            case "rollback_failed_after_mint_refused": return "On-chain reward mint failed and the rollback also failed. Queued for review.";
            case "account_banned":        return "Account is banned. Contact support.";
            default:                      return string.IsNullOrEmpty(code) ? "Failed." : code;
        }
    }

    /// <summary>
    /// Text for abandon refusals, with the same fallback for unlisted or empty codes.
    /// </summary>
    private static string AbandonReasonToText(string code)
    {
        switch (code)
        {
            case "contract_not_found": return "Contract not found.";
            case "not_active":         return "Contract not active.";
            case "bad_request":        return "Bad request.";
            case "account_banned":     return "Account is banned. Contact support.";
            default:                   return string.IsNullOrEmpty(code) ? "Failed." : code;
        }
    }
}
