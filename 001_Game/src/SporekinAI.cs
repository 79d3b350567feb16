/*
 * Moves an enemy toward the player, or toward the tree when no player is found, in discrete hops
 * instead of continuous walking. It also routes incoming damage blocking to an optional
 * SporeKingBehavior on the same object. UpdateAI picks the target and calls UpdateHopToward, which
 * chooses between attacking, waiting on the ground and advancing the hop state machine. The
 * machine runs Grounded, then Charging (a short windup from BeginHopCharge), then Airborne (an arc
 * planned by StartHop), then back to Grounded with a speed-dependent pause. UpdateMovement
 * advances both timed phases each frame, and pool reuse refreshes the animator and player
 * references and restarts the enemy grounded.
 */
using UnityEngine;

/// <summary>
/// Sporekin: chunky boss-lane bad guy that shoves around in squishy little hops.
/// It keeps chasing through the generic enemy AI, but its movement state is tuned
/// to look like heavy jumps instead of a rigid capsule gliding across the ground.
/// </summary>
public class SporekinAI : BaseEnemyAI
{
    private enum HopState
    {
        Grounded,
        Charging,
        Airborne
    }

    private Transform playerTransform;
    private SporekinAnimator sporekinAnimator;
    private IEnemyAnimator enemyAnimator;

    private HopState hopState = HopState.Grounded;
    private Vector3 hopStart;
    private Vector3 hopEnd;
    /// <summary>
    /// Shared by the charging and airborne phases and reset at the start of each.
    /// </summary>
    private float hopTimer;
    /// <summary>
    /// Holds the windup length while charging, then the flight time once airborne.
    /// </summary>
    private float hopDuration;
    private float hopHeight;
    /// <summary>
    /// Time before which a grounded Sporekin will not begin charging.
    /// </summary>
    private float nextHopAt;
    /// <summary>
    /// Random phase offset for the mid-air wobble, so separate Sporekins do not wobble in sync.
    /// </summary>
    private float hopSeed;

    // Cache the king behavior once so per-hit deflect checks are cheap.
    private SporeKingBehavior cachedSporeKing;
    /// <summary>
    /// Set after the first lookup, so a missing king is also cached and never searched for again.
    /// </summary>
    private bool sporeKingChecked;

    protected override void Awake()
    {
        var temporaryAnimator = GetComponent<SporekinAnimator>() ?? GetComponentInChildren<SporekinAnimator>(true);
        if (temporaryAnimator != null) temporaryAnimator.BuildVisualAndLayer();
        
        base.Awake();
        CacheAnimator();
        playerTransform = FindPlayer();
        hopSeed = Random.Range(0f, 1000f);
    }
    private void CacheAnimator()
    {
        sporekinAnimator = GetComponent<SporekinAnimator>();
        if (sporekinAnimator == null) sporekinAnimator = GetComponentInChildren<SporekinAnimator>(true);
        enemyAnimator = sporekinAnimator;
        // Falls back to any renderer in the hierarchy, including inactive ones.
        if (enemyRenderer == null) enemyRenderer = GetComponentInChildren<Renderer>(true);
    }

    protected override void UpdateAI()
    {
        if (playerTransform == null) playerTransform = FindPlayer();
        if (playerTransform == null)
        {
            var tree = TreeHealth.Instance;
            if (tree != null)
            {
                currentTarget = tree.transform;
                // Tree fallback: the hop is aimed at the tree, but the colour is not updated on
                // this path.
                UpdateHopToward(tree.transform.position, DistanceToSurface(tree.transform));
            }
            return;
        }

        float distanceToPlayer = DistanceToSurface(playerTransform);
        currentTarget = playerTransform;
        UpdateHopToward(playerTransform.position, distanceToPlayer);
        UpdateVisualState();
    }

    private void UpdateHopToward(Vector3 target, float dist)
    {
        // Inside attack range, a hop already in flight or charging is finished through
        // UpdateMovement; attacks only happen while grounded.
        if (dist <= attackRange)
        {
            hasDestination = false;
            if (hopState == HopState.Grounded && CurrentState != EnemyState.Attacking)
                CurrentState = EnemyState.Idle;

            enemyAnimator?.SetMoving(false);
            sporekinAnimator?.SetWindupPose(0f);
            if (hopState == HopState.Grounded && currentTarget != null && CanAttack())
            {
                Attack(currentTarget.gameObject);
            }
            else if (hopState != HopState.Grounded)
            {
                UpdateMovement();
            }
            return;
        }

        // Out of range, but with an attack still playing, the Sporekin stays put until the attack
        // ends.
        if (CurrentState == EnemyState.Attacking && hopState == HopState.Grounded)
        {
            enemyAnimator?.SetMoving(false);
            sporekinAnimator?.SetWindupPose(0f);
            return;
        }

        if (CurrentState != EnemyState.Attacking) CurrentState = EnemyState.Moving;

        if (hopState == HopState.Grounded)
        {
            enemyAnimator?.SetMoving(false);
            // While grounded, the Sporekin waits for nextHopAt before winding up.
            if (Time.time >= nextHopAt) BeginHopCharge();
            return;
        }

        UpdateMovement();
    }

