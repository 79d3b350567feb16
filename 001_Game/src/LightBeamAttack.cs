using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Light mana — sustained laser that starts at the player and stays locked onto the
/// nearest enemy in range, re-acquiring a new target when the current one dies.
///
/// Damage is dealt as per-tick damage along the beam line; the beam vanishes when the
/// cast ends.
///
/// - Beam stop distance is cached and only re-swept when the dirty flag is set.
/// - VFX prefabs are loaded once via Resources and shared; the LineRenderer is instantiated
///   per cast and its material instance is destroyed on release.
/// - Pierce cap grows with level — GetMaxTargets() controls the cap.
/// - Lv3+ ends the cast with a Crush burst.
/// </summary>
public class LightBeamAttack : BaseAttack
{
    private bool isFiring = false;
    // Cached beam stop distance + dirty flag; the stop sweep only runs when the flag is set.
    private bool beamStopDirty = true;
    private float cachedBeamStopDist;
    /// <summary>
    /// Counts every DoBeamDamage call on this instance and never resets, so the every-third-tick
    /// VFX cadence carries across casts.
    /// </summary>
    private int beamTickCounter;

    // Static VFX prefabs — loaded once, shared across every LightBeamAttack instance.
    private static GameObject beamLinePrefab;
    private static GameObject beamStartPrefab;
    private static GameObject beamImpactPrefab;
    /// <summary>
    /// Set before the loads run, so a missing prefab is never retried; the null prefabs then take
    /// the fallback paths below.
    /// </summary>
    private static bool beamPrefabsLoaded;

    // Reused set so the per-tick dedup doesn't allocate a new one.
    private static readonly System.Collections.Generic.HashSet<IDamageable> beamDamagedSet = new System.Collections.Generic.HashSet<IDamageable>();

    void Awake()
    {
        attackName = "Light Beam";
        description = "Sustained laser pierces through enemies, dealing rapid tick damage.";
        attackColor = new Color(1f, 0.9f, 0.4f);

        var cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.lightBeamBaseDamage : 7f;
        cooldown = cfg != null ? cfg.lightBeamCooldown : 2.5f;
        range = cfg != null ? cfg.lightBeamRange : 7f;
    }

    float GetBeamDuration()
    {
        var cfg = GameBalanceConfig.Instance;
        float baseDur = cfg != null ? cfg.lightBeamDurationBase : 1.0f;
        float step = cfg != null ? cfg.lightBeamDurationPerLevel : 0.15f;
        // Duration grows linearly from level 1: 1.0 + 9 * 0.15 = 2.35s at level 10 with the
        // default values.
        return baseDur + (level - 1) * step; // L1=1.0,  L10=2.35
    }

    float GetTickInterval()
    {
        var cfg = GameBalanceConfig.Instance;
        float baseTPS = cfg != null ? cfg.lightBeamTicksPerSecondBase : 4f;
        float stepTPS = cfg != null ? cfg.lightBeamTicksPerSecondPerLevel : 0.5f;
        float tps = baseTPS + (level - 1) * stepTPS; // L1=4/s, L10=8.5/s
        // Returns seconds per tick: 1 / 4 = 0.25s at level 1 and 1 / 8.5 ≈
        // 0.118s at level 10.
        return 1f / tps;
    }

    float GetTickDamage()
    {
        var cfg = GameBalanceConfig.Instance;
        float baseTPS = cfg != null ? cfg.lightBeamTicksPerSecondBase : 4f;
        float stepTPS = cfg != null ? cfg.lightBeamTicksPerSecondPerLevel : 0.5f;
        float dpl = cfg != null ? cfg.lightBeamDamagePerLevel : 0.15f;
        // Total damage is spread over all ticks of the cast: tickDmg = DMG * mult / (dur * tps).
        float dmg = GetDamage();
        float dur = GetBeamDuration();
        float tps = baseTPS + (level - 1) * stepTPS; // L1=4/s, L10=8.5/s
        float total = dur * tps;
        float mult = 1f + (level - 1) * dpl;         // L1=1.0, L10=2.35
        // With defaults at level 1 and DMG 7: 7 * 1.0 / (1.0 * 4) = 1.75 per tick, so a full cast
        // on one target sums back to 7.
        return dmg * mult / total;
    }

