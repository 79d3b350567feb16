using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hammer = single massive frontal slam that knocks back and stuns everything in a box in front of the player.
/// VFX: the hammer swings (or drops) onto the ground in front of the player;
/// damage lands, then it holds on-ground under a quick recoil while a shock
/// ring spreads from the strike point.
/// </summary>
public class HammerAttack : BaseAttack
{
    private bool isSlamming; // gate: no overlapping slams
    private float slamWidth = 4f;
    private readonly HashSet<IDamageable> damaged = new();

    private static readonly string HammerSpritePath = "WeaponArt/Hammer";

    // Height the hammer art is scaled to, in world units.
    private const float VisualHeight = 4.4f;

    private Vector3 impactGroundPos; // strike spot, published by the drop for the shock ring

    // Pooled cosmetics, one set for the single slam.
    private static GameObject pooledRing;
    private static Renderer pooledRingRenderer;
    private static GameObject pooledHammer;
    private static SpriteRenderer pooledHammerSprite;

    private void Awake()
    {
        attackName = "Hammer";
        description = "A heavy frontal slam that sends enemies flying with devastating force.";
        attackColor = new Color(0.5f, 0.5f, 0.55f);

        var cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.hammerBaseDamage : 20f;
        cooldown = cfg != null ? cfg.hammerCooldown : 3f;
        range = cfg != null ? cfg.hammerRange : 5f;
        slamWidth = cfg != null ? cfg.hammerSlamWidth : 4f;
        knockbackWeight = 3;
    }

    protected override void Execute()
    {
        // isSlamming blocks a second cast while one slam is playing, because both would drive the
        // same static pooled hammer and ring.
        if (playerTransform == null || isSlamming) return;
        Vector3 forward = RotateTowardNearest(1.5f);
        DoSlam(forward);
    }

    protected override void ExecuteDirectional(Vector3 direction)
    {
        if (playerTransform == null || isSlamming) return;
        direction.y = 0f;
        // A near-zero flat direction cannot be normalized or looked along, so it falls back to
        // world forward.
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        direction.Normalize();
        playerTransform.rotation = Quaternion.LookRotation(direction);
        DoSlam(direction);
    }

    private void DoSlam(Vector3 forward)
    {
        StartCoroutine(SlamSequence(forward, GetRange(), GetDamage()));
    }

    /// <summary>The single frontal slam: one wide box in front of the player,
    /// knockback + stun on every enemy inside it.</summary>
    private void ApplyImpact(Vector3 forward, float currentRange, float dmg)
    {
        if (playerTransform == null) return;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float impactOffset = cfg != null ? cfg.hammerImpactOffset : 1f;
        float length = currentRange + impactOffset;
        // Enemy damage counters are sampled before the hits so the sound check at the end only
        // sees what this slam changed.
        int landedBefore = BaseEnemyAI.DamageLandedCounter;
        int blockedBefore = BaseEnemyAI.DamageBlockedCounter;

        // The box starts at the player and runs length along forward, so its center sits half a
        // length out, raised 0.5 to sit at body height. With range 5 and offset 1, length is 6,
        // the center is 3 ahead and the half extents are (2, 1.2, 3) for width 4.
        Vector3 center = playerTransform.position + forward * (length * 0.5f) + Vector3.up * 0.5f;
        Vector3 halfExtents = new Vector3(slamWidth * 0.5f, 1.2f, length * 0.5f);
        Quaternion rotation = Quaternion.LookRotation(forward);
        int hitCount = PhysicsHelper.OverlapBox(center, halfExtents, rotation);

        damaged.Clear();
        int enemyHits = 0;
        bool hitNonBoss = false;
        for (int i = 0; i < hitCount; i++)
        {
            Collider col = PhysicsHelper.HitBuffer[i];
            IDamageable target = GetDamageable(col);
            // Each target is counted once per slam even when several of its colliders overlap the
            // box; dead targets are skipped so they take no knockback or XP.
            if (target == null || !target.IsAlive || !damaged.Add(target)) continue;

            if (target is BaseEnemyAI enemy)
            {
                float knockSpeed = CalculateKnockbackSpeed(knockbackWeight);
                Vector3 knockDir = enemy.transform.position - playerTransform.position;
                knockDir.y = 0f;
                // An enemy almost on top of the player has no usable direction away from them, so
                // it is pushed along the slam direction instead.
                if (knockDir.magnitude > 0.1f) knockDir.Normalize();
                else knockDir = forward;

                ApplyKnockback(enemy, knockDir, knockSpeed);
                enemy.TakeDamage(dmg, HitEffectType.Massive);
                enemyHits++;
                if (!enemy.IsBoss) hitNonBoss = true;
                enemy.Stun(cfg != null ? cfg.knockbackStunDuration : 0.4f);
                StartCoroutine(KnockbackCoroutine(enemy, knockDir, knockSpeed));

                // No strength XP is given for hitting an enemy in its fatality window.
                if (PlayerStats.Instance != null && !enemy.IsInFatalityWindow)
                    PlayerStats.Instance.AddStatXP((int)StatType.STR, cfg != null ? cfg.strXPPerHit : 5.6f);
            }
            else
            {
                target.TakeDamage(dmg);
                hitNonBoss = true;
            }
        }

        if (enemyHits > 0)
        {
            HitJuice.Shake(0.2f, 0.12f);
            // Hit-stop needs a non-boss hit, or a boss-stun perk above zero; a slam that only
            // reaches bosses without that perk shakes the camera but does not freeze.
            if (hitNonBoss || (PerkManager.Instance != null && PerkManager.Instance.GetBossStunEffectiveness() > 0f))
                HitJuice.HitStop(0.04f);
        }

        bool landed = BaseEnemyAI.DamageLandedCounter > landedBefore;
        bool blocked = BaseEnemyAI.DamageBlockedCounter > blockedBefore;
        // The slam sound plays when at least one hit landed, or when nothing was blocked
        // (including a slam that hit nothing); it stays silent only when every hit was blocked.
        if (landed || !blocked)
            SFXManager.Instance?.Play(GetAttackSFX(), 0.5f);
    }

