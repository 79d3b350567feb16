/*
 * Keeps the tree's health and reports every change. Hits and drains both pass through ApplyDamage,
 * which clamps health to a floor, raises OnHealthChanged, and raises OnTreeDeath only once per
 * life (deathRaised); hits also pass a cooldown, drains do not. Heals pass through ApplyHeal,
 * which applies the perk multiplier and caps at maxHealth. Drain and ring-heal amounts pile up in
 * the pending fields, and Update shows them as one number every NumberBatchSeconds.
 * GameBalanceConfig values override the serialized fallbacks, and the two reset methods rearm
 * everything through SetFresh.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The Great Tree the waves besiege. Holds its health, takes hits (with a short invulnerable
/// gap between them) and continuous drains, heals while the player stands in its light-ring,
/// and raises OnTreeDeath when it falls, which ends the run.
/// </summary>
public class TreeHealth : MonoBehaviour, IDamageable
{
    /// <summary>
    /// Set in Awake. A second TreeHealth destroys only its own component, not its GameObject.
    /// </summary>
    public static TreeHealth Instance { get; private set; }

    [Header("Fallbacks (GameBalanceConfig wins when present)")]
    [SerializeField] private float startingHealth = 500f;
    [SerializeField] private float maxHealthCap = 500f;
    [SerializeField] private float damageCooldown = 0.5f;
    [SerializeField] private float healingRange = 19.85f;

    [Header("Light-ring heal")]
    [Tooltip("HP per second the tree regains while the player stands inside its ring. Vitality Stone multiplies it.")]
    [SerializeField] private float ringHealPerSecond = 5f;

    [Header("Trunk")]
    [Tooltip("Trunk collider enemies are kept outside of. Found on the tree when left empty.")]
    [SerializeField] private Collider barkCollider;
    [Tooltip("Trunk radius used when there is no collider to measure.")]
    [SerializeField] private float barkRadius = 3f;
    [SerializeField] private float numberHeight = 4f;

    [Header("Silhouette")]
    [SerializeField] private Material silhouetteMaterial;

    [Header("Pulse")]
    [SerializeField] private Color pulseColor = new Color(1f, 0.85f, 0.35f, 0.55f);

    private float currentHealth;
    private float maxHealth;
    private bool deathRaised;
    /// <summary>
    /// Starts far in the past so the first hit is never blocked by the cooldown: -999 + 0.5 is
    /// still below Time.time at start.
    /// </summary>
    private float lastDamageTime = -999f;

    // Drains and ring heals arrive in per-frame slivers; their numbers are shown in batches.
    private const float NumberBatchSeconds = 0.5f;
    /// <summary>
    /// Totals not yet shown. FlushNumbers shows each one only once it reaches 1 HP, so smaller
    /// remainders carry over to the next batch.
    /// </summary>
    private float pendingDrainNumber;
    private float pendingHealNumber;
    private float nextNumberFlush;

    private const float PulseSeconds = 0.6f;
    private const float PulseGapSeconds = 0.2f;

    public event Action OnTreeDeath;
    public event Action<float, float> OnHealthChanged;

    public Collider BarkCollider => barkCollider;
    public Material SilhouetteMaterial => silhouetteMaterial;

    /// <summary>
    /// Capsule and sphere colliders give their radius times the larger horizontal world scale:
    /// radius 0.5 at scale (6, 10, 4) gives 3. Any other collider uses the larger horizontal
    /// half-size of its world-aligned bounds.
    /// </summary>
    public float BarkRadius
    {
        get
        {
            if (barkCollider == null) return barkRadius;
            Vector3 s = barkCollider.transform.lossyScale;
            float flatScale = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            if (barkCollider is CapsuleCollider capsule) return capsule.radius * flatScale;
            if (barkCollider is SphereCollider sphere) return sphere.radius * flatScale;
            Vector3 extents = barkCollider.bounds.extents;
            return Mathf.Max(extents.x, extents.z);
        }
    }

    bool IDamageable.IsAlive => IsAlive();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;

        // Looks on this object first, then on its children; without a collider BarkRadius falls
        // back to the serialized value.
        if (barkCollider == null) barkCollider = GetComponent<Collider>();
        if (barkCollider == null) barkCollider = GetComponentInChildren<Collider>();

        maxHealth = ConfiguredMaxHealth();
        // Starting health never exceeds the cap: starting 600 with max 500 gives 500.
        currentHealth = Mathf.Min(ConfiguredStartingHealth(), maxHealth);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        if (IsAlive() && IsPlayerInHealingRange() && currentHealth < maxHealth)
        {
            // A tutorial run heals only inside its heal lesson.
            if (!TutorialRunController.IsActive || TutorialRunController.TreeHealAllowed)
            {
                // ApplyHeal returns what was actually gained after the multiplier and the cap, so
                // the queued number matches the real change.
                pendingHealNumber += ApplyHeal(ringHealPerSecond * Time.deltaTime);
            }
        }

        if (Time.time >= nextNumberFlush)
        {
            // Rescheduled before flushing, so a batch goes out at most every 0.5 s of game time,
            // whether or not anything is pending.
            nextNumberFlush = Time.time + NumberBatchSeconds;
            FlushNumbers();
        }
    }

    // ── Queries ──

    public float GetCurrentHealth() => currentHealth;
    public float GetMaxHealth() => maxHealth;
    public float GetHealthPercentage() => maxHealth > 0f ? currentHealth / maxHealth : 0f;
    public bool IsAlive() => currentHealth > 0f;

    public bool CanAcceptHealing()
    {
        return IsAlive() && currentHealth < maxHealth;
    }

    public float GetHealingRange()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? cfg.treeRingRadius : healingRange;
    }

    public bool IsPlayerInHealingRange()
    {
        // Falls back to PlayerLocator when the controller singleton is absent; with neither, the
        // player counts as outside the ring.
        Transform player = PlayerController3D.Instance != null ? PlayerController3D.Instance.transform : PlayerLocator.Get();
        if (player == null) return false;
        Vector3 d = player.position - transform.position;
        d.y = 0f;
        float r = GetHealingRange();
        // Compared on the ground plane, using squares to avoid a root: radius 19.85 means squared
        // distance up to about 394.
        return d.sqrMagnitude <= r * r;
    }

    /// <summary>Flat distance from a point to the trunk's surface; 0 at or inside the bark.</summary>
    public float DistanceToBark(Vector3 position)
    {
        Vector3 d = position - transform.position;
        d.y = 0f;
        // A point 5 units away on the flat with a bark radius of 3 gives 2.
        return Mathf.Max(0f, d.magnitude - BarkRadius);
    }

    // ── Damage ──

    public void TakeDamage(float damage)
    {
        // Rejected and protected hits return before lastDamageTime is set, so they do not start a
        // cooldown window.
        if (damage <= 0f || !IsAlive() || IsProtected()) return;
        // With a 0.5 s cooldown, after a hit at 10.0 s nothing lands until 10.5 s.
        if (Time.time < lastDamageTime + ConfiguredDamageCooldown()) return;
        lastDamageTime = Time.time;

        // The tutorial's defend lesson taps the tree a fixed amount per landed hit.
        if (TutorialRunController.IsActive) damage = TutorialRunController.TreeLessonBitePerHit;

        // The tutorial override replaces the amount only after the cooldown check, so the fixed
        // bite still respects the hit gap.
        float dealt = ApplyDamage(damage);
        // Zero when health already sits at the floor; then no number or sound plays.
        if (dealt <= 0f) return;
        DamageNumbers.SpawnTreeDamage(NumberPosition(), dealt, GetInstanceID());
        SFXManager.Instance?.Play(SFXType.WoodHit, 0.5f);
    }

    /// <summary>Continuous loss (a boss tether, a fence of Blockers). No hit cooldown.</summary>
    public void DrainHealth(float amount)
    {
        if (amount <= 0f || !IsAlive() || IsProtected()) return;
        // No number per call; the amount joins the batch shown by FlushNumbers.
        pendingDrainNumber += ApplyDamage(amount);
    }

    private bool IsProtected()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg != null && cfg.treeGodMode) return true;
        // During a tutorial run the tree only loses health inside the defend lesson.
        return TutorialRunController.IsActive && !TutorialRunController.TreeDamageAllowed;
    }

    private float ApplyDamage(float amount)
    {
        // With a floor of 1, health never reaches 0, so OnTreeDeath cannot fire.
        float floor = TutorialRunController.TreeCannotDie ? 1f : 0f;
        float before = currentHealth;
        currentHealth = Mathf.Max(floor, currentHealth - amount);
        float dealt = before - currentHealth;
        // At 1 HP with a floor of 1, any amount gives dealt 0 and raises no event.
        if (dealt <= 0f) return 0f;

        OnHealthChanged?.Invoke(currentHealth, maxHealth);
        if (currentHealth <= 0f && !deathRaised)
        {
            deathRaised = true;
            // Flushes first so the drain that killed the tree still shows its number.
            FlushNumbers();
            OnTreeDeath?.Invoke();
        }
        return dealt;
    }

    // ── Healing ──

    public void Heal(float amount)
    {
        float healed = ApplyHeal(amount);
        if (healed > 0f) DamageNumbers.SpawnTreeHeal(NumberPosition(), healed, GetInstanceID());
    }

    private float ApplyHeal(float amount)
    {
        if (amount <= 0f || !IsAlive()) return 0f;
        // The multiplier is applied before the cap: 5 HP/s over 0.016 s is 0.08, and a 1.5
        // multiplier makes it 0.12.
        if (PerkManager.Instance != null) amount *= PerkManager.Instance.GetTreeHealMultiplier();
        float before = currentHealth;
        currentHealth = Mathf.Min(maxHealth, currentHealth + amount);
        float healed = currentHealth - before;
        if (healed > 0f) OnHealthChanged?.Invoke(currentHealth, maxHealth);
        return healed;
    }

    private void FlushNumbers()
    {
        if (pendingDrainNumber >= 1f)
        {
            DamageNumbers.SpawnTreeDamage(NumberPosition(), pendingDrainNumber, GetInstanceID());
            pendingDrainNumber = 0f;
        }
        if (pendingHealNumber >= 1f)
        {
            DamageNumbers.SpawnTreeHeal(NumberPosition(), pendingHealNumber, GetInstanceID());
            pendingHealNumber = 0f;
        }
    }

    private Vector3 NumberPosition()
    {
        return transform.position + Vector3.up * numberHeight;
    }

    // ── Run start ──

    /// <summary>Full health at the cap: checkpoint restarts and tutorial tours.</summary>
    public void ResetHealth()
    {
        maxHealth = ConfiguredMaxHealth();
        // Refills to the cap, unlike ResetToStartingHealth, which uses the lower configured
        // starting value.
        SetFresh(maxHealth);
    }

    /// <summary>A fresh run's starting health.</summary>
    public void ResetToStartingHealth()
    {
        maxHealth = ConfiguredMaxHealth();
        SetFresh(Mathf.Min(ConfiguredStartingHealth(), maxHealth));
    }

    private void SetFresh(float health)
    {
        currentHealth = health;
        deathRaised = false;
        // Clears the death latch and the cooldown, and drops numbers still pending from the old
        // run.
        lastDamageTime = -999f;
        pendingDrainNumber = 0f;
        pendingHealNumber = 0f;
        // Raised even when health is unchanged, so listeners resync after a reset.
        OnHealthChanged?.Invoke(currentHealth, maxHealth);
    }

    private float ConfiguredMaxHealth()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Floored at 1 so GetHealthPercentage never divides by zero and a fresh tree is alive.
        return Mathf.Max(1f, cfg != null ? cfg.treeMaxHP : maxHealthCap);
    }

    private float ConfiguredStartingHealth()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return Mathf.Max(1f, cfg != null ? cfg.treeStartingHP : startingHealth);
    }

    private float ConfiguredDamageCooldown()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Not clamped; a zero or negative value disables the hit cooldown.
        return cfg != null ? cfg.treeDamageCooldown : damageCooldown;
    }

    // ── Alarm pulse ──

    /// <summary>The "get ready" cue before the first wave: two rings run out from the bark to
    /// the edge of the light-ring.</summary>
    public IEnumerator PulseTwice()
    {
        SFXManager.Instance?.Play(SFXType.BossPhase, 0.5f);
        // Each pulse runs to the end before the gap and the second pulse start.
        yield return StartCoroutine(PulseOnce());
        yield return new WaitForSeconds(PulseGapSeconds);
        SFXManager.Instance?.Play(SFXType.BossPhase, 0.5f);
        yield return StartCoroutine(PulseOnce());
    }

    private IEnumerator PulseOnce()
    {
        GameObject ring = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        ring.name = "TreePulseRing";
        ring.AddComponent<CombatCleanupTag>();
        Collider col = ring.GetComponent<Collider>();
        // The ring is visual only; without its collider it cannot block or be hit.
        if (col != null) Destroy(col);
        Renderer rend = ring.GetComponent<Renderer>();
        if (rend != null)
        {
            Material onTop = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (onTop != null) rend.sharedMaterial = onTop;
        }

        Vector3 center = new Vector3(transform.position.x, 0.06f, transform.position.z);
        float from = BarkRadius;
        // The end radius is at least the bark radius, so the ring never shrinks inward.
        float to = Mathf.Max(from, GetHealingRange());
        float elapsed = 0f;
        // The loop also stops if something else destroys the ring early.
        while (elapsed < PulseSeconds && ring != null)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / PulseSeconds);
            // Ease-out: the ring leaves the trunk fast and settles onto the grass edge.
            float eased = 1f - (1f - t) * (1f - t);
            float radius = Mathf.Lerp(from, to, eased);
            ring.transform.position = center;
            // The cylinder primitive is one unit wide at scale 1, so the scale is the diameter,
            // twice the radius.
            ring.transform.localScale = new Vector3(radius * 2f, 0.02f, radius * 2f);
            if (rend != null)
                MaterialHelper.SetBaseColor(rend, new Color(pulseColor.r, pulseColor.g, pulseColor.b, pulseColor.a * (1f - t)));
            yield return null;
        }
        if (ring != null) Destroy(ring);
    }
}
