using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The extended Chapter 2 run: drives the WaveManager through scripted beats,
/// spawning slimes on cues. Steps query its state through the properties below.
/// Plain MonoBehaviour, not networked — the tutorial is local-only.
/// </summary>
public class TutorialRunController : MonoBehaviour
{
    const int TotalSlimes = 5;
    const int MaxSpawns = 16; // safety ceiling against runaway drip spawning
    const int FinalFightCount = 5;
    readonly List<BaseEnemyAI> live = new List<BaseEnemyAI>();
    // Slimes whose death doesn't count toward the cull (dodge target, final fight).
    readonly HashSet<BaseEnemyAI> noCullSlimes = new HashSet<BaseEnemyAI>();
    int allowedStat = -1; // while statLockOn, only this stat gains XP (-1 = none)
    // The final-fight slimes, judged by their own beat.
    readonly HashSet<BaseEnemyAI> finalFightSlimes = new HashSet<BaseEnemyAI>();
    // True if the dodge lesson grants real EVA; otherwise the beat falls back to a
    // display grant so the card still reads [1] either way.
    bool evaLessonReal = true;

    const float ChaserRange = 9f;
    const float AttackerRange = 11f;
    const float RevealSpawnDist = 24f;

    // 3D arena is roughly -40..+40; keep spawns inside.
    const float ArenaClamp = 40f;

    // How long the camera holds a revealed subject.
    const float FocusSeconds = 1.1f;

    // Tap-to-collect lesson: tap a core/orb and the guide flits over and grabs it.
    const int TapTeachCount = 3;
    const float TapWorldRadius = 2.2f;            // world-space tolerance when the guide collects
    static readonly Collider[] tapBuf = new Collider[16];

    const float HealTeachAmount = 40f;             // tree heal that completes the heal lesson
    const float DefendSpawnDist = 24f;              // far side of the tree — a long cross-map walk
    const float TreeTrunkEdge = 8f;                 // the path line stops at the trunk's edge

    // Merge lesson: gold cores slide together and fuse.
    const float MergeWatchMin = 2.5f;                  // min seconds so they SEE the slide
    const float MergeWatchMax = 6f;                    // safety: move on rather than hang
    const float TreeLessonDamageCap = 100f;           // stop the tree damage window once the tree has taken this much
    public const float TreeLessonBitePerHit = 10f;     // how much each landed slime hit taps the tree

    const int DodgeTeachCount = 3;

    // Walk-out of a freshly spawned slime.
    const float EmergeDist = 3f;
    const float EmergeDur = 1.1f;

    // Clear-the-rest batches come out of a portal placed away from the tree.
    const int ClearBatchMax = 3;
    const float PortalSpawnDist = 11f;
    const float PortalTreeClear = 15f;

    const float PotionStageHealthFrac = 0.35f;     // "you're hurt" health for the potion stage
    // The crate spawns a few metres south of the player so they have to walk for it.
    const float BoxSpawnDist = 6f;

    // ---------- Get-hit lesson --------------------------------------------------
    const float GetHitSpawnDist = 11f;    // close enough to reach without a long walk
    const float GetHitMaxWait = 8f;        // safety ceiling so a missed hit can't stall the lesson
    const float ShoveDist = 14f;           // how far the shove sends the slime off
    const float ShoveDur = 0.9f;

    // ---------- Dodge lesson ----------------------------------------------------
    const float DodgeSpawnDist = 8f;
    const float DodgeHitResetCd = 1.2f;      // grace after taking a hit before the dodge count can reset again

    const float PotionDrinkLinger = 1.8f;           // let the pulse read + heal land before moving on
    const float PotionGrabGrace = 1.0f;             // ignore potions already around until the new drop appears

    const float DropLingerSeconds = 2f;

    const int StatSTR = 0;
    const int StatSPD = 2;
    const int StatEVA = 6;

    WaveManager wm;
    bool started;
    int spawnedCount;
    int killCount;
    BaseEnemyAI currentEnemy;     // the slime most recently spawned

    bool portalShown, extracted, portalSubscribed;

    Coroutine dripCo;
    Coroutine dodgeCo;

    // While true the player's movement is ignored.
    bool moveLocked;
    // While true the player's swing is held back.
    bool attackLocked;
    bool treeDamageWindowOpen;
    bool treeHealWindowOpen;
    float treeDamageBaselineHp; // tree HP when the damage window opened

    int dodgeCount;
    bool playerDamageBlocked;
    bool potionUsed;
    bool dodgeLessonActive;                 // while true a hit resets the dodge count
    BaseEnemyAI dodgeSlime;                  // the slime being dodged
    float dodgeHitCd;
    bool levelUpPickPending;
    bool statLockOn;
    bool runXpAllowed;
    bool autoCollectSuppressed;
    bool tapCollectActive;
    int boxesBroken;
    int tapCollected;                              // taps that the guide turned into a grab

    Vector3 mergeDemoCenter;                           // where the punch slime fell
    bool hasMergeCenter;                               // true once the punch slime has fallen
    float mergeDemoStart;
    int mergeDemoBaseline;

    BaseEnemyAI defendSlime;
    float healBaseline;                                 // tree HP when the heal lesson starts
    Transform pathAnchor;                              // focus target for the camera (tree path, merge cluster)
    Transform clearAnchor;                             // the clear/final-fight portal, held by the camera
    Transform cachedBox;

    float getHitTimer;
    BaseEnemyAI punchSlime;                // the slime you get hit by and then cut down
    int punchStrBaseline;
    bool punchLessonStarted;

    float potionUsedAt;
    bool drinkLessonActive;
    float drillLastHp;

    int finalFightSpawned;
    Coroutine finalCo;
    bool strLessonReal;
    float getHitBaselineHp;
    bool sureHitActive;
    bool potionHoldActive;
    Transform cachedPotionPickup;
    float potionGrabGrace;
    float dropLingerStart = -1f;

    // A faint strip paints the slime→tree route during the defend lesson.
    GameObject pathStrip;
    // A small marker that glides along the strip, so the path reads with a direction.
    GameObject pathArrow;
    Renderer pathArrowRend;
    float pathArrowCycle;
    const float PathStripWidth = 1.6f;

    public static TutorialRunController Instance { get; private set; }

    /// <summary>True while a scripted Chapter 2 run is in progress.</summary>
    public static bool IsActive => Instance != null && Instance.started;

    /// <summary>True while the player's own movement input is ignored.</summary>
    public static bool MovementLocked => Instance != null && Instance.started && Instance.moveLocked;

    /// <summary>True while the player's swing is held back.</summary>
    public static bool AttackLocked => Instance != null && Instance.started && Instance.attackLocked;

    /// <summary>True while the defend lesson lets the tree take damage.</summary>
    public static bool TreeDamageAllowed => Instance != null && Instance.started && Instance.treeDamageWindowOpen;

    /// <summary>True while the heal lesson lets the tree heal.</summary>
    public static bool TreeHealAllowed => Instance != null && Instance.started && Instance.treeHealWindowOpen;

    /// <summary>A tutorial run never ends the day on its own.</summary>
    public static bool TreeCannotDie => IsActive;

    /// <summary>The tutorial drives its own kills, so the tree's turret holds fire.</summary>
    public static bool TreeAutoAttackSuppressed => IsActive;

    /// <summary>The tap lesson owns collection; skip the core/orb auto-grab meanwhile.</summary>
    public static bool AutoCollectSuppressed => Instance != null && Instance.started && Instance.autoCollectSuppressed;

    public static bool PlayerDamageBlocked => Instance != null && Instance.started && Instance.playerDamageBlocked;

    /// <summary>True if this stat must not gain XP right now: the stat lock allows only one
    /// stat, and a dodge lesson without a real EVA grant keeps EVA still.</summary>
    public static bool StatXpSuppressed(int statIndex)
    {
        // Two independent reasons can block XP. The first is the stat lock, where only allowedStat
        // passes, and -1 lets none through. The second is the dodge lesson without a real grant,
        // which blocks only EVA.
        return Instance != null && Instance.started
            && ((Instance.statLockOn && statIndex != Instance.allowedStat)
                || (Instance.dodgeLessonActive && !Instance.evaLessonReal && statIndex == StatEVA));
    }

    static bool LessonGrantReal(string key, int cap)
    {
        // A real grant needs the global permission and a count below this lesson's cap. Otherwise
        // the lesson falls back to a display-only level.
        return TutorialState.RealGrantsAllowed && TutorialState.GrantCount(key) < cap;
    }

    public static bool RunXpSuppressed => Instance != null && Instance.started && !Instance.runXpAllowed;

    public static bool DodgeLessonActive => Instance != null && Instance.started && Instance.dodgeLessonActive;

    public static bool SampleSuppressedFor(BaseEnemyAI ai)
    {
        return Instance != null && Instance.started && ai != null && Instance.noCullSlimes.Contains(ai);
    }

    public void SetMovementLocked(bool locked) => moveLocked = locked;

    public void SetAttackLocked(bool locked) => attackLocked = locked;

    public void SetStatLock(bool on, int allowed = -1)
    {
        statLockOn = on;
        allowedStat = allowed;
    }

    public void OpenTreeDamageWindow()
    {
        treeDamageWindowOpen = true;
        treeDamageBaselineHp = TreeHealth.Instance != null ? TreeHealth.Instance.GetCurrentHealth() : 0f;
    }

    public void CloseTreeDamageWindow()
    {
        treeDamageWindowOpen = false;
        HideTreePathLine();
    }

    public void OpenTreeHealWindow() => treeHealWindowOpen = true;

    public void CloseTreeHealWindow() => treeHealWindowOpen = false;

    public int KillCount => killCount;
    public bool AllKilled => killCount >= TotalSlimes;
    public bool Extracted => extracted;
    public Transform CurrentEnemyTransform => currentEnemy != null ? currentEnemy.transform : null;