    /// <summary>Bring the hammer down onto the ground in front of the player,
    /// damage on impact, then play the shock ring while the hammer recoils.</summary>
    private IEnumerator SlamSequence(Vector3 dir, float currentRange, float dmg)
    {
        isSlamming = true;

        // Grab one set of pooled cosmetics
        GameObject hammer = GetOrCreateHammer();
        SpriteRenderer hammerSprite = pooledHammerSprite;

        if (hammer != null)
        {
            hammer.SetActive(true);
            if (hammerSprite != null) hammerSprite.color = Color.white; // also clears the fade alpha a pooled hammer comes back with
        }

        GameObject ring = null;
        Renderer ringRend = null;

        try
        {
            // Impact distance in front of the player along the slam direction
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            // The visual strike spot is the offset plus half the range, e.g. 1 + 5 * 0.5 = 3.5
            // ahead, which is the middle of the damage box drawn in ApplyImpact.
            float impactDist = (cfg != null ? cfg.hammerImpactOffset : 1f) + currentRange * 0.5f;
            float baseScale = SlamScale(hammerSprite);
            impactGroundPos = GroundPoint(dir, impactDist);

            // Wind-up -> drop -> impact
            if (cfg != null && !cfg.hammerSwingVfx)
                yield return StraightDrop(hammer, dir, impactDist, baseScale);
            else if (IsScreenVertical(dir))
                yield return FlipSlam(hammer, dir, impactDist, baseScale);
            else
                yield return SwingArc(hammer, dir, impactDist, baseScale);

            // The strike is skipped when the hammer is gone, so no damage is dealt without a
            // visible hammer; finally still clears isSlamming.
            if (hammer == null) yield break; // recalled or destroyed mid-swing (level change)

            // IMPACT LANDS
            ApplyImpact(dir, currentRange, dmg);

            Vector3 groundPos = impactGroundPos;
            Vector3 hitPos = groundPos + Vector3.up * 0.1f;
            HitEffectManager.Instance?.SpawnGroundSlam(hitPos, 1.5f);

            // Shock ring burst out from the strike point, then fades
            ring = GetOrCreateRing();
            if (ring != null)
            {
                ring.transform.position = groundPos + Vector3.up * 0.05f;
                ring.transform.localScale = new Vector3(0.5f, 0.05f, 0.5f);
                ring.SetActive(true);
                ringRend = pooledRingRenderer;
            }

            Color ringBase = new Color(0.6f, 0.5f, 0.2f, 0.7f);
            if (ringRend)
                MaterialHelper.SetBaseColor(ringRend, ringBase);

            // Play the shock ring out while the hammer recoils off the ground. If
            // cast is cut short (level-change recall / cleanup), exit via finally.
            Vector3 landedPos = hammer.transform.position;
            float recoilHeight = cfg != null ? cfg.hammerRecoilHeight : 0.18f;
            // Clamped above zero because recoilDur divides t in the recoil curve.
            float recoilDur = Mathf.Max(0.001f, cfg != null ? cfg.hammerRecoilDuration : 0.07f);
            float recoilPlant = cfg != null ? cfg.hammerPlantDuration : 0.12f;
            // The hold lasts at least 0.2 s so the ring's 0.2 s expansion always finishes; with
            // defaults 0.07 + 0.12 = 0.19 it is raised to 0.2.
            float t = 0f, holdDuration = Mathf.Max(0.2f, recoilDur + recoilPlant);
            while (t < holdDuration)
            {
                if (ring == null || hammer == null) break;
                t += Time.deltaTime;

                // For the first 0.2 s the ring grows from 0.5 to 1.5 times the range and fades
                // from 0.7 alpha to 0; after that it keeps its last scale until hidden.
                if (t <= 0.2f)
                {
                    float p = t / 0.2f;
                    float radius = Mathf.Lerp(0.5f, currentRange * 1.5f, p);
                    ring.transform.localScale = new Vector3(radius, 0.05f, radius);
                    if (ringRend)
                        MaterialHelper.SetBaseColor(ringRend, new Color(ringBase.r, ringBase.g, ringBase.b, Mathf.Lerp(0.7f, 0f, p)));
                }

                // Quick recoil off the ground, then hold still while the shock ring plays out.
                if (recoilHeight > 0f && t < recoilDur)
                    hammer.transform.position = landedPos + Vector3.up * (Mathf.Sin(t / recoilDur * Mathf.PI) * recoilHeight);
                else
                    hammer.transform.position = landedPos;

                yield return null;
            }
        }
        finally
        {
            if (hammer != null) hammer.SetActive(false);
            if (ring != null) ring.SetActive(false);
            isSlamming = false;
        }
    }