    float GetCrushDamage()
    {
        // Beam Lv3+ gains a final Crush burst when the sweep ends. Lv10 = 0.5 + 7*0.2 = 1.9x.
        var cfg = GameBalanceConfig.Instance;
        int min = cfg != null ? cfg.lightBeamCrushMinLevel : 3;
        // The crush level uses the same config minimum, so (level - min) is 0 at the first crush
        // level.
        if (level < min) return 0f;
        float baseM = cfg != null ? cfg.lightBeamCrushMultiplierBase : 0.5f;
        float stepM = cfg != null ? cfg.lightBeamCrushMultiplierPerLevel : 0.2f;
        return GetDamage() * (baseM + (level - min) * stepM);
    }

    public override float GetRange()
    {
        var cfg = GameBalanceConfig.Instance;
        float baseR = cfg != null ? cfg.lightBeamRange : 7f;
        float maxR = cfg != null ? cfg.lightBeamMaxRange : 22f;
        // Reaches the max range at level 10: Lerp(7, 22, 0.5) = 14.5 at level 5.5. Levels past 10
        // clamp, because Lerp clamps its t.
        return Mathf.Lerp(baseR, maxR, (level - 1) / 9f);
    }

    float GetHitRadius()
    {
        var cfg = GameBalanceConfig.Instance;
        float baseR = cfg != null ? cfg.lightBeamHitRadiusBase : 1.0f;
        float step = cfg != null ? cfg.lightBeamHitRadiusPerLevel : 0.06f;
        return baseR + (level - 1) * step;
    }

    bool HasTickHitstop()
    {
        // Beam Lv4+ gets a tiny hit-stop on ticks.
        return level >= 4;
    }

    int GetMaxTargets()
    {
        // Pierce cap increases sharply at high level — Lv8+ is effectively unlimited.
        if (level < 8) return level + 1; // L1=2, L7=8
        return 999;
    }

    public override bool CanFire()
    {
        // Blocks a new cast while the coroutine runs, because isFiring and the stop cache are
        // per-instance state.
        return base.CanFire() && !isFiring;
    }

    protected override void Execute()
    {
        // Guards direct calls that skip CanFire.
        if (playerTransform == null || isFiring) return;
        // Lock onto the nearest enemy in range; with no enemy the cast only fires when
        // forced, aimed at a phantom target.
        Transform target = WindSlashAttack.FindNearest(playerTransform.position, GetRange());
        if (target == null)
        {
            if (!OmniForceFire) return;
            // A phantom target has no BaseEnemyAI, so GetLockedDir drops it on the first call and
            // falls back to the nearest enemy or the player's forward.
            target = OmniPhantomTarget(GetAimDirection());
        }
        StartCoroutine(SustainedBeam(target));
    }

    static void EnsureBeamPrefabs()
    {
        if (beamPrefabsLoaded) return;
        beamPrefabsLoaded = true;
        beamLinePrefab = Resources.Load<GameObject>("VFX/SelectedPack/LightBeamLine");
        beamStartPrefab = Resources.Load<GameObject>("VFX/SelectedPack/LightBeamStart");
        beamImpactPrefab = Resources.Load<GameObject>("VFX/SelectedPack/LightBeamImpact");
        HitEffectManager.DisableSoftParticles(beamLinePrefab, beamStartPrefab, beamImpactPrefab);
    }

