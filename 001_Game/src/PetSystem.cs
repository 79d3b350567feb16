/*
 * Keeps a level and XP count for each of two pets, loads them from PlayerPrefs in Awake and writes
 * them back after each change, but flushes PlayerPrefs to disk only on pause, quit or destroy. The
 * equipped pet comes from the inventory's pet slot. XP is added only to that pet, and a loop
 * spends surplus XP on several level-ups, raising the XP-changed and level-up callbacks along the
 * way. Fire cooldown, damage and heal rate are derived from level through GameBalanceConfig, with
 * fixed fallbacks when no config exists. SpawnEquippedPet first despawns any existing pet, then
 * builds one pet GameObject next to the player.
 */
using System;
using UnityEngine;

public class PetSystem : MonoBehaviour
{
    public const string PP_LEVEL      = "pet_orby_level";
    public const string PP_XP         = "pet_orby_xp";
    public const string PP_SPROUT_LEVEL = "pet_sprout_level";
    public const string PP_SPROUT_XP    = "pet_sprout_xp";

    /// <summary>
    /// With no inventory this is Empty, so every Is*Equipped check reads false and AddPetXP
    /// discards its XP.
    /// </summary>
    public ShopItemType EquippedPetType =>
        InventoryManager.Instance != null ? InventoryManager.Instance.GetPetSlot() : ShopItemType.Empty;

    public bool IsOrbyEquipped   => EquippedPetType == ShopItemType.Orby;
    public bool IsSproutEquipped => EquippedPetType == ShopItemType.Sprout;
    public bool IsAnyPetEquipped => EquippedPetType == ShopItemType.Orby || EquippedPetType == ShopItemType.Sprout;

    /// <summary>
    /// Becomes true once SpawnEquippedPet builds Orby, and false again after DespawnPets; a Sprout
    /// spawn leaves it false.
    /// </summary>
    public bool IsOrbyAlive => orbyGameObject != null && orbyAI != null;

    public static PetSystem Instance { get; private set; }

    public int OrbyLevel { get; private set; } = 1;
    public int OrbyXP { get; private set; }
    public int SproutLevel { get; private set; } = 1;
    public int SproutXP { get; private set; }

    /// <summary>
    /// Despite the Orby names, CapturePreRunSnapshot fills these from whichever pet is equipped.
    /// </summary>
    public int PreRunOrbyLevel { get; private set; } = 1;
    public int PreRunOrbyXP    { get; private set; }

    /// <summary>
    /// Holds the XP that AddPetXP actually credited since the last snapshot; XP dropped because no
    /// pet is equipped or the pet is capped is not counted.
    /// </summary>
    public int RunXPGained { get; private set; }

    public ShopItemType LastLeveledPet { get; private set; } = ShopItemType.Orby;

    public void CapturePreRunSnapshot()
    {
        // With Empty equipped, GetLevel and GetXP fall through to Orby's values.
        PreRunOrbyLevel = GetLevel(EquippedPetType);
        PreRunOrbyXP    = GetXP(EquippedPetType);
        RunXPGained     = 0;
    }

    private GameObject orbyGameObject;
    private OrbyAI      orbyAI;
    private GameObject sproutGameObject;
    private SproutPetAI sproutAI;

    public Action<int> OnPetXPChanged;
    public Action<int> OnPetLeveledUp;

    // PlayerPrefs.Save hitches on Android, so Save() only writes the keys — the
    // flush happens at pause/quit instead.
    private bool prefsDirty;

    /// <summary>
    /// Any type other than Sprout, Empty included, maps to Orby's fields.
    /// </summary>
    public int GetLevel(ShopItemType pet) => pet == ShopItemType.Sprout ? SproutLevel : OrbyLevel;
    public int GetXP    (ShopItemType pet) => pet == ShopItemType.Sprout ? SproutXP    : OrbyXP;

    public int EquippedPetLevel => GetLevel(EquippedPetType);
    public int EquippedPetXP    => GetXP(EquippedPetType);

    public static string PetDisplayName(ShopItemType pet) =>
        pet == ShopItemType.Sprout ? "Sprout" : "Orby";

    private void Awake()
    {
        // A duplicate removes only this component, not its GameObject.
        if (Instance == null) Instance = this;
        else { Destroy(this); return; }

        // The Max calls force a missing or negative stored value back to level 1 and XP 0.
        OrbyLevel   = Mathf.Max(1, PlayerPrefs.GetInt(PP_LEVEL,       1));
        OrbyXP      = Mathf.Max(0, PlayerPrefs.GetInt(PP_XP,          0));
        SproutLevel = Mathf.Max(1, PlayerPrefs.GetInt(PP_SPROUT_LEVEL, 1));
        SproutXP    = Mathf.Max(0, PlayerPrefs.GetInt(PP_SPROUT_XP,    0));
    }

