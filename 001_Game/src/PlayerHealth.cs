/*
 * Tracks the player's hit points, maps them to a coarse health state and reports every change
 * through the Action events. Awake sets defaults, Start overrides them from GameBalanceConfig and
 * PlayerStats, and Update keeps max HP in step with the stats and applies regeneration. TakeDamage
 * cuts health, starts a timed invulnerability window, plays feedback, awards DEF and VIT XP and
 * calls Die at zero HP. Outside tutorial runs, death sticks until ResetHealth runs. Heal clamps to
 * max HP and batches the floating heal numbers and sound behind a one-second cooldown.
 */
using UnityEngine;
using System.Collections;

public class PlayerHealth : MonoBehaviour
{
    /// <summary>
    /// Static cache for Local, so only the first access (or the first after the cached object is
    /// destroyed) pays for a scene search.
    /// </summary>
    private static PlayerHealth _cachedLocal;
    public static PlayerHealth Local
    {
        get
        {
            // Unity's overloaded null check is also true for a destroyed component, so a stale
            // cache triggers a fresh FindFirstObjectByType.
            if (_cachedLocal == null)
                _cachedLocal = FindFirstObjectByType<PlayerHealth>();
            return _cachedLocal;
        }
    }

    public enum HealthState
    {
        Healthy,
        Damaged,
        Critical,
        Dead
    }
    /// <summary>
    /// Recomputed from HP thresholds by UpdateHealthState each frame, but Die sets Dead at once and
    /// ResetHealth sets Healthy directly, so between frames it can lag behind currentHealth.
    /// </summary>
    public HealthState CurrentState { get; private set; }

    private float maxHealth = 100f;
    private float currentHealth;

    [Header("Visual Feedback")]
    [SerializeField]
    private Renderer playerRenderer;
    [SerializeField]
    private ParticleSystem damageParticles;
    private float lastDamageTime = 0f;
    /// <summary>
    /// Replaced in Start by playerIFrameDuration when a GameBalanceConfig exists.
    /// </summary>
    private float damageInvulnerabilityTime = 0.5f; // Brief invulnerability after hit

    private bool isInvulnerable = false;
    /// <summary>
    /// Game time (Time.time) when isInvulnerable is cleared by Update. It is only ever extended,
    /// never shortened, except by ResetHealth.
    /// </summary>
    private float invulnerableUntil = 0f;
    /// <summary>
    /// Collects fractional VIT XP from regeneration until it reaches at least 1, then the whole
    /// amount is granted at once.
    /// </summary>
    private float regenXPAccumulator = 0f;

    // Events
    public System.Action<float, float> OnHealthChanged; // current, max
    public System.Action<float> OnDamageTaken;
    public System.Action<float> OnHealed;
    public System.Action OnPlayerDeath;

    // Heal numbers and SFX are throttled by a time-based cooldown.
    private float healNumberCooldown = 0f;
    /// <summary>
    /// Healing summed since the last floating number, so many small regen-style heals show as one
    /// number per interval.
    /// </summary>
    private float healNumberAccumulator = 0f;
    private const float HEAL_NUMBER_INTERVAL = 1f;  // seconds between numbers/SFX
    /// <summary>
    /// Remembers that some heal in the current batch asked for sound, even if the batch is flushed
    /// by a later silent heal.
    /// </summary>
    private bool pendingHealSound = false;

    void Awake()
    {
        currentHealth = maxHealth;
        CurrentState = HealthState.Healthy;
        if (playerRenderer == null)
            playerRenderer = GetComponentInChildren<Renderer>();
    }

    /// <summary>
    /// Runs after Awake, replacing the Awake defaults with config and stat values and broadcasting
    /// the starting totals once.
    /// </summary>
    void Start()
    {
        var cfg = GameBalanceConfig.Instance;
        if (cfg != null)
            damageInvulnerabilityTime = cfg.playerIFrameDuration;
        if (PlayerStats.Instance != null)
        {
            maxHealth = PlayerStats.Instance.GetMaxHealth();
            currentHealth = maxHealth;
        }
        CreateDamageParticles();
        OnHealthChanged?.Invoke(currentHealth, maxHealth);
    }