    public static TutorialRunController Begin(WaveManager waveManager)
    {
        // Only one run may exist at a time. A fresh Begin tears down the old run first. Instance
        // is cleared right away so Awake on the new component does not destroy itself.
        if (Instance != null)
        {
            Destroy(Instance.gameObject);
            Instance = null;
        }
        var go = new GameObject("TutorialRunController");
        var run = go.AddComponent<TutorialRunController>();
        run.wm = waveManager;
        run.started = true;
        run.spawnedCount = 0;
        run.killCount = 0;
        // The run starts with movement, attacks, XP on every stat and auto-collect all held. Later
        // steps release each one as its lesson arrives.
        run.moveLocked = true;
        run.attackLocked = true;
        run.statLockOn = true;
        run.allowedStat = -1;
        run.autoCollectSuppressed = true;
        // Touch.activeTouches, read by TryGetTap, reports touches only once EnhancedTouch is
        // enabled.
        UnityEngine.InputSystem.EnhancedTouch.EnhancedTouchSupport.Enable();
        return run;
    }

    void Awake()
    {
        // A second controller made outside Begin removes itself, leaving the current Instance in
        // place.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        // The portal event is dropped before destruction, so BossPortal never calls into a
        // destroyed component.
        UnsubscribePortal();
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        // The run ends itself once the tutorial tour stops, so an aborted tour never leaves locks
        // or suppressions in force.
        if (started && !TutorialManager.IsTourActive)
        {
            End();
            return;
        }
        // Close the tree damage window once the tree has taken its lesson damage.
        if (started && treeDamageWindowOpen && TreeHealth.Instance != null
            && treeDamageBaselineHp - TreeHealth.Instance.GetCurrentHealth() >= TreeLessonDamageCap)
            treeDamageWindowOpen = false;

        if (started && tapCollectActive)
        {
            HandleTapCollect();
            if (GameInputManager.Instance != null && GameInputManager.Instance.GamepadPresent)
                HandleGamepadProximityCollect();
        }
        if (started && getHitTimer > 0f) getHitTimer -= Time.deltaTime;

        // Paint/fade the path line every frame while the defend lesson runs.
        if (started) UpdateTreePathLine();

        if (started && potionGrabGrace > 0f) potionGrabGrace -= Time.deltaTime;
        if (started && dodgeLessonActive)
        {
            var hp = PlayerHealth.Local;
            if (hp != null)
            {
                float h = hp.GetCurrentHealth();
                // A hit resets the count at most once per DodgeHitResetCd. Several damage ticks
                // from one lunge therefore count as a single failure.
                if (dodgeHitCd > 0f) dodgeHitCd -= Time.deltaTime;
                else if (h < drillLastHp - 0.25f)
                { dodgeCount = 0; dodgeHitCd = DodgeHitResetCd; TutorialDodgeMarks.Instance?.Fail(); }
                // drillLastHp is refreshed even during the cooldown. Damage taken in the grace
                // time therefore never triggers a late reset.
                drillLastHp = h;
            }
        }
    }

    // ---------- Spawning ----------
    public void SpawnChaser()
    {
        Vector3 player = PlayerPosition();
        Vector2 off = Random.insideUnitCircle.normalized * ChaserRange;
        Spawn(chaseTree: false, player + new Vector3(off.x, 0f, off.y));
    }

    public void SpawnTreeAttacker()
    {
        Vector3 tree = TreePosition();
        Vector2 off = Random.insideUnitCircle.normalized * AttackerRange;
        Spawn(chaseTree: true, tree + new Vector3(off.x, 0f, off.y));
    }

    void Spawn(bool chaseTree, Vector3 pos, bool showPortal = true)
    {
        // MaxSpawns caps every spawn path together. Once it is reached, calls return quietly and
        // currentEnemy keeps pointing at the last spawned slime.
        if (wm == null || spawnedCount >= MaxSpawns) return;
        if (showPortal) wm.OpenVfxPortalAt(pos, 3f, MergeWatchMin);
        var slime = wm.SpawnTutorialSlime(chaseTree, pos);
        // A failed spawn leaves spawnedCount and currentEnemy as they were. Callers that read
        // currentEnemy afterwards may then see an older slime.
        if (slime == null) return;
        spawnedCount++;
        live.Add(slime);
        currentEnemy = slime;
        // Every counted slime reports its death through HandleKill. That is the only place live,
        // killCount and currentEnemy are trimmed.
        slime.OnEnemyDeath += HandleKill;
    }

    /// <summary>A fresh slime steps out of the portal toward a target, so it reads as
    /// arriving instead of popping in.</summary>
    IEnumerator EmergeForward(BaseEnemyAI slime, Vector3 targetPos)
    {
        if (slime == null) yield break;
        Vector3 dir = targetPos - slime.transform.position;
        dir.y = 0f;
        // A target within 0.1 m gives no usable direction, so the walk-out is skipped.
        if (dir.sqrMagnitude < 0.01f) yield break;
        dir.Normalize();
        float t = 0f;
        while (t < EmergeDur && slime != null && slime.IsAlive())
        {
            // The walk-out uses unscaled time so it still plays while the step pauses the game.
            // Example: speed is 3 / 1.1 ≈ 2.7 m/s, giving 3 m over 1.1 s.
            float step = Time.unscaledDeltaTime;
            t += step;
            slime.TryPush(dir * (EmergeDist / EmergeDur) * step);
            yield return null;
        }
    }

    void HandleKill(BaseEnemyAI ai)
    {
        // Only slimes outside noCullSlimes add to killCount. Remove both tests membership and
        // clears the entry, so a slime that dies twice cannot skip the cull a second time.
        if (!noCullSlimes.Remove(ai)) killCount++;
        // Track where the punch slime fell, so the merge demo lands at the real site.
        if (ai == punchSlime && ai != null) { mergeDemoCenter = ai.transform.position; hasMergeCenter = true; }
        live.Remove(ai);
        if (currentEnemy == ai) currentEnemy = null;
    }

    /// <summary>The clear-the-rest lesson's opening beat: a small batch of slimes steps
    /// out of a portal while the camera holds on it.</summary>
    public void RevealClearBatch()
    {
        if (wm == null) return;
        Vector3 portalPos = ClearPortalPosition();
        if (clearAnchor == null)
        {
            clearAnchor = new GameObject("TutClearAnchor").transform;
            clearAnchor.SetParent(transform);
        }
        clearAnchor.position = portalPos;
        IsometricCameraFollow.Instance?.FocusOn(clearAnchor, FocusSeconds);
        wm.OpenVfxPortalAt(portalPos, 3f, MergeWatchMin);
        // The batch is whatever the cull still needs beyond the kills and the slimes alive.
        // Example: with 2 kills and 1 live slime, 5 - 2 - 1 = 2 spawn. The result is clamped to
        // 0..ClearBatchMax, so an overshoot never goes negative.
        int n = Mathf.Clamp(TotalSlimes - killCount - LiveCount(), 0, ClearBatchMax);
        for (int i = 0; i < n && spawnedCount < MaxSpawns; i++)
        {
            Vector2 off = Random.insideUnitCircle * 1.5f;
            Spawn(chaseTree: false, portalPos + new Vector3(off.x, 0f, off.y), showPortal: false);
            // Sent ahead at the player, so the slimes read as arriving.
            if (currentEnemy != null) StartCoroutine(EmergeForward(currentEnemy, PlayerPosition()));
        }
    }

    /// <summary>The transform the clear beats' camera holds on — the portal the slimes come out of.</summary>
    public Transform ClearFocusTransform => clearAnchor;

    public void StartClearTheRest()
    {
        if (dripCo == null) dripCo = StartCoroutine(ClearFromPortal());
    }

    /// <summary>Keeps dripping batches out of the portal until the cull is done.</summary>
    IEnumerator ClearFromPortal()
    {
        while (started && killCount < TotalSlimes)
        {
            // Let the current slimes get cut down before dripping anything else out.
            while (started && LiveCount() > 1) yield return null;
            if (!started) yield break;
            // The same figure as RevealClearBatch, worked again after the wait because kills land
            // while the coroutine waits.
            int remaining = TotalSlimes - killCount - LiveCount();
            int batch = Mathf.Clamp(remaining, 0, ClearBatchMax);
            // A batch of zero means the remaining cull is already alive. Yield a frame and check
            // again rather than spin inside this frame.
            if (batch <= 0) { yield return null; continue; }
            Vector3 portalPos = ClearPortalPosition();
            wm?.OpenVfxPortalAt(portalPos, 3f, MergeWatchMin);
            for (int i = 0; i < batch && spawnedCount < MaxSpawns; i++)
            {
                Vector2 off = Random.insideUnitCircle * 1.5f;
                Spawn(chaseTree: false, portalPos + new Vector3(off.x, 0f, off.y), showPortal: false);
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.5f);
        }
        // dripCo is cleared only when the loop ends on its own. End() stops the coroutine and
        // clears the handle itself.
        dripCo = null;
    }

    /// <summary>A portal spot beyond the player on the side away from the tree, kept clear
    /// of the tree and inside the arena.</summary>
    Vector3 ClearPortalPosition()
    {
        Vector3 tree = TreePosition();
        Vector3 player = PlayerPosition();
        Vector3 away = player - tree;
        away.y = 0f;
        // When the player stands on the tree there is no away direction, so a fixed ground-plane
        // vector stands in. Normalize below would otherwise yield zero.
        if (away.sqrMagnitude < 1f) away = new Vector3(1f, 0f, 0.3f);
        away.Normalize();
        Vector3 pos = player + away * PortalSpawnDist;
        pos.y = 0f;
        Vector3 fromTree = pos - tree;
        fromTree.y = 0f;
        // A spot closer than PortalTreeClear to the tree is pushed out along the tree→spot line.
        // If the spot sits exactly on the tree it uses the away direction. The clamp that follows
        // can still pull it back inside that radius near the arena edge.
        if (fromTree.magnitude < PortalTreeClear)
            pos = tree + (fromTree.sqrMagnitude < 0.01f ? away : fromTree.normalized) * PortalTreeClear;
        pos.x = Mathf.Clamp(pos.x, -ArenaClamp, ArenaClamp);
        pos.z = Mathf.Clamp(pos.z, -ArenaClamp, ArenaClamp);
        return pos;
    }

    public void NotifyPotionUsed()
    {
        if (!started || potionUsed) return;
        potionUsed = true;
        potionUsedAt = Time.unscaledTime;
    }

