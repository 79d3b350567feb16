using System;
using UnityEngine;

public class ExperienceSystem : MonoBehaviour
{
    [Header("Level Progression")]
    [SerializeField] private int currentLevel = 1;
    [SerializeField] private int currentXP;
    [SerializeField] private int baseXPRequired = 100;
    [SerializeField] private float xpScaling = 1.2f;

    [Header("XP Rewards")]
    [SerializeField] private int waveCompleteBonus = 50;

    [Header("Debug")]
    [SerializeField] private bool debugMode;

    private int pendingLevelUps = 0;
    public int PendingLevelUps => pendingLevelUps;

    public static ExperienceSystem Instance { get; private set; }

    public event Action<int>             OnXPGained;
    public event Action<int, int>        OnXPChanged;
    public event Action<int>             OnLevelUp;
    public event Action<int, int>        OnLevelChanged; // (currentLevel, totalLevelsGained)

    public int CurrentLevel       => currentLevel;
    public int CurrentXP          => currentXP;
    public int XPRequiredForNextLevel => CalculateXPRequired(currentLevel + 1);
    public int XPRequiredThisLevel    => CalculateXPRequired(currentLevel);
    /// <summary>
    /// The ratio is taken against the next level's full cost, because currentXP is reset by each
    /// level-up.
    /// </summary>
    public float XPProgressPercent     =>
        (float)currentXP / XPRequiredForNextLevel;

    /// <summary>Character level track starts at 1; levels gained = level - 1.</summary>
    public int TotalLevelsGained       => currentLevel - 1;

    /// <summary>
    /// Jumps straight to the target level, using the same level math as a fresh run.
    /// </summary>
    public void JumpToLevel(int targetLevel)
    {
        // Only upward jumps are handled; a target at or below the current level does nothing.
        if (targetLevel <= currentLevel) return;
        int from = currentLevel;
        currentLevel = targetLevel;
        // Leftover XP is dropped, and pending level-ups and OnLevelUp are left untouched.
        currentXP = 0;
        if (PlayerStats.Instance != null)
        {
            // Notify PlayerStats for each level crossed.
            for (int L = from + 1; L <= targetLevel; L++)
            {
                PlayerStats.Instance.OnCreditedLevelUp(L);
            }
        }
        OnLevelChanged?.Invoke(currentLevel, TotalLevelsGained);
        if (QuestSystem.Instance != null)
            QuestSystem.Instance.OnLevelReached(currentLevel);
    }