    // ---------- VFX ----------

    /// <summary>True when the slam direction runs nearly perpendicular to the
    /// camera's right axis, i.e. up or down on screen.</summary>
    private static bool IsScreenVertical(Vector3 dir)
    {
        Camera cam = WeaponSpriteUtil.Cam;
        if (cam == null) return false;

        Vector3 camRight = cam.transform.right; camRight.y = 0f;
        if (camRight.sqrMagnitude < 0.001f) return false;
        // A dot with the flattened camera right under 0.45 in size means the direction is within
        // about 27 degrees of straight up or down on screen.
        return Mathf.Abs(Vector3.Dot(dir, camRight.normalized)) < 0.45f;
    }

    /// <summary>Flip slam: the handle starts in front of the chest above the
    /// player and the hammer flips 180 degrees in the screen plane down onto
    /// the ground in front of the player, growing mid-flip.</summary>
    private IEnumerator FlipSlam(GameObject hammer, Vector3 dir, float impactDist, float baseScale)
    {
        // Same-magnitude swing; only the sign differs between the camera's
        // right and left sides.
        Camera cam = WeaponSpriteUtil.Cam; float side = 1f;
        if (cam != null)
        {
            Vector3 camRight = cam.transform.right; camRight.y = 0f;
            // Side is -1 when the slam points to the camera's left, mirroring the flip so the
            // hammer always turns away from the player's side.
            if (camRight.sqrMagnitude > 0.001f && Vector3.Dot(dir, camRight.normalized) < 0f) side = -1f;
        }
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float slamTime = Mathf.Max(0.02f, cfg != null ? cfg.hammerFlipDuration : 0.2f);
        float accel = cfg != null ? cfg.hammerSwingAccel : 3f;
        float t = 0f;

        while (t < slamTime && hammer != null && playerTransform != null)
        {
            float raw = Mathf.Clamp01(t / slamTime);
            // Raising progress to the accel power (3 by default) keeps the hammer near its start
            // and then whips it down at the end; at half time it has covered 0.125.
            float eased = Mathf.Pow(raw, accel);

            // Flutter is 0 at both ends and 1 at mid-flip, so the hammer peaks at 1.5 times its
            // size and 1.6 units of extra lift halfway, then lands at base size.
            float flutter = Mathf.Sin(eased * Mathf.PI);
            float scalePulse = 1f + 0.5f * flutter;

            // half-size visual at the current scale
            float halfheight = VisualHeight * scalePulse * 0.5f;

            // The handle slides from the chest above the head to the ground
            // point in front, lifted along an arc on the way.
            Vector3 chest = playerTransform.position + dir * 0.8f
                             + Vector3.up * 1.6f;
            Vector3 ground = GroundPoint(dir, impactDist)
                             + Vector3.up * (halfheight - 0.15f);
            Vector3 handle = Vector3.Lerp(chest, ground, eased)
                             + Vector3.up * (1.6f * flutter);

            hammer.transform.position = handle;
            hammer.transform.localScale = Vector3.one * (baseScale * scalePulse);

            // The head angle runs from 90 (up) through 180 degrees of roll to -90 (down) for side
            // 1, or to 270 for side -1, which is the same downward pose.
            OrientHeadAtAngle(hammer.transform, 90f - side * 180f * eased);

            t += Time.deltaTime;
            yield return null;
        }

        if (hammer == null || playerTransform == null) yield break;
        // impact: head strikes the ground in front of the player
        impactGroundPos = GroundPoint(dir, impactDist);
        hammer.transform.position = impactGroundPos + Vector3.up * 2.05f;
        hammer.transform.localScale = Vector3.one * baseScale;
        OrientHeadAtAngle(hammer.transform, -90f);
    }

