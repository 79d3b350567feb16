/*
 * Tracks the player's stats in two layers and turns them into combat numbers through the Total
 * properties and the Get methods. The permanent layer is saved to PlayerPrefs, and the run layer
 * is cleared by StartNewRun. Permanent stats grow from per-stat XP (AddStatXP and its wrappers),
 * from staged point spending (AddPendingPoint, then ApplyPendingStats), from direct PER spending,
 * and from playstyle bonuses that turn recorded XP activity into fractional gains on a new
 * credited level. Run stats rise on ExperienceSystem level-ups subscribed in Start, and slot
 * counts follow MetaProgression's credited level. Most permanent changes go through
 * SavePermanentStats, which only marks prefs dirty; the disk flush waits for pause, quit or
 * destroy.
 */
using UnityEngine;
using System;
using System.Collections;

/// <summary>
/// Scene singleton. Awake keeps the first instance and destroys the GameObject of any later copy.
/// </summary>
public class PlayerStats : MonoBehaviour
{
    public static PlayerStats Instance { get; private set; }

    /// <summary>
    /// Indices 0–7 match _statXP, _statXPLevel, playstyleActivity, the other eight-slot arrays and
    /// the index switches below. PER has no entry because it has no XP track.
    /// </summary>
    public static readonly string[] StatNames = { "STR", "VIT", "SPD", "DEX", "INT", "DEF", "EVA", "FAV" };

    /// <summary>
    /// Permanent stats, saved under the "p..." keys. Gains from XP, playstyle and pending points
    /// are capped at PER_STAT_BASE_CAP.
    /// </summary>
    private int _permanentSTR;
    private int _permanentVIT;
    private int _permanentSPD;
    private int _permanentDEX;
    private int _permanentINT;
    private int _permanentPER;
    private int _permanentDEF;
    private int _permanentEVA;
    private int _permanentFAVOR;
    /// <summary>
    /// Points the player can still spend. They are consumed by ApplyPendingStats and SpendPERPoint
    /// and refunded by ResetAllocatedStats.
    /// </summary>
    private int _unspentStatPoints;
    /// <summary>
    /// Highest credited level already rewarded. OnCreditedLevelUp ignores any level at or below it.
    /// </summary>
    private int _totalLevelsEverReached;
    /// <summary>
    /// Per-run bonuses. They are never saved, are zeroed by StartNewRun and rise together every
    /// runStatBonusInterval levels in HandleLevelUp.
    /// </summary>
    private int _runSTR;
    private int _runVIT;
    private int _runSPD;
    private int _runDEX;
    private int _runINT;
    private int _runPER;
    private int _runDEF;
    private int _runEVA;
    private int _runFAVOR;

    public int permanentSTR => _permanentSTR;
    public int permanentVIT => _permanentVIT;
    public int permanentSPD => _permanentSPD;
    public int permanentDEX => _permanentDEX;
    public int permanentINT => _permanentINT;
    public int permanentPER => _permanentPER;
    public int permanentDEF => _permanentDEF;
    public int permanentEVA => _permanentEVA;
    public int permanentFAVOR => _permanentFAVOR;
    public int unspentStatPoints => _unspentStatPoints;
    public int totalLevelsEverReached => _totalLevelsEverReached;
    public int permanentAttackSlots => _permanentAttackSlots;
    public int permanentPerkSlots => _permanentPerkSlots;
    public int runLevel => _runLevel;
    public int runSTR => _runSTR;
    public int runVIT => _runVIT;
    public int runSPD => _runSPD;
    public int runDEX => _runDEX;
    public int runINT => _runINT;
    public int runPER => _runPER;
    public int runDEF => _runDEF;
    public int runEVA => _runEVA;
    public int runFAVOR => _runFAVOR;
    public float[] statXP => _statXP;
    public int[] statXPLevel => _statXPLevel;

    /// <summary>
    /// Each cap falls back to a built-in value when no GameBalanceConfig exists. Permanent stats
    /// stop at PER_STAT_BASE_CAP, while Totals can reach the higher MAX_STAT_POINTS through run and
    /// perk bonuses.
    /// </summary>
    public static int MAX_STAT_LEVEL
        => GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.maxStatLevel : 125;

    public static int PER_STAT_BASE_CAP
        => GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.perStatBaseCap : 125;

    public static int MAX_STAT_POINTS
        => GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.maxStatPoints : 150;

    /// <summary>
    /// Defaults for a fresh profile. LoadPermanentStats and ResetAllProgress use the same 3 and 2,
    /// and GetMaxAttackSlots and GetMaxPerkSlots clamp to them as minimums.
    /// </summary>
    private int _permanentAttackSlots = 3;
    private int _permanentPerkSlots = 2;
    private int _runLevel = 1;

    /// <summary>
    /// Progress toward the next level of each stat (carry-over after a level-up) and the number of
    /// XP levels gained.
    /// </summary>
    private float[] _statXP = new float[8];
    private int[] _statXPLevel = new int[8];

    /// <summary>
    /// XP received per stat since the last ApplyPlaystyleBonus. It is the raw input for the
    /// playstyle bonus.
    /// </summary>
    private float[] playstyleActivity = new float[8];
    /// <summary>
    /// Fractional permanent-stat progress carried between playstyle bonuses. Only whole units turn
    /// into stat points.
    /// </summary>
    private float[] statFractionalBuffer = new float[8];

    /// <summary>Tutorial-only stat display levels; do not feed combat.</summary>
    private readonly int[] tutorialDisplayLevels = new int[8];

    /// <summary>
    /// Points staged in the allocation UI, not yet applied. They are never saved.
    /// </summary>
    private int[] pendingStats = new int[8];
    /// <summary>
    /// Running total of points the player placed in each stat. ResetAllocatedStats subtracts
    /// exactly these amounts to refund them.
    /// </summary>
    private int[] manuallyAllocated = new int[8];
    /// <summary>
    /// Index of the stat that received the lent sandbox point, or -1 when none has been spent.
    /// </summary>
    private int sandboxSpentStat = -1;

    /// <summary>
    /// Permanent levels and XP percentages captured at StartNewRun, before the run changes them.
    /// </summary>
    private readonly int[] _preRunPermanentLevel = new int[8];
    private readonly float[] _preRunPermanentXPPercent = new float[8];

    /// <summary>
    /// True while bench-test values are in force. SavePermanentStats then writes nothing, so test
    /// values never overwrite the stored profile.
    /// </summary>
    private bool benchStatFloorActive;
    private int _pendingPointsUsed;
    private int manuallyAllocatedPER;
    /// <summary>
    /// Set by SavePermanentStats and cleared when PlayerPrefs.Save is actually called.
    /// </summary>
    private bool prefsDirty;