    void Update()
    {
        // Keep maxHealth in sync with stat changes, preserving the current HP ratio.
        if (PlayerStats.Instance != null)
        {
            float newMax = PlayerStats.Instance.GetMaxHealth();
            // Rescales current HP to the same fraction of the new max: 50/100 with a new max of
            // 120 gives ratio 0.5 and 60/120.
            if (Mathf.Abs(newMax - maxHealth) > 0.01f)
            {
                float ratio = maxHealth > 0 ? currentHealth / maxHealth : 1f;
                maxHealth = newMax;
                currentHealth = maxHealth * ratio;
                OnHealthChanged?.Invoke(currentHealth, maxHealth);
            }
        }

        // Evaluated before regeneration, so a regen tick this frame affects the state only on the
        // next frame.
        UpdateHealthState();

        // Update invulnerability
        if (isInvulnerable && Time.time >= invulnerableUntil)
            isInvulnerable = false;

        // HP Regen: VIT-based regeneration
        if (CurrentState != HealthState.Dead && PlayerStats.Instance != null)
        {
            float regenRate = PlayerStats.Instance.GetRegenPerSec();
            if (regenRate > 0f && currentHealth < maxHealth)
            {
                float regenAmount = regenRate * Time.deltaTime;
                currentHealth = Mathf.Min(currentHealth + regenAmount, maxHealth);
                OnHealthChanged?.Invoke(currentHealth, maxHealth);

                // Accumulate vitality XP from regeneration
                var cfg = GameBalanceConfig.Instance;
                // The config value is treated as a per-second rate: at the 0.8 fallback, about
                // 1.25 seconds of regeneration fills the accumulator to 1.
                regenXPAccumulator += (cfg != null ? cfg.vitXPPerRegenTick : 0.8f) * Time.deltaTime;
                if (regenXPAccumulator >= 1f)
                {
                    PlayerStats.Instance.AddStatXP((int)StatType.VIT, regenXPAccumulator);
                    regenXPAccumulator = 0f;
                }
            }
        }
    }

    void CreateDamageParticles()
    {
        if (damageParticles == null)
        {
            GameObject particleObj = new GameObject("DamageParticles");
            particleObj.transform.SetParent(transform);
            particleObj.transform.localPosition = Vector3.up * 1f;

            damageParticles = particleObj.AddComponent<ParticleSystem>();
            var main = damageParticles.main;
            main.startLifetime = 0.5f;
            main.startSpeed = 3f;
            main.startSize = 0.2f;
            main.startColor = new Color(1f, 0f, 0f);
            main.maxParticles = 15;

            var emission = damageParticles.emission;
            emission.enabled = false;

            var shape = damageParticles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.5f;
        }
    }

    /// <summary>Brief post-hit invincibility without changing health totals.</summary>
    public void GrantInvulnerability(float seconds)
    {
        // Ignores non-positive durations and dead players.
        if (seconds <= 0f || CurrentState == HealthState.Dead)
            return;
        isInvulnerable = true;
        // Max keeps a longer existing window: if 1 second remains and 0.3 is granted, the end time
        // stays where it was.
        invulnerableUntil = Mathf.Max(invulnerableUntil, Time.time + seconds);
    }

    /// <summary>
    /// Take damage from an attack. Checks shield block first — if player is actively
    /// blocking with sword/shield, a portion of the damage is absorbed.
    /// </summary>
    public void TakeDamage(float damageAmount, Transform attacker)
    {
        // Checked here as well so that a blocked or invulnerable hit never calls the
        // attacker-based TryBlock.
        if (isInvulnerable || CurrentState == HealthState.Dead || damageAmount <= 0) return;

        // Check if player is blocking
        if (attacker != null && AttackSlotManager.Instance != null)
        {
            var activeAbility = AttackSlotManager.Instance.GetAttackInSlot(0); // Slot 1 = sword/shield
            var shieldPunch = activeAbility as SwordShieldAttack;
            if (shieldPunch != null)
            {
                // A blocked fraction of 0.6 on 20 damage leaves 8. The reduced amount then goes
                // through the full overload below.
                float blockedFraction = shieldPunch.TryBlock(attacker);
                if (blockedFraction > 0f)
                    damageAmount *= (1f - blockedFraction); // Reduced damage
            }
        }

        TakeDamage(damageAmount);
    }