    private void Save()
    {
        PlayerPrefs.SetInt(PP_LEVEL,       OrbyLevel);
        PlayerPrefs.SetInt(PP_XP,          OrbyXP);
        PlayerPrefs.SetInt(PP_SPROUT_LEVEL, SproutLevel);
        PlayerPrefs.SetInt(PP_SPROUT_XP,    SproutXP);
        prefsDirty = true; // flushed at pause/quit, not every level-up
    }

    private void FlushPrefsIfDirty()
    {
        if (!prefsDirty) return;
        // The flag is cleared first, so a later Save marks the data dirty again and it is flushed
        // again.
        prefsDirty = false;
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Flushes only when entering pause, not on resume.
    /// </summary>
    private void OnApplicationPause(bool paused) { if (paused) FlushPrefsIfDirty(); }
    private void OnApplicationQuit()             => FlushPrefsIfDirty();

    private void OnDestroy()
    {
        FlushPrefsIfDirty();
        // Only the registered instance clears the static, so destroying a duplicate leaves the
        // live one reachable.
        if (Instance == this) Instance = null;
    }

    public float GetOrbyFireCooldown()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return 3f;
        // For example, with base 3, per-level 0.05 and level 11: 3 - 10 × 0.05 = 2.5. The minimum
        // cooldown then sets the floor.
        float cd = cfg.petOrbyBaseFireCooldown - (OrbyLevel - 1) * cfg.petOrbyFireCooldownPerLevel;
        return Mathf.Max(cfg.petOrbyMinFireCooldown, cd);
    }

    public float GetOrbyTotalSTR()
    {
        // Pet strength starts at 10 at level 1 and gains 1 per level (level 5 gives 14). A share
        // of the player's TotalSTR is added when both the config and the player stats exist.
        float petSTR = 10f + (OrbyLevel - 1) * 1f;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float playerBonus = (cfg != null && PlayerStats.Instance != null)
            ? PlayerStats.Instance.TotalSTR * cfg.petPlayerSTRInfluence
            : 0f;
        return petSTR + playerBonus;
    }