    /// <summary>
    /// Keys are prefix + index, for example "statXP_0" through "statXP_7". They are built once to
    /// avoid string building on every save.
    /// </summary>
    static readonly string[] keysStatXP = BuildPrefKeys("statXP_");
    static readonly string[] keysStatXPLv = BuildPrefKeys("statXPLv_");
    static readonly string[] keysActivity = BuildPrefKeys("pActivity_");
    static readonly string[] keysFracBuf = BuildPrefKeys("pFracBuf_");
    static readonly string[] keysManual = BuildPrefKeys("pManual_");

    /// <summary>
    /// XP needed to finish the next level: multiplier × (current level + 1)^power. With multiplier
    /// 10, power 2 and current level 4, the next level 5 needs 10 × 25 = 250 XP.
    /// </summary>
    public float GetStatXPRequired(int statIndex)
    {
        var cfg = GameBalanceConfig.Instance;
        int level = _statXPLevel[statIndex] + 1;
        return cfg.statXPMultiplier * Mathf.Pow(level, cfg.statXPPower);
    }

    /// <summary>
    /// Fraction of the current level's bar, kept within 0–1. A non-positive requirement reads as 0
    /// instead of dividing by it.
    /// </summary>
    public float GetStatXPPercent(int statIndex)
    {
        float required = GetStatXPRequired(statIndex);
        if (required <= 0f) return 0f;
        return Mathf.Clamp01(_statXP[statIndex] / required);
    }

