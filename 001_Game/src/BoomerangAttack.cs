/*
 * Fires a pooled spinning chevron from the player toward the nearest enemy in range, or straight
 * ahead when none is found, and drives its whole flight from one coroutine. Execute picks the
 * target and direction, SpawnChevron readies a pooled instance with the current damage and tick
 * values, and BoomerangCycle moves it through three phases: homing flight, a stationary spin that
 * grows and shrinks the chevron and its collider, and a return to the player. The hits themselves
 * come from the BoomerangDisk on the chevron; the cycle reads its hit count at the end to grant
 * DEX XP before handing the object back to the pool or destroying it. BuildBoomerangPrototype
 * assembles the inactive chevron object with sprite, tip trails, trigger collider, kinematic body
 * and disk.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Boomerang — spinning chevron that travels to the nearest enemy,
/// expands while spinning in place, then returns to the player. The disk
/// deals repeating hits on everything it touches along the way.
/// </summary>
public class BoomerangAttack : BaseAttack
{
    private float tickInterval = 0.2f; // Fast ticks — many hits per pass
    /// <summary>
    /// Every frame of every phase forces the chevron's world Y to this value, so flight stays on a
    /// flat plane regardless of target height.
    /// </summary>
    private float FLIGHT_HEIGHT = 0.3f;
    private float BASE_SPIN_SPEED = 200f; // Base rotation speed - scaled by level
    private float FLIGHT_SPEED = 16f;
    /// <summary>
    /// Horizontal distance to the player at which the return flight ends and the chevron is put
    /// away.
    /// </summary>
    private float catchRadius = 1.5f;
    private float minCooldown = 1f;       // Hard floor for the level-scaled cooldown

    /// <summary>
    /// Each tunable comes from GameBalanceConfig when an instance exists, otherwise from a literal
    /// fallback equal to the field initialiser.
    /// </summary>
    private void Awake()
    {
        attackName = "Boomerang";
        description = "A spinning chevron that locks onto enemies and shreds them in place.";
        attackColor = new Color(0.7f, 0.7f, 0.75f);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.boomerangBaseDamage : 6f;
        cooldown = cfg != null ? cfg.boomerangCooldown : 4.0f;
        range = cfg != null ? cfg.boomerangRange : 7f;
        tickInterval = cfg != null ? cfg.boomerangTickInterval : 0.2f;
        FLIGHT_SPEED = cfg != null ? cfg.boomerangFlightSpeed : 16f;
        BASE_SPIN_SPEED = cfg != null ? cfg.boomerangSpinSpeed : 200f;
        catchRadius = cfg != null ? cfg.boomerangCatchRadius : 1.5f;
        minCooldown = cfg != null ? cfg.boomerangMinCooldown : 1f;
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        // Pick target before spawn so the chevron can lock on for its full path.
        Transform nearestEnemy = FindNearest(playerTransform, GetRange());
        Vector3 dir;
        if (nearestEnemy != null)
        {
            dir = (nearestEnemy.position - playerTransform.position).normalized;
        }
        else
        {
            dir = playerTransform.forward;
        }
        dir.y = 0f;
        // If the enemy sits almost straight above or below the player, flattening leaves a
        // near-zero vector, so world forward is used instead of normalising nothing.
        if (dir.magnitude < 0.01f) dir = Vector3.forward;
        dir.Normalize();

        float scale = GetBaseScale();
        Vector3 startPos = OutwardSpawnPoint(FLIGHT_HEIGHT);
        GameObject chevron = SpawnChevron(scale, startPos);
        // Without a pool instance nothing is fired for this activation.
        if (chevron == null) return;

        // nearestEnemy may be null here; the cycle then flies to a fixed point at full range along
        // dir.
        StartCoroutine(BoomerangCycle(chevron, nearestEnemy, dir, scale));
    }

    // --- helpers ---
    private float GetBaseScale() { return 0.85f + (level - 1) * 0.08f; }
    /// <summary>
    /// Worked at level 3: base scale 1.01, spin 1.1 s, spin speed 440 deg/s with the 200 default,
    /// grow multiplier 1.7.
    /// </summary>
    private float GetSpinDuration() { return 0.8f + (level - 1) * 0.15f; }
    private float GetSpinSpeed() { return BASE_SPIN_SPEED + (level - 1) * 120f; }
    /// <summary>
    /// With the 0.2 default the 0.06 floor takes over from level 11, where 0.2 - 10 * 0.015 = 0.05.
    /// </summary>
    private float GetTickInterval() { return Mathf.Max(0.06f, tickInterval - (level - 1) * 0.015f); }
    private float GetGrowMultiplier() { return 1.5f + (level - 1) * 0.1f; }

    /// <summary>
    /// Level reduction is floored at minCooldown before attack speed is applied, then the global
    /// minimum floors the result again. Example with defaults at level 5: 4 - 1.2 = 2.8 s, divided
    /// by the attack speed multiplier.
    /// </summary>
    public override float GetCooldown()
    {
        float c = cooldown - (level - 1) * 0.3f;
        c = Mathf.Max(minCooldown, c);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (PlayerStats.Instance != null)
            c /= PlayerStats.Instance.GetAttackSpeedMult();
        return Mathf.Max(cfg != null ? cfg.minAttackCooldown : 0.15f, c);
    }

    protected override SFXType GetAttackSFX() { return SFXType.WindHit; }
    protected override bool IsPhysicalWeapon { get { return true; } }

    public override float GetDamage()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // At level 3 with the 0.28 fallback: 6 * 1.56 = 9.36 before the STR and DEX bonuses and
        // the mana multiplier step.
        float dmg = baseDamage * (1f + (level - 1) * (cfg != null ? cfg.attackDamagePerLevel : 0.28f));
        if (PlayerStats.Instance != null)
        {
            dmg += PlayerStats.Instance.TotalSTR * 0.5f;
            dmg += PlayerStats.Instance.TotalDEX * 0.3f;
        }
        return ApplyManaMultIfEligible(dmg);
    }

    // --- chevron lifecycle ---
    private GameObject SpawnChevron(float scale, Vector3 startPos)
    {
        // Instances come only from the pool; with no PoolManager, Execute receives null and skips
        // the attack.
        GameObject chevron = PoolManager.Instance != null
            ? PoolManager.Instance.GetBoomerang()
            : null;
        if (chevron == null)
            return null;

        chevron.transform.localScale = Vector3.one * scale;
        chevron.transform.localRotation = Quaternion.identity;
        chevron.transform.position = startPos;
        SphereCollider sphereCol = chevron.GetComponent<SphereCollider>();
        // Keeps the trigger radius in proportion to the visual scale, matching the prototype's 0.5
        // at scale 1.
        if (sphereCol != null) sphereCol.radius = 0.5f * scale;

        // Disk component configures damage and hit tick.
        BoomerangDisk disk = chevron.GetComponent<BoomerangDisk>();
        // Damage and tick rate are captured once at spawn, so stat changes during a flight do not
        // affect this chevron.
        disk.Initialize(GetDamage(), GetTickInterval());
        chevron.SetActive(true);
        // Pool reset runs before the level is set, so the level-5 hit-stop is not cleared.
        disk.OnPoolSpawn();
        disk.hitstopLevel = level;
        return chevron;
    }

    // ---------------------------------------------------------------
    // Prototype template — builds the reusable chevron GameObject.
    // ---------------------------------------------------------------
    public static GameObject BuildBoomerangPrototype()
    {
        // Root object built inactive; it carries the collider, body and disk, with visuals as
        // children.
        GameObject root = new GameObject("BoomerangChevron");

        GameObject bladeObj = new GameObject("BoomerangSprite");
        bladeObj.transform.SetParent(root.transform);
        bladeObj.transform.localPosition = Vector3.zero;
        // Tilted 90 degrees on X so the sprite lies flat in the XZ plane, making rotation about
        // the root's up axis read as spinning.
        bladeObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        bladeObj.transform.localScale = Vector3.one * 0.15f;

        SpriteRenderer sr = bladeObj.AddComponent<SpriteRenderer>();
        Sprite sprite = WeaponSpriteUtil.LoadEdgeKeyedSprite("WeaponArt/BoomerangGreen");
        if (sprite != null)
        {
            sr.sprite = sprite;
        }
        sr.sortingOrder = 90;
        sr.color = Color.white;
        Material spriteMat = WeaponSpriteUtil.CreateSpriteOnTopMaterial();
        if (spriteMat != null) sr.material = spriteMat;

        Material trailMat = BuildTrailMaterial();
        // The two trails sit at opposite tips on local X, so as the root spins they trace two
        // arcs.
        TrailRenderer trailR = AddTipTrail(root.transform, "BoomerangTrailRight", new Vector3(0.55f, 0f, 0f), trailMat);
        TrailRenderer trailL = AddTipTrail(root.transform, "BoomerangTrailLeft", new Vector3(-0.55f, 0f, 0f), trailMat);

        // Radius 0.5 is the unit size later multiplied by the level and spin scale.
        SphereCollider col = root.AddComponent<SphereCollider>();
        col.isTrigger = true;
        col.radius = 0.5f;

        // A kinematic, gravity-free body lets Unity send trigger events while the chevron is moved
        // purely by setting its transform.
        Rigidbody rb = root.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = true;

        BoomerangDisk disk = root.AddComponent<BoomerangDisk>();
        disk.flightTrail = trailR;
        disk.flightTrailLeft = trailL;

        root.SetActive(false);
        return root;
    }

    private static TrailRenderer AddTipTrail(Transform parent, string name, Vector3 localPos, Material mat)
    {
        GameObject trailObj = new GameObject(name);
        trailObj.transform.SetParent(parent);
        trailObj.transform.localPosition = localPos;
        TrailRenderer tr = trailObj.AddComponent<TrailRenderer>();
        // Each trail lasts 0.35 s, tapering to zero width and fading from opaque to transparent.
        tr.time = 0.35f;
        tr.startWidth = 0.15f;
        tr.endWidth = 0f;
        tr.minVertexDistance = 0.04f;
        tr.alignment = LineAlignment.View;
        tr.startColor = new Color(0.75f, 0.92f, 1f, 1f);
        tr.endColor = new Color(0.75f, 0.92f, 1f, 0f);
        if (mat != null) tr.material = mat;
        return tr;
    }

    /// <summary>
    /// Prefers the shared sprite material; otherwise sets up a transparent URP Unlit (or
    /// Sprites/Default) with SrcAlpha/One blending. Returns null when neither shader is found, and
    /// callers then leave the default material.
    /// </summary>
    private static Material BuildTrailMaterial()
    {
        Material sprite = WeaponSpriteUtil.CreateSpriteOnTopMaterial();
        if (sprite != null) return sprite;

        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null) return null;
        Material mat = new Material(shader);
        mat.SetFloat("_Surface", 1f);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        mat.SetInt("_ZWrite", 0);
        mat.SetOverrideTag("RenderType", "Transparent");
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        mat.color = Color.white;
        return mat;
    }

    private IEnumerator BoomerangCycle(GameObject chevron, Transform target, Vector3 dir, float baseScale)
    {
        if (chevron == null) yield break;
        BoomerangDisk diskComp = chevron.GetComponent<BoomerangDisk>();
        SphereCollider chevronCollider = chevron.GetComponent<SphereCollider>();
        BaseEnemyAI targetAI = target != null ? target.GetComponent<BaseEnemyAI>() : null;
        float spinDuration = GetSpinDuration();
        float spinSpeed = GetSpinSpeed();
        float growMult = GetGrowMultiplier();

        // Without a target the chevron heads for a fixed point at full range along the chosen
        // direction.
        Vector3 destination = target != null
            ? target.position
            : playerTransform.position + dir * GetRange();

        while (chevron != null)
        {
            // Tracking follows a live target each frame; once it dies the last known position is
            // kept as destination.
            if (target != null && targetAI != null && targetAI.IsAlive())
                destination = target.position;

            Vector3 toTarget = destination - chevron.transform.position;
            toTarget.y = 0f;
            // Arrival is within 1 unit horizontally, which starts the spin phase.
            if (toTarget.magnitude < 1f) break;

            Vector3 moveDir = toTarget.normalized;
            chevron.transform.position += moveDir * FLIGHT_SPEED * Time.deltaTime;
            chevron.transform.position = new Vector3(chevron.transform.position.x, FLIGHT_HEIGHT, chevron.transform.position.z);
            // Flight phases use the unscaled base spin speed; only the spin phase uses the
            // level-scaled speed.
            chevron.transform.Rotate(Vector3.up, BASE_SPIN_SPEED * Time.deltaTime);
            yield return null;
        }

        if (chevron == null) yield break;

        float elapsed = 0f;
        Vector3 spinPos = chevron.transform.position;
        // Spin phase, with scale as a fraction of t. Example 1.1 s, grow 1.7: the first 0.165 s
        // ramps from 1 to 1.7, it holds at 1.7, and the last 0.165 s ramps back to 1.
        while (chevron != null && elapsed < spinDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / spinDuration;
            float scale;
            if (t < 0.15f)
                scale = Mathf.Lerp(1f, growMult, t / 0.15f);
            else if (t > 0.85f)
                scale = Mathf.Lerp(growMult, 1f, (t - 0.85f) / 0.15f);
            else
                scale = growMult;
            chevron.transform.localScale = Vector3.one * (baseScale * scale);
            if (chevronCollider != null) chevronCollider.radius = 0.5f * baseScale * scale;
            // Position is pinned to where the flight ended, so the disk spins in place while it
            // expands.
            chevron.transform.position = new Vector3(spinPos.x, FLIGHT_HEIGHT, spinPos.z);
            chevron.transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime);
            yield return null;
        }

        if (chevron == null) yield break;
        // Restores exact base size and collider radius before the return flight, whatever the last
        // spin frame left.
        chevron.transform.localScale = Vector3.one * baseScale;
        if (chevronCollider != null) chevronCollider.radius = 0.5f * baseScale;

        while (chevron != null)
        {
            // Losing the player ends the return immediately and the chevron is put away where it
            // is.
            if (playerTransform == null) break;
            Vector3 toPlayer = playerTransform.position - chevron.transform.position;
            toPlayer.y = 0f;
            if (toPlayer.magnitude < catchRadius) break;

            Vector3 moveDir = toPlayer.normalized;
            chevron.transform.position += moveDir * FLIGHT_SPEED * Time.deltaTime;
            chevron.transform.position = new Vector3(chevron.transform.position.x, FLIGHT_HEIGHT, chevron.transform.position.z);
            chevron.transform.Rotate(Vector3.up, BASE_SPIN_SPEED * Time.deltaTime);
            yield return null;
        }

        // DEX XP equal to the current cooldown is granted only if the disk landed at least one hit
        // this pass.
        if (diskComp != null && diskComp.totalHits > 0 && PlayerStats.Instance != null)
            PlayerStats.Instance.AddDexXP(GetCooldown());

        if (chevron != null)
        {
            if (PoolManager.Instance != null)
                PoolManager.Instance.ReturnBoomerang(chevron);
            else
                Destroy(chevron);
        }
    }

    public override string GetStatsText()
    {
        float spinTime = GetSpinDuration();
        // Spin time is shown alongside the level-scaled damage and cooldown.
        return $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s CD | {spinTime:F1}s Spin | Physical";
    }
}