    public void TakeDamage(float damageAmount)
    {
        if (isInvulnerable || CurrentState == HealthState.Dead || damageAmount <= 0) return;
        // Tutorial blocking and god mode discard the hit before any health, invulnerability,
        // effect or XP change.
        if (TutorialRunController.PlayerDamageBlocked) return;
        var godCfg = GameBalanceConfig.Instance;
        if (godCfg != null && godCfg.godMode) return;

        // Health is floored at 0, so overkill damage never goes negative. The full unclamped
        // amount is still reported to effects, events and the ledger.
        currentHealth = Mathf.Max(0f, currentHealth - damageAmount);
        lastDamageTime = Time.time;

        // Start invulnerability
        isInvulnerable = true;
        // Every accepted hit opens the i-frame window, which the first check in both overloads
        // enforces on later hits.
        invulnerableUntil = Mathf.Max(invulnerableUntil, Time.time + damageInvulnerabilityTime);

        // Visual feedback
        TriggerDamageEffects(damageAmount);
        DamageNumbers.SpawnPlayerDamage(transform.position, damageAmount);

        // Trigger events
        OnDamageTaken?.Invoke(damageAmount);
        OnHealthChanged?.Invoke(currentHealth, maxHealth);

        RunLedger.Instance?.NoteDamageTaken(damageAmount);
        if (PlayerStats.Instance != null)
        {
            var cfg = GameBalanceConfig.Instance;
            PlayerStats.Instance.AddStatXP((int)StatType.DEF, cfg != null ? cfg.defXPPerDamageTaken : 4.2f);
            PlayerStats.Instance.AddStatXP((int)StatType.VIT, cfg != null ? cfg.vitXPPerDamageTaken : 3f);
        }

        // The hurt sound plays only for non-lethal hits. The lethal case gets the death sound in
        // Die.
        if (currentHealth > 0)
            SFXManager.Instance?.Play(SFXType.PlayerHurt, 0.5f);

        if (currentHealth <= 0)
        {
            if (TutorialRunController.IsActive)
            {
                // During a tutorial, lethal damage is undone: HP is set to 1, then half of max is
                // healed, so with 100 max HP and no VIT bonus the player returns to 51. State is
                // still not Dead, so Heal proceeds.
                currentHealth = 1f;
                Heal(maxHealth * 0.5f, playSound: true);
                return;
            }

            Die();
        }
    }

    public void Heal(float healAmount, bool playSound = true)
    {
        if (CurrentState == HealthState.Dead || healAmount <= 0) return;

        // Capped to missing HP before and after the VIT bonus. With 10 VIT the bonus is 1.2, so a
        // 10 heal at 50/100 adds 12, while a 30 heal at 80/100 still adds only 20.
        float actualHeal = Mathf.Min(healAmount, maxHealth - currentHealth);

        // Vitality scaling
        if (PlayerStats.Instance != null)
        {
            float vitBonus = 1f + PlayerStats.Instance.TotalVIT * 0.02f;  // 2% per VIT
            actualHeal *= vitBonus;
            actualHeal = Mathf.Min(actualHeal, maxHealth - currentHealth);
        }

        if (actualHeal > 0)
        {
            currentHealth += actualHeal;

            // Always track healing numerically — fires at smooth time intervals
            if (playSound)
            {
                pendingHealSound = true;
            }
            healNumberAccumulator += actualHeal;
            // The cooldown only counts down while Heal is being called, by that frame's deltaTime,
            // so it measures time spent healing rather than wall time.
            healNumberCooldown -= Time.deltaTime;
            // Once the cooldown expires and more than 0.05 HP has accumulated, one number, an
            // optional sound and one VIT XP award are emitted, and the cooldown restarts at one
            // second.
            if (healNumberCooldown <= 0f && healNumberAccumulator > 0.05f)
            {
                DamageNumbers.SpawnHeal(transform.position + Vector3.up * 2.5f, healNumberAccumulator);
                healNumberAccumulator = 0f;
                healNumberCooldown = HEAL_NUMBER_INTERVAL;

                if (pendingHealSound)
                {
                    SFXManager.Instance?.Play(SFXType.Heal, 0.35f);
                    pendingHealSound = false;
                }

                if (PlayerStats.Instance != null)
                {
                    var cfg = GameBalanceConfig.Instance;
                    PlayerStats.Instance.AddStatXP((int)StatType.VIT, cfg != null ? cfg.vitXPPerHealTick : 4.5f);
                }
            }

            // Trigger events
            OnHealed?.Invoke(actualHeal);
            OnHealthChanged?.Invoke(currentHealth, maxHealth);
        }
    }

