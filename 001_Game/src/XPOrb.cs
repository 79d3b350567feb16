using UnityEngine;
using Game.View.Audio;

/// <summary>
/// XP pickup dropped by enemies on death.
///
/// Visual: same single sphere primitive for every tier, scaled bigger for higher
/// value. The look ramps across three tiers (Common → Rare → Epic) based on the
/// raw XP value, with per-stage emission showing how concentrated the orb
/// currently is.
///
/// Tiers:        T1 (Common, blue),   T2 (Rare, purple),   T3 (Epic, vivid purple)
/// Stages:       S1,                  S2,                  S3
///
/// Shared mesh + shared emission material keep draw calls low.
/// </summary>
public class XPOrb : MonoBehaviour, IPoolable
{
    /// <summary>
    /// Registry that other systems scan for live orbs; membership follows enabled state, so pooled
    /// (disabled) orbs drop out automatically.
    /// </summary>
    public static readonly System.Collections.Generic.List<XPOrb> ActiveOrbs = new System.Collections.Generic.List<XPOrb>();
    /// <summary>
    /// Mirror set guards against double-adding when OnEnable runs again for an orb already listed,
    /// and keeps the membership test O(1).
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<XPOrb> activeOrbsSet = new System.Collections.Generic.HashSet<XPOrb>();
    [Header("XP Settings")]
    [SerializeField] private int xpValue = 10;

    // Private state
    private Transform playerTransform;
    private Vector3 basePosition;
    private bool isCollected = false;
    private bool isMagneting = false;
    private Renderer orbRenderer;
    private Color orbColor;
    private float lastAppliedBright = float.MinValue;
    private Transform orbMeshTransform;
    private float baseScale;
    private float spawnTime;
    private Vector3 spawnVelocity;
    private bool hasLanded = false;
    private float landTime;
    private bool visualBuilt = false;
    // Combiner magnet: set true on the first qualifying merge; cleared on DespawnFromCombiner
    private bool isReservedForCombiner = false;
    private bool isInCombinerSuction = false;

    // Drop juice state
    private float growPulseTime = -999f;
    private float vibrationEndTime = 0f;

    // Combiner state
    private int mergeCount = 0;
    private int rawValueAtSpawn;

    // Cached tier-appropriate state for visual updates
    private int currentTier = 1;
    private int currentStage = 1;
    private Color currentTierBaseColor = new Color(0.3f, 0.5f, 0.95f);

    public int MergeCount => mergeCount;

    public bool IsStationary
    {
        get
        {
            var cfg = GameBalanceConfig.Instance;
            int concThreshold = cfg != null ? cfg.combineMergesBeforeStationary : 2;
            // The orb counts as stationary once its merges reach the threshold, which defaults to
            // 2 without config.
            return mergeCount >= concThreshold;
        }
    }

    private void OnEnable()
    {
        // Add returns false for an orb already present, so the list never holds duplicates.
        if (activeOrbsSet.Add(this))
            ActiveOrbs.Add(this);
    }

    private void OnDisable()
    {
        // Only remove from the list when the set held the orb, so a stray disable cannot corrupt
        // the list.
        if (activeOrbsSet.Remove(this))
            ActiveOrbs.Remove(this);
    }

    private void Awake()
    {
        AcquirePlayer();
    }

    private void Start()
    {
        if (!visualBuilt) BuildVisualAndLayer();
    }

    private void AcquirePlayer()
    {
        playerTransform = PlayerLocator.Get();
    }

    public void BuildVisualAndLayer()
    {
        // Idempotent: Start and external callers may both invoke it, and rebuilding would stack
        // extra child spheres.
        if (visualBuilt) return;
        BuildOrbVisual();
        int pickupLayer = LayerMask.NameToLayer("Pickups");
        UIHelper.SetLayerRecursive(gameObject, pickupLayer);
        visualBuilt = true;
    }

