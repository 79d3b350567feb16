/*
 * Holds the server-supplied combat balance and the per-wave formulas for this config asset.
 * ApplyServerCombatBalance checks a string map from the server with TryServerFloat and
 * TryServerIntCurve and writes fields only after every key parses and passes its range check, so a
 * rejected map leaves the earlier values and revision as they were. HasServerCombatBalance reads
 * the revision that a successful apply sets. OnEnable resets the debug toggles on load. The other
 * methods compute enemy stats for a wave and keep positions inside a circular arena.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class GameBalanceConfig : ScriptableObject
{
    public static GameBalanceConfig Instance
    {
        get
        {
            // Loads lazily from Resources under "GameBalanceConfig"; if no asset is found the
            // field stays null and the load is tried again on the next access.
            if (_instance == null)
            {
                _instance = Resources.Load<GameBalanceConfig>("GameBalanceConfig");
            }
            return _instance;
        }
    }

    public bool HasServerCombatBalance => !string.IsNullOrEmpty(combatBalanceRevision);
    /// <summary>
    /// A null revision is reported as "OFFLINE", which is the state before any server balance is
    /// applied.
    /// </summary>
    public string CombatBalanceRevision => combatBalanceRevision ?? "OFFLINE";

    public bool ApplyServerCombatBalance(Dictionary<string, string> map)
    {
        // A missing or blank revision rejects the whole map before any value is parsed.
        if (map == null || !map.TryGetValue("combat_balance_revision", out var revision) || string.IsNullOrWhiteSpace(revision))
            return false;
        // Every key is required; the first missing or unparsable one returns false while all
        // fields are still unchanged.
        if (!TryServerFloat(map, "balance_attack_damage_per_level", out var damage) ||
            !TryServerFloat(map, "balance_attack_cooldown_reduction_per_level", out var cooldown) ||
            !TryServerFloat(map, "balance_attack_range_per_level", out var range) ||
            !TryServerFloat(map, "balance_gravity_well_base_damage", out var gwDamage) ||
            !TryServerFloat(map, "balance_gravity_well_cooldown", out var gwCooldown) ||
            !TryServerFloat(map, "balance_gravity_well_range", out var gwRange) ||
            !TryServerFloat(map, "balance_gravity_well_behind_offset", out var gwOffset) ||
            !TryServerFloat(map, "balance_gravity_well_pull_radius", out var gwPull) ||
            !TryServerFloat(map, "balance_gravity_well_pull_radius_per_level", out var gwPullPerLevel) ||
            !TryServerFloat(map, "balance_gravity_well_pull_speed", out var gwPullSpeed) ||
            !TryServerFloat(map, "balance_gravity_well_duration", out var gwDuration) ||
            !TryServerFloat(map, "balance_gravity_well_duration_per_level", out var gwDurationPerLevel) ||
            !TryServerFloat(map, "balance_gravity_well_tick_interval", out var gwTick) ||
            !TryServerFloat(map, "balance_gravity_well_crush_multiplier", out var gwCrush) ||
            !TryServerFloat(map, "balance_gravity_well_crush_stun", out var gwStun) ||
            !TryServerFloat(map, "balance_gravity_well_formation_spacing", out var gwSpacing) ||
            !TryServerIntCurve(map, "balance_gravity_well_max_targets", out var gwMaxTargets))
            return false;
        // The attack cooldown reduction must lie in [0, 1), and the gravity well cooldown,
        // duration, tick interval and formation spacing must be above zero. The max-targets curve
        // needs exactly BaseAttack.MAX_LEVEL entries, one per level.
        if (damage < 0f || cooldown < 0f || cooldown >= 1f || range < 0f ||
            gwDamage < 0f || gwCooldown <= 0f || gwRange < 0f || gwOffset < 0f ||
            gwPull < 0f || gwPullPerLevel < 0f || gwPullSpeed < 0f || gwDuration <= 0f ||
            gwDurationPerLevel < 0f || gwTick <= 0f || gwCrush < 0f || gwStun < 0f ||
            gwSpacing <= 0f || gwMaxTargets.Length != BaseAttack.MAX_LEVEL)
            return false;
        // Fields are assigned only after every check has passed, so a map is either applied in
        // full or not at all.
        attackDamagePerLevel = damage;
        attackCooldownReductionPerLevel = cooldown;
        attackRangePerLevel = range;
        gravityWellBaseDamage = gwDamage;
        gravityWellCooldown = gwCooldown;
        gravityWellRange = gwRange;
        gravityWellBehindOffset = gwOffset;
        gravityWellPullRadius = gwPull;
        gravityWellPullRadiusPerLevel = gwPullPerLevel;
        gravityWellPullSpeed = gwPullSpeed;
        gravityWellDuration = gwDuration;
        gravityWellDurationPerLevel = gwDurationPerLevel;
        gravityWellTickInterval = gwTick;
        gravityWellCrushDamageMultiplier = gwCrush;
        gravityWellCrushStunDuration = gwStun;
        gravWellFormationSpacing = gwSpacing;
        gravWellMaxTargets = gwMaxTargets;
        // The trimmed revision is stored last, which makes HasServerCombatBalance true.
        combatBalanceRevision = revision.Trim();
        return true;
    }

    static bool TryServerFloat(Dictionary<string, string> map, string key, out float value)
    {
        // The value is zero whenever false is returned. Invariant culture makes "1.5" parse the
        // same on every device locale, and NaN and infinity are rejected even though
        // float.TryParse accepts them.
        value = 0f;
        return map.TryGetValue(key, out var raw) &&
               float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
               !float.IsNaN(value) && !float.IsInfinity(value);
    }

    static bool TryServerIntCurve(Dictionary<string, string> map, string key, out int[] values)
    {
        values = null;
        if (!map.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
            return false;
        // The value is comma-separated: "1,2,3" gives [1,2,3]. An empty entry such as in "1,,2", a
        // non-integer, or any entry below 1 rejects the whole curve.
        var parts = raw.Split(',');
        if (parts.Length == 0)
            return false;
        var parsed = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed[i]) || parsed[i] < 1)
                return false;
        }
        values = parsed;
        return true;
    }

    void OnEnable()
    {
        // Reset every debug toggle to its safe default on load so the
        // Inspector field state (which persists between sessions) can't
        // accidentally cause invulnerable-from-frame-one or auto-skip-
        // to-results bugs after the device build relaunches. Designer
        // flips them on as needed for the current session.
        godMode = false;
        treeGodMode = false;
        oneShotKills = false;
        waveTest = new WaveTestConfig();
        testLoadoutEnabled = false;
        testSlot0Weapon = AttackType.None;
        testSlot1Attack = AttackType.None;
        testSlot2Attack = AttackType.None;
        testAttackLevel = 1;
        bagSlotTestMode = false;
        debugShowResultsOnBoot = false;
        debugBlockerFaceColours = false;
        debugGrantSurgeStoneMaxed = false;
        lanceGlobalHitstopTest = false;
        // The test duration is reset to 0.05 seconds rather than zero, so it has a usable value
        // when the test is turned on again.
        lanceGlobalHitstopTestDuration = 0.05f;
    }

    public float ComputeEnemyHP(int wave)
    {
        // Linear growth plus a power term: with a power of 2, wave 4 adds 4 times the per-wave HP
        // plus 16.
        return enemyHPBase + wave * enemyHPPerWave + Mathf.Pow(wave, enemyHPScalingPower);
    }

    public int ComputeEnemyHPInt(int wave)
    {
        return Mathf.RoundToInt(ComputeEnemyHP(wave));
    }

    public int ComputeEnemyXP(int wave)
    {
        return enemyXPBase + wave * enemyXPPerWave;
    }

    public float ComputeEnemySpeed(int wave)
    {
        // The square root makes speed growth slow down over time: wave 4 adds twice the scaling
        // and wave 16 only four times.
        return enemySpeedBase + Mathf.Sqrt(wave) * enemySpeedScaling;
    }

    public float ComputeEnemyDamage(int wave)
    {
        return enemyDmgBase + wave * enemyDmgPerWave;
    }

    /// <summary>
    /// How far a DROP ORB reaches to pick up another. It grows with the growth count,
    /// which is the same count that scales the value it carries, up to
    /// <see cref="combineReachGrowthMax"/> times the base radius.
    /// </summary>
    public float CombineReach(float baseRadius, int growthLevel)
    {
        // With 4 max growths, growth level 2 and a reach max of 3, frac is 0.5 and the reach is 1
        // + 0.5 * 2 = 2 times the base. Levels outside 0 to cap are clamped, and a reach max below
        // 1 counts as 1, so the reach never falls below the base radius.
        int cap = Mathf.Max(1, combineMaxGrowths);
        float frac = Mathf.Clamp01((float)growthLevel / cap);
        return baseRadius * (1f + frac * (Mathf.Max(1f, combineReachGrowthMax) - 1f));
    }

    public Vector3 ClampToArena(Vector3 position)
    {
        // Circle clamp on the XZ plane; the height is left untouched.
        float radius = Mathf.Max(1f, arenaRadius);
        var flat = new Vector2(position.x, position.z);
        float magnitude = flat.magnitude;
        if (magnitude <= radius) return position;
        // The point is scaled back onto the circle: with radius 10, (20, y, 0) becomes (10, y, 0).
        flat *= radius / magnitude;
        return new Vector3(flat.x, position.y, flat.y);
    }

    /// <summary>True once a position has gone past the playable boundary.</summary>
    public bool IsOutsideArena(Vector3 position)
    {
        float radius = Mathf.Max(1f, arenaRadius);
        // Squared distances avoid a square root. A point exactly on the radius counts as inside,
        // which matches the <= test in ClampToArena.
        return position.x * position.x + position.z * position.z > radius * radius;
    }
}
