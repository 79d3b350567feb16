using UnityEngine;

/// <summary>
/// Monster Core pickup: the gold coin enemies and portals drop, worth a number of cores.
///
/// It behaves like XPOrb: it bounces out of the kill, settles and bobs, spins, is pulled in by
/// the player's magnet (Golden Mana Pouch widens it) and banks its value with ResourceManager
/// on pickup. DropCombiner merges resting coins into fewer, bigger ones; a coin that has
/// merged often enough becomes stationary and pays a concentration bonus.
/// </summary>
public class MonsterCore : MonoBehaviour, IPoolable
{
    /// <summary>
    /// Live coins, for the combiner and the tutorial. Membership follows the enabled state, so
    /// pooled (inactive) coins drop out on their own.
    /// </summary>
    public static readonly System.Collections.Generic.List<MonsterCore> ActiveCoins = new System.Collections.Generic.List<MonsterCore>();
    private static readonly System.Collections.Generic.HashSet<MonsterCore> activeCoinsSet = new System.Collections.Generic.HashSet<MonsterCore>();

    private static readonly Color CoreColor = new Color(1f, 0.78f, 0.22f);

    [SerializeField] private int coreValue = 1;

    private Transform playerTransform;
    private Vector3 basePosition;
    private bool isCollected;
    private bool isMagneting;
    private Renderer coreRenderer;
    private Transform coreMeshTransform;
    private float spawnTime;
    private Vector3 spawnVelocity;
    private bool hasLanded;
    private float landTime;
    private bool visualBuilt;
    private float lastAppliedBright = float.MinValue;

    // Combiner state
    private bool isReservedForCombiner;
    private bool isInCombinerSuction;
    private int mergeCount;

    // Drop juice state
    private float growPulseTime = -999f;
    private float vibrationEndTime;

    public bool IsStationary
    {
        get
        {
            var cfg = GameBalanceConfig.Instance;
            int concThreshold = cfg != null ? cfg.combineMergesBeforeStationary : 2;
            return mergeCount >= concThreshold;
        }
    }

    private void OnEnable()
    {
        if (activeCoinsSet.Add(this))
            ActiveCoins.Add(this);
    }

    private void OnDisable()
    {
        if (activeCoinsSet.Remove(this))
            ActiveCoins.Remove(this);
    }

    private void Awake()
    {
        AcquirePlayer();
    }

    private void Start()
    {
        // An unpooled coin (no PoolManager) builds itself here and falls from where it was put.
        if (!visualBuilt) BuildVisualAndLayer();
    }

    private void AcquirePlayer()
    {
        playerTransform = PlayerLocator.Get();
    }

    public void BuildVisualAndLayer()
    {
        if (visualBuilt) return;

        GameObject meshObj = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        meshObj.name = "CoreMesh";
        meshObj.transform.SetParent(transform, false);
        meshObj.transform.localPosition = Vector3.zero;
        // Stood on its edge so the spin about Y shows the face and the rim in turn.
        meshObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        coreMeshTransform = meshObj.transform;

        Collider meshCollider = meshObj.GetComponent<Collider>();
        // Only the root trigger collects, at the configured radius.
        if (meshCollider != null) Destroy(meshCollider);

        coreRenderer = meshObj.GetComponent<Renderer>();
        if (coreRenderer != null)
            coreRenderer.sharedMaterial = DropMeshHelper.GetSharedDropShineMaterial();

        SphereCollider trigger = GetComponent<SphereCollider>();
        if (trigger == null) trigger = gameObject.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        var bal = GameBalanceConfig.Instance;
        trigger.radius = bal != null ? bal.coreCollectRange : 0.5f;

        visualBuilt = true;
        UIHelper.SetLayerRecursive(gameObject, LayerMask.NameToLayer("Pickups"));
        ApplyValueVisual();
    }

    /// <summary>Coin size grows a step per doubling of its value above the base amount.</summary>
    private float GetValueScale()
    {
        var bal = GameBalanceConfig.Instance;
        float radius = bal != null ? bal.coreRadius : 0.11f;
        float perDouble = bal != null ? bal.coreScalePerDouble : 0.1f;
        int baseAmount = bal != null ? Mathf.Max(1, bal.coreScaleBaseAmount) : 1;
        float doublings = coreValue > baseAmount ? Mathf.Log((float)coreValue / baseAmount, 2f) : 0f;
        return radius * (1f + perDouble * doublings);
    }

    private void ApplyValueVisual()
    {
        if (coreMeshTransform == null) return;
        var bal = GameBalanceConfig.Instance;
        float thickness = bal != null ? bal.coreThickness : 0.014f;
        float radius = GetValueScale();
        // The primitive cylinder is 1 wide and 2 tall.
        coreMeshTransform.localScale = new Vector3(radius * 2f, thickness * 0.5f, radius * 2f);
        if (coreRenderer != null)
        {
            MaterialHelper.SetBaseColor(coreRenderer, CoreColor);
            MaterialHelper.SetFloat(coreRenderer, "_ShineIntensity", 1f);
        }
        lastAppliedBright = float.MinValue;
    }