    private void BuildOrbVisual()
    {
        var existingMesh = GetComponent<MeshFilter>();
        var existingRenderer = GetComponent<MeshRenderer>();
        // Destroy is deferred to the end of the frame, so these components remain attached for the
        // rest of the frame.
        if (existingMesh != null) Destroy(existingMesh);
        if (existingRenderer != null) Destroy(existingRenderer);

        var rb = GetComponent<Rigidbody>();
        // Motion is driven by hand in Update, so a Rigidbody would fight the scripted bounce and
        // magnet movement.
        if (rb != null) Destroy(rb);

        // Visual is a child sphere. Shared mesh chosen per tier, shared emission material.
        GameObject orbMeshObj = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        orbMeshObj.name = "OrbMesh";
        orbMeshObj.transform.SetParent(transform, false);
        orbMeshObj.transform.localPosition = Vector3.zero;
        orbMeshTransform = orbMeshObj.transform;

        var meshCollider = orbMeshObj.GetComponent<Collider>();
        // The child sphere's collider is removed so that only the root trigger collects, at the
        // configured radius.
        if (meshCollider != null) Destroy(meshCollider);

        orbRenderer = orbMeshObj.GetComponent<Renderer>();
        if (orbRenderer != null)
            orbRenderer.sharedMaterial = DropMeshHelper.GetSharedDropShineMaterial();

        var sphereCollider = GetComponent<SphereCollider>();
        if (sphereCollider == null) sphereCollider = gameObject.AddComponent<SphereCollider>();
        // A trigger is used so the orb detects the player in OnTriggerEnter without blocking
        // movement.
        sphereCollider.isTrigger = true;
        var bal = GameBalanceConfig.Instance;
        sphereCollider.radius = bal != null ? bal.xpOrbCollectRange : 0.6f;

        ApplyTierStageVisual();
    }

    /// <summary>
    /// Returns (tier, stage) for a given raw XP value based on the
    /// thresholds in GameBalanceConfig.
    ///   Tier 1 stage 1: value &lt;= xpOrbT1S1Max
    ///   Tier 1 stage 2: value &lt;= xpOrbT1S2Max
    ///   Tier 1 stage 3: value &lt;= xpOrbT1S3Max  (cap before T2)
    ///   Tier 2 stage 1: value &lt;= xpOrbT2S1Max
    ///   Tier 2 stage 2: value &lt;= xpOrbT2S2Max
    ///   Tier 2 stage 3: value &lt;= xpOrbT2S3Max  (cap before T3)
    ///   Tier 3 stage 1: value &lt;= xpOrbT3S1Max
    ///   Tier 3 stage 2: value &lt;= xpOrbT3S2Max
    ///   Tier 3 stage 3: anything above
    /// </summary>
    private static (int tier, int stage) GetXPTierAndStage(int value)
    {
        var cfg = GameBalanceConfig.Instance;
        // Without config every value reads as tier 1 stage 1.
        if (cfg == null) return (1, 1);
        if (value <= cfg.xpOrbT1S1Max) return (1, 1);
        if (value <= cfg.xpOrbT1S2Max) return (1, 2);
        if (value <= cfg.xpOrbT1S3Max) return (1, 3);
        if (value <= cfg.xpOrbT2S1Max) return (2, 1);
        if (value <= cfg.xpOrbT2S2Max) return (2, 2);
        if (value <= cfg.xpOrbT2S3Max) return (2, 3);
        if (value <= cfg.xpOrbT3S1Max) return (3, 1);
        if (value <= cfg.xpOrbT3S2Max) return (3, 2);
        return (3, 3);
    }

    /// <summary>
    /// Scale per tier — reads sphere radius from GameBalanceConfig
    /// (xpOrbTier1Scale etc.).
    /// </summary>
    private static float GetXPTierScale(int tier)
    {
        var cfg = GameBalanceConfig.Instance;
        // Fallback in case Instance is null (test env).
        if (cfg == null) return 0.11f;
        switch (tier)
        {
            case 1: return cfg.xpOrbTier1Scale;
            case 2: return cfg.xpOrbTier2Scale;
            case 3: return cfg.xpOrbTier3Scale;
            default: return cfg.xpOrbTier1Scale;
        }
    }

    /// <summary>
    /// Tier base colour (blue → purple → bright purple) so the drop looks
    /// intentional rather than sliding up through unrelated hues.
    /// </summary>
    private static Color GetXPTierColor(int tier)
    {
        switch (tier)
        {
            case 1:  return new Color(0.30f, 0.50f, 0.95f); // royal blue
            case 2:  return new Color(0.55f, 0.30f, 1.00f); // violet
            case 3:  return new Color(0.85f, 0.25f, 1.00f); // magenta-violet
            default: return new Color(0.30f, 0.50f, 0.95f);
        }
    }