    /// <summary>
    /// Returns true only when this call produced a level-up. The checks run in order: pause,
    /// tutorial suppression, index range, max level. At most one level is gained per call, and the
    /// remainder carries. With 240 of 250 XP, adding 30 gives 270, then 20 left over and one level.
    /// Any overflow past the next requirement waits for a later call.
    /// </summary>
    public bool AddStatXP(int statIndex, float amount)
    {
        if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return false;
        if (TutorialRunController.StatXpSuppressed(statIndex)) return false;
        if (statIndex < 0 || statIndex >= 8) return false;
        if (_statXPLevel[statIndex] >= MAX_STAT_LEVEL) return false;

        // EVA (6) and FAV (7) XP are scaled by perks. The scaled amount is also what counts as
        // playstyle activity.
        if (PerkManager.Instance != null)
        {
            if (statIndex == 6) amount *= PerkManager.Instance.GetEVAXPMultiplier();
            else if (statIndex == 7) amount *= PerkManager.Instance.GetFavorMultiplier();
        }

        _statXP[statIndex] += amount;
        // Activity grows even when no level-up follows. ApplyPlaystyleBonus later reads these
        // totals.
        playstyleActivity[statIndex] += amount;

        float required = GetStatXPRequired(statIndex);
        if (_statXP[statIndex] >= required)
        {
            // Subtracting, rather than zeroing, keeps the overflow toward the next level.
            _statXP[statIndex] -= required;
            LevelUpStat(statIndex);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Raises the XP level and the matching permanent stat by one each, saves, notifies listeners,
    /// then shows feedback. The label reads "MAX" once the XP level reaches MAX_STAT_LEVEL.
    /// </summary>
    void LevelUpStat(int statIndex)
    {
        _statXPLevel[statIndex] = Mathf.Min(_statXPLevel[statIndex] + 1, MAX_STAT_LEVEL);
        ApplyStatXPLevelUp(statIndex);
        SavePermanentStats();
        OnStatsChanged?.Invoke();

        string statUpLabel = _statXPLevel[statIndex] >= MAX_STAT_LEVEL
            ? StatNames[statIndex] + " MAX"
            : StatNames[statIndex] + " UP↑";
        ShowStatUpText(statUpLabel, statIndex);
        SFXManager.Instance?.Play(SFXType.StatLevelUp, 0.25f);
        SpawnLevelUpVFX();
    }

    /// <summary>
    /// Forces one real level-up regardless of accumulated XP. The current bar is discarded first,
    /// so the new level starts at zero progress.
    /// </summary>
    public void GrantTutorialStatLevel(int statIndex)
    {
        if (statIndex < 0 || statIndex >= 8) return;
        if (_statXPLevel[statIndex] >= MAX_STAT_LEVEL) return;
        _statXP[statIndex] = 0f;
        LevelUpStat(statIndex);
    }

    /// <summary>
    /// Display-only counters, separate from every stat used by the Totals.
    /// </summary>
    public int GetTutorialDisplayLevel(int statIndex)
    {
        if (statIndex < 0 || statIndex >= 8) return 0;
        return tutorialDisplayLevels[statIndex];
    }

    /// <summary>
    /// Gives the same text, sound and VFX feedback as a real level-up without touching any saved or
    /// combat value.
    /// </summary>
    public void GrantTutorialDisplayLevel(int statIndex)
    {
        if (statIndex < 0 || statIndex >= 8) return;
        tutorialDisplayLevels[statIndex]++;
        ShowStatUpText(StatNames[statIndex] + " UP↑", statIndex);
        SFXManager.Instance?.Play(SFXType.StatLevelUp, 0.25f);
        SpawnLevelUpVFX();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Listeners are notified only if at least one counter was non-zero.
    /// </summary>
    public void ClearTutorialDisplayLevels()
    {
        bool changed = false;
        for (int i = 0; i < 8; i++)
        {
            if (tutorialDisplayLevels[i] != 0) changed = true;
            tutorialDisplayLevels[i] = 0;
        }
        if (changed) OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// DEX XP scales with the length of the cooldown that was used. With the fallback 8.8 XP per
    /// second, a 0.5 s cooldown gives 4.4 XP.
    /// </summary>
    public bool AddDexXP(float cooldownDuration)
    {
        float perSecond = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.dexXPPerSecond : 8.8f;
        return AddStatXP(3, perSecond * cooldownDuration);
    }

    /// <summary>
    /// Extraction XP grows with the square of completed waves: base + waves² × scale. Three waves
    /// give base + 9 × scale.
    /// </summary>
    public bool AddFavorXP(int wavesCompleted)
    {
        var cfg = GameBalanceConfig.Instance;
        float amount = cfg.favorXPExtractionBase + wavesCompleted * wavesCompleted * cfg.favorXPExtractionWaveScale;
        return AddStatXP(7, amount);
    }

    public void AddFavorXPFromCore()
    {
        AddStatXP(7, GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.favorXPFromCore : 10f);
    }

    public void AddFavorXPFromCardSelection()
    {
        AddStatXP(7, GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.favorXPFromCardSelection : 148f);
    }

    /// <summary>
    /// Spreads the eight labels 0.4 units apart, centred on the player, 3 units up. Index 0 sits at
    /// -1.4 and index 7 at +1.4, so simultaneous level-ups do not overlap.
    /// </summary>
    void ShowStatUpText(string label, int statIndex)
    {
        Transform t = transform;
        if (t == null) return;
        DamageNumbers.SpawnStatUp(t.position + Vector3.up * 3f + Vector3.right * (statIndex - 3.5f) * 0.4f, label);
    }

    const float LEVELUP_VFX_HEIGHT = 0f;
    const float LEVELUP_VFX_LIFETIME = 3f;
    static readonly Vector3 LEVELUP_VFX_SCALE = Vector3.one;

    /// <summary>
    /// Shared by all instances. The load is tried only once per session, even if it returns null,
    /// so a missing prefab just disables the effect.
    /// </summary>
    static GameObject levelUpVfxPrefab;
    static bool levelUpVfxLoadTried;

    /// <summary>
    /// Parents the effect to the player and lowers it by half the CharacterController height from
    /// its centre, which puts it at the capsule's feet. Particles use unscaled time, and removal
    /// uses a realtime wait, so the effect plays and disappears even while timeScale is 0.
    /// </summary>
    void SpawnLevelUpVFX()
    {
        if (!levelUpVfxLoadTried)
        {
            levelUpVfxPrefab = Resources.Load<GameObject>("VFX/LevelUp");
            levelUpVfxLoadTried = true;
        }
        if (levelUpVfxPrefab == null) return;

        GameObject vfx = Instantiate(levelUpVfxPrefab, transform);
        float height = LEVELUP_VFX_HEIGHT;
        CharacterController controller = GetComponent<CharacterController>();
        if (controller != null)
            height += controller.center.y - controller.height * 0.5f;
        vfx.transform.localPosition = new Vector3(0f, height, 0f);
        vfx.transform.localScale = LEVELUP_VFX_SCALE;
        foreach (ParticleSystem ps in vfx.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.useUnscaledTime = true;
        }
        StartCoroutine(DestroyAfterRealtime(vfx, LEVELUP_VFX_LIFETIME));
    }

    /// <summary>
    /// Realtime wait, so destruction still happens while the game is paused. The null check covers
    /// the effect already being gone with its parent.
    /// </summary>
    IEnumerator DestroyAfterRealtime(GameObject go, float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        if (go != null) Destroy(go);
    }

    /// <summary>
    /// Index-to-field mapping shared with StatNames: 0 STR, 1 VIT, 2 SPD, 3 DEX, 4 INT, 5 DEF, 6
    /// EVA, 7 FAVOR. Each gain is capped at PER_STAT_BASE_CAP.
    /// </summary>
    void ApplyStatXPLevelUp(int statIndex)
    {
        switch (statIndex)
        {
            case 0: _permanentSTR = Mathf.Min(_permanentSTR + 1, PER_STAT_BASE_CAP); break;
            case 1: _permanentVIT = Mathf.Min(_permanentVIT + 1, PER_STAT_BASE_CAP); break;
            case 2: _permanentSPD = Mathf.Min(_permanentSPD + 1, PER_STAT_BASE_CAP); break;
            case 3: _permanentDEX = Mathf.Min(_permanentDEX + 1, PER_STAT_BASE_CAP); break;
            case 4: _permanentINT = Mathf.Min(_permanentINT + 1, PER_STAT_BASE_CAP); break;
            case 5: _permanentDEF = Mathf.Min(_permanentDEF + 1, PER_STAT_BASE_CAP); break;
            case 6: _permanentEVA = Mathf.Min(_permanentEVA + 1, PER_STAT_BASE_CAP); break;
            case 7: _permanentFAVOR = Mathf.Min(_permanentFAVOR + 1, PER_STAT_BASE_CAP); break;
        }
    }

    /// <summary>
    /// Sets the eight XP stats from their XP levels; on load the saved totals replace them where
    /// present. PER has no XP track and is loaded separately.
    /// </summary>
    void SyncPermanentFromXPLevels()
    {
        _permanentSTR = _statXPLevel[0];
        _permanentVIT = _statXPLevel[1];
        _permanentSPD = _statXPLevel[2];
        _permanentDEX = _statXPLevel[3];
        _permanentINT = _statXPLevel[4];
        _permanentDEF = _statXPLevel[5];
        _permanentEVA = _statXPLevel[6];
        _permanentFAVOR = _statXPLevel[7];
    }

    /// <summary>
    /// Refunds every manually placed point, PER included, back into the unspent pool. Points earned
    /// from XP levels and playstyle bonuses stay in place. Staged pending points are also
    /// discarded.
    /// </summary>
    public void ResetAllocatedStats()
    {
        int refunded = 0;
        for (int i = 0; i < 8; i++)
        {
            refunded += manuallyAllocated[i];
            switch (i)
            {
                case 0: _permanentSTR -= manuallyAllocated[i]; break;
                case 1: _permanentVIT -= manuallyAllocated[i]; break;
                case 2: _permanentSPD -= manuallyAllocated[i]; break;
                case 3: _permanentDEX -= manuallyAllocated[i]; break;
                case 4: _permanentINT -= manuallyAllocated[i]; break;
                case 5: _permanentDEF -= manuallyAllocated[i]; break;
                case 6: _permanentEVA -= manuallyAllocated[i]; break;
                case 7: _permanentFAVOR -= manuallyAllocated[i]; break;
            }
            manuallyAllocated[i] = 0;
        }
        refunded += manuallyAllocatedPER;
        _permanentPER -= manuallyAllocatedPER;
        manuallyAllocatedPER = 0;
        _unspentStatPoints += refunded;
        ResetPending();
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Unsubscribes from the events hooked in Start, then writes any unsaved prefs to disk before
    /// the object goes away.
    /// </summary>
    void OnDestroy()
    {
        if (ExperienceSystem.Instance != null) ExperienceSystem.Instance.OnLevelUp -= HandleLevelUp;
        if (MetaProgression.Instance != null)
            MetaProgression.Instance.OnCreditedLevelChanged -= OnCreditedLevelChanged;
        FlushPrefsIfDirty();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Extra points granted by perk stones. DEX, PER and EVA have no stone term in their Totals.
    /// </summary>
    private int PerkSTR => PerkManager.Instance != null ? PerkManager.Instance.GetGravityStonePoints() : 0;
    private int PerkVIT => PerkManager.Instance != null ? PerkManager.Instance.GetVitalityStonePoints() : 0;
    private int PerkSPD => PerkManager.Instance != null ? PerkManager.Instance.GetQuickStonePoints() : 0;
    private int PerkINT => PerkManager.Instance != null ? PerkManager.Instance.GetOmniStonePoints() : 0;
    private int PerkDEF => PerkManager.Instance != null ? PerkManager.Instance.GetEarthStonePoints() : 0;
    private int PerkFAVOR => PerkManager.Instance != null ? PerkManager.Instance.GetSurgeStonePoints() : 0;

    /// <summary>
    /// Effective stat: permanent + run + perk, capped at MAX_STAT_POINTS. Every combat getter below
    /// reads these, never the raw fields.
    /// </summary>
    public int TotalSTR => Mathf.Min(_permanentSTR + _runSTR + PerkSTR, MAX_STAT_POINTS);
    public int TotalVIT => Mathf.Min(_permanentVIT + _runVIT + PerkVIT, MAX_STAT_POINTS);
    public int TotalSPD => Mathf.Min(_permanentSPD + _runSPD + PerkSPD, MAX_STAT_POINTS);
    public int TotalDEX => Mathf.Min(_permanentDEX + _runDEX, MAX_STAT_POINTS);
    public int TotalINT => Mathf.Min(_permanentINT + _runINT + PerkINT, MAX_STAT_POINTS);
    public int TotalPER => Mathf.Min(_permanentPER + _runPER, MAX_STAT_POINTS);
    public int TotalDEF => Mathf.Min(_permanentDEF + _runDEF + PerkDEF, MAX_STAT_POINTS);
    public int TotalEVA => Mathf.Min(_permanentEVA + _runEVA, MAX_STAT_POINTS);
    public int TotalFAVOR => Mathf.Min(_permanentFAVOR + _runFAVOR + PerkFAVOR, MAX_STAT_POINTS);

    public float GetBaseDamage()
    {
        var cfg = GameBalanceConfig.Instance;
        return cfg.baseDamageFlat + (TotalSTR * cfg.baseDamagePerSTR);
    }

    public float GetMaxHealth()
    {
        var cfg = GameBalanceConfig.Instance;
        return cfg.baseHealthFlat + (TotalVIT * cfg.healthPerVIT);
    }

    public float GetMoveSpeed()
    {
        var cfg = GameBalanceConfig.Instance;
        var levelBonus = GetLevelSpeedBonus();
        // Square-root curve over the stat's share of maxStatPoints. With TotalSPD 24 of 150, the
        // share is 0.16, sqrt gives 0.4, so the bonus is 0.4 × spdSpeedMultiplier.
        var statBonus = cfg.spdSpeedMultiplier * Mathf.Sqrt((float)TotalSPD / cfg.maxStatPoints);
        return cfg.baseSpeed + levelBonus + statBonus;
    }

    /// <summary>
    /// Zero at run level 1. The bonus rises along a square-root curve to maxLevelSpeedBonus at
    /// speedBonusCapLevel and stays there. With a cap of 10, level 5 gives sqrt(4/9) ≈ 0.67 of the
    /// maximum.
    /// </summary>
    public float GetLevelSpeedBonus()
    {
        var cfg = GameBalanceConfig.Instance;
        int clamped = Mathf.Min(_runLevel, cfg.speedBonusCapLevel);
        if (clamped <= 1) return 0f;
        return cfg.maxLevelSpeedBonus * Mathf.Sqrt((clamped - 1f) / (cfg.speedBonusCapLevel - 1f));
    }

    /// <summary>
    /// DEX and INT add to the same linear bonus, so INT feeds both attack speed and mana damage.
    /// </summary>
    public float GetAttackSpeedMult()
    {
        var cfg = GameBalanceConfig.Instance;
        return 1f + (TotalDEX + TotalINT) * cfg.attackSpeedPerPoint;
    }

    public float GetManaDamageMult()
    {
        var cfg = GameBalanceConfig.Instance;
        return 1f + TotalINT * cfg.manaDamagePerINT;
    }

    /// <summary>
    /// Linear in TotalDEF, with no clamp applied here.
    /// </summary>
    public float GetDamageReduction()
    {
        var cfg = GameBalanceConfig.Instance;
        return TotalDEF * cfg.defReductionPerPoint;
    }

    /// <summary>
    /// Same square-root shape as movement speed. EVA equal to maxStatPoints gives exactly
    /// maxEvasionPercent, and zero EVA gives zero.
    /// </summary>
    public float GetEvasionChance()
    {
        var cfg = GameBalanceConfig.Instance;
        if (TotalEVA <= 0) return 0f;
        return cfg.maxEvasionPercent * Mathf.Sqrt((float)TotalEVA / cfg.maxStatPoints);
    }

    /// <summary>
    /// Returns a share of max health per second in two linear bands. Below regenUnlockVIT it is
    /// zero. From unlock to mid it rises from 0 to regenMidPercent, and from mid to maxStatPoints
    /// it rises to regenMaxPercent. With unlock 20, mid 60 and VIT 40, t is 0.5, giving half of
    /// regenMidPercent. Both bands give regenMidPercent at VIT equal to mid, so the curve has no
    /// jump there.
    /// </summary>
    public float GetRegenPerSec()
    {
        var cfg = GameBalanceConfig.Instance;
        int vit = TotalVIT;
        if (vit < cfg.regenUnlockVIT) return 0f;

        float hp = GetMaxHealth();
        if (vit <= cfg.regenMidVIT)
        {
            float t = (float)(vit - cfg.regenUnlockVIT) / (cfg.regenMidVIT - cfg.regenUnlockVIT);
            return hp * Mathf.Lerp(0f, cfg.regenMidPercent, t);
        }
        else
        {
            float t = (float)(vit - cfg.regenMidVIT) / (cfg.maxStatPoints - cfg.regenMidVIT);
            return hp * Mathf.Lerp(cfg.regenMidPercent, cfg.regenMaxPercent, t);
        }
    }

    public float GetFavorValue()
    {
        return TotalFAVOR * 2f;
    }

    public int GetPerceptionLevel()
    {
        return TotalPER;
    }

    /// <summary>
    /// Crit chance = (FAVOR / PER_STAT_BASE_CAP, capped at 1) × ceiling. FAVOR 50 with cap 125 and
    /// ceiling 0.25 gives 0.4 × 0.25 = 0.10. Totals above the base cap do not raise the ratio past
    /// 1. Perks may raise the ceiling between the base and max values.
    /// </summary>
    public float GetCritChance()
    {
        var cfg = GameBalanceConfig.Instance;
        float baseCeiling = cfg != null ? cfg.critCeilingBase : 0.25f;
        float maxCeiling = cfg != null ? cfg.critCeilingMax : 0.80f;
        float ceiling = PerkManager.Instance != null
            ? PerkManager.Instance.GetCritCeiling(baseCeiling, maxCeiling)
            : baseCeiling;
        return Mathf.Clamp01(Mathf.Clamp01((float)TotalFAVOR / PER_STAT_BASE_CAP) * ceiling);
    }

    public float GetPlaystyleActivity(int statIndex)
    {
        if (statIndex < 0 || statIndex >= playstyleActivity.Length) return 0f;
        return playstyleActivity[statIndex];
    }

    /// <summary>
    /// Stored counts are clamped on read to 3–10 attack slots and 2–10 perk slots.
    /// </summary>
    public int GetMaxAttackSlots() => Mathf.Clamp(_permanentAttackSlots, 3, 10);

    public int GetMaxPerkSlots() => Mathf.Clamp(_permanentPerkSlots, 2, 10);

    public event Action<int> OnRunLevelUp;
    public event Action OnStatsChanged;
    public event Action<int> OnAttackSlotUnlocked;
    public event Action<int> OnPerkSlotUnlocked;

    /// <summary>
    /// Loading happens before the bench floor, so bench values override loaded ones rather than
    /// being overwritten by them.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            LoadPermanentStats();
            ApplyBenchStatFloor();
        }
        else Destroy(gameObject);
    }

    /// <summary>
    /// Applies the wave-test settings from the config. A positive pin sets all nine permanent stats
    /// to the same value. Otherwise, if the enemy bench is enabled with a positive floor, each stat
    /// is raised to at least that floor. Either path blocks all later saves for this session.
    /// </summary>
    void ApplyBenchStatFloor()
    {
        var cfg = GameBalanceConfig.Instance;
        if (cfg == null || cfg.waveTest == null) return;

        // A positive bench pin overrides every permanent stat; otherwise the enemy bench
        // floor raises each permanent stat to at least the configured value.
        int pinFloor = cfg.waveTest.benchStatPin;
        if (pinFloor > 0)
        {
            benchStatFloorActive = true;
            _permanentSTR = pinFloor;
            _permanentVIT = pinFloor;
            _permanentSPD = pinFloor;
            _permanentDEX = pinFloor;
            _permanentINT = pinFloor;
            _permanentPER = pinFloor;
            _permanentDEF = pinFloor;
            _permanentEVA = pinFloor;
            _permanentFAVOR = pinFloor;
        }
        else if (cfg.waveTest.enemyBenchEnabled)
        {
            int bench = cfg.waveTest.enemyBenchPermaStatFloor;
            if (bench <= 0) return;
            benchStatFloorActive = true;
            _permanentSTR = Mathf.Max(_permanentSTR, bench);
            _permanentVIT = Mathf.Max(_permanentVIT, bench);
            _permanentSPD = Mathf.Max(_permanentSPD, bench);
            _permanentDEX = Mathf.Max(_permanentDEX, bench);
            _permanentINT = Mathf.Max(_permanentINT, bench);
            _permanentPER = Mathf.Max(_permanentPER, bench);
            _permanentDEF = Mathf.Max(_permanentDEF, bench);
            _permanentEVA = Mathf.Max(_permanentEVA, bench);
            _permanentFAVOR = Mathf.Max(_permanentFAVOR, bench);
        }
    }

    /// <summary>
    /// Subscriptions wait until Start so that the other singletons have had their Awake. The
    /// initial change event lets listeners draw the loaded stats.
    /// </summary>
    void Start()
    {
        if (ExperienceSystem.Instance != null)
            ExperienceSystem.Instance.OnLevelUp += HandleLevelUp;
        if (MetaProgression.Instance != null)
            MetaProgression.Instance.OnCreditedLevelChanged += OnCreditedLevelChanged;
        OnStatsChanged?.Invoke();
    }

    void OnCreditedLevelChanged(int newCreditedLevel)
    {
        SyncSlotsFromProgression();
    }

    /// <summary>
    /// Every bonusInterval run levels, all nine run stats gain one. With interval 10 that happens
    /// at levels 10, 20 and so on. Run levels are not saved.
    /// </summary>
    void HandleLevelUp(int newLevel)
    {
        _runLevel = newLevel;
        SpawnLevelUpVFX();

        int bonusInterval = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.runStatBonusInterval : 10;
        if (_runLevel % bonusInterval == 0)
        {
            _runSTR++; _runVIT++; _runSPD++; _runDEX++;
            _runINT++; _runPER++; _runDEF++; _runEVA++; _runFAVOR++;
        }

        OnRunLevelUp?.Invoke(_runLevel);
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Recomputes slot counts from the credited level. Attack slots = base + credLevel /
    /// attackSlotInterval: base 3, interval 5 and level 12 give 5. Perk slots gain one at
    /// firstPerkSlotLevel and one more per perkSlotInterval after it: base 2, first 5, interval 10
    /// and level 27 give 2 + 1 + 2 = 5. Both counts are clamped between their base and maxSlots.
    /// </summary>
    public void SyncSlotsFromProgression()
    {
        int credLevel = 0;
        if (MetaProgression.Instance != null)
            credLevel = MetaProgression.Instance.creditedLevel;

        var cfg = GameBalanceConfig.Instance;

        int newAtkSlots = cfg.baseAttackSlots + Mathf.Max(0, credLevel / cfg.attackSlotInterval);
        newAtkSlots = Mathf.Clamp(newAtkSlots, cfg.baseAttackSlots, cfg.maxSlots);

        int newPerkSlots = cfg.basePerkSlots;
        if (credLevel >= cfg.firstPerkSlotLevel)
            newPerkSlots += 1 + Mathf.Max(0, (credLevel - cfg.firstPerkSlotLevel) / cfg.perkSlotInterval);
        newPerkSlots = Mathf.Clamp(newPerkSlots, cfg.basePerkSlots, cfg.maxSlots);

        // Unlock events fire only on increases. A lower result is still stored, but silently.
        bool atkChanged = newAtkSlots > _permanentAttackSlots;
        bool prkChanged = newPerkSlots > _permanentPerkSlots;

        _permanentAttackSlots = newAtkSlots;
        _permanentPerkSlots = newPerkSlots;

        if (atkChanged) OnAttackSlotUnlocked?.Invoke(_permanentAttackSlots);
        if (prkChanged) OnPerkSlotUnlocked?.Invoke(_permanentPerkSlots);

        SavePermanentStats();
    }

    public int pendingPointsUsed => _pendingPointsUsed;

    /// <summary>
    /// Points staged for a stat that are not yet applied.
    /// </summary>
    public int GetPendingStat(StatType stat) => pendingStats[(int)stat];

    /// <summary>
    /// PER has no case here and falls to the default of 0.
    /// </summary>
    public int GetPermanentStat(StatType stat)
    {
        switch (stat)
        {
            case StatType.STR  : return _permanentSTR;
            case StatType.VIT  : return _permanentVIT;
            case StatType.SPD  : return _permanentSPD;
            case StatType.DEX  : return _permanentDEX;
            case StatType.INT  : return _permanentINT;
            case StatType.DEF  : return _permanentDEF;
            case StatType.EVA  : return _permanentEVA;
            case StatType.FAVOR: return _permanentFAVOR;
            default: return 0;
        }
    }

    public void ResetPending()
    {
        for (int i = 0; i < 8; i++)
            pendingStats[i] = 0;
        _pendingPointsUsed = 0;
    }

    /// <summary>
    /// Grants one temporary extra point. While it is lent, only a single point can be staged.
    /// </summary>
    public void LendSandboxPoint()
    {
        sandboxPointLent = true;
    }

    public bool SandboxPointSpent => sandboxSpentStat >= 0;

    private bool sandboxPointLent;

    // Canonical pool: total spendable stat points.
    public int SpendablePoints => _unspentStatPoints + (sandboxPointLent ? 1 : 0) - _pendingPointsUsed;
    /// <summary>
    /// Points shown to the player, including a lent point, before subtracting staged ones.
    /// </summary>
    public int DisplayStatPoints => _unspentStatPoints + (sandboxPointLent ? 1 : 0);

    /// <summary>
    /// Takes back the lent point. If it was already applied, the stat it went to and that stat's
    /// manual count each drop by one, never below zero.
    /// </summary>
    public void RevertSandboxPoint()
    {
        sandboxPointLent = false;

        if (sandboxSpentStat < 0) return;
        switch ((StatType)sandboxSpentStat)
        {
            case StatType.STR  : _permanentSTR = Mathf.Max(0, _permanentSTR - 1); break;
            case StatType.VIT  : _permanentVIT = Mathf.Max(0, _permanentVIT - 1); break;
            case StatType.SPD  : _permanentSPD = Mathf.Max(0, _permanentSPD - 1); break;
            case StatType.DEX  : _permanentDEX = Mathf.Max(0, _permanentDEX - 1); break;
            case StatType.INT  : _permanentINT = Mathf.Max(0, _permanentINT - 1); break;
            case StatType.DEF  : _permanentDEF = Mathf.Max(0, _permanentDEF - 1); break;
            case StatType.EVA  : _permanentEVA = Mathf.Max(0, _permanentEVA - 1); break;
            case StatType.FAVOR: _permanentFAVOR = Mathf.Max(0, _permanentFAVOR - 1); break;
        }

        manuallyAllocated[sandboxSpentStat] = Mathf.Max(0, manuallyAllocated[sandboxSpentStat] - 1);
        sandboxSpentStat = -1;
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Stages one point when the pool (unspent + lent − staged) is positive. With a lent point, a
    /// second staged point is refused even if unspent points exist.
    /// </summary>
    public bool AddPendingPoint(StatType stat)
    {
        if (sandboxPointLent && _pendingPointsUsed >= 1)
            return false;
        if (_unspentStatPoints + (sandboxPointLent ? 1 : 0) - _pendingPointsUsed <= 0)
            return false;
        pendingStats[(int)stat]++;
        _pendingPointsUsed++;
        return true;
    }

    public bool RemovePendingPoint(StatType stat)
    {
        if (pendingStats[(int)stat] <= 0) return false;
        pendingStats[(int)stat]--;
        _pendingPointsUsed--;
        return true;
    }

    /// <summary>
    /// Commits staged points to the permanent stats, capped, and to the manual-allocation record.
    /// When a lent point was in play, the first staged stat is recorded for RevertSandboxPoint, and
    /// one staged point is not charged to unspent. Example: with unspent 0 and a lent point,
    /// staging STR and applying gives STR +1, unspent still 0, and sandboxSpentStat 0.
    /// </summary>
    public void ApplyPendingStats()
    {
        int cap = PER_STAT_BASE_CAP;
        _permanentSTR = Mathf.Min(_permanentSTR + pendingStats[0], cap);
        _permanentVIT = Mathf.Min(_permanentVIT + pendingStats[1], cap);
        _permanentSPD = Mathf.Min(_permanentSPD + pendingStats[2], cap);
        _permanentDEX = Mathf.Min(_permanentDEX + pendingStats[3], cap);
        _permanentINT = Mathf.Min(_permanentINT + pendingStats[4], cap);
        _permanentDEF = Mathf.Min(_permanentDEF + pendingStats[5], cap);
        _permanentEVA = Mathf.Min(_permanentEVA + pendingStats[6], cap);
        _permanentFAVOR = Mathf.Min(_permanentFAVOR + pendingStats[7], cap);

        for (int i = 0; i < 8; i++)
            manuallyAllocated[i] += pendingStats[i];

        if (sandboxPointLent && _pendingPointsUsed > 0)
        {
            sandboxPointLent = false;
            for (int i = 0; i < 8; i++)
            {
                if (pendingStats[i] > 0) { sandboxSpentStat = i; break; }
            }
            _pendingPointsUsed--;
        }
        _unspentStatPoints -= _pendingPointsUsed;

        ResetPending();
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// PER bypasses staging and is spent immediately, one point per call. It is recorded separately
    /// so ResetAllocatedStats can refund it.
    /// </summary>
    public bool SpendPERPoint()
    {
        if (_unspentStatPoints <= 0) return false;

        _permanentPER++;
        manuallyAllocatedPER++;
        _unspentStatPoints--;
        SavePermanentStats();
        OnStatsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Both snapshot getters return 0 for out-of-range indices.
    /// </summary>
    public int GetPreRunPermanentLevel(int statIndex)
    {
        if (statIndex < 0 || statIndex >= 8) return 0;
        return _preRunPermanentLevel[statIndex];
    }

    public float GetPreRunPermanentXPPercent(int statIndex)
    {
        if (statIndex < 0 || statIndex >= 8) return 0f;
        return _preRunPermanentXPPercent[statIndex];
    }

    /// <summary>
    /// Records permanent stat values, not XP levels, together with each XP bar's fill at the moment
    /// a run starts.
    /// </summary>
    void CapturePreRunSnapshot()
    {
        _preRunPermanentLevel[0] = _permanentSTR;
        _preRunPermanentLevel[1] = _permanentVIT;
        _preRunPermanentLevel[2] = _permanentSPD;
        _preRunPermanentLevel[3] = _permanentDEX;
        _preRunPermanentLevel[4] = _permanentINT;
        _preRunPermanentLevel[5] = _permanentDEF;
        _preRunPermanentLevel[6] = _permanentEVA;
        _preRunPermanentLevel[7] = _permanentFAVOR;

        for (int i = 0; i < 8; i++)
            _preRunPermanentXPPercent[i] = GetStatXPPercent(i);
    }

    /// <summary>
    /// The snapshot is taken first, before any run state changes. Slots are then re-derived from
    /// the credited level.
    /// </summary>
    public void StartNewRun()
    {
        CapturePreRunSnapshot();

        _runLevel = 1;
        _runSTR = 0; _runVIT = 0; _runSPD = 0; _runDEX = 0;
        _runINT = 0; _runPER = 0; _runDEF = 0; _runEVA = 0; _runFAVOR = 0;
        ResetPending();
        SyncSlotsFromProgression();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Ignores zero or negative amounts. No change event is raised here.
    /// </summary>
    public void AwardStatPoints(int points)
    {
        if (points <= 0) return;
        _unspentStatPoints += points;
        SavePermanentStats();
    }

    /// <summary>
    /// Sets PER and the unspent pool directly. manuallyAllocatedPER is left as it was.
    /// </summary>
    public void ApplyStatGemReset(int newPer, int newUnspent)
    {
        _permanentPER = Mathf.Clamp(newPer, 0, PER_STAT_BASE_CAP);
        _unspentStatPoints = Mathf.Max(0, newUnspent);
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Every value is clamped to 0–PER_STAT_BASE_CAP, and unspent to at least 0, before saving.
    /// </summary>
    public void RestoreFromSaveData(int str, int vit, int spd, int dex, int intStat, int per, int def, int eva, int favor, int unspent)
    {
        int cap = PER_STAT_BASE_CAP;
        _permanentSTR = Mathf.Clamp(str,     0, cap);
        _permanentVIT = Mathf.Clamp(vit,     0, cap);
        _permanentSPD = Mathf.Clamp(spd,     0, cap);
        _permanentDEX = Mathf.Clamp(dex,     0, cap);
        _permanentINT = Mathf.Clamp(intStat, 0, cap);
        _permanentPER = Mathf.Clamp(per,     0, cap);
        _permanentDEF = Mathf.Clamp(def,     0, cap);
        _permanentEVA = Mathf.Clamp(eva,     0, cap);
        _permanentFAVOR = Mathf.Clamp(favor, 0, cap);
        _unspentStatPoints = Mathf.Max(0, unspent);
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Rejects the whole update unless both arrays hold at least eight entries. Permanent stats are
    /// not re-derived from the new levels here.
    /// </summary>
    public void RestoreStatXPFromServer(float[] xp, int[] xpLevels)
    {
        if (xp == null || xp.Length < 8) return;
        if (xpLevels == null || xpLevels.Length < 8) return;
        for (int i = 0; i < 8; i++)
        {
            _statXP[i] = Mathf.Max(0f, xp[i]);
            _statXPLevel[i] = Mathf.Clamp(xpLevels[i], 0, MAX_STAT_LEVEL);
        }
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Fills new arrays, so callers can keep or modify them without affecting this component.
    /// </summary>
    public void SnapshotStatXP(out float[] xp, out int[] levels)
    {
        xp = new float[8];
        levels = new int[8];
        for (int i = 0; i < 8; i++)
        {
            xp[i] = _statXP[i];
            levels[i] = _statXPLevel[i];
        }
    }

    /// <summary>
    /// Each stat's activity is divided by the largest activity and added to its fractional buffer.
    /// Whole units become permanent points. Example: STR 300, DEX 150 adds 1.0 and 0.5, so STR
    /// gains one now and DEX waits for another half. The most active stat therefore gains at least
    /// one point per call unless already capped. Nothing happens if no XP was recorded.
    /// </summary>
    public void ApplyPlaystyleBonus()
    {
        float maxVal = 0f;
        for (int i = 0; i < 8; i++)
            if (playstyleActivity[i] > maxVal) maxVal = playstyleActivity[i];

        if (maxVal <= 0f) return;

        for (int i = 0; i < 8; i++)
        {
            statFractionalBuffer[i] += playstyleActivity[i] / maxVal;
        }
        for (int i = 0; i < 8; i++)
        {
            while (statFractionalBuffer[i] >= 1.0f)
            {
                statFractionalBuffer[i] -= 1.0f;
                switch (i)
                {
                    case 0: _permanentSTR = Mathf.Min(_permanentSTR + 1, PER_STAT_BASE_CAP); break;
                    case 1: _permanentVIT = Mathf.Min(_permanentVIT + 1, PER_STAT_BASE_CAP); break;
                    case 2: _permanentSPD = Mathf.Min(_permanentSPD + 1, PER_STAT_BASE_CAP); break;
                    case 3: _permanentDEX = Mathf.Min(_permanentDEX + 1, PER_STAT_BASE_CAP); break;
                    case 4: _permanentINT = Mathf.Min(_permanentINT + 1, PER_STAT_BASE_CAP); break;
                    case 5: _permanentDEF = Mathf.Min(_permanentDEF + 1, PER_STAT_BASE_CAP); break;
                    case 6: _permanentEVA = Mathf.Min(_permanentEVA + 1, PER_STAT_BASE_CAP); break;
                    case 7: _permanentFAVOR = Mathf.Min(_permanentFAVOR + 1, PER_STAT_BASE_CAP); break;
                }
            }
        }

        // Activity restarts from zero, so each bonus reflects only the play since the previous
        // one.
        for (int i = 0; i < 8; i++) playstyleActivity[i] = 0f;

        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Only a new highest credited level triggers the bonus. A jump from 3 to 6 triggers it once,
    /// not three times.
    /// </summary>
    public void OnCreditedLevelUp(int newLevel)
    {
        if (newLevel <= _totalLevelsEverReached) return;
        _totalLevelsEverReached = newLevel;
        ApplyPlaystyleBonus();
        SavePermanentStats();
    }

    static string[] BuildPrefKeys(string prefix)
    {
        string[] keys = new string[8];
        for (int i = 0; i < 8; i++) keys[i] = prefix + i;
        return keys;
    }

    /// <summary>
    /// Saving writes through PlayerPrefs setters. This is where the data is actually committed to
    /// disk.
    /// </summary>
    void FlushPrefsIfDirty()
    {
        if (!prefsDirty) return;
        prefsDirty = false;
        PlayerPrefs.Save();
    }

    void OnApplicationPause(bool pause)
    {
        if (pause) FlushPrefsIfDirty();
    }

    void OnApplicationQuit()
    {
        FlushPrefsIfDirty();
    }

    /// <summary>
    /// Writes all permanent state: stats, slots, XP, playstyle data and manual-allocation records.
    /// Pending, run and tutorial values are left out. Returns early while bench values are active.
    /// </summary>
    public void SavePermanentStats()
    {
        if (benchStatFloorActive) return;

        PlayerPrefs.SetInt("pSTR", _permanentSTR);
        PlayerPrefs.SetInt("pVIT", _permanentVIT);
        PlayerPrefs.SetInt("pSPD", _permanentSPD);
        PlayerPrefs.SetInt("pDEX", _permanentDEX);
        PlayerPrefs.SetInt("pINT", _permanentINT);
        PlayerPrefs.SetInt("pPER", _permanentPER);
        PlayerPrefs.SetInt("pDEF", _permanentDEF);
        PlayerPrefs.SetInt("pEVA", _permanentEVA);
        PlayerPrefs.SetInt("pFAVOR", _permanentFAVOR);
        PlayerPrefs.SetInt("pUnspent", _unspentStatPoints);
        PlayerPrefs.SetInt("pTotalLevels", _totalLevelsEverReached);
        PlayerPrefs.SetInt("pAtkSlots", _permanentAttackSlots);
        PlayerPrefs.SetInt("pPerkSlots", _permanentPerkSlots);

        for (int i = 0; i < 8; i++)
        {
            PlayerPrefs.SetFloat(keysStatXP[i], _statXP[i]);
            PlayerPrefs.SetInt(keysStatXPLv[i], _statXPLevel[i]);
        }

        for (int i = 0; i < 8; i++)
        {
            PlayerPrefs.SetFloat(keysActivity[i], playstyleActivity[i]);
            PlayerPrefs.SetFloat(keysFracBuf[i], statFractionalBuffer[i]);
        }

        for (int i = 0; i < 8; i++)
            PlayerPrefs.SetInt(keysManual[i], manuallyAllocated[i]);
        PlayerPrefs.SetInt("pManualPER", manuallyAllocatedPER);

        prefsDirty = true;
    }

    /// <summary>
    /// Order matters. XP levels are read first and copied into the stats as defaults, then older
    /// keys are moved to their current names, then saved totals override the defaults where
    /// present. PER, unspent points and slots have fixed defaults because they have no XP track.
    /// </summary>
    public void LoadPermanentStats()
    {
        for (int i = 0; i < 8; i++)
        {
            _statXP[i] = PlayerPrefs.GetFloat($"statXP_{i}", 0f);
            _statXPLevel[i] = PlayerPrefs.GetInt($"statXPLv_{i}", 0);
        }

        SyncPermanentFromXPLevels();

        // Legacy key migration — LUCK predecessor of FAVOR.
        if (!PlayerPrefs.HasKey("pFAVOR") && PlayerPrefs.HasKey("pLUCK"))
        {
            PlayerPrefs.SetInt("pFAVOR", PlayerPrefs.GetInt("pLUCK", 0));
            PlayerPrefs.DeleteKey("pLUCK");
        }

        // Legacy key migration — DODGE predecessor of EVASION.
        if (!PlayerPrefs.HasKey("pEVA") && PlayerPrefs.HasKey("pDODGE"))
        {
            PlayerPrefs.SetInt("pEVA", PlayerPrefs.GetInt("pDODGE", 0));
            PlayerPrefs.DeleteKey("pDODGE");
        }

        // The saved totals also hold manual, playstyle and restored points; the XP levels are only
        // the fallback when none were saved.
        _permanentSTR = PlayerPrefs.GetInt("pSTR", _permanentSTR);
        _permanentVIT = PlayerPrefs.GetInt("pVIT", _permanentVIT);
        _permanentSPD = PlayerPrefs.GetInt("pSPD", _permanentSPD);
        _permanentDEX = PlayerPrefs.GetInt("pDEX", _permanentDEX);
        _permanentINT = PlayerPrefs.GetInt("pINT", _permanentINT);
        _permanentDEF = PlayerPrefs.GetInt("pDEF", _permanentDEF);
        _permanentEVA = PlayerPrefs.GetInt("pEVA", _permanentEVA);
        _permanentFAVOR = PlayerPrefs.GetInt("pFAVOR", _permanentFAVOR);

        for (int i = 0; i < 8; i++)
        {
            playstyleActivity[i] = PlayerPrefs.GetFloat($"pActivity_{i}", 0f);
            statFractionalBuffer[i] = PlayerPrefs.GetFloat($"pFracBuf_{i}", 0f);
        }

        for (int i = 0; i < 8; i++)
            manuallyAllocated[i] = PlayerPrefs.GetInt($"pManual_{i}", 0);
        manuallyAllocatedPER = PlayerPrefs.GetInt("pManualPER", 0);

        _permanentPER = PlayerPrefs.GetInt("pPER", 0);
        _unspentStatPoints = PlayerPrefs.GetInt("pUnspent", 0);
        _totalLevelsEverReached = PlayerPrefs.GetInt("pTotalLevels", 0);
        _permanentAttackSlots = PlayerPrefs.GetInt("pAtkSlots", 3);
        _permanentPerkSlots = PlayerPrefs.GetInt("pPerkSlots", 2);
    }

    /// <summary>
    /// Zeroes every permanent value, removes the older key names, saves, then starts a fresh run so
    /// run stats and slots follow.
    /// </summary>
    [ContextMenu("Debug: Reset All Progress")]
    public void ResetAllProgress()
    {
        _permanentSTR = _permanentVIT = _permanentSPD = _permanentDEX = 0;
        _permanentINT = _permanentPER = _permanentDEF = _permanentEVA = _permanentFAVOR = 0;
        _unspentStatPoints = 0;
        _totalLevelsEverReached = 0;
        _permanentAttackSlots = 3;
        _permanentPerkSlots = 2;

        for (int i = 0; i < 8; i++)
        {
            _statXP[i] = 0f;
            _statXPLevel[i] = 0;
        }

        for (int i = 0; i < 8; i++)
        {
            playstyleActivity[i] = 0f;
            statFractionalBuffer[i] = 0f;
        }

        for (int i = 0; i < 8; i++)
            manuallyAllocated[i] = 0;
        manuallyAllocatedPER = 0;
        PlayerPrefs.DeleteKey("pLUCK");
        PlayerPrefs.DeleteKey("pDODGE");

        SavePermanentStats();
        StartNewRun();
    }

    /// <summary>
    /// Sets all nine permanent stats to PER_STAT_BASE_CAP. XP levels are left unchanged.
    /// </summary>
    [ContextMenu("Debug: Max All Stats")]
    void DebugMaxAllStats()
    {
        int cap = PER_STAT_BASE_CAP;
        _permanentSTR = _permanentVIT = _permanentSPD = _permanentDEX = cap;
        _permanentINT = _permanentPER = _permanentDEF = _permanentEVA = _permanentFAVOR = cap;
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    /// <summary>
    /// Adds 50 to the unspent pool and saves.
    /// </summary>
    [ContextMenu("Debug: Add 50 Stat Points")]
    void DebugAdd50Points()
    {
        _unspentStatPoints += 50;
        SavePermanentStats();
        OnStatsChanged?.Invoke();
    }

    [ContextMenu("Debug: Print All Stats")]
    void DebugPrintStats()
    {
    }
}

namespace Game.Progression { }
