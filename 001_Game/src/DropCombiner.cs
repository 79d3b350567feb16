/*
 * Periodically gathers active XP orbs, then monster cores, and fuses nearby drops into one drop
 * that holds their summed value. Update starts a scan cycle at most once per configured interval,
 * and only when no cycle is running and loot is active. Each pass sorts combinable drops into
 * stationary roots and loose drops, binds each loose drop to the nearest root whose reach covers
 * it, and absorbs them. It then clusters whatever remains by distance and merges the clusters that
 * are old enough. The reusable buffers and pooled claim lists are shared by both passes, and
 * chainActive keeps a second cycle from touching them while one is running.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Combiner scan: loose drops bind to the nearest stationary root within its pull reach
/// and are absorbed into it. Drops left over afterwards merge by proximity clusters.
/// XP orbs and monster cores run in one chain and share the same vibrate + suction timings.
/// </summary>
public class DropCombiner : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake. Later copies destroy only their own component, not their GameObject.
    /// </summary>
    public static DropCombiner Instance { get; private set; }
    /// <summary>
    /// Time.time when the last scan was allowed through the interval check. It starts at 0, so the
    /// first scan waits until Time.time reaches one interval.
    /// </summary>
    private float lastScanTime;
    /// <summary>
    /// True from the start of DoScanCycle until both passes and all their merges finish. Update
    /// returns early while it is set.
    /// </summary>
    private bool chainActive;

    /// <summary>
    /// Scratch buffers are cleared at the start of each pass and reused to avoid per-scan
    /// allocation. The constructor capacities are only initial sizes.
    /// </summary>
    private readonly List<XPOrb> xpAllBuf = new List<XPOrb>(256);
    private readonly List<XPOrb> xpStationaryBuf = new List<XPOrb>(32);
    private readonly List<XPOrb> xpLooseBuf = new List<XPOrb>(256);
    /// <summary>
    /// Index-aligned with xpStationaryBuf: entry i is the squared pull reach of stationary root i.
    /// </summary>
    private readonly List<float> xpPullReachSq = new List<float>(64);
    private readonly List<float> corePullReachSq = new List<float>(64);
    private readonly List<XPOrb> xpMergeBuf = new List<XPOrb>(256);
    /// <summary>
    /// Handles of the coroutines started in the current phase. The pass yields on each one in turn,
    /// then clears the list.
    /// </summary>
    private readonly List<Coroutine> xpRunning = new List<Coroutine>(64);
    private readonly List<Coroutine> coreRunning = new List<Coroutine>(64);
    private readonly List<MonsterCore> coreMergeBuf = new List<MonsterCore>(256);
    private readonly List<MonsterCore> coreAllBuf = new List<MonsterCore>(256);
    private readonly List<MonsterCore> coreStationaryBuf = new List<MonsterCore>(32);
    private readonly List<MonsterCore> coreLooseBuf = new List<MonsterCore>(256);
    /// <summary>
    /// Maps a stationary root to the loose drops bound to it in the current pass. Its lists are
    /// rented from xpClaimListPool.
    /// </summary>
    private readonly Dictionary<XPOrb, List<XPOrb>> xpClaimMap = new Dictionary<XPOrb, List<XPOrb>>();
    private readonly Dictionary<MonsterCore, List<MonsterCore>> coreClaimMap = new Dictionary<MonsterCore, List<MonsterCore>>();
    /// <summary>
    /// Emptied claim lists kept for reuse by RentClaimList.
    /// </summary>
    private readonly Stack<List<XPOrb>> xpClaimListPool = new Stack<List<XPOrb>>();
    private readonly Stack<List<MonsterCore>> coreClaimListPool = new Stack<List<MonsterCore>>();

    /// <summary>
    /// Takes a pooled list if one is available, otherwise makes a new one with capacity 8. Lists go
    /// back to the pool only through RecycleXPClaimMap.
    /// </summary>
    private List<XPOrb> RentClaimList()
    {
        return xpClaimListPool.Count > 0 ? xpClaimListPool.Pop() : new List<XPOrb>(8);
    }

    private List<MonsterCore> RentCoreClaimList()
    {
        return coreClaimListPool.Count > 0 ? coreClaimListPool.Pop() : new List<MonsterCore>(8);
    }

    /// <summary>
    /// Clears every claim list, returns it to the pool and empties the map. It runs at the start of
    /// the next binding step, so a pass's lists stay filled until then.
    /// </summary>
    private void RecycleXPClaimMap()
    {
        foreach (KeyValuePair<XPOrb, List<XPOrb>> kv in xpClaimMap)
        {
            kv.Value.Clear();
            xpClaimListPool.Push(kv.Value);
        }

        xpClaimMap.Clear();
    }

    private void RecycleCoreClaimMap()
    {
        foreach (KeyValuePair<MonsterCore, List<MonsterCore>> kv in coreClaimMap)
        {
            kv.Value.Clear();
            coreClaimListPool.Push(kv.Value);
        }

        coreClaimMap.Clear();
    }

    /// <summary>
    /// Keeps a single instance: the first component to wake claims Instance.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(this);
        }
    }

    /// <summary>
    /// Gating order: skip while a cycle runs, throttle by interval, then skip if the pool reports
    /// no loot. Example: with interval 1.0, lastScanTime 5.0 and Time.time 5.6, 0.6 &lt; 1 and
    /// nothing happens.
    /// </summary>
    void Update()
    {
        if (chainActive) return;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float step = cfg != null ? cfg.combineScanInterval : 1.0f;
        if (Time.time - lastScanTime < step) return;
        // The timestamp is updated before the loot check, so a check that finds no loot still uses
        // up the interval.
        lastScanTime = Time.time;

        // With no PoolManager instance this check is skipped and the scan runs.
        if (PoolManager.Instance != null && !PoolManager.Instance.AnyLootActive)
            return;

        StartCoroutine(DoScanCycle());
    }

    /// <summary>
    /// Reads the tuning values once per cycle, with fallback defaults when no config exists. The
    /// combine radius is squared so that later distance tests can compare sqrMagnitude without a
    /// square root (radius 8 gives 64).
    /// </summary>
    private IEnumerator DoScanCycle()
    {
        chainActive = true;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float vibrateDur = cfg != null ? cfg.combineVibrateDuration : 0.4f;
        float suckDur = cfg != null ? cfg.combineSuctionDuration : 0.3f;
        float radius = cfg != null ? cfg.combineRadius : 8f;
        float clusterRadiusSq = radius * radius;
        float delaySeconds = cfg != null ? cfg.combineDelaySeconds : 3f;
        int countThreshold = cfg != null ? cfg.combineCountThreshold : 30;

        // Yielding on the started coroutine waits until the whole XP pass, merges included, has
        // finished before the core pass begins.
        yield return StartCoroutine(RunDropTypeScan_XP(clusterRadiusSq, delaySeconds, countThreshold, vibrateDur, suckDur));
        yield return StartCoroutine(RunDropTypeScan_Core(clusterRadiusSq, delaySeconds, countThreshold, vibrateDur, suckDur));

        // Cleared only after both passes, so Update cannot start an overlapping cycle.
        chainActive = false;
    }

    // ─── XP: stationary root + bind + cluster leftovers ─────

    private IEnumerator RunDropTypeScan_XP(float clusterRadiusSq, float delaySeconds, int countThreshold, float vibrateDur, float suckDur)
    {
        // All three buffers are cleared first, because they still hold the previous pass's drops.
        xpAllBuf.Clear();
        xpStationaryBuf.Clear();
        xpLooseBuf.Clear();

        List<XPOrb> src = XPOrb.ActiveOrbs;
        for (int i = 0; i < src.Count; i++)
        {
            XPOrb orb = src[i];
            // Keeps only drops that are non-null by Unity's test, active and enabled, and report
            // themselves combinable.
            if (orb != null && orb.isActiveAndEnabled && orb.IsCombinable())
                xpAllBuf.Add(orb);
        }

        for (int i = 0; i < xpAllBuf.Count; i++)
        {
            XPOrb o = xpAllBuf[i];
            if (o.IsStationary)
                xpStationaryBuf.Add(o);
            else
                xpLooseBuf.Add(o);
        }

        // Each root's reach comes from the base attract radius and the root's concentration level
        // through CombineReach. It is stored squared: a reach of 10 becomes 100, so a drop 9 units
        // away (81) is inside.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float baseReach = cfg != null ? cfg.combineStationaryAttractRadius : 8f;
        xpPullReachSq.Clear();
        for (int si = 0; si < xpStationaryBuf.Count; si++)
        {
            float reach = cfg != null
                ? cfg.CombineReach(baseReach, xpStationaryBuf[si].GetConcentrationLevel())
                : baseReach;
            xpPullReachSq.Add(reach * reach);
        }

        // Binding needs at least one root and one loose drop. Otherwise every drop goes straight
        // to clustering.
        if (xpStationaryBuf.Count > 0 && xpLooseBuf.Count > 0)
        {
            RecycleXPClaimMap();

            // Walks backwards because RemoveAt(li) shifts later elements down. Indices not yet
            // visited therefore stay valid.
            for (int li = xpLooseBuf.Count - 1; li >= 0; li--)
            {
                XPOrb drop = xpLooseBuf[li];
                if (drop == null || !drop.IsCombinable()) continue;

                Vector3 dp = drop.transform.position;
                XPOrb best = null;
                float bestD = float.MaxValue;

                // Picks the nearest root strictly inside its own reach, and a tie keeps the
                // earlier root. Example: root A at d² 36 with reach² 64 and root B at d² 25 with
                // reach² 16 give B excluded, so A wins.
                for (int ri = 0; ri < xpStationaryBuf.Count; ri++)
                {
                    XPOrb root = xpStationaryBuf[ri];
                    if (root == null || !root.IsCombinable()) continue;
                    float d = (dp - root.transform.position).sqrMagnitude;
                    if (d >= xpPullReachSq[ri]) continue;
                    if (d < bestD)
                    {
                        bestD = d;
                        best = root;
                    }
                }

                // A drop outside every root's reach stays in xpLooseBuf and takes part in
                // clustering.
                if (best == null) continue;

                if (!xpClaimMap.TryGetValue(best, out List<XPOrb> list))
                {
                    list = RentClaimList();
                    xpClaimMap[best] = list;
                }
                list.Add(drop);
                // A bound drop is removed from the loose buffer so it cannot also join a cluster
                // this pass.
                xpLooseBuf.RemoveAt(li);
            }

            // One absorb coroutine is started per root, and all run at the same time. The root is
            // checked again because it may have become uncombinable.
            foreach (KeyValuePair<XPOrb, List<XPOrb>> kv in xpClaimMap)
            {
                if (kv.Key != null && kv.Key.IsCombinable() && kv.Value.Count > 0)
                    xpRunning.Add(StartCoroutine(ExecuteXPStationaryAbsorb(kv.Key, kv.Value, vibrateDur, suckDur)));
            }

            // The pass resumes only after every absorb coroutine has completed.
            for (int i = 0; i < xpRunning.Count; i++)
                yield return xpRunning[i];
            xpRunning.Clear();
        }

        // The merge pool is the leftover loose drops followed by all stationary roots, including
        // roots that just grew by absorbing.
        xpMergeBuf.Clear();
        for (int i = 0; i < xpLooseBuf.Count; i++) xpMergeBuf.Add(xpLooseBuf[i]);
        for (int i = 0; i < xpStationaryBuf.Count; i++) xpMergeBuf.Add(xpStationaryBuf[i]);

        if (xpMergeBuf.Count < 2) yield break;

        // The pool size is taken before any merge. At or above the threshold (default 30),
        // clusters merge whatever their age.
        bool forcedMode = xpMergeBuf.Count >= countThreshold;
        float now = Time.time;
        // Each combinable drop is tried as a cluster centre. StartCoroutine runs a merge up to its
        // first yield at once, so that merge's drops are already marked reserved when the loop
        // moves to the next candidate.
        for (int i = 0; i < xpMergeBuf.Count; i++)
        {
            XPOrb root = xpMergeBuf[i];
            if (root == null || !root.IsCombinable()) continue;

            List<XPOrb> cluster = BuildXPCluster(root, xpMergeBuf, clusterRadiusSq);
            if (cluster.Count < 2) continue;

            // A cluster qualifies if any member is older than the delay. Example: delay 3, now 10,
            // spawn time 6.5 gives 3.5 > 3, so it is mature.
            bool anyMature = false;
            for (int k = 0; k < cluster.Count; k++)
            {
                if (cluster[k] == null) continue;
                if (now - cluster[k].GetSpawnTime() > delaySeconds) { anyMature = true; break; }
            }

            if (anyMature || forcedMode)
                xpRunning.Add(StartCoroutine(ExecuteXPClusterMerge(cluster, vibrateDur, suckDur)));
        }

        for (int i = 0; i < xpRunning.Count; i++)
            yield return xpRunning[i];
        xpRunning.Clear();
    }

    /// <summary>
    /// Pulls one stationary root's claimed drops into it. Only the absorbed drops vibrate.
    /// Reservation, vibration, suction, summing and despawn happen in that order.
    /// </summary>
    private IEnumerator ExecuteXPStationaryAbsorb(XPOrb root, List<XPOrb> absorbed, float vibrateDur, float suckDur)
    {
        if (root == null || absorbed == null || absorbed.Count == 0) yield break;

        root.SetReservedForCombiner(true);
        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].SetReservedForCombiner(true);
        }

        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].StartVibrating(vibrateDur);
        }

        // Start positions are read after the wait, so the suction starts from wherever each drop
        // is at that moment.
        yield return new WaitForSeconds(vibrateDur);

        List<Vector3> startPos = new List<Vector3>(absorbed.Count);
        for (int i = 0; i < absorbed.Count; i++)
        {
            XPOrb o = absorbed[i];
            if (o == null)
            {
                // Vector3.zero keeps startPos index-aligned with absorbed, which the lerp loop
                // relies on.
                startPos.Add(Vector3.zero);
                continue;
            }
            startPos.Add(o.transform.position);
            o.SetInCombinerSuction(true);
        }

        // The target is captured once. If the root moves during suction, the drops do not follow
        // it.
        Vector3 targetPos = root.transform.position;
        float t = 0f;
        // Quadratic ease-out: eased = 1 − (1 − n)², so n 0.5 gives 0.75. Clamp01 makes the last
        // frame land exactly on the target. If suckDur is 0 or less, the loop never runs.
        while (t < suckDur)
        {
            t += Time.deltaTime;
            float n = Mathf.Clamp01(t / suckDur);
            float eased = 1f - (1f - n) * (1f - n);

            for (int i = 0; i < absorbed.Count; i++)
            {
                XPOrb orb = absorbed[i];
                if (orb == null) continue;
                orb.transform.position = Vector3.Lerp(startPos[i], targetPos, eased);
            }

            yield return null;
        }

        // The root's own value is the starting sum. Example: root 5 plus drops 3 and 2 gives 10.
        int total = root.GetXPValue();
        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                total += absorbed[i].GetXPValue();
        }

        root.SetXPValue(total);
        root.IncrementMergeCount();
        root.PulseOnGrow();
        // Only the root is released from reservation. Absorbed drops leave through
        // DespawnFromCombiner while still reserved.
        root.SetReservedForCombiner(false);

        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].DespawnFromCombiner();
        }

        if (SFXManager.Instance != null)
            SFXManager.Instance.Play(SFXType.Merge, 0.35f);
    }

    /// <summary>
    /// The cluster root is the member with the highest value. A tie keeps the earlier member, and
    /// cluster[0] is the candidate centre. Example: values [4, 7, 7] pick the second member.
    /// </summary>
    private IEnumerator ExecuteXPClusterMerge(List<XPOrb> cluster, float vibrateDur, float suckDur)
    {
        if (cluster == null || cluster.Count < 2) yield break;

        XPOrb root = cluster[0];
        // If cluster[0] is null, the best value starts at 0, so only a member with a positive
        // value can become root. Otherwise the merge exits.
        int bestVal = root != null ? root.GetXPValue() : 0;
        for (int i = 1; i < cluster.Count; i++)
        {
            XPOrb o = cluster[i];
            if (o == null) continue;
            int v = o.GetXPValue();
            if (v > bestVal) { bestVal = v; root = o; }
        }
        if (root == null) yield break;

        for (int i = 0; i < cluster.Count; i++)
        {
            if (cluster[i] != null)
                cluster[i].SetReservedForCombiner(true);
        }

        // In this XP version every member, root included, vibrates during the wait.
        for (int i = 0; i < cluster.Count; i++)
        {
            if (cluster[i] != null)
                cluster[i].StartVibrating(vibrateDur);
        }

        yield return new WaitForSeconds(vibrateDur);

        Vector3 rootPos = root.transform.position;
        List<XPOrb> absorbed = new List<XPOrb>();
        List<Vector3> startPos = new List<Vector3>();

        for (int i = 0; i < cluster.Count; i++)
        {
            XPOrb orb = cluster[i];
            if (orb == null || orb == root) continue;
            absorbed.Add(orb);
            startPos.Add(orb.transform.position);
            orb.SetInCombinerSuction(true);
        }

        // The root keeps vibrating for the whole suction phase.
        root.StartVibrating(suckDur);

        float t = 0f;
        while (t < suckDur)
        {
            t += Time.deltaTime;
            float n = Mathf.Clamp01(t / suckDur);
            float eased = 1f - (1f - n) * (1f - n);

            for (int i = 0; i < absorbed.Count; i++)
            {
                XPOrb orb = absorbed[i];
                if (orb == null) continue;
                orb.transform.position = Vector3.Lerp(startPos[i], rootPos, eased);
            }

            yield return null;
        }

        // The sum starts at zero and covers the whole cluster, which counts the root exactly once.
        int total = 0;
        for (int i = 0; i < cluster.Count; i++)
        {
            if (cluster[i] != null) total += cluster[i].GetXPValue();
        }

        root.SetXPValue(total);
        root.IncrementMergeCount();
        // Resetting the spawn time makes the merged orb count as fresh for later maturity checks.
        root.SetSpawnTime(Time.time);
        root.PulseOnGrow();
        root.SetReservedForCombiner(false);

        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].DespawnFromCombiner();
        }

        if (SFXManager.Instance != null)
            SFXManager.Instance.Play(SFXType.Merge, 0.35f);
    }

    /// <summary>
    /// Builds a star around root, not a chain. A member must be within the radius of root itself.
    /// Example with radius 8: B at 6 from root joins, but C at 6 from B and 11 from root does not.
    /// A new list is returned on each call.
    /// </summary>
    private List<XPOrb> BuildXPCluster(XPOrb root, List<XPOrb> pool, float radiusSq)
    {
        List<XPOrb> cluster = new List<XPOrb> { root };
        Vector3 rp = root.transform.position;
        for (int i = 0; i < pool.Count; i++)
        {
            XPOrb other = pool[i];
            if (other == null || other == root || !other.IsCombinable()) continue;
            if ((rp - other.transform.position).sqrMagnitude < radiusSq)
                cluster.Add(other);
        }
        return cluster;
    }

    // ─── Core: same structure ───────────────────────────────

    private IEnumerator RunDropTypeScan_Core(float clusterRadiusSq, float delaySeconds, int countThreshold, float vibrateDur, float suckDur)
    {
        coreAllBuf.Clear();
        coreStationaryBuf.Clear();
        coreLooseBuf.Clear();

        // Cores are read from MonsterCore.ActiveCoins, filtered the same way as orbs.
        List<MonsterCore> srcCores = MonsterCore.ActiveCoins;
        for (int i = 0; i < srcCores.Count; i++)
        {
            MonsterCore core = srcCores[i];
            if (core != null && core.isActiveAndEnabled && core.IsCombinable())
                coreAllBuf.Add(core);
        }

        for (int i = 0; i < coreAllBuf.Count; i++)
        {
            MonsterCore o = coreAllBuf[i];
            if (o.IsStationary)
                coreStationaryBuf.Add(o);
            else
                coreLooseBuf.Add(o);
        }

        // Reach is squared per stationary core and kept index-aligned with coreStationaryBuf, as
        // in the XP pass.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float baseReach = cfg != null ? cfg.combineStationaryAttractRadius : 8f;
        corePullReachSq.Clear();
        for (int si = 0; si < coreStationaryBuf.Count; si++)
        {
            float reach = cfg != null
                ? cfg.CombineReach(baseReach, coreStationaryBuf[si].GetConcentrationLevel())
                : baseReach;
            corePullReachSq.Add(reach * reach);
        }

        if (coreStationaryBuf.Count > 0 && coreLooseBuf.Count > 0)
        {
            RecycleCoreClaimMap();

            // Walks backwards for the same RemoveAt reason as the XP binding loop.
            for (int li = coreLooseBuf.Count - 1; li >= 0; li--)
            {
                MonsterCore drop = coreLooseBuf[li];
                if (drop == null || !drop.IsCombinable()) continue;

                Vector3 dp = drop.transform.position;
                MonsterCore best = null;
                float bestD = float.MaxValue;

                for (int ri = 0; ri < coreStationaryBuf.Count; ri++)
                {
                    MonsterCore root = coreStationaryBuf[ri];
                    if (root == null || !root.IsCombinable()) continue;
                    float d = (dp - root.transform.position).sqrMagnitude;
                    if (d >= corePullReachSq[ri]) continue;
                    if (d < bestD)
                    {
                        bestD = d;
                        best = root;
                    }
                }

                if (best == null) continue;

                if (!coreClaimMap.TryGetValue(best, out List<MonsterCore> list))
                {
                    list = RentCoreClaimList();
                    coreClaimMap[best] = list;
                }
                list.Add(drop);
                coreLooseBuf.RemoveAt(li);
            }

            // Absorb coroutines for all claimed cores start together, and the pass waits for every
            // one before clustering.
            foreach (KeyValuePair<MonsterCore, List<MonsterCore>> kv in coreClaimMap)
            {
                if (kv.Key != null && kv.Key.IsCombinable() && kv.Value.Count > 0)
                    coreRunning.Add(StartCoroutine(ExecuteCoreStationaryAbsorb(kv.Key, kv.Value, vibrateDur, suckDur)));
            }

            for (int i = 0; i < coreRunning.Count; i++)
                yield return coreRunning[i];
            coreRunning.Clear();
        }

        coreMergeBuf.Clear();
        for (int i = 0; i < coreLooseBuf.Count; i++) coreMergeBuf.Add(coreLooseBuf[i]);
        for (int i = 0; i < coreStationaryBuf.Count; i++) coreMergeBuf.Add(coreStationaryBuf[i]);

        if (coreMergeBuf.Count < 2) yield break;

        // Forced mode uses the core pool's own count, separate from the XP count.
        bool forcedMode = coreMergeBuf.Count >= countThreshold;
        float now = Time.time;
        for (int i = 0; i < coreMergeBuf.Count; i++)
        {
            MonsterCore root = coreMergeBuf[i];
            if (root == null || !root.IsCombinable()) continue;

            List<MonsterCore> cluster = BuildCoreCluster(root, coreMergeBuf, clusterRadiusSq);
            if (cluster.Count < 2) continue;

            bool anyMature = false;
            for (int k = 0; k < cluster.Count; k++)
            {
                if (cluster[k] == null) continue;
                if (now - cluster[k].GetSpawnTime() > delaySeconds) { anyMature = true; break; }
            }

            if (anyMature || forcedMode)
                coreRunning.Add(StartCoroutine(ExecuteCoreClusterMerge(cluster, vibrateDur, suckDur)));
        }

        for (int i = 0; i < coreRunning.Count; i++)
            yield return coreRunning[i];
        coreRunning.Clear();
    }

    /// <summary>
    /// Same absorb sequence as the XP version, summing through GetCoreValue and SetCoreValue.
    /// </summary>
    private IEnumerator ExecuteCoreStationaryAbsorb(MonsterCore root, List<MonsterCore> absorbed, float vibrateDur, float suckDur)
    {
        if (root == null || absorbed == null || absorbed.Count == 0) yield break;

        root.SetReservedForCombiner(true);
        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].SetReservedForCombiner(true);
        }

        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].StartVibrating(vibrateDur);
        }

        yield return new WaitForSeconds(vibrateDur);

        List<Vector3> startPos = new List<Vector3>(absorbed.Count);
        for (int i = 0; i < absorbed.Count; i++)
        {
            MonsterCore o = absorbed[i];
            if (o == null)
            {
                // The placeholder keeps startPos index-aligned with absorbed.
                startPos.Add(Vector3.zero);
                continue;
            }
            startPos.Add(o.transform.position);
            o.SetInCombinerSuction(true);
        }

        Vector3 targetPos = root.transform.position;
        float t = 0f;
        while (t < suckDur)
        {
            t += Time.deltaTime;
            float n = Mathf.Clamp01(t / suckDur);
            float eased = 1f - (1f - n) * (1f - n);

            for (int i = 0; i < absorbed.Count; i++)
            {
                MonsterCore core = absorbed[i];
                if (core == null) continue;
                core.transform.position = Vector3.Lerp(startPos[i], targetPos, eased);
            }

            yield return null;
        }

        // The root's existing value seeds the sum of the absorbed cores.
        int total = root.GetCoreValue();
        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                total += absorbed[i].GetCoreValue();
        }

        root.SetCoreValue(total);
        root.IncrementMergeCount();
        root.PulseOnGrow();
        root.SetReservedForCombiner(false);

        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].DespawnFromCombiner();
        }

        if (SFXManager.Instance != null)
            SFXManager.Instance.Play(SFXType.Merge, 0.35f);
    }

    /// <summary>
    /// Picks the highest-value core as root, with ties kept by the earlier member, then merges the
    /// rest of the cluster into it.
    /// </summary>
    private IEnumerator ExecuteCoreClusterMerge(List<MonsterCore> cluster, float vibrateDur, float suckDur)
    {
        if (cluster == null || cluster.Count < 2) yield break;

        MonsterCore root = cluster[0];
        int bestVal = root != null ? root.GetCoreValue() : 0;
        for (int i = 1; i < cluster.Count; i++)
        {
            MonsterCore o = cluster[i];
            if (o == null) continue;
            int v = o.GetCoreValue();
            if (v > bestVal) { bestVal = v; root = o; }
        }
        if (root == null) yield break;

        for (int i = 0; i < cluster.Count; i++)
        {
            if (cluster[i] != null)
                cluster[i].SetReservedForCombiner(true);
        }

        // Unlike the XP merge, the root is left out of the first vibration. It starts vibrating
        // only for the suction phase.
        for (int i = 0; i < cluster.Count; i++)
        {
            if (cluster[i] != null && cluster[i] != root)
                cluster[i].StartVibrating(vibrateDur);
        }

        yield return new WaitForSeconds(vibrateDur);

        Vector3 rootPos = root.transform.position;
        List<MonsterCore> absorbed = new List<MonsterCore>();
        List<Vector3> startPos = new List<Vector3>();

        for (int i = 0; i < cluster.Count; i++)
        {
            MonsterCore core = cluster[i];
            if (core == null || core == root) continue;
            absorbed.Add(core);
            startPos.Add(core.transform.position);
            core.SetInCombinerSuction(true);
        }

        root.StartVibrating(suckDur);

        float t = 0f;
        while (t < suckDur)
        {
            t += Time.deltaTime;
            float n = Mathf.Clamp01(t / suckDur);
            float eased = 1f - (1f - n) * (1f - n);

            for (int i = 0; i < absorbed.Count; i++)
            {
                MonsterCore core = absorbed[i];
                if (core == null) continue;
                core.transform.position = Vector3.Lerp(startPos[i], rootPos, eased);
            }

            yield return null;
        }

        // The sum starts at zero over the whole cluster, so the root's value is counted once.
        int total = 0;
        for (int i = 0; i < cluster.Count; i++)
        {
            if (cluster[i] != null) total += cluster[i].GetCoreValue();
        }

        root.SetCoreValue(total);
        root.IncrementMergeCount();
        // The new spawn time restarts the merged core's maturity delay.
        root.SetSpawnTime(Time.time);
        root.PulseOnGrow();
        root.SetReservedForCombiner(false);

        for (int i = 0; i < absorbed.Count; i++)
        {
            if (absorbed[i] != null)
                absorbed[i].DespawnFromCombiner();
        }

        if (SFXManager.Instance != null)
            SFXManager.Instance.Play(SFXType.Merge, 0.35f);
    }

    /// <summary>
    /// Same star-shaped test as BuildXPCluster: only distance from root counts.
    /// </summary>
    private List<MonsterCore> BuildCoreCluster(MonsterCore root, List<MonsterCore> pool, float radiusSq)
    {
        List<MonsterCore> cluster = new List<MonsterCore> { root };
        Vector3 rp = root.transform.position;
        for (int i = 0; i < pool.Count; i++)
        {
            MonsterCore other = pool[i];
            if (other == null || other == root || !other.IsCombinable()) continue;
            if ((rp - other.transform.position).sqrMagnitude < radiusSq)
                cluster.Add(other);
        }
        return cluster;
    }
}