    /// <summary>True once a potion has been used AND its minimum on-screen linger has played out.</summary>
    public bool PotionLessonDone => potionUsed && Time.unscaledTime >= potionUsedAt + PotionDrinkLinger;

    /// <summary>True while the drink beat runs, so the HUD pulses the potion slot.</summary>
    public static bool PotionPulseActive => Instance != null && Instance.started && Instance.drinkLessonActive;

    public void EndDrinkLesson() => drinkLessonActive = false;

    /// <summary>The dodge lesson's reveal: the blade is put away and a slime steps out
    /// while the camera frames it.</summary>
    public void BeginDodgeReveal()
    {
        SetAttackLocked(true);
        SpawnDodgeSlime();
        if (dodgeSlime != null) IsometricCameraFollow.Instance?.FocusOn(dodgeSlime.transform, FocusSeconds);
    }

    void SpawnDodgeSlime()
    {
        Vector3 tree = TreePosition();
        // The dodge slime appears east of the tree, past the trunk edge, on the player's row.
        // Example: with the tree at x = 0, the slime lands at x = 8 + 8 = 16.
        Vector3 pos = new Vector3(tree.x + TreeTrunkEdge + DodgeSpawnDist, 0f, PlayerPosition().z);
        pos.x = Mathf.Clamp(pos.x, -ArenaClamp, ArenaClamp);
        pos.z = Mathf.Clamp(pos.z, -ArenaClamp, ArenaClamp);
        Spawn(chaseTree: false, pos);
        dodgeSlime = currentEnemy;
        if (dodgeSlime != null)
        {
            // Dodge slimes are left out of the cull, so killing them in practice never counts
            // toward TotalSlimes.
            noCullSlimes.Add(dodgeSlime);
            StartCoroutine(EmergeForward(dodgeSlime, PlayerPosition()));
        }
    }

    public void BeginDodgeLesson()
    {
        dodgeCount = 0;
        dodgeHitCd = 0f;
        drillLastHp = PlayerHealth.Local != null ? PlayerHealth.Local.GetCurrentHealth() : 0f;
        // The grant decision is made at the start of the lesson. That way StatXpSuppressed and
        // EndDodgeLesson agree about the EVA grant for the whole lesson.
        evaLessonReal = LessonGrantReal("eva", 1);
        dodgeLessonActive = true;
        ReleaseRevealCamera();
        // The marks count up to 3, matching DodgeTeachCount.
        TutorialDodgeMarks.Get().Show(DodgeTeachCount);
        if (dodgeCo == null) dodgeCo = StartCoroutine(KeepDodgeTarget());
    }

    public void EndDodgeLesson()
    {
        dodgeLessonActive = false;
        SetAttackLocked(false);
        TutorialDodgeMarks.Instance?.CompleteAndHide();
        // A real grant is only recorded against its cap. A fallback shows the level on the card
        // and leaves the real stat untouched.
        if (evaLessonReal)
        {
            TutorialState.NoteGrant("eva");
            return;
        }
        PlayerStats.Instance?.GrantTutorialDisplayLevel(StatEVA); // card shows [1] even without a real grant
    }

    /// <summary>Called when the player slips a lunge during the dodge lesson.</summary>
    public void NotifyDodge()
    {
        if (!started || !dodgeLessonActive) return;
        dodgeCount++;
        TutorialDodgeMarks.Instance?.SetCount(dodgeCount);
    }

    public bool DodgeLessonDone => dodgeCount >= DodgeTeachCount;
    public bool DodgeSlimeDead => dodgeSlime == null || !dodgeSlime.IsAlive();
    public Transform DodgeSlimeTransform => dodgeSlime != null ? dodgeSlime.transform : null;

    /// <summary>Keeps one slime on screen for the whole lesson: the moment it dies, a new
    /// one steps out, so the player is never left with nothing to dodge.</summary>
    IEnumerator KeepDodgeTarget()
    {
        while (started && dodgeLessonActive && !DodgeLessonDone)
        {
            // A slime that died or was destroyed is replaced within about 0.5 s. The loop stops
            // once three dodges are counted.
            if (dodgeSlime == null || !dodgeSlime.IsAlive())
                SpawnDodgeSlime();
            yield return new WaitForSeconds(0.5f);
        }
        dodgeCo = null;
    }

    int LiveCount()
    {
        // Destroyed slimes compare equal to null in Unity. Slimes removed without a death event
        // are pruned here before counting.
        for (int i = live.Count - 1; i >= 0; i--)
            if (live[i] == null) live.RemoveAt(i);
        return live.Count;
    }

    // ---------- Final fight ----------
    public void RevealFinalFight()
    {
        if (wm == null) return;
        Vector3 portalPos = ClearPortalPosition();
        if (clearAnchor == null)
        {
            clearAnchor = new GameObject("TutClearAnchor").transform;
            clearAnchor.SetParent(transform);
        }
        clearAnchor.position = portalPos;
        IsometricCameraFollow.Instance?.FocusOn(clearAnchor, FocusSeconds);
        wm.OpenVfxPortalAt(portalPos, 3f, MergeWatchMin);
        // Two slimes appear during the reveal. FinalFightDrip brings out the rest, one every 0.6
        // s, up to FinalFightCount.
        for (int i = 0; i < 2; i++)
            SpawnFinalSlime(portalPos);
    }

    public void StartFinalFight()
    {
        ReleaseRevealCamera();
        if (finalCo == null) finalCo = StartCoroutine(FinalFightDrip());
    }

    IEnumerator FinalFightDrip()
    {
        while (started && finalFightSpawned < FinalFightCount)
        {
            yield return new WaitForSeconds(0.6f);
            // Later slimes come from the portal the reveal placed, not a new spot picked near the
            // player.
            Vector3 portalPos = clearAnchor != null ? clearAnchor.position : ClearPortalPosition();
            wm?.OpenVfxPortalAt(portalPos, 3f, MergeWatchMin);
            SpawnFinalSlime(portalPos);
        }
        finalCo = null;
    }

    void SpawnFinalSlime(Vector3 portalPos)
    {
        // A slime is counted only once Spawn produced one. A failed spawn lets the drip try again
        // on its next pass.
        if (finalFightSpawned >= FinalFightCount || spawnedCount >= MaxSpawns) return;
        Vector2 off = Random.insideUnitCircle * 1.5f;
        Spawn(chaseTree: false, portalPos + new Vector3(off.x, 0f, off.y), showPortal: false);
        if (currentEnemy == null) return;
        finalFightSpawned++;
        finalFightSlimes.Add(currentEnemy);
        noCullSlimes.Add(currentEnemy);
        StartCoroutine(EmergeForward(currentEnemy, PlayerPosition()));
    }

    public bool FinalFightDone
    {
        get
        {
            // The fight is not won until every final slime has spawned. Killing the early ones
            // before the drip ends does not complete it.
            if (finalFightSpawned < FinalFightCount) return false;
            finalFightSlimes.RemoveWhere(s => s == null || !s.IsAlive());
            return finalFightSlimes.Count == 0;
        }
    }

    // ---------- Deliberate level-up ----------
    public void BeginDeliberateLevelUp()
    {
        AttackSlotManager.Instance?.ShowTutorialAttackChoice(
            new[] { AttackType.Lightning, AttackType.Gravity, AttackType.Light });
        levelUpPickPending = true;
    }

    public void GrantDeliberateLevel()
    {
        ExperienceSystem.Instance?.GrantTutorialLevel();
        DamageNumbers.SpawnStatUp(PlayerPosition() + Vector3.up * 1.5f, "LEVEL UP!");
    }

    public bool DeliberateLevelUpDone =>
        levelUpPickPending && (LevelUpUI.Instance == null || !LevelUpUI.Instance.IsShowing);

    // ---------- Portal home ----------
    public void ShowPortalHome()
    {
        // The portal shows at most once per run, so the extract handler is subscribed only once.
        if (portalShown) return;
        portalShown = true;
        var portal = BossPortal.Instance;
        if (portal != null)
        {
            // The portals open as a boss wave, with wave 1 used when there is no WaveManager.
            int wave = wm != null ? wm.CurrentWave : 1;
            portal.ShowPortals(wave, extractOnly: true);
            portal.OnPlayerExtract += OnExtract;
            portalSubscribed = true;
        }
    }

    void OnExtract() => extracted = true;

    void UnsubscribePortal()
    {
        if (portalSubscribed && BossPortal.Instance != null)
            BossPortal.Instance.OnPlayerExtract -= OnExtract;
        portalSubscribed = false;
    }

    // ---------- End ----------
    public void End()
    {
        // The run can end from Update or from the extract step. The started flag makes a second
        // call do nothing.
        if (!started) return;
        started = false;
        if (dripCo != null) { StopCoroutine(dripCo); dripCo = null; }
        if (dodgeCo != null) { StopCoroutine(dodgeCo); dodgeCo = null; }
        if (finalCo != null) { StopCoroutine(finalCo); finalCo = null; }
        dodgeLessonActive = false;
        TutorialDodgeMarks.Instance?.Hide();
        TutorialMoveArrows.Instance?.Hide();
        HideTreePathLine();
        // The focus is released before the anchors are destroyed, so the camera never holds a
        // destroyed transform.
        IsometricCameraFollow.Instance?.ReleaseFocus(); // focus targets die with the run
        if (pathAnchor != null) { Destroy(pathAnchor.gameObject); pathAnchor = null; }
        UnsubscribePortal();
        Destroy(gameObject);
    }

    static Vector3 PlayerPosition()
    {
        if (PlayerController3D.Instance != null) return PlayerController3D.Instance.transform.position;
        if (PlayerHealth.Local != null) return PlayerHealth.Local.transform.position;
        return Vector3.zero;
    }

    static Vector3 TreePosition()
    {
        return TreeHealth.Instance != null ? TreeHealth.Instance.transform.position : Vector3.zero;
    }

    static int StatLevel(int idx) =>
        PlayerStats.Instance != null ? PlayerStats.Instance.statXPLevel[idx] : 0;

    // ---------- Hold-to-move lesson ----------
    public void ShowMoveArrow(TutorialMoveArrows.Dir dir)
    {
        TutorialMoveArrows.Get().Show(dir);
        // An animated finger drags the indicated way.
        TutorialSwipeHint.Get().Show(SwipeDirOf(dir));
    }

