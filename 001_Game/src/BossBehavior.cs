/*
 * Runs a scripted boss fight around a central tree, taking over from the boss's BaseEnemyAI while
 * it runs. Start loads tuning values, caches components and the boss's bearing from the tree, then
 * starts BossLoop. BossLoop plays an intro and then repeats circle, telegraph, charge, wake-up,
 * slam, vulnerable and return-to-ring phases until the boss dies. The phases pass state through
 * fields: currentAngle links circling and the return run, and cachedChargeDir with
 * lockedChargeStart link the telegraph to the charge. Each spawned visual is kept in a field so
 * Cleanup can destroy it, whether the loop ends or the object is destroyed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class BossBehavior : MonoBehaviour
{
    /// <summary>
    /// These defaults are kept only when GameBalanceConfig.Instance is null. Otherwise LoadConfig
    /// overwrites every tuning field except wakeUpDuration.
    /// </summary>
    private float circleRadius = 21f;
    private float circleRevolutionTime = 5f;
    private float treeDrainPerSecond = 5f;
    /// <summary>
    /// Width of the interception window ahead of the boss, in degrees. IsPlayerIntercepting
    /// converts it to radians: 22 degrees is about 0.384 rad.
    /// </summary>
    private float interceptionForwardArcDegrees = 22f;
    /// <summary>
    /// Added to circleRadius to give the outer edge of the interception band. With the defaults
    /// that edge is 21 + 2.5 = 23.5 units from the tree.
    /// </summary>
    private float interceptionRadialTolerance = 2.5f;
    /// <summary>
    /// Inner edge of the interception band, loaded from the tree ring radius. With the defaults, a
    /// player between 19.85 and 23.5 units from the tree is in range.
    /// </summary>
    private float safeZoneRadius = 19.85f;

    private float telegraphDuration = 1.5f;
    private float chargeDistance = 15f;
    /// <summary>
    /// The charge lasts chargeDistance / chargeSpeed. With the defaults that is 15 / 35, about 0.43
    /// s.
    /// </summary>
    private float chargeSpeed = 35f;
    /// <summary>
    /// Full width of the charge strip. It is used both as the drawn width of the path and, halved,
    /// as the lateral tolerance of the hit test.
    /// </summary>
    private float chargeStripWidth = 4f;

    private float vulnerableDuration = 3.5f;
    /// <summary>
    /// Written into bossAI.incomingDamageMult for the vulnerable window and reset to 1 afterwards.
    /// </summary>
    private float vulnerableDamageMult = 1.5f;

    private float slamJumpHeight = 6f;
    private float slamHoverDuration = 1.5f;
    private float slamRadius = 8f;

    private float wakeUpDuration = 0.5f;
    private float recoveryDuration = 1f;

    /// <summary>
    /// Static, so one material is shared by the tethers of every boss instance.
    /// </summary>
    private static Material sharedTetherMaterial;

    // Shared tether material, created once and reused by every tether.
    private static Material EnsureTetherMaterial()
    {
        if (sharedTetherMaterial != null) return sharedTetherMaterial;
        var shader = Shader.Find("Sprites/Default");
        // When the shader is missing, null is returned and nothing is cached. The next call then
        // searches again, and the tether keeps its default material.
        if (shader == null) return null;
        sharedTetherMaterial = new Material(shader);
        return sharedTetherMaterial;
    }

    private BaseEnemyAI bossAI;
    private SlimeAnimator slimeAnimator;
    private Transform playerTransform;
    /// <summary>
    /// Ground height taken from the spawn position. Every movement phase re-pins Y to it, except
    /// the slam's jump and hover.
    /// </summary>
    private float bossGroundY;
    /// <summary>
    /// Baseline scale. Every squash, stretch and pulse animation restores it when it ends.
    /// </summary>
    private Vector3 originalScale;
    /// <summary>
    /// Angular speed in radians per second, derived from circleRevolutionTime in Start.
    /// </summary>
    private float circleSpeed;
    /// <summary>
    /// Bearing of the boss around the tree in the XZ plane, in Atan2(z, x) form. CirclePhase
    /// advances it, and MoveToCircle uses it to return to where circling last stopped.
    /// </summary>
    private float currentAngle;
    /// <summary>
    /// Set in TelegraphPhase and read by ChargePhase. If the player is missing or within 0.1 units,
    /// it keeps its previous value.
    /// </summary>
    private Vector3 cachedChargeDir;
    /// <summary>
    /// Telegraph-time position of the boss at ground height. ChargePhase snaps back to it so the
    /// charge runs exactly along the drawn path.
    /// </summary>
    private Vector3 lockedChargeStart;
    private LineRenderer tether;
    private GameObject telegraphIcon;
    private GameObject slamTelegraph;
    private GameObject slamShockwave;
    private GameObject chargePath;
    private GameObject chargeArrow;
    private GameObject tetherObj;
    /// <summary>
    /// Computed when the icon spawns, so follow-up position updates use the same height above the
    /// boss.
    /// </summary>
    private float telegraphIconYOffset;

    /// <summary>
    /// True from the start of BossLoop until Cleanup runs.
    /// </summary>
    public bool IsControlling { get; private set; }

    // ---- Lifecycle / main loop ----

    void LoadConfig()
    {
        var config = GameBalanceConfig.Instance;
        // With no config present, all fields keep their inline defaults.
        if (config == null) return;
        circleRadius = config.bossCircleRadius;
        circleRevolutionTime = config.bossCircleRevolutionTime;
        treeDrainPerSecond = config.bossTreeDrainPerSecond;
        interceptionForwardArcDegrees = config.bossInterceptionArcDegrees;
        interceptionRadialTolerance = config.bossInterceptionRadialTolerance;
        safeZoneRadius = config.treeRingRadius;
        telegraphDuration = config.bossTelegraphDuration;
        chargeDistance = config.bossChargeDistance;
        chargeSpeed = config.bossChargeSpeed;
        chargeStripWidth = config.bossChargeStripWidth;
        vulnerableDuration = config.bossVulnerableDuration;
        vulnerableDamageMult = config.bossVulnerableDamageMult;
        slamJumpHeight = config.bossSlamJumpHeight;
        slamHoverDuration = config.bossSlamHoverDuration;
        slamRadius = config.bossSlamRadius;
        recoveryDuration = config.bossRecoveryDuration;
    }

    void Start()
    {
        // Must run before circleSpeed is computed below, or the configured revolution time would
        // be ignored.
        LoadConfig();
        bossAI = GetComponent<BaseEnemyAI>();
        slimeAnimator = GetComponentInChildren<SlimeAnimator>();

        var playerGO = GameObject.FindGameObjectWithTag("Player");
        if (playerGO != null) playerTransform = playerGO.transform;

        bossGroundY = transform.position.y;
        originalScale = transform.localScale;
        // One full turn of 2π radians per revolution time. With 5 s this is about 1.257 rad/s.
        circleSpeed = 2f * Mathf.PI / circleRevolutionTime;

        Vector3 treePos = GetTreePos();
        Vector3 toBoss = transform.position - treePos;
        toBoss.y = 0f;
        // Atan2(z, x) is the inverse of the (cos, sin) placement used in CirclePhase, so circling
        // starts from the boss's current bearing. For example, a boss at tree + (0, 0, 21) starts
        // at π/2.
        currentAngle = Mathf.Atan2(toBoss.z, toBoss.x);

        StartCoroutine(BossLoop());
    }

    Vector3 GetTreePos()
    {
        // Falls back to the world origin when no tree instance exists. Every ring calculation then
        // centres on (0, 0, 0).
        return TreeHealth.Instance != null ? TreeHealth.Instance.transform.position : Vector3.zero;
    }

    IEnumerator BossLoop()
    {
        // Hands control away from the base AI and keeps the boss invulnerable. Only
        // VulnerablePhase later switches the status to Vulnerable.
        IsControlling = true;
        if (bossAI != null)
        {
            bossAI.aiSuppressedByExternal = true;
            bossAI.SetStatus(BaseEnemyAI.EnemyStatus.Invulnerable);
        }

        yield return StartCoroutine(IntroPhase());

        // Liveness is checked after every phase, so a death part-way through the cycle stops the
        // loop before the next phase begins.
        while (IsAlive())
        {
            yield return StartCoroutine(CirclePhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(TelegraphPhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(ChargePhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(WakeUpPhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(SlamPhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(VulnerablePhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(MoveToCircle());
        }

        // Reached only after the boss dies. It restores the AI flags and removes any leftover
        // visuals.
        Cleanup();
    }

    bool IsAlive()
    {
        // Returns false when no BaseEnemyAI is attached. In that case every phase loop exits at
        // once and BossLoop ends almost immediately.
        return bossAI != null && bossAI.IsAlive();
    }

    // ---- Phase methods ----

    IEnumerator IntroPhase()
    {
        // Touch damage stays off through the intro. CirclePhase is the first phase that turns it
        // back on.
        if (bossAI != null) bossAI.touchDamageDisabled = true;

        var rend = GetComponentInChildren<Renderer>();
        // Faces the boss toward -Z for the anger display. It is turned toward the tree afterwards.
        transform.forward = Vector3.back;

        if (slimeAnimator != null) slimeAnimator.SetMoving(false);

        const float angerDur = 1.0f;
        float elapsed = 0f;
        // Over 1 s, tints the body from white to red and grows it by up to 10%. The loop stops
        // early if the boss dies.
        while (elapsed < angerDur && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = elapsed / angerDur;
            if (rend != null)
                MaterialHelper.SetBaseColor(rend, Color.Lerp(Color.white, new Color(0.9f, 0.15f, 0.1f), t));
            transform.localScale = originalScale * (1f + t * 0.1f);
            yield return null;
        }

        // Head height follows the current Y scale, so the puffs sit above the enlarged body.
        Vector3 headPos = transform.position + Vector3.up * (transform.localScale.y) * 1.2f;
        HitEffectManager.Instance?.SpawnPoof(headPos + transform.right * 0.8f, 0.6f);
        HitEffectManager.Instance?.SpawnPoof(headPos - transform.right * 0.8f, 0.6f);

        yield return WaitCache.Half;

        HitEffectManager.Instance?.SpawnPoof(headPos + transform.right * 0.6f, 0.4f);
        HitEffectManager.Instance?.SpawnPoof(headPos - transform.right * 0.6f, 0.4f);

        yield return WaitCache.Quarter;

        SpawnTelegraphIcon();
        HitJuice.Shake(0.2f, 0.15f);

        yield return WaitCache.One;

        DestroyTelegraphIcon();
        transform.localScale = originalScale;

        Vector3 treePos = GetTreePos();
        Vector3 toTree = treePos - transform.position;
        toTree.y = 0f;
        // Skips turning when the tree is within 0.1 units horizontally, so a near-zero vector is
        // never normalized.
        if (toTree.sqrMagnitude > 0.01f)
            transform.forward = toTree.normalized;

        if (slimeAnimator != null) slimeAnimator.SetMoving(true);

        // Target is the ring point on the line from the tree through the boss. A boss 30 units out
        // runs inward to 21 units on the same bearing.
        Vector3 targetPos = treePos + (transform.position - treePos).normalized * circleRadius;
        targetPos.y = bossGroundY;
        // The intro run always moves at 25.
        float introRunSpeed = 25f;
        while (IsAlive())
        {
            Vector3 dir = targetPos - transform.position;
            dir.y = 0f;
            // Stops once within 1.5 units. CirclePhase then snaps the boss onto the exact ring
            // position.
            if (dir.magnitude < 1.5f) break;

            // Moves horizontally, then forces Y back to the ground height so no vertical drift
            // builds up.
            transform.position += dir.normalized * introRunSpeed * Time.deltaTime;
            Vector3 pos = transform.position;
            pos.y = bossGroundY;
            transform.position = pos;
            yield return null;
        }

        if (slimeAnimator != null) slimeAnimator.SetMoving(false);

        // Replaces the red intro tint with whatever colour the AI's current status calls for.
        if (bossAI != null) bossAI.RefreshVisualColor();
    }

    IEnumerator MoveToCircle()
    {
        Vector3 treePos = GetTreePos();
        // Returns to the ring at the angle where circling was interrupted, not at the boss's
        // current bearing.
        Vector3 targetPos = treePos + new Vector3(Mathf.Cos(currentAngle), 0f, Mathf.Sin(currentAngle)) * circleRadius;
        targetPos.y = bossGroundY;

        // Uses 12 units/s when no config exists.
        float moveSpeed = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.bossMoveSpeed : 12f;

        while (IsAlive())
        {
            Vector3 dir = targetPos - transform.position;
            dir.y = 0f;

            // Stops within 1 unit. The first frame of CirclePhase places the boss exactly on the
            // ring.
            if (dir.magnitude < 1.0f)
                break;

            transform.position += dir.normalized * moveSpeed * Time.deltaTime;
            Vector3 pos = transform.position;
            pos.y = bossGroundY;
            transform.position = pos;

            if (dir.sqrMagnitude > 0.01f)
                transform.forward = dir.normalized;

            if (slimeAnimator != null) slimeAnimator.SetMoving(true);
            yield return null;
        }

        if (slimeAnimator != null) slimeAnimator.SetMoving(false);
    }

    IEnumerator CirclePhase()
    {
        // Touch damage is enabled only while circling. Every other phase turns it off on entry.
        if (bossAI != null) bossAI.touchDamageDisabled = false;
        CreateTether();

        if (slimeAnimator != null) slimeAnimator.SetMoving(true);

        while (IsAlive())
        {
            // The angle increases every frame, so the boss moves from +X toward +Z around the
            // tree.
            currentAngle += circleSpeed * Time.deltaTime;

            Vector3 treePos = GetTreePos();
            // Position is set outright rather than moved toward, so the boss sits exactly on the
            // ring every frame.
            Vector3 pos = treePos + new Vector3(Mathf.Cos(currentAngle), 0f, Mathf.Sin(currentAngle)) * circleRadius;
            pos.y = bossGroundY;
            transform.position = pos;

            // Derivative of (cos, sin), which is the direction of travel. The boss faces where it
            // is going.
            Vector3 tangent = new Vector3(-Mathf.Sin(currentAngle), 0f, Mathf.Cos(currentAngle)).normalized;
            transform.forward = tangent;

            // Drain is scaled by frame time. At 5 per second, one 5 s revolution removes 25 tree
            // health.
            if (TreeHealth.Instance != null && TreeHealth.Instance.IsAlive())
                TreeHealth.Instance.DrainHealth(treeDrainPerSecond * Time.deltaTime);

            UpdateTether();

            // Interception is the only way circling ends other than death. Without it, the boss
            // keeps circling and draining indefinitely.
            if (IsPlayerIntercepting())
            {
                DestroyTether();
                if (slimeAnimator != null) slimeAnimator.SetMoving(false);
                yield break;
            }

            yield return null;
        }

        // Reached only when the boss died while circling. The interception path already removed
        // the tether.
        DestroyTether();
    }

    bool IsPlayerIntercepting()
    {
        // Interception needs a player, so without one circling never ends except by death.
        if (playerTransform == null) return false;

        Vector3 treePos = GetTreePos();
        Vector3 toPlayer = playerTransform.position - treePos;
        toPlayer.y = 0f;
        float playerDist = toPlayer.magnitude;

        float innerRadius = safeZoneRadius;
        float outerRadius = circleRadius + interceptionRadialTolerance;

        // The player must stand in the radial band between the safe-zone edge and the ring plus
        // tolerance.
        if (playerDist < innerRadius || playerDist > outerRadius)
            return false;

        float playerAngle = Mathf.Atan2(toPlayer.z, toPlayer.x);
        // The difference is wrapped into the range -π to π, so bearings across the ±π seam compare
        // correctly.
        float angleDiff = playerAngle - currentAngle;

        while (angleDiff > Mathf.PI) angleDiff -= 2f * Mathf.PI;
        while (angleDiff < -Mathf.PI) angleDiff += 2f * Mathf.PI;

        float arcRad = interceptionForwardArcDegrees * Mathf.Deg2Rad;

        // Accepts players from 0.05 rad (about 2.9 degrees) behind the boss to the full arc ahead.
        // Since travel increases the angle, positive means ahead. For example, a boss at 0 rad and
        // a player at 10 degrees, 22 units out, counts as intercepting.
        return angleDiff >= -0.05f && angleDiff <= arcRad;
    }

    IEnumerator TelegraphPhase()
    {
        if (bossAI != null) bossAI.touchDamageDisabled = true;

        var rend = GetComponentInChildren<Renderer>();
        if (rend != null)
            MaterialHelper.SetBaseColor(rend, new Color(0.9f, 0.2f, 0.15f));

        if (playerTransform != null)
        {
            // The direction is fixed here, once. Player movement during the telegraph does not
            // change where the charge goes.
            Vector3 toPlayer = playerTransform.position - transform.position;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f)
            {
                transform.forward = toPlayer.normalized;
                cachedChargeDir = toPlayer.normalized;
            }
        }

        SpawnTelegraphIcon();

        // Stored so ChargePhase starts from this exact point, matching the drawn path.
        lockedChargeStart = transform.position;
        lockedChargeStart.y = bossGroundY;
        SpawnChargePath(lockedChargeStart, cachedChargeDir, chargeDistance);

        if (slimeAnimator != null && playerTransform != null)
        {
            // Unlike the charge direction, this is not flattened, so the eyes can track height
            // differences.
            Vector3 lookDir = (playerTransform.position - transform.position).normalized;
            slimeAnimator.SetEyeLookDirection(lookDir);
        }

        float elapsed = 0f;
        float arrowCycle = 0f;
        var rend2 = GetComponentInChildren<Renderer>();

        while (elapsed < telegraphDuration && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = elapsed / telegraphDuration;

            // Pulse frequency ramps from 3 to 10 rad/s as the telegraph progresses, so the pulsing
            // quickens before the charge.
            float pulseRate = Mathf.Lerp(3f, 10f, t);
            float pulseAmp = 0.08f;
            // Scale oscillates ±8% around the original.
            float scale = 1f + Mathf.Sin(elapsed * pulseRate) * pulseAmp;
            transform.localScale = originalScale * scale;

            if (rend2 != null)
            {
                // Flash strength grows from 0 to 0.6 over the telegraph and follows the same
                // pulse.
                float flash = Mathf.Lerp(0f, 0.6f, t) * Mathf.Abs(Mathf.Sin(elapsed * pulseRate));
                MaterialHelper.SetBaseColor(rend2, Color.Lerp(Color.white, Color.red, flash));
            }

            UpdateTelegraphIconPosition();

            // The arrow sweeps the path repeatedly. Its speed rises from 1.2 to 2.5 sweeps per
            // second, and the progress wraps back into the 0 to 1 range.
            float arrowSpeed = Mathf.Lerp(1.2f, 2.5f, t);
            arrowCycle += Time.deltaTime * arrowSpeed;
            if (arrowCycle > 1f) arrowCycle -= 1f;
            UpdateChargeArrow(lockedChargeStart, cachedChargeDir, chargeDistance, arrowCycle);

            yield return null;
        }

        // Restores the scale and status colour before the charge, since the pulse may have ended
        // off-baseline.
        transform.localScale = originalScale;
        if (bossAI != null) bossAI.RefreshVisualColor();

        if (slimeAnimator != null) slimeAnimator.SetEyeLookDirection(Vector3.zero);
        DestroyTelegraphIcon();
        DestroyChargePath();
    }

    IEnumerator ChargePhase()
    {
        if (bossAI != null) bossAI.touchDamageDisabled = true;

        SFXManager.Instance?.Play(SFXType.HeavyHit, 0.7f);

        Vector3 chargeStart = lockedChargeStart;
        Vector3 chargeEnd = chargeStart + cachedChargeDir * chargeDistance;
        chargeEnd.y = bossGroundY;

        // Snaps to the locked start in case anything moved the boss during the telegraph.
        transform.position = chargeStart;

        // The speed is clamped to at least 0.1 before dividing. With the defaults, 15 / 35 gives
        // about 0.43 s.
        float duration = chargeDistance / Mathf.Max(0.1f, chargeSpeed);
        float elapsed = 0f;
        bool playerHit = false;

        float halfWidth = chargeStripWidth * 0.5f;

        while (elapsed < duration && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // Smoothstep eases the charge in and out along the straight path.
            float smooth = t * t * (3f - 2f * t);

            Vector3 pos = Vector3.Lerp(chargeStart, chargeEnd, smooth);
            pos.y = bossGroundY;
            transform.position = pos;

            // Squash peaks at mid-charge at 0.15. That gives X × 0.925, Y × 0.94 and Z × 1.15, a
            // forward stretch.
            float squashTime = Mathf.Sin(t * Mathf.PI) * 0.15f;
            transform.localScale = new Vector3(
                originalScale.x * (1f - squashTime * 0.5f),
                originalScale.y * (1f - squashTime * 0.4f),
                originalScale.z * (1f + squashTime)
            );

            // playerHit limits each charge to at most one damage tick.
            if (!playerHit && playerTransform != null)
            {
                if (IsPointInChargeStrip(playerTransform.position, chargeStart, cachedChargeDir, chargeDistance, halfWidth))
                {
                    float playerProj = Vector3.Dot(playerTransform.position - chargeStart, cachedChargeDir);
                    float bossProj = Vector3.Dot(transform.position - chargeStart, cachedChargeDir);
                    // The player is hit only once the boss reaches to within 1 unit of them along
                    // the path. A player 8 units down the strip is hit when the boss passes 7.
                    // Anyone already behind the boss counts at once.
                    if (bossProj + 1f >= playerProj)
                    {
                        var ph = playerTransform.GetComponent<PlayerHealth>();
                        if (ph != null && ph.IsAlive())
                        {
                            // Deals 1.25 times the boss's attack damage, or 25 when no AI
                            // component exists.
                            float dmg = bossAI != null ? bossAI.GetAttackDamage() * 1.25f : 25f;
                            ph.TakeDamage(dmg);
                            playerHit = true;
                        }
                    }
                }
            }

            yield return null;
        }

        // Restores the scale after the squash, whether the charge finished or the boss died.
        transform.localScale = originalScale;
    }
    private static bool IsPointInChargeStrip(Vector3 point, Vector3 origin, Vector3 dir, float length, float halfWidth)
    {
        Vector3 toPoint = point - origin;
        toPoint.y = 0f;
        float proj = Vector3.Dot(toPoint, dir);
        // Allows 1 unit of slack past both ends of the strip along its length.
        if (proj < -1f || proj > length + 1f) return false;
        // Removes the along-path component to get the sideways offset. This assumes dir has unit
        // length. With dir (0,0,1) and an offset of (1.5,0,6), the result is 1.5, which is inside
        // a half-width of 2.
        Vector3 lateral = toPoint - dir * proj;
        return lateral.magnitude <= halfWidth;
    }



    IEnumerator VulnerablePhase()
    {
        if (bossAI != null)
        {
            bossAI.touchDamageDisabled = true;
            // Incoming damage is multiplied only for this window. Status returns to Invulnerable
            // when it ends.
            bossAI.incomingDamageMult = vulnerableDamageMult;
            bossAI.SetStatus(BaseEnemyAI.EnemyStatus.Vulnerable);
            // Handed the same duration as the loop below, so the end cue lines up with the window
            // closing.
            bossAI.ScheduleVulnerableEndCue(vulnerableDuration);
        }

        if (slimeAnimator != null) slimeAnimator.SetDizzy(true);

        Vector3 lockedPos = transform.position;
        lockedPos.y = bossGroundY;
        transform.position = lockedPos;
        transform.forward = Vector3.back;

        float elapsed = 0f;
        while (elapsed < vulnerableDuration && IsAlive())
        {
            elapsed += Time.deltaTime;
            // Position and facing are re-applied every frame, so the boss stays pinned while
            // vulnerable.
            transform.position = lockedPos;
            transform.forward = Vector3.back;
            yield return null;
        }

        if (bossAI != null)
        {
            bossAI.incomingDamageMult = 1f;
            bossAI.SetStatus(BaseEnemyAI.EnemyStatus.Invulnerable);
        }

        if (slimeAnimator != null) slimeAnimator.SetDizzy(false);
    }

    IEnumerator WakeUpPhase()
    {
        // Holds the boss where the charge ended and grows it by 15% with a red tint over
        // wakeUpDuration, ahead of the slam.
        Vector3 lockedPos = transform.position;
        lockedPos.y = bossGroundY;

        var rend = GetComponentInChildren<Renderer>();
        float elapsed = 0f;

        while (elapsed < wakeUpDuration && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = elapsed / wakeUpDuration;

            transform.position = lockedPos;
            transform.forward = Vector3.back;

            float expand = 1f + t * 0.15f;
            transform.localScale = originalScale * expand;

            if (rend != null)
                MaterialHelper.SetBaseColor(rend, Color.Lerp(Color.white, Color.red, t));

            yield return null;
        }

        transform.localScale = originalScale;
        if (bossAI != null) bossAI.RefreshVisualColor();
    }

    IEnumerator SlamPhase()
    {
        if (bossAI != null) bossAI.touchDamageDisabled = true;

        var rend = GetComponentInChildren<Renderer>();
        Vector3 startPos = transform.position;
        float groundY = bossGroundY;

        // A 0.15 s crouch, 30% wider and 40% shorter, before the jump.
        Vector3 squishScale = new Vector3(originalScale.x * 1.3f, originalScale.y * 0.6f, originalScale.z * 1.3f);
        float squishTime = 0f;
        while (squishTime < 0.15f && IsAlive())
        {
            squishTime += Time.deltaTime;
            transform.localScale = Vector3.Lerp(originalScale, squishScale, squishTime / 0.15f);
            yield return null;
        }

        // Aims at the player's position at the end of the crouch. With no player, it jumps 5 units
        // toward +Z.
        Vector3 targetPos = playerTransform != null ? playerTransform.position : startPos + Vector3.forward * 5f;
        Vector3 jumpTarget = new Vector3(targetPos.x, groundY + slamJumpHeight, targetPos.z);

        transform.forward = Vector3.back;

        float jumpDur = 0.45f;
        float elapsed = 0f;
        while (elapsed < jumpDur && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = elapsed / jumpDur;
            // Smoothstep jump from the start point to the landing X/Z, raised by slamJumpHeight.
            float jumpT = Mathf.SmoothStep(0f, 1f, t);
            transform.position = Vector3.Lerp(startPos, jumpTarget, jumpT);
            transform.forward = Vector3.back;

            // Stretch peaks mid-jump at 1.3: 30% taller and narrower, roughly preserving volume.
            float stretchAmt = 1f + Mathf.Sin(t * Mathf.PI) * 0.3f;
            transform.localScale = new Vector3(
                originalScale.x / stretchAmt,
                originalScale.y * stretchAmt,
                originalScale.z / stretchAmt
            );
            yield return null;
        }

        transform.position = jumpTarget;
        transform.localScale = originalScale;
        transform.forward = Vector3.back;

        // A cylinder's scale on X and Z equals its diameter, so scaling by 2 × slamRadius makes
        // the disc match the damage radius.
        var telegraph = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        telegraph.name = "SlamTelegraph";
        telegraph.AddComponent<CombatCleanupTag>();
        telegraph.transform.position = new Vector3(transform.position.x, 0.08f, transform.position.z);
        telegraph.transform.localScale = new Vector3(slamRadius * 2f, 0.02f, slamRadius * 2f);
        // Stored so Cleanup can remove it if the boss is destroyed while hovering.
        slamTelegraph = telegraph;

        var telegraphCol = telegraph.GetComponent<Collider>();
        // The marker is visual only. Its collider is removed so it does not block movement.
        if (telegraphCol) Destroy(telegraphCol);

        var telegraphRend = telegraph.GetComponent<Renderer>();
        if (telegraphRend != null)
        {
            var onTopMat = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (onTopMat != null) telegraphRend.material = onTopMat;
            MaterialHelper.SetBaseColor(telegraphRend, new Color(1f, 0.1f, 0.1f, 0.3f));
        }

        Vector3 hoverPos = jumpTarget;
        transform.position = hoverPos;
        transform.forward = Vector3.back;

        if (slimeAnimator != null) slimeAnimator.SetEyeLookDirection(Vector3.down);

        float hoverElapsed = 0f;
        while (hoverElapsed < slamHoverDuration && IsAlive())
        {
            hoverElapsed += Time.deltaTime;
            transform.position = hoverPos;
            transform.forward = Vector3.back;

            if (telegraph != null)
                telegraph.transform.position = new Vector3(hoverPos.x, 0.08f, hoverPos.z);

            if (rend != null)
            {
                // The body flashes between white and red, changing direction every 1/8 s.
                float pulse = Mathf.PingPong(hoverElapsed * 8f, 1f);
                MaterialHelper.SetBaseColor(rend, Color.Lerp(Color.white, Color.red, pulse));
            }

            if (telegraphRend != null)
            {
                // Warning pulse frequency rises from 4 to 12 over the final second of the hover.
                // With a 1.5 s hover it is 4 at 0.5 s and 12 at 1.5 s.
                float fastPulse = Mathf.Lerp(4f, 12f, Mathf.Clamp01((hoverElapsed - slamHoverDuration + 1f) / 1f));
                // Alpha swings between 0.2 and 0.4.
                float alpha = 0.2f + Mathf.PingPong(hoverElapsed * fastPulse, 0.2f);
                MaterialHelper.SetBaseColor(telegraphRend, new Color(1f, 0.1f, 0.1f, alpha));
            }

            yield return null;
        }

        if (slimeAnimator != null) slimeAnimator.SetEyeLookDirection(Vector3.zero);
        if (telegraph != null) Destroy(telegraph);
        slamTelegraph = null;

        Vector3 slamStart = transform.position;
        Vector3 landingPos = new Vector3(slamStart.x, groundY, slamStart.z);
        float slamDur = 0.15f;
        elapsed = 0f;

        while (elapsed < slamDur && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = elapsed / slamDur;
            // t² accelerates the drop, so the slam lands hardest at the end.
            float slamT = t * t;
            transform.position = Vector3.Lerp(slamStart, landingPos, slamT);

            float squash = 1f + t * t * 0.4f;
            transform.localScale = new Vector3(
                originalScale.x * squash,
                originalScale.y / squash,
                originalScale.z * squash
            );
            yield return null;
        }

        transform.position = landingPos;

        SFXManager.Instance?.Play(SFXType.SlamHit, 0.8f);
        HitEffectManager.Instance?.SpawnHit(landingPos, HitEffectType.Heavy, 2f);

        // Both are started without waiting, so they run alongside the half-second pause below.
        StartCoroutine(ImpactBounce());
        StartCoroutine(ShockwaveEffect(landingPos));

        if (playerTransform != null)
        {
            // Full 3D distance, so a player standing on something high enough can be out of range.
            float dist = Vector3.Distance(landingPos, playerTransform.position);
            if (dist <= slamRadius)
            {
                var ph = playerTransform.GetComponent<PlayerHealth>();
                if (ph != null && ph.IsAlive())
                {
                    // The player takes 1.5 times the attack damage, or 30 without an AI component.
                    float dmg = bossAI != null ? bossAI.GetAttackDamage() * 1.5f : 30f;
                    ph.TakeDamage(dmg);
                }
            }
        }

        // The tree is damaged only if the slam lands within slamRadius of its position, at half
        // the attack damage (or 15 without an AI component).
        if (TreeHealth.Instance != null && TreeHealth.Instance.IsAlive())
        {
            float dist = Vector3.Distance(landingPos, TreeHealth.Instance.transform.position);
            if (dist <= slamRadius)
            {
                float dmg = bossAI != null ? bossAI.GetAttackDamage() * 0.5f : 15f;
                TreeHealth.Instance.TakeDamage(dmg);
            }
        }

        if (bossAI != null) bossAI.RefreshVisualColor();

        // A short pause after impact before the vulnerable window opens.
        yield return WaitCache.Half;
    }

    IEnumerator RecoveryPhase()
    {
        // A plain timed wait with touch damage off. It ends early if the boss dies.
        if (bossAI != null) bossAI.touchDamageDisabled = true;

        float elapsed = 0f;
        while (elapsed < recoveryDuration && IsAlive())
        {
            elapsed += Time.deltaTime;
            yield return null;
        }
    }

    // ---- Tether ----

    void CreateTether()
    {
        // Prevents a second tether object while one already exists.
        if (tether != null) return;

        tetherObj = new GameObject("BossTether");
        tetherObj.AddComponent<CombatCleanupTag>();
        tether = tetherObj.AddComponent<LineRenderer>();
        tether.useWorldSpace = true;
        tether.positionCount = 2;
        tether.startWidth = 0.5f;
        tether.endWidth = 0.2f;

        var mat = EnsureTetherMaterial();
        if (mat != null) tether.sharedMaterial = mat;
        tether.startColor = new Color(0.6f, 0.1f, 0.9f, 0.8f);
        tether.endColor = new Color(0.4f, 0.05f, 0.7f, 0.4f);
        tether.sortingOrder = 5;
        tether.numCapVertices = 4;
    }

    void UpdateTether()
    {
        if (tether == null) return;
        Vector3 treePos = GetTreePos();
        // Runs from 1.5 units above the boss to 3 units above the tree.
        tether.SetPosition(0, transform.position + Vector3.up * 1.5f);
        tether.SetPosition(1, treePos + Vector3.up * 3f);

        // Alpha pulses between 0.3 and 0.9. The end half is drawn at half that.
        float pulse = 0.6f + Mathf.Sin(Time.time * 5f) * 0.3f;
        tether.startColor = new Color(0.65f, 0.1f, 0.95f, pulse);
        tether.endColor = new Color(0.45f, 0.05f, 0.75f, pulse * 0.5f);

        // Width pulses between 0.35 and 0.65, and the tree end is 40% of it.
        float width = 0.5f + Mathf.Sin(Time.time * 3f) * 0.15f;
        tether.startWidth = width;
        tether.endWidth = width * 0.4f;
    }

    void DestroyTether()
    {
        // Clears both references, so CreateTether can build a fresh one next cycle.
        if (tetherObj != null)
        {
            Destroy(tetherObj);
            tetherObj = null;
            tether = null;
        }
    }

    // ---- Telegraph icon ----

    void SpawnTelegraphIcon()
    {
        // Scales with the boss's height, so taller bosses get the icon further up.
        telegraphIconYOffset = originalScale.y * 2f + 1.5f;
        telegraphIcon = new GameObject("TelegraphIcon");
        telegraphIcon.AddComponent<CombatCleanupTag>();
        telegraphIcon.transform.position = transform.position + Vector3.up * telegraphIconYOffset;
        // At 0.025 scale, the 100 × 120 canvas is about 2.5 × 3 world units.
        telegraphIcon.transform.localScale = Vector3.one * 0.025f;

        var canvas = telegraphIcon.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 200;
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(100, 120);

        var textGO = new GameObject("ExclamationText");
        textGO.transform.SetParent(telegraphIcon.transform, false);
        var rt = textGO.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        var text = textGO.AddComponent<Text>();
        text.text = "!";
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 90;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = new Color(1f, 0.15f, 0.15f);
        text.fontStyle = FontStyle.Bold;

        var outline = textGO.AddComponent<Outline>();
        outline.effectColor = Color.black;
        outline.effectDistance = new Vector2(3f, -3f);

        // Pops the icon to 1.5 times its size and back over 0.3 s.
        StartCoroutine(ScalePunch(telegraphIcon.transform, 0.3f, 1.5f));
    }

    void UpdateTelegraphIconPosition()
    {
        if (telegraphIcon != null)
        {
            telegraphIcon.transform.position = transform.position + Vector3.up * telegraphIconYOffset;
            // Copies the camera's rotation so the icon always faces the view. If there is no
            // camera, the rotation is left as it was.
            var cam = DamageNumbers.Cam;
            if (cam != null)
                telegraphIcon.transform.rotation = cam.transform.rotation;
        }
    }

    void DestroyTelegraphIcon()
    {
        if (telegraphIcon != null)
        {
            Destroy(telegraphIcon);
            telegraphIcon = null;
        }
    }

    // ---- Slam coroutines ----

    IEnumerator ImpactBounce()
    {
        // Starts fully flattened, then eases back over 0.3 s with a slight overshoot that peaks at
        // 15% mid-way.
        Vector3 flatScale = new Vector3(originalScale.x * 1.4f, originalScale.y * 0.5f, originalScale.z * 1.4f);
        transform.localScale = flatScale;
        float t = 0f;
        float dur = 0.3f;
        while (t < dur)
        {
            t += Time.deltaTime;
            float bounce = 1f + Mathf.Sin(t / dur * Mathf.PI) * 0.15f;
            transform.localScale = Vector3.Lerp(flatScale, originalScale * bounce, t / dur);
            yield return null;
        }
        transform.localScale = originalScale;
    }

    IEnumerator ShockwaveEffect(Vector3 center)
    {
        var ring = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        ring.name = "SlamShockwave";
        ring.AddComponent<CombatCleanupTag>();
        slamShockwave = ring;
        ring.transform.position = new Vector3(center.x, 0.1f, center.z);
        ring.transform.localScale = new Vector3(1f, 0.05f, 1f);

        var col = ring.GetComponent<Collider>();
        if (col) Destroy(col);

        var rend = ring.GetComponent<Renderer>();
        if (rend != null)
            MaterialHelper.SetBaseColor(rend, new Color(0.8f, 0.2f, 0.1f, 0.6f));

        float elapsed = 0f;
        float expandDur = 0.4f;
        while (elapsed < expandDur)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / expandDur;
            // Grows from diameter 1 to 2 × slamRadius while fading out. It ends at the same size
            // as the slam's damage area.
            float radius = Mathf.Lerp(1f, slamRadius * 2f, t);
            ring.transform.localScale = new Vector3(radius, 0.05f, radius);
            if (rend != null)
                MaterialHelper.SetBaseColor(rend, new Color(0.8f, 0.2f, 0.1f, Mathf.Lerp(0.6f, 0f, t)));
            yield return null;
        }

        // Runs independently of BossLoop. The field lets Cleanup destroy the ring if it is still
        // alive.
        Destroy(ring);
        slamShockwave = null;
    }

    IEnumerator ScalePunch(Transform target, float duration, float maxScale)
    {
        // The target may be destroyed mid-punch, so it is checked on every frame.
        if (target == null) yield break;
        Vector3 baseScale = target.localScale;
        float elapsed = 0f;
        while (elapsed < duration && target != null)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            // A sine hump that reaches maxScale at the midpoint. An icon at 0.025 peaks at 0.0375.
            float scale = 1f + Mathf.Sin(t * Mathf.PI) * (maxScale - 1f);
            target.localScale = baseScale * scale;
            yield return null;
        }
        if (target != null) target.localScale = baseScale;
    }

    void SpawnChargePath(Vector3 origin, Vector3 dir, float length)
    {
        Vector3 start = new Vector3(origin.x, 0.05f, origin.z);

        chargePath = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        chargePath.name = "ChargePath";
        chargePath.AddComponent<CombatCleanupTag>();
        var col = chargePath.GetComponent<Collider>();
        if (col != null) Destroy(col);

        // The cube is centred halfway along the path, and its Z scale equals the length, so it
        // covers from origin to end.
        Vector3 center = start + new Vector3(dir.x, 0f, dir.z) * (length * 0.5f);
        chargePath.transform.position = center;
        chargePath.transform.localScale = new Vector3(chargeStripWidth, 0.02f, length);
        // LookRotation aligns the cube's local Z with the charge direction. It is skipped for a
        // near-zero direction.
        if (dir.sqrMagnitude > 0.01f)
            chargePath.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

        var rend = chargePath.GetComponent<Renderer>();
        if (rend != null)
        {
            var onTopMat = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (onTopMat != null) rend.material = onTopMat;
            MaterialHelper.SetBaseColor(rend, new Color(1f, 0.15f, 0.1f, 0.55f));
        }

        chargeArrow = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        chargeArrow.name = "ChargeArrow";
        chargeArrow.AddComponent<CombatCleanupTag>();
        var arrowCol = chargeArrow.GetComponent<Collider>();
        if (arrowCol != null) Destroy(arrowCol);

        chargeArrow.transform.localScale = new Vector3(chargeStripWidth, 0.08f, 2f);
        // The arrow starts at the path origin, slightly above the strip so it draws on top.
        chargeArrow.transform.position = start + Vector3.up * 0.02f;
        if (dir.sqrMagnitude > 0.01f)
            chargeArrow.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

        var arrowRend = chargeArrow.GetComponent<Renderer>();
        if (arrowRend != null)
        {
            var onTopMat = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (onTopMat != null) arrowRend.material = onTopMat;
            MaterialHelper.SetBaseColor(arrowRend, new Color(1f, 0.3f, 0.1f, 0.7f));
        }
    }

    void UpdateChargeArrow(Vector3 origin, Vector3 dir, float length, float progress)
    {
        if (chargeArrow == null) return;
        Vector3 start = new Vector3(origin.x, 0.07f, origin.z);
        // Places the arrow at the given fraction of the path. A progress of 0.5 puts it at the
        // midpoint.
        Vector3 arrowPos = start + new Vector3(dir.x, 0f, dir.z) * length * progress;
        chargeArrow.transform.position = arrowPos;
        // Fades in over the first 10% and out over the last 15%, otherwise holding 0.7. A progress
        // of 0.05 gives 0.5, and 0.9 gives about 0.67.
        float alpha = progress < 0.1f ? progress / 0.1f : (progress > 0.85f ? (1f - progress) / 0.15f : 0.7f);
        var rend = chargeArrow.GetComponent<Renderer>();
        if (rend != null)
            MaterialHelper.SetBaseColor(rend, new Color(1f, 0.3f, 0.1f, alpha));
        // The arrow lengthens by up to 30% mid-sweep.
        float stretch = 1f + Mathf.Sin(progress * Mathf.PI) * 0.3f;
        chargeArrow.transform.localScale = new Vector3(chargeStripWidth, 0.08f, 2f * stretch);
    }

    void DestroyChargePath()
    {
        if (chargePath != null)
        {
            Destroy(chargePath);
            chargePath = null;
        }
        if (chargeArrow != null)
        {
            Destroy(chargeArrow);
            chargeArrow = null;
        }
    }

    // ---- Cleanup ----

    void Cleanup()
    {
        // Returns control to the base AI and resets the damage flags this component changed.
        IsControlling = false;
        if (bossAI != null)
        {
            bossAI.aiSuppressedByExternal = false;
            bossAI.touchDamageDisabled = false;
            bossAI.incomingDamageMult = 1f;
        }
        // Each destroy step checks for null and clears its field, so a second call does nothing
        // further.
        DestroyTether();
        DestroyTelegraphIcon();
        DestroyChargePath();
        if (slamTelegraph != null) { Destroy(slamTelegraph); slamTelegraph = null; }
        if (slamShockwave != null) { Destroy(slamShockwave); slamShockwave = null; }
    }

    void OnDestroy()
    {
        // Coroutines stop when the object is destroyed, so BossLoop's own Cleanup would not run.
        // Calling it here still removes tethers, markers and icons.
        Cleanup();
    }
}
