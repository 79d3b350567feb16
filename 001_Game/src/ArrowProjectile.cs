using UnityEngine;

/// <summary>
/// Arrow projectile — flies forward and damages the first enemy it hits. Below level 3 it returns
/// on that hit; at level 3 it sticks into the enemy doing 25% damage ticks, then explodes (AOE at 50% damage).
/// </summary>
public class ArrowProjectile : MonoBehaviour, IPoolable
{
    /// <summary>
    /// Base damage per hit; ticks use 25% of it and the explosion 50%, so with 40 a tick deals 10
    /// and the blast 20.
    /// </summary>
    private float damage;
    private float maxRange;
    private float speed;
    private float tickInterval;
    private float stickDuration;
    private float explosionRadius;

    private Vector3 startPos;
    /// <summary>
    /// Only Flying moves the arrow and only Stuck runs in LateUpdate; Exploding is the resting
    /// state that stops both paths from firing again.
    /// </summary>
    private ArrowState state;

    // Stuck state
    private BaseEnemyAI stuckEnemy;
    private Vector3 stuckOffset;
    private float stuckTimer;
    private float tickTimer;
    private int tickCount;
    private Coroutine lifetimeCoroutine;   // stored so OnPoolReturn can cancel it

    // Cached visual child (cross-variant support: root or "ArrowVisual" child)
    private Transform cachedVisualTransform;
    private SpriteRenderer cachedVisualRenderer;

    // Cached root Renderer — Renderer exists on the prefab even when disabled, so
    // caching is safe (unlike SpriteRenderer which lives on the child visual).
    private Renderer cachedRootRenderer;

    // Attack level
    public int attackLevel = 1;

    // Per-flight hit dedup — each target is hit at most once per flight.
    private readonly System.Collections.Generic.HashSet<IDamageable> hitsThisFlight = new System.Collections.Generic.HashSet<IDamageable>();

    // Per-explosion multi-hit dedup — prevents the same enemy being damaged twice
    // if its collider is hit by multiple OverlapSphere colliders in one explosion.
    private readonly System.Collections.Generic.HashSet<IDamageable> explosionDamaged = new System.Collections.Generic.HashSet<IDamageable>();

    // Weapon cooldown (copied from BowAttack at spawn)
    private float weaponCooldown;

    // Knockback params (Power Shot copies BaseAttack's enemy knockback)
    private float knockbackDist;
    private float knockbackStun;

    /// <summary>
    /// Call right after placing the arrow: startPos is taken from the current position, and range
    /// is measured from it.
    /// </summary>
    public void Initialize(float dmg, float range, float spd, float tick, float stickDur, float explodeRadius, float weaponCD, float kbDist, float kbStun)
    {
        damage = dmg;
        maxRange = range;
        speed = spd;
        tickInterval = tick;
        stickDuration = stickDur;
        explosionRadius = explodeRadius;
        weaponCooldown = weaponCD;
        knockbackDist = kbDist;
        knockbackStun = kbStun;
        startPos = transform.position;
    }

    public void OnPoolSpawn()
    {
        // A pooled instance keeps its fields from the last flight, so every piece of flight state
        // is reset here.
        state = ArrowState.Flying;
        stuckEnemy = null;
        stuckOffset = Vector3.zero;
        stuckTimer = 0f;
        tickTimer = 0f;
        tickCount = 0;
        // Level goes back to 1 on every spawn; the spawner must set attackLevel after spawning for
        // sticking to occur.
        attackLevel = 1;
        hitsThisFlight.Clear();

        // PERF: cache visual child once per prefab instance
        if (cachedVisualTransform == null)
        {
            var visual = transform.Find("ArrowVisual");
            if (visual != null)
            {
                cachedVisualTransform = visual;
                cachedVisualRenderer = visual.GetComponent<SpriteRenderer>();
            }
        }

        // Keep the Rigidbody kinematic — the arrow is moved by code
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = true; // projectiles are animated, not physics-driven

        // Reset to wood colour
        var r = RootRenderer();
        if (r != null) MaterialHelper.SetBaseColor(r, new Color(0.55f, 0.40f, 0.20f)); // brown wood arrow (documented exception — earthy weapon tone)

        // Cancel any leftover coroutine from the previous flight, then start a
        // fresh self-return timer so arrows that miss everything don't leak.
        if (lifetimeCoroutine != null) StopCoroutine(lifetimeCoroutine);
        // Six-second cap on every flight; OnPoolReturn stops it, so a return by another path does
        // not trigger a second return.
        lifetimeCoroutine = StartCoroutine(LifetimeReturn());
    }

