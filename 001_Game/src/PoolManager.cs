/*
 * Keeps a scene-wide set of object pools so that recurring spawns reuse deactivated GameObjects
 * instead of instantiating and destroying them each time. Each pool is built by an Init or Create
 * method whose factory lambda builds one inactive instance. Paired Get and Return methods then
 * serve that pool; when the pool was never built, Get gives null (or a fresh Instantiate for hit
 * effects) and Return destroys the object. Hit-effect returns can be delayed: they go into a
 * shared pending list that Update drains once each entry's due time passes, and a new Get of the
 * same instance drops its queued entry first. PooledParticleCache, added to pooled hit-VFX
 * instances, caches their particle systems and restarts only those not fed as sub-emitters.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Central pool for every GameObject the gameplay scene spawns on a recurring
/// cadence: hit-VFX, death spores, death shards, XP orbs, monster cores,
/// item pickups, enemies, bite VFX and player projectiles.
/// </summary>
public class PoolManager : MonoBehaviour
{
    /// <summary>Singleton. First instance wins; subsequent Awake calls
    /// self-destruct.</summary>
    public static PoolManager Instance { get; private set; }

    #region VFX pools (hit effects)
    // Keyed by the authored hit-VFX prefab asset. Each prefab gets its own pool.
    private Dictionary<GameObject, ObjectPool> hitEffectPools;
    #endregion

    #region Single-type pools
    /// <summary>
    /// Each of these stays null until its Init method runs, which is why every Get and Return below
    /// tests for null instead of relying on a call order.
    /// </summary>
    private ObjectPool sporePool;
    private ObjectPool deathShardPool;
    private ObjectPool xpOrbPool;
    private ObjectPool monsterCorePool;
    private ObjectPool potionPool;
    private ObjectPool questSamplePool;

    // Shared material for death shards, lazily created on first use.
    private static Material deathShardSharedMat;
    #endregion

    private void Awake()
    {
        // Singleton guard — first instance wins.
        if (Instance != null)
        {
            // Destroying 'this' removes only the duplicate PoolManager component; its GameObject
            // and other components stay in the scene.
            Destroy(this);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// Without the identity check, a duplicate that destroyed itself in Awake would null out the
    /// live singleton as it goes.
    /// </summary>
    private void OnDestroy()
    {
        // Only reset if this was the live instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    #region Hit-effect pools

    /// <summary>Create a pool for a specific hit-VFX prefab.</summary>
    public void CreateHitEffectPool(GameObject prefab, int prewarm)
    {
        // The dictionary is created on the first call, so GetHitEffect and ReturnHitEffect must
        // cope with it still being null.
        if (hitEffectPools == null) hitEffectPools = new Dictionary<GameObject, ObjectPool>();
        // A second call for the same prefab keeps the first pool and ignores its prewarm count.
        if (hitEffectPools.ContainsKey(prefab)) return;
        // Factory attaches PooledParticleCache so the particle systems are
        // looked up once per instance instead of on every spawn.
        ObjectPool pool = new ObjectPool(
            prefab.name,
            () =>
            {
                GameObject obj = GameObject.Instantiate(prefab);
                obj.AddComponent<PooledParticleCache>();
                obj.SetActive(false);
                return obj;
            },
            prewarm,
            transform);
        hitEffectPools[prefab] = pool;
    }

    /// <summary>
    /// Pooled instances come from the prefab's pool; an unregistered prefab falls back to a plain
    /// Instantiate without a PooledParticleCache, which ReturnHitEffect later destroys.
    /// </summary>
    public GameObject GetHitEffect(GameObject prefab)
    {
        if (hitEffectPools != null && hitEffectPools.TryGetValue(prefab, out ObjectPool pool))
        {
            GameObject obj = pool.Get();
            // A queued delayed return for this same object must be dropped, or Update would put it
            // back in the pool while the caller is still using it.
            CancelPendingReturn(obj);
            return obj;
        }
        return GameObject.Instantiate(prefab);
    }

    /// <summary>
    /// The prefab, not the instance, picks the pool. Example: delay 0.5 at Time.time 10 queues a
    /// due time of 10.5, and the first Update pass with time at or past 10.5 returns it; delay 0
    /// returns it on the next Update pass.
    /// </summary>
    public void ReturnHitEffect(GameObject prefab, GameObject instance, float delay)
    {
        if (hitEffectPools != null && hitEffectPools.TryGetValue(prefab, out ObjectPool pool))
        {
            pendingReturns.Add(new PendingReturn { pool = pool, obj = instance, due = Time.time + delay });
        }
        else
        {
            // No pool for this prefab, so the instance is simply destroyed after the same delay.
            Destroy(instance, delay);
        }
    }

    /// <summary>
    /// Return every active hit-VFX instance in each hit-effect pool immediately.
    /// </summary>
    public void ReturnAllHitEffects()
    {
        if (hitEffectPools == null) return;
        foreach (ObjectPool p in hitEffectPools.Values) p.ReturnAll();
    }
    #endregion

    #region Death shard pool
    /// <summary>
    /// One shared transparent URP Lit material reused by every DeathShard via
    /// Renderer.sharedMaterial.
    /// </summary>
    private static Material GetDeathShardMaterial()
    {
        // The material is static, so one instance is shared by every PoolManager and every shard
        // after the first build.
        if (deathShardSharedMat != null) return deathShardSharedMat;
        if (deathShardSharedMat == null)
        {
            // If the URP Lit shader can't be found, null is returned and the shard factory leaves
            // the primitive's own material in place.
            Shader s = Shader.Find("Universal Render Pipeline/Lit");
            if (s == null) return null;
            deathShardSharedMat = new Material(s) { name = "DeathShard_Shared" };
            // Surface Type 0 = Opaque / 1 = Transparent. Dst 10 is OneMinusSrcAlpha.
            deathShardSharedMat.SetFloat("_Surface", 1f);
            deathShardSharedMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            deathShardSharedMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Together with SrcAlpha this gives standard alpha blending.
            deathShardSharedMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Turning off depth writes lets overlapping translucent shards blend together instead
            // of hiding each other.
            deathShardSharedMat.SetInt("_ZWrite", 0);
            deathShardSharedMat.SetOverrideTag("RenderType", "Transparent");
            // The Transparent queue draws shards after opaque geometry so their alpha blends over
            // it.
            deathShardSharedMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            deathShardSharedMat.EnableKeyword("_EMISSION");
        }
        return deathShardSharedMat;
    }

    /// <summary>
    /// Each call builds a new pool and assigns it, replacing any pool set earlier.
    /// </summary>
    public void InitDeathShardPool(int prewarm)
    {
        // Factory builds a primitive Cube without a collider and assigns the
        // shared death-shard material.
        deathShardPool = new ObjectPool(
            nameof(DeathShard),
            () =>
            {
                GameObject obj = UIHelper.CreatePrimitive(PrimitiveType.Cube);
                obj.name = nameof(DeathShard);
                Collider col = obj.GetComponent<Collider>();
                // Removing the collider keeps shards out of physics contacts; Unity's Destroy
                // takes effect at the end of the frame, not at once.
                if (col != null) Destroy(col);
                Renderer r = obj.GetComponent<Renderer>();
                Material shared = GetDeathShardMaterial();
                // Both checks matter: with no shader found, shared is null and the cube keeps its
                // default material.
                if (r != null && shared != null) r.sharedMaterial = shared;
                obj.AddComponent<DeathShard>();
                obj.SetActive(false);
                return obj;
            },
            prewarm,
            transform);
    }

    /// <summary>
    /// Gives null when InitDeathShardPool has not run, so callers must handle a null result.
    /// </summary>
    public GameObject GetDeathShard() { return deathShardPool != null ? deathShardPool.Get() : null; }

    public void ReturnDeathShard(GameObject obj)
    {
        if (deathShardPool != null) deathShardPool.Return(obj);
        else Destroy(obj);
    }

    public void ReturnAllDeathShards() { deathShardPool?.ReturnAll(); }
    #endregion

    #region Spore pool
    public void InitSporePool(int prewarm)
    {
        // The prototype build is left to SporekinAnimator; this pool only stores and hands out its
        // results.
        sporePool = new ObjectPool(
            "SporeBurst",
            () => SporekinAnimator.BuildSporePrototype(),
            prewarm,
            transform);
    }

    public GameObject GetSpore() { return sporePool != null ? sporePool.Get() : null; }

    public void ReturnSpore(GameObject obj)
    {
        if (sporePool != null) sporePool.Return(obj);
        else Destroy(obj);
    }

    public void ReturnAllSpores() { sporePool?.ReturnAll(); }
    #endregion

    #region Pickup pools
    /// <summary>
    /// Builds all four pickup pools in one call; the quest-sample pool takes its size from config,
    /// not from the parameters.
    /// </summary>
    public void InitPickupPools(int xpCount, int coreCount, int potionCount)
    {
        xpOrbPool = new ObjectPool(
            nameof(XPOrb),
            () =>
            {
                GameObject obj = new GameObject(nameof(XPOrb));
                XPOrb orb = obj.AddComponent<XPOrb>();
                // The XP value is set only when the factory builds an instance, not on each Get in
                // this class.
                orb.SetXPValue(10);
                orb.BuildVisualAndLayer();
                obj.SetActive(false);
                return obj;
            },
            xpCount,
            transform);

        monsterCorePool = new ObjectPool(
            nameof(MonsterCore),
            () =>
            {
                GameObject obj = new GameObject(nameof(MonsterCore));
                MonsterCore core = obj.AddComponent<MonsterCore>();
                // Likewise the core value of 5 is set once, at creation.
                core.SetCoreValue(5);
                core.BuildVisualAndLayer();
                obj.SetActive(false);
                return obj;
            },
            coreCount,
            transform);

        potionPool = new ObjectPool(
            nameof(PotionPickup),
            () =>
            {
                GameObject obj = new GameObject(nameof(PotionPickup));
                PotionPickup pp = obj.AddComponent<PotionPickup>();
                pp.BuildVisualAndLayer();
                obj.SetActive(false);
                return obj;
            },
            potionCount,
            transform);

        // Quest organ-sample pickups. The prewarm count comes from
        // GameBalanceConfig, falling back to 50 when no config is present.
        int sampleCount = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.questSamplePoolPrewarm : 50;
        // With no GameBalanceConfig instance, sampleCount is 50, so 50 sample pickups are
        // prewarmed.
        questSamplePool = new ObjectPool(
            nameof(EnemySamplePickup),
            () =>
            {
                GameObject obj = new GameObject(nameof(EnemySamplePickup));
                EnemySamplePickup pickup = obj.AddComponent<EnemySamplePickup>();
                pickup.BuildVisualAndLayer();
                obj.SetActive(false);
                return obj;
            },
            sampleCount,
            transform);
    }

    public GameObject GetXPOrb() { return xpOrbPool != null ? xpOrbPool.Get() : null; }

    public void ReturnXPOrb(GameObject obj)
    {
        if (xpOrbPool != null) xpOrbPool.Return(obj);
        else Destroy(obj);
    }

    public GameObject GetMonsterCore() { return monsterCorePool != null ? monsterCorePool.Get() : null; }

    public void ReturnMonsterCore(GameObject obj)
    {
        if (monsterCorePool != null) monsterCorePool.Return(obj);
        else Destroy(obj);
    }

    public GameObject GetPotion() { return potionPool != null ? potionPool.Get() : null; }

    public void ReturnPotion(GameObject obj)
    {
        if (potionPool != null) potionPool.Return(obj);
        else Destroy(obj);
    }

    public GameObject GetQuestSample() { return questSamplePool != null ? questSamplePool.Get() : null; }

    public void ReturnQuestSample(GameObject obj)
    {
        if (questSamplePool != null) questSamplePool.Return(obj);
        else Destroy(obj);
    }

    public void ReturnAllPickups()
    {
        xpOrbPool?.ReturnAll();
        monsterCorePool?.ReturnAll();
        potionPool?.ReturnAll();
        questSamplePool?.ReturnAll();
    }

    /// <summary>
    /// Counts only XP orbs and monster cores; for example, with one potion and one quest sample
    /// active and nothing else, this is false.
    /// </summary>
    public bool AnyLootActive
    {
        get
        {
            return (xpOrbPool != null && xpOrbPool.ActiveCount > 0) ||
                   (monsterCorePool != null && monsterCorePool.ActiveCount > 0);
        }
    }
    #endregion

    #region Enemy pools
    // One pool per enemy slot kind, keyed by EnemySlotKind.

    private readonly Dictionary<EnemySlotKind, ObjectPool> enemyPools = new Dictionary<EnemySlotKind, ObjectPool>(4);

    /// <summary>
    /// A null prefab returns early and leaves any existing pool for that kind untouched; a non-null
    /// prefab replaces it.
    /// </summary>
    public void InitEnemyPool(EnemySlotKind kind, GameObject prefab, int prewarm)
    {
        if (prefab == null) return;
        enemyPools[kind] = new ObjectPool(
            kind.ToString(),
            () =>
            {
                GameObject obj = GameObject.Instantiate(prefab);
                obj.SetActive(false);
                return obj;
            },
            prewarm,
            transform);
    }

    public GameObject GetEnemy(EnemySlotKind kind)
    {
        // A kind with no pool gives null, unlike the hit-effect path, which instantiates a
        // fallback.
        if (!enemyPools.TryGetValue(kind, out ObjectPool pool)) return null;
        return pool.Get();
    }

    public void ReturnEnemy(EnemySlotKind kind, GameObject obj)
    {
        if (enemyPools.TryGetValue(kind, out ObjectPool pool))
        {
            pool.Return(obj);
            return;
        }
        // With no pool for this kind, the enemy is destroyed rather than kept.
        Destroy(obj);
    }

    public void ReturnAllEnemies()
    {
        // enemyPools is created by its initialiser and never reassigned, so no null check is
        // needed here.
        foreach (ObjectPool p in enemyPools.Values) p.ReturnAll();
    }
    #endregion

    #region Player VFX pool
    // Melee bite VFX — PoolManager recycles the GameObjects rather than
    // paying Instantiate/Destroy on every swing.
    private ObjectPool biteVFXPool;

    public void InitBiteVFXPool(int prewarm)
    {
        // The factory builds the bite effect through BiteVFX.Build and stores it inactive.
        biteVFXPool = new ObjectPool(
            nameof(BiteVFX),
            () =>
            {
                GameObject obj = new GameObject(nameof(BiteVFX));
                BiteVFX vfx = obj.AddComponent<BiteVFX>();
                vfx.Build();
                obj.SetActive(false);
                return obj;
            },
            prewarm,
            transform);
    }

    public GameObject GetBiteVFX() { return biteVFXPool != null ? biteVFXPool.Get() : null; }

    public void ReturnBiteVFX(GameObject obj)
    {
        if (biteVFXPool != null) biteVFXPool.Return(obj);
        else Destroy(obj);
    }
    #endregion

    #region Player projectile pools (Arrow, Rock, Boomerang, OrbyProjectile)
    private ObjectPool arrowPool;
    private ObjectPool rockPool;
    private ObjectPool boomerangPool;
    private ObjectPool orbyProjectilePool;

    public void InitArrowPool(int prewarm)
    {
        arrowPool = new ObjectPool(
            "Arrow",
            () =>
            {
                // A cube is the root that holds the Rigidbody and ArrowProjectile; its own
                // collider and renderer are removed or hidden below.
                GameObject obj = UIHelper.CreatePrimitive(PrimitiveType.Cube);
                obj.name = "Arrow";
                obj.transform.localScale = Vector3.one;
                Collider col = obj.GetComponent<Collider>();
                if (col != null) Destroy(col);
                Renderer r = obj.GetComponent<Renderer>();
                if (r != null) r.enabled = false;
                // The cube's renderer is hidden; a child sprite carries the arrow visual.
                GameObject visual = new GameObject("ArrowVisual");
                visual.transform.SetParent(obj.transform, false);
                visual.transform.localPosition = Vector3.zero;
                // The child sprite is scaled to 0.17 of the root, so the visible arrow is much
                // smaller than the unit cube.
                visual.transform.localScale = Vector3.one * 0.17f;
                SpriteRenderer sr = visual.AddComponent<SpriteRenderer>();
                // The sprite is loaded once per pooled arrow, when the factory builds it.
                sr.sprite = WeaponSpriteUtil.LoadEdgeKeyedSprite("WeaponArt/Arrow");
                // Sorting order 105 draws the arrow above sprites with a lower order in the same
                // sorting layer.
                sr.sortingOrder = 105;
                sr.color = Color.white;
                Rigidbody rb = obj.AddComponent<Rigidbody>();
                rb.useGravity = false;
                // Kinematic with gravity off, so physics applies no forces and the arrow moves
                // only when code sets its transform or Rigidbody.
                rb.isKinematic = true;
                obj.AddComponent<ArrowProjectile>();
                obj.SetActive(false);
                return obj;
            },
            prewarm,
            transform);
    }

    public void InitRockPool(int prewarm)
    {
        // Rock and boomerang instances come from builder methods on their attack classes.
        rockPool = new ObjectPool(
            "Rock",
            () => RockShotAttack.BuildRockPrototype(),
            prewarm,
            transform);
    }

    /// <summary>Pool for the boomerang projectile.</summary>
    public void InitBoomerangPool(int prewarm)
    {
        boomerangPool = new ObjectPool(
            "Boomerang",
            () => BoomerangAttack.BuildBoomerangPrototype(),
            prewarm,
            transform);
    }

    public void InitOrbyProjectilePool(int prewarm)
    {
        // Each projectile builds its own visual through BuildVisual before it is stored inactive.
        orbyProjectilePool = new ObjectPool(
            nameof(OrbyProjectile),
            () =>
            {
                GameObject obj = new GameObject(nameof(OrbyProjectile));
                OrbyProjectile proj = obj.AddComponent<OrbyProjectile>();
                proj.BuildVisual();
                obj.SetActive(false);
                return obj;
            },
            prewarm,
            transform);
    }

    public GameObject GetArrow() { return arrowPool != null ? arrowPool.Get() : null; }

    public void ReturnArrow(GameObject obj)
    {
        if (arrowPool != null) arrowPool.Return(obj);
        else Destroy(obj);
    }

    public GameObject GetRock() { return rockPool != null ? rockPool.Get() : null; }

    public void ReturnRock(GameObject obj)
    {
        if (rockPool != null) rockPool.Return(obj);
        else Destroy(obj);
    }

    public GameObject GetBoomerang() { return boomerangPool != null ? boomerangPool.Get() : null; }

    public void ReturnBoomerang(GameObject obj)
    {
        if (boomerangPool != null) boomerangPool.Return(obj);
        else Destroy(obj);
    }

    public GameObject GetOrbyProjectile() { return orbyProjectilePool != null ? orbyProjectilePool.Get() : null; }

    public void ReturnOrbyProjectile(GameObject obj)
    {
        if (orbyProjectilePool != null) orbyProjectilePool.Return(obj);
        else Destroy(obj);
    }

    /// <summary>
    /// Covers the four player projectile pools; null-conditional calls skip any that were never
    /// built.
    /// </summary>
    public void ReturnAllProjectiles()
    {
        arrowPool?.ReturnAll();
        rockPool?.ReturnAll();
        boomerangPool?.ReturnAll();
        orbyProjectilePool?.ReturnAll();
    }
    #endregion

    #region Deferred-return machinery
    // Delayed hit-effect returns are tracked in a plain List and pumped from
    // Update. CancelPendingReturn drops an entry if its instance is Get()'d
    // again before the delay elapses.
    private struct PendingReturn { public ObjectPool pool; public GameObject obj; public float due; }
    /// <summary>
    /// Starts with room for 64 entries and grows like any List when more delayed returns are
    /// queued.
    /// </summary>
    private readonly List<PendingReturn> pendingReturns = new List<PendingReturn>(64);

    private void Update()
    {
        float now = Time.time;
        // Walking backwards with swap-remove: the last entry moves into slot i, and since it was
        // already checked this pass, nothing is skipped. Example at now 6 with [A due 5, B due 9,
        // C due 3]: C is removed, B stays, A is replaced by B, leaving [B].
        for (int i = pendingReturns.Count - 1; i >= 0; i--)
        {
            if (now < pendingReturns[i].due) continue;
            PendingReturn r = pendingReturns[i];
            int last = pendingReturns.Count - 1;
            pendingReturns[i] = pendingReturns[last];
            pendingReturns.RemoveAt(last);
            // Unity's null check catches instances destroyed in the meantime, which are dropped
            // without being returned.
            if (r.obj != null) r.pool.Return(r.obj);
        }
    }

    private void CancelPendingReturn(GameObject obj)
    {
        // Every entry for this object is removed, not just the first, with the same backwards
        // swap-remove.
        for (int i = pendingReturns.Count - 1; i >= 0; i--)
        {
            if (pendingReturns[i].obj != obj) continue;
            int last = pendingReturns.Count - 1;
            pendingReturns[i] = pendingReturns[last];
            pendingReturns.RemoveAt(last);
        }
    }
    #endregion

    /// <summary>Returns every pooled GameObject.</summary>
    public void ReturnEverything()
    {
        ReturnAllHitEffects();
        ReturnAllDeathShards();
        ReturnAllSpores();
        ReturnAllPickups();
        ReturnAllEnemies();
        // The bite pool has no ReturnAll wrapper, so it is reset directly here.
        biteVFXPool?.ReturnAll();
        ReturnAllProjectiles();
    }

}

/// <summary>
/// Cached ParticleSystem list for a pooled instance. The systems are resolved
/// once per instance and each restart only touches the cached systems.
/// </summary>
public class PooledParticleCache : MonoBehaviour
{
    /// <summary>
    /// Filled lazily by CaptureSystems on the first RestartAll or EnsureLooping, then reused for
    /// the life of the instance.
    /// </summary>
    private ParticleSystem[] systems;
    /// <summary>
    /// Parallel to systems and of the same length; a true entry marks a system that another cached
    /// system uses as a sub-emitter.
    /// </summary>
    private bool[] driven;  // true for sub-emitter targets — never restarted directly
    private bool loopingApplied;

    /// <summary>
    /// Changes on every RestartAll, so a stored value that no longer matches shows that the
    /// instance has been restarted since.
    /// </summary>
    public int SpawnGeneration { get; private set; }

    /// <summary>Restart every driver particle system.</summary>
    public void RestartAll()
    {
        // Incremented before anything else, so the first restart gives a generation of 1 even
        // before systems are captured.
        SpawnGeneration++;
        if (systems == null) CaptureSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] == null || driven[i]) continue;
            // Clearing drops particles left over from the previous use. withChildren is false
            // because each child system in the array is handled in its own iteration.
            systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            systems[i].Play(false);
        }
    }

    private void CaptureSystems()
    {
        // GetComponentsInChildren skips inactive children by default, and the cache is never
        // refreshed, so a child inactive at capture time is never restarted.
        systems = GetComponentsInChildren<ParticleSystem>();
        driven = new bool[systems.Length];
        // Sub-emitter targets are driven by their parent system and must not
        // be played directly.
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] == null) continue;
            ParticleSystem.SubEmittersModule subEmitters = systems[i].subEmitters;
            if (!subEmitters.enabled) continue;
            for (int j = 0; j < subEmitters.subEmittersCount; j++)
            {
                ParticleSystem target = subEmitters.GetSubEmitterSystem(j);
                // Linear match against the cached array; a sub-emitter target outside this
                // hierarchy matches nothing and stays undriven.
                for (int k = 0; k < systems.Length; k++)
                    if (systems[k] == target) driven[k] = true;
            }
        }
    }

    /// <summary>
    /// Turn on looping for every cached system, once per pooled instance.
    /// </summary>
    public void EnsureLooping()
    {
        // Capture runs before the flag check so that systems exists even on calls made after
        // looping was applied.
        if (systems == null) CaptureSystems();
        if (loopingApplied) return;
        loopingApplied = true;
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] == null) continue;
            ParticleSystem.MainModule main = systems[i].main;
            // This changes the system's own settings, and nothing in this class turns looping off
            // again on reuse.
            main.loop = true;
        }
    }

    /// <summary>
    /// Stop emission on every cached system, letting live particles finish.
    /// </summary>
    public void StopEmitting()
    {
        // Unlike the other methods, this does not capture; if systems were never cached, there is
        // nothing to stop.
        if (systems == null) return;
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] == null) continue;
            // withChildren true also stops child systems, and StopEmitting lets particles already
            // alive play out.
            systems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
