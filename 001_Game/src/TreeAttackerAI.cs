/*
 * Drives a slime enemy that walks to the shared tree and damages it, then switches to chasing the
 * player once it has taken enough hits. Awake, ReinitFromPool and UpdateAI look up the tree
 * through TreeHealth.Instance and the player through FindPlayer, and UpdateAI retries either one
 * while it is missing. The damage overrides pass through ApplyAggroFromPlayerHit, which counts
 * hits toward aggro and pauses tree damage. UpdateAI then chooses between UpdatePlayerChase and
 * approaching the tree. ReinitFromPool clears the per-life state (aggro flag, hit count, touch and
 * pause timers), so a pooled instance starts fresh.
 */
using UnityEngine;

public class TreeAttackerAI : BaseEnemyAI
{
    private Transform treeTransform;
    private TreeHealth treeHealth;
    private Transform playerTransform;
    /// <summary>
    /// Number of hits needed before the slime switches to the player; InitializeForWave sets it
    /// again for each wave.
    /// </summary>
    private int hitsToAggro = 2;
    /// <summary>
    /// Minimum seconds between the proximity tree touches in UpdateAI, kept separately from the
    /// base attack cooldown.
    /// </summary>
    private float attackerTreeCooldown = 3f;

    private SlimeAnimator slimeAnimator;
    private bool aggroedOnPlayer = false;
    private int playerHitCount = 0;
    private float lastTreeTouchTime = 0f;
    /// <summary>
    /// Time.time before which proximity tree touches are blocked; every counted player hit pushes
    /// it forward.
    /// </summary>
    private float treeAttackPauseUntil = 0f;

    protected override void Awake()
    {
        base.Awake();

        TreeHealth treeInstance = TreeHealth.Instance;
        if (treeInstance != null)
        {
            treeTransform = treeInstance.transform;
            treeHealth = treeInstance;
        }

        playerTransform = FindPlayer();
        slimeAnimator = GetComponentInChildren<SlimeAnimator>();
        FindSlimeBodyRenderer();
    }

    public override void InitializeForWave(int wave)
    {
        base.InitializeForWave(wave);
        // Waves 1 to 10 aggro on the first hit; from wave 11 on it takes two hits.
        hitsToAggro = wave <= 10 ? 1 : 2;
    }

    protected override void Start()
    {
        base.Start();

        SetupSlimeMaterial(colorTier.bright, colorTier.emission);
    }

    private void OnSlimeHit(BaseEnemyAI enemy, float damage)
    {
        if (slimeAnimator != null)
        {
            slimeAnimator.PlayHitReaction();
        }
    }

    public override void TakeDamage(float damageAmount)
    {
        // The hit is counted before the base damage is applied, so the dead check inside sees the
        // enemy as it was before this blow.
        ApplyAggroFromPlayerHit();
        base.TakeDamage(damageAmount);
    }

    public override void TakeDamage(float damageAmount, HitEffectType hitEffect)
    {
        ApplyAggroFromPlayerHit();
        base.TakeDamage(damageAmount, hitEffect);
    }

    public override void TakeDamageNoAggro(float damageAmount)
    {
        if (CurrentState == EnemyState.Dead) return;
        // Calls base TakeDamage directly, so neither the hit counter nor the tree pause changes.
        base.TakeDamage(damageAmount);
    }

    public override void TakeDamageFromMana(float damageAmount)
    {
        ApplyAggroFromPlayerHit();
        base.TakeDamageFromMana(damageAmount);
    }

    public override void TakeDamageFromMana(float damageAmount, HitEffectType hitEffect)
    {
        ApplyAggroFromPlayerHit();
        base.TakeDamageFromMana(damageAmount, hitEffect);
    }

    public override void TakeDamageNoVFX(float damageAmount, bool isMana = false)
    {
        ApplyAggroFromPlayerHit();
        base.TakeDamageNoVFX(damageAmount, isMana);
    }

    public override void AggroOnPlayer()
    {
        if (CurrentState == EnemyState.Dead) return;

        aggroedOnPlayer = true;
        // Sets the counter to the threshold, as if the required hits had been taken.
        playerHitCount = hitsToAggro;
        if (playerTransform == null)
            playerTransform = FindPlayer();
    }

    private void ApplyAggroFromPlayerHit()
    {
        if (CurrentState == EnemyState.Dead) return;

        // Every counted hit delays tree touches by four seconds, even when aggro is already set.
        treeAttackPauseUntil = Time.time + 4f;

        if (aggroedOnPlayer) return;

        playerHitCount++;
        // Example: with hitsToAggro at 2, the first hit makes the count 1 and the second makes it
        // 2, which turns on aggro.
        if (playerHitCount >= hitsToAggro)
            aggroedOnPlayer = true;
    }

    /// <summary>
    /// 2D distance from enemy to nearest tree edge.
    /// </summary>
    private float FlatDistanceToTree()
    {
        // With no tree, the large distance keeps both range checks in UpdateAI false.
        if (treeHealth == null)
            return 999f;
        return treeHealth.DistanceToBark(transform.position);
    }