    public void OnPoolReturn()
    {
        if (lifetimeCoroutine != null)
        {
            StopCoroutine(lifetimeCoroutine);
            lifetimeCoroutine = null;
        }
        if (explodeCoroutine != null)
        {
            StopCoroutine(explodeCoroutine);
            explodeCoroutine = null;
        }
        stuckEnemy = null;
        // Setting Exploding stops Update and LateUpdate from moving or hitting while the instance
        // sits in the pool.
        state = ArrowState.Exploding;
    }

    /// <summary>Return to pool after a fixed duration so misses don't accumulate indefinitely.</summary>
    private System.Collections.IEnumerator LifetimeReturn()
    {
        yield return WaitCache.Six;
        ReturnSelf();
    }

    /// <summary>Return this instance to the pool (or destroy if no pool present).</summary>
    private void ReturnSelf()
    {
        if (PoolManager.Instance != null)
        {
            PoolManager.Instance.ReturnArrow(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Cached Renderer getter (Renderer component persists on prefab).</summary>
    private Renderer RootRenderer()
    {
        if (cachedRootRenderer == null) cachedRootRenderer = GetComponent<Renderer>();
        return cachedRootRenderer;
    }

    /// <summary>
    /// Movement and hit checks run here; the stuck follow runs in LateUpdate so it uses the enemy's
    /// final position for the frame.
    /// </summary>
    private void Update()
    {
        if (state == ArrowState.Flying)
        {
            UpdateFlying();
        }

        // Billboard the "ArrowVisual" child; look it up here if it isn't cached yet.
        if (cachedVisualTransform == null)
        {
            var visual = transform.Find("ArrowVisual");
            if (visual != null)
            {
                cachedVisualTransform = visual;
                cachedVisualRenderer = visual.GetComponent<SpriteRenderer>();
            }
        }
        if (cachedVisualTransform != null)
        {
            Vector3 flightDir = transform.forward;
            WeaponSpriteUtil.ApplyFlatGroundSprite(cachedVisualTransform, flightDir);
        }
    }

    private void LateUpdate()
    {
        // Position — runs after player's LateUpdate so parent transform is stable
        if (state == ArrowState.Stuck) UpdateStuck();
    }

    private void UpdateFlying()
    {
        // Move forward
        transform.position += transform.forward * speed * Time.deltaTime;

        // Check range — return to the pool at max distance
        if (Vector3.Distance(startPos, transform.position) > maxRange)
        {
            state = ArrowState.Exploding;
            ReturnSelf(); // route max-range path through pool
            return;
        }

        // Check collision using OverlapBox sized to the visual sprite
        if (cachedVisualTransform == null) return;
        var vr = cachedVisualRenderer;
        // Box size comes from the sprite bounds times the absolute lossy scale; a negative scale
        // from flipping would otherwise give negative extents.
        Vector3 vs = (vr != null && vr.sprite != null) ? vr.sprite.bounds.size : new Vector3(14.48f, 10.86f, 0f);
        Vector3 vscale = cachedVisualTransform.lossyScale;
        Vector3 halfExtents = new Vector3(
            vs.x * 0.5f * Mathf.Abs(vscale.x),
            vs.y * 0.5f * Mathf.Abs(vscale.y),
            0.5f);

        int count = PhysicsHelper.OverlapBox(cachedVisualTransform.position, halfExtents, cachedVisualTransform.rotation);
        for (int i = 0; i < count; i++)
        {
            Collider hit = PhysicsHelper.HitBuffer[i];
            var hp = hit.GetComponent<IDamageable>();
            if (hp == null)
                hp = hit.GetComponentInParent<IDamageable>();
            // Add returns false for a target already hit this flight, so a target overlapping over
            // several frames takes damage once.
            if (hp == null || !hp.IsAlive || !hitsThisFlight.Add(hp)) continue;

            if (hp is BaseEnemyAI hitEnemy)
            {
                // Direct hit damage (level-1 arrows still hurt their primary target).
                hitEnemy.TakeDamage(damage, HitEffectType.Basic);

                // Levels 1 and 2 stop on the first enemy; only non-enemy damageables let the arrow
                // keep flying.
                if (attackLevel < 3)
                {
                    // Level 1 AND level 2 arrows don't embed — they return on first enemy hit.
                    state = ArrowState.Exploding;
                    ReturnSelf(); // route through pool instead of Destroy
                    return;
                }

                // Level 3: stick into this enemy doing damage ticks
                EmbedTipInto(hitEnemy);
                state = ArrowState.Stuck;
                stuckEnemy = hitEnemy;
                stuckOffset = transform.position - hitEnemy.transform.position;
                var rb = GetComponent<Rigidbody>();
                if (rb != null) rb.isKinematic = true;
                // Important: return here — do NOT continue to next enemy.
                // Stuck arrow remains embedded until stickDuration elapses, then Explode() via UpdateStuck.
                return;
            }

            // Hit non-enemy damageable — damage it and keep flying
            hp.TakeDamage(damage);
        }
    }

    private void UpdateStuck()
    {
        // A missing or inactive enemy (for example one returned to a pool) still ends in an
        // explosion rather than a stranded arrow.
        if (stuckEnemy == null || !stuckEnemy.gameObject.activeInHierarchy)
        {
            Explode();
            return;
        }

        // Follow enemy
        transform.position = stuckEnemy.transform.position + stuckOffset;

        // Damage tick
        if (stuckEnemy.IsAlive())
        {
            tickTimer += Time.deltaTime;
            if (tickTimer >= tickInterval)
            {
                // Subtracting the interval instead of zeroing keeps the carried-over time, so a
                // long frame does not drift the tick rhythm.
                tickTimer -= tickInterval;
                tickCount++;
                // 25% damage per tick on stuck enemy
                stuckEnemy.TakeDamage(damage * 0.25f, HitEffectType.Basic);

                // Flash stuck
                var r = RootRenderer();
                if (r != null) MaterialHelper.SetBaseColor(r, new Color(1f, 0.6f, 0.2f));
            }
        }

        stuckTimer += Time.deltaTime;
        if (stuckTimer >= stickDuration)
        {
            Explode();
        }
    }

    private void Explode()
    {
        // State changes first so LateUpdate no longer calls UpdateStuck and cannot explode twice.
        state = ArrowProjectile.ArrowState.Exploding;

        // AOE explosion damage on all enemies in radius
        Vector3 center = transform.position;
        float explosionDamage = damage * 0.50f; // 50%

        int count = PhysicsHelper.OverlapSphere(center, explosionRadius);
        // Cleared per explosion, so an enemy with several colliders in the sphere is damaged once.
        explosionDamaged.Clear();
        for (int i = 0; i < count; i++)
        {
            Collider col = PhysicsHelper.HitBuffer[i];
            var enemy = col.GetComponent<IDamageable>();
            if (enemy == null)
                enemy = col.GetComponentInParent<IDamageable>();
            if (enemy != null && enemy.IsAlive && explosionDamaged.Add(enemy))
            {
                if (enemy is BaseEnemyAI baseEnemyAI)
                {
                    // AOE explosion damage without hit VFX.
                    baseEnemyAI.TakeDamageNoVFX(explosionDamage, false);

                    // Explosion victims get knockback away from the impact center.
                    Vector3 pushDir = baseEnemyAI.transform.position - center;
                    pushDir.y = 0;
                    // An enemy within 0.1 of the center has no usable push direction, so it gets
                    // damage but no stun or knockback.
                    if (pushDir.magnitude > 0.1f)
                    {
                        pushDir.Normalize();
                        var gb = GameBalanceConfig.Instance;
                        baseEnemyAI.Stun(gb != null ? gb.knockbackStunDuration : 0.4f);
                        float adjustedDist = knockbackDist * BaseAttack.GetKnockbackMultiplier();
                        float kbDur = gb != null ? gb.knockbackDuration : 0.3f;
                        // Speed is twice distance over duration; with distance 1 and duration 0.3
                        // that is about 6.7, and the minimum of 0.01 avoids dividing by zero.
                        float kbSpd = (2f * adjustedDist) / Mathf.Max(0.01f, kbDur);
                        baseEnemyAI.StartCoroutine(BaseAttack.KnockbackCoroutine(baseEnemyAI, pushDir, kbSpd, kbDur));
                    }
                }
                else
                {
                    enemy.TakeDamage(explosionDamage);
                }
            }
        }

        // Award Dex XP for the explosion
        if (PlayerStats.Instance != null)
        {
            // XP is scaled by the weapon cooldown, so slower weapons earn more per explosion.
            PlayerStats.Instance.AddDexXP(weaponCooldown);
        }

        // Orange fire explosion VFX
        if (HitEffectManager.Instance != null)
            HitEffectManager.Instance.SpawnFireExplosion(transform.position, explosionRadius * 0.15f);

        // Defer pool return by 0.1s so the explosion VFX can play before the
        // arrow disappears. Track the coroutine so OnPoolReturn (e.g. player dies
        // mid-animation) can cancel it instead of double-returning.
        if (explodeCoroutine != null) StopCoroutine(explodeCoroutine);
        explodeCoroutine = StartCoroutine(ReturnAfterDelay());
    }

    /// <summary>
    /// Tracked so OnPoolReturn can stop a pending delayed return and Explode can replace one.
    /// </summary>
    private UnityEngine.Coroutine explodeCoroutine;

    private System.Collections.IEnumerator ReturnAfterDelay()
    {
        yield return WaitCache.Tenth;
        // Cleared before the return so OnPoolReturn sees no coroutine to stop.
        explodeCoroutine = null;
        ReturnSelf();
    }

    /// <summary>
    /// Snap the arrow so its visible tip rests a little inside the enemy's collider.
    /// </summary>
    private void EmbedTipInto(BaseEnemyAI enemy)
    {
        // Visible arrow half length = ArrowVisual sprite extents × |lossyScale|.
        // Fall back to 1.086 if the visual or sprite is missing.
        float visualHalfLength = 1.086f;
        if (cachedVisualTransform != null)
        {
            var sr = cachedVisualTransform.GetComponent<SpriteRenderer>();
            if (sr != null && sr.sprite != null)
            {
                visualHalfLength = sr.sprite.bounds.extents.x * Mathf.Abs(cachedVisualTransform.lossyScale.x);
            }
        }

        // Flight direction flattened onto the ground plane.
        Vector3 lateral = transform.forward;
        lateral.y = 0;
        // A near-vertical flight gives no ground direction, so world forward is used instead.
        if (lateral.sqrMagnitude > 0.001f) lateral.Normalize();
        else lateral = Vector3.forward;

        // Where the visible tip currently is.
        Vector3 tipBeyondFlightCollider = transform.position + lateral * visualHalfLength;

        // Nearest point on enemy's collider surface — prefer a child collider,
        // fall back to the root collider if missing.
        Collider enemyCol = enemy.GetComponentInChildren<Collider>();
        if (enemyCol == null) enemyCol = enemy.GetComponent<Collider>();
        Vector3 nearestPoint = enemyCol != null
            ? enemyCol.ClosestPoint(tipBeyondFlightCollider)
            : enemy.transform.position;

        // Direction from surface point INTO the enemy
        Vector3 intoEnemy = enemy.transform.position - nearestPoint;
        intoEnemy.y = 0;
        if (intoEnemy.sqrMagnitude > 0.001f) intoEnemy.Normalize();
        else intoEnemy = lateral;

        // Visual tip sinks a little into the body.
        const float EMBED_DIST = 0.15f;
        Vector3 tipTarget = nearestPoint + intoEnemy * EMBED_DIST;
        // The root moves back by half the visual length so the tip, not the center, lands 0.15
        // inside the surface.
        transform.position = tipTarget - lateral * visualHalfLength;
    }

    private enum ArrowState
    {
        Flying = 0,
        Stuck = 1,
        Exploding = 2,
    }
}