    static Vector2 SwipeDirOf(TutorialMoveArrows.Dir d)
    {
        switch (d)
        {
            case TutorialMoveArrows.Dir.Left: return Vector2.left;
            case TutorialMoveArrows.Dir.Right: return Vector2.right;
            case TutorialMoveArrows.Dir.Up: return Vector2.up;
            default: return Vector2.down;
        }
    }

    /// <summary>True once the indicated arrow has been filled by the player's push.</summary>
    public bool MoveArrowFilled => TutorialMoveArrows.Instance != null
                                   && TutorialMoveArrows.Instance.Filled;

    public void HideMoveArrows()
    {
        TutorialMoveArrows.Instance?.Hide();
        TutorialSwipeHint.Instance?.Hide();
    }

    public void GrantSpeedLevel()
    {
        // Speed has a cap of 4 real grants, one per move step in this chapter. Past the cap the
        // card only shows the level.
        if (LessonGrantReal("spd", 4))
        {
            TutorialState.NoteGrant("spd");
            PlayerStats.Instance?.GrantTutorialStatLevel(StatSPD);
            return;
        }
        PlayerStats.Instance?.GrantTutorialDisplayLevel(StatSPD);
    }

    /// <summary>A slime steps out southeast of the player, heading for them, while the
    /// camera frames it.</summary>
    public void SpawnRevealSlimeSE()
    {
        Vector3 player = PlayerPosition();
        Vector3 dir = new Vector3(1f, 0f, -1f).normalized;
        Vector3 pos = player + dir * RevealSpawnDist;
        pos.x = Mathf.Clamp(pos.x, -ArenaClamp, ArenaClamp);
        pos.z = Mathf.Clamp(pos.z, -ArenaClamp, ArenaClamp);
        Spawn(chaseTree: false, pos);
        punchSlime = currentEnemy;
        if (punchSlime != null)
        {
            StartCoroutine(EmergeForward(punchSlime, PlayerPosition()));
            IsometricCameraFollow.Instance?.FocusOn(punchSlime.transform, FocusSeconds);
        }
    }

    public void ReleaseRevealCamera() => IsometricCameraFollow.Instance?.ReleaseFocus();

    /// <summary>The camera frames the nearest crate.</summary>
    public void FocusOnBox()
    {
        var box = NearestBoxTransform;
        if (box != null) IsometricCameraFollow.Instance?.FocusOn(box, FocusSeconds);
    }

    public void RevealPortalHome()
    {
        ShowPortalHome();
        var portal = BossPortal.Instance;
        Transform t = portal != null ? portal.ExtractPortalTransform : null;
        if (t != null) IsometricCameraFollow.Instance?.FocusOn(t, FocusSeconds);
    }

    // ---------- Punch lesson ----------
    public void BeginPunchLesson()
    {
        strLessonReal = LessonGrantReal("str", 1);
        // With a real grant only STR may gain XP in the fight. Without one the lock allows no stat
        // at all.
        if (strLessonReal) SetStatLock(true, StatSTR);
        else SetStatLock(true, -1);
        punchStrBaseline = StatLevel(StatSTR);
        punchLessonStarted = true;
    }

    public bool PunchSlimeDead => punchLessonStarted && (punchSlime == null || !punchSlime.IsAlive());

    /// <summary>Makes sure the strength card reads at least one level after the fight.</summary>
    public void FinishPunchLesson()
    {
        if (strLessonReal)
        {
            TutorialState.NoteGrant("str");
            // A level is granted only if the fight itself gave no STR level, so a real STR gain is
            // never doubled.
            if (StatLevel(StatSTR) <= punchStrBaseline)
                PlayerStats.Instance?.GrantTutorialStatLevel(StatSTR);
        }
        else
        {
            PlayerStats.Instance?.GrantTutorialDisplayLevel(StatSTR);
        }
    }

    public void EnterFreeFighting() => SetStatLock(false);

    /// <summary>True once the defend slime has been wounded or killed.</summary>
    public bool DefendSlimeEngaged
    {
        get
        {
            // A slime that is dead or destroyed also counts as engaged, so the defend step cannot
            // hang.
            if (defendSlime == null || !defendSlime.IsAlive()) return true; // already killed → engaged
            // Any damage below full health counts. The 0.999 margin allows for float rounding at
            // full health.
            return defendSlime.GetHealthPercentage() < 0.999f;
        }
    }

    /// <summary>One breakable crate a few metres from the player; it drops a potion when struck.</summary>
    public void SpawnTutorialBox()
    {
        Vector3 player = PlayerPosition();
        // The crate is placed 6 m toward -z and lifted 0.5 m so the unit cube sits on the ground.
        Vector3 pos = player + new Vector3(0f, 0f, -1f) * BoxSpawnDist;
        pos.x = Mathf.Clamp(pos.x, -ArenaClamp, ArenaClamp);
        pos.z = Mathf.Clamp(pos.z, -ArenaClamp, ArenaClamp);

        var crate = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        crate.name = "DestructibleObject";
        crate.transform.position = pos + Vector3.up * 0.5f;
        crate.transform.localScale = Vector3.one;
        var d = crate.AddComponent<DestructibleObject>();
        d.MakeTutorialPotionBox();
        // The crate is cached so NearestBoxTransform returns it without a scene search. Once the
        // crate is destroyed, the cache reads as null and a fresh search runs.
        cachedBox = crate.transform;
    }

    // ---------- Getting hit ----------
    /// <summary>The get-hit lesson's reveal: a chaser lands right of the player, the camera
    /// frames it, and the blade is held back so the player can't swat it.</summary>
    public void BeginGetHitReveal()
    {
        SetAttackLocked(true);
        Vector3 player = PlayerPosition();
        Vector3 far = player + new Vector3(1f, 0f, 0f) * GetHitSpawnDist;
        far.x = Mathf.Clamp(far.x, -ArenaClamp, ArenaClamp);
        far.z = Mathf.Clamp(far.z, -ArenaClamp, ArenaClamp);
        Spawn(chaseTree: false, far);
        punchSlime = currentEnemy;
        if (punchSlime != null)
        {
            StartCoroutine(EmergeForward(punchSlime, PlayerPosition()));
            IsometricCameraFollow.Instance?.FocusOn(punchSlime.transform, FocusSeconds);
        }
    }

    /// <summary>Arms GetHitReady's watchers only now, so the beat can't complete on a stale baseline.</summary>
    public void BeginGetHitChase()
    {
        // The baseline HP is taken when the chase starts, not during the reveal. Damage before
        // this point therefore can't complete the beat.
        getHitTimer = GetHitMaxWait;
        getHitBaselineHp = PlayerHealth.Local != null ? PlayerHealth.Local.GetCurrentHealth() : 0f;
        sureHitActive = true;
        ReleaseRevealCamera();
    }

    /// <summary>True while the get-hit beat waits for its hit.</summary>
    public static bool SureHitActive => Instance != null && Instance.started && Instance.sureHitActive;

    /// <summary>True once the player has been hit during the chase window (or the window
    /// timed out / the slime was removed early).</summary>
    public bool GetHitReady
    {
        get
        {
            if (!started) return false;
            // GetHitReady turns true on a hit, when the timer runs out or when the slime is gone,
            // so the step always moves on.
            if (getHitTimer <= 0f) return true;                         // window elapsed
            if (punchSlime == null || !punchSlime.IsAlive()) return true; // slime got removed
            var hp = PlayerHealth.Local;
            // A drop of more than 0.25 below the baseline counts as the hit.
            return hp != null && hp.GetCurrentHealth() < getHitBaselineHp - 0.25f;
        }
    }

    /// <summary>The slime that just hit the player is shoved away, sideways toward
    /// whichever side lies farther from the tree.</summary>
    public void ShoveSlimeBack()
    {
        SetMovementLocked(false);
        sureHitActive = false;
        // Health is forced low here so the drink lesson that follows always has something to heal.
        PlayerHealth.Local?.TutorialSetLowHealth(PotionStageHealthFrac); // "you're hurt" for the potion stage
        if (punchSlime != null)
        {
            Vector3 player = PlayerPosition();
            Vector3 awayFromPlayer = punchSlime.transform.position - player;
            awayFromPlayer.y = 0f;
            // A slime standing on the player has no away direction, so it is sent backward
            // instead.
            if (awayFromPlayer.sqrMagnitude < 0.01f) awayFromPlayer = Vector3.back;
            awayFromPlayer.Normalize();
            // Crossing up with the horizontal away vector gives a horizontal perpendicular, since
            // away has y = 0.
            Vector3 perp = Vector3.Cross(Vector3.up, awayFromPlayer).normalized; // ground-plane left/right of the foe
            Vector3 sideA = perp, sideB = -perp;                                 // two sidesteps, perpendicular to the player→foe line
            Vector3 tree = TreePosition();
            // Both candidates are measured from where the slime would land after a full ShoveDist.
            // dA >= dB prefers sideA on a tie.
            float dA = (punchSlime.transform.position + sideA * ShoveDist - tree).sqrMagnitude;
            float dB = (punchSlime.transform.position + sideB * ShoveDist - tree).sqrMagnitude;
            // Side weight 0.8 and away weight 0.6 form a 3-4-5 triangle, so the sum already has
            // length 1. The result leans about 53° toward the side that ends farther from the
            // tree.
            Vector3 dir = (((dA >= dB) ? sideA : sideB) * 0.8f + awayFromPlayer * 0.6f).normalized;
            StartCoroutine(ShovePush(punchSlime, dir));
        }
    }

    IEnumerator ShovePush(BaseEnemyAI slime, Vector3 dir)
    {
        float t = 0f;
        while (t < ShoveDur && slime != null && slime.IsAlive())
        {
            float step = Time.unscaledDeltaTime;
            t += step;
            // Through the enemy's push path, so the shove collides instead of ghosting through.
            slime.TryPush(dir * (ShoveDist / ShoveDur) * step);
            yield return null;
        }
    }