    private static Mesh GetCachedXPMesh(int tier)
    {
        return DropMeshHelper.GetBuiltinSphere();
    }

    private void ApplyTierStageVisual()
    {
        // Skipped until BuildOrbVisual has created the child sphere; BuildOrbVisual calls this
        // again at its end.
        if (orbMeshTransform == null || orbRenderer == null) return;

        var (tier, stage) = GetXPTierAndStage(xpValue);
        currentTier = tier;
        currentStage = stage;
        currentTierBaseColor = GetXPTierColor(tier);

        var mf = orbMeshTransform.GetComponent<MeshFilter>();
        if (mf != null)
        {
            var mesh = GetCachedXPMesh(tier);
            if (mf.sharedMesh != mesh)
                mf.sharedMesh = mesh;
        }

        float tierScale = GetXPTierScale(tier);
        baseScale = tierScale;
        // The primitive sphere has diameter 1, so the scale is doubled to make tierScale act as
        // the radius.
        orbMeshTransform.localScale = Vector3.one * (tierScale * 2f);

        orbColor = currentTierBaseColor * DropMeshHelper.GetStageEmission(stage);
        MaterialHelper.SetBaseColor(orbRenderer, orbColor);
        MaterialHelper.SetFloat(orbRenderer, "_ShineIntensity", tier == 3 ? 1f : 0f);
        // Resetting the cache forces the next Update to write brightness for the new tier.
        lastAppliedBright = float.MinValue;
    }

    /// <summary>Re-applies visuals after xpValue changes.</summary>
    private void RefreshVisual()
    {
        ApplyTierStageVisual();
    }

    /// <summary>Reinitializes a pooled orb with new values.</summary>
    public void ReinitFromPool(Vector3 position, int value)
    {
        xpValue = value;
        // Floor of 1 keeps the value logged with the pickup at a positive figure even when the orb
        // spawns with 0 or less.
        rawValueAtSpawn = Mathf.Max(1, value);
        // Spawns half a unit above the drop point so the bounce arc starts above the resting
        // height.
        transform.position = position + Vector3.up * 0.5f;
        isCollected = false;
        isMagneting = false;
        hasLanded = false;
        spawnTime = Time.time;
        isReservedForCombiner = false;
        isInCombinerSuction = false;
        vibrationEndTime = 0f;
        // Set far in the past so GetGrowPulseMultiplier returns 1 until PulseOnGrow is called.
        growPulseTime = -999f;
        mergeCount = 0;

        AcquirePlayer();

        var bal = GameBalanceConfig.Instance;
        float bounceForce = bal != null ? bal.xpOrbSpawnBounceForce : 3.5f;
        // Upward speed is drawn between 2 and bounceForce; if the config sets bounceForce below 2,
        // Range returns values between the two bounds.
        spawnVelocity = new Vector3(
            UnityEngine.Random.Range(-2f, 2f),
            UnityEngine.Random.Range(2f, bounceForce),
            UnityEngine.Random.Range(-2f, 2f)
        );

        RefreshVisual();

        // Per-instance shine phase so many orbs don't pulse in unison.
        if (orbRenderer != null)
            MaterialHelper.SetFloat(orbRenderer, "_ShinePhaseOffset", UnityEngine.Random.value);
    }

    public void OnPoolSpawn()
    {
        spawnTime = Time.time;
    }

    public void OnPoolReturn()
    {
        // Marking the orb collected stops Update and the trigger from acting while it sits in the
        // pool.
        isCollected = true;
    }

