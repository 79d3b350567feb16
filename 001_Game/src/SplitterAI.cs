/*
 * Drives a three-tier slime enemy: when a King or Medium dies, it plays a squash animation and
 * spawns two or four lower-tier children in its place, while Smalls die normally and are the only
 * tier that gives loot. InitializeAsSplitter scales the wave stats by tier multipliers from
 * GameBalanceConfig. UpdateAI then sends Smalls to the tree and larger tiers to the player, each
 * falling back to the other target. Die sets hasSplit and runs SplitCoroutine, which calls
 * SpawnChild for each child and then pushes the parent into a static stack pool shared by every
 * splitter. Children come from that pool or from a lazily built template cloned from the
 * GreenSlime resource, with its PlayerHunterAI swapped for this component.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Splitter enemy: green slime that splits on death.
/// Three tiers: King splits into two Mediums, Medium splits into four Smalls, Small just dies.
/// King and Medium target the player. If no player is found, they shift to the tree.
/// Small targets the tree and falls back to the player if there is no tree.
/// Splitting animation: squeezes, flattens, then splits apart like a slime ball.
/// Built on top of GreenSlime prefab with custom AI.
/// </summary>
public class SplitterAI : BaseEnemyAI
{
    /// <summary>
    /// Loaded from Resources at most once and shared by all splitters; it is only used as the
    /// source for splitterReadyTemplate.
    /// </summary>
    private static UnityEngine.GameObject cachedSlimePrefab;
    /// <summary>
    /// Inactive clone of the slime prefab that carries SplitterAI instead of PlayerHunterAI.
    /// Instantiated copies inherit its inactive state, which is why SpawnChild has to call
    /// SetActive(true).
    /// </summary>
    private static GameObject splitterReadyTemplate;
    /// <summary>
    /// Static LIFO pool of deactivated splitters shared across all instances; the capacity of 32 is
    /// only an initial size, not a limit.
    /// </summary>
    private static readonly Stack<GameObject> splitterPool = new Stack<GameObject>(32);
    
    /// <summary>
    /// Set by InitializeAsSplitter; it decides the chase target, loot, potion chance and whether
    /// death splits.
    /// </summary>
    private SplitterTier tier;
    private Transform playerTransform;
    private Transform treeTransform;
    private TreeHealth treeHealth;
    
    // Animation
    private SlimeAnimator slimeAnimator;
    /// <summary>
    /// Once true, Die falls through to the normal base death, so a parent can split only once;
    /// SpawnChild clears it on reused children.
    /// </summary>
    private bool hasSplit = false;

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
        SetupSlimeMaterial(colorTier.bright, colorTier.emission);
        if (TreeHealth.Instance != null)
        {
            treeHealth = TreeHealth.Instance;
            treeTransform = treeHealth.transform;
        }
        if (slimeAnimator != null)
        {
            // The hit reaction is only subscribed when an animator exists; OnDestroy removes it.
            OnEnemyDamaged += OnSplitterHit;
        }
    }
    
    private void OnSplitterHit(BaseEnemyAI enemy, float damage)
    {
        if (slimeAnimator != null)
            slimeAnimator.PlayHitReaction();
    }

    /// <summary>
    /// Initialize splitter with specific tier stats.
    /// </summary>
    public void InitializeAsSplitter(int wave, SplitterTier splitterTier)
    {
        // Base wave stats must be set first because the tier cases below multiply them; e.g. if
        // the wave gives 100 HP and splitterKingHPMult is 3, a King ends with 300.
        InitializeForWave(wave);
        tier = splitterTier;
        
        var cfg = GameBalanceConfig.Instance;
        
        switch (tier)
        {
            case SplitterTier.King:
                maxHealth *= cfg.splitterKingHPMult;
                moveSpeed *= cfg.splitterKingSpeedMult;
                attackDamage *= cfg.splitterKingDmgMult;
                touchDamage = attackDamage;
                break;
            case SplitterTier.Medium:
                maxHealth *= cfg.splitterMediumHPMult;
                moveSpeed *= cfg.splitterMediumSpeedMult;
                // Medium and Small also get a flat per-wave speed bonus after the multiplier, e.g.
                // wave 5 with a bonus of 0.1 adds 0.5.
                moveSpeed += wave * cfg.splitterMediumSpeedBonusPerWave;
                attackDamage *= cfg.splitterMediumDmgMult;
                touchDamage = attackDamage;
                break;
            case SplitterTier.Small:
                maxHealth *= cfg.splitterSmallHPMult;
                moveSpeed *= cfg.splitterSmallSpeedMult;
                moveSpeed += wave * cfg.splitterSmallSpeedBonusPerWave;
                attackDamage *= cfg.splitterSmallDmgMult;
                touchDamage = attackDamage;
                break;
        }
        
        // Health is refilled only after maxHealth is scaled, so every tier starts at full health.
        currentHealth = maxHealth;
        
        // Set scale
        float splitterScale = tier == SplitterTier.King ? cfg.splitterKingScale 
                            : (tier == SplitterTier.Medium ? cfg.splitterMediumScale 
                                                            : cfg.splitterSmallScale);
        // Scales below 1 are clamped for range purposes, so a Small at scale 0.6 keeps attackRange
        // 2 and touchRange 1.8, while a King at 2.5 gets 5 and 4.5.
        float scaleMult = Mathf.Max(1f, splitterScale);
        
        attackRange = 2f * scaleMult;
        touchRange = 1.8f * scaleMult;
        
        if (capsuleCollider != null)
        {
            // Every tier gets the same collider centre and height, regardless of its scale value.
            capsuleCollider.center = Vector3.zero;
            capsuleCollider.height = 2f;
        }

        // Only Small drops XP
        if (tier != SplitterTier.Small)
        {
            experienceValue = 0;
        }
    }

    protected override void UpdateAI()
    {
        // Smalls go for the tree; Kings and Mediums go for the player.
        if (tier == SplitterTier.Small)
        {
            UpdateTreeChase();
        }
        else
        {
            UpdatePlayerChase();
        }
    }
    
    private void UpdatePlayerChase()
    {
        // Re-validate player target if can't find it
        if (playerTransform == null)
        {
            // The player is looked up again on every frame that it is missing; with neither a
            // player nor a tree, the splitter does nothing that frame.
            playerTransform = FindPlayer();
            if (playerTransform == null)
            {
                // Fallback to tree
                if (treeTransform != null)
                {
                    MoveTo(treeTransform.position);
                    // In this fallback the splitter only walks to the tree; it never attacks it or
                    // updates its colour here.
                    if (hasDestination && CurrentState != EnemyState.Attacking) UpdateMovement();
                }
                return;
            }
        }
        
        // Player distance is measured to the surface, whereas UpdateTreeChase uses flat
        // centre-to-centre distance.
        float distanceToPlayer = DistanceToSurface(playerTransform);
        currentTarget = playerTransform;
        
        if (distanceToPlayer <= attackRange)
        {
            // Clearing the destination halts movement, and an Attacking state is left alone so
            // that an attack in progress is not cut off.
            hasDestination = false;
            if (CurrentState != EnemyState.Attacking) CurrentState = EnemyState.Idle;
            if (slimeAnimator != null) slimeAnimator.SetMoving(false);
            
            if (CanAttack())
            {
                Attack(playerTransform.gameObject);
            }
        }
        else
        {
            MoveTo(playerTransform.position);
            if (slimeAnimator != null) slimeAnimator.SetMoving(true);
        }

        // Movement runs in the same frame as MoveTo, but is skipped while attacking so the
        // splitter holds position.
        if (hasDestination && CurrentState != EnemyState.Attacking) UpdateMovement();
        UpdateVisualState();
    }

    private void UpdateTreeChase()
    {
        // Re-validate tree target if can't find it
        if (treeTransform == null)
        {
            if (TreeHealth.Instance != null)
            {
                treeHealth = TreeHealth.Instance;
                treeTransform = treeHealth.transform;
            }
            else
            {
                // Fallback to player
                if (playerTransform == null) playerTransform = FindPlayer();
                if (playerTransform != null)
                {
                    MoveTo(playerTransform.position);
                    if (hasDestination && CurrentState != EnemyState.Attacking) UpdateMovement();
                }
                return;
            }
        }
        
        // Height is ignored, so the distance is measured on the XZ plane only, e.g. a tree offset
        // by (3, 5, 4) counts as 5 away.
        Vector3 toTree = treeTransform.position - transform.position;
        toTree.y = 0f;
        float distanceToTree = toTree.magnitude;
        currentTarget = treeTransform;
        
        if (distanceToTree <= attackRange)
        {
            hasDestination = false;
            if (CurrentState != EnemyState.Attacking) CurrentState = EnemyState.Idle;
            if (slimeAnimator != null) slimeAnimator.SetMoving(false);
            
            if (CanAttack())
            {
                Attack(treeTransform.gameObject);
            }
        }
        else
        {
            MoveTo(treeTransform.position);
            if (slimeAnimator != null) slimeAnimator.SetMoving(true);
        }

        if (hasDestination && CurrentState != EnemyState.Attacking) UpdateMovement();
        UpdateVisualState();
    }

    protected override void DropLoot()
    {
        if (tier == SplitterTier.Small) base.DropLoot();
    }

    protected override float GetPotionDropChance()
    {
        // Only Smalls can drop a potion, at a 2% chance; the other tiers always return zero.
        return tier == SplitterTier.Small ? 0.02f : 0f;
    }
    
    protected override QuestSampleSource GetQuestSampleSource()
    {
        return QuestSampleSource.SplitterFamily;
    }

    protected override void Die()
    {
        // Small (or an already split splitter) just dies normally
        if (tier == SplitterTier.Small || hasSplit)
        {
            base.Die();
            return;
        }

        // King and Medium: trigger split animation
        hasSplit = true;
        // Because base.Die is not called on the splitting path, the quest sample, kill count and
        // death event below are all raised here instead.
        CurrentState = EnemyState.Dead;
        hasDestination = false;

        TryDropQuestSample(transform.position);

        // Notify GameManager
        if (GameManager.Instance != null)
        {
            GameManager.Instance.AddEnemyKilled();
        }

        // Subscribers see the parent die before its children exist; ReturnSplitterToPool later
        // clears this event.
        OnEnemyDeath?.Invoke(this);

        // Disable collider during split
        if (capsuleCollider != null) capsuleCollider.enabled = false;

        // Play split sound
        if (SFXManager.Instance != null) SFXManager.Instance.Play(SFXType.SplitterSplit, 0.5f);
        
        // Start the squeeze-flatten-split coroutine
        StartCoroutine(SplitCoroutine());
    }
    
    /// <summary>
    /// Coroutine that animates the splitter squeezing, flattening, then splitting apart.
    /// </summary>
    private IEnumerator SplitCoroutine()
    {
        var cfg = GameBalanceConfig.Instance;
        // Each of the two animation phases takes half the configured time, e.g. 0.6 s in total
        // gives 0.3 s per phase.
        float halfDur = cfg.splitterSplitDuration * 0.5f;
        
        // Stop slime bobbing
        if (slimeAnimator != null) slimeAnimator.SetMoving(false);
        
        Vector3 originalScale = transform.localScale;
        // The start position is captured once; the wobble offsets from it and the children are
        // placed around it.
        Vector3 pos = transform.position;
        
        // Compute split directions
        Vector3 forward = transform.forward;
        forward.y = 0f;
        // If the facing is almost vertical, the flattened vector would be near zero and Cross
        // would give no usable right vector, so world forward is used instead.
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        forward.Normalize();
        // Gives a horizontal vector perpendicular to the facing; a forward of (0,0,1) yields a
        // right of (1,0,0).
        Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
        
        // Phase 1: Squeeze horizontally - expand X/Z, compress Y
        float elapsed = 0f;
        while (elapsed < halfDur)
        {
            elapsed += Time.deltaTime;
            // On the last frame t can go slightly past 1, but Mathf.Lerp clamps it, so the shape
            // stops at exactly 1.6 by 0.6.
            float t = elapsed / halfDur;
            // Expand horizontally up to 1.6x, compress vertically to 0.6x
            float scaleXZ = Mathf.Lerp(1f, 1.6f, t);
            float scaleY = Mathf.Lerp(1f, 0.6f, t);
            transform.localScale = new Vector3(originalScale.x * scaleXZ, originalScale.y * scaleY, originalScale.z * scaleXZ);
            
            // Subtle widening wobble
            float wobble = Mathf.Sin(t * Mathf.PI * 6f) * 0.05f * (1f - t);
            // Three sine cycles over the phase, with an amplitude of 0.05 that fades to zero as t
            // reaches 1.
            transform.position = pos + Vector3.up * wobble;
            
            yield return null;
        }
        
        // Phase 2: Flatten and spread - continue expanding, compress further, brighten
        elapsed = 0f;
        while (elapsed < halfDur)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / halfDur;
            // Continue expanding out and flattening
            float scaleXZ = Mathf.Lerp(1.6f, 2.0f, t);
            // By the end of the phase the slime is twice as wide and a tenth of its height.
            float scaleY = Mathf.Lerp(0.6f, 0.1f, t);
            transform.localScale = new Vector3(originalScale.x * scaleXZ, originalScale.y * scaleY, originalScale.z * scaleXZ);
            
            // Brighten
            if (enemyRenderer != null)
            {
                // The colour blends from the tier's bright colour to white over the phase.
                Color flashColor = Color.Lerp(colorTier.bright, Color.white, t);
                MaterialHelper.SetBaseColor(enemyRenderer, flashColor);
            }
            
            yield return null;
        }
        
        // Determine child tiers
        SplitterTier childTier = tier == SplitterTier.King ? SplitterTier.Medium : SplitterTier.Small;
        // A King's two children sit this far out on either side; a Medium's four sit at half this
        // offset on both axes. With an offset of 1, Smalls land at (±0.5, ±0.5), about 0.71 from
        // the centre.
        float splitOffset = cfg.splitterChildSpawnOffset;
        
        if (tier == SplitterTier.King)
        {
            // King splits into 2 Mediums - launch out perpendicular to facing
            SpawnChild(childTier, pos + right * splitOffset);
            SpawnChild(childTier, pos - right * splitOffset);
        }
        else
        {
            // Medium splits into 4 Smalls - launch out diagonally
            float childOffset = splitOffset * 0.5f;
            SpawnChild(childTier, pos + right * childOffset + forward * childOffset);
            SpawnChild(childTier, pos - right * childOffset + forward * childOffset);
            SpawnChild(childTier, pos + right * childOffset - forward * childOffset);
            SpawnChild(childTier, pos - right * childOffset - forward * childOffset);
        }
        
        // Return parent splitter to the pool
        ReturnSplitterToPool(gameObject);
    }
    
    private void SpawnChild(SplitterTier childTier, Vector3 position)
    {
        var cfg = GameBalanceConfig.Instance;
        float childScale = childTier == SplitterTier.Medium ? cfg.splitterMediumScale : cfg.splitterSmallScale;
        // The spawn height is replaced by the tier scale value, so a Small with scale 0.6 spawns
        // at y 0.6 whatever the parent's height.
        position.y = childScale;
        
        GameObject child = GetSplitterFromPoolOrInstantiate(position);
        // When no template can be built, this child is simply not spawned.
        if (child == null) return;
        
        child.name = $"Splitter_{childTier}_W{waveNumber}";

        SplitterAI splitterChild = child.GetComponent<SplitterAI>();
        splitterChild.ReinitFromPool(position, childScale);
        // A reused object may still carry hasSplit from its previous life, which would stop it
        // from ever splitting.
        splitterChild.hasSplit = false;
        
        // Override color tier AFTER ReinitFromPool (which applies default splitter colors)
        EnemyColorTier parentColorTier = colorTier;
        
        // Activation comes before InitializeAsSplitter, so a freshly instantiated child has run
        // Awake before its stats are set.
        child.SetActive(true);
        
        splitterChild.InitializeAsSplitter(waveNumber, childTier);
        
        // Re-apply the parent's color tier to match visual appearance
        splitterChild.SetColorTier(parentColorTier);
        // Children inherit the parent's spawn point index.
        splitterChild.spawnPointIndex = spawnPointIndex;
        
        if (WaveManager.Instance != null)
        {
            // Each child's death is reported to the WaveManager; ReturnSplitterToPool clears this
            // subscription when the object is pooled.
            splitterChild.OnEnemyDeath += WaveManager.Instance.OnDynamicEnemyDefeated;
            WaveManager.Instance.RegisterSplitterChild(child);
        }
        
        // Play a pop-in scale animation for the child
        splitterChild.StartCoroutine(PopInAnimation(child.transform, childScale));
    }

    /// <summary>
    /// Creates a new, still inactive splitter from the template, bypassing the pool.
    /// </summary>
    public static GameObject InstantiateSplitterReady(Vector3 position)
    {
        var template = GetOrCreateSplitterTemplate();
        if (template == null) return null;
        return Object.Instantiate(template, position, Quaternion.identity);
    }

    private static GameObject GetSplitterFromPoolOrInstantiate(Vector3 position)
    {
        // Pops until a live object is found; destroyed Unity objects compare equal to null, so
        // they are dropped from the pool.
        while (splitterPool.Count > 0)
        {
            var obj = splitterPool.Pop();
            if (obj != null) return obj;
        }
        var template = GetOrCreateSplitterTemplate();
        if (template == null) return null;
        // The position argument only affects freshly instantiated objects; pooled ones are
        // returned as they are.
        return Object.Instantiate(template, position, Quaternion.identity);
    }

    private static void ReturnSplitterToPool(GameObject obj)
    {
        if (obj == null) return;
        var ai = obj.GetComponent<SplitterAI>();
        if (ai != null)
        {
            ai.StopAllCoroutines();
            // Dropping all death handlers means a reused object does not report to the subscribers
            // of its previous life.
            ai.OnEnemyDeath = null;
        }
        // The object is deactivated before it is stacked, so pooled splitters do not run.
        obj.SetActive(false);
        splitterPool.Push(obj);
    }

    public override void ReturnToPool()
    {
        // Bobbing is stopped first, then the same pooling path as a split parent is used.
        if (slimeAnimator != null) slimeAnimator.SetMoving(false);
        ReturnSplitterToPool(gameObject);
    }

    private static GameObject GetOrCreateSplitterTemplate()
    {
        if (splitterReadyTemplate != null) return splitterReadyTemplate;
        if (cachedSlimePrefab == null) cachedSlimePrefab = Resources.Load<GameObject>("Enemies/GreenSlime");
        if (cachedSlimePrefab == null) return null;

        splitterReadyTemplate = Object.Instantiate(cachedSlimePrefab);
        splitterReadyTemplate.SetActive(false);
        splitterReadyTemplate.name = "SplitterReadyTemplate";

        var existingAI = splitterReadyTemplate.GetComponent<PlayerHunterAI>();
        // DestroyImmediate removes the old AI at once, before SplitterAI is added and before any
        // clone is made; Destroy would only act at the end of the frame.
        if (existingAI != null) Object.DestroyImmediate(existingAI);
        splitterReadyTemplate.AddComponent<SplitterAI>();

        return splitterReadyTemplate;
    }
    
    /// <summary>
    /// Quick scale-in animation for newly spawned splitter children.
    /// </summary>
    private static IEnumerator PopInAnimation(Transform t, float targetScale)
    {
        float elapsed = 0f;
        // Scale rises to 1.15x over the first 60% (0.15 s), then settles to 1x; e.g. progress 0.3
        // gives Lerp(0, 1.15, 0.5) = 0.575.
        float dur = 0.25f;
        // The t null check ends the animation early if the object is destroyed.
        while (elapsed < dur && t != null)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / dur;
            
            // Overshoot then settle
            float scale;
            if (progress < 0.6f)
            {
                scale = Mathf.Lerp(0f, 1.15f, progress / 0.6f);
            }
            else
            {
                scale = Mathf.Lerp(1.15f, 1f, (progress - 0.6f) / 0.4f);
            }
            
            t.localScale = Vector3.one * targetScale * scale;
            yield return null;
        }
        
        // Snaps to the exact target, since the last frame can land past the end of the curve.
        if (t != null) t.localScale = Vector3.one * targetScale;
    }

    protected override void TriggerDeathEffects()
    {
        // For splitters, the death effects consist only of disabling the collider.
        DisableColliderForDeath();
    }

    protected override void StartDeathSequence()
    {
        if (slimeAnimator != null) {
            slimeAnimator.SetMoving(false);
            // With an animator, pooling waits for the death animation callback; without one, the
            // base death sequence runs.
            slimeAnimator.PlayDeath(() => ReturnSplitterToPool(gameObject));
        } else {
            base.StartDeathSequence();
        }
    }

    protected override void UpdateVisualState()
    {
        if (enemyRenderer == null) return;
        
        // Colour blends from the dark tone at zero health to the bright tone at full, e.g. half
        // health gives the midpoint.
        float healthPercent = currentHealth / maxHealth;
        Color baseColor = Color.Lerp(colorTier.dark, colorTier.bright, healthPercent);
        
        switch (CurrentState)
        {
            case EnemyState.Idle:
            case EnemyState.Moving:
                SetBaseColor(baseColor);
                break;
            case EnemyState.Attacking:
                // Orange while attacking; the other states leave the colour unchanged.
                SetBaseColor(new Color(1f, 0.7f, 0.2f, 1f));
                break;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        OnEnemyDamaged -= OnSplitterHit;
    }
}
