using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Punch attack: quick straight strike that auto-targets the nearest enemy.
/// A fist visual (single or directional sprite kit) flies toward the target.
/// Each level adds a combo hit; from level 10 the combo chains until no enemy is in range.
/// Any punch may roll into a hook; the chance rises with level and crit chance.
/// </summary>
public class PunchAttack : BaseAttack
{
    #region Intervals and Ratios

    // Visual constants
    private const float BODY_CLEARANCE = 0.5f;

    [Header("Punch Settings")]
    private float punchWidth = 2.5f;
    private float flashDuration = 0.15f;

    // Punch timing + geometry tunables (cached in Awake).
    private float comboHitDuration = 0.1f;
    private float hookDuration = 0.13f;
    private float interHitPause = 0.04f;
    private float shoulderLateral = 0.4f;
    private float hookStartLateral = 1.0f;
    private float hookEndLateral = -0.2f;
    private float hookArcAmount = 0.7f;
    private float setupHitScale = 0.75f;
    private float finisherHitScale = 1.25f;
    private float fistLengthFraction = 0.55f;
    private float minTravel = 0.5f;
    private float knockbackMult = 1.5f;
    private float hookKnockbackMult = 2.5f;
    private float hookDamageMult = 1.5f;
    private float hookChanceBase = 0.15f;
    private float hookChancePerLevel = 0.03f;
    private float hookChanceMax = 0.8f;

    private float hitboxChestY = 1.6f;

    #endregion

    #region State

    private GameObject punchVisual;
    private SpriteRenderer punchSprite;
    private bool isFlashing = false;

    private PunchKitDef activeKit;

    private readonly HashSet<IDamageable> damaged = new HashSet<IDamageable>();

    #endregion

    #region Visual Materials

    // Punch sprite must read clearly above enemy/ground silhouettes, so its
    // material uses the URP sprite shader (or a copy of the source material),
    // forced to depth-test ALWAYS and sorted just below the overlay queue.
    private static Material onTopSpriteMaterialCache;