    // ---------- Drink lesson ----------
    /// <summary>Open the drink beat and make sure the player has a potion in their bag.</summary>
    public void BeginDrinkLesson()
    {
        // potionUsed is cleared so a potion drunk earlier does not finish this lesson before it
        // starts.
        potionUsed = false;
        EnsurePotionInBag();
        drinkLessonActive = true;
    }

    /// <summary>Bring the blade back and start the punch lesson.</summary>
    public void BeginArmAndFight()
    {
        SetAttackLocked(false);
        playerDamageBlocked = false;
        BeginPunchLesson();
    }

    /// <summary>While true the potion pickups ignore the player.</summary>
    public static bool PotionPickupBlocked => Instance != null && Instance.started && Instance.potionHoldActive;

    public void BeginDropLinger() => dropLingerStart = -1f; // assigned once the line is on screen

    public bool DropLingerDone
    {
        get
        {
            if (dropLingerStart < 0f)
            {
                // Keep re-arming until the line is actually on screen.
                var mgr = TutorialManager.Instance;
                // The clock starts only on a frame where the line is held, or where no manager
                // exists. Until then the 2 s linger does not run.
                if (mgr == null || mgr.LineHeld) dropLingerStart = Time.time;
                return false;
            }
            return Time.time - dropLingerStart >= DropLingerSeconds;
        }
    }

    public void EndPotionHold() { potionHoldActive = false; SetMovementLocked(false); }

    /// <summary>Arm the grab beat and reset the nearest-potion cache.</summary>
    public void BeginPotionGrab() { potionGrabGrace = PotionGrabGrace; cachedPotionPickup = null; }
    /// <summary>
    /// The grace period lets the crate's potion appear before the check runs. After that, the grab
    /// is done once no potion pickup remains anywhere in the scene.
    /// </summary>
    public bool PotionGrabDone => potionGrabGrace <= 0f && NearestPotionTransform == null;