    private void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
            Destroy(gameObject);
    }

    private void Start()
    {
        WaveManager wm = WaveManager.Instance;
        if (wm != null) wm.OnWaveComplete += HandleWaveComplete;

        // Optional test override: jump to the configured start level.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Applied only when still below the test level, so a run already past it is not sent back.
        if (cfg != null && cfg.waveTest.startAtLevel > 1 && currentLevel < cfg.waveTest.startAtLevel)
            JumpToLevel(cfg.waveTest.startAtLevel);

        // Catch the HUD up to whatever state we ended up in (e.g. JumpToLevel above).
        // Without this, gainXP-style code that gets called
        // before subscribers register would leave the HUD blank until the next level-up.
        OnXPChanged?.Invoke(currentXP, XPRequiredForNextLevel);
        OnLevelChanged?.Invoke(currentLevel, TotalLevelsGained);
    }

    private void OnDestroy()
    {
        if (WaveManager.Instance != null)
            WaveManager.Instance.OnWaveComplete -= HandleWaveComplete;
        // Cleared only when this object owns the singleton, so a destroyed duplicate leaves the
        // live instance in place.
        if (Instance == this) Instance = null;
    }

    private void HandleWaveComplete(int waveNumber)
    {
        // The reward scales linearly with the wave number. For example, wave 4 with the bonus at
        // 50 gives 200 XP.
        GainXP(waveCompleteBonus * waveNumber);
    }

    // ── public API ────────────────────────────────────────────────────────────

    public void GainXP(int amount)
    {
        if (amount <= 0) return;
        // Both suppression checks come before the XP is added, so suppressed XP is discarded, not
        // deferred.
        if (TutorialRunController.RunXpSuppressed) return;
        var cfg = GameBalanceConfig.Instance;
        if (cfg != null && cfg.waveTest != null && cfg.waveTest.benchXpFrozen)
            return;
        currentXP += amount;
        OnXPGained?.Invoke(amount);

        int levelsGained = 0;
        while (currentXP >= XPRequiredForNextLevel)
        {
            // Subtracting the cost of the next level before the increment carries the overflow
            // over. For example, with base 100 and scale 1.2, a level 1 player holding 250 XP pays
            // 120 (level 2), then 144 (level 3), reaching level 3 with 250 - 120 - 144... the loop
            // stops at level 2 with 130 XP, since 130 < 144.
            currentXP -= XPRequiredForNextLevel;
            currentLevel++;
            levelsGained++;

            if (PlayerStats.Instance != null)
                PlayerStats.Instance.OnCreditedLevelUp(currentLevel);

            OnLevelChanged?.Invoke(currentLevel, TotalLevelsGained);
            if (QuestSystem.Instance != null)
                QuestSystem.Instance.OnLevelReached(currentLevel);
        }

        OnXPChanged?.Invoke(currentXP, XPRequiredForNextLevel);

        if (levelsGained > 0)
        {
            // The heal is rolled once per GainXP call, however many levels that call crossed.
            TryFavorHeal();

            // Record how many extra levels are pending
            pendingLevelUps += levelsGained - 1;

            // Fire OnLevelUp for the FIRST level-up only.
            // Further level-ups are released through ProcessNextPendingLevelUp().
            int firstNewLevel = currentLevel - levelsGained + 1;
            OnLevelUp?.Invoke(firstNewLevel);
        }
    }

    /// <summary>
    /// Grants one level immediately without touching pendingLevelUps or firing OnLevelUp.
    /// Used by TutorialRunController to skip the upgrade UI during the intro.
    /// </summary>
    public void GrantTutorialLevel()
    {
        // Any partial XP is discarded rather than carried into the new level.
        currentXP = 0;
        currentLevel++;
        if (PlayerStats.Instance != null)
            PlayerStats.Instance.OnCreditedLevelUp(currentLevel);
        OnLevelChanged?.Invoke(currentLevel, TotalLevelsGained);
        if (QuestSystem.Instance != null)
            QuestSystem.Instance.OnLevelReached(currentLevel);
        OnXPChanged?.Invoke(currentXP, XPRequiredForNextLevel);
    }

    public void ProcessNextPendingLevelUp()
    {
        if (pendingLevelUps <= 0) return;

        // Queued levels are the most recent ones, so the next to release counts back from
        // currentLevel. For example, level 5 with 2 pending releases level 4, then level 5.
        int newLevel = currentLevel - pendingLevelUps + 1;
        pendingLevelUps--;

        OnLevelUp?.Invoke(newLevel);
    }

    // ── FAVOR heal on level-up ─────────────────────────────────────────────────
    // up to 125 FAVOR scales 5% → 50%; above 125 scales 50% → 80%

    private void TryFavorHeal()
    {
        if (PlayerStats.Instance == null) return;
        int favor = PlayerStats.Instance.TotalFAVOR;

        float chance;
        if (favor <= 125)
            chance = 0.05f + (favor / 125f) * 0.45f;
        else
            chance = 0.50f + ((favor - 125f) / 25f) * 0.30f;
        chance = Mathf.Clamp(chance, 0.05f, 0.80f);

        if (UnityEngine.Random.value < chance)
        {
            PlayerHealth ph = PlayerHealth.Local;
            if (ph != null && ph.IsAlive())
            {
                ph.Heal(ph.GetMaxHealth(), true);
            }
        }
    }

    // ── XP curve ──────────────────────────────────────────────────────────────

    private int CalculateXPRequired(int level)
    {
        // Live run XP curve comes from GameBalanceConfig when present.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int   baseReq = cfg != null ? cfg.runXPBaseRequired  : baseXPRequired;
        float scale   = cfg != null ? cfg.runXPScalingPower  : xpScaling;
        // The cost to reach a level is base * scale^(level - 1). For example, with 100 and 1.2,
        // reaching level 2 costs 120 and reaching level 3 costs 144.
        return Mathf.RoundToInt(baseReq * Mathf.Pow(scale, level - 1));
    }

    // ── save / debug ──────────────────────────────────────────────────────────

    public void ResetProgression()
    {
        currentLevel = 1;
        currentXP    = 0;
        // Cleared so that ProcessNextPendingLevelUp cannot release levels from before the reset.
        pendingLevelUps = 0;
        OnLevelChanged?.Invoke(currentLevel, TotalLevelsGained);
        OnXPChanged?.Invoke(currentXP, XPRequiredForNextLevel);
    }

    /// <summary>
    /// Directly adds XP, capped so it cannot trigger a level-up.
    /// Use for rewards like blessing recovery bonus.
    /// </summary>
    public void AddXPDirect(int amount)
    {
        if (amount <= 0) return;
        // This leaves currentXP at most one short of the threshold, so no level-up loop is ever
        // needed here. It is 0 when already at or above the threshold.
        int maxXP = Mathf.Max(0, XPRequiredForNextLevel - 1 - currentXP); // cap so no level-up
        int actual = Mathf.Min(amount, maxXP);
        if (actual <= 0) return;
        currentXP += actual;
        OnXPGained?.Invoke(actual);
        OnXPChanged?.Invoke(currentXP, XPRequiredForNextLevel);
    }

    /// <summary>Add XP from any source (boss blessings, etc.)</summary>
    public void AddBonusXP(int amount, string source = "Bonus")
    {
        GainXP(amount);
    }

    [ContextMenu("Debug: Gain 50 XP")]
    private void DebugGainXP() => GainXP(50);

    [ContextMenu("Debug: Level Up")]
    private void DebugLevelUp() => GainXP(XPRequiredForNextLevel);

    public int GetTotalXPEarned()
    {
        int total = currentXP;
        // GainXP charged the costs of levels 2 through currentLevel.
        for (int i = 2; i <= currentLevel; i++)
            total += CalculateXPRequired(i);
        return total;
    }

    // ── serializable save data ─────────────────────────────────────────────────

    public ExperienceData GetSaveData()
    {
        return new ExperienceData { level = currentLevel, xp = currentXP };
    }

    public void LoadSaveData(ExperienceData data)
    {
        // Loaded values are not checked against the level curve. Pending level-ups keep whatever
        // value they held before the load.
        currentLevel = data.level;
        currentXP    = data.xp;
        OnLevelChanged?.Invoke(currentLevel, TotalLevelsGained);
        OnXPChanged?.Invoke(currentXP, XPRequiredForNextLevel);
    }
}

[Serializable]
public class ExperienceData
{
    public int level;
    public int xp;
}