    IEnumerator SustainedBeam(Transform lockedTarget)
    {
        isFiring = true;

        var cfg = GameBalanceConfig.Instance;
        float maxRange = GetRange();
        float duration = GetBeamDuration();
        float tickInterval = GetTickInterval();
        float tickDmg = GetTickDamage();
        bool tickHitstop = HasTickHitstop();
        float crushDmg = GetCrushDamage();
        float hitRadius = GetHitRadius();
        float originHeight = cfg != null ? cfg.lightBeamOriginHeight : 0.5f;
        float originForward = cfg != null ? cfg.lightBeamOriginForward : 0.15f;

        // Beam starts at the player and points at the locked target; the player's forward
        // axis is only the fallback direction.
        Vector3 origin = playerTransform.position + Vector3.up * originHeight;
        Vector3 lastValidDir = playerTransform.forward;
        BaseEnemyAI lockedAI = lockedTarget != null ? lockedTarget.GetComponent<BaseEnemyAI>() : null;
        // The ref parameters carry a re-acquired target back into this coroutine, so the next
        // frame keeps the new lock.
        Vector3 dir = GetLockedDir(origin, ref lockedTarget, ref lockedAI, ref lastValidDir);
        Vector3 startPos = origin + dir * originForward;
        // The first call sweeps only if the dirty flag is still set from an earlier tick;
        // otherwise it reuses the last cached distance.
        float beamLength = FindBeamStopDistance(startPos, dir, maxRange, hitRadius);

        // Ensure prefabs are cached (one Resources.Load pass total).
        EnsureBeamPrefabs();

        // Beam CORE — LineRenderer, instantiated per cast and destroyed after the fade-out.
        GameObject beam;
        LineRenderer lr;
        if (beamLinePrefab != null)
        {
            beam = Object.Instantiate(beamLinePrefab);
            beam.name = "LightBeam";
            // Prefab hierarchy is empty-parent + LineRenderer child — fetch the renderer
            // from children so the code can still find it.
            lr = beam.GetComponentInChildren<LineRenderer>();
        }
        else
        {
            beam = new GameObject("LightBeam");
            lr = beam.AddComponent<LineRenderer>();
        }
        beam.AddComponent<CombatCleanupTag>();
        // Only two points (start and end) are ever written; the fallback renderer gets no material
        // settings here.
        lr.positionCount = 2;
        lr.useWorldSpace = true;
        // The visual width is twice the hit radius, so the line matches the damage sphere. The
        // 0.01 floor stops a zero radius from hiding the line.
        float lineWidth = Mathf.Max(0.01f, GetHitRadius() * 2f);
        lr.widthMultiplier = lineWidth;
        // Use a per-cast material instance with tiled texture scrolling along X
        Material beamMat = lr.material;
        // Beam START + IMPACT — instantiated per cast so they can fade out with the core beam.
        GameObject beamStart = null;
        GameObject beamImpact = null;
        if (beamStartPrefab != null)
        {
            beamStart = Object.Instantiate(beamStartPrefab);
            beamStart.name = "LightBeamStart";
            beamStart.AddComponent<CombatCleanupTag>();
        }
        if (beamImpactPrefab != null)
        {
            beamImpact = Object.Instantiate(beamImpactPrefab);
            beamImpact.name = "LightBeamImpact";
            beamImpact.AddComponent<CombatCleanupTag>();
        }

        // Extend phase: beam grows from 0 to full length over ~0.15s
        float extendTime = 0.15f;
        float et = 0f;
        while (et < extendTime)
        {
            if (beam == null || playerTransform == null)
            {
                // Early exit must release what was created so far and clear isFiring, or the
                // attack could never fire again.
                if (beamStart != null) Destroy(beamStart);
                if (beamImpact != null) Destroy(beamImpact);
                if (beamMat != null) Destroy(beamMat);
                isFiring = false;
                yield break;
            }
            et += Time.deltaTime;
            float t = Mathf.Clamp01(et / extendTime);
            origin = playerTransform.position + Vector3.up * originHeight;
            dir = GetLockedDir(origin, ref lockedTarget, ref lockedAI, ref lastValidDir);
            startPos = origin + dir * originForward;
            // Until a tick sets the dirty flag, this returns the cached value, so the length can
            // lag the real geometry by up to one tick.
            beamLength = FindBeamStopDistance(startPos, dir, maxRange, hitRadius);
            float currentLength = beamLength * t;
            Vector3 end = startPos + dir * currentLength;
            lr.SetPosition(0, startPos);
            lr.SetPosition(1, end);
            lr.widthMultiplier = lineWidth;
            // The texture tiles once per 3 world units, e.g. a 12-unit beam repeats it 4 times.
            // The 0.1 floor keeps the scale above zero at t≈0.
            if (beamMat != null) beamMat.mainTextureScale = new Vector2(Mathf.Max(0.1f, currentLength) / 3f, 1f);
            if (beamStart != null) { beamStart.transform.position = startPos; beamStart.transform.LookAt(end); }
            if (beamImpact != null) { beamImpact.transform.position = end; beamImpact.transform.LookAt(startPos); }
            yield return null;
        }

        // Sustained phase ticks
        float elapsed = 0f;
        float tickTimer = 0f;
        while (elapsed < duration)
        {
            // Breaking out still reaches the crush and the cleanup below, unlike the extend phase,
            // which returns early.
            if (beam == null || playerTransform == null) break;

            elapsed += Time.deltaTime;
            tickTimer += Time.deltaTime;

            // Continuously update origin + direction so the beam follows the player and the lock.
            origin = playerTransform.position + Vector3.up * originHeight;
            dir = GetLockedDir(origin, ref lockedTarget, ref lockedAI, ref lastValidDir);
            startPos = origin + dir * originForward;
            beamLength = FindBeamStopDistance(startPos, dir, maxRange, hitRadius);

            // Pulsing width
            float pulse = 1f + Mathf.Sin(elapsed * 20f) * 0.1f;
            Vector3 endPos = startPos + dir * beamLength;

            lr.SetPosition(0, startPos);
            lr.SetPosition(1, endPos);
            lr.widthMultiplier = lineWidth * pulse;
            if (beamMat != null)
            {
                beamMat.mainTextureScale = new Vector2(Mathf.Max(0.1f, beamLength) / 3f, 1f);
                // Shifts the texture offset 0.5 units per second to make the texture scroll;
                // offset accumulates only on this cast's material copy.
                beamMat.mainTextureOffset -= new Vector2(Time.deltaTime * 0.5f, 0f);
            }

            // Update prefab positions
            if (beamStart != null) { beamStart.transform.position = startPos; beamStart.transform.LookAt(endPos); }
            if (beamImpact != null) { beamImpact.transform.position = endPos; beamImpact.transform.LookAt(startPos); }

            if (tickTimer >= tickInterval)
            {
                // Subtracting instead of zeroing keeps the leftover time, so the average tick rate
                // holds even when frames are long.
                tickTimer -= tickInterval;
                // Re-sweep the stop distance on the next update after every tick.
                beamStopDirty = true;
                // Damage uses this frame's length, which was swept before the flag was set; the
                // new sweep happens next frame.
                DoBeamDamage(startPos, dir, beamLength, hitRadius, tickDmg, tickHitstop);
            }

            yield return null;
        }

        // Crush burst on sweep end (Lv3+): runs even if the beam object is already gone.
        if (crushDmg > 0f && playerTransform != null)
        {
            // Reuses the last direction and length instead of re-acquiring, so the burst fires
            // along the final beam line.
            startPos = playerTransform.position + Vector3.up * originHeight + dir * originForward;
            DoBeamDamage(startPos, dir, beamLength, hitRadius * 1.5f, crushDmg, true);
            HitJuice.Shake(0.25f, 0.15f);
            bool crushLandedOnEnemy = false;
            IReadOnlyList<BaseEnemyAI> crushActive = BaseEnemyAI.ActiveEnemies;
            for (int i = 0; i < crushActive.Count; i++)
            {
                // Only checks whether any live non-boss enemy exists anywhere, not whether the
                // burst hit one.
                if (crushActive[i] != null && crushActive[i].IsAlive() && !crushActive[i].IsBoss)
                {
                    crushLandedOnEnemy = true;
                    break;
                }
            }
            if (crushLandedOnEnemy || (PerkManager.Instance != null && PerkManager.Instance.GetBossStunEffectiveness() > 0f))
                HitJuice.HitStop(0.06f);
            // lr is only touched while beam still exists, because a destroyed renderer cannot be
            // used.
            if (beam != null) lr.widthMultiplier = lineWidth * 2f;
            yield return WaitCache.EightHundredths;
        }

        // Fade beam components over ~0.15s
        if (beamStart != null)
        {
            var starts = beamStart.GetComponentsInChildren<ParticleSystem>();
            foreach (var ps in starts) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (beamImpact != null)
        {
            var impacts = beamImpact.GetComponentsInChildren<ParticleSystem>();
            foreach (var ps in impacts) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        float fadeTime = 0.15f;
        float ft = 0f;
        while (ft < fadeTime)
        {
            // Missing particle handles are tolerated; only the core line width fades here.
            if (beam == null) break;
            ft += Time.deltaTime;
            lr.widthMultiplier = lineWidth * Mathf.Lerp(1f, 0f, ft / fadeTime);
            yield return null;
        }

        // Destroy the beam; start/impact particles get time to finish.
        if (beam != null) Destroy(beam);
        // The delay lets particles that stopped emitting finish their lifetimes before removal.
        if (beamStart != null) Destroy(beamStart, 1.5f);
        if (beamImpact != null) Destroy(beamImpact, 1.5f);
        if (beamMat != null) Destroy(beamMat);

        // Stop the beam-fire loop SFX.
        SFXManager.Instance?.StopType(SFXType.BeamFire);

        isFiring = false;
    }

    /// <summary>
    /// Returns the locked-on beam direction. The beam keeps the original target while it
    /// stays alive; when the target dies, the beam falls back to the nearest enemy in range,
    /// otherwise holds the last valid direction. The target ref is passed by reference so
    /// the nearest-enemy lookup only happens when the prior lock expires.
    /// </summary>
    Vector3 GetLockedDir(Vector3 origin, ref Transform target, ref BaseEnemyAI targetAI, ref Vector3 lastValidDir)
    {
        if (target != null)
        {
            if (targetAI == null)
                targetAI = target.GetComponent<BaseEnemyAI>();
            // A dead target or one without an AI loses the lock, so the lookup below runs only
            // when the lock is lost.
            if (targetAI == null || !targetAI.IsAlive())
            {
                target = null;
                targetAI = null;
            }
        }

        if (target == null)
        {
            target = WindSlashAttack.FindNearest(origin, GetRange());
            targetAI = target != null ? target.GetComponent<BaseEnemyAI>() : null;
        }

        if (target == null) return lastValidDir;

        Vector3 dirToTarget = target.position - origin;
        // Flattened to the ground plane, so the beam never tilts toward a taller or shorter
        // target.
        dirToTarget.y = 0;
        // Below 0.01 the target is effectively on top of the origin and normalizing would be
        // unstable, so the last direction is kept.
        if (dirToTarget.magnitude > 0.01f)
        {
            lastValidDir = dirToTarget.normalized;
            return lastValidDir;
        }
        return lastValidDir;
    }

    float FindBeamStopDistance(Vector3 origin, Vector3 dir, float maxRange, float hitRadius)
    {
        // Returns the cached distance unless the dirty flag is set.
        if (!beamStopDirty)
            return cachedBeamStopDist;

        beamStopDirty = false;

        // The beam stops just past the enemy that fills the pierce cap; otherwise it runs
        // to full range.
        int hitCount = PhysicsHelper.SphereCast(origin, hitRadius, dir, maxRange);
        int maxTargets = GetMaxTargets();
        int enemiesCounted = 0;
        for (int i = 0; i < hitCount; i++)
        {
            var enemy = PhysicsHelper.SweptBuffer[i].collider.GetComponentInParent<BaseEnemyAI>();
            if (enemy == null || !enemy.IsAlive()) continue;
            enemiesCounted++;
            // With cap N the beam ends 1.5 units past the Nth live enemy, e.g. an enemy at 4.0
            // with N reached gives 5.5, clamped to max range.
            if (enemiesCounted >= maxTargets)
            {
                cachedBeamStopDist = Mathf.Min(PhysicsHelper.SweptBuffer[i].distance + 1.5f, maxRange);
                return cachedBeamStopDist;
            }
        }

        cachedBeamStopDist = maxRange;
        return cachedBeamStopDist;
    }

    float DoBeamDamage(Vector3 origin, Vector3 dir, float range, float width, float dmg, bool hitstop)
    {
        int maxTargets = GetMaxTargets();

        // An overlap sphere at the start (catches enemies hugging the player) plus a sphere
        // cast along the beam's axis.
        beamTickCounter++;
        beamDamagedSet.Clear();
        int targetsHit = 0;
        // Starts at range and only shrinks once the cap is reached.
        float farthestHitDist = range;
        bool hitAny = false;
        bool anyNonBossHit = false;
        // Full hit VFX only on every third tick.
        bool showVFX = beamTickCounter % 3 == 0;

        // Apply damage to whatever collider we hit. Dedups per-enemy so a body hit by both
        // the cast and the overlap counts as one hit.
        System.Func<Collider, float, bool> Land = (col, distance) =>
        {
            if (col == null) return false;
            var dmgComp = col.GetComponent<IDamageable>();
            if (dmgComp == null) dmgComp = col.GetComponentInParent<IDamageable>();
            if (dmgComp == null || !dmgComp.IsAlive) return false;
            // Add returns false for a repeat, so a body hit by both the overlap and the cast costs
            // no cap slot twice.
            if (!beamDamagedSet.Add(dmgComp)) return false;

            hitAny = true;
            if (dmgComp is BaseEnemyAI enemyAI)
            {
                if (showVFX)
                    enemyAI.TakeDamageFromMana(dmg, HitEffectType.Magic);
                else
                    enemyAI.TakeDamageNoVFX(dmg, true);
                targetsHit++;
                if (!enemyAI.IsBoss) anyNonBossHit = true;
                // Recorded once the cap fills; later hits are blocked by the loop guards.
                if (targetsHit >= maxTargets)
                    farthestHitDist = Mathf.Min(distance + 1.5f, range);
            }
            else
            {
                // A non-enemy damageable never counts toward the pierce cap.
                dmgComp.TakeDamage(dmg);
                anyNonBossHit = true;
            }
            return true;
        };

        // The overlap runs first with distance 0, so enemies beside the player take cap slots
        // before the ones along the beam.
        int overlapHits = PhysicsHelper.OverlapSphere(origin, width);
        for (int i = 0; i < overlapHits && targetsHit < maxTargets; i++)
        {
            Land(PhysicsHelper.HitBuffer[i], 0f);
        }

        int hitCount = PhysicsHelper.SphereCast(origin, width, dir, range);
        for (int h = 0; h < hitCount; h++)
        {
            if (targetsHit >= maxTargets) break;
            Land(PhysicsHelper.SweptBuffer[h].collider, PhysicsHelper.SweptBuffer[h].distance);
        }

        if (hitAny)
        {
            if (hitstop)
            {
                if (anyNonBossHit
                    || (PerkManager.Instance != null && PerkManager.Instance.GetBossStunEffectiveness() > 0f))
                {
                    HitJuice.HitStop(0.02f);
                }
            }
            SFXManager.Instance?.Play(SFXType.LightHit, showVFX ? 0.1f : 0.05f);
        }

        return Mathf.Min(farthestHitDist, range);
    }

    protected override SFXType GetAttackSFX() { return SFXType.BeamFire; }

    // Cast volume for the beam, from the balance config.
    protected override float GetAttackSFXVolume()
    {
        var cfg = GameBalanceConfig.Instance;
        return cfg != null
            ? Mathf.Clamp01(cfg.lightBeamCastVolume)
            : 0.22f;
    }

    public override string GetStatsText()
    {
        var cfg = GameBalanceConfig.Instance;
        float tps = (cfg != null ? cfg.lightBeamTicksPerSecondBase : 4f) + (level - 1) * (cfg != null ? cfg.lightBeamTicksPerSecondPerLevel : 0.5f);
        float totalTicks = GetBeamDuration() * tps;
        float totalDmgPerTarget = GetTickDamage() * totalTicks;
        string crushTxt = level >= (cfg != null ? cfg.lightBeamCrushMinLevel : 3) ? $" + {GetCrushDamage():F0} Crush" : "";
        return $"Lv{level} | {totalDmgPerTarget:F0} Total DMG | {GetBeamDuration():F1}s Beam{crushTxt}";
    }
}