    /// <summary>The nearest potion pickup in the scene, cached while it stays active.</summary>
    public Transform NearestPotionTransform
    {
        get
        {
            // A pooled or collected pickup goes inactive rather than null, so inactive cached
            // pickups are dropped as well.
            if (cachedPotionPickup != null && !cachedPotionPickup.gameObject.activeInHierarchy)
                cachedPotionPickup = null;
            if (cachedPotionPickup != null) return cachedPotionPickup;
            var pickups = FindObjectsByType<PotionPickup>(FindObjectsSortMode.None);
            Vector3 player = PlayerPosition();
            Transform best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < pickups.Length; i++)
            {
                if (pickups[i] == null) continue;
                float sqr = (pickups[i].transform.position - player).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = pickups[i].transform; }
            }
            cachedPotionPickup = best;
            return best;
        }
    }

    bool BagHasPotion()
    {
        var inv = InventoryManager.Instance;
        if (inv == null) return false;
        int n = inv.GetMaxBagSlots();
        for (int i = 0; i < n; i++)
        {
            var t = inv.GetBagSlotType(i);
            if ((t == ShopItemType.HealthPotion || t == ShopItemType.HiPotion
                 || t == ShopItemType.SuperPotion) && inv.GetBagSlotCount(i) > 0)
                return true;
        }
        return false;
    }

    void EnsurePotionInBag()
    {
        if (!BagHasPotion()) InventoryManager.Instance?.AddItem(ShopItemType.HealthPotion);
    }

    public void SetAutoCollectSuppressed(bool on) => autoCollectSuppressed = on;

    public void SetTapCollectActive(bool on) => tapCollectActive = on;

    /// <summary>The crate broke: hold the player still and the potion pickup back for the drop beat.</summary>
    public void NotifyBoxBroken()
    {
        if (!started) return; // a late break after End() must not re-arm
        boxesBroken++;
        // Only the first break holds the player and the potion. Further crates only add to the
        // count.
        if (boxesBroken == 1)
        {
            SetMovementLocked(true);
            potionHoldActive = true;
        }
    }

    public bool BoxBroken => boxesBroken > 0;
    public bool TapLessonDone => tapCollected >= TapTeachCount
                                 || (tapCollected >= 1 && MonsterCore.ActiveCoins.Count == 0 && XPOrb.ActiveOrbs.Count == 0);

    /// <summary>The nearest live crate in the scene (cached while it stays alive).</summary>
    public Transform NearestBoxTransform
    {
        get
        {
            // The cache returns even a crate that has already broken, as long as its object still
            // exists.
            if (cachedBox != null) return cachedBox;
            var boxes = FindObjectsByType<DestructibleObject>(FindObjectsSortMode.None);
            Vector3 player = PlayerPosition();
            Transform best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < boxes.Length; i++)
            {
                if (boxes[i] == null || !boxes[i].IsAlive) continue;
                float sqr = (boxes[i].transform.position - player).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = boxes[i].transform; }
            }
            cachedBox = best;
            return best;
        }
    }

    /// <summary>While the tap lesson runs: a tap on loot sends the guide over to grab it.</summary>
    void HandleTapCollect()
    {
        if (!TryGetTap(out Vector2 screenPos)) return;
        var guide = TutorialGuideOrb.Instance;
        // Taps are ignored while the guide is still fetching, so one fetch finishes before the
        // next begins.
        if (guide != null && guide.IsFetching) return; // already out on the last grab
        var cam = Camera.main;
        if (cam == null) return;
        Ray ray = cam.ScreenPointToRay(screenPos);
        // The tap is projected onto a plane at pickup height, not onto colliders. The ground point
        // then lines up with where the loot appears in the isometric view.
        float y = 0.3f; // project the tap onto a horizontal plane at core/orb height
        var ground = new Plane(Vector3.up, new Vector3(0f, y, 0f));
        if (!ground.Raycast(ray, out float enter)) return;
        Vector3 hit = ray.GetPoint(enter);

        if (!HasLootNear(hit)) return;                       // tapped empty ground — ignore

        if (guide != null) guide.FetchTo(hit + Vector3.up * y, () => CollectLootNear(hit));
        else CollectLootNear(hit); // no guide instance — just grab instantly
    }

    /// <summary>Gamepad: no tap to choose the target, so loot near the player is fetched.</summary>
    void HandleGamepadProximityCollect()
    {
        var guide = TutorialGuideOrb.Instance;
        if (guide != null && guide.IsFetching) return;
        Vector3 player = PlayerPosition();
        if (!HasLootNear(player)) return;
        if (guide != null) guide.FetchTo(player + Vector3.up * 0.3f, () => CollectLootNear(player));
        else CollectLootNear(player);
    }

    bool HasLootNear(Vector3 worldPoint)
    {
        // Only colliders on the Pickups layer are checked. Trigger colliders are included because
        // pickups may use triggers.
        int mask = LayerMask.GetMask("Pickups");
        // tapBuf holds 16 entries and is shared by both queries. Any further overlaps in one query
        // are not seen.
        int n = Physics.OverlapSphereNonAlloc(worldPoint, TapWorldRadius, tapBuf, mask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            var c = tapBuf[i];
            if (c == null) continue;
            if (c.GetComponentInParent<MonsterCore>() != null) return true;
            if (c.GetComponentInParent<XPOrb>() != null) return true;
            if (c.GetComponentInParent<EnemySamplePickup>() != null) return true;
        }
        return false;
    }

    /// <summary>Collect whatever's within tap radius of a world point. Called once the guide arrives.</summary>
    void CollectLootNear(Vector3 worldPoint)
    {
        int mask = LayerMask.GetMask("Pickups");
        int n = Physics.OverlapSphereNonAlloc(worldPoint, TapWorldRadius, tapBuf, mask, QueryTriggerInteraction.Collide);
        bool any = false;
        for (int i = 0; i < n; i++)
        {
            var c = tapBuf[i];
            if (c == null) continue;
            var core = c.GetComponentInParent<MonsterCore>();
            if (core != null) { core.CollectByTap(); any = true; continue; }
            var orb = c.GetComponentInParent<XPOrb>();
            if (orb != null) { orb.CollectByTap(); any = true; continue; }
            var sample = c.GetComponentInParent<EnemySamplePickup>();
            if (sample != null) { sample.CollectByTap(); any = true; continue; }
        }
        // One tap counts once, however many pickups it collects.
        if (any) tapCollected++;
    }

    /// <summary>Read a tap/click anywhere on screen this frame (mouse OR touch).</summary>
    static bool TryGetTap(out Vector2 pos)
    {
        pos = Vector2.zero;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            // A mouse press takes priority. Touch is only read when no mouse click happened this
            // frame.
            pos = mouse.position.ReadValue();
            return true;
        }
        // Mobile: a fresh touch-began is the tap.
        var touches = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;
        for (int i = 0; i < touches.Count; i++)
        {
            if (touches[i].phase == UnityEngine.InputSystem.TouchPhase.Began)
            {
                pos = touches[i].screenPosition;
                return true;
            }
        }
        return false;
    }

    // ---------- Merge lesson ----------
    /// <summary>The anchor the camera holds on during the merge demo.</summary>
    public Transform MergeFocusTransform => pathAnchor;

    public void BeginMergeDemo()
    {
        SetMovementLocked(true);
        SetAttackLocked(true);
        Vector3 player = PlayerPosition();
        // The demo uses the punch slime's death spot if it lies within 6 m of the player, since 36
        // is 6 squared. Otherwise it uses a spot about 2.1 m diagonally from the player.
        Vector3 center = (hasMergeCenter && (mergeDemoCenter - player).sqrMagnitude <= 36f)
            ? mergeDemoCenter
            : player + new Vector3(1.5f, 0f, 1.5f);
        center.x = Mathf.Clamp(center.x, -ArenaClamp, ArenaClamp);
        center.z = Mathf.Clamp(center.z, -ArenaClamp, ArenaClamp);
        SpawnMergeDemoCluster(center);
        // The camera holds on the cluster.
        if (pathAnchor == null)
        {
            pathAnchor = new GameObject("TutFocusAnchor").transform; // reused for the merge focus
            pathAnchor.SetParent(transform);
        }
        pathAnchor.position = center + Vector3.up * 0.5f;
        IsometricCameraFollow.Instance?.FocusOn(pathAnchor, FocusSeconds, new Vector3(0f, 7f, -5f));
        mergeDemoStart = Time.time;
        // The coin count is taken after the cluster spawns, so the cluster's own coins are part of
        // the baseline that a merge must drop below.
        mergeDemoBaseline = MonsterCore.ActiveCoins.Count;
    }

    public void EndMergeDemo()
    {
        SetMovementLocked(false);
        SetAttackLocked(false);
        IsometricCameraFollow.Instance?.ReleaseFocus();
    }

    /// <summary>Done once the minimum watch time has passed AND real merging has been
    /// observed — the live coin count dropping below the baseline.</summary>
    public bool MergeDemoDone
    {
        get
        {
            float elapsed = Time.time - mergeDemoStart;
            // After 6 s the demo ends even if no merge was seen. Before 2.5 s it never ends.
            if (elapsed > MergeWatchMax) return true; // safety: move on rather than hang
            return elapsed > MergeWatchMin && MonsterCore.ActiveCoins.Count < mergeDemoBaseline;
        }
    }

    /// <summary>A tight gold-core cluster plus a few orbs, spawned via the pool so they're
    /// the real pickups.</summary>
    void SpawnMergeDemoCluster(Vector3 center)
    {
        SpawnCoreAt(center, 6);
        for (int i = 0; i < 6; i++)
        {
            // Six cores are spread evenly 1.1 m around a central core worth 6. Four orbs sit 0.8 m
            // out, offset by half a step so they fall between the cores.
            float a = (i / 6f) * Mathf.PI * 2f;
            SpawnCoreAt(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.1f, Random.Range(2, 5));
        }
        for (int i = 0; i < 4; i++)
        {
            float a = (i + 0.5f) / 4f * Mathf.PI * 2f;
            SpawnOrbAt(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.8f, Random.Range(6, 12));
        }
    }

    void SpawnCoreAt(Vector3 pos, int value)
    {
        if (PoolManager.Instance == null) return;
        var pooled = PoolManager.Instance.GetMonsterCore();
        if (pooled == null) return;
        // A pooled object is reset before SetActive, so it never enables with stale position or
        // value.
        pooled.GetComponent<MonsterCore>().ReinitFromPool(pos, value);
        pooled.SetActive(true);
    }

    void SpawnOrbAt(Vector3 pos, int value)
    {
        if (PoolManager.Instance == null) return;
        var pooled = PoolManager.Instance.GetXPOrb();
        if (pooled == null) return;
        pooled.GetComponent<XPOrb>().ReinitFromPool(pos, value);
        pooled.SetActive(true);
    }

    // ---------- Save-the-tree lesson ----------
    /// <summary>Spawn an attacker on the far (west) side of the tree, level with the player,
    /// and paint its route to the tree.</summary>
    public void SpawnTreeAttackerFarSide()
    {
        Vector3 tree = TreePosition();
        Vector3 player = PlayerPosition();
        // The slime is placed 24 m west of the tree on the player's row, which makes a long walk
        // to the trunk.
        Vector3 farOfTree = new Vector3(tree.x - DefendSpawnDist, 0f, player.z);
        farOfTree.x = Mathf.Clamp(farOfTree.x, -ArenaClamp, ArenaClamp);
        farOfTree.z = Mathf.Clamp(farOfTree.z, -ArenaClamp, ArenaClamp);
        Spawn(chaseTree: true, farOfTree);
        defendSlime = currentEnemy;

        if (defendSlime != null)
        {
            StartCoroutine(EmergeForward(defendSlime, TreePosition()));
            ShowTreePathLine();
        }
    }

    /// <summary>Paint a faint strip along the slime→tree route so the player sees where the
    /// slime is going before they have to act.</summary>
    void ShowTreePathLine()
    {
        if (pathStrip == null)
        {
            pathStrip = UIHelper.CreatePrimitive(PrimitiveType.Cube);
            pathStrip.name = "TutThrallPath";
            pathStrip.transform.SetParent(transform);
            var pathCol = pathStrip.GetComponent<Collider>();
            // The colliders are removed so the strip and marker never block movement or catch
            // taps.
            if (pathCol != null) Destroy(pathCol);
            MaterialHelper.SetBaseColor(pathStrip.GetComponent<Renderer>(), new Color(1f, 0.15f, 0.1f, 0.35f));
            pathArrow = UIHelper.CreatePrimitive(PrimitiveType.Cube);
            pathArrow.name = "TutThrallPathArrow";
            pathArrow.transform.SetParent(transform);
            var arrowCol = pathArrow.GetComponent<Collider>();
            if (arrowCol != null) Destroy(arrowCol);
            pathArrowRend = pathArrow.GetComponent<Renderer>();
        }

        pathStrip.SetActive(true);
        pathArrow.SetActive(true);
        pathArrowCycle = 0f;
        UpdateTreePathLine();
    }

    void UpdateTreePathLine()
    {
        if (pathStrip == null || !pathStrip.activeSelf) return;
        // Gone once the slime is dead or has been engaged.
        if (defendSlime == null || !defendSlime.IsAlive() || DefendSlimeEngaged)
        {
            HideTreePathLine();
            return;
        }

        Vector3 slimePos = defendSlime.transform.position; slimePos.y = 0f;
        Vector3 treeFull = TreePosition(); treeFull.y = 0f;
        Vector3 fullDelta = treeFull - slimePos;
        // Hide once the slime is near the trunk so the line stops competing with the fight.
        if (fullDelta.magnitude <= TreeTrunkEdge + 0.5f) { HideTreePathLine(); return; }

        // Stop short at the trunk's edge so the line never paints through the tree.
        Vector3 tree = treeFull - fullDelta.normalized * TreeTrunkEdge;
        Vector3 toTree = tree - slimePos;
        Vector3 dir = toTree.normalized;
        float length = Vector3.Distance(slimePos, tree);

        pathStrip.transform.position = (slimePos + tree) * 0.5f + Vector3.up * 0.05f;
        pathStrip.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        pathStrip.transform.localScale = new Vector3(PathStripWidth, 0.02f, length);

        // The marker glides from the slime to the trunk edge and starts over.
        pathArrowCycle += Time.unscaledDeltaTime * 0.5f; // one lap every ~2s
        // The cycle stays in [0,1) and sets the marker's fraction along the strip.
        if (pathArrowCycle > 1f) pathArrowCycle -= 1f;
        Vector3 arrowPos = slimePos + dir * (length * pathArrowCycle);
        arrowPos.y = 0.07f;
        pathArrow.transform.position = arrowPos;
        pathArrow.transform.rotation = pathStrip.transform.rotation;
        // Fade in and out across the lap instead of popping back to the start.
        float fadeT = pathArrowCycle < 0.1f ? pathArrowCycle / 0.1f
                    : pathArrowCycle > 0.85f ? (1f - pathArrowCycle) / 0.15f : 0.7f;
        if (pathArrowRend != null) MaterialHelper.SetBaseColor(pathArrowRend,
            new Color(1f, 0.3f, 0.1f, fadeT * 0.8f));
        float pulse = 1f + Mathf.Sin(pathArrowCycle * Mathf.PI) * 0.3f;
        pathArrow.transform.localScale = new Vector3(PathStripWidth, 0.06f, PathStripWidth * pulse);
    }

    void HideTreePathLine()
    {
        if (pathStrip != null) pathStrip.SetActive(false);
        if (pathArrow != null) pathArrow.SetActive(false);
    }

    /// <summary>The camera holds the point midway between the tree and the defend slime.</summary>
    public void FocusTreePath()
    {
        Vector3 tree = TreePosition();
        Vector3 slime = defendSlime != null ? defendSlime.transform.position : tree;
        Vector3 mid = (tree + slime) * 0.5f;
        if (pathAnchor == null)
        {
            pathAnchor = new GameObject("TutFocusAnchor").transform;
            pathAnchor.SetParent(transform);
        }
        pathAnchor.position = mid;
        IsometricCameraFollow.Instance?.FocusOn(pathAnchor, FocusSeconds);
    }

    public bool DefendSlimeDead => defendSlime == null || !defendSlime.IsAlive();

    // ---------- Heal lesson: stand in the light-ring, the tree heals ----------
    public void BeginHealLesson()
    {
        healBaseline = TreeHealth.Instance != null ? TreeHealth.Instance.GetCurrentHealth() : 0f;
    }

    /// <summary>True once the tree is back to full or has healed by the lesson's amount.</summary>
    public bool HealLessonDone
    {
        get
        {
            var tree = TreeHealth.Instance;
            if (tree == null) return true;
            // The lesson ends at full health or after a 40 HP gain. A tree that was already full
            // ends the lesson at once.
            return tree.GetHealthPercentage() >= 0.999f || tree.GetCurrentHealth() >= healBaseline + HealTeachAmount;
        }
    }

    // ---------- Steps ----------
    /// <summary>A paused line that points at a world subject, after running its reveal action.</summary>
    static TutorialStep Reveal(string id, System.Action show, System.Func<Transform> subject, float offY, params string[] lines)
    {
        TutorialStep step = TutorialStep.Say(id, lines);
        step.onEnter = show;
        step.target = TutorialStep.TargetKind.World;
        step.worldTarget = subject;
        step.worldOffset = Vector3.up * offY;
        // A reveal always pauses the game. The walk-outs and camera focus therefore rely on
        // unscaled time.
        return step.PlayBeat().PauseGame();
    }

    static TutorialStep MakeQuickMoveStep(System.Func<TutorialRunController> C, string id, TutorialMoveArrows.Dir dir, string line)
    {
        TutorialStep step = TutorialStep.DoAction(id, () => C() != null && C().MoveArrowFilled, new[] { line });
        step.onEnter = () => C()?.ShowMoveArrow(dir);
        step.onComplete = () => C()?.GrantSpeedLevel();
        step.PlayBeat().RestAt(0.5f, 0.84f);
        return step;
    }

    public static List<TutorialStep> BuildSteps()
    {
        var steps = new List<TutorialStep>();
        // Steps are built before the run exists, so each callback looks up Instance when it runs
        // and tolerates null.
        System.Func<TutorialRunController> C = () => Instance;
        System.Func<Transform> playerTransform = () =>
            PlayerController3D.Instance != null ? PlayerController3D.Instance.transform : null;
        System.Func<Transform> portalTransform = () =>
            BossPortal.Instance != null ? BossPortal.Instance.ExtractPortalTransform : null;

        steps.Add(TutorialStep.Say("act2_intro", new[]
        {
            "Alright, this is the grove. Out here it's you against the waves.",
            "Stay close and I'll teach you to move and fight, one thing at a time."
        }).PlayBeat());

        // Moving.
        string downLine = Application.isMobilePlatform
            ? "Let's move. Hold your thumb on the move half of the screen and SLIDE it DOWN, filling the arrow."
            : "Let's move. Hold S to walk DOWN and fill the arrow. WASD moves you.";
        string[] downLines = Application.isMobilePlatform
            ? new[] { downLine, "Your thumb's a stick, it steers from wherever you press." }
            : new[] { downLine };
        TutorialStep moveDown = TutorialStep.DoAction("act2_move_down", () => C() != null && C().MoveArrowFilled, downLines);
        moveDown.onEnter = () =>
        {
            C()?.SetMovementLocked(false);
            C()?.ShowMoveArrow(TutorialMoveArrows.Dir.Down);
        };
        moveDown.onComplete = () => C()?.GrantSpeedLevel();
        steps.Add(moveDown.PlayBeat().RestAt(0.5f, 0.84f));
        steps.Add(MakeQuickMoveStep(C, "act2_move_left", TutorialMoveArrows.Dir.Left, "Now LEFT."));
        steps.Add(MakeQuickMoveStep(C, "act2_move_right", TutorialMoveArrows.Dir.Right, "Now RIGHT."));
        TutorialStep moveUp = MakeQuickMoveStep(C, "act2_move_up", TutorialMoveArrows.Dir.Up, "And UP.");
        // The built-in speed grant is kept and chained so the last move step also grants a level
        // before the arrows hide.
        System.Action upDone = moveUp.onComplete;
        moveUp.onComplete = () =>
        {
            upDone?.Invoke();
            C()?.HideMoveArrows();
        };
        // The last move step rests higher on screen than the other move steps.
        moveUp.RestAt(0.5f, 0.18f);
        steps.Add(moveUp);

        TutorialStep spdBar = TutorialStep.Say("act2_spd_bar", new[]
        {
            "Each move sped you up. See those golden SPEED levels? They stick, for good, right here.",
            "What you do out here grows you, run after run."
        });
        spdBar.target = TutorialStep.TargetKind.Anchor;
        spdBar.anchorKey = "RunStatsBar";
        steps.Add(spdBar.PauseGame().RestAt(0.5f, 0.84f));

        // The crate and its potion.
        steps.Add(Reveal("act2_crate_reveal",
            () =>
            {
                C()?.SpawnTutorialBox();
                C()?.FocusOnBox();
            },
            () => C()?.NearestBoxTransform, 1f,
            "Ooh, a supply crate. Break it open, there's usually something good inside."));

        TutorialStep crate = TutorialStep.DoAction("act2_crate", () => C() != null && C().BoxBroken, new[]
        {
            "Get close and swing: the RIGHT side of the screen is your blade, tap there,",
            "press Space, or your controller's button. Smash it open."
        });
        crate.onEnter = () =>
        {
            C()?.SetAttackLocked(false);
            C()?.ReleaseRevealCamera();
        };
        crate.target = TutorialStep.TargetKind.World;
        crate.worldTarget = () => C()?.NearestBoxTransform;
        crate.worldOffset = Vector3.up * 1f;
        steps.Add(crate.PlayBeat().RestAt(0.5f, 0.84f));

        TutorialStep crateDrop = TutorialStep.DoAction("act2_crate_drop", () => C() != null && C().DropLingerDone, new[]
        {
            "It dropped a POTION. Walk over it to grab it, you'll want it soon."
        });
        crateDrop.onEnter = () => C()?.BeginDropLinger();
        crateDrop.onComplete = () => C()?.EndPotionHold();
        crateDrop.target = TutorialStep.TargetKind.World;
        crateDrop.worldTarget = () => C()?.NearestPotionTransform;
        crateDrop.worldOffset = Vector3.up * 1f;
        steps.Add(crateDrop.PlayBeat().RestAt(0.5f, 0.84f));

        TutorialStep crateGrab = TutorialStep.DoAction("act2_crate_grab", () => C() != null && C().PotionGrabDone, new[]
        {
            "Go on, take it."
        });
        crateGrab.onEnter = () => C()?.BeginPotionGrab();
        crateGrab.target = TutorialStep.TargetKind.World;
        crateGrab.worldTarget = () => C()?.NearestPotionTransform;
        crateGrab.worldOffset = Vector3.up * 1f;
        steps.Add(crateGrab.PlayBeat().RestAt(0.5f, 0.84f));

        // Getting hit.
        steps.Add(Reveal("act2_slime_hit_reveal",
            () => C()?.BeginGetHitReveal(),
            () => C()?.CurrentEnemyTransform, 1.5f,
            "Here comes a slime, and it's after YOU.",
            "I've tucked your blade away for a sec. You can't fall here, so just feel what it's like to get hit."));

        TutorialStep slimeHit = TutorialStep.DoAction("act2_slime_hit", () => C() != null && C().GetHitReady, new[]
        {
            "Hold still and let it hit you once, so you know what danger feels like."
        });
        slimeHit.onEnter = () =>
        {
            C()?.BeginGetHitChase();
            // Movement is locked so the player holds still and the slime can land its hit.
            // ShoveSlimeBack unlocks it.
            C()?.SetMovementLocked(true);
        };
        slimeHit.target = TutorialStep.TargetKind.World;
        slimeHit.worldTarget = () => C()?.CurrentEnemyTransform;
        slimeHit.worldOffset = Vector3.up * 1.5f;
        steps.Add(slimeHit.PlayBeat().RestAt(0.5f, 0.84f));

        TutorialStep shove = TutorialStep.Say("act2_shove", new[]
        {
            "Whoa, back off! There, I shoved it away for you.",
            "You took a hit though. Let me show you how to patch up."
        });
        shove.onEnter = () => C()?.ShoveSlimeBack();
        shove.target = TutorialStep.TargetKind.World;
        shove.worldTarget = () => C()?.CurrentEnemyTransform;
        shove.worldOffset = Vector3.up * 1.5f;
        steps.Add(shove.PlayBeat().PauseGame());

        // Drinking.
        string drinkLine = Application.isMobilePlatform
            ? "Press and HOLD the potion in your bag, keep holding till it drinks, and heal up."
            : "Press F to drink your potion, or press and HOLD its slot, or your pad's item button.";
        TutorialStep drink = TutorialStep.DoAction("act2_drink", () => C() != null && C().PotionLessonDone, new[] { drinkLine });
        drink.onEnter = () => C()?.BeginDrinkLesson();
        drink.onComplete = () => C()?.EndDrinkLesson();
        drink.target = TutorialStep.TargetKind.Anchor;
        drink.anchorKey = "RunBagPotionSlot";
        steps.Add(drink.PlayBeat().PauseGame());

        // Fighting.
        TutorialStep arm = TutorialStep.Say("act2_arm", new[]
        {
            "Blade's back, and up close to an enemy you'll now swing on your own.",
            "Get near and it swings for you, or swing by hand like I showed you."
        });
        arm.onEnter = () => C()?.BeginArmAndFight();
        arm.target = TutorialStep.TargetKind.World;
        arm.worldTarget = () => C()?.CurrentEnemyTransform;
        arm.worldOffset = Vector3.up * 1.5f;
        steps.Add(arm.PlayBeat().PauseGame().RestAt(0.5f, 0.84f));

        TutorialStep slimeFight = TutorialStep.DoAction("act2_slime_fight", () => C() != null && C().PunchSlimeDead, new[]
        {
            "Now cut that slime down. Feel your STRENGTH build with every hit."
        });
        slimeFight.onComplete = () => C()?.FinishPunchLesson();
        slimeFight.target = TutorialStep.TargetKind.World;
        slimeFight.worldTarget = () => C()?.CurrentEnemyTransform;
        steps.Add(slimeFight.PlayBeat().RestAt(0.5f, 0.82f));

        TutorialStep strPop = TutorialStep.Say("act2_str_pop", new[]
        {
            "Down it goes, and your STRENGTH went up. Fighting makes you hit harder."
        });
        strPop.target = TutorialStep.TargetKind.World;
        strPop.worldTarget = playerTransform;
        strPop.worldOffset = Vector3.up * 3f;
        steps.Add(strPop.PlayBeat().PauseGame());

        TutorialStep strBar = TutorialStep.Say("act2_str_bar", new[]
        {
            "Everything you do grows a strength you keep for good. Watch these bars climb as you fight."
        });
        strBar.target = TutorialStep.TargetKind.Anchor;
        strBar.anchorKey = "RunStatsBar";
        steps.Add(strBar.PauseGame().RestAt(0.5f, 0.84f));

        TutorialStep knockback = TutorialStep.Say("act2_knockback", new[]
        {
            "One more trick, a finishing blow sends enemies FLYING, and they can bowl over others in the way.",
            "Some weapons and cards hit even harder. Okay, fight however you like."
        });
        // The stat lock lifts only after the knockback line. Until then the STR lock from the
        // punch lesson stays in force.
        knockback.onComplete = () => C()?.EnterFreeFighting();
        steps.Add(knockback.PlayBeat().PauseGame().RestAt(0.5f, 0.62f));

        // Merging and collecting.
        TutorialStep mergeDemo = TutorialStep.DoAction("act2_merge_demo", () => C() != null && C().MergeDemoDone, new[]
        {
            "Watch, loot left alone slides together and MERGES.",
            "The more it combines, the more core and experience you get."
        });
        mergeDemo.onEnter = () => C()?.BeginMergeDemo();
        mergeDemo.onComplete = () => C()?.EndMergeDemo();
        mergeDemo.target = TutorialStep.TargetKind.World;
        mergeDemo.worldOffset = Vector3.up * 0.5f;
        mergeDemo.worldTarget = () => C()?.MergeFocusTransform;
        steps.Add(mergeDemo.PlayBeat().RestAt(0.5f, 0.84f));

        string collectLine = GameInputManager.Instance != null && GameInputManager.Instance.GamepadPresent
            ? "Now gather the cores and orbs, walk onto each one and I'll scoop it up for you."
            : "Now TAP the cores and orbs, and I'll flit over and grab each one for you.";
        TutorialStep collect = TutorialStep.DoAction("act2_collect", () => C() != null && C().TapLessonDone, new[] { collectLine });
        collect.onEnter = () => C()?.SetTapCollectActive(true);
        collect.onComplete = () =>
        {
            C()?.SetTapCollectActive(false);
            // Auto-collect resumes when the tap lesson ends, as the next line tells the player.
            C()?.SetAutoCollectSuppressed(false);
        };
        collect.target = TutorialStep.TargetKind.World;
        collect.worldTarget = playerTransform;
        collect.worldOffset = Vector3.up * 2.5f;
        steps.Add(collect.PlayBeat().RestAt(0.5f, 0.84f));

        steps.Add(TutorialStep.Say("act2_autopickup", new[]
        {
            "Nice. From here on loot just comes to you, get near it and it's yours."
        }).PlayBeat().RestAt(0.5f, 0.84f));

        // Defending the tree.
        TutorialStep defendReveal = TutorialStep.Say("act2_defend_reveal", new[]
        {
            "Now a slime's lumbering in from the west, heading for the Great Tree, see it moving toward it?",
            "Cut it off before it reaches the Tree."
        });
        defendReveal.onEnter = () =>
        {
            C()?.SpawnTreeAttackerFarSide();
            C()?.FocusTreePath();
        };
        defendReveal.onComplete = () => C()?.ReleaseRevealCamera();
        defendReveal.target = TutorialStep.TargetKind.World;
        defendReveal.worldOffset = Vector3.up * 1.5f;
        defendReveal.worldTarget = () => C()?.CurrentEnemyTransform;
        steps.Add(defendReveal.PlayBeat().PauseGame().RestAt(0.5f, 0.16f));

        TutorialStep defendWatch = TutorialStep.DoAction("act2_defend_watch", () => C() != null && C().DefendSlimeEngaged, new[]
        {
            "Cut it off, get in its path and STRIKE it before it reaches the Tree's roots."
        });
        // The tree may take damage from the watch step on. The fight step closes the window, or it
        // closes itself after 100 HP of loss.
        defendWatch.onEnter = () => C()?.OpenTreeDamageWindow();
        defendWatch.target = TutorialStep.TargetKind.World;
        defendWatch.worldTarget = () => C()?.CurrentEnemyTransform;
        steps.Add(defendWatch.PlayBeat().RestAt(0.5f, 0.16f));

        TutorialStep defendAggro = TutorialStep.Say("act2_defend_aggro", new[]
        {
            "See, now it turns on YOU. That's AGGRO, you've got its attention.",
            "Some enemies ignore you until you hit them. Now it's chasing you, not the Tree."
        });
        defendAggro.target = TutorialStep.TargetKind.World;
        defendAggro.worldTarget = () => C()?.CurrentEnemyTransform;
        defendAggro.worldOffset = Vector3.up * 1.5f;
        steps.Add(defendAggro.PlayBeat().PauseGame().RestAt(0.5f, 0.16f));

        TutorialStep defendFight = TutorialStep.DoAction("act2_defend_fight", () => C() != null && C().DefendSlimeDead, new[]
        {
            "Lead it away from the Tree, then cut it down before it drains the Tree's health."
        });
        defendFight.onComplete = () => C()?.CloseTreeDamageWindow();
        defendFight.target = TutorialStep.TargetKind.World;
        defendFight.worldTarget = () => C()?.CurrentEnemyTransform;
        steps.Add(defendFight.PlayBeat().RestAt(0.5f, 0.16f));

        TutorialStep healTree = TutorialStep.DoAction("act2_heal_tree", () => C() != null && C().HealLessonDone, new[]
        {
            "Now step into the Tree's light, that glowing ring around it, and STAY.",
            "Standing there heals the Great Tree. Watch its health climb."
        });
        healTree.onEnter = () =>
        {
            C()?.OpenTreeHealWindow();
            C()?.BeginHealLesson();
        };
        healTree.onComplete = () => C()?.CloseTreeHealWindow();
        healTree.target = TutorialStep.TargetKind.World;
        healTree.worldOffset = Vector3.up * 3f;
        healTree.worldTarget = () => TreeHealth.Instance != null ? TreeHealth.Instance.transform : null;
        steps.Add(healTree.PlayBeat().RestAt(0.5f, 0.16f));

        // Dodging.
        steps.Add(Reveal("act2_dodge_reveal",
            () => C()?.BeginDodgeReveal(),
            () => C()?.DodgeSlimeTransform, 1.5f,
            "Footwork time. I've tucked your blade away and softened its hits, this one's just practice.",
            "When a yellow \"!\" flashes over it, push AWAY to slip the lunge."));

        TutorialStep dodgeEva = TutorialStep.DoAction("act2_dodge_eva", () => C() != null && C().DodgeLessonDone, new[]
        {
            "Dodge three lunges clean, watch for the \"!\". If it catches you, the count starts over."
        });
        dodgeEva.onEnter = () => C()?.BeginDodgeLesson();
        dodgeEva.onComplete = () => C()?.EndDodgeLesson();
        dodgeEva.target = TutorialStep.TargetKind.World;
        dodgeEva.worldTarget = () => C()?.DodgeSlimeTransform;
        steps.Add(dodgeEva.PlayBeat().RestAt(0.5f, 0.18f));

        steps.Add(TutorialStep.Say("act2_eva", new[]
        {
            "EVASION went up! Every clean dodge sharpens it, read your enemies and you'll take fewer hits."
        }).PlayBeat().PauseGame());

        TutorialStep dodgeKill = TutorialStep.DoAction("act2_dodge_kill", () => C() != null && C().DodgeSlimeDead, new[]
        {
            "Blade's back, now finish it off."
        });
        dodgeKill.target = TutorialStep.TargetKind.World;
        dodgeKill.worldTarget = () => C()?.DodgeSlimeTransform;
        steps.Add(dodgeKill.PlayBeat());

        // Clearing the rest.
        TutorialStep clearReveal = TutorialStep.Say("act2_clear_reveal", new[]
        {
            "More coming through a portal, the same way you'll leave. Watch them show up."
        });
        clearReveal.onEnter = () => C()?.RevealClearBatch();
        clearReveal.onComplete = () => C()?.ReleaseRevealCamera();
        clearReveal.target = TutorialStep.TargetKind.World;
        clearReveal.worldTarget = () => C()?.ClearFocusTransform;
        clearReveal.worldOffset = Vector3.up * 1.5f;
        steps.Add(clearReveal.PlayBeat().PauseGame().RestAt(0.5f, 0.84f));

        TutorialStep clear = TutorialStep.DoAction("act2_clear", () => C() != null && C().AllKilled, new[]
        {
            "Now clear the rest, cut down every slime."
        });
        clear.onEnter = () => C()?.StartClearTheRest();
        clear.target = TutorialStep.TargetKind.World;
        clear.worldTarget = () => C()?.ClearFocusTransform;
        clear.worldOffset = Vector3.up * 1.5f;
        steps.Add(clear.PlayBeat().RestAt(0.5f, 0.84f));

        // Level-up and powers.
        TutorialStep levelUpIntro = TutorialStep.Say("act2_levelup_intro", new[]
        {
            "That's the cull done. And hey, you just hit LEVEL 2.",
            "A new level means a choice of POWERS: Lightning, Gravity, Light. Pick one to make it yours."
        });
        levelUpIntro.onEnter = () => C()?.GrantDeliberateLevel();
        steps.Add(levelUpIntro.PlayBeat().PauseGame().RestAt(0.5f, 0.62f));

        TutorialStep levelUpPick = TutorialStep.DoAction("act2_levelup_pick", () => C() != null && C().DeliberateLevelUpDone,
            System.Array.Empty<string>());
        levelUpPick.onEnter = () => C()?.BeginDeliberateLevelUp();
        steps.Add(levelUpPick.PlayBeat().HidePet());

        // Final fight.
        TutorialStep finalReveal = TutorialStep.Say("act2_final_reveal", new[]
        {
            "Here comes one more pack, they're not done yet!",
            "Take them out with your new power."
        });
        finalReveal.onEnter = () => C()?.RevealFinalFight();
        finalReveal.target = TutorialStep.TargetKind.World;
        finalReveal.worldTarget = () => C()?.ClearFocusTransform;
        finalReveal.worldOffset = Vector3.up * 1.5f;
        steps.Add(finalReveal.PlayBeat().PauseGame().RestAt(0.5f, 0.84f));

        TutorialStep finalFight = TutorialStep.DoAction("act2_final_fight", () => C() != null && C().FinalFightDone, new[]
        {
            "Let it rip, cut them ALL down!"
        });
        finalFight.onEnter = () => C()?.StartFinalFight();
        finalFight.target = TutorialStep.TargetKind.World;
        finalFight.worldTarget = () => C()?.CurrentEnemyTransform;
        steps.Add(finalFight.PlayBeat().RestAt(0.5f, 0.84f));

        steps.Add(TutorialStep.Say("act2_wave_rhythm", new[]
        {
            "Out here the waves never stop, and every fifth one sends a BOSS.",
            "You'll take one on when you're ready, not today. For now, here's your way home."
        }).PlayBeat());

        // Extracting.
        steps.Add(Reveal("act2_extract_reveal",
            () => C()?.RevealPortalHome(),
            portalTransform, 1.5f,
            "There, a portal home. That's your way OUT, with everything you've earned."));

        TutorialStep extract = TutorialStep.DoAction("act2_extract", () => C() != null && C().Extracted, new[]
        {
            "Step into it to EXTRACT. Your cores and the cull only count once you walk out."
        });
        extract.onEnter = () => C()?.ReleaseRevealCamera();
        extract.target = TutorialStep.TargetKind.World;
        extract.worldTarget = portalTransform;
        extract.onComplete = () => C()?.End();
        steps.Add(extract.PlayBeat());

        // Every step is flagged as part of a run before the list is handed back.
        foreach (TutorialStep step in steps)
            step.inRun = true;
        return steps;
    }
}