    /// <summary>World-space pivot of the forward swing: handle end in front of
    /// the chest, above the ground.</summary>
    private Vector3 SwingPivot(Vector3 dir)
    {
        return playerTransform.position + dir * 0.7f + Vector3.up * 1.1f;
    }

    /// <summary>Forward windup arc (the default): the hammer starts raised up
    /// over the pivot and sweeps down toward the impact point, so at the end
    /// the head strikes the same ground spot the slam damages.</summary>
    private IEnumerator SwingArc(GameObject hammer, Vector3 dir, float impactDist, float baseScale)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float swingTime = Mathf.Max(0.02f, cfg != null ? cfg.hammerSwingDuration : 0.14f);
        float accel = cfg != null ? cfg.hammerSwingAccel : 3f;
        float t = 0f;

        while (t < swingTime && hammer != null && playerTransform != null)
        {
            float raw = Mathf.Clamp01(t / swingTime);
            float eased = Mathf.Pow(raw, accel); // back at rest until the release

            Vector3 pivot = SwingPivot(dir); // the swing follows the player
            Vector3 target = GroundPoint(dir, impactDist) + Vector3.up * 0.25f;
            // The handle starts mostly upward and slightly forward, at the same length as the
            // final handle, and slerps onto the pivot-to-target vector so the head ends on the
            // impact spot.
            Vector3 handleDir = Vector3.Slerp(
                (Vector3.up * 0.9f + dir * 0.35f).normalized * (target - pivot).magnitude,
                target - pivot, eased);
            Vector3 headDir = handleDir.normalized;

            // the hammer grows under its OWN scale
            float hammerScale = baseScale * Mathf.Lerp(1.12f, 1f, eased);
            // The hammer center sits back along the handle by half its scaled height less 0.1, so
            // its head end rests at the handle tip.
            hammer.transform.position = pivot + handleDir - headDir * (VisualHeight * hammerScale / baseScale * 0.5f - 0.1f);
            hammer.transform.localScale = Vector3.one * hammerScale;
            OrientHeadAlong(hammer.transform, headDir);

            t += Time.deltaTime;
            yield return null;
        }
        if (hammer == null || playerTransform == null) yield break; // level-change recall mid-swing
        impactGroundPos = GroundPoint(dir, impactDist);