    private void Update()
    {
        // Collected or pooled orbs skip all motion and magnet logic.
        if (isCollected) return;

        // Suspended during combiner suction
        if (isInCombinerSuction) return;

        // Cache the config once at function entry and reuse the reference
        // for the rest of the frame.
        var bal = GameBalanceConfig.Instance;
        float spinSpeed = bal != null ? bal.xpOrbSpinSpeed : 200f;
        float bobSpeed = bal != null ? bal.xpOrbBobSpeed : 3f;
        float bobHeight = bal != null ? bal.xpOrbBobHeight : 0.2f;

        // Stage motion: higher stages bob faster.
        float stageMotion = DropMeshHelper.GetStageMotion(currentStage);
        float stageBobSpeed = bobSpeed * stageMotion;

        if (!hasLanded)
        {
            // Spawn bounce physics with gravity
            spawnVelocity.y -= 9.81f * Time.deltaTime;
            transform.position += spawnVelocity * Time.deltaTime;

            // Check if landed — use pickupRestHeight floor (mesh origin = orb centre)
            float orbResting = GameBalanceConfig.Instance != null
                ? GameBalanceConfig.Instance.pickupRestHeight : 0.55f;
            // Landing is a height test against pickupRestHeight, not a collision, so every drop
            // settles at the same height whatever the ground geometry.
            if (transform.position.y <= orbResting)
            {
                // Snap to resting height to prevent bouncing through floor
                Vector3 pos = transform.position;
                pos.y = orbResting;
                transform.position = pos;
                hasLanded = true;
                landTime = Time.time;
                // The bob anchor is taken at the landing point; the idle bob oscillates around it.
                basePosition = pos;
            }
        }
        else if (!isMagneting)
        {
            // Base idle-bob around the landing anchor.
            float bobOffset = Mathf.Sin((Time.time - landTime) * stageBobSpeed) * bobHeight;
            Vector3 vibJitter = GetVibrationJitter();

            // Per-orb stage motion lives on top of the base jitter so the
            // stacked look isn't perfectly synchronised.
            Vector3 stageJitter = DropMeshHelper.GetStageJitterOffset(currentStage, GetInstanceID());
            transform.position = basePosition + Vector3.up * bobOffset + vibJitter + stageJitter;
        }

        // Grow pulse: injected scale multiplier on top of tier scale
        if (orbMeshTransform != null)
        {
            float tierScale = GetXPTierScale(currentTier);
            float pulse = GetGrowPulseMultiplier();
            float concScale = GetConcentrationScaleMultiplier();
            orbMeshTransform.localScale = Vector3.one * (tierScale * 2f * pulse * concScale);
        }

        // Per-orb brightness: stage-based emission + landTime-anchored flash.
        if (orbRenderer != null)
        {
            float stageEmission = DropMeshHelper.GetStageEmission(currentStage);
            float flash = DropMeshHelper.GetStageFlashMultiplier(currentStage, landTime);

            // Concentration drives the XP pickup value, so the max-level
            // flash marks the concentration cap.
            int maxLevel = bal != null ? bal.combineMaxGrowths : 5;
            float maxMult = DropMeshHelper.GetMaxMultFlashMultiplier(GetConcentrationLevel(), maxLevel);

            float brightness = stageEmission * flash * maxMult;
            // Only writes to the renderer when brightness moves more than 0.004, which skips
            // per-frame material property updates while the value holds steady.
            if (Mathf.Abs(brightness - lastAppliedBright) > 0.004f)
            {
                lastAppliedBright = brightness;
                // Color + emission in one call so the shared drop-shine
                // material is never mutated.
                MaterialHelper.SetBaseAndEmission(orbRenderer, currentTierBaseColor, currentTierBaseColor * brightness);
            }
        }

        // Suppress all magnet behavior while reserved for combiner
        if (isReservedForCombiner) return;

        bool wasMagneting = false;
        // The magnet only pulls once the orb has landed, so mid-bounce drops finish their arc
        // first.
        if (playerTransform != null && hasLanded && !TutorialRunController.AutoCollectSuppressed)
        {
            float magnetRange = bal != null ? bal.xpOrbMagnetRange : 4f;
            float magnetSpeed = bal != null ? bal.xpOrbMagnetSpeed : 14f;
            float collectRange = bal != null ? bal.xpOrbCollectRange : 0.6f;

            // Apply perk pickup range multiplier
            float effectiveMagnetRange = magnetRange;
            if (PerkManager.Instance != null)
                effectiveMagnetRange *= PerkManager.Instance.GetPickupRangeMultiplier();

            float distance = Vector3.Distance(transform.position, playerTransform.position);
            if (distance < effectiveMagnetRange)
            {
                wasMagneting = true;
                // Move toward player; collect once within collect range.
                if (MagnetMover.Step(transform, playerTransform.position, effectiveMagnetRange, magnetSpeed) < collectRange)
                    CollectOrb();
            }
        }

        // Reset base position when stopping magnet so bob continues from current height
        if (isMagneting && !wasMagneting)
        {
            basePosition = new Vector3(transform.position.x, basePosition.y, transform.position.z);
            landTime = Time.time;
        }
        isMagneting = wasMagneting;
    }