    /// <summary>Reinitializes a pooled coin with a new value at a drop point.</summary>
    public void ReinitFromPool(Vector3 position, int value)
    {
        coreValue = Mathf.Max(1, value);
        transform.position = position + Vector3.up * 0.5f;
        isCollected = false;
        isMagneting = false;
        hasLanded = false;
        spawnTime = Time.time;
        isReservedForCombiner = false;
        isInCombinerSuction = false;
        vibrationEndTime = 0f;
        growPulseTime = -999f;
        mergeCount = 0;

        AcquirePlayer();

        var bal = GameBalanceConfig.Instance;
        float bounceForce = bal != null ? bal.coreSpawnBounceForce : 5f;
        spawnVelocity = new Vector3(
            Random.Range(-2f, 2f),
            Random.Range(2f, bounceForce),
            Random.Range(-2f, 2f));

        ApplyValueVisual();
        if (coreRenderer != null)
            MaterialHelper.SetFloat(coreRenderer, "_ShinePhaseOffset", Random.value);
    }

    public void OnPoolSpawn()
    {
        spawnTime = Time.time;
    }

    public void OnPoolReturn()
    {
        isCollected = true;
    }

    private void Update()
    {
        if (isCollected) return;
        if (isInCombinerSuction) return;

        var bal = GameBalanceConfig.Instance;
        float spinSpeed = bal != null ? bal.coreSpinSpeed : 200f;
        float bobSpeed = bal != null ? bal.coreBobSpeed : 2f;
        float bobHeight = bal != null ? bal.coreBobHeight : 0.1f;

        if (!hasLanded)
        {
            spawnVelocity.y -= 9.81f * Time.deltaTime;
            transform.position += spawnVelocity * Time.deltaTime;

            float resting = bal != null ? bal.pickupRestHeight : 0.55f;
            if (transform.position.y <= resting)
            {
                Vector3 pos = transform.position;
                pos.y = resting;
                transform.position = pos;
                hasLanded = true;
                landTime = Time.time;
                basePosition = pos;
            }
        }
        else if (!isMagneting)
        {
            float bobOffset = Mathf.Sin((Time.time - landTime) * bobSpeed * Mathf.PI * 2f) * bobHeight;
            transform.position = basePosition + Vector3.up * bobOffset + GetVibrationJitter();
        }

        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);

        if (coreMeshTransform != null)
        {
            float radius = GetValueScale();
            float thickness = bal != null ? bal.coreThickness : 0.014f;
            float grow = GetGrowPulseMultiplier() * GetConcentrationScaleMultiplier();
            coreMeshTransform.localScale = new Vector3(radius * 2f * grow, thickness * 0.5f * grow, radius * 2f * grow);
        }

        if (coreRenderer != null)
        {
            int maxLevel = bal != null ? bal.combineMaxGrowths : 5;
            // The max-level flash marks a coin at its concentration cap.
            float brightness = DropMeshHelper.GetMaxMultFlashMultiplier(GetConcentrationLevel(), maxLevel);
            if (Mathf.Abs(brightness - lastAppliedBright) > 0.004f)
            {
                lastAppliedBright = brightness;
                MaterialHelper.SetBaseAndEmission(coreRenderer, CoreColor, CoreColor * brightness);
            }
        }

        if (isReservedForCombiner) return;

        bool wasMagneting = false;
        if (playerTransform != null && hasLanded && !TutorialRunController.AutoCollectSuppressed)
        {
            float magnetRange = bal != null ? bal.coreMagnetRange : 3.5f;
            float magnetSpeed = bal != null ? bal.coreMagnetSpeed : 36f;
            float collectRange = bal != null ? bal.coreCollectRange : 0.5f;

            // Golden Mana Pouch widens the pull.
            float effectiveMagnetRange = magnetRange;
            if (PerkManager.Instance != null)
                effectiveMagnetRange *= PerkManager.Instance.GetCorePickupRangeMultiplier();

            float distance = Vector3.Distance(transform.position, playerTransform.position);
            if (distance < effectiveMagnetRange)
            {
                wasMagneting = true;
                if (MagnetMover.Step(transform, playerTransform.position, effectiveMagnetRange, magnetSpeed) < collectRange)
                    CollectCore();
            }
        }