        // impact: head planted on the spot the slam damages
        Vector3 pivotEnd = SwingPivot(dir);
        Vector3 landEnd = impactGroundPos + Vector3.up * 0.25f;
        Vector3 endHandle = landEnd - pivotEnd;
        Vector3 endHead = endHandle.normalized;
        hammer.transform.position = pivotEnd + endHandle - endHead * (VisualHeight * 0.5f - 0.1f);
        hammer.transform.localScale = Vector3.one * baseScale;
        OrientHeadAlong(hammer.transform, endHead);
    }

    /// <summary>Straight-drop windup: the hammer falls straight down from high
    /// above the impact point onto it, facing the camera. Used when
    /// hammerSwingVfx is off.</summary>
    private IEnumerator StraightDrop(GameObject hammer, Vector3 dir, float impactDist, float baseScale)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float dropTime = Mathf.Max(0.02f, cfg != null ? cfg.hammerSwingDuration : 0.14f);
        float accel = cfg != null ? cfg.hammerSwingAccel : 3f;
        float t = 0f;

        while (t < dropTime && hammer != null && playerTransform != null)
        {
            float raw = Mathf.Clamp01(t / dropTime);

            Vector3 handlePos = GroundPoint(dir, impactDist)
                              + Vector3.up * 2.05f;
            hammer.transform.position = Vector3.Lerp(
                handlePos + Vector3.up * 5f, handlePos, Mathf.Pow(raw, accel));

            float ds = baseScale * Mathf.Lerp(1.12f, 1f, raw);
            hammer.transform.localScale = Vector3.one * ds;
            WeaponSpriteUtil.FaceCamera(hammer.transform);

            t += Time.deltaTime;
            yield return null;
        }
        if (hammer == null || playerTransform == null) yield break;
        impactGroundPos = GroundPoint(dir, impactDist);

        // impact: planted on the spot the slam damages
        Vector3 endHandle = impactGroundPos
                          + Vector3.up * 2.05f;
        hammer.transform.position = endHandle;
        hammer.transform.localScale = Vector3.one * baseScale;
        WeaponSpriteUtil.FaceCamera(hammer.transform);
    }

    // ---------- helpers ----------

    private static float SlamScale(SpriteRenderer sr)
    {
        float worldH = (sr != null && sr.sprite != null) ? sr.sprite.bounds.size.y : 10f;
        // Scale factor that makes the sprite VisualHeight tall; a missing sprite assumes height 10
        // (scale 0.44), and the 0.01 floor avoids dividing by zero.
        return VisualHeight / Mathf.Max(0.01f, worldH);
    }

    private Vector3 GroundPoint(Vector3 dir, float impactDist)
    {
        Vector3 gp = playerTransform.position + dir * impactDist;
        // Flattened to y = 0, so the strike point is on a ground plane at zero height rather than
        // at the player's height.
        gp.y = 0f;
        return gp;
    }

    /// <summary>Turns a world-space head direction into its on-screen angle
    /// in the camera frame and orients the sprite to it.</summary>
    private static void OrientHeadAlong(Transform visual, Vector3 headDir)
    {
        Camera cam = WeaponSpriteUtil.Cam;
        if (cam == null) return;
        float ax = Vector3.Dot(headDir, cam.transform.right);
        float ay = Vector3.Dot(headDir, cam.transform.up);
        OrientHeadAtAngle(visual, Mathf.Atan2(ay, ax) * Mathf.Rad2Deg);
    }

    /// <summary>Billboards the sprite toward the camera and rolls it so the
    /// head sits at the given screen angle (+90 to account for the sprite's
    /// upright art).</summary>
    private static void OrientHeadAtAngle(Transform visual, float angleDeg)
    {
        Camera cam = WeaponSpriteUtil.Cam;
        if (cam == null) return; // no camera: leave the hammer as it is
        Quaternion face = Quaternion.LookRotation(visual.position - cam.transform.position, cam.transform.up);
        // The +90 turns the upright sprite so that angle 0 points the head to screen right.
        visual.rotation = face * Quaternion.AngleAxis(angleDeg + 90f, Vector3.forward);
    }

    private static GameObject GetOrCreateHammer()
    {
        if (pooledHammer != null) return pooledHammer;
        pooledHammer = WeaponSpriteUtil.CreateSpriteVisual("HammerSlam", HammerSpritePath, null, 0.36f, 105);
        pooledHammer.AddComponent<CombatCleanupTag>(); // Hide the pooled hammer if its originating level gets cleaned up mid-swing
        pooledHammerSprite = pooledHammer.GetComponent<SpriteRenderer>(); // cached once, the sprite references never change
        pooledHammer.SetActive(false);
        return pooledHammer;
    }

    private static GameObject GetOrCreateRing()
    {
        if (pooledRing != null) return pooledRing;
        pooledRing = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        pooledRing.name = "HammerRing";
        pooledRing.AddComponent<CombatCleanupTag>(); // Hide the pooled ring if its originating level gets cleaned up mid-segment
        // The collider is removed so the ring is only a visual and cannot be caught by slam
        // overlaps or block movement.
        var col = pooledRing.GetComponent<Collider>(); if (col) Object.Destroy(col);
        pooledRingRenderer = pooledRing.GetComponent<Renderer>();
        pooledRing.SetActive(false);
        return pooledRing;
    }

    protected override SFXType GetAttackSFX() { return SFXType.SlamHit; }

    protected override bool PlaysOwnCastSFX => true;

    protected override bool IsPhysicalWeapon => true;

    public override float GetDamage()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Damage grows linearly per level after the first: with base 20 and 0.28 per level, level
        // 3 gives 20 * 1.56 = 31.2, plus the player's total strength.
        float scaled = baseDamage * (1f + (level - 1) * (cfg != null ? cfg.attackDamagePerLevel : 0.28f));
        if (PlayerStats.Instance != null) scaled += PlayerStats.Instance.TotalSTR;
        return ApplyManaMultIfEligible(scaled);
    }

    public override string GetStatsText()
    {
        return $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s | Slam + Knockback";
    }
}