    protected override void UpdateAI()
    {
        if (playerTransform == null)
            playerTransform = FindPlayer();

        // The tree may not exist yet when this enemy wakes, so it is looked up again every frame
        // until found.
        if (treeTransform == null)
        {
            TreeHealth treeInstance = TreeHealth.Instance;
            if (treeInstance != null)
            {
                treeTransform = treeInstance.transform;
                treeHealth = treeInstance;
            }
        }

        // Once aggroed, the tree is ignored for the rest of this life.
        if (aggroedOnPlayer && playerTransform != null)
        {
            UpdatePlayerChase();
            return;
        }

        if (treeTransform != null)
        {
            float distance = FlatDistanceToTree();
            currentTarget = treeTransform;
            // A touch needs the hit pause to be over, the touch cooldown (3 seconds by default) to
            // have passed, and a living tree.
            bool allowTreeTouch = Time.time >= treeAttackPauseUntil && Time.time >= lastTreeTouchTime + attackerTreeCooldown
                                  && treeHealth != null && treeHealth.IsAlive();

            // The touch reaches two units beyond attackRange, so it can damage the tree while the
            // slime is still closing in; it is separate from the Attack call below.
            if (distance <= attackRange + 2f && allowTreeTouch)
            {
                treeHealth.TakeDamage(attackDamage);
                lastTreeTouchTime = Time.time;
            }

            // Inside attackRange, movement stops and the normal attack runs; the Attacking state
            // is kept so an ongoing attack is not cut off.
            if (distance <= attackRange)
            {
                hasDestination = false;
                if (CurrentState != EnemyState.Attacking)
                    CurrentState = EnemyState.Idle;

                if (slimeAnimator != null)
                    slimeAnimator.SetMoving(false);

                if (CanAttack())
                    Attack(treeTransform.gameObject);
            }
            else
            {
                MoveTo(treeTransform.position);
                if (slimeAnimator != null)
                    slimeAnimator.SetMoving(true);
            }
        }
        else if (playerTransform != null)
        {
            // With no tree, the player becomes the target for the rest of this life.
            aggroedOnPlayer = true;
            UpdatePlayerChase();
            return;
        }
        else
        {
            // With neither tree nor player, the slime heads toward world point (0, 1, 0) and skips
            // the visual update.
            MoveTo(Vector3.up);
            if (hasDestination && CurrentState != EnemyState.Attacking)
                UpdateMovement();
            return;
        }

        if (hasDestination && CurrentState != EnemyState.Attacking)
            UpdateMovement();

        UpdateVisualState();
    }

    private void UpdatePlayerChase()
    {
        // Uses the base DistanceToSurface measure, while the tree path uses DistanceToBark.
        float distance = DistanceToSurface(playerTransform);
        currentTarget = playerTransform;

        if (distance <= attackRange)
        {
            hasDestination = false;
            if (CurrentState != EnemyState.Attacking)
                CurrentState = EnemyState.Idle;

            if (slimeAnimator != null)
                slimeAnimator.SetMoving(false);

            if (CanAttack())
                Attack(playerTransform.gameObject);
        }
        else
        {
            MoveTo(playerTransform.position);
            if (slimeAnimator != null)
                slimeAnimator.SetMoving(true);
        }

        if (hasDestination && CurrentState != EnemyState.Attacking)
            UpdateMovement();

        UpdateVisualState();
    }

    protected override void DealDamageTo(GameObject target)
    {
        // Base attacks that land on the tree go straight to TreeHealth; any other target gets the
        // base handling.
        if (treeHealth != null && target == treeTransform.gameObject)
        {
            treeHealth.TakeDamage(attackDamage);
            return;
        }

        base.DealDamageTo(target);
    }

    protected override float GetPotionDropChance()
    {
        var balance = GameBalanceConfig.Instance;
        // Falls back to a 3 percent drop chance when no balance config exists.
        return balance != null ? balance.treeAttackerPotionDropChance : 0.03f;
    }

    protected override void TriggerDeathEffects()
    {
        // Only the collider is disabled; no other death effects are started here.
        DisableColliderForDeath();
    }

    protected override void StartDeathSequence()
    {
        if (slimeAnimator != null)
        {
            slimeAnimator.SetMoving(false);
            // The enemy returns to the pool when the animator's death callback fires.
            slimeAnimator.PlayDeath(() => ReturnToPool());
        }
        else
        {
            base.StartDeathSequence();
        }
    }

    public override void SetColorTier(EnemyColorTier tier)
    {
        // Tier colours are darkened to 65 percent, once, here.
        tier.bright *= 0.65f;
        tier.dark *= 0.65f;
        base.SetColorTier(tier);
    }

    public override void OnPoolSpawn()
    {
        base.OnPoolSpawn();
        // The hit-reaction handler is attached only when Awake found a SlimeAnimator.
        if (slimeAnimator != null)
            OnEnemyDamaged += OnSlimeHit;
    }

    public override void ReinitFromPool(Vector3 position, float scale)
    {
        base.ReinitFromPool(position, scale);
        aggroedOnPlayer = false;
        playerHitCount = 0;
        lastTreeTouchTime = 0f;
        treeAttackPauseUntil = 0f;
        // The player and tree are looked up again on each reuse instead of being kept from the
        // previous life.
        playerTransform = FindPlayer();
        TreeHealth treeInstance = TreeHealth.Instance;
        if (treeInstance != null)
        {
            treeTransform = treeInstance.transform;
            treeHealth = treeInstance;
        }
    }

    protected override void UpdateVisualState()
    {
        if (enemyRenderer == null) return;

        // Example: at half health the colour sits halfway between the dark tone and the base
        // colour; an aggroed slime's base colour is 30 percent of the way toward white.
        float healthPercent = currentHealth / maxHealth;
        Color baseColor = aggroedOnPlayer
            ? Color.Lerp(colorTier.bright, Color.white, 0.3f)
            : colorTier.bright;
        Color tierColor = Color.Lerp(colorTier.dark, baseColor, healthPercent);

        // States other than Idle, Moving and Attacking leave the colour unchanged.
        switch (CurrentState)
        {
            case EnemyState.Idle:
            case EnemyState.Moving:
                SetBaseColor(tierColor);
                break;
            case EnemyState.Attacking:
                SetBaseColor(new Color(1f, 0.6f, 0f, 1f));
                break;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Removes the hit reaction added in OnPoolSpawn.
        OnEnemyDamaged -= OnSlimeHit;
    }
}
