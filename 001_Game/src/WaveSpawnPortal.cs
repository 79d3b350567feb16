/*
 * Runs a stationary enemy that takes damage and pays out its pooled XP and gold when destroyed.
 * Initialize sets health and pools, pins the current position, and adds a frozen kinematic
 * rigidbody, a trigger box and a hidden health bar. AddHealth can later grow health and both pools
 * together. Each TakeDamage override here funnels into DealPortalDamage, which rounds the damage,
 * updates the bar and calls Die at zero health. Die runs once. It unregisters the portal, notifies
 * OnPortalDestroyed and scatters the loot as orbs and cores. It then releases the position pin and
 * hands the object to WaveManager's death sequence, or destroys it directly.
 */
using UnityEngine;
using Game.View.Audio;

public class WaveSpawnPortal : BaseEnemyAI
{
    WorldSpaceHealthBar healthBar;

    /// <summary>
    /// Reward totals paid out on death; AddHealth grows them, and they are treated as zero if
    /// negative when dropped.
    /// </summary>
    int xpPool, goldPool;
    public System.Action<WaveSpawnPortal> OnPortalDestroyed;
    bool firstDamageLogged;

    /// <summary>
    /// Re-applied every Update while it is not Vector3.zero; Die resets it to zero so that Update
    /// stops forcing the position.
    /// </summary>
    Vector3 frozenPosition;

    /// <summary>
    /// Height multiplier for the trigger box: with a radius of 3 the box is 6 wide, 9.6 tall and 6
    /// deep.
    /// </summary>
    const float PortalOvalAspectY = 1.6f;

    BoxCollider fallbackHitBox;
    BoxCollider orientedHitBox;

    public override bool IsImmovable => true;
    public override void Stun(float duration) { }

    /// <summary>
    /// A null box is ignored; otherwise the fallback box is disabled and the new box drives
    /// GetXZColliderRadius for as long as it stays enabled.
    /// </summary>
    public void UseOrientedHitBox(BoxCollider box)
    {
        if (box == null) return;
        orientedHitBox = box;
        if (fallbackHitBox != null) fallbackHitBox.enabled = false;
    }

    /// <summary>
    /// Returns the larger of the active box's world X and Z half extents, so a box 6 wide and 4
    /// deep gives 3; with no box it uses the configured portal radius, or 3 when there is no
    /// config.
    /// </summary>
    public override float GetXZColliderRadius()
    {
        var active = orientedHitBox != null && orientedHitBox.enabled ? orientedHitBox : fallbackHitBox;
        if (active != null)
        {
            var ext = active.bounds.extents;
            return Mathf.Max(ext.x, ext.z);
        }

        var config = GameBalanceConfig.Instance;
        return config != null ? config.portalVisualRadius : 3f;
    }

    /// <summary>
    /// Replaces the base Awake without calling it: only the config getter is evaluated, a property
    /// block is created and the state starts as Idle.
    /// </summary>
    protected override void Awake()
    {
        _ = GameBalanceConfig.Instance;

        mpb = new MaterialPropertyBlock();
        CurrentState = EnemyState.Idle;
    }

    protected override void Start()
    {
        RegisterActiveEnemy(this);
    }

    protected override void Update()
    {
        if (frozenPosition != Vector3.zero)
        {
            transform.position = frozenPosition;
        }
    }

    protected override void UpdateAI() { }
    protected override void UpdateMovement() { }
    protected override void UpdateVisualState() { }
    protected override void Attack(GameObject target) { }

