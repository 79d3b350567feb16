/*
 * Equips the player with a sword-and-shield weapon: a quick cone-shaped sword swing that damages
 * what it sweeps through, and a passive shield that reduces hits coming from the front. Equipping
 * builds the shield visual from two textured quads and an optional 3D plate, and slows the
 * player's walk; unequipping or destroying the weapon restores speed 1 and releases the visual and
 * its materials. A swing runs as a coroutine that moves a sprite, a tip trail and an oriented hit
 * box across the arc frame by frame. It damages, knocks back and stuns each enemy at most once per
 * swing. TryBlock is queried per incoming hit and returns a damage reduction that grows with
 * weapon level.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Sword & Shield — wide cone swing, passive front block (120°).
/// </summary>
public class SwordShieldAttack : BaseAttack
{
    private GameObject shieldVisual;
    private Material[] cachedShieldMats;

    private const string ShieldFrontPath = "WeaponArt/ShieldFront";
    private const string ShieldBackPath = "WeaponArt/ShieldBack";
    private const string SwordSpritePath = "WeaponArt/SwordSteel";

    /// <summary>
    /// The full block cone width in degrees; TryBlock accepts attackers within half of it on either
    /// side of facing, so the 120° default allows up to 60°.
    /// </summary>
    private float shieldArc => GameBalanceConfig.Instance != null
        ? GameBalanceConfig.Instance.shieldBlockArc : 120f;

    void Awake()
    {
        attackName = "Sword & Shield";
        description = "Slash in a cone and block frontal attacks with your shield.";
        attackColor = new Color(0.7f, 0.7f, 0.8f);

        // Each stat falls back to a literal default when no balance config instance exists.
        var cfg = GameBalanceConfig.Instance;
        baseDamage   = cfg != null ? cfg.swordBaseDamage   : 10f;
        cooldown     = cfg != null ? cfg.swordCooldown     : 1.8f;
        range        = cfg != null ? cfg.swordRange        : 5f;
    }

    public override void Initialize(Transform player, int slot)
    {
        base.Initialize(player, slot);
        // The shield must exist before any block flash, since ShieldFlash looks up its renderer
        // under shieldVisual.
        CreateShieldVisual();
        // Shield is heavy: player walks slowly while it's equipped.
        if (PlayerController3D.Instance != null)
            PlayerController3D.Instance.SetSpeedMultiplier(
                GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.shieldWalkSpeedMult : 0.85f);
    }

    public override void Unequip()
    {
        base.Unequip();
        // Restores normal walking speed so the slowdown applied in Initialize does not outlive the
        // weapon.
        if (PlayerController3D.Instance != null)
            PlayerController3D.Instance.SetSpeedMultiplier(1f);
    }

    private void OnDestroy()
    {
        if (PlayerController3D.Instance != null)
            PlayerController3D.Instance.SetSpeedMultiplier(1f);
        if (shieldVisual != null) Destroy(shieldVisual);
        // The shield materials are created per instance with new Material, so they are destroyed
        // here along with the visual.
        if (cachedShieldMats != null)
            foreach (var m in cachedShieldMats)
                if (m != null) Destroy(m);
    }

    void CreateShieldVisual()
    {
        if (playerTransform == null) return;

        var frontSprite = WeaponSpriteUtil.LoadEdgeKeyedSprite(ShieldFrontPath);
        var backSprite = WeaponSpriteUtil.LoadEdgeKeyedSprite(ShieldBackPath);
        var frontTex = frontSprite != null ? frontSprite.texture : null;
        var backTex = backSprite != null ? backSprite.texture : null;

        shieldVisual = new GameObject("ShieldVisual");
        shieldVisual.AddComponent<PersistentCombatCleanupTag>();
        shieldVisual.transform.SetParent(playerTransform);
        shieldVisual.transform.localRotation = Quaternion.identity;
        shieldVisual.transform.localScale = Vector3.one * 1.85f;
        shieldVisual.transform.localPosition = new Vector3(0f, 0.7f, 0.85f);

        var frontMat = MakeShieldMat(frontTex, Color.white);
        var backMat = MakeShieldMat(backTex != null ? backTex : frontTex, Color.white);
        // The 3D plate sits between the two faces and gives the shield real thickness.
        var plateMat = CreateShieldPlate();
        // The plate material is kept with the quad materials only when a plate was built, so
        // OnDestroy releases every material this instance made.
        cachedShieldMats = plateMat != null
            ? new[] { frontMat, backMat, plateMat }
            : new[] { frontMat, backMat };

        CreateShieldQuad("ShieldFront", frontMat, false);
        CreateShieldQuad("ShieldBack", backMat, true);
    }

    /// <summary>
    /// Builds the shield's 3D plate from the keyed front-art pixels and returns the
    /// material it draws with, or null when the art or mesh is unavailable (the two
    /// quads then stand alone).
    /// </summary>
    Material CreateShieldPlate()
    {
        // With no keyed pixels there is nothing to extrude, and the caller then uses only the two
        // quads.
        var pixels = WeaponSpriteUtil.GetKeyedPixels(ShieldFrontPath, out int w, out int h);
        if (pixels == null) return null;

        const float desiredThickness = 0.070f;
        var mesh = ShieldMeshBuilder.Build(pixels, w, h, ShieldFrontPath,
                                           desiredThickness, 128, out Vector4 ext);
        if (mesh == null) return null;

        var holder = new GameObject("ShieldPlate");
        holder.transform.SetParent(shieldVisual.transform, false);

        // Match the plate to the art quads' 0.8-wide plane, slightly inset.
        const float edgeNudge = 0.985f;
        // The builder's ext values set placement: ext.z sets the scale, and ext.x and ext.y are
        // treated as 0–1 positions where 0.5 means centred. The horizontal scale also applies the
        // art's aspect ratio h / w and the quads' 0.8 width, and the whole plate is shrunk to
        // 98.5% so its rim stays inside the art.
        float s = ext.z * edgeNudge;
        float sx = 0.8f * (ext.z * h / (float)w) * edgeNudge;
        holder.transform.localScale = new Vector3(sx, s, 1f);
        holder.transform.localPosition = new Vector3(
            0.8f * (ext.x - 0.5f), ext.y - 0.5f, 0f);

        holder.AddComponent<MeshFilter>().sharedMesh = mesh;

        // Dim, unlit, double-sided plate drawn just before the art quads.
        var mat = MakeShieldMat(null, new Color(0.40f, 0.43f, 0.48f, 1f));
        // Culling is turned off so the plate shows from both sides as the player turns.
        mat.SetInt("_Cull", 0);
        mat.renderQueue = 2999;   // just under the quads

        var mr = holder.AddComponent<MeshRenderer>();
        mr.sharedMaterials = new[] { mat, mat, mat };    // one slot per submesh; all identical
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return mat;
    }

    void CreateShieldQuad(string name, Material mat, bool flip)
    {
        GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
        q.name = name;
        var col = q.GetComponent<Collider>();
        // The default quad collider is removed so the shield graphics cannot show up in physics
        // overlap queries such as the sword's hit box.
        if (col != null) Destroy(col);

        q.transform.SetParent(shieldVisual.transform, false);
        // Full-width plane; optional yaw 180° for back face only.
        // Separated just enough to stop the Z-fight shimmer without showing a gap.
        const float halfDepth = 0.039f;
        // The front face is yawed 180° and set at +halfDepth, while the back face is unrotated at
        // -halfDepth, so each face shows outward. The resulting 0.078 gap brackets the 0.070-thick
        // plate.
        q.transform.localRotation = Quaternion.Euler(0f, flip ? 0f : 180f, 0f);
        q.transform.localPosition = new Vector3(0f, 0f, flip ? -halfDepth : halfDepth);
        q.transform.localScale = new Vector3(0.8f, 1f, 1f);

        var r = q.GetComponent<Renderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    Material MakeShieldMat(Texture2D tex, Color baseColor)
    {
        // Tries the URP unlit shader first and falls back to the built-in transparent unlit
        // shader; the texture is written to both mainTexture and _BaseMap so either shader picks
        // it up.
        var shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        var mat = new Material(shader);
        if (tex != null)
        {
            mat.mainTexture = tex;
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        }
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", baseColor);
        mat.color = baseColor;
        // These settings switch the material to an alpha-blended transparent surface with no depth
        // writes, drawn in the transparent queue.
        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        mat.SetInt("_ZWrite", 0);
        mat.SetOverrideTag("RenderType", "Transparent");
        mat.renderQueue = 3000;
        return mat;
    }

    /// <summary>Level 2+: blue steel aura on the sword sprite. Sky blue → pale electric blue.</summary>
    void AddSwordAura(GameObject slash)
    {
        // Below level 2 no aura is added.
        if (level < 2 || slash == null) return;
        var aura = WeaponSpriteUtil.CreateSpriteVisual(
            "SwordAura", SwordSpritePath, slash.transform, 1f, 109);
        var arenderer = aura.GetComponent<SpriteRenderer>();
        if (arenderer == null) return;

        // t runs from 0 at level 2 to 1 at level 8 and is clamped above that; for example, level 5
        // gives t = 0.5 and alpha 0.6.
        float t = Mathf.Clamp01((level - 2) / 6f);
        aura.transform.localScale = Vector3.one;
        aura.transform.localPosition = Vector3.zero;
        aura.transform.localRotation = Quaternion.identity;

        // Sky blue (Lv2) → pale electric blue (Lv8)
        Color silver = new Color(0.35f, 0.7f, 1f);
        Color electric = new Color(0.72f, 0.9f, 1f);
        Color c = Color.Lerp(silver, electric, t);
        c.a = Mathf.Lerp(0.35f, 0.85f, t);
        arenderer.color = c;

    }

    protected override void Execute()
    {
        if (playerTransform == null) return;
        // The aim direction comes from the base class; the player turns toward the nearest target
        // before swinging.
        var forward = RotateTowardNearest(2f);
        StartCoroutine(SlashSwingAndDamage(forward));
    }

    protected override void ExecuteDirectional(Vector3 direction)
    {
        if (playerTransform == null) return;
        direction.y = 0f;
        // A flat input shorter than 0.1 becomes world forward, so LookRotation and the swing never
        // receive a zero vector.
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        direction.Normalize();
        playerTransform.rotation = Quaternion.LookRotation(direction);
        StartCoroutine(SlashSwingAndDamage(direction));
    }

    private readonly HashSet<IDamageable> damaged = new HashSet<IDamageable>();

    private IEnumerator SlashSwingAndDamage(Vector3 forward)
    {
        // Damage is computed once at swing start, so level or STR changes during the 0.22 s swing
        // do not affect this swing.
        float dmg = GetDamage();

        var slash = WeaponSpriteUtil.CreateSpriteVisual(
            "SwordSlash", SwordSpritePath, null, 1f, 110);
        slash.AddComponent<CombatCleanupTag>();
        var slashRenderer = slash.GetComponent<SpriteRenderer>();
        if (slashRenderer != null) slashRenderer.color = Color.white;
        AddSwordAura(slash);

        // ---- Tip trail ----
        // Bright trail following the outer end of the blade.
        var tipTrail = new GameObject("SwordTipTrail");
        tipTrail.AddComponent<CombatCleanupTag>();
        var tr = tipTrail.AddComponent<TrailRenderer>();
        tr.time = 0.2f;
        tr.startWidth = 0.45f;
        tr.endWidth = 0f;
        tr.minVertexDistance = 0.04f;
        tr.alignment = LineAlignment.View;
        tr.startColor = new Color(0.75f, 0.92f, 1f);
        tr.endColor   = new Color(0.75f, 0.92f, 1f, 0f);
        // Mesh trails need a material (or they draw nothing).
        var trailMat = GetSwingTrailMaterial();
        if (trailMat != null) tr.material = trailMat;
        Vector3 spriteSize = slashRenderer != null && slashRenderer.sprite != null
            ? slashRenderer.sprite.bounds.size : new Vector3(5f, 1f, 0f);
        var balanceCfg = GameBalanceConfig.Instance;
        // Config fractions of 0.01 or less count as unset and use the built-in defaults.
        float paintedLength = balanceCfg != null && balanceCfg.swordArtPaintedLengthFraction > 0.01f
            ? balanceCfg.swordArtPaintedLengthFraction : 0.9673f;
        float paintedWidth = balanceCfg != null && balanceCfg.swordArtPaintedWidthFraction > 0.01f
            ? balanceCfg.swordArtPaintedWidthFraction : 0.4039f;

        // Scale the sprite so the painted blade (not the whole frame) spans ~4 units.
        float spriteW = Mathf.Max(0.01f, spriteSize.x) * paintedLength;
        float spriteH = Mathf.Max(0.01f, spriteSize.y) * paintedWidth;
        // For example, the fallback 5×1 sprite gives spriteW = 5 × 0.9673 ≈ 4.84 and bladeScale ≈
        // 0.83. The blade width is then about 0.40 × 0.83 ≈ 0.33, which stays above the 0.25
        // minimum.
        float bladeScale = 4f / Mathf.Max(0.01f, spriteW);
        slash.transform.localScale = Vector3.one * bladeScale;
        float bladeWidth = Mathf.Max(0.25f, spriteH * bladeScale);

        // Reuse the shared HashSet instead of allocating a new one per swing.
        damaged.Clear();
        int hitCount = 0;

        try
        {
            float t = 0f;
            const float slashDuration = 0.22f;

            while (t < slashDuration)
            {
                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / slashDuration);
                // Smoothstep easing makes the swing start and end slowly and move fastest mid-arc.
                float eased = progress * progress * (3f - 2f * progress);

                // The sprite's orbit centre sweeps ±65° while the blade direction sweeps ±90°.
                // Both use the same eased value, so they reach the centre line together.
                float spriteAngle = Mathf.Lerp(-65f, 65f, eased);
                float trailAngle = Mathf.Lerp(-90f, 90f, eased);
                Vector3 spriteDir = Quaternion.AngleAxis(spriteAngle, Vector3.up) * forward;
                Vector3 trailDir = Quaternion.AngleAxis(trailAngle, Vector3.up) * forward;

                Vector3 center = playerTransform.position + spriteDir * 1.5f + Vector3.up;
                Vector3 pos = center + trailDir * 2.0f;
                slash.transform.position = pos;
                WeaponSpriteUtil.ApplyDirectionalBillboard(slash.transform, trailDir, 0f);
                if (tipTrail != null) tipTrail.transform.position = center + trailDir * 4.0f;

                Quaternion bladeRot = Quaternion.LookRotation(trailDir);
                Vector3 boxOrigin = playerTransform.position;
                boxOrigin.y = 0f;
                Vector3 trailCenter = center + trailDir * 4.0f;
                trailCenter.y = 0f;
                // The hit box stretches from the player's ground position to the blade tip,
                // projected onto the blade direction, with a 0.4 minimum. For example, at the
                // start (sprite at -65°, blade at -90°) reach is 1.5·cos25° + 4 ≈ 5.36, and
                // mid-swing it is 1.5 + 4 = 5.5.
                float reach = Mathf.Max(0.4f, Vector3.Dot(trailCenter - boxOrigin, trailDir));
                Vector3 boxCenter = boxOrigin + trailDir * (reach * 0.5f);
                // With a half-height of 1 and a centre at y = 1, the box covers heights 0 to 2.
                boxCenter.y = 1f;
                Vector3 halfExtents = new Vector3(bladeWidth * 0.5f, 1f, reach * 0.5f);
                int n = PhysicsHelper.OverlapBox(boxCenter, halfExtents, bladeRot);
                for (int h = 0; h < n; h++)
                {
                    Collider hit = PhysicsHelper.HitBuffer[h];
                    IDamageable hitDmg = GetDamageable(hit);
                    // HashSet.Add returns false for a target already struck, which enforces one
                    // hit per target per swing; dead targets are skipped.
                    if (hitDmg != null && hitDmg.IsAlive && damaged.Add(hitDmg))
                    {
                        var enemy = hitDmg as BaseEnemyAI;
                        if (enemy != null)
                        {
                            var _bc = GameBalanceConfig.Instance;
                            Vector3 knockDir = enemy.transform.position - playerTransform.position;
                            knockDir.y = 0f;
                            // Knockback pushes away from the player and falls back to the swing
                            // direction when the enemy stands almost on top of the player.
                            knockDir = knockDir.sqrMagnitude > 0.01f ? knockDir.normalized : forward;
                            float knockbackSpeed = CalculateKnockbackSpeed(knockbackWeight);
                            ApplyKnockback(enemy, knockDir, knockbackSpeed);
                            enemy.TakeDamage(dmg, HitEffectType.SwordSlash);
                            hitCount++;
                            enemy.Stun(_bc != null ? _bc.knockbackStunDuration : 0.4f);
                            StartCoroutine(KnockbackCoroutine(enemy, knockDir, knockbackSpeed));
                            // STR experience is granted per enemy hit, but not while the enemy is
                            // in its fatality window.
                            if (PlayerStats.Instance != null && !enemy.IsInFatalityWindow)
                                PlayerStats.Instance.AddStatXP((int)StatType.STR, _bc != null ? _bc.strXPPerHit : 5.6f);
                        }
                        else hitDmg.TakeDamage(dmg);
                    }
                }

                yield return null;
            }
        }
        finally
        {
            if (slash   != null) Destroy(slash);
            // The tip trail outlives the swing by its trail time plus 0.05 s so its tail can fade;
            // the cleanup sits in finally so it also runs when an exception ends the loop.
            if (tipTrail != null) Destroy(tipTrail, (tr != null ? tr.time : 0.2f) + 0.05f);
        }
    }

    /// <summary>
    /// Shared mesh-trail material. Prefers the URP Unlit shader, falling back to
    /// Sprites/Default; transparent and additive.
    /// </summary>
    private static Material swingTrailMat;
    private static Material GetSwingTrailMaterial()
    {
        // A single static material is created lazily and shared by every sword trail; it is not
        // destroyed here.
        if (swingTrailMat != null) return swingTrailMat;
        var sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Sprites/Default");
        if (sh == null) return null;
        var m = new Material(sh) { name = "SwordTrail_Shared" };
        // Transparent surface with additive blending and no depth write.
        m.SetFloat("_Surface", 1f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // A destination factor of One adds the trail colour onto what is behind it, giving an
        // additive glow.
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        m.SetInt("_ZWrite", 0);
        m.SetOverrideTag("RenderType", "Transparent");
        m.renderQueue = 3000;
        m.color = Color.white;
        swingTrailMat = m;
        return swingTrailMat;
    }

    /// <summary>
    /// Called by PlayerController3D when an enemy attack hits the player.
    /// Returns damage reduction (0-1) if block succeeds (120° arc).
    /// </summary>
    public float TryBlock(Transform attacker)
    {
        if (playerTransform == null || attacker == null) return 0f;

        Vector3 toAttacker = attacker.position - playerTransform.position;
        toAttacker.y = 0f;
        // Attackers within 0.1 units horizontally, or a facing with no horizontal part, give no
        // block, because no reliable angle can be measured.
        if (toAttacker.magnitude < 0.1f) return 0f;

        Vector3 playerFwd = playerTransform.forward;
        playerFwd.y = 0f;
        if (playerFwd.magnitude < 0.1f) return 0f;

        playerFwd.Normalize();
        float angle = Vector3.Angle(playerFwd, toAttacker.normalized);

        if (angle <= shieldArc * 0.5f)
        {
            // Reduction rises linearly from 0.2 at level 1 to 0.85 at level 10 and is clamped
            // beyond that; for example, level 5 gives 0.2 + 0.65 × 4/9 ≈ 0.49.
            float reduction = Mathf.Lerp(0.2f, 0.85f, (level - 1) / 9f);

            // Knockback the attacker backwards on block
            var attackerEnemy = attacker.GetComponent<BaseEnemyAI>();
            if (attackerEnemy != null && attackerEnemy.IsAlive())
            {
                var _bc = GameBalanceConfig.Instance;
                float knockbackSpeed = CalculateKnockbackSpeed(knockbackWeight);
                attackerEnemy.Stun(_bc != null ? _bc.knockbackStunDuration : 0.4f);
                // The blocked attacker is stunned and pushed along the player-to-attacker
                // direction.
                StartCoroutine(KnockbackCoroutine(attackerEnemy, toAttacker.normalized, knockbackSpeed));
            }

            StartCoroutine(ShieldFlash());

            // A successful shield block trains DEF.
            if (PlayerStats.Instance != null)
            {
                var _bc = GameBalanceConfig.Instance;
                PlayerStats.Instance.AddStatXP(
                    (int)StatType.DEF, _bc != null ? _bc.defXPPerShieldBlock : 8.5f);
            }

            // A successful block shows the dodge damage number at the player.
            DamageNumbers.SpawnDodge(playerTransform.position);

            return reduction;
        }

        return 0f;
    }

    IEnumerator ShieldFlash()
    {
        if (shieldVisual == null) yield break;
        // Only the first renderer found under the shield is tinted yellow, then reset to white
        // after the cached wait.
        var rend = shieldVisual.GetComponentInChildren<Renderer>();
        if (rend == null) yield break;
        MaterialHelper.SetBaseColor(rend, new Color(1f, 1f, 0.5f, 1f));
        yield return WaitCache.Fifteenth;
        if (rend != null) MaterialHelper.SetBaseColor(rend, Color.white);
    }

    protected override SFXType GetAttackSFX() => SFXType.SwordHit;

    protected override bool IsPhysicalWeapon => true;

    public override float GetDamage()
    {
        var cfg = GameBalanceConfig.Instance;
        // Each level above 1 adds a fixed fraction of base damage, and total STR is then added
        // flat; for example, level 3 with base 10 and 0.28 per level gives 10 × 1.56 = 15.6 plus
        // STR.
        float d = baseDamage * (1f + (level - 1) * (cfg != null ? cfg.attackDamagePerLevel : 0.28f));
        if (PlayerStats.Instance != null)
            d += PlayerStats.Instance.TotalSTR;
        return ApplyManaMultIfEligible(d);
    }

    public override string GetStatsText()
    {
        // Damage is rounded to a whole number and cooldown to one decimal place.
        return $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s | Cone + Shield Block";
    }
}
