using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Progress kept between runs: the MC balance (permanentCores), the credited level, checkpoints,
/// lifetime records and the server's MC/CC daily counters. Everything is saved to PlayerPrefs under
/// the meta_* keys. The server is authoritative: the local values are an optimistic mirror that
/// every progression sync and every server answer overwrites.
/// </summary>
public class MetaProgression : MonoBehaviour
{
    public static MetaProgression Instance { get; private set; }

    // These names are listed in LocalAccountReset; renaming one leaves it behind on a wipe.
    private const string KeyCreditedLevel = "meta_creditedLevel";
    private const string KeyCheckpointWave = "meta_checkpointWave";
    private const string KeyCores = "meta_cores";
    private const string KeyEnemiesKilled = "meta_enemiesKilled";
    private const string KeyHighestWave = "meta_highestWave";
    private const string KeyMcPending = "meta_mcPending";
    private const string KeyMcCreditedToday = "meta_mcCreditedToday";
    private const string KeyMcCreditedTodayDate = "meta_mcCreditedTodayDate";
    private const string KeyMcDailyCap = "meta_mcDailyCap";
    private const string KeyTotalMcEarned = "meta_totalMcEarned";
    private const string KeyTotalMcSpent = "meta_totalMcSpent";
    private const string KeyTotalMcConverted = "meta_totalMcConverted";

    // GameBalanceConfig's defaults, used when no config asset is loaded.
    private const int DefaultCheckpointWaveInterval = 10;
    private const float DefaultExtractPointPercent = 1f;
    private const float DefaultDeathPointPercent = 0.2f;
    private const float DefaultDeathCoreCreditPercent = 0.5f;
    private const int DefaultLevelPointDoubleInterval = 5;
    private static readonly int[] DefaultConsumableStackCurveLevels = { 40, 60, 80 };

    /// <summary>
    /// Fires with the new value whenever the credited level changes, by a run end or a server sync.
    /// </summary>
    public event Action<int> OnCreditedLevelChanged;

    public int creditedLevel => _creditedLevel;
    public long permanentCores => _permanentCores;
    public int highestCheckpointWave => _highestCheckpointWave;
    public int highestWaveReached => _highestWaveReached;
    public int lifetimeEnemiesKilled => _lifetimeEnemiesKilled;
    public long mcPendingBalance => _mcPendingBalance;
    public long mcCreditedToday => _mcCreditedToday;
    public long mcDailyCap => _mcDailyCap;
    public long ccCreditedTodayDust => _ccCreditedTodayDust;
    public long ccDailyCapDust => _ccDailyCapDust;
    public int statGemFreeResetsRemaining => _statGemFreeResetsRemaining;
    public long statGemNextCostMc => _statGemNextCostMc;

    private int _creditedLevel;
    private long _permanentCores;
    private int _highestCheckpointWave;
    private int _highestWaveReached;
    private int _lifetimeEnemiesKilled;
    private long _mcPendingBalance;
    private long _mcCreditedToday;
    private string _mcCreditedTodayDate = "";
    private long _mcDailyCap;
    private long _totalMcEarned;
    private long _totalMcSpent;
    private long _totalMcConverted;
    // The CC counters, the stat gem offer and the owned skins come only from the server and are
    // not saved locally.
    private long _ccCreditedTodayDust;
    private long _ccDailyCapDust;
    private int _statGemFreeResetsRemaining;
    private long _statGemNextCostMc;
    private readonly HashSet<string> ownedSkins = new HashSet<string>();

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            Load();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // ---- Run end ----

    /// <summary>
    /// An extraction keeps every core and credits every new level.
    /// </summary>
    public RunEndResult ProcessExtraction(int cores, int level)
    {
        float pointPercent = GameBalanceConfig.Instance != null
            ? GameBalanceConfig.Instance.extractPointPercent : DefaultExtractPointPercent;
        return ProcessRunEnd(true, cores, cores, level, pointPercent);
    }

