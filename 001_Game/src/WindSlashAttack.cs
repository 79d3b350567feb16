/*
 * Fires a spinning four-blade wind star at the nearest living enemy, or along the aim direction
 * when OmniForceFire is set and nothing is in range. Stars are pooled in a static list. Execute
 * reuses a parked star or builds a new one, sizes it by level, launches it through its Rigidbody
 * velocity and then calls Initialize on its WindSlashProjectile. The projectile checks for
 * overlaps every frame, damages each target once, and returns itself through ReleaseStar when it
 * expires, travels past its range or passes its pierce limit. WindStarSpin keeps the star turning
 * while it flies.
 */
using UnityEngine;
using System.Collections.Generic;

public class WindSlashAttack : BaseAttack
{
    // Tunables overridden from GameBalanceConfig in Awake.
    private float slashSpeed      = 15f;
    private float bladeSizeBase   = 1f;
    private float bladeSizePerLevel = 0.06f;
    private float colliderRatio   = 0.55f;
    private float spinSpeed       = 180f;
    private float lifetime        = 3f;

    // Released windstars
    private static readonly List<GameObject> starPool = new List<GameObject>(4);

    private void Awake()
    {
        attackName = "Wind Slash";
        description = "A spinning wind blade that cuts through enemies in its path.";
        attackColor = new Color(0.7f, 0.95f, 0.8f);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.windSlashBaseDamage : 6f;
        cooldown   = cfg != null ? cfg.windSlashCooldown   : 2.5f;
        range      = cfg != null ? cfg.windSlashRange      : 7f;
        if (cfg != null)
        {
            slashSpeed        = cfg.windSlashProjectileSpeed;
            bladeSizeBase     = cfg.windSlashBladeSizeBase;
            bladeSizePerLevel = cfg.windSlashBladeSizePerLevel;
            colliderRatio     = cfg.windSlashColliderRatio;
            spinSpeed         = cfg.windSlashSpinSpeed;
            lifetime          = cfg.windSlashLifetime;
        }
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        // Returns the nearest living enemy, measured to its hitbox edge, or null if no edge is
        // closer than GetRange().
        Transform target = FindNearest(playerTransform.position, GetRange());
        if (target == null)
        {
            if (!BaseAttack.OmniForceFire) return;             // nothing in range
            target = OmniPhantomTarget(GetAimDirection());     // direction firing
        }

        // Normalizing, flattening to the XZ plane and normalizing again gives a level heading. A
        // target almost straight above or below leaves a flattened vector shorter than 0.01, so
        // the attack skips this cast.
        Vector3 dir = (target.position - playerTransform.position).normalized;
        dir.y = 0f;
        if (dir.magnitude < 0.01f) return;
        dir.Normalize();

        // With the default tunables at level 5 this gives 1 + 5 × 0.06 = 1.3, which sets the blade
        // length, trail width and collider radius below.
        float size = bladeSizeBase + level * bladeSizePerLevel;

        // Reuse a parked windstar if one exists; otherwise build the weapon from scratch.
        GameObject star = null;
        // Pops from the end of the pool and throws away entries that Unity reports as destroyed,
        // so a dead object is never launched.
        while (starPool.Count > 0)
        {
            GameObject parked = starPool[starPool.Count - 1];
            starPool.RemoveAt(starPool.Count - 1);
            if (parked != null) { star = parked; break; }
        }
        if (star == null)
        {
            star = new GameObject("WindStar");
            star.AddComponent<CombatCleanupTag>();

            // Four glowing blades around the hub aligned in a horizontal plane.
            for (int i = 0; i < 4; i++)
            {
                GameObject blade = UIHelper.CreatePrimitive(PrimitiveType.Cube);
                blade.name = "Blade" + i;

                blade.transform.SetParent(star.transform);
                blade.transform.localPosition = Vector3.zero;
                // Spaces the four blades 90° apart, with a 15° offset, around the hub.
                blade.transform.localRotation = Quaternion.Euler(0f, 90f * i + 15f, 0f);
                Collider col = blade.GetComponent<Collider>();
                // Removes each cube's own collider so that only the star's sphere trigger detects
                // hits.
                if (col) Destroy(col);
                Renderer rr = blade.GetComponent<Renderer>();
                if (rr) ElementalVFX.ApplyGlow(rr, new Color(0.7f, 1f, 0.9f, 0.9f), true);
            }

            // Wake behind the spinning star, built once.
            TrailRenderer trail = star.AddComponent<TrailRenderer>();
            trail.time = 0.18f; trail.endWidth = 0f; trail.minVertexDistance = 0.05f;
            trail.alignment = LineAlignment.View;
            trail.material = ElementalVFX.MakeGlowMat(new Color(0.7f, 1f, 0.9f, 0.7f), true);
            trail.startColor = new Color(0.7f, 1f, 0.9f, 0.7f);
            trail.endColor   = new Color(0.7f, 1f, 0.9f, 0f);

            // "Piercing": the star is a trigger and passes through enemies until its pierce limit or expiry.
            SphereCollider sc = star.AddComponent<SphereCollider>();
            sc.isTrigger = true;
            star.AddComponent<Rigidbody>().useGravity = false;

            star.AddComponent<WindSlashProjectile>();
            star.AddComponent<WindStarSpin>();
        }

        star.transform.position = OutwardSpawnPoint(0.3f);
        // The four blades are the star's only children, so child indices 0–3 are exactly the
        // blades. Only their length follows size; their height and depth stay thin.
        for (int i = 0; i < 4; i++)
            star.transform.GetChild(i).localScale = new Vector3(size, 0.06f, 0.15f);
        TrailRenderer runTrail = star.GetComponent<TrailRenderer>();
        runTrail.startWidth = size * 0.5f;
        runTrail.Clear();                  // no wake smeared in from the parked spot
        // At size 1.3 with the default ratio of 0.55, the radius is 0.715.
        star.GetComponent<SphereCollider>().radius = size * colliderRatio;
        // Initialize must run after the position and radius are set, because it records the start
        // point from the transform and copies the sphere radius as its hit radius.
        star.SetActive(true);
        star.GetComponent<Rigidbody>().linearVelocity = dir * slashSpeed;
        star.GetComponent<WindSlashProjectile>().Initialize(GetDamage(), GetRange(), level, lifetime);
        star.GetComponent<WindStarSpin>().spinSpeed = spinSpeed;
    }

