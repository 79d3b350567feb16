/*
 * Moves live enemies apart and flies killed enemies through the crowd as death-smash projectiles.
 * Every enabled instance sits in one static list, which both the separation pass and the smash hit
 * test scan. Update nudges an enemy away from overlapping neighbours once every three frames. A
 * hit first records its knockback with RegisterKnockback; a kill within 0.1 s then calls
 * TryStartDeathSmash, which starts a coroutine that moves the body, damages the enemies it passes
 * through and finally plays the death effect before returning the enemy to its pool. ResetForPool
 * clears this state before reuse.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

/// <summary>
/// Handles enemy physics interactions: soft separation between enemies
/// and knockback-driven death smashes that fly through other enemies.
/// </summary>
public class EnemyPhysics : MonoBehaviour
{
    /// <summary>
    /// Maintained by OnEnable/OnDisable and shared by every instance, so the separation and smash
    /// scans see only enabled enemies.
    /// </summary>
    static readonly List<EnemyPhysics> activePhysics = new List<EnemyPhysics>();
    
    /// <summary>Read-only view of all active enemy physics components.</summary>
    public static System.Collections.Generic.IReadOnlyList<EnemyPhysics> ActivePhysics => activePhysics;
    public bool isSolid = false;

    private BaseEnemyAI enemyAI;
    private CapsuleCollider capsuleCollider;
    private Renderer cachedRenderer;
    /// <summary>
    /// Local capsule radius, or 0.5 when the object has no CapsuleCollider; ColliderWorldRadius
    /// scales it.
    /// </summary>
    private float colliderRadius;
    /// <summary>
    /// Value 0–2 that picks which of every three frames this enemy runs separation on.
    /// </summary>
    private int staggerOffset;
    
    /// <summary>
    /// Most recent knockback, kept so that a kill shortly afterwards can become a death smash; each
    /// new hit overwrites it.
    /// </summary>
    private Vector3 registeredKnockbackDir;
    private float registeredKnockbackSpeed;
    private float registeredKnockbackTime;

    /// <summary>
    /// Set when a smash starts and, in this class, cleared only by ResetForPool, so a smashing
    /// enemy never separates again until it is reused.
    /// </summary>
    private bool isSmashing = false;
    /// <summary>
    /// Selects the trail colours in CreateTrailEffect: 1 gives orange fading to red, any other
    /// value gives white.
    /// </summary>
    private int trailEffectId = 0;

    /// <summary>
    /// One trail material shared by all instances and created on first use.
    /// </summary>
    private static Material smashTrailMat;

    /// <summary>World-space radius of the collider, accounting for scale.</summary>
    public float ColliderWorldRadius => colliderRadius * transform.lossyScale.x;

    /// <summary>Cached BaseEnemyAI reference (avoids GetComponent every separation pass).</summary>
    public BaseEnemyAI EnemyAI => enemyAI;

    /// <summary>True while this enemy is flying as a death-smash projectile (AI suspended).</summary>
    public bool IsSmashing => isSmashing;
    
    /// <summary>
    /// Cache root-level references to avoid GetComponent/Physics queries in Update.
    /// </summary>
    private void Awake()
    {
        enemyAI = GetComponent<BaseEnemyAI>();
        capsuleCollider = GetComponent<CapsuleCollider>();
        colliderRadius = capsuleCollider != null ? capsuleCollider.radius : 0.5f;
    }

    /// <summary>Assigns a stagger offset and registers to spread physics work across frames.</summary>
    private void OnEnable()
    {
        // Taken from the list size before this enemy is added, so enables in order get 0, 1, 2, 0,
        // …; after other enemies disable, offsets can bunch up.
        staggerOffset = activePhysics.Count % 3;
        if (!activePhysics.Contains(this))
            activePhysics.Add(this);
    }

    /// <summary>Unregister from active physics list.</summary>
    private void OnDisable()
    {
        activePhysics.Remove(this);
    }

    /// <summary>Apply auto-pushout separation physics.</summary>
    private void Update()
    {
        if (isSmashing) return;
        
        if (enemyAI == null || !enemyAI.IsAlive())
            return;

        if (enemyAI.aiSuppressedByExternal) return;

        // Some enemies opt out of soft separation.
        if (enemyAI.RefusesSoftSeparation) return;

        // Running on one frame in three spreads the all-pairs neighbour scan across frames.
        if (Time.frameCount % 3 != staggerOffset)
            return;

        ApplySoftSeparation();
    }

    /// <summary>Cancel all physics state when returning to pool.</summary>
    public void ResetForPool()
    {
        isSmashing = false;
        isSolid = false;
        registeredKnockbackDir = Vector3.zero;
        registeredKnockbackSpeed = 0;
        registeredKnockbackTime = 0;
    }

    private void ApplySoftSeparation()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null) return;

        float radius = config.enemySoftSepRadius;
        float strength = config.enemySoftSepForce;
        float myScaledR = ColliderWorldRadius;
        Vector3 pos = transform.position;
        Vector3 delta = Vector3.zero;

        for (int i = 0; i < activePhysics.Count; i++)
        {
            EnemyPhysics other = activePhysics[i];
            if (other == this || other == null || other.enemyAI == null || !other.enemyAI.IsAlive())
                continue;

            Vector3 away = pos - other.transform.position;
            away.y = 0f;
            float dist = away.magnitude;

            // enemySoftSepRadius shrinks the contact distance: two radii of 0.5 with a value of
            // 0.2 give (0.5+0.5)×0.8 = 0.8, so pushing starts only when the centres are closer
            // than 0.8.
            float effectiveRadius = (myScaledR + other.ColliderWorldRadius) * (1f - radius);

            if (dist < effectiveRadius && dist > 0.001f)
            {
                float penetration = effectiveRadius - dist;
                // The push grows with overlap: at a distance of 0.6 against 0.8, the penetration
                // of 0.2 is scaled by strength and deltaTime.
                delta += away.normalized * penetration * strength * Time.deltaTime;
            }
            else if (dist <= 0.001f)
            {
                // Centres that coincide have no direction to push along, so a random horizontal
                // nudge at one tenth of the strength separates them.
                Vector3 randomDir = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)).normalized;
                delta += randomDir * strength * 0.1f * Time.deltaTime;
            }
        }

        if (delta.sqrMagnitude > 0f)
        {
            // Caps the combined push at strength×deltaTime, so a crowd of neighbours adds up to no
            // more than one neighbour's maximum step.
            float maxStep = strength * Time.deltaTime;
            if (delta.magnitude > maxStep)
                delta = delta.normalized * maxStep;

            Vector3 candidate = transform.position + delta;
            candidate.y = transform.position.y;
            // The new position goes through the tree clamp with this enemy's radius before it is
            // committed; the height stays unchanged.
            BaseEnemyAI.ClampOutsideTree(ref candidate, ColliderWorldRadius);
            transform.position = candidate;
        }
    }

    public void RegisterKnockback(Vector3 direction, float speed)
    {
        registeredKnockbackDir = direction.normalized;
        registeredKnockbackSpeed = speed;
        registeredKnockbackTime = Time.time;
    }

    /// <summary>
    /// A kill counts as a smash only if a positive-speed knockback was registered within 0.1 s: a
    /// knockback at 5.00 s followed by death at 5.08 s smashes, while death at 5.15 s returns
    /// false.
    /// </summary>
    public bool TryStartDeathSmash(float killingBlowDamage)
    {
        if (Time.time - registeredKnockbackTime > 0.1f)
            return false;
        if (registeredKnockbackSpeed <= 0)
            return false;

        if (cachedRenderer == null)
            cachedRenderer = GetComponentInChildren<Renderer>();
        if (cachedRenderer != null)
            MaterialHelper.SetBaseColor(cachedRenderer, new Color(0.4f, 0.4f, 0.4f, 1f));

        LaunchAsDeathProjectile(registeredKnockbackDir, registeredKnockbackSpeed, killingBlowDamage);
        return true;
    }

    /// <summary>
    /// Starts the same coroutine as LaunchAsDeathProjectile, so the enemy still ends by dying and
    /// returning to its pool.
    /// </summary>
    public void LaunchAsProjectile(Vector3 direction, float speed, float damage)
    {
        StartCoroutine(DeathSmashCoroutine(direction, speed, damage));
    }

    public void LaunchAsDeathProjectile(Vector3 direction, float speed, float killingBlowDamage)
    {
        StartCoroutine(DeathSmashCoroutine(direction, speed, killingBlowDamage));
    }

    private System.Collections.IEnumerator DeathSmashCoroutine(Vector3 direction, float speed, float killingBlowDamage)
    {
        // Stops Update's separation from moving the body while the coroutine drives it.
        isSmashing = true;

        IEnemyAnimator anim = GetComponentInChildren<IEnemyAnimator>();
        if (anim != null)
            anim.SetMoving(false);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The literal numbers are used only when no GameBalanceConfig instance exists.
        float flySpeed = speed * (cfg != null ? cfg.smashFlySpeedMult : 1.2f);
        float baseDmgRatio = cfg != null ? cfg.smashCollideDamageMult : 0.2f;
        float decayPerHit = cfg != null ? cfg.smashDecayPerHit : 0.9f;
        float hitstopDur = cfg != null ? cfg.smashHitstopDuration : 0.15f;
        float maxDuration = cfg != null ? cfg.smashMaxDuration : 1.0f;
        float impactHitstopBase = cfg != null ? cfg.smashImpactHitstopBase : 0.04f;
        float impactHitstopMin = cfg != null ? cfg.smashImpactHitstopMin : 0.008f;

        // The collider is on only for the flight and is turned off again after it.
        if (capsuleCollider != null)
            capsuleCollider.enabled = true;

        GameObject trail = CreateTrailEffect();

        float elapsed = 0f;
        // With defaults, a 100-damage killing blow hits the first enemy for 20, the next for 18,
        // then 16.2, as decayPerHit multiplies after each hit.
        float currentDamage = killingBlowDamage * baseDmgRatio;
        // Each enemy can be hit at most once per flight.
        HashSet<BaseEnemyAI> alreadyHit = new HashSet<BaseEnemyAI>();

        while (elapsed < maxDuration)
        {
            float dt = Time.deltaTime;
            elapsed += dt;

            Vector3 newPos = transform.position + direction * flySpeed * dt;
            newPos.y = transform.position.y;
            BaseEnemyAI.ClampOutsideTree(ref newPos, ColliderWorldRadius);
            transform.position = newPos;

            // Leaving the arena ends the flight early, but the cleanup and death steps below still
            // run.
            if (cfg != null && cfg.IsOutsideArena(newPos))
                break;

            float myRadius = ColliderWorldRadius * 1.5f;
            // Same static list as the field; the local only shortens the name.
            var activePhysics = EnemyPhysics.ActivePhysics;
            // Traverse reverse: safe when enemies are released into the pool mid-iteration
            for (int i = activePhysics.Count - 1; i >= 0; i--)
            {
                if (i >= activePhysics.Count) continue; // skip if the list shrank mid-iteration
                EnemyPhysics other = activePhysics[i];
                if (other == null || other == this) continue;
                
                BaseEnemyAI otherAI = other.EnemyAI;
                if (otherAI == null || otherAI == enemyAI || !otherAI.IsAlive()) continue;
                if (alreadyHit.Contains(otherAI)) continue;

                // Full 3D distance, unlike separation, which ignores height; the hit reach is 1.5
                // times this enemy's radius plus the target's.
                float dist = Vector3.Distance(transform.position, otherAI.transform.position);
                float otherRadius = other.ColliderWorldRadius;

                if (dist < myRadius + otherRadius)
                {
                    otherAI.TakeDamage(currentDamage);
                    alreadyHit.Add(otherAI);
                    otherAI.Stun(hitstopDur);
                    currentDamage *= decayPerHit;

                    // Scale-aware hit-stop + pitch (larger target → longer stop, lower pitch).
                    float hitScale = Mathf.Clamp01(otherAI.transform.localScale.x);
                    float impactDur = impactHitstopBase * hitScale;
                    if (impactDur >= impactHitstopMin)
                        HitJuice.HitStop(impactDur);
                    float pitch = Mathf.Lerp(1.15f, 0.85f, hitScale);
                    SFXManager.Instance?.PlayPitched(SFXType.BoxHit, 0.5f, pitch);
                }
            }

            // Waits one frame, so the movement and the hit test run once per frame.
            yield return null;
        }

        if (trail != null)
            Destroy(trail);

        if (capsuleCollider != null)
            capsuleCollider.enabled = false;

        if (anim != null)
        {
            // Once the death animation finishes, the enemy goes back to its pool, or is destroyed
            // if it has no AI component.
            anim.PlayDeath(() =>
            {
                if (enemyAI != null) enemyAI.ReturnToPool();
                else Destroy(gameObject);
            });
        }
        else
        {
            // Without an animator, DeathEffectUtil plays the death and then calls the same
            // pool-or-destroy callback.
            DeathEffectUtil.Play(gameObject, () =>
            {
                if (enemyAI != null) enemyAI.ReturnToPool();
                else Destroy(gameObject);
            });
        }
    }

    /// <summary>
    /// Takes effect only if set before the smash starts, because the trail is created once at the
    /// start of the coroutine.
    /// </summary>
    public void SetTrailEffectId(int id)
    {
        trailEffectId = id;
    }

    protected virtual GameObject CreateTrailEffect()
    {
        // Parented at the enemy's origin so the trail follows the flying body; the coroutine
        // destroys it when the flight ends.
        GameObject trailGo = new GameObject("SmashTrail");
        trailGo.transform.SetParent(transform, false);
        trailGo.transform.localPosition = Vector3.zero;

        TrailRenderer trail = trailGo.AddComponent<TrailRenderer>();
        trail.time = 0.4f;
        // The trail starts as wide as the enemy's world radius and tapers to 0.05.
        trail.startWidth = ColliderWorldRadius;
        trail.endWidth = 0.05f;
        trail.minVertexDistance = 0.1f;

        var sharedMat = GetSmashTrailMaterial();
        if (sharedMat != null)
            trail.material = sharedMat;

        switch (trailEffectId)
        {
            case 0:
                trail.startColor = new Color(1f, 1f, 1f, 0.8f);
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                break;
            case 1:
                trail.startColor = new Color(1f, 0.5f, 0.1f, 0.9f);
                trail.endColor = new Color(1f, 0.1f, 0f, 0f);
                break;
            default:
                trail.startColor = new Color(1f, 1f, 1f, 0.8f);
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                break;
        }

        return trailGo;
    }

    private static Material GetSmashTrailMaterial()
    {
        if (smashTrailMat != null) return smashTrailMat;

        // Tries the shaders in order; if none is found it returns null and the trail keeps its
        // default material.
        Shader s = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (s == null) s = Shader.Find("Sprites/Default");
        if (s == null) s = Shader.Find("Universal Render Pipeline/Unlit");
        if (s == null) s = Shader.Find("Universal Render Pipeline/Lit");
        if (s == null) return null;

        smashTrailMat = new Material(s) { name = "SmashTrail_Shared" };
        return smashTrailMat;
    }
}