    /// <summary>
    /// Awards XP and returns the orb to the pool. Called on magnet, proximity,
    /// or tap claim. The awarded value includes the concentration bonus.
    /// </summary>
    private void CollectOrb()
    {
        // Latch makes collection run once: the trigger, the magnet step and tap can all fire in
        // the same frame, and a second pass would award XP twice and return the orb to the pool
        // twice.
        if (isCollected) return;
        isCollected = true;

        int collected = ComputeConcentratedValue();

        // Multiply by perk-based XP pickup value multiplier
        var perkManager = PerkManager.Instance;
        float xpValueMult = perkManager != null ? perkManager.GetXPPickupValueMultiplier() : 1f;
        // Floor of 1 keeps every pickup worth something even if the perk multiplier rounds it
        // down, e.g. 1 XP times 0.4 rounds to 0 and is raised back to 1.
        collected = Mathf.Max(1, Mathf.RoundToInt(collected * xpValueMult));

        if (ExperienceSystem.Instance != null)
            ExperienceSystem.Instance.GainXP(collected);
        if (RunLedger.Instance != null)
        {
            int ledgerWave = WaveManager.Instance != null ? WaveManager.Instance.CurrentWave : 0;
            RunLedger.Instance.LogXpDrop(ledgerWave, collected, "orb_pickup", mergeCount, IsStationary, xpValueMult, rawValueAtSpawn);
        }

        SFXManager.Instance?.PlayPickup(SFXType.XPPickup, 0.35f);

        if (PoolManager.Instance != null)
            PoolManager.Instance.ReturnXPOrb(gameObject);
        else
            Destroy(gameObject);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (isCollected) return;
        // Suppress trigger collection while reserved for combiner
        if (isReservedForCombiner) return;
        if (other.CompareTag("Player") && !TutorialRunController.AutoCollectSuppressed)
            CollectOrb();
    }

    /// <summary>Public entry point for tap-to-claim: safe no-op if already collected.</summary>
    public void CollectByTap()
    {
        CollectOrb();
    }

    /// <summary>Re-sets XP value after construction (e.g. WaveManager overrides grade-based value).</summary>
    public void SetXPValue(int value)
    {
        xpValue = value;
        // Before the visual is built there is nothing to refresh; BuildOrbVisual applies the
        // current value later.
        if (visualBuilt) RefreshVisual();
    }

    /// <summary>Returns the current XP value — used by WaveManager to read pooled orb state.</summary>
    public int GetXPValue()
    {
        return xpValue;
    }

    /// <summary>
    /// Concentration tier: how many times this orb has grown (0–combineMaxGrowths).
    /// </summary>
    public int GetConcentrationLevel()
    {
        var bal = GameBalanceConfig.Instance;
        int max = bal != null ? bal.combineMaxGrowths : 5;
        // Clamped so merges beyond the cap add no further bonus, scale or flash.
        return Mathf.Clamp(mergeCount, 0, max);
    }

    /// <summary>
    /// XP value with the per-level concentration bonus applied; the raw value
    /// when no balance config is available.
    /// </summary>
    private int ComputeConcentratedValue()
    {
        var bal = GameBalanceConfig.Instance;
        if (bal == null) return xpValue;
        int level = GetConcentrationLevel();
        // Linear bonus per merge level; e.g. xpValue 10, level 3, bonus per level 0.2 gives 10 *
        // 1.6 = 16.
        float bonus = 1f + level * bal.concentrationBonusPerLevel;
        return Mathf.Max(1, Mathf.RoundToInt(xpValue * bonus));
    }

    private float GetConcentrationScaleMultiplier()
    {
        var bal = GameBalanceConfig.Instance;
        if (bal == null) return 1f;
        // Guards against dividing by zero when concentrationMaxLevel is set to 0 or below.
        int maxLevel = Mathf.Max(1, bal.concentrationMaxLevel);
        // The concentration level is capped by combineMaxGrowths but divided by
        // concentrationMaxLevel, so t exceeds 1 when the first is larger than the second.
        float t = (float)GetConcentrationLevel() / maxLevel;
        return 1f + t * bal.concentrationVisualScaleMax;
    }

