/*
 * Bow weapon that fires each shot as a volley spread over time. Execute aims each arrow at the
 * nearest enemy in range that is inside the camera view, and stops when none is left.
 * ExecuteDirectional fires every arrow along one flattened direction. isFiring blocks a new volley
 * while the coroutine runs, and lastFireTime is set when the volley ends. Arrow count, spacing,
 * blast radius and knockback come from level and GameBalanceConfig, with built-in fallbacks.
 * Arrows come only from PoolManager.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Bow weapon: fires volleys of arrows at on-screen enemies or along a given direction.
/// </summary>
public class BowArrowAttack : BaseAttack
{
    /// <summary>
    /// Set for the whole volley coroutine; while it is set, both Execute paths return without
    /// starting a new volley.
    /// </summary>
    private bool isFiring;
    private float arrowSpeed = 18f;
    private float tickInterval = 0.25f;
    /// <summary>
    /// Tick interval and stick duration are passed to every arrow as they are, at every level.
    /// </summary>
    private float stickDuration = 1f;

    void Awake()
    {
        attackName = "Bow & Arrow";
        description = "Fire arrows that stick, burn, and explode on enemies.";
        attackColor = new Color(0.4f, 0.7f, 0.3f);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.bowBaseDamage : 10f;
        cooldown = cfg != null ? cfg.bowCooldown : 2.5f;
        range = cfg != null ? cfg.bowRange : 100f;
        // Replaces the field's initial 18 with the config value, or with 35 when there is no
        // config.
        arrowSpeed = cfg != null ? cfg.bowArrowSpeed : 35f;
    }

    protected override void Execute()
    {
        if (playerTransform == null || isFiring) return;
        StartCoroutine(FireSequence());
    }

    protected override void ExecuteDirectional(Vector3 direction)
    {
        if (playerTransform == null || isFiring) return;
        StartCoroutine(FireSequenceDirectional(direction));
    }

    // One arrow per level, clamped to the configured maximum; full volley from the cap level on.
    private int GetArrowCount()
    {
        // With the defaults (5 max, cap level 5): level 3 fires 3 arrows, level 0 is raised to 1,
        // and level 7 fires 5.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int maxArrows = cfg != null ? cfg.bowMaxArrows : 5;
        int capLevel = cfg != null ? cfg.bowArrowCapLevel : 5;
        if (level >= capLevel) return maxArrows;
        return Mathf.Clamp(level, 1, maxArrows);
    }

    // Auto-fire: smooth interval between the configured high/low endpoints by level.
    private float GetArrowDelay()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float hi = cfg != null ? cfg.bowArrowDelayMax : 1.0f;
        float lo = cfg != null ? cfg.bowArrowDelayMin : 0.5f;
        // Level 1 gives hi (1.0 s) and level 10 gives lo (0.5 s). Level 5 gives 1.0 − 0.5 × 4/9 ≈
        // 0.78 s. Lerp clamps its factor, so levels outside 1–10 stay at the endpoints.
        return Mathf.Lerp(hi, lo, (level - 1) / 9f);
    }

    IEnumerator FireSequence()
    {
        isFiring = true;

        int arrowCount = GetArrowCount();
        float delay = GetArrowDelay();

        for (int i = 0; i < arrowCount; i++)
        {
            // The target is chosen again for every arrow, so a volley can switch between enemies.
            Transform target = FindNearestOnScreen(playerTransform, GetRange());
            if (target == null)
            {
                // No enemy left — stop firing instead of shooting empty air.
                break;
            }

            Vector3 dir = (target.position - playerTransform.position);
            dir.y = 0;
            // An enemy closer than 0.1 units on the ground plane gets no arrow this step, but the
            // loop still waits and moves on.
            if (dir.magnitude > 0.1f)
            {
                dir.Normalize();
                playerTransform.rotation = Quaternion.LookRotation(dir);
                SpawnArrow(dir);
            }
            // There is no wait after the last arrow, so the cooldown stamp follows the final shot
            // right away.
            if (i < arrowCount - 1)
                yield return new WaitForSeconds(delay);
        }

        // The cooldown counts from the end of the volley, including when it stopped early for lack
        // of targets.
        lastFireTime = Time.time;
        isFiring = false;
    }

    IEnumerator FireSequenceDirectional(Vector3 direction)
    {
        isFiring = true;

        Vector3 dir = direction;
        dir.y = 0f;
        // A nearly vertical or zero direction falls back to world forward.
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        dir.Normalize();

        int arrowCount = GetArrowCount();
        float delay = GetArrowDelay();

        for (int i = 0; i < arrowCount; i++)
        {
            playerTransform.rotation = Quaternion.LookRotation(dir);
            SpawnArrow(dir);
            if (i < arrowCount - 1)
                yield return new WaitForSeconds(delay);
        }

        lastFireTime = Time.time;
        isFiring = false;
    }

    private float GetExplosionRadius()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return 0f;
        // Without config there is no blast. Otherwise the radius grows linearly: for example, base
        // 2 with 0.5 per level gives 3 at level 3.
        return cfg.bowExplosionRadiusBase + (level - 1) * cfg.bowExplosionRadiusPerLevel;
    }

    private float GetKnockbackDist()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return 0f;
        return cfg.bowKnockbackBase + (level - 1) * cfg.bowKnockbackPerLevel;
    }

    private float GetKnockbackStun()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? cfg.bowKnockbackStun : 0f;
    }

    /// <summary>Prefer camera-visible enemies so arrows spawn where the player can see.</summary>
    private Transform FindNearestOnScreen(Transform origin, float maxDist)
    {
        // Without a camera, the base class's FindNearest is used instead of on-screen filtering.
        Camera cam = WeaponSpriteUtil.Cam;
        if (cam == null)
            return FindNearest(origin, maxDist);

        // Starting best at maxDist leaves out anything beyond range. Distance is measured on the
        // XZ plane to the collider edge: a centre 10 away with radius 1 counts as 9.
        float best = maxDist;
        Transform bestT = null;
        Vector3 pos = origin.position;
        var enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI e = enemies[i];
            if (e == null || !e.IsAlive()) continue;
            if (!IsOnScreen(e, cam)) continue;
            Vector3 ep = e.transform.position;
            float dx = pos.x - ep.x, dz = pos.z - ep.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz) - e.GetXZColliderRadius();
            if (d < best) { best = d; bestT = e.transform; }
        }
        return bestT;
    }

    protected override bool IsEnemyInRange()
    {
        Camera cam = WeaponSpriteUtil.Cam;
        if (cam == null) return base.IsEnemyInRange();
        float maxDist = GetRange();
        Vector3 pos = playerTransform.position;
        var enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI e = enemies[i];
            if (e == null || !e.IsAlive()) continue;
            if (!IsOnScreen(e, cam)) continue;
            Vector3 ep = e.transform.position;
            float dx = pos.x - ep.x, dz = pos.z - ep.z;
            // Range is extended by the enemy's radius, so an enemy whose edge reaches the range
            // counts. Comparing squared values avoids a square root.
            float maxXZ = maxDist + e.GetXZColliderRadius();
            if (dx * dx + dz * dz <= maxXZ * maxXZ) return true;
        }
        return false;
    }

    private static bool IsOnScreen(BaseEnemyAI e, Camera cam)
    {
        Vector3 vp = cam.WorldToViewportPoint(e.transform.position);
        // vp.z > 0 rejects points behind the camera. The 0–1 checks test only the enemy's pivot,
        // so an enemy partly on screen with its pivot outside is rejected.
        return vp.z > 0f && vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f;
    }

    private void SpawnArrow(Vector3 dir)
    {
        GameObject proj = (PoolManager.Instance != null)
            ? PoolManager.Instance.GetArrow()
            : null;

        // A missing arrow is skipped; the volley keeps its timing and carries on.
        if (proj == null)
        {
            // Pool unavailable / exhausted — never Instantiate during combat.
            return;
        }

        proj.transform.position = OutwardSpawnPoint(0.55f);
        proj.transform.rotation = Quaternion.LookRotation(dir);
        proj.transform.localScale = Vector3.one;

        ArrowProjectile arrow = proj.GetComponent<ArrowProjectile>();

        // The arrow is activated before OnPoolSpawn and Initialize run on it.
        proj.SetActive(true);
        arrow.OnPoolSpawn();
        arrow.attackLevel = level;
        arrow.Initialize(GetDamage(), GetRange(), arrowSpeed, tickInterval, stickDuration,
            GetExplosionRadius(), GetCooldown(), GetKnockbackDist(), GetKnockbackStun());
    }

    protected override SFXType GetAttackSFX() { return SFXType.LightHit; }
    protected override bool IsPhysicalWeapon => true;

    public override float GetDamage()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // For example, baseDamage 10 at level 3 with 0.28 per level gives 10 × 1.56 = 15.6. Each
        // STR and DEX point then adds 0.5 before the mana multiplier is applied.
        float d = baseDamage * (1f + (level - 1) * ((cfg != null) ? cfg.attackDamagePerLevel : 0.28f));
        if (PlayerStats.Instance != null)
        {
            d += PlayerStats.Instance.TotalSTR * 0.5f;
            d += PlayerStats.Instance.TotalDEX * 0.5f;
        }
        return ApplyManaMultIfEligible(d);
    }

    public override string GetStatsText()
    {
        // Reports the current level's damage, arrow count, cooldown and blast radius, using the
        // same getters that the arrows use.
        return string.Format("Lv{0} | {1:F0} DMG x{2} | {3:F1}s | R{4:F1} Blast",
            level, GetDamage(), GetArrowCount(), GetCooldown(), GetExplosionRadius());
    }
}