    private void BeginHopCharge()
    {
        hopState = HopState.Charging;
        hopTimer = 0f;
        // The windup lasts 0.10 to 0.16 s and is stored in hopDuration.
        hopDuration = Random.Range(0.10f, 0.16f);
        hasDestination = false;
        enemyAnimator?.SetMoving(false);
    }

    protected override void UpdateMovement()
    {
        if (hopState == HopState.Charging)
        {
            hopTimer += Time.deltaTime;
            // The Max guards against dividing by zero.
            float windup = Mathf.Clamp01(hopTimer / Mathf.Max(0.01f, hopDuration));
            sporekinAnimator?.SetWindupPose(windup);
            FaceCurrentTarget(12f);

            if (windup >= 1f) StartHop();
            return;
        }

        if (hopState != HopState.Airborne) return;

        hopTimer += Time.deltaTime;
        float t = Mathf.Clamp01(hopTimer / Mathf.Max(0.01f, hopDuration));
        // Smoothstep eases the ground travel, while the sine arc peaks at t 0.5 at hopHeight; e.g.
        // t 0.25 gives smoothT 0.156 and arc 0.707.
        float smoothT = t * t * (3f - 2f * t);
        float arc = Mathf.Sin(t * Mathf.PI);
        // Scaling by the arc makes the wobble zero at take-off and landing.
        float wobble = Mathf.Sin((t * 6f + hopSeed) * Mathf.PI) * arc;

        Vector3 pos = Vector3.Lerp(hopStart, hopEnd, smoothT);
        pos.y = Mathf.Lerp(hopStart.y, hopEnd.y, smoothT) + arc * hopHeight;
        transform.position = pos;

        FaceDirection(hopEnd - hopStart, 16f);
        sporekinAnimator?.SetJumpPose(t, arc, wobble);

        if (t >= 1f)
        {
            // Snaps exactly onto the planned end point, then lands and schedules the next hop.
            transform.position = hopEnd;
            hopState = HopState.Grounded;
            hasDestination = false;
            CurrentState = EnemyState.Idle;
            nextHopAt = Time.time + GetLandingPause();
            enemyAnimator?.SetMoving(false);
            sporekinAnimator?.PlayLandingSquash();
        }
    }

    private void StartHop()
    {
        // With no target, the Sporekin aims one unit ahead.
        Vector3 targetPos = currentTarget != null ? currentTarget.position : transform.position + transform.forward;
        Vector3 toTarget = targetPos - transform.position;
        toTarget.y = 0f;
        // A target under 0.2 units away horizontally (0.04 squared) ends the hop in place.
        if (toTarget.sqrMagnitude < 0.04f)
        {
            FinishHopWithoutMoving();
            return;
        }

        Vector3 dir = toTarget.normalized;
        float targetDistance = toTarget.magnitude;
        float maxHopJump = Mathf.Clamp(moveSpeed * 0.85f, 1.15f, 3.4f);
        float stopDist = Mathf.Max(attackRange * 0.65f, 0.65f);
        // Example: moveSpeed 3 gives a max hop of 2.55; attackRange 2 gives a stop distance of
        // 1.3. A target 5 away gives a 2.55 hop, and one 1 away gives -0.3, clamped up to 0.45.
        float hopDistance = Mathf.Clamp(targetDistance - stopDist, 0.45f, maxHopJump);

        hopStart = transform.position;
        hopEnd = hopStart + dir * hopDistance;
        hopEnd.y = hopStart.y;

        float sporeRadius = capsuleCollider != null ? capsuleCollider.radius * transform.lossyScale.x : 0.5f;
        // hopEnd is passed by reference and may be adjusted, using the collider radius scaled by
        // X, or 0.5 without a collider.
        ClampOutsideTree(ref hopEnd, sporeRadius);

        // Faster Sporekins hop quicker and longer hops arc higher; e.g. moveSpeed 3 gives 0.375 s,
        // and a 2.55 hop gives a height of about 0.87.
        hopDuration = Mathf.Clamp(0.48f - moveSpeed * 0.035f, 0.28f, 0.43f);
        hopHeight = Mathf.Lerp(0.42f, 0.95f, Mathf.Clamp01(hopDistance / 3f));
        hopTimer = 0f;
        hopSeed = Random.Range(0f, 1000f);
        hopState = HopState.Airborne;

        enemyAnimator?.SetMoving(true);
        sporekinAnimator?.SetWindupPose(0f);
        sporekinAnimator?.SetJumpPose(0f, 0f, 0f);
        FaceDirection(dir, 30f);
    }

