using UnityEngine;

/// <summary>
/// Health potion pickup — shop item. Touching it routes the potion through InventoryManager.
/// Uses IPoolable for pooling efficiency.
/// </summary>
public class PotionPickup : MonoBehaviour, IPoolable
{
    #region Configuration

    // Collection
    private float collectRange = 0.6f;

    // Visual
    private float spawnBounceForce = 3.5f;
    private float spinSpeed = 150f;
    private float bobSpeed = 2.5f;
    private float bobHeight = 0.15f;

    #endregion

    #region State

    // Player
    private Transform playerTransform;
    private Vector3 basePosition;

    // Status
    private bool isCollected;
    /// <summary>
    /// Set to false on respawn but never set to true here, so the settled potion always bobs once
    /// it has landed.
    /// </summary>
    private bool isMagneting;

    // Spawn Animation
    private Vector3 spawnVelocity;
    private bool hasLanded;
    private float landTime;

    // Build
    private bool visualBuilt;

    #endregion

    #region Unity Lifecycle

    /// <summary>
    /// The player is fetched on Awake and again on every pool reuse, so a potion spawned before the
    /// player exists can pick it up later.
    /// </summary>
    private void Awake()
    {
        AcquirePlayer();
    }

    private void Start()
    {
        // BuildVisualAndLayer may already have run from a pool prewarm; the flag keeps Start from
        // rebuilding the bottle and duplicating children.
        if (!visualBuilt)
        {
            BuildVisualAndLayer();
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Acquire player transform reference.
    /// </summary>
    private void AcquirePlayer()
    {
        playerTransform = PlayerLocator.Get();
    }

    /// <summary>
    /// Build potion visual idempotently and assign the Pickups layer.
    /// Does not touch position/velocity, spin/bob, or IPoolable state.
    /// </summary>
    public void BuildVisualAndLayer()
    {
        // Idempotent because pooled instances are reused: building twice would stack a second
        // bottle, liquid and cork under the root.
        if (visualBuilt) return;
        BuildVisual();
        UIHelper.SetLayerRecursive(gameObject, LayerMask.NameToLayer("Pickups"));
        visualBuilt = true;
    }

    /// <summary>
    /// Build 3D potion visual: transparent glass bottle, red liquid, brown cork.
    /// </summary>
    private void BuildVisual()
    {
        MeshFilter existingFilter = GetComponent<MeshFilter>();
        MeshRenderer existingRenderer = GetComponent<MeshRenderer>();
        // Destroy is deferred to end of frame, so the old mesh components still exist while the
        // new children are created below.
        if (existingFilter != null) Destroy(existingFilter);
        if (existingRenderer != null) Destroy(existingRenderer);

        foreach (Renderer r in GetComponentsInChildren<Renderer>())
        {
            // The root's own renderer is removed as a component, because destroying its GameObject
            // would destroy the potion itself.
            if (r.gameObject != gameObject) Destroy(r.gameObject);
            else Destroy(r);
        }

        // No Rigidbody is kept; motion is driven by hand in Update, and a physics body would fight
        // that integration.
        Rigidbody existingRb = GetComponent<Rigidbody>();
        if (existingRb != null) Destroy(existingRb);

        float bodyHeight = 0.35f;
        float bodyRadius = 0.14f;
        float liquidFill = 0.55f;
        float corkHeight = 0.04f;
        float corkWidth = bodyRadius * 0.65f;

        GameObject bottle = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        bottle.name = "Bottle";
        bottle.transform.SetParent(transform, false);
        // The Unity cylinder primitive is 2 units tall, so a Y scale of height/2 gives the
        // intended height: 0.35 / 2 = 0.175 for a 0.35-tall bottle.
        bottle.transform.localScale = new Vector3(bodyRadius, bodyHeight / 2f, bodyRadius);
        bottle.transform.localPosition = new Vector3(0f, bodyHeight / 2f, 0f);

        DestroyCollider(bottle);

        Renderer bottleRenderer = bottle.GetComponent<Renderer>();
        if (bottleRenderer != null)
        {
            Material mat = bottleRenderer.material;
            // These settings switch the URP Lit material to alpha-blended transparency; the
            // keyword, blend modes, ZWrite and queue must all agree or the glass renders opaque or
            // sorts wrongly.
            mat.SetFloat("_Surface", 1f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            mat.SetColor("_BaseColor", new Color(0.8f, 0.92f, 1f, 0.22f));
        }

        // Liquid fills 55% of the bottle, 0.35 * 0.55 = 0.1925 tall, and is narrower than the
        // glass (0.14 * 0.88 = 0.1232) so it reads as being inside.
        float liquidHeight = bodyHeight * liquidFill;
        float liquidDiameter = bodyRadius * 0.88f;

        GameObject liquid = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        liquid.name = "Liquid";
        liquid.transform.SetParent(transform, false);
        liquid.transform.localScale = new Vector3(liquidDiameter, liquidHeight / 2f, liquidDiameter);
        liquid.transform.localPosition = new Vector3(0f, liquidHeight / 2f, 0f);

        DestroyCollider(liquid);

        Renderer liquidRenderer = liquid.GetComponent<Renderer>();
        if (liquidRenderer != null)
        {
            UIHelper.MakeMaterialOpaque(liquidRenderer);
            MaterialHelper.SetBaseColor(liquidRenderer, new Color(0.85f, 0.12f, 0.12f));
        }

        GameObject cork = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        cork.name = "Cork";
        cork.transform.SetParent(transform, false);
        cork.transform.localScale = new Vector3(corkWidth, corkHeight, corkWidth);
        // The cork's centre sits half its height above the bottle top: 0.35 + 0.02 = 0.37.
        cork.transform.localPosition = new Vector3(0f, bodyHeight + corkHeight * 0.5f, 0f);

        DestroyCollider(cork);

        Renderer corkRenderer = cork.GetComponent<Renderer>();
        if (corkRenderer != null)
        {
            UIHelper.MakeMaterialOpaque(corkRenderer);
            MaterialHelper.SetBaseColor(corkRenderer, new Color(0.52f, 0.33f, 0.14f));
        }

        SphereCollider collider = GetComponent<SphereCollider>();
        if (collider == null)
        {
            collider = gameObject.AddComponent<SphereCollider>();
        }
        collider.isTrigger = true;
        // The trigger radius is the collect range; collection happens purely through this trigger,
        // not by distance checks.
        collider.radius = collectRange;
    }

    /// <summary>
    /// Destroy any leftover collider on a primitive child so only the root has physics.
    /// </summary>
    private static void DestroyCollider(GameObject go)
    {
        Collider col = go.GetComponent<Collider>();
        if (col != null) Destroy(col);
    }

    /// <summary>
    /// Reinitialize from pool with new position.
    /// </summary>
    public void ReinitFromPool(Vector3 position)
    {
        // Raised 0.5 above the spawn point so the initial upward velocity starts from above the
        // rest height and the fall is visible.
        transform.position = position + Vector3.up * 0.5f;
        isCollected = false;
        isMagneting = false;
        hasLanded = false;
        AcquirePlayer();
        // Random horizontal scatter of ±1.5 and an upward kick between 2 and spawnBounceForce
        // (3.5) give each drop a different arc.
        spawnVelocity = new Vector3(
            Random.Range(-1.5f, 1.5f),
            Random.Range(2f, spawnBounceForce),
            Random.Range(-1.5f, 1.5f)
        );
    }

    /// <summary>Called when spawned from pool - interface requirement.</summary>
    public void OnPoolSpawn()
    {
        // Potions use ReinitFromPool for position setup
    }

    /// <summary>Called when returned to pool - interface requirement.</summary>
    public void OnPoolReturn()
    {
        // Stop any animations and invalidate pending collection.
        isCollected = true;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Update bouncing, magnetic, and rotating behavior.
    /// </summary>
    void Update()
    {
        // Also true after OnPoolReturn, which freezes a pooled instance until ReinitFromPool
        // clears it.
        if (isCollected) return;

        // Bounce to ground and settle with bob animation
        if (!hasLanded)
        {
            // Simple Euler integration with Earth gravity; there is no ground collision, only the
            // rest-height clamp below.
            spawnVelocity.y -= 9.81f * Time.deltaTime;
            transform.position += spawnVelocity * Time.deltaTime;

            // With no balance config, the potion settles at Y = 0.55.
            float restHeight = GameBalanceConfig.Instance != null
                ? GameBalanceConfig.Instance.pickupRestHeight
                : 0.55f;
            if (transform.position.y <= restHeight)
            {
                Vector3 pos = transform.position;
                pos.y = restHeight;
                transform.position = pos;
                hasLanded = true;
                // The bob phase starts at landing so the sine begins at zero and the potion does
                // not jump when it settles.
                landTime = Time.time;
                basePosition = pos;
            }
        }
        else if (!isMagneting)
        {
            // Bob oscillates ±bobHeight around the landed position; with 2.5 rad/s a full cycle
            // takes about 2.5 seconds.
            float bob = Mathf.Sin((Time.time - landTime) * bobSpeed) * bobHeight;
            transform.position = basePosition + Vector3.up * bob;
        }

        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.Self);
    }

    // PotionPickup has no magnetic collection behaviour — the potion stays in
    // place until the player walks into it.

    /// <summary>
    /// Collect the potion, routing it through the inventory.
    /// </summary>
    private void Collect()
    {
        if (isCollected) return;
        // Set before any other work so a second trigger callback in the same frame, from Enter and
        // Stay together, cannot collect twice.
        isCollected = true;

        // Route through InventoryManager if available
        if (InventoryManager.Instance != null)
        {
            PickupResult result = InventoryManager.Instance.TryPickupItem(ShopItemType.HealthPotion);
            switch (result)
            {
                case PickupResult.AddedToBag:
                    break;
                case PickupResult.AddedToInventory:
                    // AddedToBag gives no popup; only the inventory and auto-sell outcomes show
                    // floating text.
                    DamageNumbers.SpawnStatUp(transform.position, "-> Inventory");
                    break;
                case PickupResult.AutoSold:
                    DamageNumbers.SpawnStatUp(transform.position, "-> Pending");
                    break;
            }
        }

        // Return to pool instead of Destroy
        if (PoolManager.Instance != null)
        {
            PoolManager.Instance.ReturnPotion(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Auto-collect when player enters trigger zone.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        TryCollect(other);
    }

    /// <summary>
    /// Fallback collection when player remains inside trigger.
    /// </summary>
    void OnTriggerStay(Collider other)
    {
        // Stay retries collection if the player was already inside when pickup was blocked, for
        // example by the tutorial, and the block later lifts.
        TryCollect(other);
    }

    /// <summary>
    /// Validate trigger target and collect once.
    /// </summary>
    private void TryCollect(Collider other)
    {
        if (isCollected) return;

        // While the tutorial blocks pickup, the potion stays live and collectable on a later
        // trigger callback.
        if (TutorialRunController.PotionPickupBlocked) return;

        if (other.CompareTag("Player"))
        {
            Collect();
        }
    }

    /// <summary>
    /// Static method to spawn a potion at a given position.
    /// Uses PoolManager for pooled spawning.
    /// </summary>
    public static void SpawnAt(Vector3 position)
    {
        if (PoolManager.Instance != null)
        {
            GameObject pooled = PoolManager.Instance.GetPotion();
            if (pooled != null)
            {
                // Reinit runs before SetActive so Awake/OnEnable logic sees the new position and
                // cleared flags.
                pooled.GetComponent<PotionPickup>().ReinitFromPool(position);
                pooled.SetActive(true);
                return;
            }
        }

        // Fallback: instantiate if PoolManager unavailable or pool exhausted
        GameObject go = new GameObject("PotionPickup");
        // The fallback instance starts with zero spawn velocity and hasLanded false, so it simply
        // falls straight to rest height.
        go.transform.position = position + Vector3.up * 0.5f;
        go.AddComponent<PotionPickup>();
    }
    #endregion
}