    /// <summary>
    /// Proximity gate: true once the orb has landed, stopped magneting,
    /// and is neither collected nor reserved for the combiner.
    /// </summary>
    public bool IsCombinable()
    {
        return hasLanded && !isMagneting && !isCollected && !isReservedForCombiner;
    }

    /// <summary>Called by CombinerZone to push orb along suction arc</summary>
    public void SetSpawnVelocity(Vector3 v)
    {
        // Clearing hasLanded hands the orb back to the bounce integrator, which carries it along
        // the arc until it lands again.
        spawnVelocity = v;
        hasLanded = false;
    }

    /// <summary>Public accessor for the orb's spawn time.</summary>
    public float GetSpawnTime() => spawnTime;

    /// <summary>Sets the spawn time.</summary>
    public void SetSpawnTime(float t) => spawnTime = t;

    /// <summary>Returns a small oscillating jitter offset while vibration is active.</summary>
    private Vector3 GetVibrationJitter()
    {
        // Jitter is freshly random every frame, giving a shake rather than a smooth wobble.
        if (Time.time >= vibrationEndTime) return Vector3.zero;
        var bal = GameBalanceConfig.Instance;
        float amp = bal != null ? bal.dropVibrationJitterAmplitude : 0.11f;
        return new Vector3(
            (UnityEngine.Random.value - 0.5f) * 2f * amp,
            (UnityEngine.Random.value - 0.5f) * amp * 0.5f,
            (UnityEngine.Random.value - 0.5f) * 2f * amp);
    }

    /// <summary>Returns a scale multiplier during the grow pulse window, 1.0 otherwise.</summary>
    private float GetGrowPulseMultiplier()
    {
        var bal = GameBalanceConfig.Instance;
        float duration = bal != null ? bal.dropGrowPulseDuration : 0.25f;
        float amount = bal != null ? bal.dropGrowPulseScaleAmount : 0.30f;
        float elapsed = Time.time - growPulseTime;
        // A negative elapsed time (the clock behind the pulse start) also yields a neutral
        // multiplier of 1.
        if (elapsed < 0f || elapsed >= duration) return 1f;
        float t = elapsed / duration;
        // Sine arc: 0 -> peak at t=0.5 -> back to 0 at t=1
        return 1f + Mathf.Sin(t * Mathf.PI) * amount;
    }

    /// <summary>Starts vibration state for the specified duration (seconds).</summary>
    public void StartVibrating(float duration)
    {
        vibrationEndTime = Time.time + duration;
    }

    /// <summary>Starts the growth pulse animation — called by OrbCombiner on grow.</summary>
    public void PulseOnGrow()
    {
        growPulseTime = Time.time;
    }

    /// <summary>Increments the merge count after an arrival-grow.</summary>
    public void IncrementMergeCount()
    {
        mergeCount++;
    }

    /// <summary>Marks this orb as belonging to a suction cluster.</summary>
    public void SetReservedForCombiner(bool on)
    {
        isReservedForCombiner = on;
    }

    /// <summary>Marks this orb as in a suction cluster.</summary>
    public void SetInCombinerSuction(bool on)
    {
        isInCombinerSuction = on;
    }

    /// <summary>
    /// Returns the orb to the pool without awarding XP and without
    /// invoking ExperienceSystem.GainXP(). Used by the Combiner arrival
    /// path — the Combiner's job is to merge orbs visually, not to mint
    /// fresh XP.
    ///
    /// The `isCollected` latch is set before handing off to PoolManager
    /// so the orb is known to have left the cluster.
    /// </summary>
    public void DespawnFromCombiner()
    {
        // Same latch as CollectOrb, so a combiner despawn and a player pickup cannot both return
        // this orb.
        if (isCollected) return;
        // No XP is awarded on this path; the merged value lives on in the orb that grew.
        isCollected = true;
        // Flags are cleared here so a pooled orb is not reused still marked as suspended or
        // reserved.
        isReservedForCombiner = false;
        isInCombinerSuction = false;

        if (PoolManager.Instance != null)
            PoolManager.Instance.ReturnXPOrb(gameObject);
        else
            Destroy(gameObject);
    }
}
