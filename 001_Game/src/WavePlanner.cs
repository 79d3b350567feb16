/*
 * Builds a fixed, seed-reproducible list of enemy slot kinds for each spawn portal of a wave, and
 * lets spawners pull those slots in order. WavePlanner.BuildForWave either fills a single-family
 * opening-tour wave or turns each debut profile into a slot count, shifts the mix toward the
 * newest enemy, and deals the shuffled result to the portals. WavePlan owns the per-portal queues
 * plus one read cursor per portal, which TryPullForPortal advances and RemainingForPortal reads.
 * EnemyKindDef is a plain record of per-kind spawn settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plain data pairing a slot kind with its enemy type, scale, name prefix and a prefab factory
/// delegate.
/// </summary>
public class EnemyKindDef
{
    public EnemySlotKind slotKind;
    public EnemyType enemyType;
    public float scale;
    public string namePrefix;
    public Func<GameObject> getPrefab;
}

public class WavePlan
{
    public int wave;
    /// <summary>
    /// Queues keyed by spawn index, in the order slots should be pulled; pulling never removes
    /// entries.
    /// </summary>
    public Dictionary<int, List<EnemySlotKind>> perPortal;
    /// <summary>
    /// Per-portal index of the next slot to pull; a missing key reads as 0.
    /// </summary>
    public Dictionary<int, int> cursors;

    public WavePlan(
        int wave,
        Dictionary<int, List<EnemySlotKind>> perPortal,
        Dictionary<int, int> cursors)
    {
        this.wave = wave;
        // Null arguments become empty dictionaries, so the members below can iterate without null
        // checks.
        this.perPortal = perPortal ?? new Dictionary<int, List<EnemySlotKind>>();
        this.cursors = cursors ?? new Dictionary<int, int>();
    }

    public int TotalSlots
    {
        get
        {
            var total = 0;
            // Counts every slot, including ones already pulled past the cursors.
            foreach (var kvp in perPortal) total += kvp.Value.Count;
            return total;
        }
    }

    public int CountOf(EnemySlotKind kind)
    {
        var n = 0;
        foreach (var kvp in perPortal)
        {
            var list = kvp.Value;
            for (var i = 0; i < list.Count; i++)
                if (list[i] == kind) n++;
        }
        return n;
    }

    public int RemainingForPortal(int spawnIndex)
    {
        // An unknown portal has nothing left; a missing cursor defaults to 0 through TryGetValue.
        if (perPortal == null || !perPortal.ContainsKey(spawnIndex)) return 0;
        cursors.TryGetValue(spawnIndex, out var cursor);
        return Math.Max(0, perPortal[spawnIndex].Count - cursor);
    }

    public bool TryPullForPortal(int spawnIndex, out EnemySlotKind kind)
    {
        // On failure kind is still set to Attacker, so callers must check the return value.
        kind = EnemySlotKind.Attacker;
        if (perPortal == null || !perPortal.TryGetValue(spawnIndex, out var list)) return false;
        cursors.TryGetValue(spawnIndex, out var cursor);
        if (cursor >= list.Count) return false;
        kind = list[cursor];
        // Each slot is handed out once: with 3 slots and cursor 2, this returns list[2], sets the
        // cursor to 3, and the next call returns false.
        cursors[spawnIndex] = cursor + 1;
        return true;
    }
}

/// <summary>
/// Deterministic, per-wave enemy distribution. Given a run seed and a wave number, builds a
/// fixed list of enemy slots that's immediately broken down per spawn portal via the shared
/// deterministic RNG.
///
/// During the opening curriculum each wave holds a single enemy family. Afterwards the slot
/// counts come from each enemy's debut profile, with the most recently introduced enemy
/// dominating the mix for a while. Rush waves give every portal several shuffled copies
/// of the base list.
/// </summary>
public static class WavePlanner
{
    /// <summary>
    /// Scales an opening-tour wave down when the family is Splitter, in OpeningTourCount.
    /// </summary>
    private const float SplitterWaveFraction = 0.2f; // ~20% of the opening-tour wave count

    public static WavePlan BuildForWave(ulong runSeed, int wave, int[] spawnPoints, GameBalanceConfig cfg)
    {
        var perPortal = new Dictionary<int, List<EnemySlotKind>>();
        var cursors = new Dictionary<int, int>();
        if (spawnPoints == null || spawnPoints.Length == 0)
        {
            return new WavePlan(wave, perPortal, cursors);
        }
        // Duplicate spawn points share one queue, but the dealing loops below walk the array, so a
        // portal listed twice receives twice the slots.
        foreach (var sp in spawnPoints)
        {
            if (!perPortal.ContainsKey(sp))
            {
                perPortal[sp] = new List<EnemySlotKind>();
                cursors[sp] = 0;
            }
        }

        // Without debut profiles every portal stays empty, even during the curriculum.
        if (cfg == null || cfg.enemyDebuts == null || cfg.enemyDebuts.Count == 0)
        {
            return new WavePlan(wave, perPortal, cursors);
        }

        // Mixing the wave into the run seed makes each wave reproducible on its own, whatever
        // waves were built before it.
        var waveSeed = SplitMix64.Mix(runSeed, unchecked((ulong)wave));
        var rng = new SplitMix64(waveSeed);

        // Opening phase: while the tour pins to a single enemy family, build a clean
        // single-family wave spread across the portals.
        var curriculumKind = CurriculumFamily(wave, cfg);
        if (curriculumKind.HasValue)
        {
            return BuildCurriculumPlan(wave, spawnPoints, perPortal, cursors, curriculumKind.Value, cfg);
        }

        var isRush = IsRushWave(wave, cfg);
        var multiplier = isRush ? Mathf.Max(1, cfg.rushPortalMultiplier) : 1;

        var debuts = cfg.enemyDebuts;
        var debutCount = debuts.Count;
        var slotCounts = new int[debutCount];
        var totalSlots = 0;
        for (var i = 0; i < debutCount; i++)
        {
            var d = debuts[i];
            if (d == null) { slotCounts[i] = 0; continue; }
            // Splitter never receives slots in mixed waves.
            if (d.kind == EnemySlotKind.Splitter) { slotCounts[i] = 0; continue; }
            if (wave < d.debutWave) { slotCounts[i] = 0; continue; }
            slotCounts[i] = SlotCountForEnemyAtWave(d, wave);
            totalSlots += slotCounts[i];
        }

        var introIdx = -1;
        var introWave = -1;
        for (var i = 0; i < debutCount; i++)
        {
            var d = debuts[i];
            if (d == null || d.kind == EnemySlotKind.Splitter) continue;
            if (wave < d.debutWave) continue;
            // Without a set ramp duration, the newcomer dominates for 25 waves after its debut.
            var dur = d.introRampDurationWaves > 0 ? d.introRampDurationWaves : 25;
            if (wave >= d.debutWave + dur) continue;
            // Picks the latest debut still inside its ramp window; on equal debut waves the
            // earlier list entry is kept.
            if (d.debutWave > introWave) { introWave = d.debutWave; introIdx = i; }
        }
        var effectiveCounts = slotCounts;
        if (introIdx >= 0 && totalSlots > 0)
        {
            var otherBaseTotal = 0;
            for (var i = 0; i < debutCount; i++)
                if (i != introIdx) otherBaseTotal += slotCounts[i];
            // When the newcomer is the only active enemy, its base count is used unchanged.
            if (otherBaseTotal > 0)
            {
                var introDef = debuts[introIdx];
                var introPct = introDef.introDominancePct > 0 ? introDef.introDominancePct : 70;
                // The total is kept and split: with 10 slots and 70%, the newcomer gets 7 and the
                // other 3 go to the rest in proportion to their base counts.
                var introTarget = totalSlots * introPct / 100;
                var remainderTotal = (totalSlots - introTarget);
                effectiveCounts = new int[debutCount];
                effectiveCounts[introIdx] = introTarget;
                var assigned = 0;
                var lastNonZeroIdx = -1;
                for (var i = 0; i < debutCount; i++)
                {
                    if (i == introIdx || slotCounts[i] == 0) continue;
                    // Integer division rounds shares down: remainder 3 over base counts 1 and 1
                    // gives 1 and 1.
                    var share = remainderTotal * slotCounts[i] / otherBaseTotal;
                    effectiveCounts[i] = share;
                    assigned += share;
                    lastNonZeroIdx = i;
                }
                // The rounding shortfall goes to the last active enemy, turning 1 and 1 into 1 and
                // 2, so the rebalanced total equals totalSlots.
                if (lastNonZeroIdx >= 0 && assigned < remainderTotal)
                    effectiveCounts[lastNonZeroIdx] += (remainderTotal - assigned);
            }
        }

        var baseList = new List<EnemySlotKind>();
        for (var i = 0; i < debutCount; i++)
        {
            var n = effectiveCounts[i];
            if (n <= 0) continue;
            var d = debuts[i];
            for (var c = 0; c < n; c++) baseList.Add(d.kind);
        }
        if (baseList.Count == 0) return new WavePlan(wave, perPortal, cursors);

        // Every portal gets the multiplier's number of independently shuffled copies, so a rush
        // holds baseList.Count × multiplier × spawnPoints.Length slots.
        if (isRush && multiplier > 1)
        {
            for (var s = 0; s < spawnPoints.Length; s++)
            {
                var sp = spawnPoints[s];
                for (var c = 0; c < multiplier; c++)
                {
                    var copy = new List<EnemySlotKind>(baseList);
                    Shuffle(copy, rng);
                    perPortal[sp].AddRange(copy);
                }
            }
            return new WavePlan(wave, perPortal, cursors);
        }

        // Single global pool shuffled, then round-robin assigned to portals so each pull
        // cursor has an interleaved queue.
        Shuffle(baseList, rng);
        // Slot i goes to array entry i mod portal count, so 5 slots over 2 portals gives 3 and 2.
        for (var i = 0; i < baseList.Count; i++)
        {
            var sp = spawnPoints[i % spawnPoints.Length];
            perPortal[sp].Add(baseList[i]);
        }

        return new WavePlan(wave, perPortal, cursors);
    }

    /// <summary>
    /// Resolves a debut profile into the actual slot-count this wave should receive,
    /// accounting for the ramp and the optional cap.
    /// </summary>
    public static int SlotCountForEnemyAtWave(WaveEnemyDebut d, int wave)
    {
        if (d == null) return 0;
        if (wave < d.debutWave) return 0;
        // With debut count 3, a ramp of 2 and the wave 4 past the debut, raw is 11; a cap of 8
        // cuts it to 8, and a cap of 0 or below means no cap.
        var raw = d.debutCount + (wave - d.debutWave) * d.rampPerWave;
        if (d.countCap > 0 && raw > d.countCap) raw = d.countCap;
        // Keeps a negative ramp from yielding a negative count.
        return Mathf.Max(0, raw);
    }

    public static bool IsRushWave(int wave, GameBalanceConfig cfg)
    {
        if (cfg == null) return false;
        var interval = cfg.rushWaveInterval;
        var start = cfg.rushStartWave;
        if (interval <= 0 || wave <= 0) return false;
        if (wave < start) return false;
        // With start 10 and interval 5, waves 10, 15, 20 and so on are rush waves.
        return ((wave - start) % interval) == 0;
    }

    public static bool IsBossWave(int wave, GameBalanceConfig cfg)
    {
        if (cfg == null) return false;
        var interval = cfg.bossWaveInterval;
        var start = cfg.firstBossWave;
        if (interval <= 0 || wave <= 0 || start <= 0) return false;
        if (wave < start) return false;
        if (((wave - start) % interval) != 0) return false;
        // When a boss wave and a rush wave land on the same number, the rush wins.
        return !IsRushWave(wave, cfg);
    }

    /// <summary>
    /// Deals the family round-robin in array order with no RNG, so the wave depends only on the
    /// config and the wave number.
    /// </summary>
    private static WavePlan BuildCurriculumPlan(int wave, int[] spawnPoints,
        Dictionary<int, List<EnemySlotKind>> perPortal,
        Dictionary<int, int> cursors,
        EnemySlotKind kind,
        GameBalanceConfig cfg)
    {
        // The opening tour fills the wave with a single family, spread round-robin over
        // the portals without shuffling, so the player meets each new enemy clearly
        // before any mixing.
        if (kind == EnemySlotKind.Splitter) return new WavePlan(wave, perPortal, cursors);
        // A boss-wave escort fraction that rounds to 0 leaves every portal empty.
        var count = OpeningTourCount(kind, wave, cfg);
        for (var i = 0; i < count; i++)
        {
            var sp = spawnPoints[i % spawnPoints.Length];
            perPortal[sp].Add(kind);
        }
        return new WavePlan(wave, perPortal, cursors);
    }

    /// <summary>
    /// How many slots of the curriculum family this opening-tour wave gets. Splitters
    /// get only a small fraction of the regular count.
    /// </summary>
    public static int OpeningTourCount(EnemySlotKind kind, int wave, GameBalanceConfig cfg)
    {
        if (cfg == null) return 0;
        int count;
        // Wave 1 uses its own count; ramping starts from openingTourWaveCount at wave 2.
        if (wave <= 1)
        {
            count = Mathf.Max(1, cfg.openingTourFirstWaveCount);
        }
        else
        {
            // With a base of 6 and a ramp of 1.5, wave 4 adds floor(3.0) for 9 slots.
            var ramp = Mathf.Max(0f, cfg.openingTourRampPerWave) * (wave - 2);
            count = Mathf.Max(1, cfg.openingTourWaveCount) + Mathf.FloorToInt(ramp);
        }
        if (IsBossWave(wave, cfg))
        {
            var escort = Mathf.Clamp01(cfg.openingTourBossEscortFraction);
            // A boss wave keeps only the escort share: 9 × 0.5 floors to 4, and a fraction of 0
            // returns 0.
            count = Mathf.FloorToInt(count * escort);
            if (count <= 0) return 0;
        }
        if (kind == EnemySlotKind.Splitter)
        {
            // Splitters get a rounded-up fifth, so 9 becomes 2, never below 1.
            count = Mathf.Max(1, Mathf.CeilToInt(count * SplitterWaveFraction));
        }
        // The result always lies between 1 and waveCountMax, which is itself treated as at least
        // 1.
        return Mathf.Clamp(count, 1, Mathf.Max(1, cfg.waveCountMax));
    }

    /// <summary>
    /// Returns the largest throughWave among the curriculum entries, whatever their order.
    /// </summary>
    public static int CurriculumLastWave(GameBalanceConfig cfg)
    {
        if (cfg == null || cfg.waveCurriculum == null) return 0;
        var max = 0;
        for (var i = 0; i < cfg.waveCurriculum.Count; i++)
        {
            var b = cfg.waveCurriculum[i];
            if (b == null) continue;
            if (b.throughWave > max) max = b.throughWave;
        }
        return Mathf.Max(0, max);
    }

    public static EnemySlotKind? CurriculumFamily(int wave, GameBalanceConfig cfg)
    {
        if (wave <= 0 || cfg == null || cfg.waveCurriculum == null) return null;
        // The first entry in list order whose throughWave reaches the wave wins, so an early entry
        // with a large bound shadows later entries.
        for (var i = 0; i < cfg.waveCurriculum.Count; i++)
        {
            var b = cfg.waveCurriculum[i];
            if (b != null && wave <= b.throughWave) return b.kind;
        }
        return null;
    }

    private static void Shuffle<T>(List<T> list, SplitMix64 rng)
    {
        // Fisher–Yates shuffle from the back; the clamp keeps j inside 0..i even if NextDouble
        // returned 1.0.
        for (var i = list.Count - 1; i > 0; i--)
        {
            var j = (int)(rng.NextDouble() * (i + 1));
            if (j > i) j = i;
            var tmp = list[i];
            list[i] = list[j];
            list[j] = tmp;
        }
    }
}
