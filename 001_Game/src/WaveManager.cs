/*
 * Runs the wave loop of a run: one long-lived coroutine, WaveSequence, advances the wave number
 * and, for each wave, picks spawn portals from the run seed. It then builds a slot plan with
 * WavePlanner, opens destructible portals that split the wave budget between them, and feeds
 * enemies out round-robin until the wave resolves. Enemies come from PoolManager pools or from
 * prefabs resolved lazily through Resources, with inspector and code-built fallbacks.
 * activeEnemies, activePortals, activeSpirals, pendingByPortal and killedSpawnPoints are shared
 * between the spawn coroutines, the death callbacks and portal retirement, and ExecuteRandomWave
 * resets the per-wave counters and sets at each wave start. Boss waves bring the boss through an
 * expanding portal and, after it dies, pause until the BossPortal choice clears
 * waitingForPlayerChoice. Start has to finish building spawn points, prefabs, the kind registry
 * and pools before StartNewRun begins a sequence.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

// Attach WaveManager to an empty GameObject in MainScene
// Creates enemy prefabs and spawn points programmatically
public class WaveManager : MonoBehaviour, IWaveContributor
{
    [Header("Wave Settings")]
    // baseSpawnInterval, minSpawnInterval, spawnIntervalReductionPerWave — see GameBalanceConfig

    [Header("Enemy Prefabs")]
    [SerializeField] private GameObject hunterPrefab;
    /// <summary>
    /// When left unassigned, CreateEnemyPrefabs fills this with a clone of GreenSlime whose
    /// PlayerHunterAI is swapped for TreeAttackerAI, or with a code-built capsule; the Attacker
    /// registry entry and its pool read this field directly rather than through a cached loader.
    /// </summary>
    [SerializeField] private GameObject attackerPrefab;
    /// <summary>
    /// Only the second choice in GetSporekinPrefab: it is used when the Resources load of
    /// Enemies/Sporekin returns null, and CreateSporekinPrefab is used when this is empty too.
    /// </summary>
    [SerializeField] private GameObject sporekinPrefab;

    /// <summary>
    /// Per-kind scale passed to ReinitFromPool; spawn paths also use def.scale as the landing
    /// height, so for example a Hunter lands at y = 0.5 and an Attacker at y = 1.
    /// </summary>
    private const float HUNTER_SCALE = 0.5f;
    private const float ATTACKER_SCALE = 1f;
    private const float SPOREKIN_SCALE = 1.3f;
    /// <summary>
    /// Hard cap on the length of the shake vector in GetPortalDestabilizeOffset, applied after the
    /// configured offset and the kick bump are summed; a configured 0.6 plus a full 0.02 kick still
    /// yields at most 0.5.
    /// </summary>
    private const float PORTAL_MAX_DESTABILIZE_OFFSET = 0.5f;

    [Header("Spawn Points")]
    [SerializeField] private Transform[] edgeSpawnPoints = new Transform[8];
    /// <summary>
    /// Names for the eight spawn GameObjects built in SetupSpawnPoints, indexed in step with
    /// spawnDirections, so index 3 is named EdgeSpawn_SE and points along (+X, -Z).
    /// </summary>
    private static readonly string[] spawnNames = { "South", "East", "West", "SE", "SW", "North", "NE", "NW" };
    /// <summary>
    /// Directions are not unit length; SetupSpawnPoints and GetSpawnDirection normalize them, so
    /// diagonal points sit at the same distance from the origin as the axis points.
    /// </summary>
    private static readonly Vector3[] spawnDirections = {
        new Vector3(0, 0, -1),          // 0: S  (-Z)
        new Vector3(1, 0, 0),           // 1: E  (+X)
        new Vector3(-1, 0, 0),          // 2: W  (-X)
        new Vector3(1, 0, -1),          // 3: SE (+X, -Z)
        new Vector3(-1, 0, -1),         // 4: SW (-X, -Z)
        new Vector3(0, 0, 1),           // 5: North (+Z)
        new Vector3(1, 0, 1),           // 6: NE (+X, +Z)
        new Vector3(-1, 0, 1)           // 7: NW (-X, +Z)
    };

    // Ring layout: ringOrder lists the spawn slots in order around the trunk.
    // The run of BOTTOM_RING_LENGTH slots starting at BOTTOM_RING_START is the
    // bottom ring used by the opening waves.
    private const int BOTTOM_RING_START = 2; // first slot of the bottom 5
    /// <summary>
    /// With BOTTOM_RING_START 2, the bottom ring is ringOrder[2..6], which maps to spawn indices 1,
    /// 3, 0, 4, 2 (E, SE, S, SW, W).
    /// </summary>
    private const int BOTTOM_RING_LENGTH = 5;
    /// <summary>
    /// Maps a position on the ring to a spawn index, walking N, NE, E, SE, S, SW, W, NW, so
    /// adjacent entries are adjacent directions; routing picks ring positions and translates them
    /// through this array.
    /// </summary>
    private static readonly int[] ringOrder = { 5, 6, 1, 3, 0, 4, 2, 7 };

    // Wave-count curriculum lives in GameBalanceConfig.enemyDebuts and WavePlanner.
    public enum BossKind
    {
        /// <summary>
        /// Declaration order has no effect on selection; BossTeachingOrder and AllBossKinds fix the
        /// orders that BossKindForWave uses.
        /// </summary>
        ManaBlight,
        SporeKing,
        BlockerKing
    }
    /// <summary>
    /// Fixed kinds for boss encounters 1 to 3, in this order; its last entry is the "previous" kind
    /// that the no-repeat rule starts from at encounter 4.
    /// </summary>
    private static readonly BossKind[] BossTeachingOrder = new[]
    {
        BossKind.ManaBlight,
        BossKind.BlockerKing,
        BossKind.SporeKing
    };
    /// <summary>
    /// Draw pool for encounters after the teaching order; draws index into this array, so
    /// reordering it changes which kind a given seed produces.
    /// </summary>
    private static readonly BossKind[] AllBossKinds = new[]
    {
        BossKind.ManaBlight,
        BossKind.SporeKing,
        BossKind.BlockerKing
    };
    // Stream class: boss kind selection is its own derived stream,
    // independent of rush/retries/splits.
    private const ulong BossDrawSalt = 0xB0550BEDUL;

    // Cached prefab references
    private GameObject cachedHunterPrefab;
    /// <summary>
    /// Each cache is filled on the first call to its Get method and reused afterwards; a null
    /// result is not cached, so the load is retried on the next call.
    /// </summary>
    private GameObject cachedSporekinPrefab;
    private GameObject cachedSporeKingPrefab;
    private GameObject cachedBlockerPrefab;
    /// <summary>
    /// Feeds spawn routing, WavePlanner.BuildForWave and the boss-kind draws; SetRunSeed must be
    /// called before StartNewRun for those to match the intended seed, otherwise the default 0 is
    /// used.
    /// </summary>
    private ulong runSeed;
    public void SetRunSeed(ulong seed) { runSeed = seed; }
    public ulong CurrentRunSeed => runSeed;

    // Registered enemy kinds.
    private Dictionary<EnemySlotKind, EnemyKindDef> enemyKinds;

    /// <summary>
    /// Lookup order: cache, then Resources Enemies/GreenSlime, then the hunterPrefab field filled
    /// by the inspector or CreateEnemyPrefabs; it can return null only if all of these are empty.
    /// </summary>
    private GameObject GetHunterPrefab()
    {
        if (cachedHunterPrefab != null) return cachedHunterPrefab;
        cachedHunterPrefab = Resources.Load<GameObject>("Enemies/GreenSlime");
        if (cachedHunterPrefab == null) cachedHunterPrefab = hunterPrefab;
        return cachedHunterPrefab;
    }

    /// <summary>
    /// Three-step fallback ending in CreateSporekinPrefab, which always builds an object, so from
    /// the first call on this returns a non-null prefab.
    /// </summary>
    private GameObject GetSporekinPrefab()
    {
        if (cachedSporekinPrefab != null) return cachedSporekinPrefab;
        cachedSporekinPrefab = Resources.Load<GameObject>("Enemies/Sporekin");
        if (cachedSporekinPrefab == null) cachedSporekinPrefab = sporekinPrefab;
        if (cachedSporekinPrefab == null) cachedSporekinPrefab = CreateSporekinPrefab();
        return cachedSporekinPrefab;
    }

    /// <summary>
    /// No inspector field here: a failed Resources load goes straight to the code-built blocker.
    /// </summary>
    private GameObject GetBlockerPrefab()
    {
        if (cachedBlockerPrefab != null) return cachedBlockerPrefab;
        cachedBlockerPrefab = Resources.Load<GameObject>("Enemies/Blocker");
        if (cachedBlockerPrefab == null) cachedBlockerPrefab = CreateBlockerPrefab();
        return cachedBlockerPrefab;
    }

    /// <summary>
    /// Falls back to the ordinary Sporekin prefab; SpawnSporeKingBoss then rescales it and switches
    /// its animator to the boss profile, so the boss still reads differently.
    /// </summary>
    private GameObject GetSporeKingPrefab()
    {
        if (cachedSporeKingPrefab != null) return cachedSporeKingPrefab;
        cachedSporeKingPrefab = Resources.Load<GameObject>("Enemies/SporeKing");
        if (cachedSporeKingPrefab == null) cachedSporeKingPrefab = GetSporekinPrefab();
        return cachedSporeKingPrefab;
    }

    // State
    public int CurrentWave { get; private set; } = 0;
    /// <summary>
    /// True from the start of ExecuteRandomWave until its wave resolves; ShrinkSpiralAfterDelay
    /// checks it to leave portals alone once a newer wave has begun.
    /// </summary>
    public bool IsWaveActive { get; private set; } = false;

    /// <summary>
    /// Incremented by every spawn path, including bosses, splitters and ejected enemies;
    /// BuildEnemyFromDef and SpawnSplitter also use its current value as a suffix in enemy names.
    /// </summary>
    private int enemiesSpawnedThisWave = 0;
    /// <summary>
    /// Progress total for the wave: plan slots minus splitter slots, plus one for a boss, plus the
    /// splitter count, plus one per splitter child registered later.
    /// </summary>
    private int enemiesToSpawnThisWave = 0;
    /// <summary>
    /// Only deaths whose enemy reports the current wave number count here, whereas
    /// totalDeathsThisWave counts every tracked death.
    /// </summary>
    private int enemiesKilledThisWave = 0;
    private int totalDeathsThisWave = 0;

    /// <summary>
    /// Every wave, boss, splitter, splitter-child and tutorial enemy is added here and removed on
    /// death; roamers and bench-rig spawns are not added, so they never hold a wave open.
    /// </summary>
    private List<GameObject> activeEnemies = new List<GameObject>();
    /// <summary>
    /// Portal GameObjects keyed by spawn index 0 to 7, including visual-only ones without HP;
    /// activePortals below holds only those that carry a destructible WaveSpawnPortal.
    /// </summary>
    private Dictionary<int, GameObject> activeSpirals = new Dictionary<int, GameObject>();
    private Dictionary<int, WaveSpawnPortal> activePortals = new Dictionary<int, WaveSpawnPortal>();
    /// <summary>
    /// Cleared at the start of every wave, so a spawn point killed in one wave can open again in
    /// the next.
    /// </summary>
    private HashSet<int> killedSpawnPoints = new HashSet<int>(); // never spawn at a killed spawn point again
    /// <summary>
    /// Normal enemies still owed per portal: set by OpenPortalsForWave, decremented by
    /// SpawnFromPlan, zeroed by OnPortalDestroyed; any positive value keeps WaitForWaveResolution
    /// from ending the wave.
    /// </summary>
    private Dictionary<int, int> pendingByPortal = new Dictionary<int, int>();

    // Cached prefab references for portal phases (Resources.Load results).
    // portalPrefabVisual is the primary rainbow-portal look; portalPrefabLeaves / portalPrefabGlow
    // are kept as a leaves/gold layered fallback in case the rainbow portal prefab is unavailable.
    private GameObject portalPrefabVisual;
    private GameObject portalPrefabLeaves;
    private GameObject portalPrefabGlow;
    /// <summary>
    /// Number of portals opened this wave; only a non-zero value lets WaitForWaveResolution use its
    /// fast path, so test waves that open no portals always wait for every enemy to die.
    /// </summary>
    private int initialPortalCount = 0;
    /// <summary>
    /// Set when WaitForWaveResolution ends a wave through the all-portals-gone path; reset at every
    /// wave start.
    /// </summary>
    private bool waveResolvedFastPath;

    // Current boss
    private GameObject currentBoss;
    /// <summary>
    /// Set by OnEnemyDefeated when currentBoss dies, or directly on a skipped-boss entry; together
    /// with IsBossWave it is what makes WaveSequence show the portal choice.
    /// </summary>
    private bool bossKilledThisWave = false;
    /// <summary>
    /// Polled every frame by WaveSequence; cleared by OnPlayerContinue or StopWaves.
    /// </summary>
    private bool waitingForPlayerChoice = false;
    /// <summary>
    /// Handle returned to StartNewRun; StopWaves sets it to null, and WaveSequence checks that
    /// after the choice so a stopped run starts no countdown.
    /// </summary>
    private Coroutine waveSequenceCoroutine;

    // Visual indicators
    private SpawnArrowIndicator arrowIndicator;

    // Events
    public Action<int> OnWaveStart;
    public Action<int> OnWaveComplete;
    public Action OnAllWavesComplete;
    /// <summary>
    /// Arguments are the current number of tracked live enemies and the wave's total
    /// enemiesToSpawnThisWave.
    /// </summary>
    public Action<int, int> OnEnemyCountChanged;
    public Action<int> OnBossKilled;

    /// <summary>
    /// Set by the first WaveManager to run Awake; later instances destroy their GameObject.
    /// </summary>
    public static WaveManager Instance { get; private set; }

    /// <summary>
    /// One plan per wave number, kept for the whole run and cleared only by StartNewRun or
    /// BeginTutorialRun, so GetPendingEnemyCount and EjectOneEnemy can still pull from a wave's
    /// plan after its spawn loop has finished.
    /// </summary>
    private Dictionary<int, WavePlan> wavePlans = new Dictionary<int, WavePlan>();

    /// <summary>
    /// A duplicate destroys itself and returns before registering, so only the singleton is
    /// registered with WaveContributorRegistry and contributes to wave budgets.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }
        WaveContributorRegistry.Register(this);
    }

    // ========== PER-WAVE ROUTING ==========
    // <= bottomOnlyUntilWave: a run of the bottom ring slots.
    // <= adjacencyUntilWave: a run of consecutive ring slots.
    // else: a spread chain whose step widens over time.
    // Drawn from the run seed.
    private int[] GetSpawnPointsForWave(int wave)
    {
        // Non-positive waves get spawn 0 (South) alone, before the config is even read.
        if (wave <= 0) return new int[] { 0 };
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        // TEST MODE: force every enemy out of a single portal (diagnostic).
        if (BenchOn) return new int[] { BenchPortal };

        // Rush wave: ALL 8 portals at once (deterministic, no RNG draw).
        if (WavePlanner.IsRushWave(wave, cfg)) return new int[] { 0, 1, 2, 3, 4, 5, 6, 7 };

        // Portal count grows by one every stepPortals waves: count = 1 + (wave - 1) / step,
        // clamped to 1..8; with the default 28, wave 60 gives 1 + 59/28 = 3 portals, and from wave
        // 197 on every portal is used with no RNG draw.
        int stepPortals = cfg != null && cfg.portalCountStepWaves > 0 ? cfg.portalCountStepWaves : 28;
        int count = Mathf.Clamp(1 + (wave - 1) / stepPortals, 1, 8);
        if (count >= 8) return new int[] { 0, 1, 2, 3, 4, 5, 6, 7 };

        // The seed depends only on runSeed and wave * 7919, so the same run seed and wave always
        // give the same portals, whatever else has been drawn before.
        ulong seed = SplitMix64.Mix(runSeed, (ulong)wave * 7919UL);
        SplitMix64 rng = new SplitMix64(seed);

        // Defaults apply only when no config exists; the spread step falls back to 20 whenever the
        // configured value is not positive.
        int bottomUntil = cfg != null ? cfg.bottomOnlyUntilWave : 30;
        int adjacencyUntil = cfg != null ? cfg.adjacencyUntilWave : 50;
        int spreadStep = cfg != null && cfg.spreadStepWaves > 0 ? cfg.spreadStepWaves : 20;

        // --- Opening + early window: contiguous runs of the bottom ring ---
        if (wave <= bottomUntil)
        {
            // At most five portals fit on the bottom ring, so more than five wanted portals are
            // cut to five while the wave is in this window.
            int openingCount = Mathf.Min(count, BOTTOM_RING_LENGTH);
            // Offset picks where the run starts inside the bottom ring, uniformly from 0 to 5 -
            // openingCount; for two portals the offset is 0..3, so start is 2..5, and start 5
            // yields ringOrder[5], ringOrder[6] = spawns 4, 2 (SW, W).
            int offset = (int)(rng.NextDouble() * (BOTTOM_RING_LENGTH - openingCount + 1));
            // Keeps the offset in range should the scaled draw land on the upper bound.
            if (offset > BOTTOM_RING_LENGTH - openingCount) offset = BOTTOM_RING_LENGTH - openingCount;
            int start = BOTTOM_RING_START + offset;
            int[] openingResult = new int[openingCount];
            for (int i = 0; i < openingCount; i++)
                openingResult[i] = ringOrder[start + i];
            return openingResult;
        }

        // --- Adjacency window: a run of consecutive ring slots ---
        if (wave <= adjacencyUntil)
        {
            // Any of the eight ring positions can start the run and it wraps with % 8; start 7
            // with three portals gives ring positions 7, 0, 1, i.e. spawns 7, 5, 6 (NW, N, NE).
            int start = (int)(rng.NextDouble() * 8);
            if (start > 7) start = 7;
            int[] result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = ringOrder[(start + i) % 8];
            return result;
        }

        // --- Spread window: chain with +1..+(1+m) steps, m grows over time ---
        int spreadWidth = Mathf.Max(0, (wave - adjacencyUntil) / spreadStep);
        // Caps the widening so the chain cannot lap itself: the last portal is at most (count -
        // 1)(1 + m) positions on, which must stay within 7; for three portals m is at most 5 / 2 =
        // 2, a span of 6.
        int maxWidth = count > 1 ? (8 - count) / (count - 1) : 7;
        // The effective widening is the smaller of the time-based width and that cap; a single
        // portal gets a cap of 7, but the loop below never steps for it.
        int m = Mathf.Min(spreadWidth, maxWidth);

        int[] ids = new int[count];
        int startRing = (int)(rng.NextDouble() * 8);
        if (startRing > 7) startRing = 7;
        ids[0] = startRing;
        int cur = startRing;
        for (int i = 1; i < count; i++)
        {
            // Each extra gap is drawn from 0..m, so the next portal lands 1 to 1 + m ring
            // positions after the previous one; with m = 0 the chain is simply consecutive.
            int step = m > 0 ? (int)(rng.NextDouble() * (m + 1)) : 0;
            if (step > m) step = m;
            cur = (cur + 1 + step) % 8;
            ids[i] = cur;
        }
        // The chain was built in ring positions; this translates each one to its spawn index
        // through ringOrder.
        int[] spreadResult = new int[count];
        for (int i = 0; i < count; i++)
            spreadResult[i] = ringOrder[ids[i]];
        return spreadResult;
    }

    /// <summary>
    /// Order matters: spawn points first, then CreateEnemyPrefabs fills hunterPrefab and
    /// attackerPrefab, then the registry captures its prefab getters, and only then are pools
    /// filled from those prefabs.
    /// </summary>
    private void Start()
    {
        // Find or create spawn points
        SetupSpawnPoints();

        // Create enemy prefabs if not assigned
        CreateEnemyPrefabs();

        // Registry only — wave composition comes from GameBalanceConfig and WavePlanner.
        BuildEnemyKindRegistry();

        // Initialize the enemy pools from the now-ready prefabs.
        if (PoolManager.Instance != null)
        {
            // Pool sizes are the initial counts requested from PoolManager: 30 Hunters, 15
            // Attackers, 15 Blockers, and a Sporekin size computed below.
            PoolManager.Instance.InitEnemyPool(EnemySlotKind.Hunter, GetHunterPrefab(), 30);
            // Uses the attackerPrefab field as it stands after CreateEnemyPrefabs, matching the
            // Attacker registry getter.
            PoolManager.Instance.InitEnemyPool(EnemySlotKind.Attacker, attackerPrefab, 15);
            // Sporekin every-spawn test mode needs every count portal at once, so size its
            // pool from its own per-wave budget.
            int sporekinPool = GameBalanceConfig.Instance != null
                ? Mathf.Max(10, GameBalanceConfig.Instance.waveTest.sporekinTestWaveOneCount)
                : 30;
            // The Sporekin pool is at least 10, larger when the wave-one test count is bigger, and
            // 30 without a config.
            PoolManager.Instance.InitEnemyPool(EnemySlotKind.Sporekin, GetSporekinPrefab(), sporekinPool);
            PoolManager.Instance.InitEnemyPool(EnemySlotKind.Blocker, GetBlockerPrefab(), 15);
        }

        // BossPortal lives under UIManager which loads after WaveManager.Start — subscribe late (1–2 frames).
        StartCoroutine(LateSubscribePortal());
    }

    /// <summary>
    /// Waits two frames so that BossPortal can exist before subscribing; OnDestroy removes the same
    /// handler.
    /// </summary>
    private IEnumerator LateSubscribePortal()
    {
        yield return null;
        yield return null;
        if (BossPortal.Instance != null)
            BossPortal.Instance.OnPlayerContinue += OnPlayerContinue;
    }

    // ========== ENEMY COUNT ==========

    private int GetEnemyCount(int wave)
    {
        // Returns 0 without a config or debut list; otherwise the bench count comes first, then a
        // curriculum family's opening tour, then the sum over debuted kinds.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null || cfg.enemyDebuts == null) return 0;

        // TEST MODE: a single enemy type, all from the bench portal (before splits).
        if (BenchOn)
        {
            // Splitter bench: splitters come in through their own spawn path,
            // so no count slots are used.
            if (BenchEnemy == EnemySlotKind.Splitter) return 0;
            // A bench boss wave replaces the usual bench count with the configured escort count,
            // floored at 0.
            if (BenchIsBossWave(wave)) return Mathf.Max(0, GameBalanceConfig.Instance.waveTest.enemyBenchBossEscortCount);
            return BenchCount;
        }

        // Curriculum opening: a family wave uses the family's opening tour count.
        EnemySlotKind? family = WavePlanner.CurriculumFamily(wave, cfg);
        // A curriculum family wave uses only that family's opening tour count and ignores the
        // debut list.
        if (family.HasValue)
        {
            // Splitter family adds no generic count-portal slots.
            if (family.Value == EnemySlotKind.Splitter) return 0;
            // For example, a Hunter family wave returns whatever OpeningTourCount gives for Hunter
            // at this wave, and the rush and min/max clamps below do not apply.
            return WavePlanner.OpeningTourCount(family.Value, wave, cfg);
        }

        // Sums the slot count of every debuted, non-splitter kind for this wave.
        int total = 0;
        for (int i = 0; i < cfg.enemyDebuts.Count; i++)
        {
            WaveEnemyDebut d = cfg.enemyDebuts[i];
            // Skips null entries and kinds whose debutWave is still ahead of this wave.
            if (d == null || wave < d.debutWave) continue;
            if (d.kind == EnemySlotKind.Splitter) continue;  // never a count slot
            total += WavePlanner.SlotCountForEnemyAtWave(d, wave);
        }
        // Rush waves scale the sum by 8 times the multiplier only when the multiplier is above 1;
        // a total of 12 with multiplier 2 becomes 192 before the cap, and a multiplier of 1 leaves
        // it unchanged.
        if (WavePlanner.IsRushWave(wave, cfg))
        {
            int mult = Mathf.Max(1, cfg.rushPortalMultiplier);
            if (mult > 1) total *= 8 * mult;
        }
        // Clamps to waveCountMax first and waveCountMin last, so the minimum wins should it exceed
        // the maximum.
        int capped = Mathf.Min(cfg.waveCountMax, total);
        return Mathf.Max(cfg.waveCountMin, capped);
    }

    /// <summary>
    /// Mirrors the Sporekin all-spawns branch of ExecuteRandomWave, so the budget that
    /// ContributeBudget reports matches the count that branch spawns.
    /// </summary>
    private int EstimateEnemyCountForWave(int wave)
    {
        if (IsSporekinAllSpawnsWave(wave)) return GetSporekinCountForWave(wave);
        return GetEnemyCount(wave);
    }

    /// <summary>
    /// Linear speed-up with a floor; with base 2, reduction 0.05 and minimum 0.5, wave 10 gives 1.5
    /// s and wave 40 gives max(0.5, 0) = 0.5 s.
    /// </summary>
    private float GetSpawnInterval(int wave)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return Mathf.Max(cfg.minSpawnInterval, 
                         cfg.baseSpawnInterval - (wave * cfg.spawnIntervalReductionPerWave));
    }

    /// <summary>
    /// With the bench on, its own even-wave or every-wave rule replaces WavePlanner's boss schedule
    /// everywhere this is called.
    /// </summary>
    private bool IsBossWave(int wave)
    {
        if (BenchOn) return BenchIsBossWave(wave);
        return WavePlanner.IsBossWave(wave, GameBalanceConfig.Instance);
    }

    // Continuous wave sequence that handles:
    // 1. Normal waves with portal spawning
    // 2. Boss waves
    // 3. Portal choice: Continue or Upgrade after boss kill
    private IEnumerator WaveSequence(bool skipFirstBoss = false)
    {
        // The prep countdown and the alarm pulse run only on the first pass of each sequence
        // started by StartNewRun.
        bool firstIteration = true;

        // Never exits by itself; the sequence ends only when its coroutine is stopped, as
        // StopWaves does.
        while (true)
        {
            // CurrentWave starts at the value StartNewRun set, so the first wave run is that value
            // plus one.
            int nextWave = CurrentWave + 1;

            // Skipped boss entry: advance straight to the boss wave as if it were
            // already cleared, without a prep countdown.
            if (firstIteration && skipFirstBoss && IsBossWave(nextWave))
            {
                // Skipped-boss entry: the boss wave is counted, its start and complete events fire
                // back to back, and no enemies or portals appear; because IsBossWave and
                // bossKilledThisWave are now both true, control falls into the portal-choice block
                // below.
                CurrentWave = nextWave;
                bossKilledThisWave = true;
                currentBoss = null;
                LogWave(CurrentWave);
                OnWaveStart?.Invoke(CurrentWave);
                IsWaveActive = false;
                OnWaveComplete?.Invoke(CurrentWave);
                firstIteration = false;
            }
            else
            {
                // Prep window before wave 1.
                if (firstIteration)
                {
                    // Countdown before the first wave; it waits on the advance button or a plain
                    // timer, as SafeGapCountdown decides.
                    yield return StartCoroutine(SafeGapCountdown());
                    // Pulse alarm right as combat begins — "get ready" cue.
                    if (TreeHealth.Instance != null)
                        yield return StartCoroutine(TreeHealth.Instance.PulseTwice());
                    firstIteration = false;
                }

                // Per-wave boss state is reset before the wave runs, so a stale boss from an
                // earlier wave cannot trigger the choice.
                CurrentWave++;
                bossKilledThisWave = false;
                currentBoss = null;

                // Returns only after WaitForWaveResolution ends the wave and IsWaveActive is
                // cleared.
                yield return StartCoroutine(ExecuteRandomWave(CurrentWave));

                // Boss & normal waves: all portals retire together after every enemy is out.
                yield return StartCoroutine(WaitForKilledPortalCleanups());
                // Killed portals are finished first by WaitForKilledPortalCleanups; what remains
                // in activePortals here are the surviving portals, which are dissolved together.
                List<int> retiring = GetRetirablePortalSpawnIndices();
                if (retiring != null && retiring.Count > 0)
                {
                    yield return StartCoroutine(RetirePortalsGracefully(retiring));
                    // Only non-boss waves get their gap countdown here, boss waves get theirs
                    // after the player's choice; when no portal is left to retire, the next wave
                    // starts with no countdown at all.
                    if (!IsBossWave(CurrentWave))
                        yield return StartCoroutine(SafeGapCountdown());
                }
            }

            // Boss wave: show portal choice UI
            if (IsBossWave(CurrentWave) && bossKilledThisWave)
            {
                // Set before the UI opens so that a choice arriving in the same frame is not lost.
                waitingForPlayerChoice = true;
                // Leftover enemies from the boss wave get their sanity check while the player
                // chooses.
                RetargetAllEnemies();
                
                if (BossPortal.Instance != null)
                    BossPortal.Instance.ShowPortals(CurrentWave);

                // Wait for player to choose
                while (waitingForPlayerChoice)
                {
                    // Holds the loop until OnPlayerContinue or StopWaves clears the flag.
                    yield return null;
                }

                // Only if not stopped
                if (waveSequenceCoroutine != null)
                {
                    // After the choice, a countdown precedes the next wave unless StopWaves has
                    // already run.
                    yield return StartCoroutine(SafeGapCountdown());
                }
            }
        }
    }

    /// <summary>
    /// Break between waves: shows the advance button for
    /// GameBalanceConfig.waveAdvanceTimeout and waits until it fires. Without a
    /// button the break is a plain wait of that length.
    /// </summary>
    private IEnumerator SafeGapCountdown()
    {
        // The break lasts at least 1 s, or 30 s when no config exists.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float span = cfg != null ? Mathf.Max(1f, cfg.waveAdvanceTimeout) : 30f;
        // Without a button the break falls back to a scaled-time wait of the same span.
        AdvanceWaveButton btn = AdvanceWaveButton.Ensure();
        if (btn == null)
        {
            // No button available (headless runs): wall-clock wait.
            yield return new WaitForSeconds(span);
            yield break;
        }
        // The flag is set by the button's callback; the loop polls it each frame, so the break
        // ends exactly when that callback runs.
        bool advanced = false;
        btn.Show(span, () => { advanced = true; });
        while (!advanced)
            yield return null;
    }

    // Execute a random wave with portal spawning
    private IEnumerator ExecuteRandomWave(int wave)
    {
        // Per-wave reset: counters, the fast-path flag, the portal count, killed spawn points and
        // pending shares all start fresh, while activeEnemies and portal dictionaries carry over.
        IsWaveActive = true;
        enemiesSpawnedThisWave = 0;
        enemiesKilledThisWave = 0;
        totalDeathsThisWave = 0;
        waveResolvedFastPath = false;
        initialPortalCount = 0;
        killedSpawnPoints.Clear();
        pendingByPortal.Clear();

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Rush waves are announced before any of the test branches below are chosen.
        if (WavePlanner.IsRushWave(wave, cfg)) RushWaveAnnouncement.Trigger();

        // TEST MODE: SporeKing boss at wave 1 from portal 1.
        if (wave == 1 && !BenchOn &&
            cfg != null && cfg.waveTest.sporeKingTestOnStart)
        {
            // SporeKing test wave: the boss comes from spawn 1 with no portals opened, so
            // initialPortalCount stays 0 and the wave resolves only when every tracked enemy has
            // died.
            SpawnBoss(wave, BossKind.SporeKing, spawnIndex: 1);
            // Both counts are written after SpawnBoss, whose own increment is overwritten, so the
            // progress shows 1 of 1.
            enemiesToSpawnThisWave = 1;
            enemiesSpawnedThisWave = 1;
            LogWave(wave);
            OnWaveStart?.Invoke(wave);
            yield return StartCoroutine(WaitForWaveResolution(wave));
            IsWaveActive = false;
            OnWaveComplete?.Invoke(wave);
            yield break;
        }
        // TEST MODE: boss at wave 1 (before Hunter spawns)
        if (wave == 1 && !BenchOn &&
            cfg != null && cfg.waveTest.bossTestOnStart)
        {
            // Boss, attacker and splitter all from portal 1.
            SpawnBoss(wave, BossKind.ManaBlight, spawnIndex: 1);
            // Boss test wave: boss, one Attacker and one king splitter all from spawn 1, recorded
            // as 3 of 3; like the SporeKing test it opens no portals.
            SpawnEnemyAt(wave, isHunter: false, spawnIndex: 1);
            SpawnSplitter(wave, spawnIndex: 1);
            enemiesToSpawnThisWave = 3;
            enemiesSpawnedThisWave = 3;
            LogWave(wave);
            OnWaveStart?.Invoke(wave);
            yield return StartCoroutine(WaitForWaveResolution(wave));
            IsWaveActive = false;
            OnWaveComplete?.Invoke(wave);
            yield break;
        }

        // Sporekin all-spawns mode (wave 1 test + optional all-waves): every portal, full wave count.
        if (IsSporekinAllSpawnsWave(wave))
        {
            // Sporekin mode: the total comes from GetSporekinCountForWave, which differs from the
            // plan's slot count on the wave-one test.
            enemiesToSpawnThisWave = GetSporekinCountForWave(wave);
            LogWave(wave);
            OnWaveStart?.Invoke(wave);
            int[] sporekinSpawns = GetSpawnPointsForWave(wave);
            ShowArrowsForWave(wave, sporekinSpawns);
            OpenPortalsForWave(sporekinSpawns, enemiesToSpawnThisWave, wave);
            // The plan is still built by WavePlanner, while the spawn loop below runs for
            // enemiesToSpawnThisWave slots instead of plan.TotalSlots; this branch adds no boss
            // and no splitters.
            WavePlan sporekinPlan = WavePlanner.BuildForWave(runSeed, wave, sporekinSpawns, GameBalanceConfig.Instance);
            wavePlans[wave] = sporekinPlan;
            StartCoroutine(SpawnFromPlan(wave, sporekinPlan, sporekinSpawns, enemiesToSpawnThisWave, PortalPreSpawnDelay()));
            yield return StartCoroutine(WaitForWaveResolution(wave));
            // Portals of this wave begin to dissolve 3 s after the wave resolves unless a new wave
            // is active by then.
            for (int i = 0; i < sporekinSpawns.Length; i++)
                StartCoroutine(ShrinkSpiralAfterDelay(sporekinSpawns[i], 3f));
            IsWaveActive = false;
            OnWaveComplete?.Invoke(wave);
            yield break;
        }

        // Bench waves return the single bench portal here, so BuildBenchPlan can take it from
        // spawnPoints[0].
        int[] spawnPoints = GetSpawnPointsForWave(wave);

        WavePlan plan = BenchOn
            ? BuildBenchPlan(wave, spawnPoints)
            : WavePlanner.BuildForWave(runSeed, wave, spawnPoints, GameBalanceConfig.Instance);
        // Stored before spawning so EjectOneEnemy and GetPendingEnemyCount can pull from this plan
        // during the wave.
        wavePlans[wave] = plan;

        // Splitters are not count slots — keep them out of enemiesToSpawnThisWave
        // so the wave-resolution barrier doesn't hang.
        enemiesToSpawnThisWave = plan.TotalSlots - plan.CountOf(EnemySlotKind.Splitter);
        int slotCount = plan.TotalSlots;

        LogWave(wave);
        OnWaveStart?.Invoke(wave);
        
        ShowArrowsForWave(wave, spawnPoints);
        // Pending shares are split from the total before the boss and splitters are added, so
        // pendingByPortal tracks only normal slots.
        OpenPortalsForWave(spawnPoints, enemiesToSpawnThisWave, wave);

        if (IsBossWave(wave))
        {
            // The boss adds one to the total after the portals were opened; the coroutine waits
            // out the whole expand, hold, contract and post-boss delay before continuing.
            enemiesToSpawnThisWave++;
            yield return StartCoroutine(SpawnBossThroughPortal(
                wave,
                SelectBossKindForWave(wave),
                spawnPoints[0]));
        }

        // Wait for portal travel + spawn delay so normal enemies arrive after portal VFX setup.
        float normalSpawnDelay = IsBossWave(wave) ? 0f : PortalPreSpawnDelay();

        // King splitters come out of the wave's portals in turn.
        int splitterCount = GetSplitterCount(wave);
        // Splitters are added to the total here because they are outside the plan's counted slots.
        if (splitterCount > 0)
        {
            enemiesToSpawnThisWave += splitterCount;
            StartCoroutine(SpawnSplittersDelayed(wave, spawnPoints, splitterCount, normalSpawnDelay));
        }

        // Started without waiting; WaitForWaveResolution alone decides when the wave ends, so
        // spawning may still be running when it starts checking.
        StartCoroutine(SpawnFromPlan(wave, plan, spawnPoints, slotCount, normalSpawnDelay));

        yield return StartCoroutine(WaitForWaveResolution(wave));

        // Schedules each of the wave's portals to dissolve 3 s later, skipped if a newer wave is
        // active by then.
        for (int i = 0; i < spawnPoints.Length; i++)
            StartCoroutine(ShrinkSpiralAfterDelay(spawnPoints[i], 3f));

        IsWaveActive = false;
        OnWaveComplete?.Invoke(wave);
    }

    private IEnumerator SpawnSplittersDelayed(int wave, int[] spawns, int count, float delay)
    {
        // After the delay the splitters are abandoned if the wave has moved on.
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
            if (CurrentWave != wave) yield break;
        }
        // All splitters come out at once, round-robin over the portals; three splitters over two
        // portals go to spawns[0], spawns[1], spawns[0].
        for (int i = 0; i < count; i++)
            SpawnSplitter(wave, spawns[i % spawns.Length]);
    }

    // Spawn a group of enemies from a specific spawn point at a fixed interval.
    private IEnumerator SpawnGroup(int wave, bool isHunter, int spawnIndex, int count, float interval)
    {
        // One WaitForSeconds is reused across iterations, and the wait happens between spawns
        // only, never after the last.
        WaitForSeconds wait = new WaitForSeconds(interval);

        for (int i = 0; i < count; i++)
        {
            SpawnEnemyAt(wave, isHunter, spawnIndex);

            // Counts every iteration, whether or not SpawnEnemyAt actually spawned.
            enemiesSpawnedThisWave++;
            OnEnemyCountChanged?.Invoke(activeEnemies.Count, enemiesToSpawnThisWave);

            if (i < count - 1)
                yield return wait;
        }
    }

    private bool IsSporekinWaveOneTest(int wave)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Needs test mode, wave 1 and a positive wave-one count all at once.
        return cfg != null && cfg.waveTest.sporekinTestMode && wave == 1 && cfg.waveTest.sporekinTestWaveOneCount > 0;
    }

    private bool IsSporekinAllSpawnsWave(int wave)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return false;
        // The bench overrides Sporekin test mode completely.
        if (BenchOn) return false; // an isolated test bench overrides SporekinTestMode
        if (IsSporekinWaveOneTest(wave)) return true;
        // With sporekinTestAllSpawns on, every wave, not only wave 1, takes the Sporekin branch.
        return cfg.waveTest.sporekinTestMode && cfg.waveTest.sporekinTestAllSpawns;
    }

    private int GetSporekinCountForWave(int wave)
    {
        // Wave-one test count, at least 1; any other wave falls back to GetEnemyCount.
        if (IsSporekinWaveOneTest(wave))
            return Mathf.Max(1, GameBalanceConfig.Instance.waveTest.sporekinTestWaveOneCount);
        return GetEnemyCount(wave);
    }

    // Spawns the plan's slots round-robin across the active portals
    private IEnumerator SpawnFromPlan(int wave, WavePlan plan, int[] activeSpawns, int slots, float initialDelay)
    {
        // After the initial delay the loop is dropped entirely if the wave has changed meanwhile.
        if (initialDelay > 0f)
        {
            yield return new WaitForSeconds(initialDelay);
            if (CurrentWave != wave) yield break;
        }

        float interval = GetSpawnInterval(wave);
        // A null portal list is recomputed; the routing is seeded, so it gives the same points
        // ExecuteRandomWave used.
        int[] spawns = activeSpawns ?? GetSpawnPointsForWave(wave);
        // One interval, fixed for the whole wave, reused between slots.
        WaitForSeconds intervalWait = new WaitForSeconds(interval);

        for (int i = 0; i < slots; i++)
        {
            // Stops mid-loop once a newer wave has started.
            if (CurrentWave != wave) yield break;

            // Slot i goes to portal i mod n; seven slots over three portals visit spawns[0], [1],
            // [2], [0], [1], [2], [0].
            int spawnIndex = spawns[i % spawns.Length];
            // A slot spawns nothing when its portal was killed, the plan has nothing left for that
            // portal, or the kind is not in the registry (Splitter is not, so splitter slots fail
            // here); such slots are not retried, but the interval still elapses.
            if (!killedSpawnPoints.Contains(spawnIndex) &&
                plan.TryPullForPortal(spawnIndex, out EnemySlotKind kind) &&
                SpawnSlotByKind(wave, kind, spawnIndex))
            {
                enemiesSpawnedThisWave++;
                // The portal's pending share drops only when it is above zero.
                if (pendingByPortal.TryGetValue(spawnIndex, out int rem) && rem > 0)
                    pendingByPortal[spawnIndex] = rem - 1;
                OnEnemyCountChanged?.Invoke(activeEnemies.Count, enemiesToSpawnThisWave);
            }

            if (i < slots - 1)
                yield return intervalWait;
        }
    }

    // ==================== ENEMY KIND REGISTRY ====================
    private void BuildEnemyKindRegistry()
    {
        // Only Hunter, Attacker, Sporekin and Blocker are registered; splitters and bosses are
        // spawned by their own methods. Prefab getters run at spawn time, while the Blocker scale
        // is read from config once, here.
        enemyKinds = new Dictionary<EnemySlotKind, EnemyKindDef>
        {
            [EnemySlotKind.Hunter] = new EnemyKindDef
            {
                slotKind = EnemySlotKind.Hunter,
                enemyType = EnemyType.Hunter,
                scale = HUNTER_SCALE,
                namePrefix = "Thrall",
                getPrefab = () => GetHunterPrefab()
            },
            [EnemySlotKind.Attacker] = new EnemyKindDef
            {
                slotKind = EnemySlotKind.Attacker,
                enemyType = EnemyType.Attacker,
                scale = ATTACKER_SCALE,
                namePrefix = "Reaver",
                getPrefab = () => attackerPrefab
            },
            [EnemySlotKind.Sporekin] = new EnemyKindDef
            {
                slotKind = EnemySlotKind.Sporekin,
                enemyType = EnemyType.Sporekin,
                scale = SPOREKIN_SCALE,
                namePrefix = "Sporekin",
                getPrefab = () => GetSporekinPrefab()
            },
            [EnemySlotKind.Blocker] = new EnemyKindDef
            {
                slotKind = EnemySlotKind.Blocker,
                enemyType = EnemyType.Blocker,
                scale = GameBalanceConfig.Instance != null ? Mathf.Max(0.5f, GameBalanceConfig.Instance.blockerCubeEdge) : 2.2f,
                namePrefix = "Blocker",
                getPrefab = () => GetBlockerPrefab()
            }
        };
    }

    private bool SpawnSlotByKind(int wave, EnemySlotKind kind, int spawnIndex)
    {
        // False when the registry is not built yet, the kind has no entry, or SpawnInPlanEnemy
        // refuses a killed portal.
        return enemyKinds != null
            && enemyKinds.TryGetValue(kind, out EnemyKindDef def)
            && SpawnInPlanEnemy(def, wave, spawnIndex);
    }

    /// <summary>
    /// Roamer and boss checks run before the type tests, so a boss whose AI is a BlockerAI or
    /// SporekinAI logs as Boss, and a roamer of any kind logs as Unknown.
    /// </summary>
    private static EnemyType DeriveEnemyType(BaseEnemyAI ai)
    {
        if (ai == null) return EnemyType.Unknown;
        if (ai.isRoamer) return EnemyType.Unknown;
        if (ai.IsBoss) return EnemyType.Boss;
        if (ai is SplitterAI) return EnemyType.Splitter;
        if (ai is BlockerAI) return EnemyType.Blocker;
        if (ai is SporekinAI) return EnemyType.Sporekin;
        if (ai is PlayerHunterAI) return EnemyType.Hunter;
        if (ai is TreeAttackerAI) return EnemyType.Attacker;
        return EnemyType.Unknown;
    }

    // Roamer spawn: a random Hunter or Attacker outside the wave count.
    public BaseEnemyAI SpawnRoamerAt(Vector3 position)
    {
        // Roamers are outside the wave: they get spawn index -1 and are not added to
        // activeEnemies, so OnEnemyDefeated ignores their death events.
        if (enemyKinds == null) return null;
        // Even odds between Attacker and Hunter.
        EnemySlotKind kind = UnityEngine.Random.value < 0.5f ? EnemySlotKind.Attacker : EnemySlotKind.Hunter;
        if (!enemyKinds.TryGetValue(kind, out EnemyKindDef def) || def == null) return null;
        // Wave 0 during setup is raised to 1 for stats and color tier.
        int wave = Mathf.Max(1, CurrentWave);
        // Spawns at the kind's scale height, matching where portal spawns land.
        position.y = def.scale;
        if (BuildEnemyFromDef(def, position, wave, -1, "roam", out BaseEnemyAI ai) == null) return null;
        if (ai != null) ai.isRoamer = true;
        return ai;
    }

    // Test-rig spawn of a specific kind outside the wave count.
    public BaseEnemyAI SpawnBenchEnemyAt(EnemySlotKind kind, Vector3 position)
    {
        // Like SpawnRoamerAt, but the caller chooses the kind, and the enemy is also flagged as a
        // roamer so it stays out of the wave count.
        if (enemyKinds == null || !enemyKinds.TryGetValue(kind, out EnemyKindDef def) || def == null) return null;
        int wave = Mathf.Max(1, CurrentWave);
        position.y = def.scale;
        if (BuildEnemyFromDef(def, position, wave, -1, "rig", out BaseEnemyAI ai) == null) return null;
        if (ai != null) ai.isRoamer = true;
        return ai;
    }

    // Takes an enemy from the pool, or instantiates the kind's prefab when none is pooled.
    private GameObject BuildEnemyFromDef(EnemyKindDef def, Vector3 spawnPos, int wave, int spawnIndex, string nameInfix, out BaseEnemyAI ai)
    {
        // A pooled enemy is preferred; the prefab is instantiated only when the pool gives none or
        // no PoolManager exists.
        GameObject enemy = null;
        if (PoolManager.Instance != null)
            enemy = PoolManager.Instance.GetEnemy(def.slotKind);
        if (enemy == null)
            enemy = Instantiate(def.getPrefab(), spawnPos, Quaternion.identity);

        // Example name: the sixth Hunter spawned in wave 3 is Thrall_W3_5, since the counter is
        // read before the caller increments it.
        enemy.name = $"{def.namePrefix}_W{wave}_{nameInfix}{enemiesSpawnedThisWave}";
        ai = enemy.GetComponent<BaseEnemyAI>();
        if (ai != null)
        {
            // Order here: pool kind, body reset at position and scale, wave stats, color tier,
            // death handler, spawn index, and only then activation.
            ai.SetPoolKind(def.slotKind);
            ai.ReinitFromPool(spawnPos, def.scale);
            ai.InitializeForWave(wave);
            ai.SetColorTier(BaseEnemyAI.GetTierForWave(wave));
            ai.OnEnemyDeath += OnEnemyDefeated;
            // Tag the owning spawn point so a killed portal can never spawn again.
            ai.spawnPointIndex = spawnIndex;
        }
        // The poof is spawned at the entry point, not at the landing point.
        HitEffectManager.Instance?.SpawnPoof(spawnPos, 1f);
        enemy.SetActive(true);
        // OnPoolSpawn runs after activation because coroutines cannot start on an inactive object.
        if (ai != null) ai.OnPoolSpawn(); // after SetActive so coroutines run
        return enemy;
    }

    // Plan-based spawn from an explicit EnemyKindDef (portal spawn; SpawnEnemyAt wraps this)
    private bool SpawnInPlanEnemy(EnemyKindDef def, int wave, int spawnIndex)
    {
        // Refused for a spawn point killed this wave; SpawnFromPlan also checks this before
        // pulling from the plan.
        if (killedSpawnPoints.Contains(spawnIndex)) return false;

        // The enemy starts at the portal's visual center and drops to a landing point just in
        // front of the rim.
        GetPortalEntryPositions(spawnIndex, def.scale, out Vector3 spawnPos, out Vector3 landingPos);
        GameObject enemy = BuildEnemyFromDef(def, spawnPos, wave, spawnIndex, "", out BaseEnemyAI ai);
        if (ai != null)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            float dissolveDuration = cfg != null ? cfg.enemySpawnDissolveDuration : 0.55f;
            float spawnInvulDuration = cfg != null ? cfg.enemySpawnInvulDuration : 1f;
            // Fallback timings without config: 0.55 s dissolve, 1 s invulnerability, 0.75 s drop.
            float dropDuration = cfg != null ? cfg.portalEnemyDropDuration : 0.75f;

            ai.BeginPortalSpawn(dissolveDuration, spawnInvulDuration);
            ai.BeginPortalArrival(landingPos, dropDuration);
            Color burstColor = cfg != null ? cfg.enemySpawnEdgeColor : new Color(0.4f, 0.9f, 1.5f, 1f);
            SpawnBurstVFX.Spawn(spawnPos, burstColor);
        }
        // Tracking here is what makes the enemy count toward wave resolution.
        activeEnemies.Add(enemy);
        return true;
    }

    private void GetPortalEntryPositions(int spawnIndex, float landingY, out Vector3 center, out Vector3 landing)
    {
        // The index is clamped to 0..7 before reading the spawn point.
        Vector3 rim = edgeSpawnPoints[Mathf.Clamp(spawnIndex, 0, 7)].position;
        // Facing comes from the portal VFX if one exists; otherwise it is computed from the rim to
        // the tree, flattened, and Vector3.forward if that is degenerate.
        WavePortalVFX vfx = GetPortalVFX(spawnIndex);
        Vector3 facing = vfx != null ? vfx.FacingDirection : Vector3.zero;
        if (facing.sqrMagnitude < 0.001f)
        {
            // No portal facing: head toward the tree.
            facing = TreeHealth.Instance != null ? TreeHealth.Instance.transform.position - rim : -rim;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.001f) facing = Vector3.forward;
            facing.Normalize();
        }
        GameBalanceConfig balCfg = GameBalanceConfig.Instance;
        // Landing sits exitOffset units from the rim along the facing; with the rim at (40, 1, 0),
        // the tree at the origin and offset 1.4, facing is (-1, 0, 0) and landing is (38.6,
        // landingY, 0).
        float exitOffset = balCfg != null ? balCfg.portalEnemyExitOffset : 1.4f;

        // Without a VFX the spawn center is the rim point raised or lowered to landingY.
        center = vfx != null ? vfx.VisualCenter : new Vector3(rim.x, landingY, rim.z);
        landing = rim + facing * exitOffset;
        landing.y = landingY;
    }

    private WavePortalVFX GetPortalVFX(int spawnIndex)
    {
        // The destructible portal's VFX is preferred, then the VFX of a visual-only spiral at the
        // same index.
        if (activePortals.TryGetValue(spawnIndex, out WaveSpawnPortal portal) && portal != null)
        {
            WavePortalVFX vfx = portal.GetComponent<WavePortalVFX>();
            if (vfx != null) return vfx;
        }
        if (activeSpirals.TryGetValue(spawnIndex, out GameObject spiral) && spiral != null)
            return spiral.GetComponent<WavePortalVFX>();
        return null;
    }

    /// <summary>
    /// Indexes the registry directly, so BuildEnemyKindRegistry must have run before this is
    /// called.
    /// </summary>
    private bool SpawnEnemyAt(int wave, bool isHunter, int spawnIndex)
    {
        EnemyKindDef def = enemyKinds[isHunter ? EnemySlotKind.Hunter : EnemySlotKind.Attacker];
        return SpawnInPlanEnemy(def, wave, spawnIndex);
    }
    /// <summary>
    /// Same precondition as SpawnEnemyAt.
    /// </summary>
    private bool SpawnSporekinAt(int wave, int spawnIndex)
    {
        return SpawnInPlanEnemy(enemyKinds[EnemySlotKind.Sporekin], wave, spawnIndex);
    }

    // ==================== ENEMY-TEST BENCH ====================
    // An isolated test lane: forces every spawn from one portal, overriding count
    // math, WavePlanner curriculum and test modes. Reuses the normal spawn pipeline.
    private bool BenchOn
    {
        // True only with a config, a waveTest block and the bench flag set.
        get
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            return cfg != null && cfg.waveTest != null && cfg.waveTest.enemyBenchEnabled;
        }
    }
    /// <summary>
    /// These read the config without a null check, so they are meant to be used only when BenchOn
    /// is true.
    /// </summary>
    private EnemySlotKind BenchEnemy => GameBalanceConfig.Instance.waveTest.enemyBenchEnemy;
    private int BenchCount => Mathf.Max(1, GameBalanceConfig.Instance.waveTest.enemyBenchCount);
    /// <summary>
    /// Bench portal index clamped to 0..7.
    /// </summary>
    private int BenchPortal => Mathf.Clamp(GameBalanceConfig.Instance.waveTest.enemyBenchPortal, 0, 7);

    /// <summary>
    /// Boss waves on the bench: none unless enabled, every wave above 0 with
    /// enemyBenchBossEveryWave, otherwise waves 2, 4, 6 and so on.
    /// </summary>
    private bool BenchIsBossWave(int wave)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null || !cfg.waveTest.enemyBenchBossWaves) return false;
        if (cfg.waveTest.enemyBenchBossEveryWave) return wave > 0;
        return wave > 0 && (wave % 2) == 0;   // every even wave
    }

    /// <summary>
    /// Bench enemy to boss: Sporekin gives SporeKing, Blocker gives BlockerKing, any other kind
    /// gives ManaBlight.
    /// </summary>
    private static BossKind BenchBossFor(EnemySlotKind kind)
    {
        switch (kind)
        {
            case EnemySlotKind.Sporekin: return BossKind.SporeKing;
            case EnemySlotKind.Blocker:  return BossKind.BlockerKing;
            default:                     return BossKind.ManaBlight;
        }
    }

    /// <summary>
    /// Auto mode picks the matching boss for the bench enemy; otherwise the configured
    /// enemyBenchBoss is used.
    /// </summary>
    private BossKind BenchBoss()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Auto: the matching real boss for the bench enemy. Otherwise the
        // configured enemyBenchBoss override.
        if (cfg.waveTest.enemyBenchAutoBoss) return BenchBossFor(BenchEnemy);
        return cfg.waveTest.enemyBenchBoss;
    }

    /// <summary>
    /// Puts every slot on one portal, the first routed spawn or else the bench portal, with its
    /// entry in the remaining map set to 0; a splitter bench gets an empty list, since splitters
    /// arrive through GetSplitterCount.
    /// </summary>
    private WavePlan BuildBenchPlan(int wave, int[] spawns)
    {
        int portal = spawns != null && spawns.Length > 0 ? spawns[0] : BenchPortal;
        Dictionary<int, List<EnemySlotKind>> slots = new Dictionary<int, List<EnemySlotKind>>();
        Dictionary<int, int> remaining = new Dictionary<int, int>();

        List<EnemySlotKind> list = new List<EnemySlotKind>();
        if (BenchEnemy != EnemySlotKind.Splitter) // splitters use their own spawn path, not slots
        {
            int n = BenchIsBossWave(wave)
                ? Mathf.Max(0, GameBalanceConfig.Instance.waveTest.enemyBenchBossEscortCount)
                : BenchCount;
            for (int i = 0; i < n; i++) list.Add(BenchEnemy);
        }
        slots[portal] = list;
        remaining[portal] = 0;

        return new WavePlan(wave, slots, remaining);
    }

    /// <summary>
    /// Bench mode picks its boss from bench settings; otherwise the seeded schedule decides.
    /// </summary>
    private BossKind SelectBossKindForWave(int wave)
    {
        if (BenchOn) return BenchBoss();
        return BossKindForWave(wave, GameBalanceConfig.Instance, runSeed);
    }

    // Existing boss milestones, in order; encounter ordinal = index here (1-based).
    // First three bosses keep the tutorial order (ManaBlight → BlockerKing → SporeKing);
    // after that the kind is drawn on its own RNG stream: a draw that lands on the
    // immediately previous kind is remapped to "previous + 1" with no
    // further draw, so repeats are impossible by construction.
    public static int BossEncounterOrdinal(int wave, GameBalanceConfig cfg)
    {
        // Interval and first boss wave are at least 1, defaulting to 5 without a config.
        int interval = cfg != null ? Mathf.Max(1, cfg.bossWaveInterval) : 5;
        int first = cfg != null ? Mathf.Max(1, cfg.firstBossWave) : 5;
        // Waves before the first boss wave all count as encounter 1.
        if (wave < first) return 1;
        int n = 0;
        // Counts boss waves on the grid first, first + interval, ... up to this wave; with first 5
        // and interval 5, wave 17 checks 5, 10 and 15 and returns 3 if WavePlanner marks all
        // three.
        for (int c = first; c <= wave; c += interval)
            if (WavePlanner.IsBossWave(c, cfg)) n++;
        // Never returns less than 1, so the teaching-order lookup always has a valid index.
        return Mathf.Max(1, n);
    }

    public static BossKind BossKindForWave(int wave, GameBalanceConfig cfg, ulong runSeed)
    {
        int ordinal = BossEncounterOrdinal(wave, cfg);
        // Encounters 1, 2 and 3 take ManaBlight, BlockerKing and SporeKing in that order.
        if (ordinal <= BossTeachingOrder.Length)
            return BossTeachingOrder[ordinal - 1];

        // With fewer than two kinds there is nothing to avoid repeating.
        if (AllBossKinds.Length < 2)
            return AllBossKinds[0];

        // The random chain starts from the last teaching kind, SporeKing.
        BossKind previous = BossTeachingOrder[BossTeachingOrder.Length - 1];
        // Every draw from encounter 4 up to the target is replayed, so each step knows the real
        // previous kind; the same seed and ordinal always give the same boss.
        for (int o = BossTeachingOrder.Length + 1; o <= ordinal; o++)
        {
            // Each ordinal gets its own seed from runSeed and BossDrawSalt + ordinal, so boss
            // draws do not depend on the other RNG streams.
            SplitMix64 rng = new SplitMix64(SplitMix64.Mix(runSeed, BossDrawSalt + (ulong)o));
            int pick = rng.NextIntRange(AllBossKinds.Length - 1);
            int prevIdx = System.Array.IndexOf(AllBossKinds, previous);
            // The draw indexes the kinds with the previous one taken out; shifting picks at or
            // above prevIdx up by one maps them back. With previous SporeKing at index 1, a pick
            // of 0 gives ManaBlight and a pick of 1 gives BlockerKing.
            if (prevIdx >= 0 && pick >= prevIdx) pick++; // skip the repeat
            previous = AllBossKinds[pick];
        }
        return previous;
    }

    private void SpawnBoss(int wave, BossKind kind, int spawnIndex)
    {
        // ManaBlight and any unlisted kind take the default branch.
        switch (kind)
        {
            case BossKind.SporeKing:
                SpawnSporeKingBoss(wave, spawnIndex);
                break;
            case BossKind.BlockerKing:
                SpawnBlockerKingBoss(wave, spawnIndex);
                break;
            default:
                SpawnManaBlightBoss(wave, spawnIndex);
                break;
        }
    }

    private void SpawnManaBlightBoss(int wave, int spawnIndex)
    {
        // Scale grows with the wave, and also sizes the entry positions, body, and health bar.
        float scale = GetBossVisualScale(wave, BossKind.ManaBlight);
        
        GetPortalEntryPositions(spawnIndex, scale, out Vector3 spawnPos, out Vector3 landingPos);

        // The boss is instantiated fresh from hunterPrefab rather than taken from a pool.
        GameObject boss = GameObject.Instantiate(hunterPrefab, spawnPos, Quaternion.identity);
        boss.name = $"ManaBlight_W{wave}";
        // Non-uniform scale makes the boss narrower and taller than its base shape.
        boss.transform.localScale = new Vector3(scale * 0.85f, scale * 1.15f, scale * 0.85f);

        CapsuleCollider col = boss.GetComponent<CapsuleCollider>();
        if (col != null) { col.radius = 0.8f; col.height = 1.6f; col.center = Vector3.zero; }

        // The boss behaviour stays disabled until EnableBossBehaviorAfterPortal sees the portal
        // arrival finish.
        BossBehavior bossBehavior = boss.GetComponent<BossBehavior>() ?? boss.AddComponent<BossBehavior>();
        bossBehavior.enabled = false;

        // Boss stats, color tier and the death handler are set before activation.
        BaseEnemyAI ai = boss.GetComponent<BaseEnemyAI>();
        if (ai != null)
        {
            ai.InitializeAsBoss(wave);
            ai.SetColorTier(BaseEnemyAI.GetTierForWave(wave));
            ai.OnEnemyDeath += OnEnemyDefeated;
        }
        boss.SetActive(true);

        if (ai != null)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            float dissolveDuration = cfg != null ? cfg.enemySpawnDissolveDuration : 0.55f;
            float spawnInvulDuration = cfg != null ? cfg.enemySpawnInvulDuration : 1f;
            float dropDuration = cfg != null ? cfg.portalEnemyDropDuration : 0.75f;

            ai.BeginPortalSpawn(dissolveDuration, spawnInvulDuration);
            ai.BeginPortalArrival(landingPos, dropDuration);

            // Enables BossBehavior once the arrival drop is over.
            StartCoroutine(EnableBossBehaviorAfterPortal(bossBehavior, ai));
            Color burstColor = cfg != null ? cfg.enemySpawnEdgeColor : new Color(0.4f, 0.9f, 1.5f, 1f);
            SpawnBurstVFX.Spawn(spawnPos, burstColor);
        }
        
        HitEffectManager.Instance?.SpawnPoof(spawnPos, 2f);

        // Boss health bar
        float barWidth = scale * 1.5f;
        float barHeight = Mathf.Clamp(scale * 1.2f, 3f, 8f);
        float barYOffset = Mathf.Clamp(scale * 0.1f, 0.25f, 0.5f);
        WorldSpaceHealthBar bar = WorldSpaceHealthBar.Attach(boss.transform, barWidth, barHeight, barYOffset);
        if (bar != null)
        {
            // Detaching keeps the bar's world pose but stops it from inheriting later boss
            // transform changes; BossHealthBarDriver then positions it every frame.
            bar.transform.SetParent(null, true);
            bar.SetSolidColor(new Color(0.9f, 0.15f, 0.15f));
            bar.SetHealth(1f, 1f);
            if (ai != null)
            {
                // barWidth is passed as the driver's vertical offset, so the bar follows the boss
                // that many units above its position.
                BossHealthBarDriver driver = bar.gameObject.AddComponent<BossHealthBarDriver>();
                driver.Init(ai, bar, boss.transform, barWidth);
            }
        }

        // currentBoss is what OnEnemyDefeated compares against to set bossKilledThisWave.
        activeEnemies.Add(boss);
        currentBoss = boss;
        enemiesSpawnedThisWave++;
    }

    private void SpawnBlockerKingBoss(int wave, int spawnIndex)
    {
        // BlockerKing scale includes its config multiplier, 1.15 by default.
        float scale = GetBossVisualScale(wave, BossKind.BlockerKing);
        GetPortalEntryPositions(spawnIndex, scale, out Vector3 spawnPos, out Vector3 landingPos);

        GameObject boss = GameObject.Instantiate(GetBlockerPrefab(), spawnPos, Quaternion.identity);
        boss.name = $"BlockerKing_W{wave}";
        // The object is kept inactive while its AI components are swapped, and is activated only
        // after the king AI is initialised.
        boss.SetActive(false);
        boss.transform.localScale = Vector3.one * scale;
        boss.transform.rotation = Quaternion.identity;

        // A plain BlockerAI from the prefab is removed immediately, so it never runs alongside the
        // king AI; an existing BlockerKingAI is kept.
        BlockerAI blockerAI = boss.GetComponent<BlockerAI>();
        if (blockerAI != null && !(blockerAI is BlockerKingAI))
            DestroyImmediate(blockerAI);
        BlockerKingAI kingAI = boss.GetComponent<BlockerKingAI>() ?? boss.AddComponent<BlockerKingAI>();
        kingAI.InitializeAsBoss(wave);
        kingAI.SetColorTier(BaseEnemyAI.GetTierForWave(wave));
        kingAI.OnEnemyDeath += OnEnemyDefeated;
        boss.SetActive(true);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float dissolveDuration = cfg != null ? cfg.enemySpawnDissolveDuration : 0.55f;
        float spawnInvulDuration = cfg != null ? cfg.enemySpawnInvulDuration : 1f;
        float dropDuration = cfg != null ? cfg.portalEnemyDropDuration : 0.75f;
        kingAI.BeginPortalSpawn(dissolveDuration, spawnInvulDuration);
        kingAI.BeginPortalArrival(landingPos, dropDuration);
        Color burstColor = cfg != null ? cfg.enemySpawnEdgeColor : new Color(0.4f, 0.9f, 1.5f, 1f);
        SpawnBurstVFX.Spawn(spawnPos, burstColor);
        HitEffectManager.Instance?.SpawnPoof(spawnPos, 2f);

        float barWidth = scale * 1.5f;
        // Tighter clamps than the other bosses: at scale 3.45, height clamp(1.9, 2.5, 4.5) = 2.5
        // and offset clamp(0.17, 0.2, 0.32) = 0.2.
        float barHeight = Mathf.Clamp(scale * 0.55f, 2.5f, 4.5f);
        float barYOffset = Mathf.Clamp(scale * 0.05f, 0.2f, 0.32f);
        WorldSpaceHealthBar bar = WorldSpaceHealthBar.Attach(boss.transform, barWidth, barHeight, barYOffset);
        if (bar != null)
        {
            bar.transform.SetParent(null, true);
            bar.SetSolidColor(new Color(0.85f, 0.55f, 0.2f));
            bar.SetHealth(1f, 1f);
            BossHealthBarDriver driver = bar.gameObject.AddComponent<BossHealthBarDriver>();
            // holdSteadyHeight makes the driver keep the bar at a fixed world height equal to
            // barWidth instead of following the boss vertically.
            driver.Init(kingAI, bar, boss.transform, barWidth, holdSteadyHeight: true);
        }

        activeEnemies.Add(boss);
        currentBoss = boss;
        enemiesSpawnedThisWave++;
    }

    private void SpawnSporeKingBoss(int wave, int spawnIndex)
    {
        float scale = GetBossVisualScale(wave, BossKind.SporeKing);
        GetPortalEntryPositions(spawnIndex, scale, out Vector3 spawnPos, out Vector3 landingPos);

        // Loads 'Enemies/SporeKing' then 'Enemies/Sporekin' then CreateSporekinPrefab()
        GameObject boss = GameObject.Instantiate(GetSporeKingPrefab(), spawnPos, Quaternion.identity);
        boss.name = $"SporeKing_W{wave}";

        // Prepare the boss visuals before the object is re-enabled, so 'Awake'/'OnEnable'
        // see final settings.
        SporekinAnimator anim = boss.GetComponent<SporekinAnimator>() ?? boss.GetComponentInChildren<SporekinAnimator>(true);
        // The profile is applied once while the object may still be active, then again after the
        // pool reset below.
        if (anim != null) anim.SetBossVisualProfile(true);

        // Scale, collider and AI set-up happen while inactive, and the object is activated only
        // after them.
        boss.SetActive(false);

        boss.transform.localScale = new Vector3(scale * 0.95f, scale * 1.25f, scale * 0.95f);
        boss.transform.rotation = Quaternion.identity;

        CapsuleCollider col = boss.GetComponent<CapsuleCollider>();
        // The collider is slightly wider than ManaBlight's 0.8 radius, at the same 1.6 height.
        if (col != null) { col.radius = 0.9f; col.height = 1.6f; col.center = Vector3.zero; }
        
        SporeKingBehavior bossBehavior = boss.GetComponent<SporeKingBehavior>() ?? boss.AddComponent<SporeKingBehavior>();
        bossBehavior.enabled = false; // Wait for entrance portal to finish
        
        BaseEnemyAI ai = boss.GetComponent<BaseEnemyAI>();
        if (ai != null)
        {
            // Reset the body before enabling, then re-apply the boss scale and profile.
            ai.ReinitFromPool(spawnPos, 1f);
            boss.transform.localScale = new Vector3(scale * 0.95f, scale * 1.25f, scale * 0.95f);
            if (anim != null) anim.SetBossVisualProfile(true);
            ai.InitializeAsBoss(wave);
            ai.SetColorTier(BaseEnemyAI.GetTierForWave(wave));
            ai.OnEnemyDeath += OnEnemyDefeated;
        }
        boss.SetActive(true);
        // Runs after activation, as in BuildEnemyFromDef.
        if (ai != null) ai.OnPoolSpawn(); // after SetActive so coroutines run
        
        if (ai != null)
        {
            GameBalanceConfig balCfg = GameBalanceConfig.Instance;
            float dissolveDuration = balCfg != null ? balCfg.enemySpawnDissolveDuration : 0.55f;
            float spawnInvulDuration = balCfg != null ? balCfg.enemySpawnInvulDuration : 1f;
            float dropDuration = balCfg != null ? balCfg.portalEnemyDropDuration : 0.75f;

            ai.BeginPortalSpawn(dissolveDuration, spawnInvulDuration);
            ai.BeginPortalArrival(landingPos, dropDuration);

            StartCoroutine(EnableBossBehaviorAfterPortal(bossBehavior, ai));
            Color burstColor = balCfg != null ? balCfg.enemySpawnEdgeColor : new Color(0.4f, 0.9f, 1.5f, 1f);
            SpawnBurstVFX.Spawn(spawnPos, burstColor);
        }
        
        HitEffectManager.Instance?.SpawnPoof(spawnPos, 2f);

        // Boss health bar
        float barWidth = scale * 1.8f;
        float barHeight = Mathf.Clamp(scale * 1.3f, 3f, 8f);
        float barYOffset = Mathf.Clamp(scale * 0.1f, 0.25f, 0.5f);
        WorldSpaceHealthBar bar = WorldSpaceHealthBar.Attach(boss.transform, barWidth, barHeight, barYOffset);
        if (bar != null)
        {
            bar.transform.SetParent(null, true);
            bar.SetSolidColor(new Color(0.4f, 0.85f, 0.3f)); // Green
            bar.SetHealth(1f, 1f);
            if (ai != null)
            {
                BossHealthBarDriver driver = bar.gameObject.AddComponent<BossHealthBarDriver>();
                driver.Init(ai, bar, boss.transform, barWidth);
            }
        }

        activeEnemies.Add(boss);
        currentBoss = boss;
        enemiesSpawnedThisWave++;
    }

    // Enables boss AI only after the portal spawn animation and initial drop finish
    private static IEnumerator EnableBossBehaviorAfterPortal(MonoBehaviour behavior, BaseEnemyAI bossAI)
    {
        // Polls each frame while the boss exists and is still arriving; if the boss is destroyed
        // first, the behaviour is still enabled when it exists.
        while (bossAI != null && bossAI.IsPortalArriving)
            yield return null;

        if (behavior != null)
            behavior.enabled = true;
    }

    private void OnEnemyDefeated(BaseEnemyAI defeated)
    {
        // Deaths of enemies not in activeEnemies are ignored; this covers roamers, bench rigs and
        // a second death event for an enemy already removed below.
        if (defeated == null || !activeEnemies.Contains(defeated.gameObject))
            return;

        // Check if this is the boss
        if (defeated.gameObject == currentBoss)
        {
            // The boss death marks the wave's boss as killed before the kill is logged or the
            // enemy removed.
            bossKilledThisWave = true;
            currentBoss = null;
            OnBossKilled?.Invoke(CurrentWave);
            // Rare token drop (boss-only); DropAuthority gates it.
            if (DropAuthority.Instance != null &&
                DropAuthority.Instance.RollTokenDropForBoss(CurrentWave, out int bossTokens) &&
                RunLedger.Instance != null)
            {
                RunLedger.Instance.LogTokenDrop(CurrentWave, bossTokens, "boss");
            }
        }
        // The kill type is derived from the AI component, not from the registry kind.
        EnemyType type = DeriveEnemyType(defeated);
        if (RunLedger.Instance != null)
        {
            // Kills are logged under the enemy's own wave, or the current wave when the enemy
            // reports 0 or less.
            int w = defeated.GetWaveNumber() > 0 ? defeated.GetWaveNumber() : CurrentWave;
            RunLedger.Instance.LogKill(defeated.gameObject.name, type, w, "player");
        }
        if (QuestSystem.Instance != null)
        {
            QuestSystem.Instance.NotifyEnemyKilledForQuests(type);
        }
        // Removal from activeEnemies is what lets WaitForWaveResolution see the wave empty out.
        activeEnemies.Remove(defeated.gameObject);
        totalDeathsThisWave++;
        // Leftovers from an earlier wave still count as deaths but not as kills for this wave's
        // progress.
        if (defeated.GetWaveNumber() == CurrentWave)
            enemiesKilledThisWave++;
        
        OnEnemyCountChanged?.Invoke(activeEnemies.Count, enemiesToSpawnThisWave);
    }

    public void OnDynamicEnemyDefeated(BaseEnemyAI defeated)
    {
        // Entry point for deaths reported from outside the spawned enemy's own event; the same
        // tracking check applies.
        OnEnemyDefeated(defeated);
    }

    // A splitter split ADDS to the remaining wave budget: the children are new
    // enemies and count toward this wave's completion. Their portal, if still
    // open, gains one enemy's worth of health and rewards.
    public void RegisterSplitterChild(GameObject child)
    {
        // Null or already tracked children are ignored, so registering twice does not raise the
        // total twice.
        if (child == null || activeEnemies.Contains(child)) return;
        activeEnemies.Add(child);
        // The total grows with each child so the progress bar and resolution include it.
        enemiesToSpawnThisWave++;
        OnEnemyCountChanged?.Invoke(activeEnemies.Count, enemiesToSpawnThisWave);

        BaseEnemyAI ai = child.GetComponent<BaseEnemyAI>();
        // Only when the portal at the child's spawnPointIndex is still open does it gain health
        // and rewards.
        if (ai != null && activePortals.ContainsKey(ai.spawnPointIndex) && activePortals[ai.spawnPointIndex] != null)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            float hpMod = cfg != null ? cfg.portalHealthModifier : 1f;
            float xpMod = cfg != null ? cfg.portalXPModifier : 0.5f;
            float coreMod = cfg != null ? cfg.portalCoreModifier : 0f;
            // Uses CurrentWave stats: with hp 40 and hpMod 1 the portal gains 40 HP, xp 10 with
            // xpMod 0.5 gives 5 XP, and cores (2 + 6) / 2 = 4 with coreMod 0 gives 0.
            int hp = ComputeEnemyHPForWave(CurrentWave);
            int xp = ComputeEnemyXPForWave(CurrentWave);
            int cores = cfg != null ? Mathf.Max(0, (cfg.coreDropMin + cfg.coreDropMax) / 2) : 5;
            int hpAdd = Mathf.Max(1, Mathf.RoundToInt(hp * hpMod));
            int xpAdd = Mathf.Max(0, Mathf.RoundToInt(xp * xpMod));
            int coreAdd = Mathf.Max(0, Mathf.RoundToInt(cores * coreMod));
            activePortals[ai.spawnPointIndex].AddHealth(hpAdd, xpAdd, coreAdd);
        }
    }

    // King splitters come out of the wave's count portals.
    private int GetSplitterCount(int wave)
    {
        // Priority: bench, then the wave-one splitter test, then a curriculum family, then the
        // first Splitter entry in the debut list.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return 0;

        if (BenchOn)
        {
            // Bench boss waves carry no splitters, and a bench for another kind carries none at
            // all.
            if (BenchIsBossWave(wave)) return 0;
            if (BenchEnemy != EnemySlotKind.Splitter) return 0;
            return BenchCount;
        }

        // The wave-one test gives exactly one king splitter.
        if (cfg.waveTest.splitterTestOnWave1 && wave == 1) return 1;

        EnemySlotKind? family = WavePlanner.CurriculumFamily(wave, cfg);
        if (family.HasValue)
        {
            // Other families' opening tours carry no splitters.
            if (family.Value != EnemySlotKind.Splitter) return 0; // same opening tour as the others
            return WavePlanner.OpeningTourCount(EnemySlotKind.Splitter, wave, cfg);
        }
        if (cfg.enemyDebuts != null)
        {
            // Only the first Splitter debut entry is used.
            for (int i = 0; i < cfg.enemyDebuts.Count; i++)
            {
                WaveEnemyDebut d = cfg.enemyDebuts[i];
                if (d != null && d.kind == EnemySlotKind.Splitter)
                    return WavePlanner.SlotCountForEnemyAtWave(d, wave);
            }
        }
        return 0;
    }

    private void SpawnSplitter(int wave, int spawnIndex)
    {
        // No splitter comes out of a spawn point killed this wave.
        if (killedSpawnPoints.Contains(spawnIndex)) return;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Scale comes straight from splitterKingScale; the landing height below is fixed at 1
        // regardless of that scale.
        float scale = cfg.splitterKingScale;
        GetPortalEntryPositions(spawnIndex, 1f, out Vector3 spawnPos, out Vector3 landingPos);

        // A ready splitter is preferred; otherwise a hunterPrefab clone gets its PlayerHunterAI
        // replaced by a SplitterAI.
        GameObject enemy = SplitterAI.InstantiateSplitterReady(spawnPos);
        if (enemy == null)
        {
            // Without either source the call returns with nothing spawned or counted.
            if (hunterPrefab == null) return;
            enemy = GameObject.Instantiate(hunterPrefab, spawnPos, Quaternion.identity);
            PlayerHunterAI ph = enemy.GetComponent<PlayerHunterAI>();
            if (ph != null) DestroyImmediate(ph);
            enemy.AddComponent<SplitterAI>();
        }
        enemy.transform.localScale = Vector3.one * scale;
        enemy.name = $"KingSplitter_W{wave}_{enemiesSpawnedThisWave}";

        SplitterAI splitter = enemy.GetComponent<SplitterAI>();
        // Unlike BuildEnemyFromDef, the splitter is activated before its initialisation.
        enemy.SetActive(true);
        splitter.InitializeAsSplitter(wave, SplitterTier.King);
        splitter.SetColorTier(BaseEnemyAI.GetTierForWave(wave));
        splitter.OnEnemyDeath += OnEnemyDefeated;
        // The spawn index lets RegisterSplitterChild find this splitter's portal for its children.
        splitter.spawnPointIndex = spawnIndex;

        float dissolveDuration = cfg != null ? cfg.enemySpawnDissolveDuration : 0.55f;
        float spawnInvulDuration = cfg != null ? cfg.enemySpawnInvulDuration : 1f;
        float dropDuration = cfg != null ? cfg.portalEnemyDropDuration : 0.75f;
        splitter.BeginPortalSpawn(dissolveDuration, spawnInvulDuration);
        splitter.BeginPortalArrival(landingPos, dropDuration);
        Color burstColor = cfg != null ? cfg.enemySpawnEdgeColor : new Color(0.4f, 0.9f, 1.5f, 1f);
        SpawnBurstVFX.Spawn(spawnPos, burstColor);
        HitEffectManager.Instance?.SpawnPoof(spawnPos, 1.5f);

        // Tracked like any wave enemy, so it holds the wave open until it dies.
        activeEnemies.Add(enemy);
        enemiesSpawnedThisWave++;
    }

    private IEnumerator WaitForWaveResolution(int wave)
    {
        // Yields once before the first check.
        yield return WaitCache.One;

        // Boss status is fixed once for the whole wait.
        bool isBoss = IsBossWave(wave);

        while (true)
        {
            // Destroyed objects are pruned so they do not keep the wave open.
            activeEnemies.RemoveAll(e => e == null);

            // Portal fast-path — but only when normal spawns are truly finished
            if (!isBoss && initialPortalCount > 0 && activePortals.Count == 0 &&
                !HasPendingNormalSpawns())
            {
                // Fast path: on a non-boss wave that opened portals, once every destructible
                // portal is gone and nothing is pending, the wave ends even while enemies are
                // still alive.
                waveResolvedFastPath = true;
                yield break;
            }

            // Universal gate (all wave types): nothing alive AND nothing still
            // scheduled to spawn. Splitter children are counted via
            // activeEnemies + enemiesToSpawnThisWave (RegisterSplitterChild) and
            // removed on death (OnEnemyDefeated).
            if (activeEnemies.Count == 0 && !HasPendingNormalSpawns())
            {
                // Universal end: nothing tracked is alive and no portal still owes normal spawns.
                yield break;
            }

            // Re-checks at the WaitCache.Half cadence rather than every frame.
            yield return WaitCache.Half;
        }
    }

    private bool HasPendingNormalSpawns()
    {
        // Any portal with a positive share means normal spawns are still outstanding.
        foreach (var kv in pendingByPortal)
            if (kv.Value > 0) return true;
        return false;
    }

    private void LogWave(int wave)
    {
    }

    // Setup spawn points around the trunk
    private void SetupSpawnPoints()
    {
        // Missing or short arrays are replaced by an empty array of eight.
        if (edgeSpawnPoints == null || edgeSpawnPoints.Length < 8)
        {
            edgeSpawnPoints = new Transform[8];
        }
        
        // Create spawn point transforms if not assigned
        if (edgeSpawnPoints[0] == null)
        {
            // Place far outside the trunk's grass ring so enemies clearly spawn outside it
            float spawnDist = 40f;
            // Only slot 0 is checked; if it is filled, the other slots are used as assigned.
            for (int i = 0; i < 8; i++)
            {
                GameObject spawnPoint = new GameObject($"EdgeSpawn_{spawnNames[i]}");
                // Each point sits 40 units out along its normalized direction and 1 unit up; SE
                // ends at about (28.28, 1, -28.28).
                spawnPoint.transform.position = spawnDirections[i].normalized * spawnDist + Vector3.up;
                spawnPoint.transform.SetParent(transform);
                edgeSpawnPoints[i] = spawnPoint.transform;
            }
        }
        
        // Setup arrow indicator system
        arrowIndicator = gameObject.AddComponent<SpawnArrowIndicator>();
    }

    // Create enemy prefabs if not assigned
    // Hunter uses prefab GreenSlime, Attacker reuses it with TreeAttackerAI
    private void CreateEnemyPrefabs()
    {
        // GreenSlime is loaded once here and serves both the Hunter and Attacker fallbacks.
        GameObject greenSlimePrefab = UnityEngine.Resources.Load<GameObject>("Enemies/GreenSlime");
        if (hunterPrefab == null)
        {
            if (greenSlimePrefab != null)
            {
                // An unassigned hunterPrefab takes GreenSlime, or a code-built capsule if that
                // load fails.
                hunterPrefab = greenSlimePrefab;
            }
            else
            {
                hunterPrefab = CreateHunterPrefab();
            }
        }

        if (attackerPrefab == null)
        {
            // Attackers use the same GreenSlime prefab but with TreeAttackerAI
            if (greenSlimePrefab != null)
            {
                // The attacker template is a scene clone of GreenSlime, left inactive and used as
                // an instantiation source.
                attackerPrefab = GameObject.Instantiate(greenSlimePrefab);
                attackerPrefab.name = "AttackerPrefab";
                // Swaps PlayerHunterAI for TreeAttackerAI, so the same body pursues the tree
                // instead.
                PlayerHunterAI ph = attackerPrefab.GetComponent<PlayerHunterAI>();
                if (ph) DestroyImmediate(ph);
                attackerPrefab.AddComponent<TreeAttackerAI>();
                attackerPrefab.SetActive(false);
            }
            else
            {
                // Code-built fallback: a blue capsule whose visual collider is removed, leaving
                // only the root capsule collider.
                attackerPrefab = new GameObject("AttackerPrefab");
                GameObject mesh = UIHelper.CreatePrimitive(PrimitiveType.Capsule);
                mesh.transform.SetParent(attackerPrefab.transform);
                mesh.name = "Visual";
                Collider c = mesh.GetComponent<Collider>();
                if (c) Destroy(c);
                Renderer rend = mesh.GetComponent<Renderer>();
                if (rend) { UIHelper.MakeMaterialOpaque(rend); MaterialHelper.SetBaseColor(rend, new Color(0.3f, 0.4f, 1f)); }
                // Kinematic without gravity, so movement comes only from the AI.
                Rigidbody rb = attackerPrefab.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                CapsuleCollider col = attackerPrefab.AddComponent<CapsuleCollider>();
                col.radius = 0.5f;
                col.height = 2f;
                attackerPrefab.AddComponent<TreeAttackerAI>();
                attackerPrefab.SetActive(false);
            }
        }
    }

    // The hunter built in code when no GreenSlime prefab loads; the start (host/) also serves it as that prefab.
    public static GameObject CreateHunterPrefab()
    {
        // Green capsule template, left inactive: the visual child's collider is removed and the
        // root carries a kinematic rigidbody, a 0.5 by 2 capsule collider and PlayerHunterAI.
        GameObject hunterPrefab = new GameObject("HunterPrefab");
        GameObject mesh = UIHelper.CreatePrimitive(PrimitiveType.Capsule);
        mesh.transform.SetParent(hunterPrefab.transform);
        mesh.name = "Visual";
        Collider c = mesh.GetComponent<Collider>();
        if (c) Destroy(c);
        Renderer rend = mesh.GetComponent<Renderer>();
        if (rend) { UIHelper.MakeMaterialOpaque(rend); MaterialHelper.SetBaseColor(rend, new Color(0.2f, 0.8f, 0.2f)); }
        Rigidbody rb = hunterPrefab.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        CapsuleCollider col = hunterPrefab.AddComponent<CapsuleCollider>();
        col.radius = 0.5f;
        col.height = 2f;
        hunterPrefab.AddComponent<PlayerHunterAI>();
        hunterPrefab.SetActive(false);
        return hunterPrefab;
    }

    private GameObject CreateSporekinPrefab()
    {
        // The template is made inactive before components are added, so their Awake and OnEnable
        // do not run on it.
        GameObject prefab = new GameObject("SporekinPrefab");
        prefab.SetActive(false);

        // Visuals built procedurally by SporekinAnimator.
        prefab.AddComponent<SporekinAnimator>();

        Rigidbody rb = prefab.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;

        CapsuleCollider col = prefab.AddComponent<CapsuleCollider>();
        // The collider center is raised 0.72 so the capsule sits on the ground at the root's
        // height.
        col.radius = 0.58f; col.height = 1.45f; col.center = new Vector3(0f, 0.72f, 0f);

        prefab.AddComponent<SporekinAI>();
        return prefab;
    }

    // Blocker fallback prefab — body and face meshes from BlockerAI's shared assets
    private GameObject CreateBlockerPrefab()
    {
        // Inactive template built from BlockerAI's shared body and eye meshes and materials, with
        // shadows off.
        GameObject prefab = new GameObject("BlockerPrefab");
        prefab.SetActive(false);

        GameObject body = new GameObject("Visual");
        body.transform.SetParent(prefab.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = BlockerAI.SharedBodyMesh();
        MeshRenderer bodyRend = body.AddComponent<MeshRenderer>();
        bodyRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        bodyRend.receiveShadows = false;
        bodyRend.sharedMaterial = BlockerAI.SharedBodyMaterial();
        MaterialHelper.SetBaseColor(bodyRend, new Color(0.62f, 0.44f, 0.26f));

        GameObject face = new GameObject("Face");
        face.transform.SetParent(prefab.transform, false);
        face.AddComponent<MeshFilter>().sharedMesh = BlockerAI.SharedEyesMesh();
        MeshRenderer faceRend = face.AddComponent<MeshRenderer>();
        faceRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        faceRend.receiveShadows = false;
        Material faceMat = BlockerAI.SharedFaceMaterial();
        // When there is no shared face material, the face reuses the body material, tinted dark
        // below.
        faceRend.sharedMaterial = faceMat != null ? faceMat : BlockerAI.SharedBodyMaterial();
        MaterialHelper.SetBaseColor(faceRend, new Color(0.06f, 0.05f, 0.08f));

        Rigidbody rb = prefab.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        CapsuleCollider col = prefab.AddComponent<CapsuleCollider>();
        // A unit-high capsule centered on the root.
        col.radius = 0.5f; col.height = 1f; col.center = Vector3.zero;
        prefab.AddComponent<BlockerAI>();
        return prefab;
    }

    // Check if boss is active (for showing timer)
    public bool IsBossActive()
    {
        // True while a boss is tracked as current, from its spawn until its death.
        return currentBoss != null;
    }

    // Get active enemy count
    public int GetActiveEnemyCount()
    {
        // Includes destroyed entries not yet pruned by WaitForWaveResolution.
        return activeEnemies.Count;
    }

    // Get total enemies to spawn this wave (for progress bar)
    public int GetTotalEnemiesThisWave()
    {
        // Includes bosses, splitters and registered splitter children added during the wave.
        return enemiesToSpawnThisWave;
    }

    // Get killed enemies this wave (for progress bar)
    public int GetEnemiesKilledThisWave()
    {
        // Counts only kills of enemies belonging to the current wave.
        return enemiesKilledThisWave;
    }

    // Check if waiting for player portal choice
    public bool IsWaitingForChoice()
    {
        // True from the boss kill until the player chooses or waves stop.
        return waitingForPlayerChoice;
    }

    // Called by BossPortal when player makes a choice
    private void OnPlayerContinue()
    {
        // Releases the wait loop in WaveSequence.
        waitingForPlayerChoice = false;
    }

    // Stop wave spawning (for death) but keep portals visible
    public void StopWaves()
    {
        // Stops every coroutine on this component, including spawn loops, portal deaths and
        // dissolves, so portals stay where they are.
        StopAllCoroutines();
        if (RoamerPopulation.Instance != null)
            RoamerPopulation.Instance.ClearAll();
        // Clearing the handle keeps a running WaveSequence from starting a post-choice countdown,
        // and the cleared flag releases any choice wait.
        waveSequenceCoroutine = null;
        waitingForPlayerChoice = false;
        IsWaveActive = false;
        if (AdvanceWaveButton.Instance != null)
            AdvanceWaveButton.Instance.Hide();
    }

    // Runs the sanity check on every living enemy.
    public void RetargetAllEnemies()
    {
        // Only enemies that are present and alive are checked.
        foreach (GameObject enemy in activeEnemies)
        {
            if (enemy == null) continue;
            BaseEnemyAI ai = enemy.GetComponent<BaseEnemyAI>();
            if (ai != null && ai.IsAlive()) ai.RunSanityCheck();
        }
    }

    // Clear all enemies (for restart or reset)
    public void ClearAllEnemies()
    {
        // Hide all arrows
        if (arrowIndicator != null)
        {
            // Arrows are cleared as well; portals and their dictionaries are left as they are.
            arrowIndicator.ClearAllArrows();
        }
        
        foreach (GameObject enemy in activeEnemies)
        {
            if (enemy != null)
            {
                BaseEnemyAI ai = enemy.GetComponent<BaseEnemyAI>();
                if (ai != null)
                {
                    // Enemies with an AI go back to their pool, others are destroyed.
                    ai.ReturnToPool();
                }
                else
                {
                    Destroy(enemy);
                }
            }
        }
        // The boss reference is dropped too, so IsBossActive turns false.
        activeEnemies.Clear();
        currentBoss = null;
    }

    // Start fresh run; fromWave <= 0 = wave 1 (or the configured test start wave)
    public void StartNewRun(int fromWave = 0, bool skipBossAtEntry = false)
    {
        // Stops and clears everything first, so the old run's coroutines cannot touch the new one.
        StopWaves();
        ClearAllEnemies();
        wavePlans.Clear();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The configured test start is used only when no start wave is given; a negative fromWave
        // still starts at wave 1.
        if (cfg != null && cfg.waveTest.startAtWave > 0 && fromWave == 0)
            fromWave = cfg.waveTest.startAtWave;
        // The sequence runs CurrentWave + 1 first, so fromWave 10 sets 9 and the first wave played
        // is 10.
        CurrentWave = fromWave > 0 ? fromWave - 1 : 0;
        waveSequenceCoroutine = StartCoroutine(WaveSequence(skipBossAtEntry));
    }

    // False-start protection: no wave sequence while the tutorial runs.
    // Waves run AFTER the tutorial via StartNewRun.
    public void BeginTutorialRun()
    {
        // Clears the same state as StartNewRun but starts no sequence; CurrentWave 1 gives
        // tutorial spawns wave-one stats.
        StopWaves();
        ClearAllEnemies();
        wavePlans.Clear();
        CurrentWave = 1;
    }

    // Tutorial-only: spawn one slime WITHOUT adding to the wave count.
    // chaseTree=true spawns an Attacker, otherwise a Hunter.
    public BaseEnemyAI SpawnTutorialSlime(bool chaseTree, Vector3 spawnPos)
    {
        // Tracked in activeEnemies but added to no total; spawn index 0 and the tut name infix
        // mark it.
        EnemySlotKind kind = chaseTree ? EnemySlotKind.Attacker : EnemySlotKind.Hunter;
        if (enemyKinds == null || !enemyKinds.TryGetValue(kind, out EnemyKindDef def)) return null;
        spawnPos.y = def.scale;
        GameObject enemy = BuildEnemyFromDef(def, spawnPos, CurrentWave, 0, "tut", out BaseEnemyAI ai);
        if (ai != null)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            float dissolveDuration = cfg != null ? cfg.enemySpawnDissolveDuration : 0.55f;
            float spawnInvulDuration = cfg != null ? cfg.enemySpawnInvulDuration : 1f;
            // Only the dissolve and invulnerability run; there is no portal drop, so it appears at
            // spawnPos.
            ai.BeginPortalSpawn(dissolveDuration, spawnInvulDuration);
        }
        activeEnemies.Add(enemy);
        return ai;
    }

    // Show arrows for each spawn point that will receive enemies
    private void ShowArrowsForWave(int wave, int[] activeSpawns)
    {
        // Arrows are shown only when the indicator exists; it also receives the live enemy list.
        if (arrowIndicator != null)
        {
            arrowIndicator.ShowArrows(activeSpawns, activeEnemies);
        }
    }
    
    // Ensure spiral exists at specific spawn point (no portal HP)
    private void EnsureSpiralAtPoint(int spawnIndex)
    {
        // Zero HP makes a visual-only portal with no WaveSpawnPortal, and wave -1.
        EnsureSpiralAtPoint(spawnIndex, 0, 0, 0, -1);
    }
    
    // Ensure spiral exists at specific spawn point with specific HP
    private void EnsureSpiralAtPoint(int spawnIndex, int portalHP, int xpPool, int goldPool, int wave)
    {
        // An existing spiral is reused; if it is destructible it gains the new HP and rewards
        // instead of a second portal.
        if (activeSpirals.ContainsKey(spawnIndex) && activeSpirals[spawnIndex] != null)
        {
            // Add HP to existing portal
            if (portalHP > 0 && activePortals.ContainsKey(spawnIndex) && activePortals[spawnIndex] != null)
            {
                activePortals[spawnIndex].AddHealth(portalHP, xpPool, goldPool);
            }
            return;
        }
        // No new portal opens on a spawn point killed this wave.
        if (killedSpawnPoints.Contains(spawnIndex)) return;

        Vector3 point = edgeSpawnPoints[Mathf.Clamp(spawnIndex, 0, 7)].position;
        // The portal sits just above the ground at y = 0.1.
        point.y = 0.1f;
        
        GameObject spiral = new GameObject($"SpawnPortal_{spawnIndex}");
        spiral.transform.position = point;

        AttachPortalVisual(spiral, point, GameBalanceConfig.Instance);

        // Registered before the destructible component is added, so both dictionaries use the same
        // spawn index.
        activeSpirals[spawnIndex] = spiral;

        // Add portal component for destructible portals
        if (portalHP > 0)
        {
            // Only a positive HP value makes the portal destructible; OpenPortalsForWave always
            // passes at least 1.
            WaveSpawnPortal portal = spiral.AddComponent<WaveSpawnPortal>();
            portal.Initialize(spawnIndex, portalHP, xpPool, goldPool, wave);
            portal.OnPortalDestroyed += OnPortalDestroyed;
            activePortals[spawnIndex] = portal;
        }
    }

    // Visual-only portal (no spawns, no HP); dissolves itself after life seconds when life > 0.
    public GameObject OpenVfxPortalAt(Vector3 pos, float scale = 3f, float life = 2.5f)
    {
        // Visual-only portal at ground level; with life at 0 or less it stays until the caller
        // destroys it.
        pos.y = 0.1f;
        GameObject portal = new GameObject("TutorialSpawnPortal");
        portal.transform.position = pos;
        AttachPortalVisual(portal, pos, GameBalanceConfig.Instance, scale);
        if (life > 0f)
            StartCoroutine(DissolveOutVfxPortalAfter(portal, life));
        return portal;
    }

    private IEnumerator DissolveOutVfxPortalAfter(GameObject portal, float life)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The wait is life minus the dissolve time, but at least the dissolve time plus 0.75 s;
        // life 2.5 with a 2.5 s dissolve waits 3.25 s, then dissolves over 2.5 s.
        float dissolveDuration = cfg != null ? Mathf.Max(0.1f, cfg.portalDissolveSeconds) : 2.5f;
        float wait = Mathf.Max(life - dissolveDuration, dissolveDuration + 0.75f);
        float elapsed = 0f;
        // Counted in unscaled time, so it keeps running while gameplay is paused.
        while (elapsed < wait)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
        if (portal == null) yield break;

        WavePortalVFX vfx = portal.GetComponent<WavePortalVFX>();
        if (vfx != null)
            yield return StartCoroutine(vfx.DissolveOut(dissolveDuration));

        if (portal != null)
            Destroy(portal);
    }
    
    // Builds the portal look: the rainbow portal prefab driven by WavePortalVFX
    // (facing the tree), or the layered leaves/glow fallback when it is missing.
    private void AttachPortalVisual(GameObject portal, Vector3 position, GameBalanceConfig cfg, float radiusOverride = -1f)
    {
        // A successful load is cached; a failed one is retried on each call.
        if (portalPrefabVisual == null)
            portalPrefabVisual = Resources.Load<GameObject>("VFX/SelectedPack/RainbowSpawnPortal");
        // An explicit radius override beats the configured portal radius.
        float radius = radiusOverride > 0f ? radiusOverride : (cfg != null ? cfg.portalVisualRadius : 3f);
        float inwardSpeed = cfg != null ? cfg.portalBubbleInwardSpeed : 0.38f;
        float orbitalSpeed = cfg != null ? cfg.portalBubbleOrbitalSpeed : 1.15f;
        // The portal faces the tree along the ground plane, or the origin when no tree exists.
        Vector3 toTree = TreeHealth.Instance != null ? TreeHealth.Instance.transform.position - position : -position;
        toTree.y = 0f;

        if (portalPrefabVisual != null)
        {
            // The rainbow visual is a child of the portal and is driven by WavePortalVFX, which is
            // what GetPortalVFX later finds.
            GameObject visual = Instantiate(portalPrefabVisual, portal.transform);
            visual.name = "RainbowPortalVisual";
            WavePortalVFX vfx = portal.AddComponent<WavePortalVFX>();
            vfx.Initialize(visual, toTree, radius, inwardSpeed, orbitalSpeed);
            return;
        }

        // The fallback effects are loaded once, and each is used only if its load succeeded.
        if (portalPrefabLeaves == null)
            portalPrefabLeaves = Resources.Load<GameObject>("AoEEffects/CFXR_TreeHealShield");
        if (portalPrefabGlow == null)
            portalPrefabGlow = Resources.Load<GameObject>("AoEEffects/CFXR_TreeGoldGlow");

        if (portalPrefabLeaves != null)
        {
            GameObject leaves = Instantiate(portalPrefabLeaves, position, Quaternion.identity, portal.transform);
            leaves.name = "PortalLeaves";
            leaves.transform.localScale = Vector3.one * radius;
            // The fallback particles are forced to loop so the portal stays visible for the whole
            // wave.
            ForceLoopAndPlay(leaves);
        }
        if (portalPrefabGlow != null)
        {
            GameObject glow = Instantiate(portalPrefabGlow, position, Quaternion.identity, portal.transform);
            glow.name = "PortalGlow";
            glow.transform.localScale = Vector3.one * radius;
            ForceLoopAndPlay(glow);
        }
    }

    private IEnumerator SpawnBossThroughPortal(int wave, BossKind kind, int spawnIndex)
    {
        // Fallback timings without config: 1.25 s expand, 0.55 s hold, 3.5 s contract, 2 s after
        // the boss.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float expandDuration = cfg != null ? cfg.portalBossExpandDuration : 1.25f;
        float holdDuration = cfg != null ? cfg.portalBossHoldDuration : 0.55f;
        float contractDuration = cfg != null ? cfg.portalBossContractDuration : 3.5f;
        float spawnDelay = cfg != null ? cfg.portalPostBossSpawnDelay : 2f;

        // The pre-spawn delay runs in unscaled time before the portal grows.
        yield return StartCoroutine(WaitUnscaled(PortalPreSpawnDelay()));

        float portalRadius = cfg != null ? Mathf.Max(0.1f, cfg.portalVisualRadius) : 3f;
        float bossPortalScaleMultiplier = cfg != null ? Mathf.Max(0.1f, cfg.portalBossScaleMultiplier) : 1f;
        // Portal scale is the boss size over the portal radius, at least 1; a boss scale of 3.1
        // with multiplier 1 and radius 3 gives 1.033.
        float targetPortalScale = Mathf.Max(1f, (GetBossVisualScale(wave, kind) * bossPortalScaleMultiplier) / portalRadius);

        WavePortalVFX vfx = GetPortalVFX(spawnIndex);
        if (vfx != null)
        {
            yield return StartCoroutine(vfx.ExpandForBoss(targetPortalScale, expandDuration, holdDuration));
        }
        else
        {
            // Without a VFX the same durations are waited out so the timing matches.
            yield return StartCoroutine(WaitUnscaled(expandDuration + holdDuration));
        }

        // The boss appears at the peak of the expansion, before the portal contracts.
        SpawnBoss(wave, kind, spawnIndex);

        if (vfx != null)
        {
            yield return StartCoroutine(vfx.ReturnFromBoss(contractDuration));
        }
        else
        {
            yield return StartCoroutine(WaitUnscaled(contractDuration));
        }

        // Normal spawns follow only after this extra delay, since ExecuteRandomWave waits for this
        // coroutine.
        yield return StartCoroutine(WaitUnscaled(spawnDelay));
    }

    private static IEnumerator WaitUnscaled(float duration)
    {
        // Uses real time so pausing via timeScale does not hold the wait.
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    private float GetBossVisualScale(int wave, BossKind kind)
    {
        // 3 plus 0.02 per wave, capped at 5 from wave 100; wave 20 gives 3.4, and SporeKing's
        // default 1.35 multiplier makes that 4.59.
        float scale = Mathf.Min(3f + (wave * 0.02f), 5f);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        if (kind == BossKind.SporeKing)
            scale *= cfg != null ? cfg.sporeKingScaleMultiplier : 1.35f;
        else if (kind == BossKind.BlockerKing)
            scale *= cfg != null ? cfg.blockerKingScaleMultiplier : 1.15f;

        return scale;
    }

    private float PortalPreSpawnDelay()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Sum of the portal dissolve time and the spawn grace; the defaults give 2.5 + 3 = 5.5 s.
        float bossTravelTime = cfg != null
            ? Mathf.Max(0.1f, cfg.portalDissolveSeconds)
            : 2.5f;
        float spawnGraceTime = cfg != null ? Mathf.Max(0f, cfg.portalSpawnGraceSeconds) : 3f;
        return bossTravelTime + spawnGraceTime;
    }

    // Called when a portal is destroyed by player
    private void OnPortalDestroyed(WaveSpawnPortal portal)
    {
        if (portal == null) return;

        int spawnIndex = portal.spawnPointIndex;
        // Zeroing the share lets the wave resolve without the enemies this portal still owed.
        pendingByPortal[spawnIndex] = 0;
        // Marks the point killed so SpawnFromPlan, SpawnInPlanEnemy and SpawnSplitter skip it for
        // the rest of the wave.
        killedSpawnPoints.Add(spawnIndex);

        // Only the spiral entry is removed; the activePortals entry stays until the death sequence
        // finishes, which WaitForKilledPortalCleanups waits on.
        if (activeSpirals.ContainsKey(spawnIndex))
            activeSpirals.Remove(spawnIndex);
    }

    // Kill → shake and eject the remaining enemies → implosion. Passed-in params
    // keep the sequence alive across the portal's Destroy.
    public void RunPortalDeathSequence(WaveSpawnPortal portal, int remaining)
    {
        if (portal == null) return;

        // Values are captured up front because the portal component may be destroyed while the
        // sequence runs.
        int spawnIndex = portal.spawnPointIndex;
        int waveNumber = portal.GetWaveNumber();
        Vector3 settled = portal.transform.position;
        Vector3 originalScale = portal.transform.localScale;
        Transform portalT = portal.transform;
        GameObject portalGO = portal.gameObject;
        StartCoroutine(PortalDeathCoroutine(
            spawnIndex, waveNumber, settled, originalScale,
            remaining, portalT, portalGO, portal));
    }

    private IEnumerator PortalDeathCoroutine(
        int spawnIndex,
        int wave,
        Vector3 settled,
        Vector3 originalScale,
        int remaining,
        Transform portalT,
        GameObject portalGO,
        WaveSpawnPortal portalRef)
    {
        // Phase 1: Destabilization + ejection of the remaining enemies.
        yield return StartCoroutine(PortalDestabilizeAndEject(
            spawnIndex, wave, settled, originalScale, remaining, portalT));

        // Restore portal transform for the collapse
        if (portalT != null)
        {
            // The shake left the portal offset, so it is put back at its settled spot before the
            // collapse.
            portalT.position = settled;
        }

        // Phase 2: Gravitational collapse + implosion finale
        yield return StartCoroutine(PortalGravityImplosion(settled, portalT));

        // Passing portalRef keeps a newer portal at the same index from losing its entries.
        FinalizePortalCleanup(spawnIndex, portalRef);

        if (portalGO != null)
        {
            Destroy(portalGO);
        }
    }

    // Phase 1 of the smash: positional shake ramping over the whole death while
    // the remaining enemies are ejected one per cadence and flung toward the tree.
    private IEnumerator PortalDestabilizeAndEject(
        int spawnIndex, int wave, Vector3 center, Vector3 originalScale, int count, Transform portalT)
    {
        // Shake length, eject spacing and fling distance all come from config, with defaults when
        // it is missing.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // One enemy pops per cadence interval; the shake lasts at least the
        // minimum duration and long enough for every pop.
        float cadence = cfg != null ? Mathf.Max(0.04f, cfg.portalEjectCadenceSeconds) : 0.35f;
        float ringR = cfg != null ? Mathf.Max(1f, cfg.grassRingRadius) : 17f;
        float minShake = cfg != null ? Mathf.Max(0.1f, cfg.portalShakeMinDuration) : 1.2f;
        float destabMax = cfg != null ? Mathf.Max(0f, cfg.portalDestabilizeMaxOffset) : 0.28f;
        float rampTime = Mathf.Max(0.4f, minShake);
        // The shake lasts at least the minimum and long enough for every pop; five enemies at 0.35
        // s give max(1.2, 1.75) = 1.75 s.
        float totalDuration = Mathf.Max(minShake, count * cadence);

        // Radial smash: each ejected enemy lands at origin + smashDelta, halfway
        // between the portal and the grass ring on the tree -> portal ray, scaled
        // by the eject distance multiplier.
        Vector3 tree = TreeHealth.Instance != null ? TreeHealth.Instance.transform.position : Vector3.zero;
        // Points from the portal toward the tree, flattened to the ground.
        Vector3 fromTreeDir = tree - center;
        fromTreeDir.y = 0f;
        Vector3 smashDelta;
        if (fromTreeDir.sqrMagnitude > 0.001f)
        {
            // Ring point is where the grass ring meets the tree-to-portal ray; with the tree at
            // the origin, a portal at (40, 0, 0) and a ring of 17, it is (17, 0, 0), the midpoint
            // (28.5, 0, 0), and each enemy is flung 11.5 units toward the tree.
            Vector3 ringPoint = tree - fromTreeDir.normalized * ringR;
            Vector3 midpoint = (center + ringPoint) * 0.5f; // on the tree->portal ray
            smashDelta = midpoint - center;
            smashDelta.y = 0f;
            float ejectDistanceMult = cfg != null ? Mathf.Max(0.1f, cfg.portalEjectDistanceMultiplier) : 1f;
            smashDelta *= ejectDistanceMult;
        }
        else
        {
            // A portal sitting on the tree flings nothing; ejected enemies land where they appear.
            smashDelta = Vector3.zero;
        }

        float elapsed = 0f;
        float ejectClock = 0f;
        float lastEjectClock = 0f;
        int ejected = 0;
        // Runs until the shake time has passed and every remaining enemy has been ejected,
        // whichever is later.
        while (elapsed < totalDuration || ejected < count)
        {
            // The eject clock stands still while timeScale is 0, though the shake keeps running on
            // elapsed.
            if (Time.timeScale > 0f)
            {
                // Eject clock only advances while the game is not paused.
                ejectClock += Time.unscaledDeltaTime;
                // Enemy k pops once the clock reaches k times the cadence, so the first pops on
                // the first counted frame and several can pop in one long frame.
                while (ejected < count && ejectClock >= ejected * cadence)
                {
                    // The origin is re-read for each pop, so enemies come from the portal's
                    // current visual center.
                    WavePortalVFX vfx = GetPortalVFX(spawnIndex);
                    Vector3 origin = vfx != null ? vfx.VisualCenter : center;
                    EjectOneEnemy(spawnIndex, origin, wave, smashDelta);
                    lastEjectClock = ejectClock;
                    ejected++;
                }
            }

            // Knockback "bump" punch while enemies pop on the cadence.
            float kick = ejected > 0
                ? Mathf.Clamp01(1f - (ejectClock - lastEjectClock) / cadence)
                : 0f;

            // Bigger / faster wobble as the portal destabilizes, ramping over rampTime.
            float violence = Mathf.Clamp01(elapsed / rampTime);
            // Kick is 1 right after a pop and fades to 0 over one cadence; violence ramps from 0
            // to 1 over rampTime and drives both shake and pulse.
            Vector3 destabilizeOffset = GetPortalDestabilizeOffset(elapsed, violence, kick, destabMax);
            float pulseAmplitude = Mathf.Lerp(0.01f, 0.05f, violence * violence);
            float pulseSpeed = Mathf.Lerp(14f, 30f, violence);
            float pulseScale = 1f + Mathf.Sin(elapsed * pulseSpeed) * pulseAmplitude;
            if (portalT != null)
            {
                portalT.position = center + destabilizeOffset;
                portalT.localScale = originalScale * pulseScale;
            }

            // elapsed advances after the yield, so the first frame uses elapsed 0.
            yield return null;
            elapsed += Time.unscaledDeltaTime;
        }

        // The portal ends the phase at its settled position and original scale.
        if (portalT != null)
        {
            portalT.position = center;
            portalT.localScale = originalScale;
        }
    }

    private static Vector3 GetPortalDestabilizeOffset(float elapsed, float violence, float kickFade, float maxOffset)
    {
        // Inputs are clamped to 0..1 so callers cannot push the amplitude past its ramp.
        violence = Mathf.Clamp01(violence);
        kickFade = Mathf.Clamp01(kickFade);

        // Amplitude rises with the square of violence from 0.004 to maxOffset, plus up to 0.02 for
        // the kick; at full violence with maxOffset 0.28 and a full kick it is 0.30.
        float amplitude = Mathf.Lerp(0.004f, Mathf.Max(0.004f, maxOffset), violence * violence)
            + 0.02f * kickFade;   // short knockback bump during the eject cadence
        // Frequency rises from 9 to 26 with violence.
        float frequency = Mathf.Lerp(9f, 26f, violence);
        float phase = elapsed * Mathf.PI * frequency;
        // Three sines at different rates, the vertical one damped to 0.6, make a non-repeating
        // wobble, capped by PORTAL_MAX_DESTABILIZE_OFFSET.
        return Vector3.ClampMagnitude(
            new Vector3(
                Mathf.Sin(phase),
                Mathf.Sin((phase * 2.13f) + 0.5f) * 0.6f,
                Mathf.Sin((phase * 1.37f) + 1.1f)) * amplitude,
            PORTAL_MAX_DESTABILIZE_OFFSET);
    }

    // Phase 2: a 0.65 s charge (1.0→1.2 implosion scale) followed by a 0.35 s
    // ease-in collapse to zero.
    private IEnumerator PortalGravityImplosion(Vector3 center, Transform portalT)
    {
        // The starting scale is kept so the transform can be held at it while the VFX animates.
        Vector3 startScale = portalT != null ? portalT.localScale : Vector3.one;
        WavePortalVFX portalVfx = portalT != null ? portalT.GetComponent<WavePortalVFX>() : null;

        // VFX and sound start at the beginning of the charge.
        portalVfx?.BeginFinalImplosion();
        SFXManager.Instance?.Play(SFXType.GravityCrush, 0.55f);

        // Without a VFX the finale is centered 1 unit above the portal position.
        Vector3 implosionCentre = portalVfx != null
            ? portalVfx.VisualCenter
            : center + Vector3.up * 1f;

        float elapsed = 0f;
        // Charge lasts 0.65 s; smoothstep at t = 0.5 gives 0.5, an implosion scale of 1.1.
        float implosionDuration = 0.65f;
        // 1.0 → 1.2 ramped across the whole charge; lands on 1.2 where the collapse begins.
        while (elapsed < implosionDuration)
        {
            float dt = Time.unscaledDeltaTime;
            elapsed += dt;
            float t = Mathf.Clamp01(elapsed / implosionDuration);
            float smoothT = t * t * (3f - 2f * t); // smoothstep — eased ramp
            float implosionScale = Mathf.Lerp(1f, 1.2f, smoothT);

            // The transform is pinned to center and start scale every frame, so only the VFX shows
            // the charge.
            if (portalT != null)
            {
                portalT.position = center;
                portalT.localScale = startScale;
            }

            portalVfx?.StepFinalImplosion(dt, t, implosionScale);
            yield return null;
        }

        // Impact finale, fire-and-forget over the collapse.
        StartCoroutine(PortalImplosionFinale(implosionCentre, 0.35f));

        // Collapse to zero over 0.35 s.
        elapsed = 0f;
        // The finale runs in parallel with this 0.35 s collapse; at t = 0.5 the scale is 1.2 times
        // 0.75 = 0.9.
        float collapseDuration = 0.35f;
        while (elapsed < collapseDuration)
        {
            float dt = Time.unscaledDeltaTime;
            elapsed += dt;
            float t = Mathf.Clamp01(elapsed / collapseDuration);
            float collapseCurve = t * t; // square (ease-in): near-still start, fast snap
            float uniformScale = 1.2f * (1f - collapseCurve);

            if (portalT != null)
            {
                portalT.position = center;
                portalT.localScale = startScale;
            }

            // With a VFX the collapse is drawn by the VFX; otherwise the transform itself shrinks.
            if (portalVfx != null)
            {
                portalVfx.StepFinalImplosion(dt, 1f, uniformScale);
            }
            else if (portalT != null)
            {
                portalT.localScale = startScale * uniformScale;
            }
            yield return null;
        }

        if (portalT != null)
        {
            portalT.position = center;
            // Only a portal without VFX is left at zero scale; with VFX the transform keeps its
            // start scale.
            if (portalVfx == null)
            {
                portalT.localScale = Vector3.zero;
            }
        }
    }

    private System.Collections.IEnumerator PortalImplosionFinale(Vector3 center, float drawInDuration)
    {
        // The finale object carries CombatCleanupTag and is destroyed at the end of the expansion.
        GameObject fx = new GameObject("PortalCrushFinale");
        fx.AddComponent<CombatCleanupTag>();
        fx.transform.position = center;

        // Core blast sphere.
        GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        core.transform.SetParent(fx.transform, false);
        core.transform.localPosition = Vector3.zero;
        // Colliders are removed from both spheres so the effect cannot block or hit anything.
        var coreCol = core.GetComponent<Collider>(); if (coreCol) Destroy(coreCol);
        Renderer coreR = core.GetComponent<Renderer>();
        ApplyPortalCrushMat(coreR, new Color(0.92f, 0.58f, 1f), 1f);

        // Outer shockwave sphere.
        GameObject burst = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        burst.transform.SetParent(fx.transform, false);
        burst.transform.localPosition = Vector3.zero;
        var burstCol = burst.GetComponent<Collider>(); if (burstCol) Destroy(burstCol);
        Renderer burstR = burst.GetComponent<Renderer>();
        ApplyPortalCrushMat(burstR, new Color(0.55f, 0.16f, 0.9f), 0f);

        // The shockwave starts at 0.5 and is transparent until its expansion phase.
        burst.transform.localScale = Vector3.one * 0.5f;

        // Phase 1: draw-in over drawInDuration.
        float t = 0f;
        // The draw-in lasts at least 0.01 s, and the core grows from 0.3 to 3.6 with an ease-in
        // curve while turning more opaque.
        float drawIn = Mathf.Max(0.01f, drawInDuration);
        while (t < drawIn)
        {
            // Exits early if the effect object was destroyed by something else.
            if (fx == null) yield break;
            t += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(t / drawIn);
            float smooth = progress * progress;

            core.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 3.6f, smooth);
            MaterialHelper.SetBaseColor(coreR, new Color(0.92f, 0.58f, 1f, Mathf.Lerp(0.35f, 1f, smooth)));
            yield return null;
        }

        // Phase 2: shockwave expands and fades, core shrinks away, impact sound + shake.
        SFXManager.Instance?.Play(SFXType.GravityCrush, 0.5f);
        // Impact sound and a short camera shake mark the start of the expansion.
        HitJuice.Shake(0.2f, 0.14f);
        t = 0f;
        // Over 0.85 s the shockwave grows from 0.5 to 10 and fades from alpha 0.7 to 0, while the
        // core shrinks from 3.6 to 0.1 and fades out.
        float expandDuration = 0.85f;
        while (t < expandDuration)
        {
            if (fx == null) yield break;
            t += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(t / expandDuration);
            float curve = Mathf.Lerp(0.5f, 10f, progress);
            burst.transform.localScale = Vector3.one * curve;
            MaterialHelper.SetBaseColor(burstR, new Color(0.55f, 0.16f, 0.9f, 0.70f * (1f - progress)));

            // Core recoil and vanish.
            core.transform.localScale = Vector3.one * Mathf.Lerp(3.6f, 0.1f, progress);
            MaterialHelper.SetBaseColor(coreR, new Color(0.92f, 0.58f, 1f, 1f - progress));
            yield return null;
        }

        Destroy(fx);
    }

    // One shared transparent unlit material for all crush-fx renderers.
    private static Material portalCrushSharedMat;
    /// <summary>
    /// Every crush renderer shares one material, created on first use and kept in a static field
    /// for later effects.
    /// </summary>
    private static void ApplyPortalCrushMat(Renderer r, Color rgb, float alpha)
    {
        if (r == null) return;
        if (portalCrushSharedMat == null)
        {
            // URP Unlit is preferred, with Unlit/Color as the fallback.
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            var mat = new Material(sh) { name = "PortalCrush_Shared" };
            mat.SetFloat("_Surface", 1f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // SrcAlpha/One blending is additive, and with the transparent queue 3000 and no depth
            // writes the spheres glow over the scene.
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_ZWrite", 0);
            mat.renderQueue = 3000;
            portalCrushSharedMat = mat;
        }
        r.sharedMaterial = portalCrushSharedMat;
        // Each renderer's color and alpha are set through MaterialHelper after the shared material
        // is assigned.
        MaterialHelper.SetBaseColor(r, new Color(rgb.r, rgb.g, rgb.b, alpha));
    }

    // Public alias without a portal reference check.
    public void FinalizePortalCleanup(int spawnIndex)
    {
        // Passing null removes the activePortals entry whatever portal occupies it.
        FinalizePortalCleanup(spawnIndex, null);
    }

    // Reference-checked cleanup: a late smash coroutine must never strip the
    // dictionary entries of a FRESH portal that reused the same spawn index.
    public void FinalizePortalCleanup(int spawnIndex, WaveSpawnPortal portalRef)
    {
        // With a reference, the activePortals entry is removed only if it is that same portal.
        if (activePortals.TryGetValue(spawnIndex, out WaveSpawnPortal active))
        {
            if (portalRef == null || active == portalRef)
                activePortals.Remove(spawnIndex);
        }
        // The spiral entry is removed without any reference check.
        if (activeSpirals.ContainsKey(spawnIndex))
            activeSpirals.Remove(spawnIndex);
    }

    // Retires the given portals in parallel and waits until all are gone.
    private IEnumerator RetirePortalsGracefully(List<int> spawnIndices)
    {
        if (spawnIndices == null || spawnIndices.Count == 0)
            yield break;

        // Each retire coroutine decrements the shared counter when done, and this waits until all
        // have reported.
        int remaining = spawnIndices.Count;
        for (int i = 0; i < spawnIndices.Count; i++)
        {
            StartCoroutine(RetireOnePortalGracefully(spawnIndices[i], () => remaining--));
        }

        while (remaining > 0)
            yield return null;
    }

    // Killed portals run their own implosion coroutines after enemy clear;
    // hold the gap countdown until they finish (or a safety timeout elapses).
    private IEnumerator WaitForKilledPortalCleanups()
    {
        // Nothing to wait for when no portal was killed this wave.
        if (killedSpawnPoints.Count == 0)
            yield break;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The timeout covers a full ejection of the wave's total plus margin; a 1.2 s shake, 0.35
        // s cadence and 10 enemies give 1.2 + 3.5 + 1.5 = 6.2 s, at least 1 s, or 6 s without
        // config.
        float timeout = cfg != null
            ? Mathf.Max(1f, cfg.portalShakeMinDuration + cfg.portalEjectCadenceSeconds * Mathf.Max(1, enemiesToSpawnThisWave) + 1.5f)
            : 6f;
        float elapsed = 0f;

        // Polls every frame in unscaled time until no killed portal remains in activePortals.
        while (AnyKilledPortalStillActive())
        {
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= timeout)
            {
                // On timeout the leftover entries are removed without a reference check and the
                // wait ends.
                ForceFinalizeKilledPortals();
                yield break;
            }
            yield return null;
        }
    }

    private bool AnyKilledPortalStillActive()
    {
        // A killed point still present in activePortals means its death sequence has not finished.
        foreach (int spawnIndex in killedSpawnPoints)
        {
            if (activePortals.ContainsKey(spawnIndex))
                return true;
        }
        return false;
    }

    private void ForceFinalizeKilledPortals()
    {
        // Indices are gathered first and cleaned afterwards; the list is created only when
        // something needs cleaning.
        List<int> staleFinalize = null;
        foreach (int spawnIndex in killedSpawnPoints)
        {
            if (activePortals.ContainsKey(spawnIndex))
            {
                staleFinalize ??= new List<int>();
                staleFinalize.Add(spawnIndex);
            }
        }
        if (staleFinalize == null) return;
        for (int i = 0; i < staleFinalize.Count; i++)
            FinalizePortalCleanup(staleFinalize[i]);
    }

    // Spawn points whose live portals still exist at end of wave (killed ones excluded)
    private List<int> GetRetirablePortalSpawnIndices()
    {
        // Returns null when nothing is open or every open portal was killed.
        if (activePortals.Count == 0) return null;
        List<int> result = null;
        foreach (int spawnIndex in activePortals.Keys)
        {
            if (killedSpawnPoints.Contains(spawnIndex)) continue;
            // The keys are copied so the retire coroutines can remove entries without disturbing
            // this loop.
            result ??= new List<int>(activePortals.Count);
            result.Add(spawnIndex);
        }
        return result;
    }

    private IEnumerator RetireOnePortalGracefully(int spawnIndex, Action onComplete)
    {
        // Dissolve the portal visual (or scale it down), then clean it up.
        activePortals.TryGetValue(spawnIndex, out WaveSpawnPortal portal);
        // A missing or destroyed portal is cleaned and reported at once, so the shared counter
        // still reaches zero.
        if (portal == null)
        {
            FinalizePortalCleanup(spawnIndex);
            onComplete?.Invoke();
            yield break;
        }

        Transform portalT = portal.transform;
        GameObject portalGO = portal.gameObject;
        // Captured before any animation so the fallback shrink and poof use the starting values.
        Vector3 originalScale = portalT != null ? portalT.localScale : Vector3.one;
        Vector3 settled = portalT != null ? portalT.position : Vector3.zero;

        // Dissolve lasts at least 0.1 s, or 2.5 s without config.
        float duration = GameBalanceConfig.Instance != null
            ? Mathf.Max(0.1f, GameBalanceConfig.Instance.portalDissolveSeconds)
            : 2.5f;

        WavePortalVFX portalVfx = portalGO != null ? portalGO.GetComponent<WavePortalVFX>() : null;
        if (portalVfx != null)
        {
            // Only the VFX dissolve runs when the portal has one; the fallback shrink and poof are
            // skipped.
            yield return StartCoroutine(portalVfx.DissolveOut(duration));
        }
        else
        {
            // Fallback: plain scale down
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                if (portalT != null)
                    portalT.localScale = Vector3.Lerp(originalScale, Vector3.zero, 1f - (1f - t) * (1f - t));
                yield return null;
            }
            // Poof at the portal's settled point.
            HitEffectManager.Instance?.SpawnPoof(settled, 1.5f);
        }

        // The entries are removed and the object destroyed before the counter is decremented.
        FinalizePortalCleanup(spawnIndex);
        if (portalGO != null)
            Destroy(portalGO);

        onComplete?.Invoke();
    }


    // Number of enemies still queued to come out of this portal
    public int GetPendingEnemyCount(int spawnIndex)
    {
        // The current wave's plan is consulted first; pendingByPortal is used only when no plan
        // exists for the wave.
        if (wavePlans.TryGetValue(CurrentWave, out WavePlan plan) && plan != null)
            return plan.RemainingForPortal(spawnIndex);

        return pendingByPortal.TryGetValue(spawnIndex, out int pending) ? pending : 0;
    }

    // Called once per enemy ejected from a dying portal.
    // When the wave plan is exhausted, falls back to a basic Attacker so the
    // ejection still sends someone. The enemy lands at spawnPosition + smashDelta.
    public void EjectOneEnemy(int spawnIndex, Vector3 spawnPosition, int wave, Vector3 smashDelta)
    {
        // Without a plan, or with the portal's share used up, an Attacker is ejected instead.
        bool planned = false;
        EnemySlotKind kind = EnemySlotKind.Attacker;
        if (wavePlans.TryGetValue(wave, out WavePlan plan) && plan != null)
            planned = plan.TryPullForPortal(spawnIndex, out kind);
        if (!planned)
        {
            SpawnEjectedFromDef(enemyKinds[EnemySlotKind.Attacker], wave, spawnIndex, spawnPosition, smashDelta);
            return;
        }
        // A planned kind missing from the registry, such as Splitter, ejects nothing.
        if (!enemyKinds.TryGetValue(kind, out EnemyKindDef def)) return;
        SpawnEjectedFromDef(def, wave, spawnIndex, spawnPosition, smashDelta);
    }

    private void SpawnEjectedFromDef(EnemyKindDef def, int wave, int spawnIndex, Vector3 origin, Vector3 smashDelta)
    {
        // The enemy appears at the portal and lands smashDelta away at its kind's scale height.
        Vector3 landing = origin + smashDelta;
        landing.y = def.scale;

        // The ej infix marks ejected enemies in their names.
        GameObject enemy = BuildEnemyFromDef(def, origin, wave, spawnIndex, "ej", out BaseEnemyAI ai);
        if (ai != null)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            float dissolveDuration = cfg != null ? cfg.enemySpawnDissolveDuration : 0.55f;
            float spawnInvulDuration = cfg != null ? cfg.enemySpawnInvulDuration : 1f;
            float knockbackDuration = cfg != null ? cfg.portalEjectKnockbackDuration : 0.7f;

            // Invulnerability lasts at least as long as the knockback, so enemies cannot be hit
            // mid-flight.
            ai.BeginPortalSpawn(dissolveDuration, Mathf.Max(spawnInvulDuration, knockbackDuration));
            ai.BeginPortalArrival(landing, knockbackDuration);
            Color burstColor = cfg != null ? cfg.enemySpawnEdgeColor : new Color(0.4f, 0.9f, 1.5f, 1f);
            SpawnBurstVFX.Spawn(origin, burstColor);
        }
        // Ejected enemies count toward the spawned count and resolution, but not toward the total.
        activeEnemies.Add(enemy);
        enemiesSpawnedThisWave++;
    }

    // ========== PORTAL HP SCALING ==========

    // Compute enemy HP for a specific wave — delegates to GameBalanceConfig.ComputeEnemyHPInt.
    private int ComputeEnemyHPForWave(int wave)
    {
        // Without config every wave uses 35 HP.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return 35;
        return cfg.ComputeEnemyHPInt(wave);
    }

    // Compute enemy XP for a specific wave — delegates to GameBalanceConfig.ComputeEnemyXP.
    private int ComputeEnemyXPForWave(int wave)
    {
        // Without config every wave uses 10 XP.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return 10;
        return cfg.ComputeEnemyXP(wave);
    }

    // IWaveContributor — model-twin. Per-enemy HP/XP/cores over the
    // estimated enemy count, plus the boss share on boss waves.

    public void ContributeBudget(int wave, ref WaveBudget b)
    {
        // Adds nothing without config; otherwise per-enemy HP, XP and cores times the estimated
        // count, plus a boss share on boss waves.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return;
        int n = EstimateEnemyCountForWave(wave);
        int hp = ComputeEnemyHPForWave(wave);
        int xp = ComputeEnemyXPForWave(wave);
        // Cores are the integer midpoint of the drop range, so 2 and 5 give 3.
        int cores = Mathf.Max(0, (cfg.coreDropMin + cfg.coreDropMax) / 2);
        b.totalEnemies += n;
        // With 20 enemies at 40 HP this adds 800 HP; splitters and their children are not in the
        // estimate.
        b.totalHP += n * hp;
        b.totalXP += n * xp;
        b.totalCores += n * cores;
        if (IsBossWave(wave))
        {
            // The boss share adds one enemy's HP times bossHPMultiplier, rounded, and XP times
            // bossXPMultiplier.
            b.totalHP += Mathf.RoundToInt(hp * cfg.bossHPMultiplier);
            b.totalXP += xp * cfg.bossXPMultiplier;
        }
    }

    // Open portals for spawn points with HP based on the wave budget
    private void OpenPortalsForWave(int[] spawns, int totalEnemies, int wave)
    {
        // No spawn points means no portals and no pending shares.
        if (spawns == null || spawns.Length == 0) return;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The budget is the registry's total for the wave across every registered contributor.
        WaveBudget b = WaveContributorRegistry.GetBudgetForWave(wave);
        float hpMod = cfg != null ? cfg.portalHealthModifier : 1f;
        float xpMod = cfg != null ? cfg.portalXPModifier : 0.5f;
        float coreMod = cfg != null ? cfg.portalCoreModifier : 0.0f;

        // One budget, N spawn points: the totals are divided, not per-portal.
        int hpPool = Mathf.Max(1, Mathf.RoundToInt(b.totalHP * hpMod / spawns.Length));
        int xpPool = Mathf.Max(0, Mathf.RoundToInt(b.totalXP * xpMod / spawns.Length));
        int cPool  = Mathf.Max(0, Mathf.RoundToInt(b.totalCores * coreMod / spawns.Length));

        // Enemies are shared as evenly as possible, with the first portals in the array taking the
        // remainder: 10 over 3 gives 4, 3, 3, which matches SpawnFromPlan starting its round-robin
        // at index 0.
        int baseCount   = totalEnemies / spawns.Length;
        int extra       = totalEnemies % spawns.Length;
        for (int i = 0; i < spawns.Length; i++)
        {
            EnsureSpiralAtPoint(spawns[i], hpPool, xpPool, cPool, wave);
            pendingByPortal[spawns[i]] = baseCount + (i < extra ? 1 : 0);
        }
        // A non-zero value here enables the fast path in WaitForWaveResolution.
        initialPortalCount = spawns.Length;
    }
    
    // Set particles to loop and play (used once at portal setup)
    private void ForceLoopAndPlay(GameObject obj)
    {
        // Includes inactive children so every particle system is forced to loop.
        ParticleSystem[] systems = obj.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem ps in systems)
        {
            var main = ps.main;
            main.loop = true;
            main.useUnscaledTime = true; // keep the portal alive while gameplay time is frozen
            // World simulation keeps emitted particles in place when the portal moves or shakes.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ps.Clear();
            ps.Play();
        }
        // Soft particles are disabled on the same object after playback starts.
        HitEffectManager.DisableSoftParticles(obj);
    }

    // Called some seconds after a wave resolves for each of its spawn points.
    // Fades out the portal unless a new wave has started.
    private IEnumerator ShrinkSpiralAfterDelay(int spawnIndex, float delay)
    {
        // Waits in scaled time, unlike the portal death and retire animations.
        yield return new WaitForSeconds(delay);

        // If a new wave already started while we were waiting, skip the portal
        // disappearance — the next wave's spawn sequence re-opens portals.
        if (IsWaveActive) yield break;

        // The portal may already have been removed by retirement or death cleanup, in which case
        // nothing happens.
        if (!activeSpirals.ContainsKey(spawnIndex) || activeSpirals[spawnIndex] == null)
            yield break;

        GameObject spiral = activeSpirals[spawnIndex];
        // A VFX dissolves over the configured time; otherwise the spiral shrinks over 0.5 s of
        // scaled time.
        WavePortalVFX vfx = spiral.GetComponent<WavePortalVFX>();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float duration = cfg != null ? Mathf.Max(0.1f, cfg.portalDissolveSeconds) : 2.5f;

        if (vfx != null)
        {
            yield return StartCoroutine(vfx.DissolveOut(duration));
        }
        else
        {
            float t = 0f;
            Vector3 startScale = spiral.transform.localScale;
            while (t < 0.5f && spiral != null)
            {
                t += Time.deltaTime;
                spiral.transform.localScale = Vector3.Lerp(startScale, Vector3.zero, t / 0.5f);
                yield return null;
            }
        }

        if (spiral != null)
            Destroy(spiral);

        // The entry is removed even if the object was already destroyed.
        activeSpirals.Remove(spawnIndex);
    }

    // Public method to get spawn direction for ORB system
    public static Vector3 GetSpawnDirection(int index)
    {
        // Indices outside 0..7 get Vector3.forward.
        if (index >= 0 && index < spawnDirections.Length)
        {
            return spawnDirections[index].normalized;
        }
        return Vector3.forward;
    }
    
    // Public method to get spawn point position for ORB plowing
    public Vector3 GetSpawnPointPosition(int index)
    {
        // Returns Vector3.zero for a bad index or an empty slot.
        if (edgeSpawnPoints != null && index >= 0 && index < edgeSpawnPoints.Length && edgeSpawnPoints[index] != null)
        {
            return edgeSpawnPoints[index].position;
        }
        return Vector3.zero;
    }

    private void OnDestroy()
    {
        // Matches Awake's registration and LateSubscribePortal's handler.
        WaveContributorRegistry.Unregister(this);
        if (BossPortal.Instance != null)
        {
            BossPortal.Instance.OnPlayerContinue -= OnPlayerContinue;
        }
    }

    // Drives a boss HP bar by reading the boss's own health. Edge-state only
    // (plus a one-shot flash on damage) so it stays allocation-free.
    private class BossHealthBarDriver : MonoBehaviour
    {
        /// <summary>
        /// The bar reads the boss each frame rather than being told about health changes.
        /// </summary>
        private BaseEnemyAI source;
        private WorldSpaceHealthBar bar;
        private Transform bossTransform;
        /// <summary>
        /// Either the height above the boss or, for steady bars, an absolute world height.
        /// </summary>
        private float yOffset;
        private bool steadyHeight;

        /// <summary>
        /// Subscribes to damage for the flash; OnDestroy unsubscribes.
        /// </summary>
        public void Init(BaseEnemyAI src, WorldSpaceHealthBar b, Transform bossT, float y, bool holdSteadyHeight = false)
        {
            source = src;
            bar = b;
            bossTransform = bossT;
            yOffset = y;
            steadyHeight = holdSteadyHeight;
            if (source != null) source.OnEnemyDamaged += OnDamaged;
        }

        // Backwards-compat: pin the bar well above an over-sized boss model.
        public void Init(BaseEnemyAI src, WorldSpaceHealthBar b)
        {
            // The short overload places the bar 5 units above its target but passes no boss
            // transform, so LateUpdate never moves it.
            Init(src, b, null, 5f);
        }

        private void OnDamaged(BaseEnemyAI a, float dmg)
        {
            // Only the flash reacts to damage; the fill is updated in LateUpdate.
            if (bar != null) bar.Flash();
        }

        private void LateUpdate()
        {
            // The bar's own GameObject is destroyed when the boss is gone or dead, so the bar does
            // not outlive the boss.
            if (source == null || !source.IsAlive())
            {
                Destroy(gameObject);
                return;
            }
            if (bar == null) return;
            // Without a boss transform the bar stays where it is and only its fill updates.
            if (bossTransform != null)
            {
                Vector3 p = bossTransform.position;
                // Steady-height bars stay at a fixed world height; other bosses
                // follow the boss's vertical position.
                transform.position = steadyHeight
                    ? new Vector3(p.x, yOffset, p.z)
                    : p + Vector3.up * yOffset;
            }
            // The fill is the boss's health fraction against a maximum of 1.
            bar.SetHealth(source.GetHealthPercentage(), 1f);
        }

        private void OnDestroy()
        {
            // Unsubscribes only if the boss still exists.
            if (source != null) source.OnEnemyDamaged -= OnDamaged;
        }
    }
}
