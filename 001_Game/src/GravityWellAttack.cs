/*
 * Runs the Gravity Well skill: Execute picks a target and a well center, then either grows a live
 * well through TryMergeInto or starts a WellEffect coroutine that owns one new well from spawn to
 * crush. Live wells are shared, mutable WellState entries in liveWellStates, and each add, merge
 * or removal is followed by RebuildBridges, which also refreshes the ground-stain shader globals.
 * Every visual is a pooled rig held in a static list: an inactive rig is free to rent, an active
 * one is in use, and a rig is built only when no inactive one exists. Renderers draw with shared
 * materials cached per blend variant, and tuning values come from GameBalanceConfig, with inline
 * fallbacks when no instance exists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Active "Gravity Well" — an ENEMY-targeted combat skill. It aims at the nearest enemy in
/// range and lands the well a short offset *behind* that enemy; bosses get it centered on
/// them. The well drags the nearest enemies in its pull radius into a hex formation and
/// damages everything inside on each tick for its short window. When the window closes the
/// well ends with a single CRUSH: an implosion flash plus a wave of damage to everyone still
/// inside, stunning them. Casting inside a live well merges into it instead of opening a
/// second one.
/// </summary>
public class GravityWellAttack : BaseAttack
{
    /// <summary>
    /// Sets the display text and color, then reads damage, cooldown and range from
    /// GameBalanceConfig; with no config instance the values fall back to 5 damage, a 4 s cooldown
    /// and a range of 7.
    /// </summary>
    private void Awake()
    {
        attackName = "Gravity Well";
        description = "Gravity mana creates a crushing vortex that drags enemies together.";
        attackColor = new Color(0.5f, 0.3f, 0.7f);
        GameBalanceConfig config = GameBalanceConfig.Instance;
        baseDamage = config != null ? config.gravityWellBaseDamage : 5f;
        cooldown = config != null ? config.gravityWellCooldown : 4f;
        range = config != null ? config.gravityWellRange : 7f;
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        // Needs an enemy in range to cast at; without one it only fires at a phantom target
        // when omni-fire is forced.
        Transform target = WindSlashAttack.FindNearest(playerTransform.position, GetRange());
        // The target is the nearest enemy within GetRange(), using the same search as
        // WindSlashAttack. A phantom target built from the aim direction is used only when
        // OmniForceFire is set, so a normal cast with nothing in range ends here without side
        // effects.
        if (target == null)
        {
            if (!OmniForceFire) return;
            target = OmniPhantomTarget(GetAimDirection());
        }
        Vector3 centerPos = playerTransform.position;
        // Bosses get the well centered on them (on the ground plane). Any other target gets
        // it a short offset behind, on the side facing away from the player.
        Vector3 wellCenter;
        // The enemy component is checked on the target and then on its parents, so a target that
        // is a child transform of an enemy still counts as a boss.
        BaseEnemyAI enemyAI = target.GetComponent<BaseEnemyAI>();
        if (enemyAI == null)
            enemyAI = target.GetComponentInParent<BaseEnemyAI>();
        if (enemyAI != null && enemyAI.IsBoss)
        {
            // For a boss the well's Y is forced to 0, while the other branch keeps the target's
            // own height.
            wellCenter = new Vector3(target.position.x, 0f, target.position.z);
        }
        else
        {
            GameBalanceConfig config = GameBalanceConfig.Instance;
            float behindOffset = config != null ? config.gravityWellBehindOffset : 1.5f;
            // Worked example: player at the origin, enemy at (4, 0, 3), offset 1.5. The flattened
            // vector is (4, 0, 3) with direction (0.8, 0, 0.6), so the well lands at (5.2, 0,
            // 3.9), on the far side of the enemy. When the enemy is within 0.1 units horizontally
            // (squared length 0.01), or the offset is not positive, the well sits on the enemy
            // itself.
            Vector3 toPlayer = target.position - centerPos;
            toPlayer.y = 0f;
            wellCenter = target.position;
            if (behindOffset > 0f && toPlayer.sqrMagnitude > 0.01f)
                wellCenter = target.position + toPlayer.normalized * behindOffset;
        }
        // The merge check runs before any new well starts, so a cast whose center falls inside a
        // live well never opens a second coroutine.
        if (TryMergeInto(wellCenter))
            return;
        StartCoroutine(WellEffect(wellCenter));
    }

    // Concurrent wells: one at levels 1-2, one more every two levels after that, capped by
    // gravityWellMaxLive (default 5).
    public int GetMaxLiveWells()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        // Integer division sets the steps. Levels 1 and 2 give 1 well, levels 3 and 4 give 2,
        // level 5 gives 3, and level 9 and above reach 5, which is the default cap.
        return Mathf.Min(config != null ? config.gravityWellMaxLive : 5, 1 + (level - 1) / 2);
    }

    public override bool CanFire()
    {
        if (!base.CanFire()) return false;
        // Once as many wells are live as GetMaxLiveWells allows, CanFire reports false.
        return liveWellStates.Count < GetMaxLiveWells();
    }

    // Casting inside a live well MERGES: the existing well grows in radius and lifetime
    // (both capped) and goes up a tier instead of a second well stacking on it.
    private bool TryMergeInto(Vector3 center)
    {
        // Only the first live well whose radius contains the new center is merged into. The list
        // is in order of when wells were added.
        for (int i = 0; i < liveWellStates.Count; i++)
        {
            WellState s = liveWellStates[i];
            Vector3 offset = center - s.center;
            offset.y = 0f;
            // Containment is tested on the ground plane only. The Y of the offset is cleared, so a
            // height difference never blocks a merge.
            if (offset.sqrMagnitude > s.radius * s.radius)
                continue;
            GameBalanceConfig config = GameBalanceConfig.Instance;
            float radiusCap = config != null ? config.gravityWellMergedRadiusCap : 20f;
            float areaShare = config != null ? config.gravityWellMergeAreaShare : 0.5f;
            float lifeCap = config != null ? config.gravityWellMergeLifeCap : 12f;
            float addedRadius = GetPullRadius();
            // The merge adds a share of the new well's area, not its radius. With radius 8, an
            // added radius of 8 and a share of 0.5, the result is sqrt(64 + 32) ≈ 9.8. The outer
            // Max keeps a well from ever shrinking, and the Min caps it at 20 by default.
            s.radius = Mathf.Max(s.radius, Mathf.Min(radiusCap, Mathf.Sqrt(s.radius * s.radius + addedRadius * addedRadius * areaShare)));
            // Lifetime works the same way. With 0.7 s left and a 1.5 s duration the well gets 2.2
            // s, capped at 12 s by default, and the Max ensures a merge never shortens it.
            s.remaining = Mathf.Max(s.remaining, Mathf.Min(lifeCap, s.remaining + GetWellDuration()));
            // The tier raises the ground-stain alpha in PushGroundStains and is passed to the
            // rig's parts for its visuals.
            s.tier++;
            if (s.parts != null)
            {
                s.parts.SizeTo(s.radius);
                s.parts.SetTier(s.tier);
            }
            // The burst plays at the existing well's center with its new, larger radius, not at
            // the cast position.
            StartCoroutine(SpawnBurst(s.center, s.radius));
            HitJuice.Shake(0.16f, 0.12f);
            // Radius changes move stain edges and can create or break overlaps with other wells,
            // so bridges and stains are rebuilt after every merge.
            RebuildBridges();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Owns one well's life: it spawns the rig, grabs targets, runs the pull-and-tick loop until
    /// the remaining time runs out, crushes, and then returns the state and the rig for reuse. A
    /// later merge changes state.radius and state.remaining while this loop runs, so the tick and
    /// crush see the grown well. The grabbed set and the damage value stay as they were at spawn.
    /// </summary>
    private IEnumerator WellEffect(Vector3 center)
    {
        GameObject well = SpawnWellVFX(center, GetPullRadius());
        StartCoroutine(SpawnBurst(center, GetPullRadius()));
        // A spare state from a finished well is reused when available. Every field is overwritten
        // here, including tier and parts.
        WellState state = spareWellStates.Count > 0 ? spareWellStates.Pop() : new WellState();
        state.center = center;
        state.radius = GetPullRadius();
        state.remaining = GetWellDuration();
        state.damage = GetDamage();
        state.tier = 0;
        state.parts = well != null ? well.GetComponent<GravityWellParts>() : null;

        GameBalanceConfig config = GameBalanceConfig.Instance;
        // These values are captured once. Only radius and remaining are read back from the state
        // later, because those are the fields a merge changes.
        float pullRadius = state.radius;
        float dmg = state.damage;
        float pullSpeed = config != null ? config.gravityWellPullSpeed : 8f;
        float tickInterval = GetTickInterval();
        int maxTargets = GetMaxTargets();
        float spacing = config != null ? config.gravWellFormationSpacing : 1.5f;

        // Grab the nearest living enemies inside the pull radius, up to the target cap.
        wellCandidates.Clear();
        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI enemy = enemies[i];
            // This distance is full 3D and includes height. The per-tick and crush checks use
            // squared 3D distance against the same kind of radius.
            if (enemy != null && enemy.IsAlive() && Vector3.Distance(center, enemy.transform.position) <= pullRadius)
                wellCandidates.Add(enemy);
        }
        // Sorting nearest-first and then trimming keeps the closest maxTargets enemies. For
        // example, with 7 candidates and a cap of 5, the two farthest are dropped.
        wellCandidates.Sort((a, b) => Vector3.Distance(center, a.transform.position)
            .CompareTo(Vector3.Distance(center, b.transform.position)));
        if (wellCandidates.Count > maxTargets)
            wellCandidates.RemoveRange(maxTargets, wellCandidates.Count - maxTargets);

        // Each grabbed enemy is dragged to its own slot of a hex formation around the center.
        List<Vector2> slots = GenerateHexPositions(wellCandidates.Count, spacing);
        // wellCandidates is a single field shared by every well. It is filled and copied into this
        // local list before the first yield, so concurrent wells never see each other's
        // candidates.
        List<(BaseEnemyAI enemy, Vector3 target)> grabbed = new List<(BaseEnemyAI enemy, Vector3 target)>();
        for (int i = 0; i < wellCandidates.Count; i++)
            grabbed.Add((wellCandidates[i], center + new Vector3(slots[i].x, 0f, slots[i].y)));

        // Other damageables in the radius (not enemies, not trees) take the crush hit up front.
        int hitCount = PhysicsHelper.OverlapSphere(center, pullRadius);
        for (int i = 0; i < hitCount; i++)
        {
            IDamageable hit = PhysicsHelper.HitBuffer[i].GetComponentInParent<IDamageable>();
            // Enemies and trees are excluded here because enemies are handled by the tick and
            // crush loops. Every other living damageable is hit once, at cast time, for the crush
            // multiple of damage.
            if (hit != null && hit.IsAlive && !(hit is BaseEnemyAI) && !(hit is TreeHealth))
                hit.TakeDamage(dmg * GetCrushDamageMultiplier());
        }

        try
        {
            // The state is added inside the try, so the finally block always has a matching entry
            // to remove.
            liveWellStates.Add(state);
            RebuildBridges();
            float tickTimer = 0f;
            while (state.remaining > 0f)
            {
                // A destroyed rig ends the well early. In an iterator, yield break still runs the
                // finally block, so the state is released and the bridges are rebuilt.
                if (well == null) yield break;
                state.remaining -= Time.deltaTime;
                tickTimer += Time.deltaTime;

                // The loop walks backward so that removing a dead or destroyed enemy does not skip
                // the next entry.
                for (int i = grabbed.Count - 1; i >= 0; i--)
                {
                    (BaseEnemyAI enemy, Vector3 slot) = grabbed[i];
                    if (enemy == null || !enemy.IsAlive())
                    {
                        grabbed.RemoveAt(i);
                        continue;
                    }
                    // The goal keeps the enemy's current height, so only horizontal distance
                    // matters. Within 0.2 units the enemy is left alone to avoid jitter around its
                    // slot.
                    Vector3 goal = new Vector3(slot.x, enemy.transform.position.y, slot.z);
                    if (Vector3.Distance(goal, enemy.transform.position) > 0.2f)
                    {
                        Vector3 dir = goal - enemy.transform.position;
                        dir.y = 0f;
                        // Each frame moves the enemy pullSpeed × deltaTime toward its slot; at 8
                        // units/s and 60 fps that is about 0.13 units. The 0.1 s stun is applied
                        // only when the push succeeds, and the next frame renews it, so a held
                        // enemy stays stunned while it is being moved.
                        if (enemy.TryPush(dir.normalized * pullSpeed * Time.deltaTime))
                            enemy.Stun(0.1f);
                    }
                }

                if (tickTimer >= tickInterval)
                {
                    // Resetting to zero, rather than subtracting the interval, allows at most one
                    // tick per frame. With a 1.5 s life and a 0.5 s interval that is roughly three
                    // ticks.
                    tickTimer = 0f;
                    if (grabbed.Count > 0)
                        SFXManager.Instance?.Play(SFXType.GravityTick, 0.6f);
                    // The first 8 hits of a tick go through TakeDamageNoVFX, the rest land silently.
                    int loudHits = 0;
                    // The tick radius is read from the state each tick, so a merge that grows the
                    // well also widens the area that takes damage.
                    float radiusSqr = state.radius * state.radius;
                    IReadOnlyList<BaseEnemyAI> active = BaseEnemyAI.ActiveEnemies;
                    // Every living enemy inside the radius takes tick damage, whether or not it
                    // was grabbed. Walking from the end keeps the loop valid if a kill removes
                    // entries from ActiveEnemies.
                    for (int i = active.Count - 1; i >= 0; i--)
                    {
                        BaseEnemyAI enemy = active[i];
                        if (enemy == null || !enemy.IsAlive()) continue;
                        if ((enemy.transform.position - center).sqrMagnitude > radiusSqr) continue;
                        if (loudHits < 8)
                        {
                            enemy.TakeDamageNoVFX(dmg, true);
                            loudHits++;
                        }
                        else
                        {
                            enemy.TakeDamageSilent(dmg, true);
                        }
                    }
                    // Enemies killed by this tick are pruned now, so the pull loop on the next
                    // frame does not visit them.
                    for (int i = grabbed.Count - 1; i >= 0; i--)
                    {
                        BaseEnemyAI held = grabbed[i].enemy;
                        if (held == null || !held.IsAlive())
                            grabbed.RemoveAt(i);
                    }
                }
                yield return null;
            }

            // Window closed: CRUSH everyone still inside.
            StartCoroutine(CrushImplosion(center, state.radius));
            float crushRadiusSqr = state.radius * state.radius;
            float crushDamage = dmg * GetCrushDamageMultiplier();
            float stun = GetCrushStunDuration();
            // Every living enemy still within the well's current radius takes the crush multiple
            // of damage as mana damage and is stunned. Enemies that walked out before the window
            // closed are spared.
            IReadOnlyList<BaseEnemyAI> inside = BaseEnemyAI.ActiveEnemies;
            for (int i = inside.Count - 1; i >= 0; i--)
            {
                BaseEnemyAI enemy = inside[i];
                if (enemy == null || !enemy.IsAlive()) continue;
                if ((enemy.transform.position - center).sqrMagnitude > crushRadiusSqr) continue;
                enemy.TakeDamageFromMana(crushDamage, HitEffectType.Magic);
                enemy.Stun(stun);
            }
        }
        finally
        {
            // Cleanup runs on a normal finish and on the early exit. The state leaves the live
            // list, drops its rig reference so the spare pool holds no rig, and is pushed for
            // reuse. Bridges and stains are then rebuilt without it, and deactivating the rig
            // marks it free for RentWellRig.
            liveWellStates.Remove(state);
            state.parts = null;
            spareWellStates.Push(state);
            RebuildBridges();
            if (well != null) well.SetActive(false);
        }
    }

    /// <summary>
    /// Scratch list reused by every cast to gather and sort pull candidates, so a cast does not
    /// allocate a new list.
    /// </summary>
    private readonly List<BaseEnemyAI> wellCandidates = new List<BaseEnemyAI>();
    // Live wells, shared across every cast. Each entry is mutable: casting into an existing
    // well MERGES instead of stacking a second one, and the state lives on this attack (not
    // in the cast coroutine) so a merge can find and grow the well that's already pulling.
    private readonly List<WellState> liveWellStates = new List<WellState>(8);

    /// <summary>
    /// Mutable per-well record: center and radius in world units, remaining lifetime in seconds,
    /// the tick damage taken at cast, the merge tier, and the rig's parts component, if any.
    /// </summary>
    private sealed class WellState
    {
        public Vector3 center;
        public float radius;
        public float remaining;
        public float damage;
        public int tier;
        public GravityWellParts parts;
    }

    // Spent states of finished wells, reused by the next cast instead of allocating new ones.
    private readonly Stack<WellState> spareWellStates = new Stack<WellState>(8);
    // A finished well's rig is kept inactive and handed to the next well from this pool, so
    // the number of rigs tracks how many wells run at once.
    private static readonly List<GameObject> wellRigPool = new List<GameObject>(5);
    // The same pooling for the bridges drawn between overlapping wells.
    private sealed class BridgeRig { public GameObject go; }
    /// <summary>
    /// The bridge pool is static and is indexed in order by RebuildBridges. The first N entries are
    /// the active bridges and the rest are kept hidden.
    /// </summary>
    private static readonly List<BridgeRig> bridgeRigPool = new List<BridgeRig>(4);

    // Fixed-size stain array, reused on every push instead of allocating per call.
    private static readonly Vector4[] groundStains = new Vector4[GroundStainMax];
    /// <summary>
    /// Property IDs are resolved once, so the stain push each rebuild does not look up property
    /// names again.
    /// </summary>
    private static readonly int GroundStainsId = Shader.PropertyToID("_GroundStains");
    private static readonly int GroundStainTintId = Shader.PropertyToID("_GroundStainTint");
    private static readonly int GroundStainCountId = Shader.PropertyToID("_GroundStainCount");

    // Shared well-material cache (lit/unlit x blend): every shell/mote/pool/bridge Renderer
    // shares ONE Material per variant instead of its own.
    private static readonly Dictionary<int, Material> wellMatCache = new Dictionary<int, Material>(8);
    /// <summary>
    /// Writes one vector per live well into the global _GroundStains array, up to GroundStainMax,
    /// then sets the tint and the count. Wells past the eighth are left out, and the passed count
    /// stops at 8.
    /// </summary>
    private void PushGroundStains()
    {
        int count = Mathf.Min(liveWellStates.Count, GroundStainMax);
        for (int i = 0; i < count; i++)
        {
            WellState s = liveWellStates[i];
            // Each stain packs center X, center Z, radius and an alpha that rises 0.1 per tier
            // from 0.5, capped at 0.8. Tier 0 gives 0.5, tier 2 gives 0.7, and tier 3 or higher
            // gives 0.8.
            groundStains[i] = new Vector4(s.center.x, s.center.z, s.radius, Mathf.Min(0.5f + 0.1f * s.tier, 0.8f));
        }
        // Unused slots are zeroed every time, so a well that has ended leaves no old entry behind
        // in the array.
        for (int i = count; i < GroundStainMax; i++)
            groundStains[i] = Vector4.zero;
        Shader.SetGlobalVectorArray(GroundStainsId, groundStains);
        Shader.SetGlobalColor(GroundStainTintId, new Color(0.55f, 0.2f, 0.85f));
        Shader.SetGlobalInt(GroundStainCountId, count);
    }

    // Overlapping wells are linked by a bridge drawn between their centers.
    // Ground stains stop at 8 wells.
    private const int GroundStainMax = 8;
    /// <summary>
    /// Refreshes the stains, then visits each unordered pair of live wells and places one bridge
    /// for every pair that overlaps. Three mutually overlapping wells give three bridges. Rigs are
    /// taken from the front of bridgeRigPool in order, and any left over are hidden.
    /// </summary>
    private void RebuildBridges()
    {
        PushGroundStains();
        int built = 0;
        for (int i = 0; i < liveWellStates.Count; i++)
        {
            for (int j = i + 1; j < liveWellStates.Count; j++)
            {
                WellState a = liveWellStates[i];
                WellState b = liveWellStates[j];
                Vector3 span = b.center - a.center;
                span.y = 0f;
                float gap = span.magnitude;
                // Two wells overlap when the distance between their centers is less than the sum
                // of their radii. Pairs closer than 0.01 are skipped because the bridge direction
                // span / gap would be undefined.
                if (gap < 0.01f || gap >= a.radius + b.radius)
                    continue; // coincident or not overlapping — no field between them
                BridgeRig rig = null;
                // Destroyed rigs at the cursor are removed from the pool so the cursor lands on a
                // live one. A new rig is built only when the pool runs out.
                while (built < bridgeRigPool.Count)
                {
                    if (bridgeRigPool[built].go == null) { bridgeRigPool.RemoveAt(built); continue; }
                    rig = bridgeRigPool[built];
                    break;
                }
                if (rig == null)
                {
                    rig = BuildBridgeRig();
                    bridgeRigPool.Add(rig);
                }
                built++;
                // The bridge sits at the midpoint, raised 0.25, with its local up axis turned
                // along the span. A Unity cylinder primitive is 2 units tall, so a Y scale of gap
                // × 0.5 makes it exactly span the two centers.
                rig.go.transform.position = (a.center + b.center) * 0.5f + Vector3.up * 0.25f;
                rig.go.transform.rotation = Quaternion.FromToRotation(Vector3.up, span / gap);
                rig.go.transform.localScale = new Vector3(1f, gap * 0.5f, 1f);
                rig.go.SetActive(true);
            }
        }
        // Rigs past the cursor belong to pairs that no longer overlap and are hidden until they
        // are needed again.
        for (int i = built; i < bridgeRigPool.Count; i++)
            if (bridgeRigPool[i].go != null) bridgeRigPool[i].go.SetActive(false);
    }

    /// <summary>
    /// Builds a bridge as an outer translucent tube and a slightly taller, thinner inner core, both
    /// additive, under one empty root that RebuildBridges places and scales.
    /// </summary>
    private static BridgeRig BuildBridgeRig()
    {
        BridgeRig rig = new BridgeRig();
        rig.go = new GameObject("GravityWellBridge");
        rig.go.AddComponent<CombatCleanupTag>();
        GameObject tube = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        tube.transform.SetParent(rig.go.transform, false);
        tube.transform.localScale = new Vector3(1.1f, 1f, 1.1f);
        Collider tubeCol = tube.GetComponent<Collider>();
        // Primitives come with colliders. Removing them keeps the visual parts out of physics
        // queries such as the OverlapSphere used by WellEffect.
        if (tubeCol) Object.Destroy(tubeCol);
        ApplyWellMat(tube.GetComponent<Renderer>(), new Color(0.55f, 0.18f, 0.9f), 0.4f, false, true);
        GameObject core = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        core.transform.SetParent(rig.go.transform, false);
        core.transform.localScale = new Vector3(0.5f, 1.02f, 0.5f);
        Collider coreCol = core.GetComponent<Collider>();
        if (coreCol) Object.Destroy(coreCol);
        ApplyWellMat(core.GetComponent<Renderer>(), new Color(0.9f, 0.65f, 1f), 0.6f, false, true);
        return rig;
    }

    // One shared material for every well's ground pool. Loaded from Resources (or found by
    // shader name); if neither is available the fallback below paints the same colors with
    // the stock well material.
    private static Material poolMat;

    /// <summary>
    /// A rig is free when it is inactive. Destroyed entries are dropped while searching, and a new
    /// rig is built only when none is idle, so the pool grows to the peak number of wells running
    /// at once.
    /// </summary>
    private static GameObject RentWellRig()
    {
        for (int i = wellRigPool.Count - 1; i >= 0; i--)
        {
            GameObject candidate = wellRigPool[i];
            if (candidate == null) { wellRigPool.RemoveAt(i); continue; }
            if (!candidate.activeSelf) return candidate; // idle: parts rebind on the cast
        }
        GameObject fresh = BuildWellRig();
        wellRigPool.Add(fresh);
        return fresh;
    }

    /// <summary>
    /// Loads the pool shader once into the static poolMat, first from Resources and then by name.
    /// Without it the quad falls back to the unlit translucent well material with the same color
    /// and alpha.
    /// </summary>
    private static void ApplyPoolMat(Renderer r, Color rgb, float alpha)
    {
        if (r == null) return;
        if (poolMat == null)
        {
            Shader sh = Resources.Load<Shader>("Shaders/GravityWellPool");
            if (sh == null) sh = Shader.Find("EDGE/GravityWellPool");
            if (sh != null) poolMat = new Material(sh);
        }
        if (poolMat == null)
        {
            ApplyWellMat(r, rgb, alpha, false, false);
            return;
        }
        r.sharedMaterial = poolMat;
        MaterialHelper.SetBaseColor(r, new Color(rgb.r, rgb.g, rgb.b, alpha));
    }

    /// <summary>
    /// Rents a rig, lifts it 0.1 above the center, resets its parts to the starting radius and tier
    /// 0, and activates it. Activation marks the rig as in use for RentWellRig.
    /// </summary>
    private GameObject SpawnWellVFX(Vector3 center, float pullRadius)
    {
        GameObject well = RentWellRig();
        well.transform.position = center + Vector3.up * 0.1f;
        GravityWellParts parts = well.GetComponent<GravityWellParts>();
        if (parts != null)
        {
            parts.SizeTo(pullRadius);
            parts.SetTier(0);
        }
        well.SetActive(true);
        return well;
    }

    /// <summary>
    /// Assembles one well rig: a flat ground pool, a dark opaque core sphere, three translucent
    /// shells, and 72 orbiting motes in three bands. Each part is registered with GravityWellParts
    /// so SizeTo and SetTier can later scale and tint the whole rig.
    /// </summary>
    private static GameObject BuildWellRig()
    {
        GameObject well = new GameObject("GravityWell");
        well.AddComponent<CombatCleanupTag>();
        GravityWellParts parts = well.AddComponent<GravityWellParts>();
        GameObject pool = UIHelper.CreatePrimitive(PrimitiveType.Quad);
        pool.transform.SetParent(well.transform, false);
        pool.transform.localPosition = new Vector3(0f, 0.02f, 0f);
        // The quad is turned 90° about X to lie flat and lifted 0.02 above the rig origin.
        pool.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        pool.transform.localScale = Vector3.one;
        Collider poolCol = pool.GetComponent<Collider>();
        if (poolCol) Object.Destroy(poolCol);
        Renderer poolR = pool.GetComponent<Renderer>();
        ApplyPoolMat(poolR, new Color(0.3f, 0.06f, 0.45f), 0.55f);
        parts.ground = pool.transform;
        parts.SetGround(poolR, new Color(0.3f, 0.06f, 0.45f), 0.55f);
        GameObject orb = new GameObject("Orb");
        orb.transform.SetParent(well.transform, false);
        orb.transform.localPosition = new Vector3(0f, 1.1f, 0f);
        orb.AddComponent<GravityOrbAnimator>();
        GameObject core = new GameObject("OrbBody");
        core.transform.SetParent(orb.transform, false);
        parts.orb = core.transform;
        GameObject center = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        center.transform.SetParent(core.transform, false);
        center.transform.localScale = Vector3.one * 1.2f;
        Collider centerCol = center.GetComponent<Collider>();
        if (centerCol) Object.Destroy(centerCol);
        // The core is drawn on top and opaque, with alpha 1 and no additive blend, so it reads as
        // a solid dark center inside the glowing shells.
        ApplyWellMat(center.GetComponent<Renderer>(), new Color(0.02f, 0f, 0.05f), 1f, true, false, true);
        // Translucent shells build the sphere walls around the black core, innermost first.
        // Each is registered with the parts helper for scaling.
        (float scale, Color shell, float wallAlpha)[] shellLayers = new (float scale, Color shell, float wallAlpha)[]
        {
            (1.45f, new Color(0.85f, 0.55f, 1f),  0.45f),
            (1.75f, new Color(0.55f, 0.14f, 0.85f), 0.34f),
            (GravityWellParts.OuterShellScale, new Color(0.32f, 0.05f, 0.55f), 0.20f),
        };
        // Shells are built in array order, so each later, larger sphere wraps the previous one,
        // and each is registered with its color and alpha for later tinting.
        foreach ((float scale, Color shell, float wallAlpha) in shellLayers)
        {
            GameObject layer = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            layer.transform.SetParent(core.transform, false);
            layer.transform.localScale = Vector3.one * scale;
            Collider layerCol = layer.GetComponent<Collider>();
            if (layerCol) Object.Destroy(layerCol);
            Renderer layerR = layer.GetComponent<Renderer>();
            ApplyWellMat(layerR, shell, wallAlpha, false, true, true);
            parts.AddShell(layerR, shell, wallAlpha);
        }
        // Angular motes whirl around the orb's shells.
        Color moteAltA = new Color(0.55f, 0.12f, 0.8f);
        Color moteAltB = new Color(0.04f, 0f, 0.07f);
        GameObject orbSwarm = new GameObject("Swarm");
        orbSwarm.transform.SetParent(well.transform, false);
        orbSwarm.transform.localPosition = new Vector3(0f, 1.1f, 0f);
        // Speeds use index patterns instead of random values. The direction sign applies only to
        // the added term, so orb speeds stay positive: i = 0 gives 2.6, i = 1 gives 1.5, i = 2
        // gives 4.8, and i = 5 gives 0.4.
        for (int i = 0; i < 16; i++)
        {
            OrbitingMote m = BuildWellMote(orbSwarm.transform, i, 0.05f + (i % 3) * 0.015f,
                moteAltA, moteAltB);
            m.radius = 1.0f + (i % 4) * 0.2f;
            m.speed = 2.6f + (i % 3) * 1.1f * (i % 2 == 0 ? 1f : -1f);
            m.phase = i * 0.63f;
            m.height = -0.25f + (i % 5) * 0.125f;
            parts.Add(m, GravityWellParts.MoteBand.Orb);
        }

        // Outer rim band around the horizon, then the bulk surrounding swarm.
        for (int i = 0; i < 26; i++)
        {
            OrbitingMote m = BuildWellMote(orbSwarm.transform, i, 0.045f + (i % 3) * 0.015f,
                moteAltA, moteAltB);
            m.radius = 1.85f;
            m.speed = 1.4f + (i % 3) * 0.6f * (i % 2 == 0 ? 1f : -1f);
            m.phase = i * 0.2417f;
            m.height = -0.35f + (i % 4) * 0.16f;
            m.pulseAmp = 0f;
            parts.Add(m, GravityWellParts.MoteBand.Rim);
        }

        // In the fill band the subtracted term can exceed the base. For i = 3, 1.8 − 3 × 0.7 =
        // −0.3, so some fill motes orbit the other way.
        for (int i = 0; i < 30; i++)
        {
            OrbitingMote m = BuildWellMote(orbSwarm.transform, i, 0.04f + (i % 3) * 0.015f,
                moteAltA, moteAltB);
            m.radius = 0.5f + (i % 6) * 0.24f;
            m.speed = 1.8f + (i % 4) * 0.7f * (i % 2 == 0 ? 1f : -1f);
            m.phase = i * 0.63f;
            m.height = -0.4f + (i % 5) * 0.15f;
            parts.Add(m, GravityWellParts.MoteBand.Fill);
        }

        return well;
    }

    /// <summary>
    /// Even-index motes get the first color with additive blending, and odd ones get the second,
    /// opaque. All are drawn on top and lose their colliders.
    /// </summary>
    private static OrbitingMote BuildWellMote(Transform parent, int index, float scale,
        Color altA, Color altB)
    {
        GameObject puff = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        puff.transform.SetParent(parent, false);
        puff.transform.localScale = Vector3.one * scale;
        Collider pc = puff.GetComponent<Collider>();
        if (pc) Object.Destroy(pc);
        ApplyWellMat(puff.GetComponent<Renderer>(), index % 2 == 0 ? altA : altB, 1f, true, index % 2 == 0, true);
        return puff.AddComponent<OrbitingMote>();
    }

    /// <summary>
    /// Assigns a shared material from wellMatCache and sets this renderer's color. The on-top
    /// variant is tried first and falls back to the stock URP or built-in material when its shader
    /// cannot be loaded.
    /// </summary>
    private static void ApplyWellMat(Renderer r, Color rgb, float alpha, bool lit,
        bool additive = false, bool onTop = false)
    {
        if (r == null) return;
        Color c = new Color(rgb.r, rgb.g, rgb.b, alpha);
        // ON-TOP path: a dedicated shared material per blend mode, drawn after the regular
        // transparent queue. Falls through to the stock materials if the shader is missing.
        if (onTop)
        {
            // On-top keys are 8 or 10 and stock keys range from 0 to 7, so the two families never
            // collide. The on-top key ignores lit, so lit and unlit on-top requests share one
            // material.
            int onTopKey = 8 | (additive ? 2 : 0); // 8 on-top | 2 additive
            Material onTopMat;
            if (!wellMatCache.TryGetValue(onTopKey, out onTopMat) || onTopMat == null)
            {
                Shader sh = Resources.Load<Shader>(additive ? "Shaders/WellOnTopAdditive" : "Shaders/WellOnTopOpaque");
                if (sh == null) sh = Shader.Find(additive ? "EDGE/WellOnTopAdditive" : "EDGE/WellOnTopOpaque");
                if (sh != null)
                {
                    onTopMat = new Material(sh);
                    // Queues 3040 and 3050 come after the default transparent queue of 3000 used
                    // below, so these parts draw over ordinary transparent geometry, with additive
                    // parts last.
                    onTopMat.renderQueue = additive ? 3050 : 3040;
                    wellMatCache[onTopKey] = onTopMat;
                }
            }
            if (onTopMat != null)
            {
                r.sharedMaterial = onTopMat;
                MaterialHelper.SetBaseColor(r, c);
                return;
            }
        }
        bool translucent = alpha < 1f || additive;
        // Key bits are 4 for lit, 2 for additive and 1 for translucent. For example, a lit,
        // additive mote gives 4 | 2 | 1 = 7, and an unlit, opaque part gives 0. Additive always
        // implies translucent.
        int key = (lit ? 4 : 0) | (additive ? 2 : 0) | (translucent ? 1 : 0);
        Material mat;
        if (!wellMatCache.TryGetValue(key, out mat) || mat == null)
        {
            // URP shaders are tried first, then the built-in Standard and Unlit/Color shaders.
            Shader sh = Shader.Find(lit ? "Universal Render Pipeline/Lit" : "Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find(lit ? "Standard" : "Unlit/Color");
            mat = new Material(sh);
            if (lit)
            {
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.9f);
                if (mat.HasProperty("_EmissionColor")) mat.EnableKeyword("_EMISSION");
            }
            if (translucent)
            {
                // These are the URP transparent-surface settings: source-alpha blending with
                // either an additive or an alpha-over destination, depth writes turned off, and
                // the transparent render type and queue.
                mat.SetFloat("_Surface", 1f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)(additive ? UnityEngine.Rendering.BlendMode.One
                                                       : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
                mat.SetInt("_ZWrite", 0);
                mat.SetOverrideTag("RenderType", "Transparent");
                mat.renderQueue = 3000;
            }
            wellMatCache[key] = mat;
        }
        r.sharedMaterial = mat;
        // Lit renderers also get an emission color 1.2 times the base RGB, so they glow regardless
        // of scene lighting.
        if (lit) MaterialHelper.SetBaseAndEmission(r, c, new Color(rgb.r, rgb.g, rgb.b) * 1.2f);
        else MaterialHelper.SetBaseColor(r, c);
    }

    /// <summary>
    /// BURST FX POOL: the crush implosion and the spawn/merge burst are fixed rigs — pooled
    /// like wells/bridges instead of rebuilt per event. The crush pulls its motes in TOWARD
    /// the center and collapses; the burst spawns motes at the center and pushes them
    /// outward on a growing ground ring.
    /// </summary>
    private sealed class FxRig
    {
        public GameObject go;
        public Renderer coreR;
        public Renderer ringR;
        public Transform coreT;
        public Transform ringT;
        public Transform[] motes;
        public float[] moteAng;
    }

    /// <summary>
    /// The crush and burst visuals use separate static pools, so overlapping implosions or bursts
    /// each rent their own idle rig.
    /// </summary>
    private static readonly List<FxRig> crushRigPool = new List<FxRig>(5);
    private static readonly List<FxRig> burstRigPool = new List<FxRig>(5);

    /// <summary>
    /// Returns the last inactive rig in the given pool, dropping destroyed entries along the way.
    /// If none is idle, it calls the build function and adds the result to the pool.
    /// </summary>
    private static FxRig RentFxRig(List<FxRig> pool, System.Func<FxRig> build)
    {
        for (int i = pool.Count - 1; i >= 0; i--)
        {
            FxRig candidate = pool[i];
            if (candidate.go == null) { pool.RemoveAt(i); continue; }
            if (!candidate.go.activeSelf) return candidate;
        }
        FxRig fresh = build();
        pool.Add(fresh);
        return fresh;
    }

    /// <summary>
    /// Builds the implosion rig: an additive on-top core raised 0.6, a flat additive ground ring,
    /// and 12 motes whose colors alternate by index.
    /// </summary>
    private static FxRig BuildCrushRig()
    {
        FxRig r = new FxRig();
        r.go = new GameObject("GravityCrush");
        r.go.AddComponent<CombatCleanupTag>();
        GameObject core = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        core.transform.SetParent(r.go.transform, false);
        core.transform.localPosition = new Vector3(0, 0.6f, 0);
        Collider cc = core.GetComponent<Collider>(); if (cc) Object.Destroy(cc);
        r.coreT = core.transform; r.coreR = core.GetComponent<Renderer>();
        ApplyWellMat(r.coreR, new Color(0.7f, 0.3f, 1f), 0.9f, false, true, true);
        GameObject ring = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        ring.transform.SetParent(r.go.transform, false);
        ring.transform.localPosition = new Vector3(0, 0.02f, 0);
        Collider ringCol = ring.GetComponent<Collider>(); if (ringCol) Object.Destroy(ringCol);
        r.ringT = ring.transform; r.ringR = ring.GetComponent<Renderer>();
        ApplyWellMat(r.ringR, new Color(0.5f, 0.15f, 0.85f), 0.7f, false, true);
        r.motes = new Transform[12];
        r.moteAng = new float[12];
        for (int i = 0; i < r.motes.Length; i++)
        {
            GameObject m = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            m.transform.SetParent(r.go.transform, false);
            m.transform.localScale = Vector3.one * (0.18f + (i % 3) * 0.05f);
            Collider mc = m.GetComponent<Collider>(); if (mc) Object.Destroy(mc);
            ApplyWellMat(m.GetComponent<Renderer>(),
                i % 2 == 0 ? new Color(0.6f, 0.15f, 0.9f) : new Color(0.1f, 0f, 0.15f), 1f, true, i % 2 == 0, true);
            r.motes[i] = m.transform;
            // Base angles split the circle evenly; with 12 motes each is 30° (about 0.52 rad) from
            // the next.
            r.moteAng[i] = (float)i / r.motes.Length * Mathf.PI * 2f;
        }
        return r;
    }

    /// <summary>
    /// Plays the crush in two timed phases on a pooled rig: the motes spiral in while the core
    /// swells, then the core flashes and a ground ring spreads outward as both fade. The rig is
    /// hidden at the end, which returns it to the pool.
    /// </summary>
    private IEnumerator CrushImplosion(Vector3 center, float pullRadius)
    {
        SFXManager.Instance?.Play(SFXType.GravityCrush, 0.7f);
        HitJuice.Shake(0.22f, 0.16f);

        GameBalanceConfig config = GameBalanceConfig.Instance;
        float basePull = config != null ? config.gravityWellPullRadius : 3.5f;
        // The core is scaled up for wells larger than the base pull radius. With radius 7 and a
        // base of 3.5 the ratio is 2, giving 1 + 1 × 1.2 = 2.2 times CoreBaseScale. Wells at or
        // below the base get a factor of 1.
        float coreGrow = GravityWellParts.CoreBaseScale * (1f + Mathf.Max(0f, pullRadius / basePull - 1f) * 1.2f);

        // Motes grow with the well, by the square root of the radius ratio.
        float moteScale = Mathf.Sqrt(Mathf.Max(1f, pullRadius / basePull)) * GravityWellParts.MoteBaseBoost;
        // Every pooled rig is reset here, including scales, colors, mote positions and visibility,
        // because the previous use may have left them hidden or faded.
        FxRig rig = RentFxRig(crushRigPool, BuildCrushRig);
        GameObject crush = rig.go; GameObject core = rig.coreT.gameObject; GameObject ring = rig.ringT.gameObject;
        Renderer coreR = rig.coreR; Renderer ringR = rig.ringR;
        int moteCount = rig.motes.Length;
        Transform[] motes = rig.motes;
        float[] moteAng = rig.moteAng;
        crush.transform.position = center + Vector3.up * 0.1f;
        rig.coreT.localScale = Vector3.one * 0.2f * coreGrow;
        rig.ringT.localScale = new Vector3(0.1f, 0.02f, 0.1f);
        SetWellMatColor(coreR, new Color(0.7f, 0.3f, 1f, 0.5f));
        SetWellMatColor(ringR, new Color(0.5f, 0.15f, 0.85f, 0.7f));
        // Whirl in from the rim — soft pull
        for (int i = 0; i < moteCount; i++)
        {
            motes[i].gameObject.SetActive(true);
            motes[i].localScale = Vector3.one * (0.18f + (i % 3) * 0.05f) * moteScale;
            float a = moteAng[i];
            motes[i].localPosition = new Vector3(Mathf.Cos(a) * pullRadius, 0.6f, Mathf.Sin(a) * pullRadius);
        }
        crush.SetActive(true);

        float startR = pullRadius;
        float t = 0f;
        // Phase one lasts 0.28 s. The motes' radius follows u², so they drift slowly at first and
        // rush in at the end, while spinning a total of 6 radians.
        while (t < 0.28f)
        {
            if (crush == null) yield break;
            t += Time.deltaTime;
            float u = Mathf.Clamp01(t / 0.28f);
            float r = Mathf.Lerp(startR, 0.1f, u * u);
            float spin = u * 6f;
            for (int i = 0; i < moteCount; i++)
            {
                if (motes[i] == null) continue;
                float a = moteAng[i] + spin;
                motes[i].localPosition = new Vector3(Mathf.Cos(a) * r, 0.6f + Mathf.Sin(u * 8f + i) * 0.1f, Mathf.Sin(a) * r);
            }
            if (core != null) core.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 1.6f, u) * coreGrow;
            SetWellMatColor(coreR, new Color(0.7f, 0.3f, 1f, 0.5f + 0.5f * u));
            yield return null;
        }
        // At the end of the spiral the core snaps to 2.4 scale and near-white, and the motes are
        // hidden for the flash.
        if (core != null) core.transform.localScale = Vector3.one * 2.4f * coreGrow;
        SetWellMatColor(coreR, new Color(1f, 0.9f, 1f, 1f));
        for (int i = 0; i < moteCount; i++)
            if (motes[i] != null) motes[i].gameObject.SetActive(false);

        // Shockwave ring expands as the core flares and fades
        float t2 = 0f;
        // Phase two lasts 0.4 s. The cylinder's default diameter is 1, so scaling the ring to 2 ×
        // radius makes its edge reach the well's radius on the ground.
        while (t2 < 0.4f)
        {
            if (crush == null) yield break;
            t2 += Time.deltaTime;
            float u = Mathf.Clamp01(t2 / 0.4f);
            float rr = Mathf.Lerp(0.4f, pullRadius * 2f, u);
            if (ring != null) ring.transform.localScale = new Vector3(rr, 0.02f, rr);
            SetWellMatColor(ringR, new Color(0.5f, 0.15f, 0.85f, 0.7f * (1f - u)));
            if (core != null) core.transform.localScale = Vector3.one * Mathf.Lerp(2.4f, 0.1f, u) * coreGrow;
            SetWellMatColor(coreR, new Color(1f, 0.9f, 1f, 1f - u));
            yield return null;
        }
        // Deactivating marks the rig idle for RentFxRig. Exiting early when the rig is destroyed
        // skips this step, and the pool drops the destroyed entry the next time it is searched.
        if (crush != null) crush.SetActive(false);
    }

    /// <summary>
    /// Builds the burst rig. It is the same layout as the crush rig, but the core sits higher, at
    /// 1.1, and uses a paler color, and the odd motes use a lighter purple.
    /// </summary>
    private static FxRig BuildBurstRig()
    {
        FxRig r = new FxRig();
        r.go = new GameObject("GravityWellBurst");
        r.go.AddComponent<CombatCleanupTag>();
        GameObject core = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        core.transform.SetParent(r.go.transform, false);
        core.transform.localPosition = new Vector3(0f, 1.1f, 0f);
        Collider cc = core.GetComponent<Collider>(); if (cc) Object.Destroy(cc);
        r.coreT = core.transform; r.coreR = core.GetComponent<Renderer>();
        ApplyWellMat(r.coreR, new Color(0.85f, 0.55f, 1f), 0.9f, false, true, true);
        GameObject ring = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        ring.transform.SetParent(r.go.transform, false);
        ring.transform.localPosition = new Vector3(0, 0.02f, 0);
        Collider ringCol = ring.GetComponent<Collider>(); if (ringCol) Object.Destroy(ringCol);
        r.ringT = ring.transform; r.ringR = ring.GetComponent<Renderer>();
        ApplyWellMat(r.ringR, new Color(0.5f, 0.15f, 0.85f), 0.7f, false, true);
        r.motes = new Transform[12];
        r.moteAng = new float[12];
        for (int i = 0; i < r.motes.Length; i++)
        {
            GameObject m = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            m.transform.SetParent(r.go.transform, false);
            m.transform.localScale = Vector3.one * (0.18f + (i % 3) * 0.05f);
            Collider mc = m.GetComponent<Collider>(); if (mc) Object.Destroy(mc);
            ApplyWellMat(m.GetComponent<Renderer>(),
                i % 2 == 0 ? new Color(0.6f, 0.15f, 0.9f) : new Color(0.35f, 0.1f, 0.6f), 1f, true, i % 2 == 0, true);
            r.motes[i] = m.transform;
            r.moteAng[i] = (float)i / r.motes.Length * Mathf.PI * 2f;
        }
        return r;
    }

    /// <summary>
    /// Mirrors the crush for a spawn or merge. The core starts at full flash and the motes start
    /// tight at a radius of 0.15, then swell out to the pull radius over 0.3 s while the ring
    /// expands and fades. The core then fades alone for a further 0.18 s before the rig is hidden
    /// and returned to the pool.
    /// </summary>
    private IEnumerator SpawnBurst(Vector3 center, float pullRadius)
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float basePull = config != null ? config.gravityWellPullRadius : 3.5f;
        float coreGrow = GravityWellParts.CoreBaseScale * (1f + Mathf.Max(0f, pullRadius / basePull - 1f) * 1.2f);
        float moteScale = Mathf.Sqrt(Mathf.Max(1f, pullRadius / basePull)) * GravityWellParts.MoteBaseBoost;

        FxRig rig = RentFxRig(burstRigPool, BuildBurstRig);
        GameObject burst = rig.go; GameObject core = rig.coreT.gameObject; GameObject ring = rig.ringT.gameObject;
        Renderer coreR = rig.coreR; Renderer ringR = rig.ringR;
        int moteCount = rig.motes.Length;
        Transform[] motes = rig.motes;
        float[] moteAng = rig.moteAng;
        burst.transform.position = center + Vector3.up * 0.1f;
        rig.coreT.localScale = Vector3.one * 2.4f * coreGrow;
        rig.ringT.localScale = new Vector3(0.4f, 0.02f, 0.4f);
        SetWellMatColor(coreR, new Color(0.85f, 0.55f, 1f, 1f));
        SetWellMatColor(ringR, new Color(0.5f, 0.15f, 0.85f, 0.7f));

        // Swarm starts tight around the core and swells out to the pull radius.
        for (int i = 0; i < moteCount; i++)
        {
            motes[i].gameObject.SetActive(true);
            motes[i].localScale = Vector3.one * (0.18f + (i % 3) * 0.05f) * moteScale;
            float a0 = moteAng[i];
            motes[i].localPosition = new Vector3(Mathf.Cos(a0) * 0.15f, 0.6f, Mathf.Sin(a0) * 0.15f);
        }
        burst.SetActive(true);

        float endR = pullRadius;
        float t = 0f;
        while (t < 0.3f)
        {
            if (burst == null) yield break;
            t += Time.deltaTime;
            float u = Mathf.Clamp01(t / 0.3f);
            // Using sqrt(u) makes the motes leave fast and settle slowly, the reverse of the
            // crush's u² curve. The spin also runs the opposite way, at −6 radians.
            float r = Mathf.Lerp(0.15f, endR, Mathf.Sqrt(u));
            float spin = u * -6f;
            for (int i = 0; i < moteCount; i++)
            {
                if (motes[i] == null) continue;
                float a = moteAng[i] + spin;
                motes[i].localPosition = new Vector3(Mathf.Cos(a) * r, 0.6f + Mathf.Sin(u * 8f + i) * 0.1f, Mathf.Sin(a) * r);
            }
            float flare = 1f + Mathf.Sin(u * 40f) * 0.18f * (1f - u); // flickers, then stills
            if (core != null) core.transform.localScale = Vector3.one * Mathf.Lerp(2.4f, 1.1f, u) * flare * coreGrow;
            SetWellMatColor(coreR, new Color(0.85f, 0.55f, 1f, Mathf.Lerp(1f, 0.5f, u)));
            float rr = Mathf.Lerp(0.4f, pullRadius * 2f, u);
            if (ring != null) ring.transform.localScale = new Vector3(rr, 0.02f, rr);
            SetWellMatColor(ringR, new Color(0.5f, 0.15f, 0.85f, 0.7f * (1f - u)));
            yield return null;
        }
        for (int i = 0; i < moteCount; i++)
            if (motes[i] != null) motes[i].gameObject.SetActive(false);
        // The core keeps fading AFTER the swarm is gone rather than being cut off with it —
        // a short closing beat instead of a hard endpoint.
        float t2 = 0f;
        while (t2 < 0.18f)
        {
            if (burst == null) yield break;
            t2 += Time.deltaTime;
            float u = Mathf.Clamp01(t2 / 0.18f);
            if (core != null) core.transform.localScale = Vector3.one * Mathf.Lerp(1.1f, 0.4f, u) * coreGrow;
            SetWellMatColor(coreR, new Color(0.85f, 0.55f, 1f, 0.5f * (1f - u)));
            yield return null;
        }
        // Deactivating returns the rig to burstRigPool for the next spawn or merge.
        if (burst != null) burst.SetActive(false);
    }

    /// <summary>
    /// Tolerates a null renderer, so animation loops can recolor parts whose renderer may be gone.
    /// </summary>
    private static void SetWellMatColor(Renderer r, Color c)
    {
        if (r == null) return;
        MaterialHelper.SetBaseColor(r, c);
    }

    /// <summary>
    /// Returns N ground-plane offsets (XZ), in an increasing hexagonal pattern around a
    /// center at (0, 0): first ring is the 6 neighbors at `spacing`, second ring adds 12,
    /// etc. Slot 0 is the center.
    /// </summary>
    private static List<Vector2> GenerateHexPositions(int count, float spacing)
    {
        List<Vector2> positions = new List<Vector2>();
        if (count <= 0) return positions;

        // Start with the center
        positions.Add(Vector2.zero);
        if (count == 1) return positions;

        // Build out hex rings until we have enough. 'spacing' here is the world spacing
        // between slots.
        float ringStep = spacing / Mathf.Sqrt(3f);
        int[][] directions = new[]
        {
            new int[] { 1, 0, -1 }, new int[] { 1, -1, 0 }, new int[] { 0, -1, 1 },
            new int[] { -1, 0, 1 }, new int[] { -1, 1, 0 }, new int[] { 0, 1, -1 }
        };
        int ring = 1;
        while (positions.Count < count)
        {
            // Each ring starts at the cube-coordinate corner (−ring, ring, 0) and walks six sides
            // of ring steps each, so ring k contributes 6k slots. The loop stops the moment count
            // is reached, even partway around a ring.
            int q = -ring;
            int r = ring;
            int s = 0;
            for (int side = 0; side < 6 && positions.Count < count; side++)
            {
                for (int step = 0; step < ring && positions.Count < count; step++)
                {
                    // For ring 1 with spacing 1.5, the first slot is at (−1.30, −0.75) and the
                    // next at (0, −1.5); both are 1.5 from the center. A count of 3 therefore
                    // returns the center plus these two.
                    float px = ringStep * 1.5f * q;
                    float pz = spacing * (s + q * 0.5f);
                    positions.Add(new Vector2(px, pz));
                    q += directions[side][0];
                    r += directions[side][1];
                    s += directions[side][2];
                }
            }
            ring++;
        }
        return positions;
    }

    protected override SFXType GetAttackSFX() => SFXType.AbilityHit;

    /// <summary>
    /// Lifetime grows linearly with level. With the defaults, level 1 lasts 1.5 s and level 5 lasts
    /// 1.5 + 4 × 0.2 = 2.3 s.
    /// </summary>
    public float GetWellDuration()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float baseDur = config != null ? config.gravityWellDuration : 1.5f;
        float per = config != null ? config.gravityWellDurationPerLevel : 0.2f;
        return baseDur + (level - 1) * per;
    }

    /// <summary>
    /// Radius grows linearly with level. With the defaults, level 1 gives 8 and level 3 gives 9.
    /// </summary>
    public float GetPullRadius()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float baseR = config != null ? config.gravityWellPullRadius : 8f;
        float per = config != null ? config.gravityWellPullRadiusPerLevel : 0.5f;
        return baseR + (level - 1) * per;
    }

    /// <summary>
    /// The per-level table is indexed by level − 1 and clamped at both ends, so levels beyond the
    /// table keep its last value. Without a config or a non-empty table the cap is 5.
    /// </summary>
    public int GetMaxTargets()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config != null && config.gravWellMaxTargets != null && config.gravWellMaxTargets.Length > 0)
        {
            int idx = Mathf.Clamp(level - 1, 0, config.gravWellMaxTargets.Length - 1);
            return config.gravWellMaxTargets[idx];
        }
        return 5;
    }

    /// <summary>
    /// Seconds between damage ticks. The crush multiplier and the crush stun duration below follow
    /// the same pattern: a config value, or a fixed default when no config instance exists.
    /// </summary>
    public float GetTickInterval()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        return config != null ? config.gravityWellTickInterval : 0.5f;
    }

    public float GetCrushDamageMultiplier()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        return config != null ? config.gravityWellCrushDamageMultiplier : 2.0f;
    }

    public float GetCrushStunDuration()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        return config != null ? config.gravityWellCrushStunDuration : 1.0f;
    }

    /// <summary>
    /// With 5 damage, a ×2 crush and a 1.5 s duration at level 1, this reads "Lv1 | 5/tick + 10
    /// crush | 1.5s". Damage is rounded to whole numbers and the duration to one decimal.
    /// </summary>
    public override string GetStatsText()
    {
        float dur = GetWellDuration();
        return $"Lv{level} | {GetDamage():F0}/tick + {GetDamage() * GetCrushDamageMultiplier():F0} crush | {dur:F1}s";
    }
}
