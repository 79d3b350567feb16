using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// LANCE. A straight stab fired ahead of you.
/// The composite spear (WeaponArt/Lance: shaft + head baked into one sprite)
/// is laid flat on the ground and grows to full reach as it fires. The hitbox
/// and the drawn spear grow in lockstep, so what draws is exactly what hits.
///
/// STAB-THROUGH: two hitscan boxes along the forward axis, a wide head box and
/// a narrower shaft box, cover the spear's current reach. It passes THROUGH:
/// every enemy the boxes currently cover is struck (up to the per-foe stab cap
/// per passage, re-checked every stab interval as the tip slides), and none
/// stop it. The first stab on each foe stalls the extension for a brief moment.
/// </summary>
public class LanceAttack : BaseAttack
{
    /// <summary>Resource path of the composite spear sprite.</summary>
    private static readonly string SpearSpritePath = "WeaponArt/Lance";

    private bool isThrusting;
    private float hitboxChestY = 1.6f;

    // Per-thrust sets so one frame strikes a foe at most once (its repeat hits are
    // interval-spaced as the tip slides through it).
    private readonly HashSet<IDamageable> damaged = new HashSet<IDamageable>();
    private readonly HashSet<IDamageable> xpAwarded = new HashSet<IDamageable>();
    private readonly Dictionary<IDamageable, float> nextStabTime = new Dictionary<IDamageable, float>();
    private readonly Dictionary<IDamageable, int> stabCounts = new Dictionary<IDamageable, int>();

    private void Awake()
    {
        attackName = "Lance";
        description = "A long thrust that stabs THROUGH enemies as it extends - the more it levels, the more times it stabs each foe it skewers.";
        attackColor = new Color(0.85f, 0.75f, 0.55f);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.lanceBaseDamage : 10f;
        cooldown = cfg != null ? cfg.lanceCooldown : 1.8f;
        range = cfg != null ? cfg.lanceRange : 9f;
        hitboxChestY = cfg != null ? cfg.attackHitboxChestHeight : 1.6f;
    }

    protected override void Execute()
    {
        // The per-thrust sets are fields, so a second concurrent thrust would corrupt them.
        if (playerTransform == null || isThrusting) return;
        Vector3 forward = RotateTowardNearest(1.5f);
        DoThrust(forward);
    }

    protected override void ExecuteDirectional(Vector3 direction)
    {
        if (playerTransform == null || isThrusting) return;
        direction.y = 0;
        // A near-vertical or zero direction falls back to world forward before normalising.
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        direction.Normalize();

        playerTransform.rotation = Quaternion.LookRotation(direction);
        DoThrust(direction);
    }

    private void DoThrust(Vector3 forward)
    {
        // Range and damage are read once here, so STR or level changes during a thrust take effect
        // only on the next thrust.
        StartCoroutine(StabThrough(forward, GetRange(), GetDamage()));
    }

