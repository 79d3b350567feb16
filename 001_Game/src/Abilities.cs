/*
 * Fire and water mana attacks built on BaseAttack, plus the two runtime objects the water attack
 * spawns. FireBurstAttack damages everything found by one sphere overlap around the player in a
 * single Execute call. WaterWaveAttack picks a direction flattened to the ground and, if no wave
 * of its own is alive, creates a TidalWaveProjectile. That projectile moves each frame, damages
 * what its box overlap touches and lays trail puddles. On Finish it hands its first-hit-to-end
 * segment to a TidalDotZone coroutine, which ticks damage until its lifetime runs out. Tuning
 * comes from GameBalanceConfig.Instance when present, else from literal defaults.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fire mana: radial eruption centered on player, damaging every enemy in range.
/// </summary>
public class FireBurstAttack : BaseAttack
{
    /// <summary>
    /// Reused each cast so a target counts once even when several of its colliders fall inside the
    /// sphere.
    /// </summary>
    private readonly HashSet<IDamageable> damaged = new HashSet<IDamageable>();

    /// <summary>
    /// Config values replace the literal defaults only if GameBalanceConfig.Instance already exists
    /// when this Awake runs.
    /// </summary>
    private void Awake()
    {
        attackName = "Flame Burst";
        description = "Fire mana erupts outward, scorching all nearby enemies.";
        attackColor = new Color(1f, 0.4f, 0.1f);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.fireBaseDamage : 12f;
        cooldown = cfg != null ? cfg.fireCooldown : 2.5f;
        range = cfg != null ? cfg.fireRange : 5f;
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        float aoe = GetRange();
        float dmg = GetDamage();

        // Hits are read back from the shared PhysicsHelper.HitBuffer, so this loop has to finish
        // before any other overlap call refills it.
        int count = PhysicsHelper.OverlapSphere(playerTransform.position, aoe);

        damaged.Clear();
        for (int i = 0; i < count; i++)
        {
            Collider hit = PhysicsHelper.HitBuffer[i];
            IDamageable target = hit.GetComponent<IDamageable>();
            // Falls back to a parent so colliders on child objects still resolve to the damageable
            // root.
            if (target == null) target = hit.GetComponentInParent<IDamageable>();
            // HashSet.Add returns false for a target already handled this cast, which skips the
            // duplicate.
            if (target == null || !target.IsAlive || !damaged.Add(target))
                continue;

            // Enemies take damage without the built-in effect and get a fire hit effect at their
            // surface point; other damageables take plain TakeDamage.
            BaseEnemyAI enemy = target as BaseEnemyAI;
            if (enemy != null)
            {
                enemy.TakeDamageNoVFX(dmg, true);
                HitEffectManager.Instance?.SpawnHit(enemy.GetHitEffectSurfacePosition(), HitEffectType.Fire, 0.5f);
            }
            else
            {
                target.TakeDamage(dmg);
            }
        }

        // The explosion is sized from the range, e.g. a range of 5 gives a scale argument of 1.25.
        HitEffectManager.Instance?.SpawnFireExplosion(PlayerModelAnchors.HalfHeight(playerTransform), aoe / 4f);
    }

    protected override SFXType GetAttackSFX() { return SFXType.FireHit; }

    public override string GetStatsText()
    {
        float dmg = GetDamage();
        float cd = GetCooldown();
        return "Lv" + level + " | " + dmg.ToString("F0") + " DMG | " + cd.ToString("F1") + "s | AoE Burst";
    }
}

/// <summary>
/// Water mana: piercing tidal wave sent toward the nearest enemy or the given direction. Pushes enemies back.
/// </summary>
public class WaterWaveAttack : BaseAttack
{
    private float coneAngle = 60f;
    private readonly HashSet<IDamageable> damaged = new HashSet<IDamageable>();
    /// <summary>
    /// Last spawned wave; Unity's overloaded null check turns true once that wave object is
    /// destroyed, which allows the next cast.
    /// </summary>
    private TidalWaveProjectile activeWave;

    private void Awake()
    {
        attackName = "Tidal Wave";
        description = "Water mana crashes forward in a wide arc, pushing enemies back.";
        attackColor = new Color(0.2f, 0.6f, 1f);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.waterBaseDamage : 8f;
        cooldown = cfg != null ? cfg.waterCooldown : 2.2f;
        range = cfg != null ? cfg.waterRange : 6f;
        coneAngle = cfg != null ? cfg.waterConeAngle : 60f;
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        // Auto-cast aims at the nearest target within range and does nothing when none is found.
        Transform nearest = FindNearest(playerTransform, GetRange());
        if (nearest == null) return;

        Vector3 fwd = nearest.position - playerTransform.position;
        // Flattened to the ground plane; a target almost straight above or below (squared length
        // under 0.01) cancels the cast.
        fwd.y = 0;
        if (fwd.sqrMagnitude < 0.01f) return;
        fwd.Normalize();
        DoTidalWave(fwd);
    }

    protected override void ExecuteDirectional(Vector3 direction)
    {
        if (playerTransform == null) return;
        direction.y = 0;
        // A zero aim direction falls back to world forward instead of cancelling.
        if (direction.sqrMagnitude < 0.01f)
            direction = Vector3.forward;
        direction.Normalize();
        DoTidalWave(direction);
    }

    private void DoTidalWave(Vector3 fwd)
    {
        // Only one wave per attack at a time; a cast while the previous wave is alive spawns
        // nothing.
        if (activeWave != null) return;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float travelRange = GetRange();
        float dmg = GetDamage();
        // The configured width is floored at 1; the projectile halves it for its box extent.
        float width = cfg != null ? Mathf.Max(1f, cfg.waterWaveWidth) : 3.5f;
        float kbSpeed = CalculateKnockbackSpeed(knockbackWeight);

        // Built as a standalone object rather than a child of the player, so player movement does
        // not drag the wave.
        GameObject waveObj = new GameObject("TidalWave");
        waveObj.AddComponent<CombatCleanupTag>();
        waveObj.transform.position = OutwardSpawnPoint(0.1f);

        TidalWaveProjectile proj = waveObj.AddComponent<TidalWaveProjectile>();
        // Initialize has to run right after AddComponent, since Update reads the speed, direction
        // and extents it sets.
        proj.Initialize(fwd, dmg, travelRange, width, level, kbSpeed);
        activeWave = proj;
    }

    protected override SFXType GetAttackSFX() { return SFXType.WaterHit; }

    public override string GetStatsText()
    {
        float dmg = GetDamage();
        float cd = GetCooldown();
        return "Lv" + level + " | " + dmg.ToString("F0") + " DMG | " + cd.ToString("F1") + "s | Piercing wave + trail";
    }
}

/// <summary>
/// Short-lived tidal wave: travels forward, piercing enemies per level.
/// From level 3, enemies still inside the wave take repeated pass damage (separate cooldowns per enemy).
/// Hits trigger a short impact hold pause, then travel resumes.
/// Leaves a DoT zone from the first hit to where the wave ends.
/// </summary>
public class TidalWaveProjectile : MonoBehaviour
{
    private Vector3 dir;
    private float speed;
    private float maxRange;
    private float damage;
    private float halfWidth;
    private float kbSpeed;
    private int maxPierces;
    /// <summary>
    /// Counts frames in which at least one new target was hit, not individual targets; compared
    /// against maxPierces to end the wave.
    /// </summary>
    private int pierceLayers;
    private bool stutterHits;

    private Vector3 start;
    private Vector3 firstHitPoint;
    private bool hasFirstHit;

    private float trailSpacing;
    private float nextPuddleDist;

    /// <summary>
    /// Per-target time when the next pass tick may land; first contact seeds it, so repeat damage
    /// waits one interval.
    /// </summary>
    private readonly Dictionary<IDamageable, float> nextTickTime = new Dictionary<IDamageable, float>();
    private float passTickInterval;
    private float passTickDamage;

    /// <summary>
    /// Targets that already took the full first-contact hit; later overlaps only qualify for pass
    /// ticks.
    /// </summary>
    private readonly HashSet<IDamageable> firstContact = new HashSet<IDamageable>();
    private float impactHold;
    private float hitFreeze;
    /// <summary>
    /// Remaining impact pause; while positive the wave does not advance but still checks overlaps.
    /// </summary>
    private float holdTimer;

    private GameObject cleaveVfx;

    /// <summary>width is total front-line width (same as range preview slider).</summary>
    public void Initialize(Vector3 direction, float dmg, float range, float width, int level, float knockbackSpeed)
    {
        dir = direction.normalized;
        damage = dmg;
        // Range is floored at 2 and the half width at 0.25 whatever the caller passes.
        maxRange = Mathf.Max(2f, range);
        halfWidth = Mathf.Max(0.5f, width) * 0.5f;
        kbSpeed = knockbackSpeed;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float defaultTravel = cfg != null ? Mathf.Max(3f, cfg.waterWaveTravelSpeed) : 8f;
        float baseSpeed = cfg != null ? Mathf.Max(2f, cfg.waterWaveSpeedLevel1) : 5f;
        float speedPerLvl = cfg != null ? Mathf.Max(0f, cfg.waterWaveSpeedPerLevel) : 0.75f;
        // Speed grows per level and is capped by the travel speed, e.g. the defaults give 5 at
        // level 1, 6.5 at level 3 and the cap of 8 from level 5 on.
        speed = Mathf.Min(defaultTravel, baseSpeed + (level - 1) * speedPerLvl);

        passTickInterval = cfg != null ? Mathf.Max(0.05f, cfg.waterWavePassTickInterval) : 0.18f;
        passTickDamage = damage * (cfg != null ? Mathf.Clamp01(cfg.waterWavePassDamageFraction) : 0.5f);

        // Level 10 and up is effectively unlimited; below that level 1 gives 1 and level 4 gives
        // 3, and the wave ends on the hitting frame that pushes pierceLayers past this.
        maxPierces = level >= 10 ? 999 : Mathf.Max(1, level - 1);
        stutterHits = level >= 3;
        impactHold = cfg != null ? Mathf.Max(0f, cfg.waterWaveImpactHoldSeconds) : 0.06f;
        hitFreeze = cfg != null ? Mathf.Max(0f, cfg.waterWaveHitFreezeSeconds) : 0.08f;
        trailSpacing = cfg != null ? Mathf.Max(0.8f, cfg.waterWaveDotRadius) : 2.5f;
        start = transform.position;
        transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

        // Elemental AoE sword sweep art — front cone covers full declared width/range.
        cleaveVfx = HitEffectManager.Instance != null
            ? HitEffectManager.Instance.SpawnTravelingCleave(transform.position, dir, width)
            : null;

        // Backstop lifetime in case neither the pierce limit nor the range ends the wave first;
        // OnDestroy then returns the cleave art.
        Destroy(gameObject, 8f);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        float stepDist = 0f;

        if (holdTimer > 0f)
        {
            holdTimer -= dt;
        }
        else
        {
            stepDist = speed * dt;
            transform.position += dir * stepDist;
        }

        if (cleaveVfx != null)
            cleaveVfx.transform.position = transform.position;

        // Straight-line distance from the start equals path length here because dir never changes
        // after Initialize.
        float traveled = Vector3.Distance(start, transform.position);

        // Box half extents are halfWidth sideways and 1.6 vertically, and along the path half this
        // frame's step plus 0.7, e.g. a 0.1 step gives 0.75, so the box grows with the step.
        Vector3 ext = new Vector3(halfWidth, 1.6f, stepDist * 0.5f + 0.7f);
        int count = PhysicsHelper.OverlapBox(transform.position, ext, transform.rotation);
        bool thisStepHit = false;
        float now = Time.time;

        for (int i = 0; i < count; i++)
        {
            Collider hit = PhysicsHelper.HitBuffer[i];
            if (hit == null)
                continue;

            IDamageable target = hit.GetComponent<IDamageable>();
            if (target == null) target = hit.GetComponentInParent<IDamageable>();
            if (target == null || !target.IsAlive)
                continue;

            // Add fails for targets already hit, which sends them to the pass-tick branch instead
            // of a second full hit.
            if (!firstContact.Add(target))
            {
                // Pass ticks exist only from level 3; a target with no stored time ticks at once.
                if (stutterHits && (!nextTickTime.TryGetValue(target, out float t0) || now >= t0))
                {
                    nextTickTime[target] = now + passTickInterval;
                    BaseEnemyAI passEnemy = target as BaseEnemyAI;
                    if (passEnemy != null)
                        passEnemy.TakeDamageFromMana(passTickDamage, HitEffectType.Ice);
                    else
                        target.TakeDamage(passTickDamage);
                }
                continue;
            }

            nextTickTime[target] = now + passTickInterval;
            BaseEnemyAI enemy = target as BaseEnemyAI;
            if (enemy != null)
            {
                enemy.TakeDamageFromMana(damage, HitEffectType.Ice);
                // Stun starts at hitFreeze for enemies that allow hit stop, and a knockback raises
                // it to at least 0.3 seconds.
                float stun = (hitFreeze > 0f && enemy.CanHitStopOn) ? hitFreeze : 0f;
                EnemyPhysics physics = enemy.GetComponent<EnemyPhysics>();
                if (physics != null && kbSpeed > 0f)
                {
                    physics.RegisterKnockback(dir, kbSpeed);
                    stun = Mathf.Max(stun, 0.3f);
                }
                if (stun > 0f) enemy.Stun(stun);
            }
            else
            {
                target.TakeDamage(damage);
            }
            thisStepHit = true;

            if (hit != null)
                HitEffectManager.Instance?.SpawnTrailPuddle(hit.transform.position, dir, halfWidth * 2f, DotDuration());
        }

        // Any new hit this frame pauses travel for impactHold seconds.
        if (thisStepHit && impactHold > 0f)
            holdTimer = impactHold;

            // The first hitting frame fixes where the trail and the DoT zone begin.
            if (thisStepHit && !hasFirstHit)
            {
                hasFirstHit = true;
                firstHitPoint = transform.position;
                nextPuddleDist = 0f;
            }

        if (thisStepHit)
            pierceLayers++;

        // Trail from first hit forward — fixed spacing, fewer but larger puddles
        if (hasFirstHit)
        {
            float distFromFirstHit = Vector3.Distance(firstHitPoint, transform.position);
            // Catches up by several puddles if the wave moved more than one spacing; e.g. spacing
            // 2.5 and 6 units since the first hit gives puddles at 0, 2.5 and 5.
            while (nextPuddleDist <= distFromFirstHit)
            {
                HitEffectManager.Instance?.SpawnTrailPuddle(
                    firstHitPoint + dir * nextPuddleDist,
                    dir,
                    halfWidth * 2f,
                    DotDuration());
                nextPuddleDist += trailSpacing;
            }
        }

        if (pierceLayers > maxPierces || traveled >= maxRange)
            Finish();
    }

    private float DotDuration()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float baseDur = cfg != null ? Mathf.Max(0.5f, cfg.waterWaveDotDuration) : 5f;
        // Puddles and zone last at least the configured duration and long enough to outlast full
        // travel, e.g. range 6 at speed 5 gives 1.2 + 2 = 3.2, so the default 5 wins.
        float travelTime = maxRange / Mathf.Max(0.1f, speed);
        return Mathf.Max(baseDur, travelTime + 2f);
    }

    private void Finish()
    {
        if (cleaveVfx != null)
        {
            // Let cleave art linger / collapse before returning remaining pieces to pool.
            float lingerDelay = 2f;
            if (HitEffectManager.Instance != null)
                HitEffectManager.Instance.ReturnTravelingCleave(cleaveVfx, lingerDelay);
            else
                Destroy(cleaveVfx, lingerDelay);
            // Cleared so OnDestroy does not hand back the same object a second time.
            cleaveVfx = null;
        }

        // A wave that never hit anything leaves no DoT zone.
        if (hasFirstHit)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            float ratio = cfg != null ? cfg.waterWaveDotDamageFraction : 0.15f;
            float dotDmg = damage * ratio;
            float dotInt = cfg != null ? Mathf.Max(0.1f, cfg.waterWaveDotTickInterval) : 0.5f;
            float dotRadius = cfg != null ? Mathf.Max(1f, cfg.waterWaveDotRadius) : 2.5f;
            GameObject zone = new GameObject("TidalDotZone");
            zone.AddComponent<CombatCleanupTag>();
            TidalDotZone dz = zone.AddComponent<TidalDotZone>();
            // The zone ends 1.5 units past the wave's final position, and its radius adds the DoT
            // radius to the half width, e.g. 1.75 + 2.5 = 4.25 with defaults and a 3.5 width.
            Vector3 end = transform.position + dir * 1.5f;
            dz.Begin(firstHitPoint, end, halfWidth + dotRadius, dotDmg, dotInt, DotDuration());
        }

        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Covers destruction without Finish, such as the 8 second timeout; after Finish the field
        // is already null and this returns at once.
        if (cleaveVfx == null) return;
        if (HitEffectManager.Instance != null)
            HitEffectManager.Instance.ReturnTravelingCleave(cleaveVfx, 0.5f);
        else
            Destroy(cleaveVfx);
        cleaveVfx = null;
    }
}

/// <summary>
/// Lingering water puddle from the wave's first hit onward. Damages enemies along the segment each tick.
/// </summary>
public class TidalDotZone : MonoBehaviour
{
    /// <summary>
    /// Segment origin and direction vector, both flattened so height never affects the distance
    /// test.
    /// </summary>
    private Vector3 a, ab;
    private float abLenSqr;
    private float radiusSqr;
    private float tickDmg;
    private float interval;
    private float duration;

    public void Begin(Vector3 from, Vector3 to, float halfWidthPlus, float damagePerTick, float tickInterval, float lifetime)
    {
        a = from; ab = to - from;
        a.y = 0; ab.y = 0;
        // Floored so the projection never divides by zero when start and end coincide.
        abLenSqr = Mathf.Max(0.01f, ab.sqrMagnitude);
        radiusSqr = halfWidthPlus * halfWidthPlus;

        tickDmg = damagePerTick;
        interval = tickInterval;
        duration = lifetime;

        // Zero or negative damage means the zone removes itself without ticking.
        if (tickDmg > 0f)
            StartCoroutine(Run());
        else
            Destroy(gameObject);
    }

    private System.Collections.IEnumerator Run()
    {
        float elapsed = 0f;
        var wait = new WaitForSeconds(interval);

        // Damage lands after each wait, so a 5 second lifetime with 0.5 intervals gives 10 ticks,
        // the first at 0.5 seconds.
        while (elapsed < duration)
        {
            yield return wait;
            elapsed += interval;

            // Scans the global enemy list rather than physics, so only BaseEnemyAI instances take
            // zone damage.
            var enemies = BaseEnemyAI.ActiveEnemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                BaseEnemyAI e = enemies[i];
                if (e == null || !e.IsAlive()) continue;

                Vector3 ap = e.transform.position - a;
                ap.y = 0;
                // Projects the enemy onto the segment and clamps t to 0..1 so points past either
                // end measure to the nearest endpoint, then compares squared distance with the
                // squared radius.
                float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / abLenSqr);
                Vector3 closest = ab * t;
                closest.y = 0;

                if ((ap - closest).sqrMagnitude <= radiusSqr)
                    e.TakeDamageFromMana(tickDmg, HitEffectType.Ice);
            }
        }

        Destroy(gameObject);
    }
}