    /// <summary>
    /// The current position becomes the pinned one, so call this after the portal is placed; each
    /// call adds a new Rigidbody and BoxCollider.
    /// </summary>
    public void Initialize(int spawnIdx, int initialHP, int initialXPPool, int initialGoldPool, int wave)
    {
        spawnPointIndex = spawnIdx;
        waveNumber = wave;

        // Health is at least 1, so a zero or negative value still gives a portal that its first
        // hit destroys.
        maxHealth = Mathf.Max(1, initialHP);
        currentHealth = maxHealth;
        xpPool = initialXPPool;
        goldPool = initialGoldPool;

        frozenPosition = transform.position;

        // Kinematic with all axes frozen, so physics never moves or rotates the portal.
        var rb = gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.constraints = RigidbodyConstraints.FreezeAll;

        var config = GameBalanceConfig.Instance;
        float portalRadius = config != null ? config.portalVisualRadius : 3f;

        var portalBox = gameObject.AddComponent<BoxCollider>();
        portalBox.size = new Vector3(
            portalRadius * 2f,
            portalRadius * 2f * PortalOvalAspectY,
            portalRadius * 2f);
        // The centre is raised by half the box height so the box bottom sits at the pivot, e.g.
        // 4.8 for a height of 9.6.
        portalBox.center = new Vector3(0f, portalRadius * PortalOvalAspectY, 0f);
        portalBox.isTrigger = true;
        fallbackHitBox = portalBox;

        float barYOffset = config != null ? config.portalBarYOffset : 7f;
        float barWidth = config != null ? config.portalBarWidth : 2.5f;
        float barHeight = config != null ? config.portalBarHeight : 0.3f;

        healthBar = WorldSpaceHealthBar.Attach(
            transform,
            yOffset: barYOffset,
            barWidth: barWidth,
            barHeight: barHeight);
        if (healthBar != null)
        {
            healthBar.SetSolidColor(new Color(0.85f, 0.18f, 0.18f));
            healthBar.SetHealth(currentHealth, maxHealth);
            // Stays hidden until DealPortalDamage turns it on at the first hit.
            healthBar.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Adds the same bonus to max and current health, so missing health is unchanged: 40/100 with a
    /// bonus of 50 becomes 90/150. Ignored once the portal is dead.
    /// </summary>
    public void AddHealth(int bonusHP, int bonusXP, int bonusGold)
    {
        if (CurrentState == EnemyState.Dead) return;
        maxHealth += bonusHP;
        currentHealth += bonusHP;
        xpPool += bonusXP;
        goldPool += bonusGold;

        if (healthBar != null) healthBar.SetHealth(currentHealth, maxHealth);
    }

    /// <summary>
    /// Every damage overload ignores hit effects, mana flags and aggro and passes the raw amount to
    /// DealPortalDamage.
    /// </summary>
    public override void TakeDamage(float damageAmount)
    {
        DealPortalDamage(damageAmount);
    }

    public override void TakeDamage(float damageAmount, HitEffectType hitEffect)
    {
        DealPortalDamage(damageAmount);
    }

    public override void TakeDamageFromMana(float damageAmount)
    {
        DealPortalDamage(damageAmount);
    }

    public override void TakeDamageFromMana(float damageAmount, HitEffectType hitEffect)
    {
        DealPortalDamage(damageAmount);
    }

    public override void TakeDamageNoVFX(float damageAmount, bool isMana = false)
    {
        DealPortalDamage(damageAmount);
    }

    public override void TakeDamageNoAggro(float damageAmount)
    {
        DealPortalDamage(damageAmount);
    }

    void DealPortalDamage(float damageAmount)
    {
        if (CurrentState == EnemyState.Dead || damageAmount <= 0f) return;

        // Damage is rounded to a whole number of at least 1, so 0.3 deals 1 and 7.6 deals 8;
        // health never drops below 0.
        int intDamage = Mathf.Max(1, Mathf.RoundToInt(damageAmount));
        currentHealth = Mathf.Max(0f, currentHealth - intDamage);

        if (healthBar != null)
        {
            if (!healthBar.gameObject.activeSelf)
                healthBar.gameObject.SetActive(true);

            healthBar.SetHealth(currentHealth, maxHealth);
            healthBar.Flash();
        }

        DamageNumbers.Spawn(transform.position + Vector3.up * 2f, intDamage, false,
            targetId: GetInstanceID(), minWorldY: float.NegativeInfinity);

        SFXManager.Instance?.Play(SFXType.StoneHit, 0.5f);

        if (!firstDamageLogged)
        {
            firstDamageLogged = true;
        }

        if (currentHealth <= 0f)
        {
            Die();
        }
    }

    protected override void Die()
    {
        // The state check turns repeated calls into no-ops, so callbacks and loot fire once.
        if (CurrentState == EnemyState.Dead) return;
        CurrentState = EnemyState.Dead;

        var vfx = GetComponent<WavePortalVFX>();
        if (vfx != null) vfx.SetDestabilized();

        UnregisterActiveEnemy(this);

        // Read before OnPortalDestroyed subscribers run, so RunPortalDeathSequence gets the count
        // as it stood at the moment of death.
        int pending = WaveManager.Instance != null ? WaveManager.Instance.GetPendingEnemyCount(spawnPointIndex) : 0;

        OnPortalDestroyed?.Invoke(this);

        if (healthBar != null)
            Destroy(healthBar.gameObject);

        // Loot drops before the pin is released, so it scatters from where the portal stood.
        DropConcentratedLoot();

        frozenPosition = Vector3.zero;

        if (WaveManager.Instance != null)
            WaveManager.Instance.RunPortalDeathSequence(this, pending);
        else
            Destroy(gameObject);
    }

    protected override void OnDestroy()
    {
        // Also unregisters here, covering a destruction that does not pass through Die.
        UnregisterActiveEnemy(this);
        base.OnDestroy();
    }

    protected override void DropLoot()
    {
        DropConcentratedLoot();
    }

    protected override float GetPotionDropChance() => 0f;

    void DropConcentratedLoot()
    {
        var config = GameBalanceConfig.Instance;
        int maxCount = config != null ? config.portalKillMaxDropCount : 12;

        int totalXP = Mathf.Max(0, xpPool);
        int totalGold = Mathf.Max(0, goldPool);

        // With the default of 12 this gives 6 XP stacks and 6 gold stacks; because of the clamps,
        // a maxCount of 1 still yields one of each.
        int xpStacks = Mathf.Clamp(maxCount / 2, 1, maxCount);
        int goldStacks = Mathf.Clamp(maxCount - xpStacks, 1, maxCount);

        Vector3 origin = transform.position;

        if (totalXP > 0)
        {
            // Integer division splits the pool and drops the remainder, while small pools round
            // up: 100 XP over 6 orbs gives 16 each (96 in all), and 3 XP gives six orbs of 1.
            int xpPerOrb = Mathf.Max(1, totalXP / xpStacks);
            for (int i = 0; i < xpStacks; i++)
            {
                ScatterXPOrb(origin, xpPerOrb, i, xpStacks);
            }
        }

        if (totalGold > 0)
        {
            int coinPerCore = Mathf.Max(1, totalGold / goldStacks);
            for (int i = 0; i < goldStacks; i++)
            {
                // Gold indices follow the XP ones over the combined count. With 6 and 6, the cores
                // take slots 6 to 11 of 12, the second half of the circle, while the XP orbs span
                // the whole circle.
                ScatterMonsterCore(origin, coinPerCore, i + xpStacks, goldStacks + xpStacks);
            }
        }
    }

    Vector3 ComputeScatterVelocity(int index, int total)
    {
        // Even spacing around a circle plus up to 0.35 rad of jitter, e.g. index 3 of 12 aims near
        // 90 degrees; horizontal speed is 1.5 to 3.5 and upward speed 3 to 4.5.
        float angle = (index / (float)Mathf.Max(1, total)) * Mathf.PI * 2f + Random.Range(-0.35f, 0.35f);
        float h = Random.Range(1.5f, 3.5f);
        float v = Random.Range(3.0f, 4.5f);
        return new Vector3(Mathf.Cos(angle) * h, v, Mathf.Sin(angle) * h);
    }

    /// <summary>
    /// Spawns an orb, then scans ActiveOrbs from the end for the first one within 0.1 units of the
    /// point half a unit above origin. Only that orb gets the scatter velocity; if none matches, no
    /// velocity is set.
    /// </summary>
    void ScatterXPOrb(Vector3 origin, int xpValue, int index, int total)
    {
        SpawnXPOrb(origin, xpValue);

        var orbs = XPOrb.ActiveOrbs;
        for (int i = orbs.Count - 1; i >= 0; i--)
        {
            if (orbs[i] == null) continue;
            float d = (orbs[i].transform.position - (origin + Vector3.up * 0.5f)).sqrMagnitude;
            if (d < 0.01f)
            {
                orbs[i].SetSpawnVelocity(ComputeScatterVelocity(index, total));
                break;
            }
        }
    }

    /// <summary>
    /// Same spawn-then-find pattern as ScatterXPOrb, applied to MonsterCore.ActiveCoins.
    /// </summary>
    void ScatterMonsterCore(Vector3 origin, int coinValue, int index, int total)
    {
        SpawnMonsterCore(origin, coinValue);

        var coins = MonsterCore.ActiveCoins;
        for (int i = coins.Count - 1; i >= 0; i--)
        {
            if (coins[i] == null) continue;
            float d = (coins[i].transform.position - (origin + Vector3.up * 0.5f)).sqrMagnitude;
            if (d < 0.01f)
            {
                coins[i].SetSpawnVelocity(ComputeScatterVelocity(index, total));
                break;
            }
        }
    }

    /// <summary>
    /// Prefers a pooled orb, reinitialised and then activated; without a pool or a free instance it
    /// builds a new object half a unit above the position.
    /// </summary>
    void SpawnXPOrb(Vector3 position, int xpValue)
    {
        if (PoolManager.Instance != null)
        {
            var pooled = PoolManager.Instance.GetXPOrb();
            if (pooled != null)
            {
                pooled.GetComponent<XPOrb>().ReinitFromPool(position, xpValue);
                pooled.SetActive(true);
                return;
            }
        }

        var orbObj = new GameObject("XPOrb");
        orbObj.transform.position = position + Vector3.up * 0.5f;
        orbObj.AddComponent<XPOrb>().SetXPValue(xpValue);
    }

    void SpawnMonsterCore(Vector3 position, int coreValue)
    {
        if (PoolManager.Instance != null)
        {
            var pooled = PoolManager.Instance.GetMonsterCore();
            if (pooled != null)
            {
                pooled.GetComponent<MonsterCore>().ReinitFromPool(position, coreValue);
                pooled.SetActive(true);
                return;
            }
        }

        var coinObj = new GameObject("MonsterCore");
        coinObj.transform.position = position + Vector3.up * 0.5f;
        coinObj.AddComponent<MonsterCore>().SetCoreValue(coreValue);
    }
}