    /// <summary>
    /// Parks a finished star by deactivating it and pushing it onto the pool for the next Execute
    /// to pop.
    /// </summary>
    internal static void ReleaseStar(GameObject star)
    {
        if (star == null) return;
        star.SetActive(false);          // Detached from gameplay
        starPool.Add(star);
    }

    protected override SFXType GetAttackSFX() => SFXType.WindHit;
    public override string GetStatsText() => $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s | Piercing";

    // Distance to the target's hitbox edge on the XZ plane.
    public static Transform FindNearest(Vector3 from, float range)
    {
        // Starting best at range means only enemies whose edge is closer than range can win. The
        // distance goes negative when the origin is inside an enemy's radius, and that enemy then
        // ranks first.
        float best = range;
        Transform bestT = null;
        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI e = enemies[i];
            if (e == null || !e.IsAlive()) continue;
            Vector3 ep = e.transform.position;
            float dx = from.x - ep.x, dz = from.z - ep.z;
            float d  = Mathf.Sqrt(dx * dx + dz * dz) - e.GetXZColliderRadius();
            if (d < best) { best = d; bestT = e.transform; }
        }
        return bestT;
    }
}

// Damage is dealt at the instant of contact.
// The pierce limit grows with level (one extra enemy at level 3, unlimited at level 10).
public class WindSlashProjectile : MonoBehaviour
{
    private float damage;
    private float maxRange;
    private Vector3 start;
    private int pierceCount;
    private float dieAt;
    private int maxPierces = 999;
    // Overlap radius mirroring the star's sphere collider, which is scaled in Execute.
    private float hitRadius = 0.6f;

    // Enemies already struck by this star.
    private readonly HashSet<IDamageable> alreadyHit = new HashSet<IDamageable>();

    /// <summary>
    /// Resets all per-launch state, so a pooled star does not carry hits, pierces or timers over
    /// from its last flight.
    /// </summary>
    public void Initialize(float dmg, float range, int level = 10, float lifetime = 3f)
    {
        damage = dmg;
        maxRange = range;
        // Level 3 allows 1 pierce, level 5 allows 3, level 9 allows 7, and level 10 or higher
        // allows 999. Levels 1 and 2 get 0, so the star is released on its first hit.
        maxPierces = level >= 10 ? 999
                   : level >= 3  ? level - 2
                   : 0;                                    // level 1–2: no pierce
        pierceCount = 0;
        alreadyHit.Clear();                               // reset for each launch
        start = transform.position;
        // Sync the hit radius to the current (scaled) collider.
        SphereCollider sc = GetComponent<SphereCollider>();
        if (sc != null) hitRadius = sc.radius;
        dieAt = Time.time + lifetime;                 // lifetime backstop
    }

    private void Update()
    {
        // backstop removal
        if (Time.time >= dieAt)                              { WindSlashAttack.ReleaseStar(gameObject); return; }
        // Range is measured in 3D from the launch point recorded in Initialize.
        if (Vector3.Distance(start, transform.position) > maxRange) { WindSlashAttack.ReleaseStar(gameObject); return; }

        // GC-free scan of nearby enemies, damaging each once
        int hitCount = PhysicsHelper.OverlapSphere(transform.position, hitRadius);
        for (int i = 0; i < hitCount; i++)
        {
            Collider c = PhysicsHelper.HitBuffer[i];
            if (c == null) continue;
            // The IDamageable may sit on the collider itself or on one of its parents, as with
            // child hitboxes.
            IDamageable dmg = c.GetComponent<IDamageable>();
            if (dmg == null) dmg = c.GetComponentInParent<IDamageable>();
            if (dmg == null || !dmg.IsAlive)    continue;
            // HashSet.Add returns false for a repeat, so an enemy that stays inside the sphere
            // over several frames is damaged only once per launch.
            if (!alreadyHit.Add(dmg))           continue;
            BaseEnemyAI enemy = dmg as BaseEnemyAI;
            // Enemies take the mana damage path with a SwordSlash hit effect, while any other
            // IDamageable gets plain TakeDamage.
            if (enemy != null) enemy.TakeDamageFromMana(damage, HitEffectType.SwordSlash);
            else               dmg.TakeDamage(damage);

            // Pierced past the enemy
            pierceCount++;
            // The check is strictly greater, so maxPierces n permits n + 1 hits. With 1 at level 3
            // the star strikes two enemies, and the second one releases it.
            if (pierceCount > maxPierces)
            {
                // Returning right away also skips any hits left in the buffer for this frame,
                // since the star is now parked.
                WindSlashAttack.ReleaseStar(gameObject);
                return;
            }
        }
    }
}

/// <summary>
/// Turns the star around its own up axis at spinSpeed degrees per second, independent of frame
/// rate. Execute overwrites spinSpeed on every launch.
/// </summary>
public class WindStarSpin : MonoBehaviour
{
    public float spinSpeed = 180f;

    private void Update()
    {
        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime);
    }
}