    /// <summary>
    /// Per-foe stab cap this passage: max(1, base + floor((level - 1) * perLevel)).
    /// </summary>
    private int GetStabCap()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int baseCap = cfg != null ? cfg.lanceStabsPerEnemyBase : 2;
        float perLevel = cfg != null ? cfg.lanceStabsPerEnemyPerLevel : 1f;
        // With the defaults, level 1 gives 2 stabs and level 3 gives 4. The floor of 1 guards
        // against a negative config.
        return Mathf.Max(1, baseCap + Mathf.FloorToInt((level - 1) * perLevel));
    }

    /// <summary>
    /// The thrust passes THROUGH everything it covers. The spear extends from
    /// the start offset to full reach over the travel duration, following the
    /// player only forward along the thrust axis.
    /// </summary>
    private IEnumerator StabThrough(Vector3 dir, float currentRange, float fullDamage)
    {
        isThrusting = true;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float travel = cfg != null ? cfg.lanceStabTravelDuration : 0.18f;
        float stabInterval = cfg != null ? cfg.lanceStabInterval : 0.09f;
        float perLevelReduction = cfg != null ? cfg.lanceStabIntervalPerLevel : 0.004f;
        // Shrinks by the per-level step and is floored at 0.03. With the defaults, level 1 gives
        // 0.09 and level 16 reaches the floor.
        float restabInterval = Mathf.Max(0.03f, stabInterval - (level - 1) * perLevelReduction);
        float stallDuration = cfg != null ? cfg.lanceStabStutterDuration : 0.05f;
        float tipLength = cfg != null ? cfg.lanceStabTipLength : 2.8f;
        float damageFraction = cfg != null ? cfg.lanceStabDamageFraction : 0.6f;
        float stabFreeze = cfg != null ? cfg.lanceStabFreezeDuration : 0.08f;
        float baseReach = cfg != null ? cfg.lanceStartOffset : 1f;
        float stabDamage = fullDamage * damageFraction;
        float strXP = cfg != null ? cfg.strXPPerHit : 5.6f;
        int stabCap = GetStabCap();
        // The box centre and its half-height are both chestY, so each box spans world y 0 to
        // hitboxChestY.
        float chestY = hitboxChestY * 0.5f;

        Quaternion rot = Quaternion.LookRotation(dir);

        // Composite spear: shaft + head baked into one world-space sprite.
        GameObject artObj = WeaponSpriteUtil.CreateSpriteVisual(
            "SpearThrust", SpearSpritePath, null, 1f, 105);
        artObj.AddComponent<CombatCleanupTag>();

        SpriteRenderer spearSr = artObj.GetComponent<SpriteRenderer>();
        if (spearSr != null) spearSr.color = Color.white;

        float buttInset = cfg != null ? cfg.lanceArtButtInset : 0.52f;
        float tipInset = cfg != null ? cfg.lanceArtTipInset : 12.04f;
        float strikeWidth = cfg != null ? cfg.lanceArtWidthUnits : 0.91f;
        float shaftWidth = cfg != null ? cfg.lanceArtShaftWidthUnits : 0.44f;
        float headStart = cfg != null ? cfg.lanceArtHeadStartFraction : 0.5804f;
        float strikeSpan = Mathf.Max(0.01f, tipInset - buttInset);   // butt-to-tip length at scale 1
        float spriteHalfWidth = 0f;
        if (spearSr != null && spearSr.sprite != null)
            spriteHalfWidth = spearSr.sprite.bounds.size.x * 0.5f;
        float centreOffset = spriteHalfWidth - buttInset;              // sprite centre ahead of the butt at scale 1

        // Per-thrust state starts empty, so caps and XP never carry over from the previous thrust.
        xpAwarded.Clear();
        nextStabTime.Clear();
        stabCounts.Clear();

        Vector3 pStart = playerTransform.position;
        Vector3 strikeBase = pStart;

        try
        {
            float halfTip = tipLength * 0.5f;
            float startReach = baseReach + halfTip;
            // With the defaults (range 9, tip 2.8, offset 1), halfTip is 1.4, so startReach is 2.4
            // and maxReach is 7.6. The tip (reach + halfTip) then ends exactly at range 9, and
            // reachSpeed is (7.6 - 2.4) / 0.18, about 28.9 units/s.
            float maxReach = Mathf.Max(startReach, currentRange - halfTip);
            float reachSpeed = (maxReach - startReach) / Mathf.Max(0.01f, travel);
            float reach = startReach;
            float stallTimer = 0f;
            float elapsed = 0f;

            // Caps the thrust at 1.2 s even when stalls keep it short of full reach; stall time
            // counts toward this cap. If maxReach equals startReach, the loop never runs and
            // nothing is struck.
            while (reach < maxReach && elapsed < 1.2f)
            {
                float frameDt = Time.deltaTime;
                elapsed += frameDt;
                if (stallTimer > 0f)
                    stallTimer -= frameDt;
                else
                    reach = Mathf.Min(maxReach, reach + reachSpeed * frameDt);

                // Follow the player only forward along the thrust axis.
                if (playerTransform != null)
                {
                    // Clamped at zero so the spear never slides backward, and sideways movement is
                    // ignored.
                    float along = Mathf.Max(0f, Vector3.Dot(playerTransform.position - pStart, dir));
                    strikeBase = pStart + dir * along;
                }

                float tipReach = reach + halfTip;
                // With the defaults, strikeSpan is 12.04 - 0.52 = 11.52, so at a full tip reach of
                // 9 the sprite scale is about 0.78.
                float scale = tipReach / strikeSpan;
                float headWidth = strikeWidth * scale;
                if (artObj != null)
                {
                    artObj.transform.localScale = Vector3.one * scale;
                    // Offsetting the centre by centreOffset * scale keeps the sprite's butt on
                    // strikeBase at any scale.
                    artObj.transform.position = strikeBase + dir * (centreOffset * scale) + Vector3.up * 0.5f;
                    WeaponSpriteUtil.ApplyFlatGroundSprite(artObj.transform, dir);
                }

                // Hit boxes track the drawn spear: a narrow shaft box behind a wide head box.
                float headStartDist = tipReach * headStart;
                float shaftLen = Mathf.Max(0.01f, headStartDist);
                float headLen = Mathf.Max(0.01f, tipReach - headStartDist);
                float shaftW = shaftWidth * scale;

                Vector3 shaftCenter = strikeBase + dir * (shaftLen * 0.5f);
                shaftCenter.y = chestY;
                Vector3 shaftHalf = new Vector3(shaftW * 0.5f, chestY, shaftLen * 0.5f);
                Vector3 headCenter = strikeBase + dir * (headStartDist + headLen * 0.5f);
                headCenter.y = chestY;
                Vector3 headHalf = new Vector3(headWidth * 0.5f, chestY, headLen * 0.5f);

                damaged.Clear();
                float stabNow = Time.time;
                // HitBuffer is shared, so the head results must be fully read before the shaft
                // query overwrites it. The head goes first, so a foe covered by both boxes is
                // struck through the head box.
                int count = PhysicsHelper.OverlapBox(headCenter, headHalf, rot);
                for (int seg = 0; seg < 2; seg++)
                {
                    if (seg == 1)
                        count = PhysicsHelper.OverlapBox(shaftCenter, shaftHalf, rot);

                    for (int i = 0; i < count; i++)
                    {
                        Collider h = PhysicsHelper.HitBuffer[i];
                        IDamageable target = GetDamageable(h);
                        if (target == null || !target.IsAlive) continue;
                        // Marking the foe before the cap and interval checks keeps the shaft box
                        // from re-testing a foe the head box already handled this frame.
                        if (!damaged.Add(target)) continue;

                        int prior;
                        stabCounts.TryGetValue(target, out prior);
                        if (prior >= stabCap) continue;
                        if (nextStabTime.TryGetValue(target, out float readyAt) && stabNow < readyAt) continue;
                        nextStabTime[target] = stabNow + restabInterval;
                        stabCounts[target] = prior + 1;

                        if (target is BaseEnemyAI ai)
                        {
                            ai.TakeDamage(stabDamage, HitEffectType.Basic);
                            if (ai.CanHitStopOn) ai.Stun(stabFreeze);
                            // The fatality window still owns the kill.
                            if (PlayerStats.Instance != null && !ai.IsInFatalityWindow && xpAwarded.Add(target))
                                PlayerStats.Instance.AddStatXP((int)StatType.STR, strXP);
                        }
                        else
                        {
                            // Breakables (crates) are worth exactly what they are.
                            target.TakeDamage(stabDamage);
                        }
                        // Every new foe restarts the stall rather than adding to it, so several
                        // first stabs in one frame still stall only once.
                        if (prior == 0)
                            stallTimer = stallDuration;    // brief stall on each foe's first stab
                    }
                }

                yield return null;
            }
        }
        finally
        {
            if (artObj != null) Destroy(artObj);
            // This runs on a normal finish or an exception, so isThrusting cannot stay set.
            isThrusting = false;
        }
    }

    protected override SFXType GetAttackSFX()
    {
        // Same sharp striking sound as the sword.
        return SFXType.SwordHit;
    }

    protected override bool IsPhysicalWeapon => true;

    public override float GetDamage()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // At level 3 with base 10 and the 0.28 default, this is 10 × 1.56 = 15.6 before STR. Each
        // stab deals 60% of the total by default.
        float linearDamage = baseDamage * (1f + (level - 1) * (cfg != null ? cfg.attackDamagePerLevel : 0.28f));
        // The lance is STRENGTH's weapon: STR adds to the spear's raw damage.
        if (PlayerStats.Instance != null)
            linearDamage += PlayerStats.Instance.TotalSTR;
        return ApplyManaMultIfEligible(linearDamage);
    }

    public override string GetStatsText()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float stabDamage = GetDamage() * (cfg != null ? cfg.lanceStabDamageFraction : 0.6f);
        return $"Lv{level} | {stabDamage:F0}/stab x{GetStabCap()} | stab-through | {GetCooldown():F1}s";
    }
}
