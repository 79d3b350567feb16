/*
 * Holds serialized tuning data for wave spawning: a nested block of test switches inside the
 * balance asset, a per-enemy debut and ramp record, and a curriculum block that gives one enemy
 * family a range of waves. None of these types has methods; they are plain fields that Unity
 * serializes into the asset and shows in the inspector with their tooltips. Field initializers
 * only seed newly created entries, so an asset that already stores a value keeps it and changing a
 * default here leaves existing configs as they are.
 */
using System;
using UnityEngine;

public partial class GameBalanceConfig : ScriptableObject
{
    /// <summary>
    /// Marked Serializable so Unity stores it as a nested block inside the balance asset rather
    /// than as an asset of its own; a fresh block has every boolean switch off and both start-at
    /// fields at 0, while the count, portal and boss fields already carry values for when the bench
    /// is switched on.
    /// </summary>
    [Serializable]
    public class WaveTestConfig
    {
        [Tooltip("THE MASTER SWITCH for the enemy test bench. On: the whole wave schedule is replaced by one enemy family alternating with its boss, forever. Off: normal waves. Everything else in this block is ignored while this is off.")]
        public bool enemyBenchEnabled = false;

        [Tooltip("Wave 1 spawns 1 boss + 1 reaver + 1 splitter king (all from East). Also boosts tree HP to 1000 and equips maxed Lightning in slot 1.")]
        public bool bossTestOnStart = false;

        [Tooltip("Wave 1 spawns 1 SporeKing solo (no other enemies). Mutually exclusive with bossTestOnStart - this flag wins when both are set.")]
        public bool sporeKingTestOnStart = false;

        [Tooltip("Force 1 splitter on wave 1 (splitters normally start at wave 15, per the Splitter row in enemyDebuts).")]
        public bool splitterTestOnWave1 = false;

        /// <summary>
        /// No Range attribute limits this, so the inspector also accepts negative values; only 0
        /// has a stated meaning.
        /// </summary>
        [Tooltip("Start run at this wave instead of 1. 0 = disabled.")]
        public int startAtWave = 0;

        [Tooltip("Start the player at this run level instead of 1 (debug only). Skips the early-game grind for testing equipment / cosmetic / bag-tier behavior at higher levels. 0 = disabled.")]
        public int startAtLevel = 0;

        [Tooltip("Enable the Sporekin enemy test spawn path.")]
        public bool sporekinTestMode = false;

        [Tooltip("Spawn ONLY Sporekin every wave (full Sporekin testbed). Skips hunters / attackers / splitters / boss. Requires sporekinTestMode. Wave 1 still uses sporekinTestWaveOneCount; later waves use the normal scaled wave count.")]
        public bool sporekinTestAllSpawns = false;

        [Tooltip("FIXED-LOADOUT BENCH: every permanent stat is set to EXACTLY this level for the run (runtime only, never saved). 0 = off. Unlike enemyBenchPermaStatFloor this is a pin, not a floor: a floor lets a machine's saved high stat through, and then two machines bench with different characters.")]
        public int benchStatPin = 0;

        [Tooltip("FIXED-LOADOUT BENCH: run XP never accumulates, so there are no level-ups, no cards, and the loadout equipped at second zero is the loadout for the whole run.")]
        public bool benchXpFrozen = false;

        [Tooltip("Which enemy family to put on the bench. Every enemy in the game is in this list, so a newly added one is testable the day it exists.")]
        public EnemySlotKind enemyBenchEnemy = EnemySlotKind.Blocker;

        [Tooltip("How many of them on an enemy wave.")]
        public int enemyBenchCount = 25;

        /// <summary>
        /// Kept as a plain int rather than an enum, so nothing here holds it within 0 to 7; the
        /// default 1 is East by the tooltip's table.
        /// </summary>
        [Tooltip("Which portal they all come out of. 0=South 1=East 2=West 3=SE 4=SW 5=North 6=NE 7=NW. One portal on purpose: a crowd arriving from a known side is far easier to read than the same crowd arriving from everywhere.")]
        public int enemyBenchPortal = 1;

        [Tooltip("Put the family's boss on every second wave. Turn this off to get nothing but the enemy, wave after wave.")]
        public bool enemyBenchBossWaves = true;

