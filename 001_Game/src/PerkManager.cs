using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Singleton manager for all Stones.
/// </summary>
public class PerkManager : MonoBehaviour
{
    public static PerkManager Instance { get; private set; }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // Only the first instance survives; later copies destroy their whole GameObject.
            Destroy(gameObject);
        }
    }

    void Start()
    {
        // Reads the slot count here, not in Awake, so PlayerStats.Instance has had its own Awake.
        // If PlayerStats is missing, the default of 2 slots stays.
        SyncSlotCount();
        if (PlayerStats.Instance != null)
        {
            PlayerStats.Instance.OnPerkSlotUnlocked += OnPerkSlotUnlockedHandler;
        }
    }

    void OnDestroy()
    {
        if (PlayerStats.Instance != null)
        {
            PlayerStats.Instance.OnPerkSlotUnlocked -= OnPerkSlotUnlockedHandler;
        }
    }

    private void OnPerkSlotUnlockedHandler(int count)
    {
        SyncSlotCount();
    }

    // Active Stone stacks (type -> stack count)
    private Dictionary<PerkType, int> activePerks = new Dictionary<PerkType, int>();

    // Events
    public event System.Action<PerkType, int> OnPerkAcquired;
    public event System.Action OnPerksChanged;

    // Max Stone slots
    private int maxPerkSlots = 2;

    public void SyncSlotCount()
    {
        if (PlayerStats.Instance != null)
            maxPerkSlots = PlayerStats.Instance.GetMaxPerkSlots();
    }

    /// <summary>
    /// Check if a Stone can be acquired
    /// </summary>
    public bool CanAcquirePerk(PerkType type)
    {
        // A type already held only needs headroom under the stack cap; a new type needs a free
        // slot instead. Stacking an owned stone never uses a slot, however full the slots are.
        if (activePerks.ContainsKey(type))
        {
            // For stacking stones, check against GameBalanceConfig.maxPerkStacks
            int maxStacks = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.maxPerkStacks : 10;
            // With no config the cap is 10 stacks per type.
            return activePerks[type] < maxStacks;
        }

        // New Stone type - check if we have slots
        return activePerks.Count < maxPerkSlots;
    }

    /// <summary>
    /// Acquire/upgrade a stone stack
    /// </summary>
    public void AcquirePerk(PerkType type)
    {
        // Acquiring past a limit silently does nothing and raises no events, so listeners only
        // ever see real changes.
        if (!CanAcquirePerk(type)) return;

        if (activePerks.ContainsKey(type))
        {
            activePerks[type]++;
        }
        else
        {
            activePerks[type] = 1;
        }

        // OnPerkAcquired gets the stack count after the increment, which is 1 for a new type.
        // OnPerksChanged fires after it.
        OnPerkAcquired?.Invoke(type, activePerks[type]);
        OnPerksChanged?.Invoke();
    }

    // ============ STONE STACKING ============
    // Use accelerating spaced thresholds so stacks feel meaningful:
    //   1, 2, 3, 4, 5, 7, 10, 14, 19, 25

    /// <summary>
    /// Get accelerating stack points. Stack 1=1, 2=2, 3=3, 4=4, 5=5, 6=7, 7=10, 8=14, 9=19, 10=25.
    /// </summary>
    public static int GetAcceleratingPoints(int stacks)
    {
        if (stacks <= 0) return 0;
        GameBalanceConfig config = GameBalanceConfig.Instance;
        // The fallback curve holds per-stack increments, not running totals; an empty config curve
        // makes every stack count worth 0 points.
        int[] curve = config != null ? config.perkStackPointCurve : new int[] { 1, 1, 1, 1, 1, 2, 3, 4, 5, 6 };
        int total = 0;
        // Sums the first min(stacks, curve.Length) entries, so stacks past the curve length add
        // nothing. With the fallback curve, 3 stacks = 1+1+1 = 3 and 10 stacks =
        // 1+1+1+1+1+2+3+4+5+6 = 25.
        for (int i = 0; i < Mathf.Min(stacks, curve.Length); i++)
        {
            total += curve[i];
        }
        return total;
    }

    /// <summary>
    /// Get accelerating multiplier for percentage-based stones (The Dove, ShadeStep).
    /// Returns 1.0 + bonus where bonus accelerates: stack 1=+6%, 2=+12%, 3=+20%, ... 10=+150%.
    /// </summary>
    public static float GetAcceleratingMultiplier(int stacks)
    {
        if (stacks <= 0) return 1f;
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float[] curve = config != null ? config.perkStackMultiplierCurve : new float[] { 1.06f, 1.12f, 1.2f, 1.3f, 1.42f, 1.56f, 1.72f, 1.92f, 2.18f, 2.5f };
        // The curve holds finished multipliers, not increments: stack n reads entry n-1, and
        // counts past the end reuse the last entry (2.5 with the fallback).
        int index = Mathf.Clamp(stacks - 1, 0, curve.Length - 1);
        return curve[index];
    }

    /// <summary>Get stack count for a perk</summary>
    public int GetStacks(PerkType type)
    {
        return activePerks.ContainsKey(type) ? activePerks[type] : 0;
    }

    // ============ STONE STAT TOTALS ============

    public int GetQuickStonePoints() { return GetAcceleratingPoints(GetStacks(PerkType.QuickStone)); }
    public int GetGravityStonePoints() { return GetAcceleratingPoints(GetStacks(PerkType.GravityStone)); }
    public int GetOmniStonePoints() { return GetAcceleratingPoints(GetStacks(PerkType.OmniStone)); }
    public int GetEarthStonePoints() { return GetAcceleratingPoints(GetStacks(PerkType.EarthStone)); }

    public int GetVitalityStonePoints() { return GetAcceleratingPoints(GetStacks(PerkType.VitalityStone)); }

    public int GetEVAPoints() { return 0; }

    // ============ VITALITY STONE BONUSES ============

    /// <summary>Get tree heal effectiveness bonus from Vitality Stone</summary>
    public float GetTreeHealMultiplier()
    {
        // Vitality stone gives +100% effectiveness per stack
        int stacks = GetStacks(PerkType.VitalityStone);
        // Linear: 0 stacks = 1x, 3 stacks = 4x. GetPerkDescription shows the same value as
        // stacks+1.
        return 1f + (stacks * 1f);
    }

    /// <summary>Check if VitalityStone allows healing dying trees</summary>
    public bool CanHealDyingTree()
    {
        return GetStacks(PerkType.VitalityStone) > 0;
    }

    // ============ PICKUP RANGE BONUSES ============

    /// <summary>Get pickup range multiplier (accelerating): 1.0 + 0.275 * (stacks^2)/10</summary>
    public float GetPickupRangeMultiplier()
    {
        int stacks = GetStacks(PerkType.VacuumStone);
        if (stacks <= 0) return 1f;
        // Quadratic growth: 2 stacks = 1 + 0.275*4/10 = 1.11x, 10 stacks = 1 + 0.275*100/10 =
        // 3.75x. This must stay equal to GetPickupRangeMultiplierForDisplay.
        return 1f + 0.275f * stacks * stacks / 10f;
    }

    /// <summary>Get Star Core (Mana) pickup DISTANCE multiplier (accelerating): 1.0 + 4 * (stacks/10)^3</summary>
    public float GetCorePickupRangeMultiplier()
    {
        int stacks = GetStacks(PerkType.GoldenManaPouch);
        if (stacks <= 0) return 1f;
        float ratio = stacks / 10f;
        // Cubic growth: 5 stacks = 1 + 4*0.125 = 1.5x, 10 stacks = 5x. The stack count is not
        // capped here.
        return 1f + 4f * ratio * ratio * ratio;
    }

    /// <summary>Get Star Core (Mana) DROP VALUE multiplier (linear, configurable): 1.0 + stacks * pouchValueBoostPerStack</summary>
    public float GetCoreDropValueMultiplier()
    {
        int stacks = GetStacks(PerkType.GoldenManaPouch);
        if (stacks <= 0) return 1f;
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float perStack = config != null ? config.pouchValueBoostPerStack : 0.1f;
        // With the fallback of 0.1 per stack, 4 stacks give 1.4x.
        return 1f + (stacks * perStack);
    }

    /// <summary>Get XP pickup VALUE multiplier (linear, configurable): 1.0 + stacks * vacuumValueBoostPerStack</summary>
    public float GetXPPickupValueMultiplier()
    {
        int stacks = GetStacks(PerkType.VacuumStone);
        if (stacks <= 0) return 1f;
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float perStack = config != null ? config.vacuumValueBoostPerStack : 0.1f;
        return 1f + (stacks * perStack);
    }

    /// <summary>Get FAVOR gain multiplier from The Dove (+6% at 1 stack, accelerating to +150% at 10).</summary>
    public float GetFavorMultiplier()
    {
        return GetAcceleratingMultiplier(GetStacks(PerkType.TheDove));
    }

    /// <summary>Get EVA/INT points multiplier from Shade Step (accelerating).</summary>
    public float GetEVAXPMultiplier()
    {
        return GetAcceleratingMultiplier(GetStacks(PerkType.ShadeStep));
    }

    /// <summary>Get boss wave warning bonus from ShadeStep (+0.5s per stack)</summary>
    public float GetShadeStepWarningBonus()
    {
        return GetStacks(PerkType.ShadeStep) * 0.5f;
    }

    // ============ STUN STONE BONUSES ============

    /// <summary>Get stun duration bonus from Stun Stone (+0.1s per stack, up to 1.0s)</summary>
    public float GetStunStoneBonus()
    {
        return GetStacks(PerkType.StunStone) * 0.1f;
    }

    /// <summary>Get i-frame reduction from Stun Stone (0-1 multiplier)
    /// Normal enemies: 20% reduction per stack, max 100% at 5
    /// Boss enemies: only at 6+ stacks (20% per stack 6-10, max 100% at 10)
    /// </summary>
    public float GetStunIframeReduction(bool forBoss)
    {
        int stacks = GetStacks(PerkType.StunStone);
        if (stacks <= 0) return 0f;

        if (!forBoss)
        {
            // Normal enemies: 20% per stack, reaches 100% at 5
            return Mathf.Clamp01(stacks / 5f);
        }

        // Boss enemies: only stacks 6-10 contribute, 20% per stack
        // Stack 5 = 0%, Stack 6 = 20%, Stack 7 = 40%, ... Stack 10 = 100%
        if (stacks < 5) return 0f;
        // Only stacks above 5 count for bosses: 6 gives 0.2 and 10 gives 1.0. The stacks<5 guard
        // only skips the maths, since 5 already gives 0.
        return Mathf.Clamp01((stacks - 5f) / 5f);
    }

    /// <summary>Get boss stun effectiveness (0-1 multiplier for knockback/stun)
    /// Bosses are unstunnable until 5 stacks. At 5+, partially stunnable; fully at 10.
    /// </summary>
    public float GetBossStunEffectiveness()
    {
        int stacks = GetStacks(PerkType.StunStone);
        if (stacks < 5) return 0f; // Completely unstunnable
        // This is a step, not a ramp: 5 to 9 stacks all give 0.5.
        if (stacks >= 10) return 1f; // Fully stunnable
        // Stacks 5-9: partial (50%)
        return 0.5f;
    }

    // ============ SURGE STONE BONUSES ============

    /// <summary>Get total FAVOR from Surge Stone (accelerating)</summary>
    public int GetSurgeStonePoints() { return GetAcceleratingPoints(GetStacks(PerkType.SurgeStone)); }

    /// <summary>Get adjusted crit ceiling based on Surge Stone (moves from base toward max over 10 stacks)</summary>
    public float GetCritCeiling(float ceilingBase, float ceilingMax)
    {
        // Clamped to 10, so stacks past 10 cannot push the ceiling above ceilingMax. Example: base
        // 0.25, max 0.80, 4 stacks gives 0.25 + 0.4*0.55 = 0.47.
        int stacks = Mathf.Clamp(GetStacks(PerkType.SurgeStone), 0, 10);
        if (stacks <= 0) return ceilingBase;
        return ceilingBase + (stacks / 10f) * (ceilingMax - ceilingBase);
    }

    /// <summary>Get Stone display name</summary>
    public static string GetPerkName(PerkType type)
    {
        switch (type)
        {
            case PerkType.QuickStone: return "Quick Stone";
            case PerkType.GravityStone: return "Gravity Stone";
            case PerkType.OmniStone: return "Omni Stone";
            case PerkType.EarthStone: return "Earth Stone";
            case PerkType.VitalityStone: return "Vitality Stone";
            case PerkType.VacuumStone: return "Vacuum Stone";
            case PerkType.TheDove: return "The Dove";
            case PerkType.GoldenManaPouch: return "Golden Mana Pouch";
            case PerkType.ShadeStep: return "Shade Step";
            case PerkType.StunStone: return "Stun Stone";
            case PerkType.SurgeStone: return "Surge Stone";
            default: return type.ToString();
        }
    }

    /// <summary>Get Stone description. stacks parameter shows point value for display.</summary>
    public static string GetPerkDescription(PerkType type, int stacks = 1)
    {
        // Points are worked out from the stacks argument, not from what the player holds, so
        // callers can preview any stack count.
        int pts = GetAcceleratingPoints(stacks);
        switch (type)
        {
            case PerkType.QuickStone:
                return $"A mana stone infused with Lightning mana. +{pts} SPD.";
            case PerkType.GravityStone:
                float kbPerStack = (GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.knockbackPerkPerStack : 0.15f) * 100f;
                float totalKB = stacks * kbPerStack;
                return $"Adds weight to your strikes. +{pts} STR, +{totalKB:F0}% knockback.";
            case PerkType.OmniStone:
                return $"A mana stone infused with all 9 elements. +{pts} INT.";
            case PerkType.EarthStone:
                return $"Adds a layer of rock to your skin. +{pts} DEF.";

            case PerkType.VitalityStone:
                return $"A mana stone infused with Vitality mana. +{pts} VIT, {stacks + 1}x tree healing.";
            case PerkType.VacuumStone:
                return $"A mana stone infused with Gravity mana. {GetPickupRangeMultiplierForDisplay(stacks):F1}x XP pickup range, {GetXPValueMultiplierForDisplay(stacks):F1}x XP per orb.";
            case PerkType.TheDove:
                return $"A gentle spirit that attracts fortune. {GetAcceleratingMultiplier(stacks):F2}x FAVOR XP gain.";
            case PerkType.GoldenManaPouch:
                return $"A bottomless bag that calls to cores. {GetCorePickupMultiplierForDisplay(stacks):F1}x core pickup range, {GetCoreValueMultiplierForDisplay(stacks):F1}x cores per drop.";
            case PerkType.ShadeStep:
                return $"Step between the shadows. {GetAcceleratingMultiplier(stacks):F2}x EVA XP, +{stacks * 0.5f:F1} warning range.";
            case PerkType.StunStone:
                string stunBossNote = stacks >= 5 ? (stacks >= 10 ? " Bosses fully stunnable!" : " Bosses partially stunnable!") : "";
                return $"A mana stone that disrupts enemy recovery. +{stacks * 0.1f:F1}s stun duration.{stunBossNote}";
            case PerkType.SurgeStone:
                GameBalanceConfig surgeConfig = GameBalanceConfig.Instance;
                float ceilingBase = surgeConfig != null ? surgeConfig.critCeilingBase : 0.25f;
                float ceilingMax = surgeConfig != null ? surgeConfig.critCeilingMax : 0.80f;
                // Repeats GetCritCeiling's maths so this static method works without an instance.
                // Keep the two in step.
                float critCeiling = ceilingBase + (Mathf.Clamp(stacks, 0, 10) / 10f) * (ceilingMax - ceilingBase);
                return $"Surges fortune into critical power. +{pts} FAVOR, up to {critCeiling * 100f:F0}% crit at max FAVOR.";
            default: return "";
        }
    }

    /// <summary>Get stat preview for level-up cards: shows points gained and Stone-specific bonus</summary>
    public static string GetPerkStatsPreview(PerkType type, int newStacks)
    {
        int pts = GetAcceleratingPoints(newStacks);
        switch (type)
        {
            case PerkType.QuickStone:
                return $"+{pts} SPD";
            case PerkType.GravityStone:
                float kbPerStack = (GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.knockbackPerkPerStack : 0.15f) * 100f;
                float totalKB = newStacks * kbPerStack;
                return $"+{pts} STR | +{totalKB:F0}% KB";
            case PerkType.OmniStone:
                return $"+{pts} INT";
            case PerkType.EarthStone:
                return $"+{pts} DEF";

            case PerkType.VitalityStone:
                return $"+{pts} VIT | {newStacks + 1}x Tree Heal";
            case PerkType.VacuumStone:
                return $"{GetPickupRangeMultiplierForDisplay(newStacks):F1}x Range | {GetXPValueMultiplierForDisplay(newStacks):F1}x XP";
            case PerkType.TheDove:
                return $"{GetAcceleratingMultiplier(newStacks):F2}x FAVOR XP";
            case PerkType.GoldenManaPouch:
                return $"{GetCorePickupMultiplierForDisplay(newStacks):F1}x Range | {GetCoreValueMultiplierForDisplay(newStacks):F1}x Cores";
            case PerkType.ShadeStep:
                return $"{GetAcceleratingMultiplier(newStacks):F2}x EVA XP";
            case PerkType.StunStone:
                return $"+{newStacks * 0.1f:F1}s Stun{(newStacks >= 5 ? " | Boss Stun" : "")}";
            case PerkType.SurgeStone:
                GameBalanceConfig surgeConfig = GameBalanceConfig.Instance;
                float ceilingBase = surgeConfig != null ? surgeConfig.critCeilingBase : 0.25f;
                float ceilingMax = surgeConfig != null ? surgeConfig.critCeilingMax : 0.80f;
                float critCeiling = ceilingBase + (Mathf.Clamp(newStacks, 0, 10) / 10f) * (ceilingMax - ceilingBase);
                return $"+{pts} FAV | {critCeiling * 100f:F0}% Crit";
            default: return "";
        }
    }

    /// <summary>
    /// These display helpers mirror the instance multipliers but take an explicit stack count.
    /// Change both together, or the cards will disagree with the real effect.
    /// </summary>
    private static float GetPickupRangeMultiplierForDisplay(int stacks)
    {
        if (stacks <= 0) return 1f;
        return 1f + 0.275f * stacks * stacks / 10f;
    }
    private static float GetCorePickupMultiplierForDisplay(int stacks)
    {
        if (stacks <= 0) return 1f;
        float ratio = stacks / 10f;
        return 1f + 4f * ratio * ratio * ratio;
    }
    private static float GetCoreValueMultiplierForDisplay(int stacks)
    {
        if (stacks <= 0) return 1f;
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float perStack = config != null ? config.pouchValueBoostPerStack : 0.1f;
        return 1f + (stacks * perStack);
    }
    private static float GetXPValueMultiplierForDisplay(int stacks)
    {
        if (stacks <= 0) return 1f;
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float perStack = config != null ? config.vacuumValueBoostPerStack : 0.1f;
        return 1f + (stacks * perStack);
    }

    /// <summary>Get Stone color for UI</summary>
    public static Color GetPerkColor(PerkType type)
    {
        switch (type)
        {
            case PerkType.QuickStone: return new Color(1f, 0.9f, 0.2f); // Bright yellow
            case PerkType.GravityStone: return new Color(0.5f, 0.3f, 0.7f); // Dark purple
            case PerkType.OmniStone: return new Color(1f, 0.85f, 0.3f); // Golden
            case PerkType.EarthStone: return new Color(0.6f, 0.5f, 0.3f); // Earthy brown

            case PerkType.VitalityStone: return new Color(0.2f, 0.9f, 0.4f); // Vibrant emerald
            case PerkType.VacuumStone: return new Color(0.3f, 0.1f, 0.5f); // Void purple
            case PerkType.TheDove: return new Color(1f, 1f, 0.85f); // Soft white/creamy
            case PerkType.GoldenManaPouch: return new Color(1f, 0.75f, 0.1f); // Golden
            case PerkType.ShadeStep: return new Color(0.3f, 0.3f, 0.5f); // Shadow blue
            case PerkType.StunStone: return new Color(0.9f, 0.7f, 0.2f); // Gold/Yellow
            case PerkType.SurgeStone: return new Color(1f, 0.35f, 0.2f); // Fiery orange
            default: return Color.white;
        }
    }

    // Cached Stone icons (loaded once per type)
    private static Dictionary<PerkType, Sprite> iconCache = new Dictionary<PerkType, Sprite>();

    /// <summary>Get Stone icon from Resources (loaded once, cached by type)</summary>
    public static Sprite GetPerkIcon(PerkType type)
    {
        if (iconCache.TryGetValue(type, out Sprite cached))
            return cached;

        string filename = GetPerkFilename(type);
        Texture2D tex = Resources.Load<Texture2D>("Icons/Perks/" + filename);

        if (tex == null)
        {
            // A missing texture is cached as null, so Resources.Load is not tried again for that
            // type.
            iconCache[type] = null;
            return null;
        }

        // The pivot is centred and the scale is 100 pixels per unit. The sprite is built once per
        // type and stays shared through the static cache.
        Sprite sprite = Sprite.Create(tex,
            new Rect(0, 0, tex.width, tex.height),
            new Vector2(0.5f, 0.5f), 100f);
        iconCache[type] = sprite;
        return sprite;
    }

    /// <summary>Map Stone type to asset filename (without extension)</summary>
    private static string GetPerkFilename(PerkType type)
    {
        switch (type)
        {
            case PerkType.QuickStone: return "Quick_Stone";
            case PerkType.GravityStone: return "Gravity_Stone";
            case PerkType.OmniStone: return "Omni_Stone";
            case PerkType.EarthStone: return "Earth_Stone";
            case PerkType.VitalityStone: return "Vitality_Stone";
            case PerkType.VacuumStone: return "Vacuum_Stone";
            case PerkType.TheDove: return "The_Dove";
            case PerkType.GoldenManaPouch: return "Golden_Mana_Pouch";
            case PerkType.ShadeStep: return "Shade_Step";
            case PerkType.StunStone: return "Stun_Stone";
            case PerkType.SurgeStone: return "Surge_Stone";
            default: return type.ToString();
        }
    }

    /// <summary>Get count of active Stone types</summary>
    public int GetActivePerkCount()
    {
        return activePerks.Count;
    }

    /// <summary>Check if player has any of a specific Stone</summary>
    public bool HasPerk(PerkType type)
    {
        return activePerks.ContainsKey(type);
    }

    /// <summary>Get all active Stones and their stacks</summary>
    public Dictionary<PerkType, int> GetAllPerks()
    {
        // Returns a copy, so callers cannot change the stacks held here.
        return new Dictionary<PerkType, int>(activePerks);
    }

    /// <summary>Clear all Stones for a new run (called on restart)</summary>
    public void ClearForNewRun()
    {
        activePerks.Clear();
        // Slots are synced again after clearing so a new run uses the current unlock count.
        SyncSlotCount();
        OnPerksChanged?.Invoke();
    }
}