    /// <summary>
    /// A death keeps deathCoreCreditPercent of the cores, rounded up (15 cores at 50% keep 8), and
    /// credits deathPointPercent of the new levels, rounded down.
    /// </summary>
    public RunEndResult ProcessDeath(int cores, int level)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float corePercent = cfg != null ? cfg.deathCoreCreditPercent : DefaultDeathCoreCreditPercent;
        float pointPercent = cfg != null ? cfg.deathPointPercent : DefaultDeathPointPercent;
        int kept = Mathf.CeilToInt(cores * corePercent);
        return ProcessRunEnd(false, cores, kept, level, pointPercent);
    }

    /// <summary>
    /// A run starts at level 1, so reaching level L gives L - 1 new levels. The credited share of
    /// them raises the credited level. Stat points are 1 per new level, 2 on every
    /// levelPointDoubleInterval-th level, scaled by the same share.
    /// </summary>
    private RunEndResult ProcessRunEnd(bool wasExtraction, int cores, int kept, int level, float percent)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int doubleInterval = cfg != null ? cfg.levelPointDoubleInterval : DefaultLevelPointDoubleInterval;

        int newLevels = Mathf.Max(0, level - 1);
        int basePoints = 0;
        for (int runLevel = 2; runLevel <= level; runLevel++)
            basePoints += (doubleInterval > 0 && runLevel % doubleInterval == 0) ? 2 : 1;

        int levelsCredited = Mathf.FloorToInt(newLevels * percent);
        int points = Mathf.FloorToInt(basePoints * percent);

        RunEndResult result = new RunEndResult
        {
            wasExtraction = wasExtraction,
            coresEarned = cores,
            coresKept = kept,
            coresLost = cores - kept,
            newLevelsReached = newLevels,
            levelsCredited = levelsCredited,
            levelsLost = newLevels - levelsCredited,
            pointsAwarded = points,
            newCreditedLevel = _creditedLevel + levelsCredited,
        };

        _permanentCores += kept;
        _totalMcEarned += kept;
        Save();
        SetCreditedLevel(result.newCreditedLevel);
        return result;
    }

    public void RecordRunEnd(int kills, int wave)
    {
        _lifetimeEnemiesKilled += kills;
        _highestWaveReached = Mathf.Max(_highestWaveReached, wave);
        Save();
    }

    // ---- Checkpoints ----

    public bool IsCheckpointWave(int wave)
    {
        int interval = GameBalanceConfig.Instance != null
            ? GameBalanceConfig.Instance.checkpointWaveInterval : DefaultCheckpointWaveInterval;
        return interval > 0 && wave > 0 && wave % interval == 0;
    }

    /// <summary>
    /// Saves the wave as a checkpoint when it lands on the interval and is higher than the best
    /// one so far. Returns whether it was saved.
    /// </summary>
    public bool TrySaveCheckpoint(int wave)
    {
        if (!IsCheckpointWave(wave) || wave <= _highestCheckpointWave) return false;
        _highestCheckpointWave = wave;
        Save();
        return true;
    }

    // ---- Consumables ----

    /// <summary>
    /// 1 below the first threshold of consumableStackCurveLevels, plus 1 for each threshold the
    /// credited level has reached.
    /// </summary>
    public int GetConsumableMaxStack()
    {
        int[] thresholds = GameBalanceConfig.Instance != null && GameBalanceConfig.Instance.consumableStackCurveLevels != null
            ? GameBalanceConfig.Instance.consumableStackCurveLevels : DefaultConsumableStackCurveLevels;
        int stack = 1;
        foreach (int threshold in thresholds)
        {
            if (_creditedLevel >= threshold) stack++;
        }
        return stack;
    }

    // ---- Skins ----

    public bool IsSkinOwned(string skinId)
    {
        return !string.IsNullOrEmpty(skinId) && ownedSkins.Contains(skinId);
    }

    /// <summary>
    /// Marks a skin owned right after a purchase, before the next sync brings the server's list.
    /// </summary>
    public void ApplyLocalSkinUnlock(string skinId)
    {
        if (!string.IsNullOrEmpty(skinId)) ownedSkins.Add(skinId);
    }

    // ---- Server answers ----

    public void OverrideFromServer(SupabaseClient.ProgressionResult p)
    {
        if (p == null) return;

        _permanentCores = p.total_mc_balance;
        _totalMcEarned = p.total_mc_earned;
        _totalMcSpent = p.total_mc_spent;
        _totalMcConverted = p.total_mc_converted;
        _mcPendingBalance = p.mc_pending_balance;
        _mcCreditedToday = p.mc_credited_today;
        _mcCreditedTodayDate = p.mc_credited_today_date ?? "";
        _ccCreditedTodayDust = p.cc_credited_today_dust;
        _ccDailyCapDust = p.cc_daily_cap_dust;
        _statGemFreeResetsRemaining = p.stat_gem_free_resets_remaining;
        _statGemNextCostMc = p.stat_gem_next_cost_mc;
        _highestCheckpointWave = p.highest_checkpoint_wave;

        ownedSkins.Clear();
        if (p.owned_skins != null)
        {
            foreach (string skin in p.owned_skins)
            {
                if (!string.IsNullOrEmpty(skin)) ownedSkins.Add(skin);
            }
        }

        Save();
        SetCreditedLevel(p.credited_level);
    }

    /// <summary>
    /// Stamps the MC totals a submit-extract answer reports. The balance itself is left to the
    /// progression refresh that follows the submit.
    /// </summary>
    public void ApplyExtractResult(SupabaseClient.SubmitExtractResult result)
    {
        if (result == null) return;
        _mcPendingBalance = result.mc_pending_balance_after;
        _mcCreditedToday = result.credited_today;
        _mcCreditedTodayDate = UtcToday();
        // Server revisions that predate the cap fields answer 0; the known cap is kept then.
        if (result.daily_cap > 0) _mcDailyCap = result.daily_cap;
        Save();
    }

    public void ApplyServerMcBalance(long newBalance)
    {
        _permanentCores = newBalance;
        Save();
    }

    public void ApplyMcSpend(long debited, long newBalance)
    {
        _totalMcSpent += debited;
        _permanentCores = newBalance;
        Save();
    }

    /// <summary>
    /// The converted CC counts toward today's CC credit, in dust (1 CC = 1,000,000 dust).
    /// </summary>
    public void ApplyConversion(long mcDebited, float ccAmount, long newMcBalance)
    {
        _totalMcConverted += mcDebited;
        _ccCreditedTodayDust += (long)Math.Round(ccAmount * 1_000_000.0);
        _permanentCores = newMcBalance;
        Save();
    }

    // ---- Persistence ----

    private void SetCreditedLevel(int level)
    {
        if (level == _creditedLevel) return;
        _creditedLevel = level;
        PlayerPrefs.SetInt(KeyCreditedLevel, _creditedLevel);
        PlayerPrefs.Save();
        OnCreditedLevelChanged?.Invoke(_creditedLevel);
    }

    private void Load()
    {
        _creditedLevel = PlayerPrefs.GetInt(KeyCreditedLevel, 0);
        _highestCheckpointWave = PlayerPrefs.GetInt(KeyCheckpointWave, 0);
        _highestWaveReached = PlayerPrefs.GetInt(KeyHighestWave, 0);
        _lifetimeEnemiesKilled = PlayerPrefs.GetInt(KeyEnemiesKilled, 0);
        _permanentCores = GetLong(KeyCores);
        _mcPendingBalance = GetLong(KeyMcPending);
        _mcDailyCap = GetLong(KeyMcDailyCap);
        _totalMcEarned = GetLong(KeyTotalMcEarned);
        _totalMcSpent = GetLong(KeyTotalMcSpent);
        _totalMcConverted = GetLong(KeyTotalMcConverted);
        _mcCreditedTodayDate = PlayerPrefs.GetString(KeyMcCreditedTodayDate, "");
        // The daily counter belongs to the UTC day it was stamped on; a new day starts at 0.
        _mcCreditedToday = _mcCreditedTodayDate == UtcToday() ? GetLong(KeyMcCreditedToday) : 0L;
    }

    private void Save()
    {
        PlayerPrefs.SetInt(KeyCreditedLevel, _creditedLevel);
        PlayerPrefs.SetInt(KeyCheckpointWave, _highestCheckpointWave);
        PlayerPrefs.SetInt(KeyHighestWave, _highestWaveReached);
        PlayerPrefs.SetInt(KeyEnemiesKilled, _lifetimeEnemiesKilled);
        SetLong(KeyCores, _permanentCores);
        SetLong(KeyMcPending, _mcPendingBalance);
        SetLong(KeyMcDailyCap, _mcDailyCap);
        SetLong(KeyTotalMcEarned, _totalMcEarned);
        SetLong(KeyTotalMcSpent, _totalMcSpent);
        SetLong(KeyTotalMcConverted, _totalMcConverted);
        SetLong(KeyMcCreditedToday, _mcCreditedToday);
        PlayerPrefs.SetString(KeyMcCreditedTodayDate, _mcCreditedTodayDate);
        PlayerPrefs.Save();
    }

    // PlayerPrefs holds no 64-bit integers, so MC amounts are kept as invariant strings.
    private static long GetLong(string key)
    {
        long value;
        return long.TryParse(PlayerPrefs.GetString(key, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? value : 0L;
    }

    private static void SetLong(string key, long value)
    {
        PlayerPrefs.SetString(key, value.ToString(CultureInfo.InvariantCulture));
    }

    // The UTC date in the form the server writes mc_credited_today_date.
    private static string UtcToday()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