    /// <summary>
    /// Built once and shared by every PunchAttack; the unlit sprite shader is preferred, then lit,
    /// then a copy of the source material, or null if none exists.
    /// </summary>
    private static Material GetOrCreateOnTopSpriteMaterial(Material src)
    {
        if (onTopSpriteMaterialCache != null) return onTopSpriteMaterialCache;

        Shader defaultSpriteShader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
        Shader litSpriteShader = Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default");
        Shader spriteShader = defaultSpriteShader != null ? defaultSpriteShader : litSpriteShader;

        Material m;
        if (spriteShader != null)
        {
            m = new Material(spriteShader);
        }
        else if (src != null)
        {
            m = new Material(src);
        }
        else
        {
            return null;
        }

        m.name = "PunchSprite_OnTop";
        if (m.HasProperty("_ZTest"))
        {
            // Depth test Always keeps the fist from being hidden by enemies or ground geometry in
            // front of it.
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
        // Overlay minus 100 draws after transparent geometry but still before overlay-queue
        // content.
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay - 100;
        onTopSpriteMaterialCache = m;
        return m;
    }

    #endregion

    #region Lifecycle and Visual Setup

    void Awake()
    {
        attackName = "Punch";
        description = "A quick strike toward the nearest enemy. Your basic survival tool.";
        attackColor = new Color(1f, 0.9f, 0.5f);

        var config = GameBalanceConfig.Instance;
        // Each tunable falls back to its literal default when no balance config exists.
        baseDamage = config != null ? config.punchBaseDamage : 10f;
        cooldown = config != null ? config.punchCooldown : 2.0f;
        range = config != null ? config.punchRange : 3.3f;
        punchWidth = config != null ? config.punchWidth : 2.5f;

        hitboxChestY = config != null ? config.attackHitboxChestHeight : 1.6f;

        flashDuration = config != null ? config.punchSingleHitDuration : 0.15f;
        comboHitDuration = config != null ? config.punchComboHitDuration : 0.1f;
        hookDuration = config != null ? config.punchHookDuration : 0.13f;
        interHitPause = config != null ? config.punchInterHitPause : 0.04f;
        shoulderLateral = config != null ? config.punchShoulderLateral : 0.4f;
        hookStartLateral = config != null ? config.punchHookStartLateral : 1f;
        hookEndLateral = config != null ? config.punchHookEndLateral : -0.2f;
        hookArcAmount = config != null ? config.punchHookArcAmount : 1f;
        setupHitScale = config != null ? config.punchSetupHitScale : 0.75f;
        finisherHitScale = config != null ? config.punchFinisherHitScale : 1.15f;
        fistLengthFraction = config != null ? config.punchFistLengthFraction : 0.55f;
        minTravel = config != null ? config.punchMinTravel : 0.5f;
        knockbackMult = config != null ? config.punchKnockbackMult : 1.5f;
        hookKnockbackMult = config != null ? config.punchHookKnockbackMult : 2.5f;
        hookDamageMult = config != null ? config.punchHookDamageMult : 1.5f;
        hookChanceBase = config != null ? config.punchHookChanceBase : 0.15f;
        hookChancePerLevel = config != null ? config.punchHookChancePerLevel : 0.03f;
        hookChanceMax = config != null ? config.punchHookChanceMax : 0.8f;

        level = 1;

        activeKit = PunchKitRegistry.GetActiveKit();
        PunchKitRegistry.EnsureKitLoaded(activeKit);
        // Unsubscribed in OnDestroy; without that, the static event would keep calling into a
        // destroyed component.
        PunchKitRegistry.OnActiveKitChanged += OnActiveKitChanged;

        CreatePunchVisual();
    }

    private void OnDestroy()
    {
        PunchKitRegistry.OnActiveKitChanged -= OnActiveKitChanged;
    }

    private void OnActiveKitChanged(string newId)
    {
        // An unknown id falls back to the current active kit, so activeKit is never set to null
        // here.
        activeKit = PunchKitRegistry.GetKit(newId) ?? PunchKitRegistry.GetActiveKit();
        PunchKitRegistry.EnsureKitLoaded(activeKit);

        // Apply per-kit size while no animation is running (the held sprite
        // persists between attacks, so this keeps the idle pose at the new size).
        if (punchVisual != null)
        {
            // Only the uniform kit scale is applied here; PunchOneHit recomputes the full scale
            // and flip on every swing.
            punchVisual.transform.localScale = Vector3.one * activeKit.spriteScale;
        }
    }

    private void CreatePunchVisual()
    {
        punchVisual = new GameObject("PunchFist");
        punchVisual.AddComponent<CombatCleanupTag>();
        punchVisual.transform.SetParent(transform);
        // Initial local pose is halfway along range and 0.8 up; it is replaced when a swing
        // begins.
        punchVisual.transform.localPosition = Vector3.forward * (range * 0.5f) + Vector3.up * 0.8f;
        punchSprite = punchVisual.AddComponent<SpriteRenderer>();

        // Placeholder pose; ApplyDirectionalBillboard swaps in the band sprite per swing.
        PunchKitRegistry.SpritePick initialPick = PunchKitRegistry.PickForAngle(activeKit, 0f);
        punchSprite.sprite = initialPick.sprite;
        punchSprite.sortingOrder = 100;
        punchSprite.color = Color.white;

        // Use a dedicated always-on-top material so the fist is never painted over
        // by the surroundings.
        Material baseMat = punchSprite.sharedMaterial;
        if (baseMat != null)
        {
            Material onTopMat = GetOrCreateOnTopSpriteMaterial(baseMat);
            if (onTopMat != null)
            {
                punchSprite.sharedMaterial = onTopMat;
            }
        }

        // Per-kit display size.
        punchVisual.transform.localScale = Vector3.one * activeKit.spriteScale;
        punchVisual.SetActive(false);
    }

    #endregion

    #region Execute Combat

    protected override void Execute()
    {
        // isFlashing blocks overlapping swings, since both coroutines share one fist object and
        // one damaged set.
        if (playerTransform == null || isFlashing) return;
        Vector3 direction = RotateTowardNearest(1.5f);
        StartCoroutine(PunchCombo(direction));
    }

    protected override void ExecuteDirectional(Vector3 direction)
    {
        if (playerTransform == null || isFlashing) return;

        direction.y = 0;
        // A near-zero input direction, such as an aim straight up or down, falls back to world
        // forward so LookRotation gets a valid vector.
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        direction.Normalize();

        playerTransform.rotation = Quaternion.LookRotation(direction);
        StartCoroutine(SinglePunch(direction));
    }

    private int GetComboHits()
    {
        // Returns -1 as a sentinel for an endless combo; PunchCombo treats any negative value as
        // infinite.
        if (level >= 10) return -1; // infinite
        return level; // L1=1, L2=2, ..., L9=9
    }

    private bool IsInfiniteCombo()
    {
        return level >= 10;
    }

    /// <summary>
    /// Chance a given punch becomes a hook. Base, level and luck (crit%) all raise it (capped).
    /// </summary>
    private float GetHookChance()
    {
        float luck = PlayerStats.Instance != null ? PlayerStats.Instance.GetCritChance() : 0f;
        // Hook chance example: at level 5 with 10% crit, 0.15 + 4 * 0.03 + 0.10 = 0.37, capped at
        // hookChanceMax (0.8).
        return Mathf.Min(hookChanceMax, hookChanceBase + (level - 1) * hookChancePerLevel + luck);
    }

    /// <summary>
    /// Resolve punch shape: 0 = shoulder jab, 1 = offhand jab,
    /// 2 = swooping hook (rolled by GetHookChance()).
    /// </summary>
    private int PickPunchKind(int hitIndex, bool inCombo, float hookChance)
    {
        if (Random.value < hookChance) return 2;
        // Non-hook combo hits alternate shoulder and offhand jabs by hit index; single punches
        // pick one at random.
        if (inCombo) return hitIndex % 2;
        return Random.value < 0.5f ? 0 : 1;
    }

    #endregion

    #region Combo Coroutine

    private System.Collections.IEnumerator PunchCombo(Vector3 direction)
    {
        if (punchVisual == null) yield break;
        isFlashing = true;
        int hits = GetComboHits();
        bool isInfinite = hits < 0;
        // The lateral axis is perpendicular to the swing on the ground plane; it offsets the jab
        // shoulders and drives the hook arc.
        Vector3 lateralDir = Vector3.Cross(Vector3.up, direction).normalized;
        float currentRange = GetRange();
        // Range, damage and hook chance are sampled once per combo, so level-ups mid-combo take
        // effect on the next attack.
        float damage = GetDamage();
        float hookChance = GetHookChance();
        var wait = new WaitForSeconds(interHitPause);

        try
        {
            int hitIndex = 0;
            while (true)
            {
                // Infinite combo: retarget per hit (loop until no enemies remain).
                if (isInfinite && hitIndex > 0)
                {
                    // From the second hit on, the infinite combo ends as soon as no enemy is
                    // within current range; range is re-read here, unlike the cached value.
                    Transform nextTarget = FindNearest(playerTransform, GetRange());
                    if (nextTarget == null) break;
                    Vector3 toNext = nextTarget.position - playerTransform.position;
                    toNext.y = 0;
                    if (toNext.sqrMagnitude > 0.01f)
                    {
                        toNext.Normalize();
                        playerTransform.rotation = Quaternion.LookRotation(toNext);
                        direction = toNext;
                        lateralDir = Vector3.Cross(Vector3.up, direction).normalized;
                    }
                }

                // Fixed combo: stop once hits is exhausted.
                if (!isInfinite && hitIndex >= hits) break;

                int kind = PickPunchKind(hitIndex, true, hookChance);
                // The last hit of a multi-hit combo is enlarged; a one-hit combo counts as single
                // and uses single sizing instead.
                bool isComboFinisher = !isInfinite && hits > 1 && hitIndex == hits - 1;
                bool isFinisherSize = kind == 2 || isComboFinisher;
                bool isSingle = !isInfinite && hits == 1;
                yield return PunchOneHit(direction, lateralDir, kind, isFinisherSize && !isSingle, isSingle, currentRange, damage);

                bool isLastHit = !isInfinite && hitIndex == hits - 1;
                // No pause after the final fixed hit, so the cooldown-facing state clears
                // immediately.
                if (!isLastHit)
                    yield return wait;

                hitIndex++;
            }
        }
        finally
        {
            // The finally block also runs when the coroutine is stopped or the object is disabled,
            // so the fist is hidden and isFlashing never stays stuck true.
            if (punchVisual != null)
                punchVisual.SetActive(false);
            isFlashing = false;
        }
    }

    #endregion

    #region Alternative Attack Pattern

    private System.Collections.IEnumerator SinglePunch(Vector3 direction)
    {
        if (punchVisual == null) yield break;
        isFlashing = true;
        Vector3 lateralDir = Vector3.Cross(Vector3.up, direction).normalized;
        float currentRange = GetRange();
        float damage = GetDamage();
        int kind = PickPunchKind(0, false, GetHookChance());
        try
        {
            yield return PunchOneHit(direction, lateralDir, kind, kind == 2, true, currentRange, damage);
        }
        finally
        {
            if (punchVisual != null)
                punchVisual.SetActive(false);
            isFlashing = false;
        }
    }

    #endregion

    #region Shared Punch Hit Routine

    /// <summary>
    /// One punch motion: the fist travels from beside the body toward the end of the range
    /// at a fixed size, damaging enemies each frame. Optional lateral arc (hook).
    /// </summary>
    private System.Collections.IEnumerator PunchOneHit(Vector3 direction, Vector3 lateralDir, int patternKind, bool isFinisherSize, bool isSingle, float currentRange, float damage)
    {
        // Hooks multiply the damage passed in; a hook on a 10-damage punch deals 15 with the 1.5
        // default.
        if (patternKind == 2)
            damage *= hookDamageMult;
        Vector3 startLateral = Vector3.zero;
        Vector3 endLateral = Vector3.zero;
        float arcAmount = 0f;
        float duration;

        if (patternKind == 0)
        {
            duration = isSingle ? flashDuration : comboHitDuration;
            startLateral = lateralDir * -shoulderLateral;
        }
        else if (patternKind == 1)
        {
            duration = isSingle ? flashDuration : comboHitDuration;
            startLateral = lateralDir * shoulderLateral;
        }
        else
        {
            duration = hookDuration;
            startLateral = lateralDir * hookStartLateral;
            endLateral = lateralDir * hookEndLateral;
            arcAmount = hookArcAmount;
        }

        // Size multiplier: finisher or hook 1.15–1.25, single 1, other combo hits 0.75.
        float sizeMul = isFinisherSize ? finisherHitScale : (isSingle ? 1f : setupHitScale);

        // Pick + billboard first so bounds reflect the chosen band sprite's rotated footprint.
        PunchKitRegistry.SpritePick pick = ApplyDirectionalBillboard(direction);

        Vector3 naturalSize = (punchSprite != null && punchSprite.sprite != null) ? punchSprite.sprite.bounds.size : new Vector3(2, 1, 0);
        // Band sprites whose default angle is about ±90° are drawn vertically, so their length
        // along the punch is the sprite's height, not its width.
        bool spriteAlongLocalX = Mathf.Abs(Mathf.Abs(pick.postFlipDefaultAngle) - 90f) < 1f;
        float alongNatural = Mathf.Max(0.01f, spriteAlongLocalX ? naturalSize.y : naturalSize.x);

        // Fixed target fist size: longest side ≈ fraction of punch range × finisher multiplier (per-kit scale beyond).
        float kitScale = activeKit.spriteScale;
        float fistLengthTarget = currentRange * fistLengthFraction * sizeMul;
        // Example: range 3.3, fraction 0.55 and scale 1 give a 1.815 target length; a 2-unit-long
        // sprite then scales by 0.9075, times the kit scale.
        float uniformScale = fistLengthTarget / alongNatural * kitScale;

        Vector3 baseScale = Vector3.one * uniformScale;
        // Flip is applied as a negative X scale; ApplyDirectionalBillboard keeps that sign in step
        // with each frame's pick.
        baseScale.x *= pick.flipX ? -1f : 1f;
        punchVisual.transform.localScale = baseScale;

        if (punchSprite != null)
            punchSprite.color = Color.white;

        float fistAlongWorld = alongNatural * uniformScale;
        // Hitbox spans from the ground up to chest height.
        float halfY = hitboxChestY * 0.5f;

        // Fist half-length along the swing direction.
        float fistHalfAlong = fistAlongWorld * 0.5f;

        float crossNatural = Mathf.Max(0.01f, spriteAlongLocalX ? naturalSize.x : naturalSize.y);
        float worldCross = crossNatural * uniformScale;

        // Fist sits just in front of the body along the attack direction. Slight
        // forward bias so the apex of the swing is what lands the hit.
        float startAlong = fistHalfAlong + BODY_CLEARANCE;
        // Travel is at least minTravel even when range is shorter than the fist, so a big fist
        // still visibly moves.
        float endAlong = Mathf.Max(startAlong + minTravel, currentRange - fistHalfAlong);
        punchVisual.transform.position = playerTransform.position + direction * startAlong + Vector3.up * 0.5f + startLateral;

        punchVisual.SetActive(true);
        // Each hit motion may damage each target once; the set is cleared per hit, so combo hits
        // can strike the same enemy again.
        damaged.Clear();

        int hitCount = 0;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // Ease-out quadratic: the fist moves fast at first and slows near full extension.
            float ease = 1f - (1f - t) * (1f - t);

            // Re-read player position each frame so the fist stays attached at the
            // shoulder even as the body moves during the swing.
            Vector3 playerNow = playerTransform != null ? playerTransform.position : transform.position;

            float punchAlong = Mathf.Lerp(startAlong, endAlong, ease);
            Vector3 fistPos = playerNow
                             + direction * punchAlong
                             + Vector3.up * 0.5f
                             + Vector3.Lerp(startLateral, endLateral, ease);

            if (arcAmount != 0f)
            {
                // The sine arc is zero at both ends and peaks mid-swing, bowing the hook sideways
                // without moving its start or end.
                float arc = Mathf.Sin(t * Mathf.PI) * arcAmount;
                fistPos += lateralDir * arc;
            }

            punchVisual.transform.position = fistPos;
            ApplyDirectionalBillboard(direction);

            // Per-frame OBB reaching from the player out to the fist's front face.
            Vector3 drift = fistPos - playerNow;
            drift.y = 0f;
            float driftMag = drift.magnitude;
            Vector3 driftDir = driftMag > 1e-3f ? (drift / driftMag) : direction;

            // The box reaches from the player's feet to the fist's front face, so enemies between
            // the player and the fist are hit too.
            float obbAlong = driftMag + fistHalfAlong;
            Vector3 obbCenter = playerNow + driftDir * (obbAlong * 0.5f);
            // The box is centred at half chest height in world Y, covering the ground up to
            // hitboxChestY regardless of player height.
            obbCenter.y = halfY;
            Vector3 obbHalfExtents = new Vector3(
                Mathf.Max(worldCross * 0.5f, 0.15f),
                halfY,
                obbAlong * 0.5f);

            int hitCountLocal = PhysicsHelper.OverlapBox(obbCenter, obbHalfExtents, Quaternion.LookRotation(driftDir));
            for (int i = 0; i < hitCountLocal; i++)
            {
                Collider col = PhysicsHelper.HitBuffer[i];
                IDamageable damageable = GetDamageable(col);

                // HashSet.Add returns false for repeats, which stops the same target from being
                // damaged on every frame of the swing.
                if (damageable != null && damageable.IsAlive && damaged.Add(damageable))
                {
                    // Enemy-only: knockback + damage + stun + STR XP.
                    // Non-enemy damageables (crates) take plain damage with no
                    // stat-XP farming.
                    if (damageable is BaseEnemyAI enemy)
                    {
                        GameBalanceConfig balanceCfg = GameBalanceConfig.Instance;
                        // Knockback pushes directly away from the player; when the enemy sits
                        // almost on the player it falls back to the swing direction.
                        Vector3 knockDir = (enemy.transform.position - playerTransform.position);
                        knockDir.y = 0f;
                        if (knockDir.magnitude > 0.1f)
                            knockDir.Normalize();
                        else
                            knockDir = direction;

                        float kb = patternKind == 2 ? hookKnockbackMult : knockbackMult;
                        float knockbackSpeed = CalculateKnockbackSpeed(knockbackWeight) * kb;
                        // Knockback is applied before damage, so an enemy that dies from this hit
                        // still gets the push.
                        ApplyKnockback(enemy, knockDir, knockbackSpeed);
                        enemy.TakeDamage(damage);
                        hitCount++;

                        enemy.Stun(balanceCfg != null ? balanceCfg.knockbackStunDuration : 0.4f);
                        StartCoroutine(KnockbackCoroutine(enemy, knockDir, knockbackSpeed));
                        // Skip stat XP once the enemy has entered the fatality window.
                        if (PlayerStats.Instance != null && !enemy.IsInFatalityWindow)
                            PlayerStats.Instance.AddStatXP((int)StatType.STR, balanceCfg != null ? balanceCfg.strXPPerHit : 5.6f);
                    }
                    else
                    {
                        damageable.TakeDamage(damage);
                    }
                }
            }

            if (punchSprite != null)
                punchSprite.color = hitCount > 0 ? new Color(1f, 1f, 0.85f, 1f) : Color.white;

            yield return null;
        }
    }