    void Die()
    {
        // Set immediately so that further TakeDamage and Heal calls are rejected in this same
        // frame.
        CurrentState = HealthState.Dead;
        SFXManager.Instance?.Play(SFXType.PlayerDeath, 0.7f);
        TriggerDeathEffects();

        // Notify quest system of death
        if (QuestSystem.Instance != null)
            QuestSystem.Instance.OnPlayerDeath();

        // Trigger death event
        OnPlayerDeath?.Invoke();
    }

    void TriggerDamageEffects(float damage)
    {
        // Particles
        if (damageParticles != null)
        {
            // One particle per 5 damage, capped at 20: 10 damage emits 2, and 150 damage would be
            // 30 but emits 20.
            int particleCount = Mathf.RoundToInt(damage / 5f);
            damageParticles.Emit(Mathf.Min(particleCount, 20));
        }

        // Color flash
        StartCoroutine(DamageFlashEffect());
    }

    void TriggerDeathEffects()
    {
        if (damageParticles != null)
            damageParticles.Emit(30);

        if (playerRenderer != null)
        {
            MaterialHelper.SetBaseColor(playerRenderer, new Color(0.5f, 0.5f, 0.5f));
        }
    }

    void UpdateHealthState()
    {
        // Thresholds as fractions of max: at 100 max, 25 or below is Critical, 60 or below is
        // Damaged, and above 60 is Healthy.
        if (currentHealth <= 0)
            CurrentState = HealthState.Dead;
        else if (currentHealth <= maxHealth * 0.25f)
            CurrentState = HealthState.Critical;
        else if (currentHealth <= maxHealth * 0.6f)
            CurrentState = HealthState.Damaged;
        else
            CurrentState = HealthState.Healthy;
    }

    IEnumerator DamageFlashEffect()
    {
        if (playerRenderer == null) yield break;

        // Red tint
        MaterialHelper.SetBaseColor(playerRenderer, new Color(1f, 0f, 0f));
        // The red tint lasts one WaitCache.Tenth, then the base colour is forced back to white
        // rather than to any earlier colour.
        yield return WaitCache.Tenth;

        // Return to normal
        MaterialHelper.SetBaseColor(playerRenderer, Color.white);
    }

    // Public getters
    public float GetHealthPercentage()
    {
        // Guards against division by a zero max health.
        return maxHealth > 0 ? currentHealth / maxHealth : 0f;
    }

    public float GetCurrentHealth() => currentHealth;
    public float GetMaxHealth() => maxHealth;
    public bool IsAlive() => CurrentState != HealthState.Dead;
    public bool IsInvulnerable() => isInvulnerable;

    // Reset health (called on wave restart)
    public void ResetHealth()
    {
        // The only path out of Dead outside a tutorial. It also clears i-frames and the grey death
        // tint.
        CurrentState = HealthState.Healthy;
        if (PlayerStats.Instance != null)
            maxHealth = PlayerStats.Instance.GetMaxHealth();
        currentHealth = maxHealth;
        isInvulnerable = false;
        invulnerableUntil = 0f;
        if (playerRenderer != null)
            MaterialHelper.SetBaseColor(playerRenderer, Color.white);
        OnHealthChanged?.Invoke(currentHealth, maxHealth);
    }

    /// <summary>Tutorial onboarding: lower HP so the starter potion path triggers naturally.</summary>
    public void TutorialSetLowHealth(float fraction)
    {
        if (!TutorialRunController.IsActive)
            return;
        // Only lowers HP and never kills: a fraction of 0.3 at 90/100 sets 30, a fraction of 0
        // sets 1, and a target above current HP does nothing.
        float hp = Mathf.Clamp01(fraction) * maxHealth;
        if (hp < currentHealth)
        {
            currentHealth = Mathf.Max(1f, hp);
            UpdateHealthState();
            OnHealthChanged?.Invoke(currentHealth, maxHealth);
        }
    }
}