    public float GetOrbyDamage()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Without a config this returns a flat 18 and ignores STR entirely.
        if (cfg == null) return 18f;
        return cfg.petOrbyBaseDamage + GetOrbyTotalSTR() * cfg.petOrbyDamagePerSTR;
    }

    public int GetXPRequiredForNextLevel(ShopItemType pet)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return 20;
        int lv = GetLevel(pet);
        // At max level this returns int.MaxValue, so AddPetXP's loop condition fails and the
        // progress bar reads full. Both pets share the petOrby curve settings.
        if (lv >= cfg.petOrbyMaxLevel) return int.MaxValue;
        // For example, base 20, power 1.5 and level 4 give 20 × 4^1.5 = 160.
        return Mathf.RoundToInt(cfg.petOrbyBaseXP * Mathf.Pow(lv, cfg.petOrbyXPPower));
    }

    public int GetXPRequiredForNextLevel() => GetXPRequiredForNextLevel(EquippedPetType);

    public float GetXPProgressPercent(ShopItemType pet)
    {
        int req = GetXPRequiredForNextLevel(pet);
        // A non-positive requirement also reads as full, which avoids a division by zero.
        if (req <= 0 || req == int.MaxValue) return 1f;
        return Mathf.Clamp01((float)GetXP(pet) / (float)req);
    }

    public float GetXPProgressPercent() => GetXPProgressPercent(EquippedPetType);

    public void AddPetXP(int amount)
    {
        if (amount <= 0) return;
        ShopItemType pet = EquippedPetType;
        // With no pet equipped the XP is dropped and RunXPGained is not touched.
        if (pet != ShopItemType.Orby && pet != ShopItemType.Sprout) return;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int cap = cfg != null ? cfg.petOrbyMaxLevel : 200;
        // A capped pet stops storing XP, and that XP is not counted in RunXPGained either.
        if (GetLevel(pet) >= cap) return;

        SetXP(pet, GetXP(pet) + amount);
        RunXPGained += amount;
        // Reports the total before any level-up subtracts from it.
        OnPetXPChanged?.Invoke(GetXP(pet));

        // Caps one call at ten level-ups, and any surplus XP waits for the next AddPetXP. Without
        // a config the requirement is always 20: XP 15 plus 30 gives 45, which becomes level +1
        // with 25 left, then level +2 with 5 left.
        int safety = 0;
        while (GetLevel(pet) < cap && GetXP(pet) >= GetXPRequiredForNextLevel(pet) && safety < 10)
        {
            int req = GetXPRequiredForNextLevel(pet);
            SetXP(pet, GetXP(pet) - req);
            SetLevel(pet, GetLevel(pet) + 1);
            LastLeveledPet = pet;
            OnPetLeveledUp?.Invoke(GetLevel(pet));
            safety++;
        }
        // Save runs once after the loop, not once per level.
        Save();
    }

    private void SetLevel(ShopItemType pet, int v)
    { if (pet == ShopItemType.Sprout) SproutLevel = v; else OrbyLevel = v; }
    private void SetXP(ShopItemType pet, int v)
    { if (pet == ShopItemType.Sprout) SproutXP = v; else OrbyXP = v; }

    /// <summary>
    /// Despite its name, this gives 1 XP to whichever pet is equipped, Sprout included.
    /// </summary>
    public void OnOrbyKill() => AddPetXP(1);

    public void RestoreFromServer(int level, long xp) => RestoreFromServer(null, level, xp);

    public void RestoreFromServer(string petServerKey, int level, long xp)
    {
        // Any key other than "sprout", null from the short overload included, restores Orby.
        ShopItemType pet = petServerKey == "sprout" ? ShopItemType.Sprout : ShopItemType.Orby;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int cap = cfg != null ? cfg.petOrbyMaxLevel : 200;
        SetLevel(pet, Mathf.Clamp(level, 1, cap));
        // The long value is squeezed into int range with negatives raised to 0. No level-up pass
        // runs here, so XP above the requirement stays stored as-is until AddPetXP runs.
        SetXP(pet,    (int)Math.Max(0, Math.Min(xp, int.MaxValue)));
        Save();
        // Fires only the XP callback, never OnPetLeveledUp.
        OnPetXPChanged?.Invoke(GetXP(pet));
    }

    public float GetSproutHealPerSecond()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float max    = cfg != null ? cfg.petSproutHealMaxPerSecond : 50f;
        float power  = cfg != null ? Mathf.Max(0.1f, cfg.petSproutHealCurvePower) : 1.5f;
        float min    = cfg != null ? cfg.petSproutHealMinPerSecond : 0.5f;
        int   cap    = cfg != null ? Mathf.Max(1,   cfg.petOrbyMaxLevel) : 200;
        // t is the fraction of max level reached, and the heal rate is max × t^power clamped to
        // [min, max]. With no config, level 100 of 200 gives 50 × 0.5^1.5 ≈ 17.7 per second, while
        // level 1 gives ≈ 0.02, which is raised to 0.5.
        float t      = Mathf.Clamp01((float)SproutLevel / cap);
        return Mathf.Clamp(max * Mathf.Pow(t, power), min, max);
    }

    public void SpawnEquippedPet(Transform player)
    {
        if (player == null) return;
        // Despawning first means a repeat call or a pet swap never leaves an old pet behind.
        DespawnPets();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        if (IsOrbyEquipped)
        {
            orbyGameObject = new GameObject("Orby");
            // Placed beside and slightly behind the player at hover height. Initialize runs right
            // after AddComponent so the AI knows whom to follow.
            Vector3 spawnPos = player.position + new Vector3(2f, cfg != null ? cfg.petOrbyHoverHeight : 2f, -1f);
            orbyGameObject.transform.position = spawnPos;
            orbyAI = orbyGameObject.AddComponent<OrbyAI>();
            orbyAI.Initialize(player);
        }
        else if (IsSproutEquipped)
        {
            sproutGameObject = new GameObject("SproutPet");
            Vector3 spawnPos = player.position + new Vector3(-1.6f, cfg != null ? cfg.petSproutHoverHeight : 1.8f, -0.8f);
            sproutGameObject.transform.position = spawnPos;
            sproutAI = sproutGameObject.AddComponent<SproutPetAI>();
            sproutAI.Initialize(player);
        }
    }

    public void SpawnOrby(Transform player) => SpawnEquippedPet(player);

    public void DespawnPets()
    {
        // Destroy takes effect at frame end, but the references are nulled now so IsOrbyAlive
        // turns false at once.
        if (orbyGameObject != null)
        {
            Destroy(orbyGameObject);
            orbyGameObject = null;
            orbyAI = null;
        }
        if (sproutGameObject != null)
        {
            Destroy(sproutGameObject);
            sproutGameObject = null;
            sproutAI = null;
        }
    }

    public void DespawnOrby() => DespawnPets();
}