    #endregion

    #region Weapon Sprite Direction (Directional kit)

    /// <summary>
    /// Camera-facing billboard rolled to the punch's screen angle, using the kit's band sprite.
    /// Returns the chosen band's pick so callers can honour its
    /// postFlipDefaultAngle/flipX when sizing or pointing the fist.
    /// </summary>
    private PunchKitRegistry.SpritePick ApplyDirectionalBillboard(Vector3 direction)
    {
        Camera cam = WeaponSpriteUtil.Cam;
        if (cam == null)
        {
            punchVisual.transform.rotation = Quaternion.LookRotation(direction);
            return PunchKitRegistry.PickForAngle(activeKit, 0f);
        }

        // The billboard faces along the camera-to-fist line, then rolls so the sprite's drawn
        // angle matches the punch's angle on screen.
        Quaternion spriteToCam = Quaternion.LookRotation(
            punchVisual.transform.position - cam.transform.position,
            cam.transform.up);
        float screenX = Vector3.Dot(direction, cam.transform.right);
        float screenY = Vector3.Dot(direction, cam.transform.up);
        float screenDeg = Mathf.Atan2(screenY, screenX) * Mathf.Rad2Deg;

        PunchKitRegistry.SpritePick pick = PunchKitRegistry.PickForAngle(activeKit, screenDeg);

        if (pick.sprite != null && punchSprite != null)
            punchSprite.sprite = pick.sprite;

        // The roll subtracts the band's built-in drawn angle so the art's own tilt is not counted
        // twice.
        float netZ = screenDeg - pick.postFlipDefaultAngle;
        punchVisual.transform.rotation = spriteToCam * Quaternion.AngleAxis(netZ, Vector3.forward);

        Vector3 localScale = punchVisual.transform.localScale;
        // Scale magnitude is kept; only the sign of X tracks the chosen band's flip.
        localScale.x = Mathf.Abs(localScale.x) * (pick.flipX ? -1f : 1f);
        punchVisual.transform.localScale = localScale;

        return pick;
    }

    #endregion

    #region Overrides

    protected override SFXType GetAttackSFX() => SFXType.PunchHit;

    protected override bool IsPhysicalWeapon => true;

    public void ResetVisual()
    {
        if (punchVisual != null) punchVisual.SetActive(false);
        isFlashing = false;
    }

    public override string GetStatsText()
    {
        return $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s | Melee AoE";
    }

    #endregion
}