        [Tooltip("How many of the ordinary enemy come along on a BOSS wave. The lead's Blocker setup: the King plus its escort. 0 = the boss fights alone.")]
        public int enemyBenchBossEscortCount = 10;

        /// <summary>
        /// This and enemyBenchBossWaves both default to true, so a new block starts in the
        /// every-wave boss setup rather than the alternating one.
        /// </summary>
        [Tooltip("EVERY wave is a boss wave: the boss plus its escort, wave after wave (the lead's Blocker test loop, 2026-08-15). Off = the original alternating pattern, enemy wave then boss wave.")]
        public bool enemyBenchBossEveryWave = true;

        /// <summary>
        /// Defaults to 15 while benchStatPin defaults to 0, so a new block has the floor set and
        /// the pin off.
        /// </summary>
        [Tooltip("While the bench is ON, every permanent stat is raised to at least this level for the run (runtime only, nothing is saved or sent to the server). 0 = off. The lead's testing floor: 15.")]
        public int enemyBenchPermaStatFloor = 15;

        [Tooltip("Work out the boss from the enemy family (Blocker gives the Blocker King, Sporekin gives the Spore King, slimes give the Mana Blight). Turn this off to pick one by hand below.")]
        public bool enemyBenchAutoBoss = true;

        [Tooltip("The boss to use when the automatic choice above is turned off.")]
        public WaveManager.BossKind enemyBenchBoss = WaveManager.BossKind.BlockerKing;

        [Tooltip("When Sporekin test mode is enabled, wave 1 spawns this many Sporekin.")]
        public int sporekinTestWaveOneCount = 30;
    }
}

/// <summary>
/// Per-enemy debut + intro-ramp parameters: each entry defines when an enemy
/// first appears, how its count ramps, and how long it stays "dominant"
/// as the bulk of new-enemy waves.
/// </summary>
[Serializable]
public class WaveEnemyDebut
{
    /// <summary>
    /// Nothing in this class stops two debut entries from naming the same kind.
    /// </summary>
    public EnemySlotKind kind;

    [Tooltip("The boss this enemy family belongs to. NOT READ BY THE SPAWNER any more: the boss order is written out in WaveManager.BossTeachingOrder and drawn at random after that, so it can be read and changed on purpose instead of moving whenever the roster does. Kept as documentation of which king each family answers to, and so the field is here if the boss order ever goes back to being derived.")]
    public WaveManager.BossKind bossKind;

    [Tooltip("First wave this enemy can spawn.")]
    public int debutWave = 1;

    [Tooltip("Enemy count on the debut wave (player-visible enemies, not slots).")]
    public int debutCount = 5;

    [Tooltip("Additional enemy count per wave after debut. Linear ramp.")]
    public int rampPerWave = 1;

    /// <summary>
    /// With the defaults, 5 enemies on the debut wave plus 1 on each later wave reach the cap of 30
    /// after 25 waves, the same span as the default intro window.
    /// </summary>
    [Tooltip("Hard cap on per-wave enemy count.")]
    public int countCap = 30;

    /// <summary>
    /// The default is nonzero, so a new entry supplies its own window; only an entry set to 0 falls
    /// back to the planner.
    /// </summary>
    [Tooltip("Number of waves after debut where this enemy is the 'dominant' new monster (intro ramp). 0 = use planner default.")]
    public int introRampDurationWaves = 25;

    /// <summary>
    /// Like the window above, the default 70 overrides the planner until it is set to 0.
    /// </summary>
    [Tooltip("Percent of wave slots filled by this enemy during its intro window. 0 = use planner default.")]
    public int introDominancePct = 70;
}

/// <summary>
/// One block of the wave curriculum: a family that owns every wave up to and
/// including its last wave. Blocks are listed in ascending order, each starting
/// on the wave after the previous block ended.
/// </summary>
[Serializable]
public class WaveCurriculumBlock
{
    [Tooltip("The family that owns every wave in this block.")]
    public EnemySlotKind kind;

    /// <summary>
    /// With blocks through 5 and then through 12, the second block covers waves 6 to 12; this class
    /// does not check the ordering, so an entry out of order is stored as it is.
    /// </summary>
    [Tooltip("The last wave of the block, counted inclusively. The block starts on the wave after the previous block ended, so the blocks have to be listed in ascending order. THE VALUE IS A TEST PLACEHOLDER.")]
    public int throughWave = 5;
}