    private void FinishHopWithoutMoving()
    {
        hopState = HopState.Grounded;
        hopTimer = 0f;
        nextHopAt = Time.time + GetLandingPause();
        enemyAnimator?.SetMoving(false);
        sporekinAnimator?.SetWindupPose(0f);
        sporekinAnimator?.PlayLandingSquash();
    }

    private float GetLandingPause()
    {
        // A speed of 1.2 or less pauses 0.24 s and 5 or more pauses 0.10 s, plus up to 0.05 s at
        // random; e.g. a speed of 3.1 gives 0.17 s plus the random part.
        float speedT = Mathf.InverseLerp(1.2f, 5f, moveSpeed);
        return Mathf.Lerp(0.24f, 0.10f, speedT) + Random.Range(0f, 0.05f);
    }

    private void FaceCurrentTarget(float turnSpeed)
    {
        if (currentTarget == null) return;
        Vector3 dir = currentTarget.position - transform.position;
        dir.y = 0f;
        FaceDirection(dir, turnSpeed);
    }

    private void FaceDirection(Vector3 dir, float turnSpeed)
    {
        dir.y = 0f;
        // Near-zero directions are skipped, which avoids LookRotation on a zero vector.
        if (dir.sqrMagnitude < 0.01f) return;
        Quaternion targetRot = Quaternion.LookRotation(dir.normalized);
        // The Slerp factor is turnSpeed times the frame time, clamped at 1, so high turn speeds
        // snap almost at once.
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, turnSpeed * Time.deltaTime);
    }

    public override void SetColorTier(EnemyColorTier tier)
    {
        base.SetColorTier(tier);
        // The animator is looked up again, so the tier reaches it even if the cached reference was
        // not yet set.
        CacheAnimator();
        if (sporekinAnimator != null)
            sporekinAnimator.SetTier(tier);
    }

    public override void ReinitFromPool(Vector3 position, float scale)
    {
        base.ReinitFromPool(position, scale);
        CacheAnimator();
        sporekinAnimator?.ResetForPool();
        playerTransform = FindPlayer();
        hopState = HopState.Grounded;
        hopTimer = 0f;
        // The random 0.05 to 0.18 s delay staggers the first hop of Sporekins spawned together.
        nextHopAt = Time.time + Random.Range(0.05f, 0.18f);
        hopSeed = Random.Range(0f, 1000f);
        sporekinAnimator?.SetWindupPose(0f);
        sporekinAnimator?.SetJumpPose(0f, 0f, 0f);
    }

    public override void OnPoolSpawn()
    {
        base.OnPoolSpawn();
        CacheAnimator();
        sporekinAnimator?.ResetForPool();
        // Removing before adding keeps a single handler across repeated pool spawns.
        OnEnemyDamaged -= OnSporekinHit;
        OnEnemyDamaged += OnSporekinHit;
    }

    private void OnSporekinHit(BaseEnemyAI enemy, float damage)
    {
        enemyAnimator?.PlayHitReaction();
    }

    protected override void UpdateVisualState()
    {
        if (sporekinAnimator == null) CacheAnimator();
        // Skipped when maxHealth is not positive, which avoids dividing by zero.
        if (sporekinAnimator == null || maxHealth <= 0f) return;
        sporekinAnimator.SetHealth01(currentHealth / maxHealth, CurrentState == EnemyState.Attacking);
    }

    // ---- Sporekin King deflect routing ----

    private SporeKingBehavior GetSporeKing()
    {
        if (!sporeKingChecked)
        {
            sporeKingChecked = true;
            cachedSporeKing = GetComponent<SporeKingBehavior>();
        }
        return cachedSporeKing;
    }

    protected override bool ShouldBlockIncomingDamage(HitEffectType hitEffect, bool suppressVFX)
    {
        var king = GetSporeKing();
        // Damage is blocked only when a king behaviour is present and it chooses to deflect.
        return king != null && king.ShouldDeflectDamageFromPlayer();
    }

    protected override void PlayBlockedFeedback()
    {
        var king = GetSporeKing();
        // The king's shield feedback takes priority; the base feedback plays only when the king is
        // absent or reports that it played nothing.
        if (king != null && king.TryPlayShieldDeflectFeedback()) return;
        // Otherwise fall back to base behavior.
        base.PlayBlockedFeedback();
    }

    protected override QuestSampleSource GetQuestSampleSource()
    {
        return QuestSampleSource.SporekinFamily;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        OnEnemyDamaged -= OnSporekinHit;
    }
}
