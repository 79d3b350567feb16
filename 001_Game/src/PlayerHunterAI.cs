/*
 * Drives a slime enemy that chases the player's position and attacks within range. It falls back
 * to the tree, or to a fixed point, while no player can be found. It plugs into BaseEnemyAI
 * through overrides: per-frame UpdateAI, health-tinted colouring, boss-only potion drops, and an
 * animated death that returns the enemy to its pool. A hit-reaction handler is attached to
 * OnEnemyDamaged on pool spawn and detached in OnDestroy.
 */
using UnityEngine;

/// <summary>
/// Player Hunter enemy AI - chases and attacks the player.
/// </summary>
public class PlayerHunterAI : BaseEnemyAI
{
    private Transform playerTransform;
    private SlimeAnimator slimeAnimator;

    protected override void Awake()
    {
        base.Awake();
        playerTransform = FindPlayer();
        slimeAnimator = GetComponentInChildren<SlimeAnimator>();
        FindSlimeBodyRenderer();
    }

    protected override void Start()
    {
        base.Start();
        // Runs after base.Start, so colorTier is used as the base class leaves it.
        SetupSlimeMaterial(colorTier.bright, colorTier.emission);
    }

    /// <summary>Hit-react animation when this enemy is damaged.</summary>
    private void OnSlimeHit(BaseEnemyAI enemy, float damage)
    {
        if (slimeAnimator != null) slimeAnimator.PlayHitReaction();
    }

    protected override void UpdateAI()
    {
        // The player lookup is retried every frame until it succeeds. Each retried frame ends
        // early after steering, so no attack or recolour happens.
        if (playerTransform == null)
        {
            playerTransform = FindPlayer();
            // Player might not exist yet — fall back to wandering toward the tree
            if (playerTransform == null)
            {
                var tree = TreeHealth.Instance;
                if (tree != null)
                {
                    MoveTo(tree.transform.position);
                    if (hasDestination && CurrentState != EnemyState.Attacking)
                        UpdateMovement();
                }
                else
                {
                    MoveTo(Vector3.up); // safe generic fallback
                    if (hasDestination && CurrentState != EnemyState.Attacking)
                        UpdateMovement();
                }
                return;
            }
        }

        // The distance is measured to the player's surface rather than its pivot, and compared
        // with attackRange.
        float distanceToPlayer = DistanceToSurface(playerTransform);
        currentTarget = playerTransform;

        if (distanceToPlayer <= attackRange)
        {
            // Close enough to attack — stop moving and strike
            hasDestination = false;
            // Clearing the destination stops UpdateMovement. An attack already under way keeps its
            // Attacking state.
            if (CurrentState != EnemyState.Attacking)
                CurrentState = EnemyState.Idle;
            if (slimeAnimator != null) slimeAnimator.SetMoving(false);
            // CanAttack gates the strike rate, so standing in range does not attack every frame.
            if (CanAttack()) Attack(playerTransform.gameObject);
        }
        else
        {
            // Chase the player
            MoveTo(playerTransform.position);
            if (slimeAnimator != null) slimeAnimator.SetMoving(true);
        }

        // Movement is suppressed while attacking, even if a chase destination was just set.
        if (hasDestination && CurrentState != EnemyState.Attacking)
            UpdateMovement();

        UpdateVisualState();
    }

    protected override void TriggerDeathEffects()
    {
        DisableColliderForDeath();
    }

    protected override void StartDeathSequence()
    {
        if (slimeAnimator != null)
        {
            slimeAnimator.SetMoving(false);
            // With an animator, the enemy returns to the pool only when the death animation calls
            // back. The base sequence is used otherwise.
            slimeAnimator.PlayDeath(() => ReturnToPool());
        }
        else
        {
            base.StartDeathSequence();
        }
    }

    /// <summary>Called when pulling from the pool.</summary>
    public override void OnPoolSpawn()
    {
        base.OnPoolSpawn();
        // Hit reactions are subscribed only when a SlimeAnimator exists.
        if (slimeAnimator != null)
            OnEnemyDamaged += OnSlimeHit;
    }

    /// <summary>Called when reusing a pooled enemy.</summary>
    public override void ReinitFromPool(Vector3 position, float scale)
    {
        base.ReinitFromPool(position, scale);
        playerTransform = FindPlayer();
    }

    /// <summary>
    /// Recolour the material to reflect health and state.
    /// Health high → bright tier colour. Health low → dark tier colour.
    /// </summary>
    protected override void UpdateVisualState()
    {
        if (enemyRenderer == null) return;

        // 30 of 100 HP gives 0.3, a colour 30% of the way from the dark tier colour to the bright
        // one.
        float healthPercent = currentHealth / maxHealth;
        Color healthColor = Color.Lerp(colorTier.dark, colorTier.bright, healthPercent);

        switch (CurrentState)
        {
            case EnemyState.Idle:
            case EnemyState.Moving:
                SetBaseColor(healthColor);
                break;
            case EnemyState.Attacking:
                SetBaseColor(new Color(1.0f, 0.7f, 0.2f, 1f)); // Orange attack flash
                break;
            // Dead leaves whatever colour was last set.
            case EnemyState.Dead:
                break;
        }
    }

    protected override float GetPotionDropChance()
    {
        // Only bosses can drop potions, using the configured chance or 0.5 without a config. Other
        // hunters return 0.
        if (isBoss || GetComponent<BossBehavior>() != null)
            return GameBalanceConfig.Instance ? GameBalanceConfig.Instance.bossPotionDropChance : 0.5f;
        return 0f;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        OnEnemyDamaged -= OnSlimeHit;
    }
}