        if (isMagneting && !wasMagneting)
        {
            basePosition = new Vector3(transform.position.x, basePosition.y, transform.position.z);
            landTime = Time.time;
        }
        isMagneting = wasMagneting;
    }

    /// <summary>Banks the coin's value (with concentration and pouch bonuses) and pools it.</summary>
    private void CollectCore()
    {
        if (isCollected) return;
        isCollected = true;

        int collected = ComputeConcentratedValue();
        PerkManager perks = PerkManager.Instance;
        float valueMult = perks != null ? perks.GetCoreDropValueMultiplier() : 1f;
        collected = Mathf.Max(1, Mathf.RoundToInt(collected * valueMult));

        if (ResourceManager.Instance != null)
            ResourceManager.Instance.AddCores(collected);
        DamageNumbers.SpawnCorePickup(transform.position, collected);
        SFXManager.Instance?.PlayPickup(SFXType.CorePickup, 0.35f);

        if (PoolManager.Instance != null)
            PoolManager.Instance.ReturnMonsterCore(gameObject);
        else
            Destroy(gameObject);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (isCollected || isReservedForCombiner) return;
        if (other.CompareTag("Player") && !TutorialRunController.AutoCollectSuppressed)
            CollectCore();
    }

    /// <summary>Tap-to-claim entry point; a no-op once collected.</summary>
    public void CollectByTap()
    {
        CollectCore();
    }

    public void SetCoreValue(int value)
    {
        coreValue = Mathf.Max(1, value);
        if (visualBuilt) ApplyValueVisual();
    }

    public int GetCoreValue()
    {
        return coreValue;
    }

    /// <summary>Raw value of every coin still lying in the world, for the extract carry-over.</summary>
    public static int TotalActiveGroundValue()
    {
        int total = 0;
        for (int i = 0; i < ActiveCoins.Count; i++)
        {
            MonsterCore coin = ActiveCoins[i];
            if (coin == null || coin.isCollected) continue;
            total += coin.coreValue;
        }
        return total;
    }

    public int GetConcentrationLevel()
    {
        var bal = GameBalanceConfig.Instance;
        int max = bal != null ? bal.combineMaxGrowths : 5;
        return Mathf.Clamp(mergeCount, 0, max);
    }

    private int ComputeConcentratedValue()
    {
        var bal = GameBalanceConfig.Instance;
        if (bal == null) return coreValue;
        float bonus = 1f + GetConcentrationLevel() * bal.concentrationBonusPerLevel;
        return Mathf.Max(1, Mathf.RoundToInt(coreValue * bonus));
    }

    private float GetConcentrationScaleMultiplier()
    {
        var bal = GameBalanceConfig.Instance;
        if (bal == null) return 1f;
        int maxLevel = Mathf.Max(1, bal.concentrationMaxLevel);
        float t = (float)GetConcentrationLevel() / maxLevel;
        return 1f + t * bal.concentrationVisualScaleMax;
    }

    /// <summary>Landed, resting, and neither collected nor held by the combiner.</summary>
    public bool IsCombinable()
    {
        return hasLanded && !isMagneting && !isCollected && !isReservedForCombiner;
    }

    /// <summary>Throws the coin along an arc; it lands again through the bounce path.</summary>
    public void SetSpawnVelocity(Vector3 v)
    {
        spawnVelocity = v;
        hasLanded = false;
    }

    public float GetSpawnTime() => spawnTime;

    public void SetSpawnTime(float t) => spawnTime = t;

    private Vector3 GetVibrationJitter()
    {
        if (Time.time >= vibrationEndTime) return Vector3.zero;
        var bal = GameBalanceConfig.Instance;
        float amp = bal != null ? bal.dropVibrationJitterAmplitude : 0.11f;
        return new Vector3(
            (Random.value - 0.5f) * 2f * amp,
            (Random.value - 0.5f) * amp * 0.5f,
            (Random.value - 0.5f) * 2f * amp);
    }

    private float GetGrowPulseMultiplier()
    {
        var bal = GameBalanceConfig.Instance;
        float duration = bal != null ? bal.dropGrowPulseDuration : 0.25f;
        float amount = bal != null ? bal.dropGrowPulseScaleAmount : 0.30f;
        float elapsed = Time.time - growPulseTime;
        if (elapsed < 0f || elapsed >= duration) return 1f;
        return 1f + Mathf.Sin(elapsed / duration * Mathf.PI) * amount;
    }

    public void StartVibrating(float duration)
    {
        vibrationEndTime = Time.time + duration;
    }

    public void PulseOnGrow()
    {
        growPulseTime = Time.time;
    }

    public void IncrementMergeCount()
    {
        mergeCount++;
    }

    public void SetReservedForCombiner(bool on)
    {
        isReservedForCombiner = on;
    }

    public void SetInCombinerSuction(bool on)
    {
        isInCombinerSuction = on;
    }

    /// <summary>
    /// Pools the coin without banking it: the combiner's arrival path, where its value already
    /// lives on in the coin that grew.
    /// </summary>
    public void DespawnFromCombiner()
    {
        if (isCollected) return;
        isCollected = true;
        isReservedForCombiner = false;
        isInCombinerSuction = false;

        if (PoolManager.Instance != null)
            PoolManager.Instance.ReturnMonsterCore(gameObject);
        else
            Destroy(gameObject);
    }
}
