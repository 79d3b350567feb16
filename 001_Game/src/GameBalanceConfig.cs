/*
 * Holds the game's tuning values as one ScriptableObject asset, created from the Assets menu and
 * edited in the Inspector. The class is only data. Public fields are serialized into the asset, so
 * a build loads the values saved there, and a field initializer only seeds a freshly created
 * asset. The static instance field is never serialized, so it exists only in memory for the
 * running session. Header blocks group the fields into debug switches, stat formulas, enemy and
 * wave scaling, Blocker and boss tuning, pickups, pets, attacks and arena bounds.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "GameBalanceConfig", menuName = "EDGE/Game Balance Config")]
public partial class GameBalanceConfig : ScriptableObject
{
    // ── Singleton ────────────────────────────────────────────

    private static GameBalanceConfig _instance;

    // ═══════════════════════════════════════════════════════
    //  DEBUG
    // ═══════════════════════════════════════════════════════

    [System.NonSerialized] private string combatBalanceRevision;

    /// <summary>
    /// These switches are ordinary serialized fields on an asset. In the Editor, flipping one
    /// during Play Mode writes into the asset itself, and it stays flipped after Play Mode ends, so
    /// check this block before making a build.
    /// </summary>
    [Header("═══ DEBUG · PLAYER ═══")]
    [Tooltip("Player takes no damage (invulnerable to all sources).")]
    public bool godMode;
    /// <summary>
    /// Independent of godMode: either can be on without the other. A test of the tree's drain with
    /// the player immune needs godMode alone, and a test of player damage with a safe tree needs
    /// only this one.
    /// </summary>
    [Tooltip("The Great Tree takes no damage or drain (invulnerable to all sources).")]
    public bool treeGodMode;
    /// <summary>
    /// Shares the debug block with the two god switches, but it acts on enemies rather than on the
    /// player or the tree. It can be combined with either of them.
    /// </summary>
    [Tooltip("Any hit kills any enemy instantly (bosses + splitters included).")]
    public bool oneShotKills;

    [Header("═══ DEBUG · WAVES / BOSS ═══")]
    [Tooltip("Dev-only wave + boss spawn-test controls. The whole block is reset to its off state in non-development player builds (R-26-004). Editable live in the Inspector for Editor testing.")]
    public WaveTestConfig waveTest;

    /// <summary>
    /// The three AttackType slots are enum fields, and Unity stores an enum in the asset as its
    /// underlying number. Reordering or inserting members of that enum silently changes which
    /// attack a saved slot names.
    /// </summary>
    [Header("═══ DEBUG · LOADOUT ═══")]
    [Tooltip("Override the starting weapon slots on run start.")]
    public bool testLoadoutEnabled;
    [Tooltip("Slot 0 weapon (replaces Punch). None = skip.")]
    public AttackType testSlot0Weapon;
    [Tooltip("Slot 1 mana attack. None = skip.")]
    public AttackType testSlot1Attack;
    [Tooltip("Slot 2 mana attack. None = skip.")]
    public AttackType testSlot2Attack;
    /// <summary>
    /// Starts at 1 rather than 0 because the attack-level formulas further down count from level
    /// minus one. At 1 they add nothing: damage ×1, cooldown ×1 and range ×1.
    /// </summary>
    [Tooltip("Starting level for the test attacks (1–10). Max = 10.")]
    public int testAttackLevel = 1;

    /// <summary>
    /// Four slots holding four potions is the top of both consumable curves further down.
    /// consumableSlotsCurveLevels reaches four slots only past credited level 60, and
    /// consumableStackCurveLevels reaches four stacks only past 80. This switch skips both ramps.
    /// </summary>
    [Header("═══ DEBUG · INVENTORY ═══")]
    [Tooltip("Force 4 consumable bag slots pre-filled with 4 potions each.")]
    public bool bagSlotTestMode;

    [Header("═══ DEBUG · RESULTS ═══")]
    [Tooltip("On game start, skip straight to RunResultsUI with " +
             "inflated fake values. Used to iterate results-screen " +
             "visuals without playing a run.")]
    public bool debugShowResultsOnBoot;

    [Tooltip("Paint every side of a Blocker a different colour so " +
             "you can watch which face goes where as it rolls. Purely " +
             "a check on the rotation, and it makes the enemy look " +
             "like a toy, so leave it off outside testing.")]
    public bool debugBlockerFaceColours;

    [Header("═══ DEBUG · COMBAT FEEL ═══")]
    [Tooltip("TEST ONLY: every lance thrust that lands ALSO fires one " +
             "global (whole-game) hit-stop, so you can feel exactly what " +
             "the whole-game freeze does. The normal lance uses only the " +
             "per-enemy micro-freeze. FLIP OFF before any non-T ship.")]
    public bool lanceGlobalHitstopTest;
    /// <summary>
    /// 0.06 real seconds is a little over three frames at 60 frames a second. It is slightly longer
    /// than the 0.05 critFreezeDuration used by real crits, so the test freeze reads a touch
    /// heavier than a crit freeze.
    /// </summary>
    [Tooltip("Duration (real seconds) of the test global hit-stop " +
             "fired by lanceGlobalHitstopTest.")]
    public float lanceGlobalHitstopTestDuration = 0.06f;

    /// <summary>
    /// The 80% in the tooltip is critCeilingMax. Without the stone, critCeilingBase caps crits at
    /// 20%, so this switch raises the reachable crit ceiling fourfold for testing.
    /// </summary>
    [Tooltip("TEST ONLY: on run start, grant Surge Stone at max (10 stacks) " +
             "so crits (up to 80% at high FAVOR) and the throttled crit freeze " +
             "can be felt without grinding FAVOR or waiting on perk cards. " +
             "FLIP OFF before any non-T ship.")]
    public bool debugGrantSurgeStoneMaxed;

    // ═══════════════════════════════════════════════════════
    //  STATS - XP CURVE
    // ═══════════════════════════════════════════════════════

    [Header("Stat XP Curve")]
    [Tooltip("XP formula: multiplier * level^power. Default: 16 * level^1.5")]
    public float statXPMultiplier = 16f;
    /// <summary>
    /// With the defaults the curve gives 16 XP at level 1, 16 × 8 = 128 at level 4 and 16 × 1,000 =
    /// 16,000 at level 100. Raising the power steepens late levels far more than early ones,
    /// because 1 to any power stays 1.
    /// </summary>
    public float statXPPower = 1.5f;
    /// <summary>
    /// This block holds three separate ceilings, and none is derived from another: 200 for
    /// action-XP levels, 125 for permanent allocation and 150 for the in-run total. Changing one
    /// leaves the other two where they are.
    /// </summary>
    [Tooltip("Hard cap on a single stat's level from action XP. The XP curve stops granting levels past this.")]
    public int maxStatLevel = 200;
    /// <summary>
    /// The gap between this and maxStatPoints is the room that perks can fill. With 150 and 125
    /// that gap is 25, and 25 is exactly what perkStackPointCurve sums to. Changing either cap
    /// means re-summing that curve to match.
    /// </summary>
    [Tooltip("Per-stat PERMANENT allocation cap (spent stat points). Server enforces 125 and flags above as tamper. Must stay aligned with STAT_BASE_CAP in Edge Functions.")]
    public int perStatBaseCap = 125;
    /// <summary>
    /// Also the denominator of the evasion formula and the top of the run-speed tier. Raising it
    /// lowers the evasion a given EVA buys and stretches the run tier over more SPD points.
    /// </summary>
    [Tooltip("TOTAL stat ceiling (_permanentX + _runX + PerkX). Perks can push TotalX to this value in-run. Ephemeral - never persisted to server.")]
    public int maxStatPoints = 150;

    // ═══════════════════════════════════════════════════════
    //  STATS - DERIVED FORMULAS
    // ═══════════════════════════════════════════════════════

    [Header("Derived Stats - Damage")]
    [Tooltip("Base damage = baseDamageFlat + TotalSTR * baseDamagePerSTR")]
    public float baseDamageFlat = 10f;
    /// <summary>
    /// Worked: STR 0 starts a hit from 10, STR 100 adds 30 for 40, and the 150 total cap gives 10 +
    /// 45 = 55. Each STR point is worth the same 0.3 at any level.
    /// </summary>
    public float baseDamagePerSTR = 0.3f;

    [Header("Derived Stats - Health")]
    [Tooltip("Max HP = baseHealthFlat + TotalVIT * healthPerVIT")]
    public float baseHealthFlat = 50f;
    /// <summary>
    /// Worked: VIT 0 gives 50 HP, VIT 125 gives 50 + 625 = 675, and the 150 total cap gives 800.
    /// </summary>
    public float healthPerVIT = 5f;

    /// <summary>
    /// The tiers step rather than blend. SPD 19 ends walk at up to 4, and SPD 20 starts jog at 5,
    /// so each threshold is a visible jump of one unit a second.
    /// </summary>
    [Header("Derived Stats - Speed (Tiered)")]
    [Tooltip("SPD threshold to unlock Jog tier")]
    public int jogSPDThreshold = 20;
    [Tooltip("SPD threshold to unlock Run tier")]
    public int runSPDThreshold = 50;
    /// <summary>
    /// With thresholds of 20 and 50, walk spans SPD 0 to 19 (1 unit over 20 points), jog spans 20
    /// to 49 (1 over 30) and run spans 50 to 150 (3 over 100). Each SPD point is worth the least
    /// inside the run tier, about 0.03.
    /// </summary>
    [Tooltip("Walk speed range (SPD 0 → jogThreshold-1)")]
    public float walkSpeedMin = 3f;
    public float walkSpeedMax = 4f;
    [Tooltip("Jog speed range (SPD jogThreshold → runThreshold-1)")]
    public float jogSpeedMin = 5f;
    public float jogSpeedMax = 6f;
    [Tooltip("Run speed range (SPD runThreshold → maxStatPoints)")]
    public float runSpeedMin = 7f;
    /// <summary>
    /// 10 is the top player speed several Blocker settings are measured against.
    /// blockerCageSlideSpeed at 18 is 1.8 times it, and the charge roll at about 11 is just over
    /// it.
    /// </summary>
    public float runSpeedMax = 10f;

    [Header("Derived Stats - Speed (level + SPD bonus)")]
    [Tooltip("Floor walk speed (world units per second) before the level bonus and SPD bonus are added. Raise = baseline movement quicker for everyone; lower = slower. Read by PlayerStats line 322.")]
    public float baseSpeed = 3f;
    /// <summary>
    /// The 49 in the formula is speedBonusCapLevel minus one. Level 1 adds nothing, level 25 adds 2
    /// × sqrt(24/49), about 1.4, and level 50 adds the full 2. The square root front-loads the
    /// gain: half the bonus, 1, arrives around level 13 or 14.
    /// </summary>
    [Tooltip("Level-based speed bonus: maxLevelSpeedBonus * sqrt((level-1)/49). Caps at level 50.")]
    public float maxLevelSpeedBonus = 2f;
    [Tooltip("Run level at which the level-based speed bonus reaches its full value. Above this level the bonus stays flat. Raise = the level bonus ramps up more slowly; lower = it tops out earlier. Read by PlayerStats lines 328-330.")]
    public int speedBonusCapLevel = 50;
    [Tooltip("SPD stat speed bonus added on top of the tiered walk/jog/run speeds. PlayerStats reads this every frame.")]
    public float spdSpeedMultiplier = 0.1f;

    [Header("Derived Stats - Combat")]
    [Tooltip("Attack speed multiplier: 1 + (DEX+INT) * attackSpeedPerPoint")]
    public float attackSpeedPerPoint = 0.008f;
    [Tooltip("Mana damage multiplier: 1 + INT * manaDamagePerINT")]
    public float manaDamagePerINT = 0.02f;
    [Tooltip("Damage reduction: TotalDEF * defReductionPerPoint")]
    public float defReductionPerPoint = 0.004f;
    [Tooltip("Evasion: maxEvasionPercent * sqrt(TotalEVA / maxStatPoints)")]
    public float maxEvasionPercent = 30f;

    /// <summary>
    /// VIT below 20 regenerates nothing. From 20 the rate climbs to 0.3% of max HP a second at 40,
    /// then lerps toward 0.6%. At VIT 40 the health formula gives 250 max HP, so the mid rate is
    /// 0.75 HP a second.
    /// </summary>
    [Header("Derived Stats - Regen")]
    [Tooltip("HP regen unlocks at this VIT level")]
    public int regenUnlockVIT = 20;
    [Tooltip("VIT level at which HP regen reaches its mid rate (regenMidPercent). Between regenUnlockVIT and max VIT the rate lerps up toward regenMaxPercent.")]
    public int regenMidVIT = 40;
    [Tooltip("Regen rate at midVIT as % of max HP per second")]
    public float regenMidPercent = 0.3f;
    [Tooltip("Regen rate at max VIT as % of max HP per second")]
    public float regenMaxPercent = 0.6f;

    /// <summary>
    /// If the bonus is the run level divided by this, rounded down, a level 35 run has crossed 10,
    /// 20 and 30 and holds +3 to every stat, while a level 9 run holds none.
    /// </summary>
    [Header("Run Level Bonuses")]
    [Tooltip("+1 to all stats every N levels")]
    public int runStatBonusInterval = 10;

    // ═══════════════════════════════════════════════════════
    //  STATS - XP PER ACTION
    // ═══════════════════════════════════════════════════════

    [Header("Stat XP - Per Action")]
    [Tooltip("STR XP per melee hit on enemy")]
    public float strXPPerHit = 5f;
    /// <summary>
    /// Taking one hit pays VIT 10 and DEF 8 together, so damage taken levels both stats at once. A
    /// shield block pays DEF alone.
    /// </summary>
    [Tooltip("VIT XP when player takes damage")]
    public float vitXPPerDamageTaken = 10f;
    [Tooltip("VIT XP per heal tick (batched heal number display)")]
    public float vitXPPerHealTick = 3f;
    [Tooltip("VIT XP per second of HP regen (accumulated, awarded per tick)")]
    public float vitXPPerRegenTick = 2f;
    /// <summary>
    /// Paid for actual position change, not for input. Pushing into a wall or a cage beam with the
    /// stick held moves nothing and so earns nothing.
    /// </summary>
    [Tooltip("SPD XP per second of actual position change")]
    public float spdXPPerSecond = 2f;
    [Tooltip("Normalized DEX XP per second of weapon cooldown (ranged weapons only)")]
    public float dexXPPerSecond = 3f;
    [Tooltip("DEF XP when player takes damage")]
    public float defXPPerDamageTaken = 8f;
    [Tooltip("DEF XP when shield blocks an attack")]
    public float defXPPerShieldBlock = 8f;
    /// <summary>
    /// Three EVA rewards rank by how much the player did: 3 for a passive stat-roll dodge, 12 for
    /// an active dodge and 15 for dodging a boss slam.
    /// </summary>
    [Tooltip("EVA XP for dodging boss slam")]
    public float evaXPPerBossDodge = 15f;

    // ═══════════════════════════════════════════════════════
    //  ENEMY SCALING
    // ═══════════════════════════════════════════════════════

    [Header("Enemy - Health")]
    [Tooltip("HP = hpBase + wave * hpPerWave + wave^hpScalingPower")]
    public float enemyHPBase = 20f;
    /// <summary>
    /// Worked: wave 1 has 20 + 14 + 1 = 35, wave 4 has 20 + 56 + 8 = 84, and wave 100 has 20 +
    /// 1,400 + 1,000 = 2,420. The linear term leads until wave 196, where wave^1.5 equals 14 ×
    /// wave, and the power term dominates after that.
    /// </summary>
    public float enemyHPPerWave = 14f;
    /// <summary>
    /// Small changes here move late waves hugely. At wave 100, a power of 1.6 gives 100^1.6 ≈ 1,585
    /// instead of 1,000, while wave 1 stays at 1 either way.
    /// </summary>
    public float enemyHPScalingPower = 1.5f;

    [Header("Enemy - Speed")]
    [Tooltip("Speed = speedBase + sqrt(wave) * speedScaling")]
    public float enemySpeedBase = 1.2f;
    /// <summary>
    /// Wave 16 moves at 1.2 + 4 × 0.25 = 2.2, and wave 100 moves at 3.7. The square root slows the
    /// climb: wave 400 would still reach only 6.2.
    /// </summary>
    public float enemySpeedScaling = 0.25f;

    [Header("Enemy - Damage")]
    [Tooltip("Damage = dmgBase + wave * dmgPerWave")]
    public float enemyDmgBase = 8f;
    /// <summary>
    /// Linear: wave 10 hits for 23 and wave 100 for 158. A wave 100 boss at bossDamageMultiplier
    /// 1.5 hits for 237.
    /// </summary>
    public float enemyDmgPerWave = 1.5f;

    [Header("Enemy - XP")]
    [Tooltip("XP = xpBase + wave * xpPerWave")]
    public int enemyXPBase = 10;
    /// <summary>
    /// Both fields are ints, so the result is exact. Wave 10 yields 40, and a wave 10 boss at
    /// bossXPMultiplier 10 yields 400.
    /// </summary>
    public int enemyXPPerWave = 3;

    [Header("Enemy - Cores")]
    [Tooltip("Minimum Monster Core drop count from a non-boss enemy kill (inclusive). The actual drop is a uniform roll between coreDropMin and coreDropMax. Raise = floor goes up; lower = floor goes down. Read by BaseEnemyAI line 1590; also used as one half of the per-enemy average at WaveManager lines 1215 and 2242.")]
    [FormerlySerializedAs("goldDropMin")] public int coreDropMin = 1;
    /// <summary>
    /// Both ends are inclusive, so the defaults 1 and 2 average 1.5 cores a kill. Keep coreDropMin
    /// at or below this. The FormerlySerializedAs tags let assets saved under the old field names
    /// load those values into these fields. Removing the tags sends any asset not re-saved since
    /// the rename back to the initializers.
    /// </summary>
    [Tooltip("Maximum Monster Core drop count from a non-boss enemy kill (inclusive). Pairs with coreDropMin. Raise = ceiling goes up; lower = ceiling goes down. Read by BaseEnemyAI line 1590 and WaveManager lines 1215 and 2242.")]
    [FormerlySerializedAs("goldDropMax")] public int coreDropMax = 2;

    [Header("MC Economy - local fallbacks (server is the live source)")]
    [Tooltip("Per-player daily MC cap fallback used when MetaProgression has no cached server value yet.")]
    public long mcDailyCapFallback = 50_000_000L;
    /// <summary>
    /// The product is 4,500,000,000, more than an int can hold (about 2.1 billion). That is why
    /// both fields are long and the literals carry the L suffix. With int literals, this constant
    /// multiplication would not compile.
    /// </summary>
    [Tooltip("Vault cap fallback (daily cap × vault days). Used same way as mcDailyCapFallback.")]
    public long mcVaultCapFallback = 50_000_000L * 90L;

    [Header("Training Chest")]
    [Tooltip("Base XP cost at level 1.")]
    public float trainingChestXPBase = 100f;
    /// <summary>
    /// Worked: level 1 costs 100, level 3 costs 100 × 1.96 = 196, level 5 about 384, and level 10
    /// about 2,066. The cost roughly doubles every two levels.
    /// </summary>
    [Tooltip("XP cost growth rate per level (xp = base * growth^(level-1)).")]
    public float trainingChestXPGrowth = 1.4f;

    // ═══════════════════════════════════════════════════════
    //  BOSS SCALING
    // ═══════════════════════════════════════════════════════

    [Header("Boss Multipliers")]
    [Tooltip("Multiplier on boss maxHealth vs a normal enemy of the same wave. 10 = bosses have 10x the HP. Raise = bosses tank longer; lower = bosses die faster. Read by BaseEnemyAI line 603 and WaveManager line 2251.")]
    public float bossHPMultiplier = 10f;
    /// <summary>
    /// Worked at wave 10: a normal enemy has about 192 HP, so a boss has about 1,916. Normal speed
    /// there is 1.2 + 0.25 × sqrt(10) ≈ 1.99, and the 0.7 multiplier gives a boss about 1.39.
    /// </summary>
    [Tooltip("Multiplier on boss moveSpeed vs a normal enemy. 0.7 = bosses are 30% slower than regular enemies (so the player has time to read telegraphs). Raise = quicker bosses; lower = sluggish bosses. Read by BaseEnemyAI line 605.")]
    public float bossSpeedMultiplier = 0.7f;
    /// <summary>
    /// Stacks on the wave damage curve. At wave 20 a normal enemy hits for 38 and a boss for 57.
    /// </summary>
    [Tooltip("Multiplier on boss attackDamage on top of the wave damage curve. 1.5 = bosses hit 50% harder than normal enemies. Raise = punishing bosses; lower = easier. Read by BaseEnemyAI line 607.")]
    public float bossDamageMultiplier = 1.5f;
    /// <summary>
    /// An int, so the XP multiple is always whole. Wave 20's normal 70 XP becomes 700 on a boss.
    /// </summary>
    [Tooltip("Multiplier on the XP drop a boss yields vs a normal enemy of the same wave. 10 = a boss kill is worth 10x a regular kill. Raise = bigger XP swing on boss waves; lower = smaller. Read by BaseEnemyAI line 606 and WaveManager line 2252.")]
    public int bossXPMultiplier = 10;

    // ═══════════════════════════════════════════════════════
    //  ENEMY BEHAVIOR
    // ═══════════════════════════════════════════════════════

    [Header("Enemy - Touch Damage")]
    [Tooltip("Seconds an enemy must wait between touch-damage hits on the tree. Raise = tree takes hits less often (easier); lower = tree bleeds faster (harder). Read by BaseEnemyAI line 395.")]
    public float treeTouchCooldown = 2f;

    /// <summary>
    /// Any single stun is held to 2 seconds. knockbackStunDuration (0.5) and
    /// gravityWellCrushStunDuration (0.1) sit well under it with the defaults.
    /// </summary>
    [Header("Enemy - Stun")]
    [Tooltip("Hard cap on stun duration applied to a single enemy, regardless of source. Raise = longer maximum stuns possible; lower = stuns clamp shorter. Read by BaseEnemyAI line 394.")]
    public float maxStunDuration = 2f;
    /// <summary>
    /// The i-frame starts when the stun ends. After a full 2 second stun, a regular enemy can be
    /// stunned again 2.3 seconds after the first stun began, and a boss after 2.5 seconds.
    /// </summary>
    [Tooltip("Seconds of invulnerability a regular enemy gets after coming out of stun (prevents instant re-stun). Raise = bigger gap between stuns; lower = re-stun lands sooner. Read by BaseEnemyAI line 396.")]
    public float stunIframeDuration = 0.3f;
    [Tooltip("Seconds of invulnerability a boss gets after coming out of stun (longer than the normal version because boss stuns are harder to land). Raise = bigger gap between boss stuns; lower = quicker re-stun. Read by BaseEnemyAI line 601.")]
    public float bossStunIframeDuration = 0.5f;

    // ═══════════════════════════════════════════════════════
    //  WAVE MANAGER
    // ═══════════════════════════════════════════════════════

    [Header("Wave Timing")]
    [Tooltip("Seconds of rest between waves (player can cut it short with the HUD button). Raise = more breathing room between waves; lower = waves chain faster. Read by WaveManager wave loop.")]
    public float timeBetweenWaves;
    /// <summary>
    /// Dropping 0.1 a wave from 2, the interval reaches the 0.5 floor after fifteen reductions.
    /// From then on every wave spawns at that same cadence, so later pressure has to come from
    /// counts and enemy stats.
    /// </summary>
    [Tooltip("Initial seconds between enemy spawns at wave 1. Drops by spawnIntervalReductionPerWave each wave but never goes below minSpawnInterval. Raise = slower spawn cadence at the start; lower = denser. Read by WaveManager line 350.")]
    public float baseSpawnInterval = 2f;
    [Tooltip("Spawn interval reduction per wave")]
    public float spawnIntervalReductionPerWave = 0.1f;
    [Tooltip("Hard floor for the spawn interval. baseSpawnInterval shrinks each wave but never drops below this. Raise = late-wave spawn cadence stays calmer; lower = late waves spawn in a flood. Read by WaveManager line 350.")]
    public float minSpawnInterval = 0.5f;
    [Tooltip("Safe-path gap before the next wave - HUD button lets the player skip it early")]
    public float waveAdvanceTimeout = 10f;
    [Tooltip("DEPRECATED (v0.11c): old eject pushed enemies mid-distance from portal toward tree after a single burst. Kept for backward compat but unused by WaveSpawnPortal.DestabilizingDeath, which spawns each ejected enemy directly at halfway-between-portal-and-grass-edge.")]
    public float portalEjectDistanceFraction;
    /// <summary>
    /// Worked: a portal 40 units from the tree ejects an enemy halfway to this 3 unit ring, about
    /// 21.5 units from the tree, before portalEjectDistanceMultiplier is applied. This value is
    /// separate from treeRingRadius (20).
    /// </summary>
    [Tooltip("Radius of the grass ring around the tree. Used to place ejected enemies at the halfway point between a dying portal and this ring.")]
    public float grassRingRadius = 3f;
    [Tooltip("Resting/bobbing height of ground pickups (XP orbs, cores, potions, samples). Raised 0.3 -> 0.55 session 237 so drops sit visibly on TOP of the grass instead of sinking into the blades.")]
    public float pickupRestHeight = 0.55f;
    /// <summary>
    /// This field and the three after it have no initializer, so a newly created asset starts them
    /// at 0. Their working values exist only in the saved asset and need setting by hand on a fresh
    /// one.
    /// </summary>
    [Tooltip("Seconds between sequential ejections when a portal is destroyed mid-spawn. Smaller = more rapid-fire.")]
    public float portalEjectCadenceSeconds;
    [Tooltip("Minimum seconds the destabilize shake plays after a portal hits 0 HP, independent of queued-enemy count. Ensures a visible 'losing containment' beat even when the queue is empty.")]
    public float portalShakeMinDuration;
    [Tooltip("Knockback duration applied to enemies ejected by a dying portal. Longer than the global knockbackDuration so the smash-launch reads as an arc instead of a teleport.")]
    public float portalEjectKnockbackDuration;
    /// <summary>
    /// For the portal 40 units out, the gap to the 3 unit ring is 37. At 1 the enemy lands 18.5
    /// from the portal, at 1.5 it lands 27.75 from the portal (12.25 from the tree), and at 2 it
    /// lands on the ring itself.
    /// </summary>
    [Tooltip("Multiplier on the eject smash distance. 1.0 = enemies land halfway between the portal and the grass ring (legacy default). >1 = launches them farther toward the tree. Speed scales with distance over the same duration so the arc reads cleaner.")]
    public float portalEjectDistanceMultiplier;
    /// <summary>
    /// 0.14 against the 3 unit portalVisualRadius is under 5% of the portal's size, so even the
    /// peak shake stays a tremor of the oval rather than a move.
    /// </summary>
    [Tooltip("Peak destabilize shake distance (metres) at the end of the ramp. The dying portal starts with a barely-there tremor and builds gradually to this violent shake by portalShakeMinDuration. Portal oval radius is portalVisualRadius (~3m). Halved 0.28 -> 0.14 session 237 (lead: good shake, moved too far). Raise for more violence.")]
    public float portalDestabilizeMaxOffset = 0.14f;

    // ═══════════════════════════════════════════════════════
    //  OFFLINE / NETWORK RESILIENCE
    // ═══════════════════════════════════════════════════════

    [Header("Network / Offline")]
    [Tooltip("Grace period after hub load before the background submit-retry loop starts polling")]
    public float offlineSubmitInitialGraceSeconds = 30f;
    /// <summary>
    /// The first retry comes 30 seconds after the hub loads and later ones every 60. A submit still
    /// failing from hub load is tried at about 30, 90, 150 seconds and onward.
    /// </summary>
    [Tooltip("Interval between background retries of a pending run submit when wallet is authenticated but prior submit failed")]
    public float offlineSubmitRetryIntervalSeconds = 60f;
    [Tooltip("How often the in-app updater checks the download's progress, in seconds (sideloaded Android only).")]
    public float updateDownloadPollSeconds = 0.5f;
    /// <summary>
    /// At the 0.5 second poll this is 60 polls in a row with no new bytes. Slow but moving
    /// downloads never reach it.
    /// </summary>
    [Tooltip("Give up on an in-app update download after this many seconds with no new bytes, and fall back to the browser. A big APK on a slow connection is normal; a download that has not moved at all is not.")]
    public float updateDownloadStallTimeoutSeconds = 30f;

    [Header("Wave Counts (legacy floor/cap; per-enemy ramps live in enemyDebuts)")]
    [Tooltip("Floor on total slot count after debut composition. Defensive against a debut roster that would produce zero (e.g. all enemies have debutWave > current).")]
    public int waveCountMin = 1;
    /// <summary>
    /// The floor and the cap act last. A debut roster summing to 0 becomes 1, and one summing to 90
    /// becomes 64.
    /// </summary>
    [Tooltip("Hard cap on total slot count regardless of debut ramps. Late-game safety so a wide roster + fast ramp doesn't pin the spawner.")]
    public int waveCountMax = 64;

    /// <summary>
    /// The initializer gives a fresh asset an empty list rather than null. By the tooltip's rule,
    /// that means a new asset starts with the teaching run off and hands wave 1 to the debut
    /// roster.
    /// </summary>
    [Header("The teaching run: one family per block, then everything mixed")]
    [Tooltip("The opening, block by block, in ascending order of " +
             "throughWave. A block's last wave is a boss wave and " +
             "brings that family's own king. Past the last block the " +
             "debut roster takes over and mixes every family that has " +
             "debuted. An EMPTY list turns the teaching run off and " +
             "hands every wave to the roster. EVERY NUMBER IN EVERY " +
             "ROW IS A TEST PLACEHOLDER.")]
    public List<WaveCurriculumBlock> waveCurriculum =
        new List<WaveCurriculumBlock>();

    [Tooltip("How many enemies on wave 1. BALANCE, AND UNSET. This is " +
             "a placeholder so the wave can be played. It is not a " +
             "decision. The lead has said he does not know whether wave " +
             "1 is one enemy or a hundred, and the balance pass answers " +
             "that.")]
    public int   openingTourFirstWaveCount  = 3;
    [Tooltip("How many enemies on every wave after the first, before " +
             "the ramp is added. BALANCE, AND UNSET: a placeholder that " +
             "keeps the run playable.")]
    public int   openingTourWaveCount       = 6;
    /// <summary>
    /// At 0.25 a wave the ramp adds one enemy per four waves before any rounding: about +10 by wave
    /// 41 and +25 by wave 101. Starting from 6, it reaches the cap of 64 only after about 232 waves
    /// of ramp.
    /// </summary>
    [Tooltip("Extra enemies added per wave, on top of " +
             "openingTourWaveCount, so the run keeps climbing. The " +
             "mechanism is a per-wave ramp clamped by waveCountMax, and " +
             "that stands. THE RATE IS BALANCE AND IS UNSET.")]
    public float openingTourRampPerWave     = 0.25f;
    /// <summary>
    /// Worked: if an ordinary block wave has 8 enemies, a block boss wave at 0.5 brings 4 beside
    /// the king, at 1 brings all 8, and at 0 brings none.
    /// </summary>
    [Tooltip("What fraction of an ordinary block wave the ESCORT is on " +
             "the block's boss wave. The king is the event on that " +
             "wave, so it arrives with the small version of itself on " +
             "the field rather than in a vacuum, but not with a full " +
             "wave in front of it. 1 = a full wave beside the king. 0 = " +
             "the king fights alone. THE VALUE IS A TEST PLACEHOLDER.")]
    public float openingTourBossEscortFraction = 0.5f;

    [Header("Boss Waves")]
    [Tooltip("The first wave that is a boss. Nothing before this wave " +
             "gets a boss, and the cadence is counted from here rather " +
             "than from wave 1, so changing the opening length does not " +
             "shift the whole cadence underneath it. THE VALUE IS " +
             "BALANCE AND IT IS NOT SET HERE. The settled cadence is a " +
             "boss every five waves. The number belongs on the server " +
             "balance sheet as wave_shape.boss_first_wave.")]
    public int firstBossWave = 5;
    /// <summary>
    /// With first 5 and interval 5, boss waves fall on 5, 10, 15 and so on. The rush cadence starts
    /// at 20 and steps by 15, both multiples of 5. With these defaults every rush wave (20, 35, 50,
    /// 65) is also boss-aligned, and the rush takes that wave.
    /// </summary>
    [Tooltip("Waves between bosses after the first one. Boss waves are " +
             "also gated by IsRushWave(): if a wave is BOTH boss-aligned " +
             "and rush-aligned, the rush wins. FIVE is the settled " +
             "design, so bosses land on 5, 10, 15, 20 and so on, which " +
             "is also where each teaching block ends. The cadence still " +
             "belongs on the server balance sheet as " +
             "wave_shape.boss_wave_interval, and this field is the " +
             "client's copy of it until Stage 2 moves it.")]
    public int bossWaveInterval = 5;

    [Header("Rush Waves")]
    [Tooltip("First wave a Rush can occur on. No rush waves before " +
             "this number, regardless of cadence. See " +
             "REFs/Wave_Portal_Position_Design_2026-05-02.md.")]
    public int rushStartWave = 20;
    /// <summary>
    /// Rush waves fall on 20, 35, 50, 65, 80 and onward. The gap between rushes stays 15 however
    /// late the run goes.
    /// </summary>
    [Tooltip("Once rushes have started (>= rushStartWave), this is the " +
             "cadence between them. Rushes hit at rushStartWave, " +
             "rushStartWave + rushWaveInterval, " +
             "rushStartWave + 2*rushWaveInterval, etc.")]
    public int rushWaveInterval = 15;
    /// <summary>
    /// Worked: for a normal wave of 24 enemies, 1 spreads those 24 across all 8 portals at once,
    /// and 8 gives each portal the full 24, 192 in all.
    /// </summary>
    [Tooltip("Rush wave per-portal multiplier. 1 = same total enemy " +
             "count as a normal wave but spawned in parallel from all 8 " +
             "portals (timing pressure only). 8 = each portal fires the " +
             "full roster (8x total, very brutal).")]
    public int rushPortalMultiplier = 1;

    [Header("Portal Positioning (see REFs/Wave_Portal_Position_Design_2026-05-02.md)")]
    [Tooltip("Last wave where ONLY the 5 bottom portals (S, E, W, SE, " +
             "SW) can fire. From the next wave onwards, all 8 portals " +
             "are eligible.")]
    public int bottomOnlyUntilWave = 5;
    /// <summary>
    /// With bottomOnlyUntilWave 5 and this at 100, waves 6 to 100 may use all 8 portals but must
    /// keep the active ones touching. Gaps open from wave 101 and widen by one slot every
    /// spreadStepWaves (9).
    /// </summary>
    [Tooltip("Last wave where active portals MUST be touching each " +
             "other on the ring. From the next wave onwards, gaps are " +
             "allowed and grow over time.")]
    public int adjacencyUntilWave = 100;
    [Tooltip("Waves between each +1 increase to the maximum gap " +
             "allowed between active portals on the ring (after the " +
             "adjacency window ends).")]
    public int spreadStepWaves = 9;
    /// <summary>
    /// The count is 1 plus one for every 28 waves past wave 1, rounded down: wave 29 has 2 and wave
    /// 197 reaches the cap of 8. A step of 14 would reach 8 portals by about wave 99.
    /// </summary>
    [Tooltip("Waves between each +1 portal added to the active count. " +
             "Capped at 8 portals total. Default 28: wave 1=1 portal, " +
             "wave 100=4 portals, wave 197+=8 portals.")]
    public int portalCountStepWaves = 28;

    // ═══════════════════════════════════════════════════════
    //  WAVE COMPOSITION
    // ═══════════════════════════════════════════════════════

    [Header("Wave Composition (debut roster)")]
    [Tooltip("Per-enemy debut + ramp config. Wave composition = sum of " +
             "all entries with debutWave <= currentWave. Adding a new " +
             "enemy type = add a row + extend EnemySlotKind enum + extend " +
             "WaveManager.SpawnSlotByKind/DeriveEnemyType. Keep the list " +
             "in ascending debutWave: the server walks it in the same order " +
             "and the two must agree exactly. EVERY NUMBER IN EVERY ROW IS " +
             "BALANCE AND IS UNSET. Which enemy debuts when, how many arrive, " +
             "how fast the count ramps and where it caps are all " +
             "placeholders that the balance pass sets.")]
    public List<WaveEnemyDebut> enemyDebuts = new List<WaveEnemyDebut>();

    // ═══════════════════════════════════════════════════════
    //  COMBAT MECHANICS
    // ═══════════════════════════════════════════════════════

    [Header("Universal Knockback")]
    [Tooltip("Base knockback speed for weight 1. Weight 2/3 multiply this.")]
    public float baseKnockbackSpeed = 2.0f;
    [Tooltip("STR contribution to knockback per total STR point")]
    public float knockbackSTRScale = 0.05f;
    /// <summary>
    /// Taken as 0.15 per stack, five Gravity Stone stacks add 75% and ten add 150% to knockback.
    /// </summary>
    [Tooltip("Knockback bonus per Gravity Stone perk stack (0.15 = +15% per stack)")]
    public float knockbackPerkPerStack = 0.15f;
    [Tooltip("Universal push duration in seconds")]
    public float knockbackDuration = 0.3f;
    /// <summary>
    /// The push lasts 0.3 seconds but the stun 0.5, so a knocked-back enemy stands stunned for
    /// about 0.2 seconds after it stops sliding.
    /// </summary>
    [Tooltip("Universal stun duration during knockback")]
    public float knockbackStunDuration = 0.5f;

    /// <summary>
    /// Both fatality fields have no initializer. A new asset starts with the window off and a 0
    /// second duration, and the working values live only in the saved asset.
    /// </summary>
    [Header("Combat - Fatality Window")]
    [Tooltip("Keep a body hittable for a moment after it dies, during its death animation. Extra hits show numbers and effects and can knock the body away, but hand out NOTHING - no cores, no XP, no stat XP, no quest credit. The kill itself still counts exactly once, at the moment health hit zero.")]
    public bool fatalityWindowEnabled;
    [Tooltip("How long the body stays hittable after death, in seconds. A split second - long enough that an attack already in flight connects, short enough that it never feels like fighting a corpse.")]
    public float fatalityWindowDuration;

    // ═══════════════════════════════════════════════════════
    //  SHIELD BLOCK (Sword and Shield)
    // ═══════════════════════════════════════════════════════

    [Header("Shield Block")]
    [Tooltip("Shield block arc in degrees (frontal cone)")]
    public float shieldBlockArc = 120f;
    /// <summary>
    /// At a walk speed of 4, blocking slows the player to 3.4. The 120 degree arc above covers 60
    /// degrees either side of facing.
    /// </summary>
    [Tooltip("Player walk-speed multiplier while the Sword & Shield block is held. 0.85 = the player walks 15% slower while blocking. Raise = the speed penalty shrinks; lower = blocking slows you more. Read by SwordShieldAttack line 41.")]
    public float shieldWalkSpeedMult = 0.85f;

    // ═══════════════════════════════════════════════════════
    //  BOSS SLAM
    // ═══════════════════════════════════════════════════════

    [Header("Boss Slam")]
    [Tooltip("Currently not read in code; YAML still serializes 4.5. Left over from an older player-side slam pass (BossBehavior + SporeKingBehavior use their own bossSlam* / sporeKingSlam* fields lower in the file). Future code cleanup may drop the four slam* fields under this header.")]
    public float slamHoverDuration = 4.5f;
    [Tooltip("Currently not read in code (see slamHoverDuration note above). YAML still serializes 0.4.")]
    public float slamDriftSpeedPercent = 0.4f;
    [Tooltip("Currently not read in code (see slamHoverDuration note above). YAML still serializes 3.")]
    public float slamCooldown = 3f;
    [Tooltip("Currently not read in code (see slamHoverDuration note above). YAML still serializes 4.")]
    public float slamSettleDuration = 4f;

    // ═══════════════════════════════════════════════════════
    //  DODGE WARNING
    // ═══════════════════════════════════════════════════════

    [Header("Dodge Warning")]
    [Tooltip("Base warning range above touch range")]
    public float dodgeWarningRangeBonus = 0.5f;
    /// <summary>
    /// 3 seconds per enemy between warning pulses. Two enemies closing together can still each
    /// pulse, since the cooldown is per enemy.
    /// </summary>
    [Tooltip("Cooldown between dodge-warning indicator pulses per enemy.")]
    public float dodgeWarningCooldown = 3f;
    [Tooltip("The most the \"!\" warning may grow with its enemy's body scale. It is parented, so a boss the size of a house would otherwise wear an exclamation the size of a door. 3 to 2 on 2026-08-15: the King's was still too big in play.")]
    public float dodgeWarningMaxScale = 2f;
    /// <summary>
    /// At 0.5 seconds, the slow from a successful dodge outlasts the 0.3 second dodge itself by
    /// about 0.2 seconds.
    /// </summary>
    [Tooltip("Active dodge - slow effect duration applied to enemies after a successful dodge.")]
    public float activeDodgeSlowDuration = 0.5f;

    // ═══════════════════════════════════════════════════════
    //  ENEMY BITE VFX
    // ═══════════════════════════════════════════════════════

    [Header("Enemy - Bite VFX")]
    [Tooltip("Cooldown between bite-VFX spawns per enemy on the player (rate limit).")]
    public float biteVFXCooldown = 0.8f;

    // ═══════════════════════════════════════════════════════
    //  HIT FEEL (HitJuice - hitstop + screen shake)
    // ═══════════════════════════════════════════════════════

    [Header("HitJuice - Hitstop / Shake")]
    [Tooltip("Time scale applied during a hitstop freeze (close to 0 = harder freeze).")]
    public float hitstopTimeScale = 0.05f;
    /// <summary>
    /// hitstopTimeScale 0.05 runs the game at a twentieth of normal speed. A 0.05 second freeze
    /// counted in real seconds, such as critFreezeDuration, lets only about 0.0025 seconds of game
    /// time pass.
    /// </summary>
    [Tooltip("Default screen-shake intensity used by HitJuice.Shake.")]
    public float defaultShakeIntensity = 0.3f;
    [Tooltip("Default screen-shake duration used by HitJuice.Shake.")]
    public float defaultShakeDuration = 0.2f;

    /// <summary>
    /// At 6.5 units a second with 0.9 units between bands, a fixed point on the lane sees a new
    /// band about every 0.14 seconds, roughly seven a second. Raising the speed without widening
    /// the spacing makes the flow both faster and busier.
    /// </summary>
    [Header("Ground Telegraphs - the flow (one look for painted danger ground)")]
    [Tooltip("World units a second the bright bands sweep along a painted " +
             "lane (and inward across a smash ring). The flow says WHICH WAY " +
             "the attack travels, so it wants to read at a glance; it does not " +
             "need to match the attack's real speed. 0 parks the bands. Started " +
             "on the Blocker family 2026-08-15; the plan of record is every " +
             "ground telegraph in the game moves onto this one look (backlog, " +
             "audit step).")]
    public float telegraphFlowSpeed = 6.5f;

    /// <summary>
    /// Because spacing is in world units, an 11 unit lane carries about 12 bands whoever paints it.
    /// A small cube and the king show the same stripe density.
    /// </summary>
    [Tooltip("World units between one bright band and the next. World units " +
             "and not edges on purpose: the King's lane and a small cube's lane " +
             "wear the same stripes, which is what makes them read as the same " +
             "warning.")]
    public float telegraphFlowSpacing = 0.9f;

    /// <summary>
    /// Range limits only the Inspector slider. A value written from code, or edited straight into
    /// the asset file, is not clamped by it.
    /// </summary>
    [Tooltip("How hard a band brightens the telegraph, 0 to 1. 0 turns the " +
             "flow off entirely and leaves the flat tint every telegraph drew " +
             "before.")]
    [Range(0f, 1f)]
    public float telegraphFlowStrength = 0.45f;

    /// <summary>
    /// Every Blocker field measured in edges multiplies by this, and world-unit fields do not.
    /// blockerChargeSquares 5 is 11 units at 2.2, while blockerCageJoinDistance stays 31 whatever
    /// the edge. World speed is the edge over the flip time: 2.2 / 0.7 ≈ 3.1 walking and 2.2 / 0.2
    /// = 11 charging.
    /// </summary>
    [Header("Enemy - Blocker (the flipping cube)")]
    [Tooltip("The cube's edge, in world units: its body size AND its " +
             "stride, since one flip carries exactly one edge. Raised from " +
             "1.7 to 2.2 on 2026-08-14 (the lead: they should feel like " +
             "cubes that are dangerous and trap you). " +
             "🔴 SIZE IS SPEED for every value tuned in flip seconds, so " +
             "the general walk and the charge were re-derived the same day, " +
             "and the forming run is stored as a world speed so it cannot " +
             "move at all. Everything tuned in EDGES (shimmy reach, wall " +
             "thickness, shove, smash) scales along by construction; spaces " +
             "the player moves through only ever got BIGGER with this, per " +
             "the lead's rule.")]
    public float blockerCubeEdge = 2.2f;

    /// <summary>
    /// Raising blockerCubeEdge without touching this raises walking speed in proportion, because
    /// the distance per flip grows and the time does not. A 2.6 edge at 0.7 would walk about 3.7.
    /// </summary>
    [Tooltip("Seconds for one flip. This is the ONLY speed control the " +
             "Blocker has: it always travels exactly one cube edge per flip, " +
             "so shortening this is the only way to make it faster. Do not " +
             "add a separate speed value. 0.7 of a 2.2 edge is about 3.1 " +
             "world units a second: slowed on 2026-08-14 (was 0.45 of a 1.7 " +
             "edge, 3.8 a second) because the bigger cube at the old flip " +
             "time would have WALKED faster, and the lead wanted them slower " +
             "in general.")]
    public float blockerFlipSeconds = 0.7f;
    /// <summary>
    /// Flip plus settle is one walking step: 0.7 + 0.25 = 0.95 seconds for 2.2 units. That averages
    /// about 2.3 units a second once the pause is counted.
    /// </summary>
    [Tooltip("Seconds it sits still between flips. This pause is the " +
             "player's warning, so cutting it to zero removes the only " +
             "chance they get to move.")]
    public float blockerSettleSeconds = 0.25f;
    [Tooltip("How evenly the quarter turn is spread across the flip. 0 is a " +
             "constant turn rate, which is what reads as a cube tipping over " +
             "an edge. 1 is the old quadratic build-up, where the cube is " +
             "still nearly flat at the halfway point while its middle has " +
             "already travelled most of the way forward: that combination is " +
             "what made it look like it was sliding rather than rolling. " +
             "Keep this low. It is a lean, not a curve.")]
    [Range(0f, 1f)]
    public float blockerTumbleEase = 0.1f;
    [Tooltip("How much it squashes while waiting. Visual only, never moves " +
             "the cube itself.")]
    public float blockerJiggleAmount = 0.05f;
    [Tooltip("LIVE TOGGLE. On: the eyes are painted on one side of the cube " +
             "and RIDE it, so a flip toward you puts them face down on the " +
             "ground and the roll becomes something you can actually see. " +
             "Off: the eyes stay pinned to the direction of travel and never " +
             "move. The body itself is a perfectly symmetric cube, so it looks " +
             "identical at every quarter turn: the eyes are the only thing " +
             "that can ever show which way it is rolling.")]
    public bool blockerFaceTumbles = true;

    /// <summary>
    /// The pair is a range, so keep the gap minimum at or below the maximum. The 0.1 second blink
    /// is short against even the 2.5 second minimum gap, so the eyes are open over 96% of the time.
    /// </summary>
    [Tooltip("Shortest and longest gap between blinks, in seconds. Each " +
             "Blocker gets its own timing so a crowd of them never blinks " +
             "together, which is the whole trick: a group that blinks in " +
             "unison reads as one puppet, and a group that does not reads as " +
             "a crowd of individuals.")]
    public float blockerBlinkGapMin = 2.5f;
    public float blockerBlinkGapMax = 6f;
    [Tooltip("How long a blink lasts. Short: a blink you can time is a " +
             "twitch.")]
    public float blockerBlinkSeconds = 0.1f;

    /// <summary>
    /// The wall is the outer ring of an n by n grid, 4n − 4 cubes: 20 at 6, 28 at 8 and 44 at the
    /// Range maximum of 12. That leaves an (n − 2) by (n − 2) patch open. At the 2.2 edge the
    /// default grid is 13.2 units across with 8.8 open inside.
    /// </summary>
    [Header("Boss - Blocker trap")]
    [Tooltip("How many squares wide the GRID the cubes build around the " +
             "player is. The cubes fill its outer ring, one cube per " +
             "square, touching, so the finished wall is solid and the " +
             "player cannot walk out of it. 6 means a 6x6 grid: 20 " +
             "cubes in the wall and a 4x4 patch of open ground in the " +
             "middle to fight on. Keep it even so the player stands in " +
             "the middle rather than on a square.")]
    [Range(4, 12)]
    public int blockerTrapGridSize = 6;
    [Tooltip("Once a Blocker has taken its place in the wall it LOCKS: " +
             "it stops moving, cannot be pushed, and cannot be hurt at " +
             "all until the wall itself moves. Turn this off to make " +
             "them merely stop instead.")]
    public bool blockerTrapLocks = true;
    /// <summary>
    /// The distances in this block nest: blockerStopDistance 16, this 21, blockerCageJoinDistance
    /// 31 and blockerTreeSiegeDistance 44. All four are in world units, so unlike the edge-measured
    /// fields they do not follow blockerCubeEdge and need rescaling by hand if the edge changes.
    /// </summary>
    [Tooltip("How close the player has to be before the cubes start " +
             "building a grid around them at all. Outside this they " +
             "just chase. Scaled 16 to 21 with the 2.2 edge (2026-08-14): " +
             "the box itself grew by the same factor, so the distances " +
             "around it move together.")]
    public float blockerTrapReleaseDistance = 21f;
    [Tooltip("🔴 KEEP THIS AT 0. It lifts the whole cube off the soil, and " +
             "the cube pivots on its own bottom edge, so any lift puts the " +
             "pivot IN THE AIR. A block turning about a line hanging in " +
             "mid air with nothing under it does not read as rolling on " +
             "the ground, it reads as spinning. It was set to 0.5 to stop " +
             "the grass covering the lower third, and that cure was far " +
             "worse than the problem. Fix grass coverage some other way.")]
    public float blockerGroundClearance = 0f;

    [Tooltip("How close the player has to get before a Blocker that is not " +
             "yet part of a cage stops what it was doing and runs them down. " +
             "It paints the lane, sits up on the spot for the telegraph, and " +
             "then tips flat out down it. Bigger means they commit from " +
             "further away and the field feels more aggressive; smaller " +
             "means you can walk past one that is on its way to a corner.")]
    public float blockerStopDistance = 16f;
    /// <summary>
    /// 0.7 seconds equals one ordinary walking flip. The dodge window lasts as long as it takes a
    /// cube to cross one square at its normal pace.
    /// </summary>
    [Tooltip("Seconds a charging Blocker sits up on the spot with its lane " +
             "painted before it goes. 🔴 THIS PAUSE IS THE ONLY WARNING and " +
             "it is the whole dodge, so it can never be shorter than a " +
             "player can react to. The cube is OPEN for all of it: attacking " +
             "is the one thing that ever makes a Blocker hittable.")]
    public float blockerChargeTelegraphSeconds = 0.7f;
    /// <summary>
    /// The lane is blockerChargeSquares × blockerCubeEdge long, 5 × 2.2 = 11 units. It is covered
    /// in five 0.2 second tips with near-zero 0.03 settles between, about 1.1 seconds in all.
    /// </summary>
    [Tooltip("How many squares a charge carries a Blocker. It commits to " +
             "ONE compass direction at the telegraph and never re-aims, so " +
             "this is exactly how far the painted lane runs. Raised 3 to 5 " +
             "on 2026-08-14 (the lead: the charge should carry further); " +
             "with the 2.2 edge that is an 11 unit lane against the old " +
             "5.1.")]
    public int blockerChargeSquares = 5;
    /// <summary>
    /// 2.2 / 0.2 = 11 units a second during the tip itself. Against runSpeedMax 10, only a player
    /// at the very top of the run tier comes close to matching it.
    /// </summary>
    [Tooltip("Seconds per tip during a charge. Much faster than the " +
             "ordinary walk: this is the moment the thing stops being " +
             "furniture and comes at you. Re-derived 0.16 to 0.2 when the " +
             "edge grew to 2.2 so the roll stays about 11 world units a " +
             "second, just over the player's 10: a chase you can barely " +
             "lose, not a bullet.")]
    public float blockerChargeFlipSeconds = 0.2f;
    [Tooltip("Seconds a charging Blocker pauses between tips. Near zero on " +
             "purpose, so a charge reads as one continuous roll rather than " +
             "a series of hops.")]
    public float blockerChargeSettleSeconds = 0.03f;
    [Tooltip("Seconds before a Blocker that has charged can charge again. " +
             "Without it a cube parked next to the player would roll them " +
             "forever.")]
    public float blockerChargeCooldownSeconds = 1.5f;
    /// <summary>
    /// Range keeps the Inspector between 1 and 8. At 4, no more than four 11-unit lanes are rolling
    /// at once.
    /// </summary>
    [Tooltip("How many Blockers may be charging at the same moment, across " +
             "the whole field. Thirty cubes rolling at the same player from " +
             "every side is not a fight, it is a coin toss.")]
    [Range(1, 8)]
    public int blockerChargeMaxAtOnce = 4;
    [Tooltip("🔴 SECONDS A CUBE GETS TO WALK BACK TO ITS OWN CORNER AFTER A " +
             "SLAM, before the cage slides it into place itself. THE RETURN " +
             "IS GUARANTEED: a cube that survives its dizzy always ends up " +
             "back on its corner, and this only decides whether it walked " +
             "there or was put there. Neither the give-up clocks above nor " +
             "anything else can take its corner while it is on its way " +
             "home, because that corner is already its own and nobody else " +
             "is being offered it. The clock starts when the dizzy ENDS, so " +
             "lying there open costs the cube nothing. It matters because " +
             "the whole cage waits for every corner to be home before it " +
             "sends the next number, so this is also the longest the attack " +
             "can ever pause on one cube. Too short and a clean walk gets " +
             "cut off and finished with a slide; too long and one cube that " +
             "cannot get through freezes the round.")]
    public float blockerWalkHomeSeconds = 3f;
    /// <summary>
    /// If the finished cage is the 13.2 unit default grid, a scale of 1.6 makes the hunting box
    /// about 21 units across before it snaps down to 13.2.
    /// </summary>
    [Tooltip("How big the ESCORT box is compared to the cage it becomes, " +
             "as a multiple. 🔴 THE CAGE HUNTS YOU FIRST: four cubes take the " +
             "corners of a box this many times the size of the finished cage, " +
             "and that box slides along under the player wherever they run. " +
             "No walls while it tracks. The moment all four are on station at " +
             "once the player is cornered, the box freezes, the walls come up, " +
             "and the corners jump in to the real size so the cubes walk the " +
             "cage shut around them. Bigger means more room to run inside it " +
             "and a longer, more dramatic close; smaller means it corners you " +
             "sooner. 1 turns the whole hunt off and pins the cage on the spot " +
             "like the old rule did.")]
    public float blockerEscortBoxScale = 1.6f;
    /// <summary>
    /// 5.5 edges is 12.1 units at the default edge, nearly the whole 13.2 unit grid width. The box
    /// can sit almost a full cage ahead of a running player before blockerCageMaxOffsetFraction
    /// trims it.
    /// </summary>
    [Tooltip("🔴 HOW FAR THE HUNTING BOX LEADS THE PLAYER, in cube edges, " +
             "along the direction they are pushing the stick. The cubes move " +
             "to where the player is GOING rather than where they are, which " +
             "is what makes a cage feel like it is anticipating you instead " +
             "of chasing you. Set to 0 and the box sits exactly on them and " +
             "can never cut anybody off.")]
    public float blockerCageAnticipationEdges = 5.5f;
    /// <summary>
    /// Measured against the half width. For the 13.2 unit grid that is 6.6, so 0.4 moves the box
    /// about 2.6 units toward the open side. The slider stops at 0.8, and
    /// blockerCageMaxOffsetFraction still limits the total.
    /// </summary>
    [Tooltip("🔴 HOW HARD THE CAGE PRESSES THE PLAYER INTO A FINISHED WALL, " +
             "as a fraction of the box's half width. Once a side is walled the " +
             "box slides toward the side that is still OPEN, which pushes the " +
             "player back against the wall that already exists and shortens " +
             "the walk for the corners still missing. 0 turns the press off " +
             "and leaves the box centred on the player.")]
    [Range(0f, 0.8f)]
    public float blockerCagePressFraction = 0.4f;
    /// <summary>
    /// 7 edges is 15.4 units at the default edge. A cube owing a corner from further than that
    /// switches the box from pressing to gathering.
    /// </summary>
    [Tooltip("🔴 WHEN THE CUBES CANNOT REACH THE CORNERS, THE BOX GOES TO " +
             "THEM INSTEAD. If the Blockers that still owe corners are further " +
             "than this many cube edges from the places they are meant to be, " +
             "the cage stops pressing and drifts toward the cubes while " +
             "keeping the player as central as it can, so the shape can " +
             "actually be finished. Below this distance it presses instead.")]
    public float blockerCageGatherEdges = 7f;
    /// <summary>
    /// Lead, press and gather are added first and clamped after. With a 12.1 unit lead and a 6.6
    /// half width, the 0.6 clamp holds the offset to about 4 units, so most of the lead is trimmed.
    /// </summary>
    [Tooltip("The most the hunting box may sit off the player, as a fraction " +
             "of its half width. Everything that moves the box (leading the " +
             "player, pressing them into a wall, going to fetch the cubes) is " +
             "added up and then held inside this, because a box far enough off " +
             "centre stops containing the player at all and the whole thing " +
             "stops reading as a cage around them.")]
    [Range(0f, 0.9f)]
    public float blockerCageMaxOffsetFraction = 0.6f;
    /// <summary>
    /// 4.5 edges is 9.9 units. A cube anywhere within about ten units of its moving corner counts
    /// as on station, far looser than the exact corner the shimmy later finishes.
    /// </summary>
    [Tooltip("How close a cube has to be to its moving escort corner to " +
             "count as ON STATION, in cube edges. All four on station at the " +
             "same moment is what corners the player. 🔴 BE LENIENT: the " +
             "corner is moving with the player, so a cube can only ever hover " +
             "near it, and asking for the exactness the finished cage wants " +
             "would mean the box never snaps at all.")]
    public float blockerEscortStationEdges = 4.5f;
    /// <summary>
    /// A forming flip takes 2.2 / 6.5 ≈ 0.34 seconds at top speed and 2.2 / 5.7 ≈ 0.39 on wave one.
    /// 0.6 covers either with room. Below 0.39, early-wave flips would outlast the grace.
    /// </summary>
    [Tooltip("Seconds a cube keeps its place in the escort after the last " +
             "moment it was really within reach of it. 🔴 IT HAS TO SURVIVE " +
             "A FLIP. A Blocker moves in whole steps of its own width, so its " +
             "distance to a corner changes by a whole cube on every tip, and " +
             "asked as a plain distance a cube hovering by its corner crosses " +
             "the line on nearly every flip: being on station flickered " +
             "several times a second for every cube at once. The snap needs " +
             "all four on station in the same frame, so that made cornering " +
             "close to impossible, and the walls flashed in and out with it. " +
             "Keep it comfortably above the forming flip time (the edge over " +
             "blockerFormingSpeedUnitsMax, about 0.34), which is the flip it " +
             "has to cover. 0 puts the flicker back.")]
    public float blockerEscortStationGraceSeconds = 0.6f;
    /// <summary>
    /// A 10 unit jump in the target, covered in 0.55 seconds, needs about 18 units a second, right
    /// at blockerCageSlideSpeed. Any larger jump is limited by that speed rather than by this time.
    /// </summary>
    [Tooltip("Seconds the hunting box takes to slide to where it wants to " +
             "be. 🔴 THE BOX SLIDES, IT NEVER TELEPORTS. Where it wants to be " +
             "can move most of a cage width in one frame, because the lead " +
             "swings when the player turns and the press flips the moment any " +
             "cube arrives. Written straight on, the corners jumped that far " +
             "too, and a corner that teleports is a corner nothing can ever " +
             "arrive at: no cage ever closed. 0 turns the slide off and puts " +
             "the old jumping back.")]
    public float blockerCageSlideSeconds = 0.55f;
    /// <summary>
    /// 18 is 1.8 times runSpeedMax (10), which gives the box headroom over even a top-speed runner.
    /// </summary>
    [Tooltip("Fastest the hunting box may slide, in world units a second. " +
             "🔴 KEEP IT COMFORTABLY ABOVE THE PLAYER'S RUN (10), or the box " +
             "falls behind the player it is meant to be riding and the hunt " +
             "becomes a chase it always loses.")]
    public float blockerCageSlideSpeed = 18f;
    [Tooltip("Seconds a Blocker knocked off a tracking corner is barred from " +
             "taking that same corner back. 🔴 THIS IS THE PLAYER'S " +
             "COUNTERPLAY: a cube holding a corner of the escort box loses it " +
             "when another cube walks into it, so leading the corner cubes " +
             "through the crowd is how a cage is stopped from ever forming. " +
             "Without a bar it takes the corner straight back and the " +
             "collision costs nothing.")]
    public float blockerEscortKnockOffSeconds = 2f;
    /// <summary>
    /// With the defaults, the 0.5 second gap between this and blockerShockInvulnerableSeconds (1.2)
    /// is the player's free window after a single landing.
    /// </summary>
    [Tooltip("🔴 SECONDS THE PLAYER IS STOPPED DEAD WHEN A BLOCKER LANDS ON " +
             "THEM. No movement and no attacks for the whole of it. It is " +
             "what makes a hit from these read as the weight of a block of " +
             "stone rather than a number leaving the health bar, and it is " +
             "what stops a closing cage being something you can simply walk " +
             "out of while taking chip damage. Every Blocker attack paints " +
             "its ground first, which is what makes taking the controls away " +
             "fair: the player was told and had time to be elsewhere. 🔴 BE " +
             "CAREFUL RAISING IT. A second is a long time in a fight built on " +
             "dodging, and two cubes landing together extend it rather than " +
             "overlapping. 0 turns it off.")]
    public float blockerShockSeconds = 0.7f;
    [Tooltip("🔴 SECONDS THE PLAYER CANNOT BE HURT AFTER A BLOCKER LANDS ON " +
             "THEM, and it is deliberately LONGER than the shock above. A " +
             "stopped player standing in a crowd with only the ordinary " +
             "i-frame gets hit again before they can move and then again after " +
             "that, which is not a fight, it is a death sentence for one " +
             "mistake. Being caught costs the beat you are frozen for and " +
             "then hands you a moment of your own to get out of where you are " +
             "standing. Keep it above blockerShockSeconds or the shock " +
             "becomes a trap.")]
    public float blockerShockInvulnerableSeconds = 1.2f;
    /// <summary>
    /// 1.5 edges is 3.3 units carried over the 0.3 seconds below, a push of 11 units a second, the
    /// same as the charge roll itself.
    /// </summary>
    [Tooltip("How far a charging Blocker shoves the player when its roll " +
             "lands on them, in cube edges. The roll always runs inward, so " +
             "this is the push that puts the player back in the cage. Set to " +
             "0 for damage only and no push at all.")]
    public float blockerChargeShoveEdges = 1.5f;
    [Tooltip("Seconds the charge shove takes to carry the player. Short: " +
             "it rides on top of their own movement rather than taking the " +
             "controls off them, and anything longer reads as a dropped input " +
             "in a fight built on dodging.")]
    public float blockerChargeShoveSeconds = 0.3f;
    /// <summary>
    /// Flip time is the edge over this speed: 2.2 / 6.5 ≈ 0.34 seconds. Because the speed is stored
    /// rather than the flip time, a larger cube flips more slowly here and still covers ground at
    /// the same rate.
    /// </summary>
    [Tooltip("The corner run's TOP world speed, units a second, reached on " +
             "blockerFormingSpeedCapWave and flat after. 🔴 STORED AS A WORLD " +
             "SPEED AND DERIVED INTO FLIP TIME AGAINST THE CUBE'S EDGE " +
             "(2026-08-14, the lead's rule: the forming speed stays the same " +
             "through every speed and size change). 6.5 is a player at " +
             "exactly 50 SPD, where the run tier unlocks: paying for run " +
             "speed is what buys the escape.")]
    public float blockerFormingSpeedUnitsMax = 6.5f;
    /// <summary>
    /// From wave one to blockerFormingSpeedCapWave the speed climbs from 5.7 to 6.5. Taken as a
    /// straight ramp, that is 0.8 across 199 waves, about 0.004 a wave.
    /// </summary>
    [Tooltip("That same hurry ON WAVE ONE, world units a second. The corner " +
             "run RAMPS from here to blockerFormingSpeedUnitsMax by the cap " +
             "wave. 🔴 KEEP IT ABOVE THE ORDINARY WALK (about 3.1): a cube " +
             "walking to a place it has booked is always visibly quicker than " +
             "one wandering, from the very first wave; play showed a hurry at " +
             "the walk reads as no urgency at all. 5.7 is the value the " +
             "2026-08-13 play session settled on, carried over exactly " +
             "through the size change.")]
    public float blockerFormingSpeedUnitsEarly = 5.7f;
    [Tooltip("The wave the corner run reaches full speed on. The game is " +
             "balanced across roughly 200 waves, so the ramp runs the whole " +
             "game. 🔴 THE CEILING IS THE POINT: 0.26 a flip is 6.5 world " +
             "units a second, which is a player at exactly 50 SPD, where the " +
             "run tier unlocks. Paying for run speed is what buys the " +
             "escape, and a jog never outruns a formed-up cage.")]
    public int blockerFormingSpeedCapWave = 200;
    [Tooltip("How close to the player a Blocker has to be to join a cage, " +
             "in world units. 🔴 THIS IS WHAT KEEPS FAR CUBES OUT OF THE CAGE: " +
             "beyond it a cube eats the tree instead, so a cage never waits " +
             "on a walker from the far side of an opened-up map. It replaced " +
             "the camera test, which guessed distance from what was on " +
             "screen. Must stay comfortably UNDER blockerTreeSiegeDistance " +
             "(44), which is where cubes stop caring about the player entirely. " +
             "Scaled 24 to 31 with the 2.2 edge (2026-08-14): the box grew, " +
             "so its catchment grew with it.")]
    public float blockerCageJoinDistance = 31f;
    /// <summary>
    /// 0.04 seconds between tips against 0.25 on the ordinary walk, so a cube heading for its
    /// corner pauses about a sixth as long per step.
    /// </summary>
    [Tooltip("Seconds a Blocker hurrying to its place pauses between tips. " +
             "Short: it is racing to shut a wall, not strolling.")]
    public float blockerFormingSettleSeconds = 0.04f;
    [Tooltip("Seconds a leaping cube spends rising off its corner. It goes " +
             "straight up, so this is pure wind-up: it is the moment the " +
             "player is told which cube has left the cage and which corner " +
             "is now a hole.")]
    public float blockerLeapRiseSeconds = 0.15f;
    /// <summary>
    /// At 0.85 the hang sits 0.15 above the 0.7 floor the tooltip names.
    /// </summary>
    [Tooltip("Seconds a leaping cube hangs at the top, crossing to the " +
             "square it is going to smash. 🔴 THIS IS THE WHOLE ATTACK " +
             "SURFACE OF THE FIGHT: it is both the punish window and the " +
             "dodge warning, so it can never be shorter than the old wall " +
             "telegraph at 0.7.")]
    public float blockerLeapHangSeconds = 0.85f;
    [Tooltip("Seconds a leaping cube takes to drop onto its painted " +
             "square. It falls straight down out of the hang, so the square " +
             "is honest about where it lands.")]
    public float blockerLeapFallSeconds = 0.2f;
    /// <summary>
    /// One beat is 0.15 + 0.85 + 0.2 + 0.25 = 1.45 seconds, so four corners take 5.8 seconds.
    /// Adding blockerCornerHighlightSeconds (1) before each leap makes a turn 9.8 seconds.
    /// </summary>
    [Tooltip("Seconds between one smash landing and the next corner going " +
             "up. The gap is what turns four leaps into a rhythm you can " +
             "read instead of a blur. Rise plus hang plus fall plus this is " +
             "one beat, and four beats is one turn of the cage.")]
    public float blockerLeapGapSeconds = 0.25f;

    /// <summary>
    /// From the cage shutting: blockerCageFormedPauseSeconds 0.5, the 1.2 number roll, these 2
    /// seconds, then the 1 second highlight. The first cube leaves the ground about 4.7 seconds
    /// after the shut.
    /// </summary>
    [Tooltip("Seconds between the numbers SETTLING and the first corner " +
             "going, every round. The roll starts the moment the cage is " +
             "shut and every corner is home, so the numbers come up right as " +
             "the cubes hit their marks; this beat after they stand still is " +
             "the player's moment to pick their ground before number one " +
             "moves. (Replaced a pause that ran BEFORE the roll, 2026-08-14: " +
             "a silent shut cage read as hung rather than winding up.) 0 sends " +
             "number one the instant the roll stops.")]
    public float blockerFirstGoDelaySeconds = 2f;
    /// <summary>
    /// 1.7 edges is 3.74 units above resting height at the default edge, and it grows with the
    /// edge.
    /// </summary>
    [Tooltip("How high a leaping cube rises above its resting height, in " +
             "cube edges. High enough to read as a leap over the wall " +
             "rather than a hop, low enough that an isometric camera keeps " +
             "it on screen.")]
    public float blockerLeapHeightEdges = 1.7f;
    /// <summary>
    /// A 0.75 edge half-width makes the square 1.5 edges, 3.3 units, across. The cube's own
    /// footprint reaches 0.5 edges from its centre, so the shockwave is the outer 0.25 edge, 0.55
    /// units, on each side.
    /// </summary>
    [Tooltip("Half the width of the square a smash covers, in cube edges. " +
             "The painted square and the hit are THE SAME rectangle: a hit " +
             "box that does not match its marker is a lie about where it " +
             "was safe to stand. A cube's own footprint is half an edge, so " +
             "anything above that is the shockwave the landing kicks out.")]
    public float blockerLeapSmashHalfEdges = 0.75f;
    /// <summary>
    /// If a Blocker's attack damage is the plain wave curve, a wave 10 smash deals 3 × 23 = 69 and
    /// a wave 50 smash 3 × 83 = 249.
    /// </summary>
    [Tooltip("Smash damage as a multiple of the Blocker's attack damage. " +
             "It has a long warning and lands on one painted square, so it " +
             "can afford to hurt more than the old wall pound did.")]
    public float blockerLeapSmashDamageMult = 3f;
    [Tooltip("Seconds a cube stands on its corner getting its breath back " +
             "after it has walked home from a slam, before the next number " +
             "in the order goes. Its walls never left it, so this buys a " +
             "BEAT and nothing else: it is what makes the round read as one " +
             "cube at a time with a pause between rather than a rolling " +
             "blur. The cube is armoured throughout.")]
    public float blockerLeapRecoverySeconds = 0.8f;
    /// <summary>
    /// 1.6 seconds is a little longer than blockerChargeCooldownSeconds (1.5), so after a charge
    /// that ends in an impact, the dizzy is the longer of the two rests.
    /// </summary>
    [Tooltip("Seconds a cube lies dizzy after a heavy event of its own " +
             "making: a charge that ran into the player, a cube or the " +
             "trunk, and the shield bursting. It gets ITSELF up when this " +
             "runs out; a hit stands it up immediately (and is the one hit " +
             "the window is worth). This is the rest that stops a cube " +
             "attacking back to back, so cutting it very low means charges " +
             "can chain.")]
    public float blockerImpactDizzySeconds = 1.6f;
    [Tooltip("Seconds the numbers roll over the cubes' heads before the " +
             "round starts. 🔴 THE WHOLE CAGE STOPS WHILE THIS RUNS: four " +
             "numbers come up, shuffle and settle, and only then does the " +
             "first corner go. It is the drum roll, and a drum roll nobody " +
             "waits for is just noise under the fight. Too short and the " +
             "player cannot read the order; too long and the cage feels " +
             "like it is doing nothing.")]
    public float blockerSlamAnnounceSeconds = 1.2f;
    [Tooltip("Seconds between the cage SHUTTING (every corner home, walls " +
             "up) and the number roll starting. The breath before the drum " +
             "roll: the player sees the finished cage before it starts " +
             "telling them the order.")]
    public float blockerCageFormedPauseSeconds = 0.5f;
    [Tooltip("Seconds the chosen corner is HIGHLIGHTED (its number burns " +
             "orange and the cube flares) before it actually leaps. This is " +
             "the aim-here beat: after it, the leap. Runs before every leap " +
             "in the round, first and later ones alike.")]
    public float blockerCornerHighlightSeconds = 1f;
    [Tooltip("Longest a smashed cube lies dizzy if the player never " +
             "touches it. The hit still wakes it early (and spends the " +
             "window); this clock only caps the lie-in so the round can " +
             "never stall on an ignored body. Part of the return window " +
             "below.")]
    public float blockerLeapDizzyMaxSeconds = 2.5f;
    /// <summary>
    /// A cube left alone lies the full 2.5 second blockerLeapDizzyMaxSeconds of this 3 second
    /// window. That leaves 0.5 seconds to get up and walk before the slide home covers the rest.
    /// </summary>
    [Tooltip("Hard ceiling on the whole trip: from the smash landing to " +
             "standing on its corner again. The dizzy, the get-up and the " +
             "walk all live inside it; whatever is left when it expires is " +
             "covered by the slide home. 3 = the lead's number: the cage's " +
             "rhythm never waits longer than this on one body.")]
    public float blockerReturnWindowSeconds = 3f;
    [Tooltip("Seconds the cubes flash white as the cage SETS. Much " +
             "longer than the ordinary lock flash on purpose: this one is " +
             "four blocks of stone planting at once, with a ground slam " +
             "under each, both cage sounds, and every wall on the field " +
             "flaring. It is the moment the player is told the slamming is " +
             "about to start.")]
    public float blockerSetFlashSeconds = 0.75f;
    /// <summary>
    /// 4.5 edges is 9.9 units between rings. blockerCageRings is 1 by default, so this spacing only
    /// comes into play above 1.
    /// </summary>
    [Tooltip("How far apart the nested rings sit, in cube edges. Ring 0 " +
             "is the box the player stands in; every ring after is this " +
             "much further out. It has to be wide enough that the gap " +
             "between two rings is somewhere you can actually stand once a " +
             "beam goes down.")]
    public float blockerRingStepEdges = 4.5f;
    [Tooltip("Seconds a Blocker spends shimmying onto its exact corner " +
             "after walking as close as its own grid allows. This is the " +
             "ONE moment a Blocker moves without tipping, and it exists " +
             "because a cube travels in whole steps of its own width so it " +
             "can never stop exactly on a corner. Too fast and it looks " +
             "like a teleport; too slow and the cage takes forever to close.")]
    public float blockerShimmySeconds = 0.3f;
    /// <summary>
    /// 0.05 of the 2.2 edge is a rattle of about 0.11 units either way.
    /// </summary>
    [Tooltip("How hard the cube rattles sideways while it shimmies, as a " +
             "fraction of its edge. Purely feel: it is what makes the settle " +
             "read as a heavy block shoving itself square rather than " +
             "sliding.")]
    public float blockerShimmyShake = 0.05f;
    /// <summary>
    /// 1 edge is 2.2 units of invisible wall. The drawn band is 0.4 of an edge, 0.88 units, at the
    /// cubes' middles, so about 0.66 units of wall above and below the glow are undrawn.
    /// </summary>
    [Tooltip("How tall the INVISIBLE part of a cage wall is, as a fraction " +
             "of a cube's edge. This is what actually stops the player, and " +
             "none of it is drawn, so it wants to be a full cube tall: " +
             "anything shorter and the eye reads a gap over the top that the " +
             "body cannot use. Only blockerBeamGlowHeightEdges in the middle " +
             "of it is ever visible.")]
    public float blockerBeamHeightEdges = 1f;
    [Tooltip("How tall the DRAWN band of a cage wall is, as a fraction of " +
             "a cube's edge. It floats at the height of the cubes' middles, " +
             "where the wall comes out of them, and nothing is drawn above or " +
             "below it. A slab painted from the soil upward read as a fence " +
             "panel and buried the fight behind it; a floating ribbon of " +
             "field reads as energy and lets the player see through to their " +
             "own feet.")]
    public float blockerBeamGlowHeightEdges = 0.4f;
    /// <summary>
    /// 0.3 of the edge is an orb about 0.66 units across at the default edge.
    /// </summary>
    [Tooltip("How big the glowing orb on each cube is, as a fraction of a " +
             "cube's edge. It sits on the cube's face at the height of its " +
             "middle, and it is where the wall's lightning comes out, so the " +
             "cubes read as generating the field rather than just standing " +
             "near it.")]
    public float blockerBeamNodeEdges = 0.3f;
    /// <summary>
    /// At 0.25 seconds, empty corners are reassigned four times a second.
    /// </summary>
    [Tooltip("Seconds between one sweep of handing out cage corners and the " +
             "next. Every empty corner looks for the nearest cube with " +
             "nothing to do and sends it, over and over, so a corner that " +
             "falls empty is refilled by whoever is nearest to it NOW rather " +
             "than by whoever guessed right when the grid first went down. " +
             "Lower closes the cage faster and costs a little more work per " +
             "second.")]
    public float blockerGridPollSeconds = 0.25f;
    [Tooltip("Seconds a shoved cube takes to slide one square out of the " +
             "way. A cube on its way to a corner leans on anything " +
             "loitering in the lane rather than walking around it, which is " +
             "what stopped the cage forming: somebody parked on a corner " +
             "square used to hold it up for eight and a half seconds. Only " +
             "ever works on a cube that has NOT locked, and it never chains " +
             "past one.")]
    public float blockerShoveSeconds = 0.25f;
    /// <summary>
    /// 0.1 of the edge is a 0.22 unit slab. It is thin to the eye, but it is the full collision
    /// thickness.
    /// </summary>
    [Tooltip("How thick a cage beam is, as a fraction of a cube's edge. The " +
             "drawn slab IS the thing the player runs into, so this is a " +
             "real collision size and not decoration: thin enough to read as " +
             "light, thick enough that you cannot squeeze past a corner.")]
    public float blockerBeamThicknessEdges = 0.1f;
    [Tooltip("Seconds the thin forming lines take to push out from each cube " +
             "to the middle of its side. The lines ARE the cage warning now " +
             "(the painted floor square is retired, 2026-08-15): while the " +
             "box is forming, each cube grows a thin line toward each " +
             "neighbour, and where the lines meet is where the wall will " +
             "stand.")]
    public float blockerCagePreviewGrowSeconds = 0.5f;
    /// <summary>
    /// 0.03 of the edge is a 0.066 unit line, a third of the finished beam's thickness.
    /// </summary>
    [Tooltip("Width of the thin forming line, as a fraction of a cube's edge. " +
             "Thin on purpose: it is a pencil sketch of the wall, not the " +
             "wall.")]
    public float blockerCagePreviewWidthEdges = 0.03f;
    /// <summary>
    /// A unit cube's corner-to-corner diagonal is √3 ≈ 1.732, hence the 1.74 floor. At 2.0 with a
    /// 2.2 edge, the sphere is 4.4 units across.
    /// </summary>
    [Tooltip("Shield glass sphere diameter in cube edges. 🔴 MUST be at " +
             "least 1.74 (the cube's full corner-to-corner diagonal) or the " +
             "corners poke through the glass and the body hides the shield " +
             "from the camera; that is exactly what 1.55 did in play. 2.0 " +
             "keeps the whole cube visibly inside the bubble with a little " +
             "clearance.")]
    public float blockerShieldDiameterEdges = 2.0f;
    [Tooltip("How loud the shield glass draws at rest, as a fraction of the " +
             "hex material's authored colours (which are HDR and bloom-bright " +
             "at 1). 0.55 keeps the cube readable through the glass; raise it " +
             "if the shield disappears against busy ground, lower it if it " +
             "buries the cube. The break burst flashes brighter than this on " +
             "its own.")]
    public float blockerShieldBrightness = 0.55f;
    /// <summary>
    /// Stored as Euler angles in degrees. As with the other fields, this initializer only seeds new
    /// assets, and an existing asset keeps its saved rotation.
    /// </summary>
    [Tooltip("Fixed world rotation of the shield glass, in degrees. The hex " +
             "material carries a bright seam band: at (0,0,0) it hangs down " +
             "the sphere's LEFT side on screen; (0,0,-90) lays it as a glowing " +
             "arc over the TOP of the bubble, the lead's pick. The glass " +
             "never tumbles with the cube, it always holds exactly this " +
             "rotation.")]
    public Vector3 blockerShieldPatternEuler = new Vector3(0f, 0f, -90f);
    /// <summary>
    /// At blockerTreeDrainPerSecond 0.42, one cube spending its full 20 seconds takes 8.4 health,
    /// under 2% of a 500 health tree.
    /// </summary>
    [Tooltip("Seconds a Blocker feeds at the Great Tree before it goes off " +
             "and does something else. Nothing stands at that trunk for the " +
             "rest of the wave: two dozen permanent statues round the tree is " +
             "what this number exists to prevent. It only counts time " +
             "actually spent draining, so a cube waiting alone for company is " +
             "not burning its spell.")]
    public float blockerDrainSpellSeconds = 20f;
    [Tooltip("Longest the grid will wait for every cube to get into place " +
             "before it starts pounding anyway. Nobody swings until the box " +
             "is shut, but 'everyone is in place' cannot be guaranteed: a " +
             "cube can be walled off by the Great Tree or boxed in by its own " +
             "kind. Without this ceiling one stuck cube anywhere on the map " +
             "means the grid never fights at all. Set to 0 to wait forever, " +
             "which is not recommended.")]
    public float blockerBoxCloseTimeoutSeconds = 12f;
    /// <summary>
    /// 0.4 of the 2.2 edge makes stars about 0.88 units across. blockerStunStarsLift 0.1 floats
    /// them 0.22 units above the lid.
    /// </summary>
    [Tooltip("How big the dizzy stars are over a Blocker, as a fraction of " +
             "the cube's own edge. The star prefab is drawn for a character " +
             "with a head, so on a cube it wants to be small and sat right on " +
             "top. This is a WORLD size: it does not inherit the body's scale.")]
    public float blockerStunStarsSize = 0.4f;
    [Tooltip("How far above the cube's top face the stars float, as a " +
             "fraction of an edge. 0 sits them flat on the lid.")]
    public float blockerStunStarsLift = 0.1f;
    [Tooltip("A Blocker cannot be damaged at all until it has locked into " +
             "the cage. Not while it walks, not while it tips, not from any " +
             "angle. Only two things get through: the Gravity Stone at 5 " +
             "stacks shoving one cube into another, and the leap, where the " +
             "cube that has gone up is worth exactly one hit while it is in " +
             "the air and one more if it lands on nobody. Turn this off to " +
             "make them ordinary punching bags.")]
    public bool blockerInvulnerableWhenStill = true;
    /// <summary>
    /// A fraction above 1 makes the shield bigger than the body: at 6, a cube with 100 max health
    /// carries 600. A non-mana hit of 50 removes 50 × 0.02 = 1, so the shield takes 600 mana damage
    /// or 30,000 non-mana damage.
    /// </summary>
    [Tooltip("The shield is a HEALTH POOL now, not a flat no (the lead's " +
             "call, 2026-08-15): this is its size as a fraction of the cube's " +
             "own max health. MANA attacks damage it at full price; " +
             "everything else pays the negligible fraction below. At zero " +
             "the shield bursts and stays gone for that cube. 0 = the old " +
             "flat invulnerability.")]
    public float blockerShieldHealthFraction = 6f;
    [Tooltip("What NON-mana damage does to the shield, as a fraction of the " +
             "hit. Negligible on purpose: mana is the shield-breaker, and " +
             "this is what makes adding mana to an attack the thing that " +
             "matters. The mana flag on the hit is the trigger, so anything " +
             "that gets mana added damages the shield at full price " +
             "automatically.")]
    public float blockerShieldNonManaDamageFraction = 0.02f;
    [Tooltip("Seconds both cubes freeze when one flips into another. The " +
             "freeze is what sells the bump as a solid object hitting a solid " +
             "object rather than two things sliding through each other.")]
    public float blockerBounceHitstop = 0.1f;
    [Tooltip("Seconds a Blocker takes to rock back to the square it came " +
             "from after bumping another one. Shorter than a normal flip: it " +
             "is being shoved, not choosing to move.")]
    public float blockerBounceSeconds = 0.5f;
    /// <summary>
    /// A bump costs 0.1 + 0.5 + 0.9 = 1.5 seconds before the cube tries again.
    /// </summary>
    [Tooltip("Extra seconds a Blocker waits after being bumped before it " +
             "tries again, so two of them cannot lock into an endless " +
             "shoving match.")]
    public float blockerBounceRecoverySeconds = 0.9f;
    /// <summary>
    /// At 3 × attack damage, a Gravity Stone shove at 5 stacks costs each of the two cubes that
    /// much. A walking bump costs neither anything.
    /// </summary>
    [Tooltip("Damage a cube takes when another is driven INTO it, as a " +
             "multiple of a Blocker's attack damage. Two ways that happens: " +
             "the Gravity Stone at 5 stacks shoves one into another (BOTH " +
             "pay, the payoff for aiming a well at a wall), and a CHARGING " +
             "cube rolls into one (the one that got hit pays, and two " +
             "chargers meeting pay each other). A cube merely walking into " +
             "another still bounces for free.")]
    public float blockerCrushDamageMult = 3f;

    /// <summary>
    /// 1.3 seconds, shorter than the 1.6 impact dizzy and the 2.5 second cap on a leap dizzy.
    /// </summary>
    [Tooltip("Seconds a cube lies dizzy after the player hits it off the " +
             "tree fence, before it gets up and comes for them (AGGRO). This " +
             "is the read window: knocked down, gets up angry, charges. " +
             "Unlike the dizzy after a leap it ends on its own, and a hit " +
             "during it stands the cube up early, straight into the aggro.")]
    public float blockerDrainInterruptDizzySeconds = 1.3f;
    [Tooltip("Seconds the Blockers around a dying one stand still. It is " +
             "the only reaction these things have: they cannot flinch and " +
             "they never break formation, so without this a group of them is " +
             "completely indifferent to being taken apart. It is also the " +
             "player's reward for a kill, so 0 costs more than it saves.")]
    public float blockerDeathPauseSeconds = 0.45f;
    /// <summary>
    /// 8 edges is 17.6 units around the dying cube at the default edge.
    /// </summary>
    [Tooltip("How far a death is noticed, in cube edges. Cubes further out " +
             "than this carry on as if nothing happened.")]
    public float blockerDeathPauseRadiusEdges = 8f;
    /// <summary>
    /// 2.2 / 0.44 = 5 pieces a side, 125 in all. The count grows with the cube of the ratio:
    /// halving the size to 0.22 gives 10 a side, 1,000 pieces.
    /// </summary>
    [Tooltip("World size of ONE small cube of light. Asked for as a size " +
             "rather than a count on purpose: the King's body is more than " +
             "twice an ordinary cube, so a size gives it more pieces the " +
             "same size instead of giant ones. Smaller reads as dust, " +
             "bigger reads as blocks. Around 0.44 gives an ordinary cube a " +
             "5 by 5 by 5 grid.")]
    public float blockerDeathCubeSize = 0.44f;
    [Tooltip("Seconds the body sits there pale and whole before the first " +
             "cube lets go. This is the 'it is about to go' beat; at 0 the " +
             "break-up starts on the same frame as the kill and the pale " +
             "colour is never seen.")]
    public float blockerDeathPaleSeconds = 0.12f;
    [Tooltip("Seconds the break-up line takes to cross the whole body, from " +
             "the side the killing blow came from to the far side. Longer is " +
             "a slow dissolve, shorter is a snap.")]
    public float blockerDeathSweepSeconds = 0.35f;
    /// <summary>
    /// The whole death lasts 0.12 + 0.35 + 0.55 = 1.02 seconds with the defaults.
    /// </summary>
    [Tooltip("Seconds one small cube lasts once it has let go: how long it " +
             "has to drift, spin, brighten and shrink away. The whole death " +
             "lasts pale + sweep + this.")]
    public float blockerDeathCubeLifeSeconds = 0.55f;
    [Tooltip("How far one small cube travels along the break direction, in " +
             "world units, over its life. The direction is away from the " +
             "killing blow, so this is how hard the death reads as something " +
             "the player did.")]
    public float blockerDeathCubeDrift = 1.6f;
    [Tooltip("How far one small cube floats UP over its life, in world " +
             "units. Nothing falls in this death: they are light leaving, not " +
             "stone dropping.")]
    public float blockerDeathCubeRise = 0.7f;
    [Tooltip("How far apart the small cubes wander from each other over " +
             "their life, in world units. 0 makes the whole body drift as " +
             "one rigid block, which reads as a model being slid off screen.")]
    public float blockerDeathCubeScatter = 0.5f;
    [Tooltip("Degrees per second a small cube turns once it has let go, " +
             "about its own random axis.")]
    public float blockerDeathCubeSpin = 540f;
    [Tooltip("How much brighter a small cube gets as it goes out, on top of " +
             "turning white. Over 1 on purpose so it reads as a spark rather " +
             "than a fade to grey, and so a scene with bloom picks it up.")]
    public float blockerDeathCubeGlow = 3f;
    [Tooltip("How far the body's colour moves toward white the moment it " +
             "dies. 0 keeps its own colour exactly, 1 goes pure white. The " +
             "point is that it stays recognisably the same cube, only " +
             "drained.")]
    public float blockerDeathPaleLift = 0.85f;
    [Tooltip("How far the player has to be before Blockers give up on them " +
             "and go and eat the Great Tree instead. Should be comfortably " +
             "more than the distance at which they start building a grid, " +
             "or they will flip between the two. Scaled 34 to 44 with the " +
             "2.2 edge (2026-08-14), keeping its margin over " +
             "blockerCageJoinDistance.")]
    public float blockerTreeSiegeDistance = 44f;
    /// <summary>
    /// At 0.42 exactly, a full 40 place fence drains 16.8 a second and empties 500 health in about
    /// 29.8 seconds. Ten cubes drain 4.2 a second and take about two minutes.
    /// </summary>
    [Tooltip("Tree health a single Blocker drains per second once it has " +
             "taken its place on the fence. 🔴 THIS IS A CROWD RATE, NOT A " +
             "SINGLE-CUBE ONE: one straggler is close to harmless, while a " +
             "full fence is a hard deadline. Set by the rule the lead gave in " +
             "play on 2026-08-13: A FULL GRID DRAINS THE TREE IN 30 SECONDS. " +
             "The full grid is 40 places (22 outer + 18 inner, the 2.2-edge " +
             "counts) and the tree is 500 health, so the rate is 500 / " +
             "(40 x 30) = 0.42. Raise treeMaxHP or the ring place counts and " +
             "this number needs re-deriving or the 30 seconds quietly drifts.")]
    public float blockerTreeDrainPerSecond = 0.42f;
    /// <summary>
    /// 22 evenly spaced places put 360 / 22 ≈ 16.4 degrees between neighbours. Range limits the
    /// slider to 4 through 64.
    /// </summary>
    [Tooltip("How many places there are on the OUTER ring of the fence " +
             "around the Great Tree, the one at the far edge of drain reach. " +
             "They are spread evenly round a circle and the walls between " +
             "neighbours do the sealing, so this does not have to be enough " +
             "cubes to touch each other. 22 keeps the face-to-face gap a " +
             "little over the old ring's 3.0 now the cube is 2.2 wide; the " +
             "ring radius itself belongs to the tree, not the cube, and does " +
             "not move.")]
    [Range(4, 64)]
    public int blockerFenceSlots = 22;
    /// <summary>
    /// 18 inner places put 20 degrees between neighbours. 0 is allowed by the Range and gives a
    /// single ring.
    /// </summary>
    [Tooltip("How many places there are on the INNER ring of the fence, " +
             "the one against the bark. 🔴 The two rings are separate arcs " +
             "with separate runs of wall: the end of the outer ring never " +
             "joins to the start of the inner one. Set to 0 for a " +
             "single-ring fence. 18 keeps the face gap at or above what the " +
             "1.7 cube had at 22 places.")]
    [Range(0, 64)]
    public int blockerFenceInnerSlots = 18;
    [Tooltip("How many nested rings the cage builds. ONE today: cubes that " +
             "do not fit go and fence the Great Tree instead, which is a " +
             "better job than standing in an outer ring the player never " +
             "reaches. The slot table lays out sixteen, so the nested " +
             "version is this number and not a rewrite.")]
    [Range(1, 16)]
    public int blockerCageRings = 1;

    [Header("Boss - Blocker King (the big cube)")]
    [Tooltip("Extra size on top of the normal boss scale for the Blocker " +
             "King. Size is not just looks here: one flip carries a cube " +
             "exactly one edge, so a bigger king covers more ground per flip " +
             "and its charge lane grows with it. 2.6 to 2.2 on 2026-08-15: a " +
             "bit too big in play.")]
    public float blockerKingScaleMultiplier = 2.2f;
    [Tooltip("🔴 TESTING DIAL, 1 IN THE CONFIG ASSET. Multiplies the King's " +
             "health on top of the normal boss multiplier, so one King can " +
             "be watched through a long fight without dying. 1 is the real " +
             "value and it MUST go back to 1 before anything is built for " +
             "players. Nothing else reads it: it is health only, so every " +
             "timing, telegraph and attack stays exactly as it ships.")]
    public float blockerKingHealthMultiplier = 100f;
    /// <summary>
    /// One walking step is 1.15 + 0.85 = 2 seconds, so the king advances one of its own edges every
    /// 2 seconds. An ordinary cube takes 0.95 seconds per edge.
    /// </summary>
    [Tooltip("Seconds for one of the king's walking flips. Slower than a " +
             "normal Blocker on purpose: the walk is the calm half of the " +
             "fight and the charge is the fast half, and the contrast is " +
             "what makes the charge read. 0.8 to 1.15 on 2026-08-16, with the " +
             "lift below: the lead asked for a bigger, slower step.")]
    public float blockerKingFlipSeconds = 1.15f;
    [Tooltip("Seconds the king sits between walking flips. With " +
             "blockerKingFlipSeconds this sets the advance speed: the chase " +
             "toward the player between attacks. 0.5 to 0.85 on 2026-08-16 " +
             "with the slower step.")]
    public float blockerKingSettleSeconds = 0.85f;
    /// <summary>
    /// Its own square reaches half an edge from the centre. At 1 edge, the splash is the ring
    /// between 0.5 and 1 edge, dealt at blockerKingStepSplashFraction (40%) of the landing hit.
    /// </summary>
    [Tooltip("How far the King's walking landing throws its splash, in its " +
             "own edges, measured from the landing centre. Anything inside " +
             "its own square is landed ON (full price); out to this ring is " +
             "the splash, at the fraction below. 1 puts the ring about half " +
             "a King past its own face. Set at or under half an edge to " +
             "switch the splash off.")]
    public float blockerKingStepSplashEdges = 1f;
    [Tooltip("Splash damage as a fraction of the King's landing hit. The " +
             "ground shock of a house coming down, not the house itself.")]
    [Range(0f, 1f)] public float blockerKingStepSplashFraction = 0.4f;
    /// <summary>
    /// With bossVulnerableDamageMult 2 in the dizzy window, a 20 damage hit lands as 1 outside the
    /// window and 40 inside it, a forty-to-one swing.
    /// </summary>
    [Tooltip("🔴 THE KING'S ONLY ARMOUR. Fraction of the player's damage " +
             "that gets through while it is NOT dizzy. 0.05 means a hit " +
             "that would take 20 takes 1: the bar barely moves, and " +
             "everything real happens in the dizzy window " +
             "(bossVulnerableDamageMult). That contrast IS the fight. Its " +
             "attacks are armed by fifths of its health, so this also means " +
             "the fifths are bought almost entirely with dizzy-window damage.")]
    [Range(0.01f, 1f)] public float blockerKingNormalDamageFraction = 0.05f;
    [Tooltip("Seconds the King holds still, circle painted, before its " +
             "answering leap goes up. This pause IS the dodge: the circle is " +
             "drawn where it will come down and it never re-aims.")]
    public float blockerKingLeapTelegraphSeconds = 0.85f;
    [Tooltip("Seconds the King takes to rise off the ground in its " +
             "answering leap.")]
    public float blockerKingLeapRiseSeconds = 0.15f;
    [Tooltip("Seconds the King sails across at the top of its answering " +
             "leap. The longest part of the beat, the same as the small " +
             "cube's: it is both the punish and the last warning.")]
    public float blockerKingLeapHangSeconds = 0.85f;
    [Tooltip("Seconds the King takes to drop straight down onto the " +
             "painted circle.")]
    public float blockerKingLeapFallSeconds = 0.2f;
    /// <summary>
    /// Telegraph, rise, hang and fall sum to 0.85 + 0.15 + 0.85 + 0.2 = 2.05 seconds from the
    /// circle appearing to the landing.
    /// </summary>
    [Tooltip("How high the King's answering leap goes, in its own edges.")]
    public float blockerKingLeapHeightEdges = 1.7f;
    /// <summary>
    /// At 1.1 edges the leap circle is slightly smaller than the 1.2 edge 360 smash.
    /// </summary>
    [Tooltip("Radius of the King's answering-leap landing, in its own " +
             "edges. The painted circle and the damage are the same " +
             "circle. Small Blockers caught inside it die, the same rule " +
             "as the roll's lane and the 360 smash.")]
    public float blockerKingLeapRadiusEdges = 1.1f;
    [Tooltip("The answering leap's damage as a multiple of the King's " +
             "attack damage. It is fully telegraphed and it is the King's " +
             "answer to having caught you, so it can afford weight.")]
    public float blockerKingLeapDamageMult = 3f;
    /// <summary>
    /// At 0.2 a full bar holds five steps. Range keeps the slider between 0.05 (twenty steps) and 1
    /// (one step for the whole bar).
    /// </summary>
    [Tooltip("Fraction of max health that arms one attack. 0.2 = one every " +
             "fifth of its health: the player decides WHEN those fifths " +
             "land, which is what makes this a timing fight. Room toward " +
             "the player decides WHICH attack: the roll if at least one " +
             "square fits, the 360 smash if none does.")]
    [Range(0.05f, 1f)] public float blockerKingChargeHealthStep = 0.2f;
    [Tooltip("MOST squares a charge rolls. The roll only ever runs the " +
             "room that actually exists toward the player, measured at the " +
             "trigger, so this is the ceiling: 4, the lead's number, " +
             "2026-08-15.")]
    public int blockerKingChargeSquares = 4;
    [Tooltip("Seconds the king holds still, lane painted, before the " +
             "charge rolls. This pause IS the dodge window on the charge.")]
    public float blockerKingChargeTelegraphSeconds = 0.6f;
    /// <summary>
    /// At 1 second a flip, a full 4 square roll takes 4 seconds after the 0.6 second telegraph.
    /// </summary>
    [Tooltip("Seconds per flip during the charge roll. 1.0 = one space " +
             "per second, the lead's number 2026-08-15 (was 0.12): the roll " +
             "is a slow, heavy grind you walk out of, not a bullet. The lane " +
             "stays painted the whole way.")]
    public float blockerKingChargeFlipSeconds = 1f;
    [Tooltip("How close the King works in before an ARMED attack fires, in " +
             "its own edges, centre to centre. A fifth of health arms the " +
             "attack; the King then keeps chasing until the player is " +
             "inside this range, or until it cannot get any closer, and " +
             "only then rolls (room permitting) or does the 360 smash (no " +
             "room).")]
    public float blockerKingAttackWithinEdges = 3f;
    [Tooltip("How far AHEAD of the rolling king its damage reaches, in " +
             "its own edges. The lead's rule: the next space it is moving " +
             "into and the block beyond, so 2. Standing in that lane during " +
             "the roll is the hit.")]
    public float blockerKingChargeReachSquares = 2f;
    [Tooltip("Extra half-lane on each side of the charge lane, in king " +
             "edges, that takes reduced damage. The lead's rule: half a " +
             "block each side.")]
    public float blockerKingChargeSideMarginEdges = 0.5f;
    /// <summary>
    /// If the lane is one king edge wide, a hit across it is full damage over that edge, with half
    /// an edge of half damage either side, two edges in all. Ahead of the king the hit reaches 2
    /// squares.
    /// </summary>
    [Tooltip("Damage in the side margins as a fraction of the full lane " +
             "hit. The lead's rule: half.")]
    [Range(0f, 1f)] public float blockerKingChargeSideDamageFraction = 0.5f;
    [Tooltip("Seconds after a dizzy ends before the WEDGE check (no step " +
             "toward the player exists) may fire the 360 smash. The health " +
             "trigger ignores this: damage always buys its attack.")]
    public float blockerKingChargeCooldownSeconds = 3f;
    [Tooltip("Radius of the King's 360 smash, in its OWN edges, measured " +
             "from its centre. The painted circle and the damage are the " +
             "same circle. Its answer to being cornered: no room to roll " +
             "and it blasts everything around it instead, small Blockers in " +
             "the circle included, which is what frees it from its own " +
             "escort.")]
    public float blockerKingSmashRadiusEdges = 1.2f;
    [Tooltip("Seconds the smash circle is painted (rings closing inward) " +
             "before it detonates. This pause IS the dodge window on the " +
             "smash, the same job the charge telegraph does for the roll.")]
    public float blockerKingSmashTelegraphSeconds = 1f;
    [Tooltip("The smash's damage to the player as a multiple of the " +
             "King's attack damage. It is fully telegraphed and 360, so it " +
             "can afford weight.")]
    public float blockerKingSmashDamageMult = 3f;

    [Header("Enemy - Roaming wanderers")]
    [Tooltip("Draw wandering enemies into the world outside the portals. They " +
             "ignore the player until hit or approached, so the tree is still " +
             "mostly threatened by the portals.")]
    public bool roamersEnabled = true;

    [Tooltip("How many wanderers to keep alive in the world at once. They are " +
             "not part of any wave, they never come back once killed until the " +
             "population tops itself up, and topping up only ever happens well " +
             "away from the player, so this is really 'how full does the world " +
             "outside the portals feel'.")]
    public int roamerTargetCount = 40;

    /// <summary>
    /// Placement sits between 30 from the tree and the outer bound, and at least 18 from the
    /// player. 18 is above roamerWakeDistance (14), so a freshly placed wanderer starts out of
    /// waking range.
    /// </summary>
    [Tooltip("Never place a wanderer nearer the player than this, so none appear " +
             "in front of them. This is also what makes a cleared patch stay " +
             "cleared: it can only refill once you have walked away from it.")]
    public float roamerMinDistanceFromPlayer = 18f;

    [Tooltip("Never place a wanderer nearer the tree than this, so the defended " +
             "ground stays clear.")]
    public float roamerMinDistanceFromTree = 30f;

    /// <summary>
    /// With arenaRadius 62, the default 64 is already past the edge, so the stride inside
    /// arenaRadius decides the outer bound.
    /// </summary>
    [Tooltip("Furthest out a wanderer will be placed from the middle of the " +
             "map. Held a stride inside arenaRadius whatever this says: a " +
             "wanderer placed past the edge is shoved back to it on its first " +
             "frame, which reads as it teleporting across the field.")]
    public float roamerMaxDistanceFromTree = 64f;

    [Tooltip("Seconds between attempts to top the population back up.")]
    public float roamerRefillInterval = 6f;

    [Tooltip("How close the player has to get before a wanderer notices them " +
             "and behaves like any other enemy. Being hit wakes one immediately " +
             "whatever the distance.")]
    public float roamerWakeDistance = 14f;

    [Tooltip("How far a wanderer drifts from where it was placed while it is " +
             "still asleep.")]
    public float roamerWanderRadius = 6f;

    /// <summary>
    /// At 0.35, an enemy whose normal speed is 2.2 wanders at 0.77. Range keeps the slider between
    /// 0 and 1.
    /// </summary>
    [Tooltip("Movement speed while wandering, as a fraction of the enemy's " +
             "normal speed.")]
    [Range(0f, 1f)]
    public float roamerWanderSpeedFraction = 0.35f;

    [Tooltip("Seconds between a wanderer noticing you and coming after you. It " +
             "stops, stands up and turns to look during this. Without the beat " +
             "it goes from ambling in a random direction to sprinting at you " +
             "between one frame and the next, with no moment where it looks " +
             "like it decided anything. Raise for a slower, more readable " +
             "double-take.")]
    public float roamerAlertSeconds = 0.8f;

    [Tooltip("How fast a wanderer swings round to face you during that beat. " +
             "Higher snaps its head round, lower makes it turn lazily.")]
    public float roamerAlertTurnSpeed = 6f;

    [Header("Blob Shadows")]
    [Tooltip("Draw the cheap fake ground shadow under the player, the pet and " +
             "every live enemy. Real shadows are off at every quality level " +
             "because they cost more than the phone can afford, so this is " +
             "what puts characters in contact with the ground.")]
    public bool blobShadowsEnabled = true;

    [Tooltip("World height the shadow sits at. Just above the arena floor so " +
             "it does not fight the ground for the same pixels.")]
    public float blobShadowGroundY = 0.02f;

    [Tooltip("How dark the shadow is at its centre. 0 is invisible, 1 is " +
             "solid black.")]
    [Range(0f, 1f)]
    public float blobShadowOpacity = 0.5f;

    /// <summary>
    /// A character 1 unit wide gets a shadow sized 1.3, and one 2 wide gets 2.6.
    /// </summary>
    [Tooltip("Shadow size as a multiple of the character's own width. Slightly " +
             "over 1 so it reads as a soft pool rather than a disc cut to fit.")]
    public float blobShadowRadiusMultiplier = 1.3f;

    [Tooltip("Shadow size when a character has no collider to measure, in " +
             "world units.")]
    public float blobShadowFallbackRadius = 1.5f;

    [Header("Damage Numbers")]
    [Tooltip("Window during which subsequent hits to the same target stack " +
             "into one floating number.")]
    public float damageNumberStackWindow = 0.3f;
    /// <summary>
    /// 35 is exactly a wave 18 enemy's hit, 8 + 1.5 × 18. Because the test is at or above, ordinary
    /// hits from that wave on show the larger size.
    /// </summary>
    [Tooltip("Damage value at or above which the player-damage number bumps " +
             "to the larger size.")]
    public float damageNumberCriticalThreshold = 35f;

    // ═══════════════════════════════════════════════════════
    //  META PROGRESSION
    // ═══════════════════════════════════════════════════════

    [Header("Meta Progression")]
    [Tooltip("Percentage of new levels awarded as stat points on extraction (1.0 = 100%)")]
    public float extractPointPercent = 1.0f;
    /// <summary>
    /// Worked: 10 new levels give 2 points on death and all 10 on extraction.
    /// </summary>
    [Tooltip("Percentage of new levels awarded as stat points on death (0.2 = 20%)")]
    public float deathPointPercent = 0.2f;
    /// <summary>
    /// Rounded up: 7 cores collected credit 4 on death, and a single core credits 1.
    /// </summary>
    [Tooltip("Fraction of run-collected Cores credited on death (0.5 = 50%, kept ceil). MUST match game_config.death_credit_percent server-side - submit-extract halves cores_awarded by the same fraction. Drift between client display and server credit means the merge animation lands on a different number than the wallet receives.")]
    public float deathCoreCreditPercent = 0.5f;

    [Header("Slot Unlocks")]
    [Tooltip("Attack slots the player starts with before any credited-level unlocks. Raise = more attacks equippable from level 1; lower = fewer. Read by PlayerStats lines 487-488.")]
    public int baseAttackSlots = 1;
    [Tooltip("Perk slots the player starts with before any credited-level unlocks. Raise = more perks equippable from level 1; lower = fewer. Read by PlayerStats line 490.")]
    public int basePerkSlots = 0;
    [Tooltip("Attack slots: +1 every N credited levels")]
    public int attackSlotInterval = 25;
    [Tooltip("First perk slot unlock at this credited level")]
    public int firstPerkSlotLevel = 50;
    [Tooltip("Perk slots: +1 every N credited levels after first")]
    public int perkSlotInterval = 75;
    /// <summary>
    /// Counted as the tooltips describe, attack slots rise from 1 by one every 25 credited levels
    /// to the cap of 4 at level 75. Perk slots open at 50 and add one every 75 after: 2 at 125, 3
    /// at 200 and 4 at 275.
    /// </summary>
    [Tooltip("Hard cap for both attack-slot and perk-slot counts. The slot-interval ramps clamp to this. Raise = late-game players can equip more; lower = tighter cap. Read by PlayerStats lines 488 and 493.")]
    public int maxSlots = 4;
    /// <summary>
    /// Both perk curves below hold exactly 10 entries, one per stack up to this cap. A cap above 10
    /// would reach stacks with no entry in either curve.
    /// </summary>
    [Tooltip("Maximum stack count any single perk can reach. At this stack the perk is MAX and cannot be acquired again.")]
    public int maxPerkStacks = 10;

    // ═══════════════════════════════════════════════════════
    //  WAVE CADENCE
    // ═══════════════════════════════════════════════════════

    [Header("Wave Cadence")]
    [Tooltip("Wave interval that triggers a permanent checkpoint save. The mechanism is settled: a checkpoint is saved on a boss kill, on a wave that lands on this interval. THE INTERVAL IS BALANCE AND IS UNSET. The 10 is a placeholder that the balance pass replaces.")]
    public int checkpointWaveInterval = 10;
    /// <summary>
    /// Levels 1 through 10 award 12 points: 1 each, with levels 5 and 10 paying 2. Separately,
    /// checkpointWaveInterval 10 lands on waves 10, 20 and 30, each of which is also a boss wave at
    /// interval 5.
    /// </summary>
    [Tooltip("Run-level interval that doubles stat point award. The mechanism is settled: every Nth level grants 2 points instead of 1. THE INTERVAL IS BALANCE AND IS UNSET. Experience and levelling are revamp items, so the mechanism may change with them.")]
    public int levelPointDoubleInterval = 5;

    // ═══════════════════════════════════════════════════════
    //  CONSUMABLE + PERK SCALING CURVES
    // ═══════════════════════════════════════════════════════

    [Header("Consumable Slot Unlocks")]
    [Tooltip("Credited-level thresholds at which consumable slot count steps up. Below first threshold = 1 slot. Each crossed threshold adds +1 slot. Default {20,40,60} means: 1→2 at level 20, 2→3 at 40, 3→4 at 60.")]
    public int[] consumableSlotsCurveLevels = { 20, 40, 60 };

    /// <summary>
    /// A player at credited level 45 has crossed 20 and 40 on the slot curve, giving 3 slots, but
    /// only 40 on the stack curve, giving 2 stacks each. The arrays are read as ascending
    /// thresholds.
    /// </summary>
    [Tooltip("Credited-level thresholds at which consumable max-stack steps up. Below first = 1 stack. Default {40,60,80} means: 1→2 at level 40, 2→3 at 60, 3→4 at 80.")]
    public int[] consumableStackCurveLevels = { 40, 60, 80 };

    /// <summary>
    /// The ten entries sum to 1+1+1+1+1+2+3+4+5+6 = 25, which equals maxStatPoints 150 minus
    /// perStatBaseCap 125. Changing either cap or any entry means changing the other side to match.
    /// Stack n reads index n − 1.
    /// </summary>
    [Header("Perk Stack Curves")]
    [Tooltip("Stat points awarded per perk stack. Index 0 = points at stack 1, index 9 = points at stack 10. Sum MUST equal maxStatPoints - perStatBaseCap (R-003 invariant: 150-125=25). Default {1,1,1,1,1,2,3,4,5,6} = 25 total.")]
    public int[] perkStackPointCurve = { 1, 1, 1, 1, 1, 2, 3, 4, 5, 6 };

    /// <summary>
    /// Stack 1 reads 1.1 and stack 10 reads 2.0, a flat 0.1 more for each stack.
    /// </summary>
    [Tooltip("Multiplier per perk stack (stat-point-bonus perks). Index 0 = mult at stack 1, index 9 = mult at stack 10.")]
    public float[] perkStackMultiplierCurve = { 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f, 1.7f, 1.8f, 1.9f, 2.0f };

    [Header("Run Level XP Curve")]
    [Tooltip("Run XP formula: baseXPRequired * scalingPower^(level-1). Default 100 * 1.2^(level-1). DIFFERENT curve from action-XP per stat (see Stat XP Curve header above). See R-008.")]
    public int runXPBaseRequired = 100;
    /// <summary>
    /// Worked: level 2 needs 120, level 5 about 207 and level 11 about 619.
    /// </summary>
    public float runXPScalingPower = 1.2f;

    // ═══════════════════════════════════════════════════════
    //  WAVE SPAWN PORTALS
    // ═══════════════════════════════════════════════════════

    [Header("Wave Spawn Portals")]
    [Tooltip("Target total drops split between XP and cores on portal kill (each type gets half). Used by the scatter animation and orb-consolidation math.")]
    public int portalKillMaxDropCount = 20;
    [Tooltip("HP modifier applied to the portal's share of the WaveContributorRegistry budget. 1.0 = portal absorbs the full wave HP pool. Perks raise or lower this.")]
    public float portalHealthModifier = 1.0f;
    /// <summary>
    /// At 0.5, a wave whose XP pool is 400 drops 200 on portal kill.
    /// </summary>
    [Tooltip("XP modifier applied to the portal's share of the WaveContributorRegistry budget. 0.5 = half the wave XP pool drops on portal kill (the rest is forfeit unless perked). Perks can raise this above 1.0.")]
    public float portalXPModifier = 0.5f;
    [Tooltip("Core modifier applied to the portal's share of the WaveContributorRegistry budget. 0.0 = no cores on portal kill by default (cores come from killing enemies). A future perk unlocks portal core drops.")]
    public float portalCoreModifier = 0.0f;
    /// <summary>
    /// At 3 the visual centre sits 3 above the ground. The hit box in portalHitBoxThickness's
    /// tooltip is then 6 wide and 9.6 tall.
    /// </summary>
    [Tooltip("Radius in world units of the upright Aura Spinning portal. The visual center is raised by the same amount so its lower edge rests on the ground.")]
    public float portalVisualRadius = 3f;

    [Tooltip("Inward local-space speed of the rainbow bubble emitters. Higher values pull bubbles into the portal center faster.")]
    public float portalBubbleInwardSpeed = 0.35f;

    [Tooltip("Orbital local-space speed of the rainbow bubble emitters around the portal normal. Higher values make the inward spiral turn faster.")]
    public float portalBubbleOrbitalSpeed = 90f;

    [Tooltip("Distance in world units from the portal center toward the Great Tree where a normal enemy lands after materializing.")]
    public float portalEnemyExitOffset = 4.2f;

    /// <summary>
    /// 4.2 units over 0.58 seconds is a drop at about 7.2 units a second.
    /// </summary>
    [Tooltip("Seconds for a normal enemy to drop from the standing portal center to its landing point. Uses real time so a level-up pause cannot strand it mid-portal.")]
    public float portalEnemyDropDuration = 0.58f;

    [Tooltip("Extra multiplier on the boss-size-matched portal expansion. Since session 237 the boss portal grows to the size of the boss coming through (boss visual scale / portalVisualRadius); 1.0 = exactly boss-sized. Raise if a boss silhouette clips outside the opening. (Was a fixed 2.2x blowup before.)")]
    public float portalBossScaleMultiplier = 1f;

    [Tooltip("Seconds for the boss portal to grow from normal radius to boss radius.")]
    public float portalBossExpandDuration = 0.5f;

    [Tooltip("Seconds the boss portal holds at full radius before the boss materializes.")]
    public float portalBossHoldDuration = 9f;

    [Tooltip("Seconds for the boss portal to SLOWLY shrink back to normal radius after the boss materializes (session 237: 0.9 -> 3.5, the shrink is a readable beat now).")]
    public float portalBossContractDuration = 3.5f;

    /// <summary>
    /// From the start of the expansion, a boss portal grows for 0.5, holds for 9, contracts for 3.5
    /// and waits 0.95 more. Ordinary spawns begin 13.95 seconds after expansion starts, and the
    /// boss itself appears at 9.5.
    /// </summary>
    [Tooltip("Extra seconds after the boss portal returns to normal size before splitters and ordinary enemies begin spawning.")]
    public float portalPostBossSpawnDelay = 0.95f;

    [Tooltip("Seconds the noise-dissolve takes to bring a portal IN at wave start and OUT when it retires/closes. Portals only - the monsters' own spawn dissolve stays on enemySpawnDissolveDuration.")]
    public float portalDissolveSeconds = 3f;

    /// <summary>
    /// A portal dissolves in over 3 seconds and then waits 2, so its first enemy comes out 5
    /// seconds after the portal begins to appear.
    /// </summary>
    [Tooltip("Extra wait after a portal finishes dissolving in before its enemies start coming out. Gives the player a readable beat between portal-open and first spawn.")]
    public float portalSpawnGraceSeconds = 2f;

    [Tooltip("Front-to-back thickness of the wave portal's hit box, in world units. The portal is a flat oval, so this is genuinely thin: its droplet plane and its spiral sit about 0.3 apart. Raise if swings feel like they pass through without connecting; lower to make the portal a stricter doorway. Session 246: the hit box now MATCHES the visible oval (width portalVisualRadius*2, height portalVisualRadius*2*1.6, turned to face the tree). Before this it was a 2.5 sphere at knee height while the oval towered above it, and range checks treated the portal as 0.5 wide.")]
    public float portalHitBoxThickness = 0.3f;
    [Tooltip("Portal trigger collider radius (world units). Larger = easier to hit with melee swings and splash AoE. NOTE: the WAVE portal no longer uses this (see portalHitBoxThickness); it is still read by BossPortal.")]
    public float portalTriggerRadius = 2.5f;
    [Tooltip("Portal trigger collider vertical center offset. Raised to player-chest height so melee swings connect.")]
    public float portalTriggerCenterY = 1.5f;
    /// <summary>
    /// This field and the two bar-size fields after it have no initializer. A new asset starts the
    /// bar at zero offset and zero size.
    /// </summary>
    [Tooltip("Vertical offset of the portal HP bar above the portal origin.")]
    public float portalBarYOffset;
    [Tooltip("Width of the portal HP bar in world units.")]
    public float portalBarWidth;
    [Tooltip("Height of the portal HP bar in world units.")]
    public float portalBarHeight;

    /// <summary>
    /// No initializer, so a new asset awards 0 XP for a skip until a value is saved.
    /// </summary>
    [Header("Skip Button")]
    [Tooltip("XP awarded for skipping as fraction of XP to next level")]
    public float skipXPPercent;

    [Header("Level-Up Card Rolls")]
    [Tooltip("Base chance per card (level 3+) to roll a 'level up an existing thing' card instead of a new one. FAVOR adds up to cardDupeFavorScale on top.")]
    public float cardDupeBaseChance;
    /// <summary>
    /// All four card chances have no initializer, so a new asset starts them at 0. Their working
    /// values exist only in the saved asset.
    /// </summary>
    [Tooltip("Maximum additional dupe chance contributed by FAVOR (full FAVOR adds this much on top of cardDupeBaseChance). 0.35 = high FAVOR caps dupe chance at 0.70.")]
    public float cardDupeFavorScale;
    [Tooltip("Per-card chance (level 3+) to roll a perk instead of an attack.")]
    public float cardPerkRollChance;
    [Tooltip("Per-card chance (level 3+) to roll a Swap Weapon (physical-pool) card. Max 1 swap card per offer regardless of this chance.")]
    public float cardPhysicalSwapChance;

    [Header("Stat Gem")]
    [Tooltip("Cooldown in seconds between stat gem uses")]
    public float statGemCooldown;
    [Tooltip("Seconds the player must hold the RESET button to commit. 3s chosen (vs RunResultsUI's 1.5s) because this is a destructive action - extra friction is a feature.")]
    public float statGemResetHoldDuration;
    [Tooltip("Seconds the hands-off activation bar runs after hold commits. During this window the server performs the reset - player cannot cancel.")]
    public float statGemResetActivationDuration;

    [Header("Shop Stock")]
    [Tooltip("Intended per-run stock count for Health Potion / Hi-Potion / Super Potion. Currently not read. MainMenuUI.shopInventory hardcodes maxStock per item (slice 21 carry-forward will move the catalog server-side and these will become server values).")]
    public int shopPotionStock;
    [Tooltip("Intended per-run stock count for Mana Magnet. Currently not read. MainMenuUI.shopInventory hardcodes maxStock (see slice 21 carry-forward).")]
    public int shopMagnetStock;
    [Tooltip("Intended per-run stock count for Pure Water. Currently not read. MainMenuUI.shopInventory hardcodes maxStock (see slice 21 carry-forward).")]
    public int shopWaterStock;
    [Tooltip("Intended per-run stock count for Pickaxe. Currently not read. MainMenuUI.shopInventory hardcodes maxStock (see slice 21 carry-forward).")]
    public int shopPickaxeStock;

    // ═══════════════════════════════════════════════════════
    //  XP ORB VISUAL
    // ═══════════════════════════════════════════════════════

    [Header("Pickup Visuals - XP Orbs")]
    [Tooltip("XP orb base scale per tier (visual diameter = scale * 2)")]
    public float xpOrbScaleSmall = 0.25f;
    public float xpOrbScaleMedium = 0.4f;
    public float xpOrbScaleLarge = 0.6f;
    /// <summary>
    /// With a visual diameter of twice the scale, the three tiers are 0.5, 0.8 and 1.2 across.
    /// Values under 50 are small and values past 200 are large.
    /// </summary>
    [Tooltip("XP value thresholds for size tiers")]
    public int xpOrbMediumThreshold = 50;
    public int xpOrbLargeThreshold = 200;

    // ═══════════════════════════════════════════════════════
    //  XP ORB MOVEMENT
    // ═══════════════════════════════════════════════════════

    [Header("Pickup Movement - XP Orbs")]
    [Tooltip("Distance at which the XP orb magnets toward the player. Scaled by PerkManager.GetPickupRangeMultiplier().")]
    public float xpOrbMagnetRange = 5f;
    [Tooltip("Peak magnet pull speed (scaled up at close range).")]
    public float xpOrbMagnetSpeed = 42f;
    /// <summary>
    /// The 0.5 collect range sits inside the 5 unit magnet range, so a magnetized orb travels up to
    /// 4.5 units under pull before it counts.
    /// </summary>
    [Tooltip("Distance at which the orb is considered collected (touches player).")]
    public float xpOrbCollectRange = 0.5f;
    [Tooltip("Initial upward bounce force on spawn.")]
    public float xpOrbSpawnBounceForce = 5f;
    /// <summary>
    /// 180 degrees a second is a full turn every 2 seconds.
    /// </summary>
    [Tooltip("Y-axis spin speed (degrees / sec).")]
    public float xpOrbSpinSpeed = 180f;
    /// <summary>
    /// 2 Hz is one bob every half second.
    /// </summary>
    [Tooltip("Bob animation frequency (Hz).")]
    public float xpOrbBobSpeed = 2f;
    [Tooltip("Bob animation amplitude (world units).")]
    public float xpOrbBobHeight = 0.1f;

    // ═══════════════════════════════════════════════════════
    //  CORE CURRENCY PICKUP (orb-style collection + perk-scaled magnet)
    // ═══════════════════════════════════════════════════════

    [Header("Pickup Visuals - Cores")]
    [Tooltip("Mesh radius of the Monster Core coin pickup (world units).")]
    [FormerlySerializedAs("goldCoinRadius")] public float coreRadius = 0.11f;
    /// <summary>
    /// A radius of 0.11 and a thickness of 0.014 make a coin 0.22 across and about a sixteenth as
    /// thick. The FormerlySerializedAs tags carry values saved under the old names.
    /// </summary>
    [Tooltip("Mesh thickness of the Monster Core coin pickup (world units).")]
    [FormerlySerializedAs("goldCoinThickness")] public float coreThickness = 0.014f;
    /// <summary>
    /// Above a base of 1, a core worth 8 is three doublings, and 0.10 each gives +30%. A core worth
    /// 1 gets no growth.
    /// </summary>
    [Tooltip("Core scale grows by this fraction per doubling of core value above baseAmount")]
    [FormerlySerializedAs("goldCoinScalePerDouble")] public float coreScalePerDouble = 0.10f;
    [FormerlySerializedAs("goldCoinScaleBaseAmount")] public int coreScaleBaseAmount = 1;

    [Header("Pickup Movement - Cores")]
    [Tooltip("Distance at which the core coin magnets toward the player. Scaled by PerkManager.GetCorePickupRangeMultiplier().")]
    public float coreMagnetRange = 3.5f;
    /// <summary>
    /// Cores magnetize from 3.5 against the XP orb's 5, so a player walking through a drop pile
    /// picks up XP first.
    /// </summary>
    [Tooltip("Peak magnet pull speed (scaled up at close range).")]
    public float coreMagnetSpeed = 36f;
    [Tooltip("Distance at which the core is considered collected.")]
    public float coreCollectRange = 0.5f;
    [Tooltip("Initial upward bounce force on spawn.")]
    public float coreSpawnBounceForce = 5f;
    [Tooltip("Y-axis spin speed (degrees / sec).")]
    public float coreSpinSpeed = 200f;
    [Tooltip("Bob animation frequency (Hz).")]
    public float coreBobSpeed = 2f;
    [Tooltip("Bob animation amplitude (world units).")]
    public float coreBobHeight = 0.1f;

    // ═══════════════════════════════════════════════════════
    //  QUEST SAMPLE PICKUPS
    // ═══════════════════════════════════════════════════════

    [Header("Pickup Movement - Quest Samples")]
    [Tooltip("Enable local prototype contracts until server-backed active contracts land.")]
    public bool questSamplePrototypeEnabled=false;
    [Tooltip("Pool prewarm count for quest sample pickups.")]
    public int questSamplePoolPrewarm=24;
    [Tooltip("Reserved overflow guard for quest samples. Normal farming should not hit this.")]
    public int questSampleMaxPerType=200;
    [Tooltip("Distance at which quest samples pull toward the player after landing.")]
    public float questSampleMagnetRange=4f;
    [Tooltip("Peak quest sample magnet pull speed.")]
    public float questSampleMagnetSpeed = 38f;
    [Tooltip("Distance at which a quest sample is collected.")]
    public float questSampleCollectRange=0.5f;
    [Tooltip("Initial upward bounce force on quest sample spawn.")]
    public float questSampleSpawnBounceForce=5f;
    [Tooltip("Y-axis spin speed for quest samples.")]
    public float questSampleSpinSpeed=180f;
    [Tooltip("Bob animation frequency for quest samples.")]
    public float questSampleBobSpeed=2f;
    [Tooltip("Bob animation amplitude for quest samples.")]
    public float questSampleBobHeight=0.1f;
    [Tooltip("Base visual scale for regular quest samples.")]
    public float questSampleBaseScale=1f;
    [Tooltip("Base visual scale for boss quest samples.")]
    public float questBossSampleScale=1.25f;
    [Tooltip("Base visual scale for dragon-scale quest samples.")]
    public float questDragonScaleVisualScale=1.5f;
    /// <summary>
    /// A four-argument Color sets alpha explicitly. All four HUD colours here are fully opaque.
    /// </summary>
    [Tooltip("HUD row and pickup outline color for slime samples.")]
    public Color questHudSlimeColor=new Color(1f,0.58f,0.12f,1f);
    [Tooltip("HUD row and pickup outline color for splitter samples.")]
    public Color questHudSplitterColor=new Color(1f,0.14f,0.14f,1f);
    [Tooltip("HUD row and pickup outline color for boss slime samples.")]
    public Color questHudBossColor=new Color(0.45f,0.85f,0.08f,1f);
    [Tooltip("HUD row and pickup outline color for dragon-scale samples.")]
    public Color questHudDragonColor=new Color(0.1f,0.75f,1f,1f);
    /// <summary>
    /// Worked: with active quest targets summing to 30 for a sample type, that type's cap is 30 +
    /// 50 = 80.
    /// </summary>
    [Tooltip("Bonus stash capacity beyond active-quest pockets. Cap per sample type = sum_of_active_quest_targets + this value. Used by ContractSystem.GetCapForSample.")]
    public int questBonusStashCap=50;
    /// <summary>
    /// Worked: a contract with a base rate of 0.3 reaches 0.6 at FAVOR 62.5, halfway to 125, and
    /// 0.9 at 125.
    /// </summary>
    [Tooltip("Quest sample drop rate every contract climbs to at max FAVOR (straight line from the contract's base rate at 0 FAVOR to this at FAVOR = perStatBaseCap). Server anti-cheat mirrors this in game_config.sample_favor_target_rate - change BOTH together.")]
    public float favorQuestDropRateAtMax = 0.9f;

    // ═══════════════════════════════════════════════════════
    //  DROPS - COMBINE VFX (shared XP + Cores)
    // ═══════════════════════════════════════════════════════

    [Header("Drops - Combine VFX (shared XP + Cores)")]
    [Tooltip("Random jitter amplitude (world units) during the vibration telegraph before a merge. Same value used by XPOrb and MonsterCore.")]
    public float dropVibrationJitterAmplitude=0.08f;
    [Tooltip("Duration of the one-shot scale pop on the merged root after a successful combine (seconds).")]
    public float dropGrowPulseDuration=0.25f;
    /// <summary>
    /// At 0.3 the pulse peaks at 1.3× scale at its midpoint, 0.125 seconds into the 0.25 second
    /// pulse.
    /// </summary>
    [Tooltip("Peak scale multiplier added by the merge grow-pulse at its midpoint. 0.30 = +30%.")]
    public float dropGrowPulseScaleAmount=0.3f;

    // ═══════════════════════════════════════════════════════
    //  DROPS OVERHAUL (v0.10b) - CONCENTRATION + COMBINING
    // ═══════════════════════════════════════════════════════

    [Header("Drops Overhaul - Concentration & Combining")]
    [Tooltip("Seconds an orb/coin must sit on the ground per concentration level. Higher = slower compounding.")]
    public float concentrationGrowSeconds = 4f;
    [Tooltip("Pickup value multiplier added per concentration level. Final value = base * (1 + level * bonus).")]
    public float concentrationBonusPerLevel = 0.5f;
    /// <summary>
    /// Worked: level 2 after 8 seconds gives 1 + 2 × 0.5 = 2×, and the full 3.5× arrives at 20
    /// seconds.
    /// </summary>
    [Tooltip("Maximum concentration level. With grow=4 and bonus=0.5, max level 5 means waiting 20s = 3.5x value.")]
    public int concentrationMaxLevel = 5;
    [Tooltip("Visual scale multiplier added across all concentration levels. Asset-disabled at 0 in v0.10b (concentration bonus zeroed); a future perk may re-enable.")]
    public float concentrationVisualScaleMax = 0f;
    [Tooltip("Seconds an orb/coin must sit on ground before the time-based combine trigger fires. 8 was too long: with a heavy wave the ground filled with orbs that took forever to merge (the lead, 2026-08-20).")]
    public float combineDelaySeconds = 4f;
    /// <summary>
    /// More than 10 means an eleventh drop on the ground starts combining at once, before the 4
    /// second delay.
    /// </summary>
    [Tooltip("When more drops than this exist on the ground, combining kicks in early without waiting for the time delay.")]
    public int combineCountThreshold = 10;
    [Tooltip("Radius for the cluster scan. Everything within this radius of the biggest one merges into it. Raised from 4 on the lead's order, 2026-08-20: the reach was too short to clear a heavy field.")]
    public float combineRadius = 8f;
    /// <summary>
    /// At 0.25 seconds the combiner scans four times a second.
    /// </summary>
    [Tooltip("How often (seconds) the DropCombiner scans for nearby drops to merge. Lower = more responsive but more CPU.")]
    public float combineScanInterval = 0.25f;
    [Tooltip("DEPRECATED - chain expansion replaced by stationary attractor model. Kept for save compat, no longer read.")]
    public float combineRadiusChainStep = 2f;
    [Tooltip("DEPRECATED - chain expansion replaced by stationary attractor model. Kept for save compat, no longer read.")]
    public float combineRadiusChainMax = 8f;
    [Tooltip("Seconds the vibration telegraph plays before the suck-in phase begins. Visual warning 'you're about to merge'.")]
    public float combineVibrateDuration = 0.3f;
    /// <summary>
    /// A merge takes 0.3 + 0.15 = 0.45 seconds from the first shake to absorption.
    /// </summary>
    [Tooltip("Seconds the suck-in animation plays (absorbed drops lerp toward the merge target).")]
    public float combineSuctionDuration = 0.15f;
    [Tooltip("How many merges before a drop stops being moved around. One, so anything that has merged once holds its place and pulls in what is near it. It can still be taken by something BIGGER: size decides, never a move count. Changed from 2 on the lead's order, 2026-08-20.")]
    public int combineMergesBeforeStationary = 1;
    [Tooltip("Radius at which a settled drop attracts loose ones. Each loose drop goes to its NEAREST settled drop in range. Raised from 5 with the cluster radius, 2026-08-20.")]
    public float combineStationaryAttractRadius = 8f;
    /// <summary>
    /// If merges use the concentration multiplier with a bonus of 0.5, five capped growths top it
    /// at 3.5×.
    /// </summary>
    [Tooltip("Maximum growth level for the concentration value multiplier. After this many merges the multiplier caps - extra merges still add raw value but no further bonus. Matches concentrationMaxLevel by default (5).")]
    public int combineMaxGrowths = 5;
    [Tooltip("How much further a FULLY GROWN drop reaches, as a multiple of the base radius. 1 means no growth, which is how it worked before 2026-08-20: a maxed pile reached no further than a fresh orb, so two big piles could sit apart forever. 2 means a maxed pile reaches twice as far. It grows in a straight line with the merge count, so from a base of 8 with combineMaxGrowths 5 the steps are 8, 9.6, 11.2, 12.8, 14.4, 16. RAISE and big piles hoover the field from further off, so the ground collapses into fewer brighter piles. LOWER and piles stay local. Asked for by the lead, 2026-08-20: once the orbs are full sized their range goes up again so they can merge with others.")]
    public float combineReachGrowthMax = 2f;

    // ═══════════════════════════════════════════════════════
    //  DROPS OVERHAUL (v0.10b) - PERK VALUE MULTIPLIERS
    // ═══════════════════════════════════════════════════════

    [Header("Drops Overhaul - Perk Value Multipliers")]
    [Tooltip("GoldenManaPouch: linear core drop value boost per stack. Default 0.10 = +10%/stack, 2x at stack 10. Linear keeps it deterministic for anti-cheat.")]
    public float pouchValueBoostPerStack = 0.10f;
    /// <summary>
    /// Linear: stack 5 gives 1.5× and stack 10 gives 2×, with no compounding between stacks.
    /// </summary>
    [Tooltip("VacuumStone: linear XP gain on pickup boost per stack. Default 0.10 = +10%/stack, 2x at stack 10. Same deterministic shape as Pouch.")]
    public float vacuumValueBoostPerStack = 0.10f;

    // ═══════════════════════════════════════════════════════
    //  DROPS OVERHAUL (v0.10b) - VISUAL TIERS + STAGES
    //  3 Tiers x 3 Stages = 9 visual states per pickup type.
    // ═══════════════════════════════════════════════════════
    [Header("Drops - Visual Tiers - XP Spheres")]
    [Tooltip("Base mesh scale for XP Tier 1 (smooth sphere, dark blue). Small starter orb.")]
    public float xpOrbTier1Scale = 0.28f;
    [Tooltip("Base mesh scale for XP Tier 2 (faceted sphere + inner shell, bright blue).")]
    public float xpOrbTier2Scale = 0.34f;
    [Tooltip("Base mesh scale for XP Tier 3 (crystal cluster, cyan with spiky halo).")]
    public float xpOrbTier3Scale = 0.42f;
    [Tooltip("Max raw value still in Tier 1 Stage 1 (dim).")]
    public int xpOrbT1S1Max = 9;
    [Tooltip("Max raw value still in Tier 1 Stage 2 (medium brightness).")]
    public int xpOrbT1S2Max = 30;
    [Tooltip("Max raw value still in Tier 1 Stage 3 - promotes to Tier 2 beyond this.")]
    public int xpOrbT1S3Max = 99;
    /// <summary>
    /// Worked: an orb of 150 is Tier 2 Stage 1 (100 to 999), one of 7,000 is Tier 2 Stage 3 (5,000
    /// to 10,000), and one of 60,000 is Tier 3 Stage 3. The thresholds have to rise strictly for
    /// the stages to be ordered.
    /// </summary>
    [Tooltip("Max raw value in Tier 2 Stage 1.")]
    public int xpOrbT2S1Max = 999;
    [Tooltip("Max raw value in Tier 2 Stage 2.")]
    public int xpOrbT2S2Max = 4999;
    [Tooltip("Max raw value in Tier 2 Stage 3 - promotes to Tier 3 beyond this.")]
    public int xpOrbT2S3Max = 10000;
    [Tooltip("Max raw value in Tier 3 Stage 1.")]
    public int xpOrbT3S1Max = 19999;
    [Tooltip("Max raw value in Tier 3 Stage 2. Anything above this is Tier 3 Stage 3 (final form).")]
    public int xpOrbT3S2Max = 50000;

    /// <summary>
    /// The core thresholds are the same numbers as the XP thresholds, so an XP orb and a core of
    /// equal value sit at the same tier and stage.
    /// </summary>
    [Header("Drops - Visual Tiers - Cores")]
    [Tooltip("Base mesh scale for Core Tier 1 (octahedron, green). 'Small cute dopamine pickup' - tuned small on purpose.")]
    public float coreTier1Scale = 0.30f;
    [Tooltip("Base mesh scale for Core Tier 2 (icosahedron, blue).")]
    public float coreTier2Scale = 0.38f;
    [Tooltip("Base mesh scale for Core Tier 3 (stellated icosahedron, purple).")]
    public float coreTier3Scale = 0.46f;
    [Tooltip("Max raw value still in Core Tier 1 Stage 1 (dim green).")]
    public int coreT1S1Max = 9;
    [Tooltip("Max raw value still in Core Tier 1 Stage 2 (medium green).")]
    public int coreT1S2Max = 30;
    [Tooltip("Max raw value still in Core Tier 1 Stage 3 - promotes to Tier 2 beyond this.")]
    public int coreT1S3Max = 99;
    [Tooltip("Max raw value in Core Tier 2 Stage 1 (dim blue).")]
    public int coreT2S1Max = 999;
    [Tooltip("Max raw value in Core Tier 2 Stage 2 (medium blue).")]
    public int coreT2S2Max = 4999;
    [Tooltip("Max raw value in Core Tier 2 Stage 3 - promotes to Tier 3 beyond this.")]
    public int coreT2S3Max = 10000;
    [Tooltip("Max raw value in Core Tier 3 Stage 1 (dim purple).")]
    public int coreT3S1Max = 19999;
    [Tooltip("Max raw value in Core Tier 3 Stage 2. Anything above this is the stellated final form.")]
    public int coreT3S2Max = 50000;

    [Header("Drops - Stage Brightness & Motion (shared XP + Core)")]
    [Tooltip("Base color emission multiplier at Stage 1 (dim). 0.5 = half brightness.")]
    public float dropStageDimEmission = 0.5f;
    [Tooltip("Base color emission multiplier at Stage 2 (medium).")]
    public float dropStageMediumEmission = 1.5f;
    [Tooltip("Base color emission multiplier at Stage 3 (bright, max multiplier tell).")]
    public float dropStageBrightEmission = 3.0f;
    [Tooltip("Motion speed multiplier at Stage 1 (spin, bob, jitter). >1 = more lively.")]
    public float dropStageDimMotion = 2.0f;
    [Tooltip("Motion speed multiplier at Stage 2.")]
    public float dropStageMediumMotion = 1.5f;
    /// <summary>
    /// Motion runs opposite to brightness: stage 1 is the dimmest and busiest at 2×, and stage 3 is
    /// the brightest and slowest at 0.6×.
    /// </summary>
    [Tooltip("Motion speed multiplier at Stage 3. <1 = slower/sedate, feels heavy.")]
    public float dropStageBrightMotion = 0.6f;
    /// <summary>
    /// By the tooltip's split, stage 2 gets 0.02 of extra jitter and stage 3 none.
    /// </summary>
    [Tooltip("Extra XZ jitter amplitude (world units) at Stage 1. Stage 2 gets half, Stage 3 gets none.")]
    public float dropStageDimJitter = 0.04f;
    /// <summary>
    /// A 0.5 second pulse every 1.2 seconds keeps a stage 3 drop flashing about 42% of the time,
    /// peaking 0.25 seconds into each pulse.
    /// </summary>
    [Header("Drops - Stage 3 Flash Pulse")]
    [Tooltip("Seconds between flash pulses at Stage 3. Lower = more flashy.")]
    public float dropStageFlashInterval = 1.2f;
    [Tooltip("Duration of each flash pulse (seconds). Flash peaks at midpoint.")]
    public float dropStageFlashDuration = 0.5f;
    [Tooltip("Peak emission multiplier during flash. Stacks on top of stage brightness.")]
    public float dropStageFlashPeakEmission = 6.0f;

    /// <summary>
    /// 2 cycles a second swing emission between 0.8 and 4, a fivefold range.
    /// </summary>
    [Header("Drops - Max-Multiplier Permanent Flash")]
    [Tooltip("Cycles per second for the permanent max-multiplier pulse. Higher = faster visible flashing.")]
    public float dropMaxMultFlashSpeed = 2f;
    [Tooltip("Emission multiplier at the trough of the max-multiplier pulse (minimum brightness).")]
    public float dropMaxMultFlashMin = 0.8f;
    [Tooltip("Emission multiplier at the peak of the max-multiplier pulse (maximum brightness).")]
    public float dropMaxMultFlashMax = 4.0f;

    [Header("Portal Spawn - Dissolve")]
    [Tooltip("Seconds for the dissolve to animate from 0 (invisible) to 1 (fully visible).")]
    public float enemySpawnDissolveDuration = 0.8f;
    /// <summary>
    /// 0.9 against the 0.8 dissolve leaves the enemy invulnerable for 0.1 seconds after it is fully
    /// visible.
    /// </summary>
    [Tooltip("Seconds the spawning enemy is silently invulnerable. Should be slightly longer than dissolve duration so the body settles before damage starts landing.")]
    public float enemySpawnInvulDuration = 0.9f;
    [Tooltip("World-space tile frequency of the dissolve noise. Higher = finer-grained reveal pattern.")]
    public float enemySpawnNoiseScale = 8f;
    [Tooltip("Width (0..0.5) of the glowing edge band along the dissolve threshold. Wider = thicker glow halo during reveal.")]
    public float enemySpawnEdgeWidth = 0.08f;
    [Tooltip("HDR tint of the dissolve edge glow. Cyan-ish reads as 'magical/portal' against the warm enemy colors.")]
    public Color enemySpawnEdgeColor = new Color(0.4f, 0.9f, 1f, 1f);
    [Tooltip("Multiplier on the edge glow emission. >1 makes it bloom-bright in HDR.")]
    public float enemySpawnEdgeIntensity = 1.5f;

    [Header("Portal Spawn - Burst VFX")]
    [Tooltip("Whether to spawn a one-shot light + particle burst at the enemy spawn point.")]
    public bool enemySpawnBurstEnabled = true;
    [Tooltip("Peak intensity of the spawn-burst point light. Fades to 0 over burst duration.")]
    public float enemySpawnBurstLightIntensity = 8f;
    [Tooltip("Range (world units) of the spawn-burst point light.")]
    public float enemySpawnBurstLightRange = 6f;
    [Tooltip("Lifetime (seconds) of the spawn-burst light + particles.")]
    public float enemySpawnBurstDuration = 0.4f;
    /// <summary>
    /// 16 sparkles spread evenly round a circle sit 22.5 degrees apart.
    /// </summary>
    [Tooltip("Number of radial sparkles emitted in the spawn burst.")]
    public int enemySpawnBurstSparkleCount = 16;

    // ═══════════════════════════════════════════════════════
    //  ORBY PET (v0.01)
    // ═══════════════════════════════════════════════════════

    [Header("Pet System v0.01 - Levels & XP")]
    [Tooltip("Maximum permanent level a pet can reach (shared by Orby and Sprout). NFT pets needed for late-game content at high levels.")]
    public int petOrbyMaxLevel = 200;

    [Tooltip("Base XP required for level 1→2. xpToNext = base * level^power. Shared pet curve.")]
    public int petOrbyBaseXP = 50;

    /// <summary>
    /// Worked: level 1 needs 50, level 10 about 50 × 25.1 = 1,256 and level 100 about 50 × 631 =
    /// 31,550.
    /// </summary>
    [Tooltip("Exponent on the XP curve. 1.4 makes early levels fast and late levels grindy. Shared pet curve.")]
    public float petOrbyXPPower = 1.4f;

    // ═══════════════════════════════════════════════════════
    //  PET SYSTEM - Sprout (support companion)
    // ═══════════════════════════════════════════════════════

    [Header("Pet System - Sprout (support pet, session 237)")]
    [Tooltip("Sprout's trickle heal at MAX level, HP per second. The curve spreads this across the 200 levels: rate = max * (level/maxLevel)^power.")]
    public float petSproutHealMaxPerSecond = 70f;
    [Tooltip("Exponent on the heal curve. Higher = the big heal numbers arrive later. 1.5 gives ~6 HP/s at L50, ~18 at L100, ~32 at L150, 50 at L200.")]
    public float petSproutHealCurvePower = 1.5f;
    [Tooltip("Heal floor so a level-1 Sprout still visibly trickles.")]
    public float petSproutHealMinPerSecond = 1f;
    [Tooltip("World radius around a tap that counts as tapping loot for Sprout's fetch. Deliberately SMALL (the tutorial's lesson uses a generous 2.2) so precise taps fetch and stray screen taps don't.")]
    public float petSproutTapRadius = 0.6f;
    [Tooltip("Sprout's hover height beside the player.")]
    public float petSproutHoverHeight = 1.8f;
    [Tooltip("Pet XP Sprout earns per completed fetch dart.")]
    public int petSproutXpPerFetch = 10;
    /// <summary>
    /// At 60 HP per XP, a trickle of 30 HP a second earns 1 pet XP every 2 seconds.
    /// </summary>
    [Tooltip("HP of trickle healing that earns Sprout 1 pet XP.")]
    public float petSproutHealHpPerXp = 60f;

    [Header("Pet System v0.01 - Damage")]
    [Tooltip("Flat base damage per Orby projectile (before STR scaling). At 55 Orby 1-shots wave 1 mobs (44 HP). He's a late-game unlock (1.5M cores) so he's intentionally strong out of the gate.")]
    public float petOrbyBaseDamage = 55f;

    [Tooltip("Damage added per point of pet's TotalSTR.")]
    public float petOrbyDamagePerSTR = 0.5f;

    /// <summary>
    /// Read as 10% of player STR, a player at 100 STR adds 10 to each Orby shot on top of the base.
    /// </summary>
    [Tooltip("Fraction of player TotalSTR that bleeds into pet damage. 0.10 = 10% of player STR added to pet damage.")]
    public float petPlayerSTRInfluence = 0.1f;

    [Tooltip("Knockback distance applied by Orby projectile hits.")]
    public float petOrbyKnockbackDistance = 0.3f;

    [Tooltip("Stun duration applied by Orby projectile hits.")]
    public float petOrbyKnockbackStun = 0.3f;

    [Header("Pet System v0.01 - Combat Cadence")]
    [Tooltip("Base seconds between Orby projectile shots at level 1.")]
    public float petOrbyBaseFireCooldown = 1f;

    [Tooltip("Cooldown reduction per pet level. 0.01 = -0.01s/level, so level 200 = ~1s cooldown.")]
    public float petOrbyFireCooldownPerLevel = -0.01f;

    /// <summary>
    /// A 0.2 second floor allows at most five shots a second.
    /// </summary>
    [Tooltip("Minimum fire cooldown (floor - pet can never fire faster than this).")]
    public float petOrbyMinFireCooldown = 0.2f;

    [Tooltip("Projectile speed for Orby shots.")]
    public float petOrbyProjectileSpeed = 48f;

    /// <summary>
    /// At 48 units a second, a shot covers the 20 unit range in about 0.42 seconds.
    /// </summary>
    [Tooltip("Maximum travel distance for Orby projectiles before despawn.")]
    public float petOrbyProjectileMaxRange = 20f;

    [Tooltip("How often (seconds) Orby rescans for a new target while engaging.")]
    public float petOrbyTargetScanInterval = 0.5f;

    [Header("Pet System v0.01 - Projectile Physics")]
    [Tooltip("Time (seconds) the projectile takes to descend from Orby's hover height to the target's ground level. After this the Y is locked flat.")]
    public float petOrbyProjectileDescendDuration = 0.25f;

    [Tooltip("Physical trigger collider radius on the projectile - catches most hits.")]
    public float petOrbyProjectileTriggerRadius = 0.25f;

    /// <summary>
    /// 1.3 is more than five times the 0.25 trigger radius, so most close hits are decided by this
    /// distance rather than by the collider.
    /// </summary>
    [Tooltip("Close-range XZ distance at which the projectile force-hits its target. Bypasses the physics trigger so fast enemies can't slip between frames.")]
    public float petOrbyProjectileProximityHitRadius = 1.3f;

    [Tooltip("Vertical offset added to the target's position.y to compute the projectile's locked ground Y. 0.6 hits the enemy body instead of their feet.")]
    public float petOrbyProjectileGroundYOffset = 0.6f;

    [Header("Pet System v0.01 - Movement & Hover")]
    [Tooltip("Damping for Orby's lazy follow. Lower = laggier follow, higher = tighter follow.")]
    public float petOrbyHoverFollowDamp = 3f;

    [Tooltip("Base hover height above ground.")]
    public float petOrbyHoverHeight = 1.5f;

    [Tooltip("Radius around player where Orby drifts during idle hover.")]
    public float petOrbyHoverRadius = 2f;

    [Tooltip("Speed Orby moves toward an enemy when engaging.")]
    public float petOrbyEngageSpeed = 4f;

    /// <summary>
    /// A 10 unit standoff is half the 20 unit projectile range, so a target can drift 10 further
    /// away before shots stop reaching it.
    /// </summary>
    [Tooltip("Distance from target where Orby stops and fires (sits at this range during attack).")]
    public float petOrbyAttackStandoff = 10f;

    // ═══════════════════════════════════════════════════════
    //  ANTI-CHEAT - SANITY CAPS
    // ═══════════════════════════════════════════════════════

    [Header("Anti-Cheat - Sanity Caps")]
    [Tooltip("Maximum tokens any single boss can drop. Server enforces.")]
    public int tokensPerBoss = 100;
    [Tooltip("Maximum tokens any single wave can produce (across boss + random drops). Server enforces on extract.")]
    public int maxTokensPerWave = 500;
    /// <summary>
    /// 500 a wave is five bosses at 100 each, and 5,000 a run is ten waves at the wave cap.
    /// </summary>
    [Tooltip("Maximum tokens any single run can produce. Server enforces on extract.")]
    public int maxTokensPerRun = 5000;
    [Tooltip("Maximum core value any single enemy can drop. Server enforces.")]
    public int maxCoreValuePerEnemy = 50;
    [Tooltip("Maximum total core value any single wave can produce.")]
    public int maxCoreValuePerWave = 5000;
    [Tooltip("Maximum total mana orb / XP value any single wave can produce.")]
    public int maxManaOrbValuePerWave = 5000;
    [Tooltip("Minimum real-world seconds per wave count. Below this = impossible (rejected as TAS / replay attack).")]
    public float minSecondsPerWaveCount = 4f;
    /// <summary>
    /// 15 waves a minute is one every 4 seconds, the same floor minSecondsPerWaveCount sets.
    /// </summary>
    [Tooltip("Maximum waves cleared per minute. Server uses its own clock, not the client's.")]
    public float maxWavesPerMinute = 15f;

    // ═══════════════════════════════════════════════════════
    //  DESTRUCTIBLE BOXES
    // ═══════════════════════════════════════════════════════

    [Header("Destructible Boxes")]
    [Tooltip("Chance for a box to get PersistTag + SaveState")]
    public float boxPersistChance = 0.05f;

    // ═══════════════════════════════════════════════════════
    //  POTIONS / INVENTORY
    // ═══════════════════════════════════════════════════════

    [Header("Potions")]
    [Tooltip("Flat HP healed by Health Potion")]
    public float potionHealAmount = 100f;
    /// <summary>
    /// Worked: a 100 HP potion restores about 15% of a 675 HP player. The 1 second cooldown allows
    /// at most one use a second.
    /// </summary>
    [Tooltip("Cooldown in seconds between bag item uses (prevents spam-tap)")]
    public float itemUseCooldown = 1f;
    [Tooltip("Max items per type in inventory (hub storage)")]
    public int inventoryMaxPerType;
    [Tooltip("Cores received when auto-selling a pickup (overflow during run)")]
    public int potionSellPrice = 100;

    [Header("Loot Table - Boxes")]
    [Tooltip("Chance (0-1) a box drops a Health Potion")]
    public float boxPotionDropChance = 0.15f;
    [Tooltip("Chance (0-1) a box drops bonus cores (on top of normal core drops)")]
    [FormerlySerializedAs("boxBonusGoldChance")] public float boxBonusCoreChance = 0.25f;
    [Tooltip("Bonus core amount range")]
    [FormerlySerializedAs("boxBonusGoldMin")] public int boxBonusCoreMin = 2;
    /// <summary>
    /// The bonus roll spans 2 to 5 cores on the 25% of boxes that pass boxBonusCoreChance.
    /// </summary>
    [FormerlySerializedAs("boxBonusGoldMax")] public int boxBonusCoreMax = 5;

    [Header("Loot Table - Enemies")]
    [Tooltip("Chance (0-1) a TreeAttacker drops a Health Potion on death")]
    public float treeAttackerPotionDropChance = 0.15f;
    [Tooltip("Chance (0-1) a Boss drops a normal Health Potion on death; separate from boss quest samples")]
    public float bossPotionDropChance = 0.25f;

    // ═══════════════════════════════════════════════════════
    //  TREE PROGRESSION
    // ═══════════════════════════════════════════════════════

    [Header("Tree")]
    [Tooltip("Starting HP for fresh runs (not checkpoint)")]
    public float treeStartingHP = 500f;
    /// <summary>
    /// Starting HP and the cap are both 500, so a fresh run starts the tree full.
    /// </summary>
    [Tooltip("Cap on tree HP. Heals (Pure Water, Healing Pulse) clamp to this value. Raise = the tree can be topped up higher; lower = the cap shrinks. Read by TreeHealth line 66.")]
    public float treeMaxHP = 500f;
    /// <summary>
    /// 0.5 seconds allows the tree at most two damage events a second from all sources together.
    /// </summary>
    [Tooltip("Seconds the tree is invulnerable after taking damage (prevents one enemy frame from racking up multiple hits per second). Raise = the tree takes hits less often; lower = the tree bleeds faster. Read by TreeHealth line 35.")]
    public float treeDamageCooldown = 0.5f;

    // ═══════════════════════════════════════════════════════
    //  ATTACK LEVEL SCALING
    // ═══════════════════════════════════════════════════════

    [Header("Attack Level Scaling")]
    [Tooltip("Damage multiplier per level: 1 + (level-1) * this")]
    public float attackDamagePerLevel = 0.1f;
    /// <summary>
    /// At level 10, damage is 1 + 9 × 0.1 = 1.9×.
    /// </summary>
    [Tooltip("Cooldown reduction per level: cd * (1 - (level-1) * this)")]
    public float attackCooldownReductionPerLevel = 0.05f;
    /// <summary>
    /// At level 10, the cooldown factor is 1 − 9 × 0.05 = 0.55. A 0.5 punch becomes 0.275, still
    /// above the 0.15 floor before stat speed scaling.
    /// </summary>
    [Tooltip("Hard floor on attack cooldown after all per-level + stat-speed scaling. Stops late-game attacks from going faster than 0.15 s. Raise = the floor goes up (slower late-game weapons); lower = late-game attacks can chain faster. Read by BaseAttack line 250 and BoomerangAttack line 82.")]
    public float minAttackCooldown = 0.15f;
    /// <summary>
    /// At level 10, range is ×1.45, the factor behind lightBeamMaxRange: 3 × 1.45 = 4.35.
    /// </summary>
    [Tooltip("Range increase per level: range * (1 + (level-1) * this)")]
    public float attackRangePerLevel = 0.05f;
    [Tooltip("Cap on attack level. Once an attack hits this level the upgrade card no longer offers another level. Raise = attacks can go higher (rebalance needed); lower = the cap shrinks. Read by BaseAttack line 259 (MAX_LEVEL static).")]
    public int maxAttackLevel = 10;
    [Tooltip("Physical weapons start STR-only; gain the mana damage multiplier at this level (default 5). R-28-001.")]
    public int physicalWeaponManaMultUnlockLevel = 5;

    // ═══════════════════════════════════════════════════════
    //  XP PER ACTION
    // ═══════════════════════════════════════════════════════

    [Header("INT XP")]
    [Tooltip("INT XP awarded per mana kill")]
    public float intXPPerManaKill = 8f;
    [Header("EVA XP")]
    [Tooltip("EVA XP awarded for a passive dodge (an attack misses because the EVA stat roll succeeded). Raise = EVA levels up faster on near-misses; lower = slower. Read by BaseEnemyAI line 1046.")]
    public float evaXPPerDodge = 3f;
    [Tooltip("EVA XP awarded for an active dodge (the player rolled at the right moment). Bigger than evaXPPerDodge because it's a player input win, not a stat roll. Raise = active dodges level EVA faster; lower = slower. Read by BaseEnemyAI line 931.")]
    public float evaXPPerActiveDodge = 12f;

    // ═══════════════════════════════════════════════════════
    //  FAVOR / HIDDEN STAT
    // ═══════════════════════════════════════════════════════

    [Header("FAVOR XP")]
    [Tooltip("FAVOR XP per Monster Core pickup. Raise = FAVOR levels faster on core farming; lower = slower. Read by PlayerStats line 194.")]
    [FormerlySerializedAs("favorXPFromGold")] public float favorXPFromCore = 0.1f;
    [Tooltip("FAVOR XP every time the player picks a card on level-up (any card type). Raise = FAVOR levels faster on level-up engagement; lower = slower. Read by PlayerStats line 200.")]
    public float favorXPFromCardSelection = 15f;
    [Tooltip("Flat FAVOR XP awarded on extraction (the wavesCompleted^2 term is added on top). Raise = even a short extraction gives a meaningful FAVOR bump; lower = the base reward shrinks. Read by PlayerStats line 187.")]
    public float favorXPExtractionBase = 50f;
    /// <summary>
    /// Worked: extraction after 10 waves pays 50 + 5 × 100 = 550 FAVOR XP, after 20 waves 2,050,
    /// and after 40 waves 8,050.
    /// </summary>
    [Tooltip("FAVOR XP multiplier on wavesCompleted^2. Bigger value = deep runs reward FAVOR much more steeply (since it scales with the SQUARE of waves). Raise carefully: small bumps make late-extraction FAVOR balloon. Read by PlayerStats line 187.")]
    public float favorXPExtractionWaveScale = 5f;

    // ═══════════════════════════════════════════════════════
    //  ENEMY TOUCH + SOFT SEPARATION
    // ═══════════════════════════════════════════════════════

    [Header("Enemy Soft Separation")]
    [Tooltip("Fraction of collider overlap before nudge kicks in (0.3 = 30%)")]
    public float enemySoftSepRadius = 0.3f;
    [Tooltip("Nudge strength - capped to prevent launching")]
    public float enemySoftSepForce = 1.5f;

    // ═══════════════════════════════════════════════════════
    //  SMASH / EXPLODE (enemies throw each other)
    // ═══════════════════════════════════════════════════════

    [Header("Smash System - Death Launch")]
    [Tooltip("Speed multiplier for death launch relative to knockback speed")]
    public float smashFlySpeedMult = 2f;
    [Tooltip("First collision damage as fraction of killing blow")]
    public float smashCollideDamageMult = 0.3f;
    /// <summary>
    /// Worked: a killing blow of 100 deals 30 on the first collision, then 15, 7.5 and so on,
    /// halving each time.
    /// </summary>
    [Tooltip("Each subsequent hit deals this fraction of previous hit damage")]
    public float smashDecayPerHit = 0.5f;
    [Tooltip("Enemy-side stun duration when hit by flying corpse (freezes that enemy briefly - not a screen hitstop)")]
    public float smashHitstopDuration = 0.05f;
    [Tooltip("Max flight time in seconds")]
    public float smashMaxDuration = 0.6f;
    [Tooltip("Base screen hitstop (seconds) per smash collision at scale 1.0. Actual duration scales with target's localScale.x - small enemies contribute proportionally less screen-freeze so chains through clusters don't lock the camera up.")]
    public float smashImpactHitstopBase = 0.025f;
    /// <summary>
    /// At localScale.x 0.1 the 0.025 base scales to 0.0025, under this floor, so that enemy adds no
    /// screen hitstop. At scale 0.2 it is exactly 0.005 and still plays.
    /// </summary>
    [Tooltip("Below this scaled duration (seconds) the per-collision screen hitstop is skipped entirely - imperceptible and saves coroutine overhead on tiny enemies.")]
    public float smashImpactHitstopMin = 0.005f;

    // ═══════════════════════════════════════════════════════
    //  GRAVITY WELL
    // ═══════════════════════════════════════════════════════

    [Header("Gravity Well")]
    [Tooltip("Max targets per level (index 0 = level 1)")]
    public int[] gravWellMaxTargets;
    /// <summary>
    /// This field and gravWellMaxTargets above have no initializer. Their values exist only in the
    /// saved asset, where index 0 is level 1.
    /// </summary>
    [Tooltip("Distance between hex formation positions")]
    public float gravWellFormationSpacing;

    /// <summary>
    /// None of the bow fields below has an initializer, so a new asset starts every one of them at
    /// 0.
    /// </summary>
    [Header("Bow & Arrow")]
    [Tooltip("Arrow count per level: lv1=1, lv2=2, lv3=3, lv4=4, lv5+=5")]
    public int bowMaxArrows;
    [Tooltip("Level at which arrow count caps")]
    public int bowArrowCapLevel;
    [Tooltip("Delay between sequential arrows at level 1 (seconds)")]
    public float bowArrowDelayMax;
    /// <summary>
    /// Per the two tooltips, the delay runs from bowArrowDelayMax at level 1 to this at level 10,
    /// so keep this the smaller of the two.
    /// </summary>
    [Tooltip("Delay between sequential arrows at level 10 (seconds)")]
    public float bowArrowDelayMin;
    [Tooltip("Base explosion radius at level 1")]
    public float bowExplosionRadiusBase;
    [Tooltip("Explosion radius added per level")]
    public float bowExplosionRadiusPerLevel;
    [Tooltip("Base knockback distance at level 1")]
    public float bowKnockbackBase;
    [Tooltip("Knockback distance added per level")]
    public float bowKnockbackPerLevel;
    [Tooltip("Knockback stun duration (seconds)")]
    public float bowKnockbackStun;

    /// <summary>
    /// The splitter fields below have no initializer either. A new asset starts them at 0 scale, 0
    /// HP multiplier and 0 speed until values are saved.
    /// </summary>
    [Header("Splitter - King (Tier 0: chases player)")]
    [Tooltip("Visual + collider scale of the splitter King relative to a base enemy. Raise = bigger King; lower = smaller.")]
    public float splitterKingScale;
    [Tooltip("HP multiplier vs base enemy at same wave")]
    public float splitterKingHPMult;
    [Tooltip("Move speed multiplier vs a base enemy at the same wave. 0.8 = 20% slower.")]
    public float splitterKingSpeedMult;
    [Tooltip("Touch/attack damage multiplier vs a base enemy at the same wave. 1.5 = 50% harder hits.")]
    public float splitterKingDmgMult;

    [Header("Splitter - Medium (Tier 1: chases player)")]
    [Tooltip("Visual + collider scale of a medium splitter child relative to a base enemy.")]
    public float splitterMediumScale;
    [Tooltip("HP multiplier vs a base enemy at the same wave.")]
    public float splitterMediumHPMult;
    [Tooltip("Base move speed multiplier vs a base enemy at the same wave (before the per-wave bonus below).")]
    public float splitterMediumSpeedMult;
    [Tooltip("Extra speed per wave for medium children")]
    public float splitterMediumSpeedBonusPerWave;
    [Tooltip("Touch/attack damage multiplier vs a base enemy at the same wave.")]
    public float splitterMediumDmgMult;

    [Header("Splitter - Small Thrall (Tier 2: tree only, no aggro)")]
    [Tooltip("Visual + collider scale of a small thrall relative to a base enemy.")]
    public float splitterSmallScale;
    [Tooltip("HP multiplier vs a base enemy at the same wave.")]
    public float splitterSmallHPMult;
    [Tooltip("Base move speed multiplier vs a base enemy at the same wave (before the per-wave bonus below).")]
    public float splitterSmallSpeedMult;
    [Tooltip("Extra speed per wave for small children")]
    public float splitterSmallSpeedBonusPerWave;
    [Tooltip("Touch/attack damage multiplier vs a base enemy at the same wave.")]
    public float splitterSmallDmgMult;

    [Header("Splitter - Split Animation")]
    [Tooltip("Total duration of split animation (seconds)")]
    public float splitterSplitDuration;
    [Tooltip("Distance children spawn from parent center")]
    public float splitterChildSpawnOffset;

    // ═══════════════════════════════════════════════════════
    //  WORLD-SPACE HEALTH BARS
    //  Bindings live in WorldBarOverlay.cs.
    // ═══════════════════════════════════════════════════════

    [Header("World Space Health Bars")]
    [Tooltip("Lerp speed for the main fill toward the target HP%. Higher = snappier bar response to damage.")]
    public float worldBarFillSmoothing = 4.5f;
    /// <summary>
    /// At 0.5 of the 4.5 fill rate, the ghost trails at 2.25.
    /// </summary>
    [Tooltip("Ghost-trail lerp is this fraction of the main fill speed (0.5 = half speed, creates the juice lag).")]
    public float worldBarGhostTrailSpeedFraction = 0.5f;
    [Tooltip("Duration of the scale-punch + white-flash when Flash() is called on a damage event.")]
    public float worldBarDamageFlashDuration = 0.18f;
    [Tooltip("Peak extra scale added at the midpoint of the damage flash punch. 0.22 = +22%.")]
    public float worldBarDamageFlashScaleAmount = 0.22f;
    [Tooltip("Peak white-blend applied to the fill color during the damage flash. 0.75 = 75% toward white at midpoint.")]
    public float worldBarDamageFlashColorBlend = 0.75f;

    // One instanced draw covers every bar. Binding contract in WorldBarOverlay.cs.
    [Header("Mob Damage Bars")]
    [Tooltip("Hard cap on simultaneous mob bars (one instanced draw covers them all). Past the cap, newly hit mobs show no bar until a slot frees. 1023 is the instancing batch ceiling.")]
    public int mobBarMaxCount = 200;
    [Tooltip("Bar width as a fraction of the mob's body width (collider diameter). Under 1 on purpose: the bar must never stick out past the body it belongs to.")]
    public float mobBarWidthFraction = 0.8f;
    [Tooltip("Floor on bar width in world units, so tiny mobs still get a readable bar.")]
    public float mobBarMinWidth = 0.8f;
    /// <summary>
    /// Width is 0.8 × body diameter, held between 0.8 and 4. A 0.5 wide slime gets 0.8, a 3 wide
    /// body gets 2.4, and a 10 wide boss gets 4.
    /// </summary>
    [Tooltip("Ceiling on bar width in world units, so huge mobs don't wear a banner.")]
    public float mobBarMaxWidth = 4f;
    /// <summary>
    /// At 0.18 of width, bars are 0.144 tall at the 0.8 minimum and 0.72 tall at the 4 maximum.
    /// </summary>
    [Tooltip("Bar height as a fraction of its width. ONE value for every bar - the shader's pill shape relies on all bars sharing this aspect.")]
    public float mobBarHeightFraction = 0.18f;
    [Tooltip("Gap in world units between the top of the mob's collider and the bottom of its bar. Close to the head, never on it.")]
    public float mobBarHeadGap = 0.35f;
    [Tooltip("Fill slide speed in health-fractions per second toward the real HP. Higher = snappier drain after a hit.")]
    public float mobBarFillSmoothing = 4.5f;
    /// <summary>
    /// 0.28 × 4.5 moves the ghost about 1.26 health-fractions a second.
    /// </summary>
    [Tooltip("Ghost-trail speed as a fraction of the fill speed. The lag between red and ghost is the chunk the last hit tore off.")]
    public float mobBarGhostSpeedFraction = 0.28f;
    [Tooltip("Duration of the per-hit pop (scale punch + white blend). Re-fires on every hit.")]
    public float mobBarFlashDuration = 0.18f;
    [Tooltip("Peak extra scale at the midpoint of the hit pop. 0.35 = +35%.")]
    public float mobBarFlashScaleAmount = 0.38f;
    [Tooltip("Peak white-blend applied to the red fill at the midpoint of the hit pop.")]
    public float mobBarFlashWhiten = 0.72f;
    [Tooltip("The fill red. ONE colour on purpose: the mob bar carries no colour information, red = damageable mob.")]
    public Color mobBarFillColor = new Color(0.835f, 0.122f, 0.122f, 1f);
    [Tooltip("The dark backing pill behind the fill.")]
    public Color mobBarBackColor = new Color(0f, 0f, 0f, 0.62f);

    [Tooltip("World-unit gap between the top of a mob's bar and the lowest point a damage number may be born at. Keeps numbers from covering the bar; a couple of pixels on screen.")]
    public float mobBarNumberGap = 0.06f;

    [Header("Attack - Shared Hitbox")]
    [Tooltip("World-Y upper bound for melee box attacks. Boxes span ground (y=0) up to this value so short enemies (small slimes, Hunters) can't slip under the swing. Hammer opts out (its own low-swing geometry is preserved).")]
    public float attackHitboxChestHeight = 1.5f;

    [Header("Attack - Punch")]
    [Tooltip("Level 1 punch damage before attack-level scaling, STR, and eligible mana multiplier. Punch is the default slot-0 weapon.")]
    public float punchBaseDamage = 6f;
    [Tooltip("Base seconds between punches before attack-level and stat speed scaling.")]
    public float punchCooldown = 0.5f;
    /// <summary>
    /// At level 10 the punch reaches 1.2 × 1.45 = 1.74.
    /// </summary>
    [Tooltip("Auto-target and hit reach of the punch before attack-level range scaling. DISTANCE LADDER BASE (halved after the first feel pass - the 3-fist-image math read twice as long as intended on screen). Lance = 2.5x this; projectiles = 1.5x lance; beam lv1 = lance. Bow is separate (full screen).")]
    public float punchRange = 1.2f;
    [Tooltip("World-unit width of the punch hitbox.")]
    public float punchWidth = 0.8f;

    [Header("Attack - Punch Combo")]
    [Tooltip("Single-jab swing duration at level 1. Also the base when no combo is active.")]
    public float punchSingleHitDuration = 0.18f;
    [Tooltip("Per-hit duration for jab and cross (combo hits 0 and 1).")]
    public float punchComboHitDuration = 0.13f;
    [Tooltip("Hook (3rd combo hit) duration. Slightly longer for a heavy finisher feel.")]
    public float punchHookDuration = 0.15f;
    /// <summary>
    /// A three-hit combo takes 0.13 + 0.13 + 0.15 plus two 0.06 pauses, 0.53 seconds.
    /// </summary>
    [Tooltip("Pause between combo hits. Tight enough to feel like a combo, slow enough to read distinct.")]
    public float punchInterHitPause = 0.06f;
    [Tooltip("Lateral shoulder offset for jab (left, negated) and cross (right). Sells the 1-2 boxing rhythm.")]
    public float punchShoulderLateral = 0.32f;
    [Tooltip("Lateral start offset of the hook - how far the fist starts pulled back to the side.")]
    public float punchHookStartLateral = 0.42f;
    [Tooltip("Lateral end offset of the hook - where the fist lands relative to center (negative = past center on the swing-through side).")]
    public float punchHookEndLateral = -0.10f;
    [Tooltip("Sin-arc lateral peak amplitude for the hook. Higher = more outward swing before curving back to target.")]
    public float punchHookArcAmount = 0.55f;
    [Tooltip("Visual scale multiplier for setup hits (jab + cross) inside a combo of 2 or more. 0.75 = 25% smaller than normal.")]
    public float punchSetupHitScale = 0.75f;
    [Tooltip("Visual scale multiplier for the LAST hit in a combo of 2 or more (cross at lv2, hook at lv3). 1.15 = 15% bigger than normal.")]
    public float punchFinisherHitScale = 1.15f;
    /// <summary>
    /// 0.6 of the 1.2 reach is a 0.72 unit fist. At level 10 the 1.74 reach gives a fist about 1.04
    /// long.
    /// </summary>
    [Tooltip("Fist image length as a fraction of punchRange. The fist is SIZED FROM THE REACH (like the hammer sizes from its visual height), so art swaps and reach changes can never leave the fist longer than the distance it has to travel. Lower = smaller fist, more visible travel.")]
    public float punchFistLengthFraction = 0.6f;
    [Tooltip("Floor on how far the fist travels forward in world units, even if the fist image is large for the current reach. Guarantees a punch never looks like a stationary pop.")]
    public float punchMinTravel = 0.5f;
    [Tooltip("Knockback speed multiplier applied to all punch hits. 1.5 = 50% more knockback than the base weight=1 calculation.")]
    public float punchKnockbackMult = 1.5f;
    [Tooltip("Knockback speed multiplier for hook hits (overrides punchKnockbackMult). 2.5 = heavy finisher feel.")]
    public float punchHookKnockbackMult = 2.5f;
    /// <summary>
    /// A hook deals 2.5× a normal punch and knocks back at 2.5× instead of 1.5×.
    /// </summary>
    [Tooltip("Hook damage multiplier over a normal punch hit. Hooks are the punch's crit.")]
    public float punchHookDamageMult = 2.5f;
    [Tooltip("Chance any punch (combo hit or manual) comes out as a hook at level 1. The crit stat's full crit chance is ADDED on top, then punchHookChanceMax caps the total.")]
    public float punchHookChanceBase = 0.10f;
    [Tooltip("Extra hook chance per punch level above 1 (0.03 = +3%/level, +27% at level 10).")]
    public float punchHookChancePerLevel = 0.03f;
    /// <summary>
    /// Worked: level 10 gives 0.10 + 9 × 0.03 = 0.37 before crit. A 0.20 crit chance would bring it
    /// to 0.57, which this cap cuts back to 0.50.
    /// </summary>
    [Tooltip("Hard cap on hook chance after level growth + crit-stat contribution.")]
    public float punchHookChanceMax = 0.50f;

    [Header("Attack - Sword & Shield")]
    [Tooltip("Level 1 sword damage before attack-level scaling, STR, and eligible mana multiplier.")]
    public float swordBaseDamage = 8f;
    [Tooltip("Base seconds between sword swings before attack-level and stat speed scaling.")]
    public float swordCooldown = 0.7f;
    [Tooltip("Auto-fire and aim range before attack-level range scaling; sword hitbox length is VFX-locked.")]
    public float swordRange = 1.3f;

    [Header("Attack - Hammer")]
    [Tooltip("Level 1 hammer damage before attack-level scaling, STR, and eligible mana multiplier.")]
    public float hammerBaseDamage = 20f;
    [Tooltip("Base seconds between hammer slams before attack-level and stat speed scaling.")]
    public float hammerCooldown = 1.2f;
    [Tooltip("Depth of the frontal slam hitbox before attack-level range scaling.")]
    public float hammerRange = 5f;
    [Tooltip("World-unit width of the frontal slam OverlapBox.")]
    public float hammerSlamWidth = 2.5f;
    /// <summary>
    /// The slam zone spans 4 to 9 units ahead at level 1, and the visual lands at its middle, 6.5.
    /// </summary>
    [Tooltip("How far the slam zone is pushed away from the player (world units). The hitbox covers offset..offset+range; the hammer visual lands at the middle of that zone.")]
    public float hammerImpactOffset = 4f;
    [Tooltip("Hammer slam visual: overhead swing arc into the ground (true) or the classic straight drop (false).")]
    public bool hammerSwingVfx = true;
    /// <summary>
    /// A side swing registers 0.8 seconds after the tap, and a north or south flip 1.3 seconds
    /// after.
    /// </summary>
    [Tooltip("Seconds for the sideways overhead swing to reach the ground. The whole slam - damage, dust, shake, freeze, sound - happens on the frame it lands, so this is also how long after the tap the hit registers.")]
    public float hammerSwingDuration = 0.8f;
    [Tooltip("Seconds for the north/south lob (the end-over-end flip) to reach the ground. Longer than the side swing because the hammer visibly goes up in the air.")]
    public float hammerFlipDuration = 1.3f;
    [Tooltip("How hard the head accelerates into the ground. 1 = constant speed, 2 = the old swing, 3 = winds up then whips down. Higher = more abrupt stop.")]
    public float hammerSwingAccel = 2f;
    [Tooltip("Seconds the head stays planted in the dirt after impact before the hammer disappears. This is what sells 'it hit a surface'.")]
    public float hammerPlantDuration = 0.4f;
    [Tooltip("World-unit bounce of the head off the ground on impact. Small - it reads as the hammer refusing to sink, not as a second swing. 0 disables the recoil.")]
    public float hammerRecoilHeight = 0.18f;
    [Tooltip("Seconds for the impact bounce to rise and settle back onto the ground.")]
    public float hammerRecoilDuration = 0.2f;

    [Header("Attack - Lance")]
    [Tooltip("Level 1 lance damage before attack-level scaling, STR, and eligible mana multiplier.")]
    public float lanceBaseDamage = 10f;
    [Tooltip("Base seconds between lance thrusts before attack-level and stat speed scaling.")]
    public float lanceCooldown = 1.1f;
    [Tooltip("Depth of the narrow thrust hitbox before attack-level range scaling. DISTANCE LADDER: 2.5x punchRange.")]
    public float lanceRange = 3f;

    [Tooltip("Lance art, MEASURED off Lance.png on 2026-08-21, never guessed. The texture is 1254 by 418 at 100 pixels per unit, so the sprite BOUNDS are 12.54 long, but the opaque lance inside them starts 0.52 in. This is the distance from the sprite's left edge to the butt cap. 🔴 Replace the texture and this must be re-measured, or the lance damages where it is not drawn.")]
    public float lanceArtButtInset = 0.52f;
    [Tooltip("Distance from the sprite's left edge to the point of the blade, measured the same way: opaque columns 52 to 1203 of 1254. Tip minus butt is the real drawn length, 11.52 units.")]
    public float lanceArtTipInset = 12.03f;
    [Tooltip("Width of the BLADE HEAD at scale 1, in world units: 91 opaque rows at 100 pixels per unit. 🔴 This tooltip used to say the thrust box is this wide 'so the damage can never be wider than the weapon'. That was true at exactly one pixel column and false at the other 1,155. The lance is a thin pole for its first 58 percent and this is the width of the head, not of the lance. Corrected 2026-08-22, when the box was split in two so the shaft damages at shaft width.")]
    public float lanceArtWidthUnits = 0.914f;
    [Tooltip(
        "Width of the lance SHAFT at scale 1, in world units: 44 opaque rows at 100 pixels per unit, the widest column before the head begins. MEASURED off Resources/WeaponArt/Lance.png on 2026-08-22. Before the split the whole thrust box was head width, so over the shaft it was 2.07 times wider than the weapon and enemies a third of a unit clear of the pole were being stabbed.")]
    public float lanceArtShaftWidthUnits = 0.440f;
    /// <summary>
    /// The head begins 0.581 of the way from butt to point. On a drawn length of about 11.5 units
    /// at scale 1, that is roughly 6.7 units from the butt.
    /// </summary>
    [Tooltip(
        "Where the blade head starts, as a fraction of the drawn lance from butt to point. MEASURED off Resources/WeaponArt/Lance.png on 2026-08-22: the first column wider than half the maximum is 671 of 1156. A fraction rather than a distance, so it holds at every attack level as the lance grows.")]
    public float lanceArtHeadStartFraction = 0.581f;

    [Tooltip(
        "How much of the sword canvas is sword, along the blade. A FRACTION, not world units. MEASURED off Resources/WeaponArt/SwordSteel.png on 2026-08-22: 2218 opaque columns of 2293. 🔴 A FRACTION ON PURPOSE. The first version of this stored world units and a test caught it within the hour: the source PNG is 2293x1668 and Unity imports it at 2048x1024, so any absolute measurement of the file describes a texture the game never sees. A fraction survives the resize, and it survives a future change to the import size too.")]
    public float swordArtPaintedLengthFraction = 0.96782f;
    [Tooltip(
        "How much of the sword canvas is sword, across the blade. A FRACTION, not world units. MEASURED off Resources/WeaponArt/SwordSteel.png on 2026-08-22: 673 opaque rows of 1668. 🔴 THIS IS THE ONE THAT MATTERED. Only 40 percent of the canvas height is sword and the rest is transparent margin. The damage lane was sized from the whole canvas, so it came out 2.000 world units wide against a blade painted 0.795 at its widest, and enemies standing well clear of the sword were cut. Rule: Docs/Decisions/2026-08-22_The_Visual_Is_The_Attack_Surface.md")]
    public float swordArtPaintedWidthFraction = 0.4035f;
    [Tooltip("Stab-through: seconds for the lance tip to travel its full path SMOOTHLY when nothing is hit. Lower = quicker thrust. The stutter now comes from stabs, not from this.")]
    public float lanceStabTravelDuration = 0.25f;
    [Tooltip("Stab-through: base seconds between re-stabs on an enemy the tip is passing through (level shortens it). Governs how fast a lingered-on enemy is stabbed.")]
    public float lanceStabInterval = 0.15f;
    /// <summary>
    /// At level 10 the re-stab interval is 0.15 − 9 × 0.006 = 0.096 seconds.
    /// </summary>
    [Tooltip("Stab-through: how much the re-stab interval shrinks per attack level (high level stabs faster).")]
    public float lanceStabIntervalPerLevel = 0.006f;
    [Tooltip("Stab-through: the STUTTER - seconds the tip pauses its advance on each stab, synced to the hit. This is the 'hitstop on the lance' feel; the rest of the world keeps moving.")]
    public float lanceStabStutterDuration = 0.02f;
    [Tooltip("Stab-through: depth (along facing) of the moving tip box that performs each stab. Bigger = each stab feels more substantial, not just a tip-poke.")]
    public float lanceStabTipLength = 0.65f;
    /// <summary>
    /// Three stabs at 0.5 each total 1.5× a single hit on one enemy.
    /// </summary>
    [Tooltip("Stab-through: fraction of the lance's full damage applied per single stab. Total on one enemy = this fraction x how many stabs the tip lands on it (so a full pass-through out-damages the old single hit).")]
    public float lanceStabDamageFraction = 0.5f;
    [Tooltip("Stab-through: per-enemy freeze (seconds) on each stab. Under 0.1s = micro-freeze - freezes only that enemy and bypasses stun iframes; the rest of the world keeps moving.")]
    public float lanceStabFreezeDuration = 0.02f;
    /// <summary>
    /// 1.35 of the 3 unit level 1 range is dead space, so the damage runs from 1.35 out to the
    /// range.
    /// </summary>
    [Tooltip("Distance from the player where the lance shaft's damage and visual begin. The thrust never damages closer than this.")]
    public float lanceStartOffset = 1.35f;
    [Tooltip("Max stabs one enemy can take from a single thrust at level 1. An enemy reached late in the thrust gets fewer if the lance hits full range first.")]
    public int lanceStabsPerEnemyBase = 3;
    /// <summary>
    /// At level 10 the cap sums to 3 + 9 × 0.05 = 3.45, which rounds down to 3.
    /// </summary>
    [Tooltip("Extra max stabs per enemy added per lance level above 1 (fractions accumulate; the cap is rounded down).")]
    public float lanceStabsPerEnemyPerLevel = 0.05f;

    [Header("Attack - Two-Handed Axe")]
    [Tooltip("Level 1 axe damage before attack-level scaling, STR, and eligible mana multiplier.")]
    public float axeBaseDamage = 14f;
    [Tooltip("Base seconds between axe sweeps before attack-level and stat speed scaling.")]
    public float axeCooldown = 1.4f;

    [Tooltip("Radius of the 360-degree sweep OverlapSphere before attack-level range scaling. The slash visual is sized from this, so both grow together. At 6 with the standard 5% per level it reaches 8.7 at level 10, which is lance starting distance. It used to be 4, which gave the biggest two-handed weapon in the game less reach than the hammer (5) and barely more than a bare fist (3.45).")]
    public float axeRange = 6f;

    /// <summary>
    /// The art scale is range over this: 6 / 1.891 ≈ 3.17 at level 1 and 8.7 / 1.891 ≈ 4.6 at level
    /// 10.
    /// </summary>
    [Tooltip(
        "How far the drawn crescent reaches from its own middle at scale 1, in world units. MEASURED off the art on 2026-08-20, not guessed: 1.891 is the last visible fringe, 1.767 the last solidly drawn pixel, 1.453 the bright arc line itself. The arc is scaled by the axe range DIVIDED by this, so whichever part of the blade this names lands on the damage rim at every level. 🔴 THE ONLY CORRECT VALUE IS 1.891, THE LAST VISIBLE FRINGE. Corrected 2026-08-22 after the lead watched the axe sweep through enemies and do nothing. This tooltip used to say that a lower number 'overshoots the damage circle and is safe'. That was wrong and it caused the fault: at 1.45 the painted blade reaches 7.83 while damage stops at 6.00, so 41 percent of the visible disc is decoration. There is no safe direction. Damage outside the picture and picture outside the damage are the same fault seen from two sides. Rule: Docs/Decisions/2026-08-22_The_Visual_Is_The_Attack_Surface.md."
    )]
    public float axeSlashArtTipUnits = 1.891f;

    [Header("Attack - Bow")]
    [Tooltip("Level 1 arrow damage before attack-level scaling, STR/DEX split, and eligible mana multiplier.")]
    public float bowBaseDamage = 8f;
    [Tooltip("Base seconds between bow shots before attack-level and stat speed scaling.")]
    public float bowCooldown = 0.5f;
    [Tooltip("World-unit auto-target ceiling and arrow max travel distance; auto-fire still requires an on-screen enemy.")]
    public float bowRange = 18f;
    /// <summary>
    /// At 20 units a second, an arrow reaches the 18 unit range in 0.9 seconds.
    /// </summary>
    [Tooltip("World-units per second applied to arrow travel.")]
    public float bowArrowSpeed = 20f;

    [Header("Attack - Boomerang")]
    [Tooltip("Level 1 boomerang tick damage before attack-level scaling, STR/DEX split, and eligible mana multiplier.")]
    public float boomerangBaseDamage = 13f;
    [Tooltip("Base seconds between throws before boomerang level cooldown shrink and stat speed scaling.")]
    public float boomerangCooldown = 1.5f;
    [Tooltip("World-unit search range for the nearest target; fallback throws use this distance forward. DISTANCE LADDER: projectile tier = 1.5x lanceRange.")]
    public float boomerangRange = 4.5f;
    [Tooltip("Seconds between damage ticks at level 1; higher levels reduce this toward the floor.")]
    public float boomerangTickInterval = 0.4f;
    /// <summary>
    /// At 11 units a second, the 4.5 unit range out and back takes about 0.82 seconds.
    /// </summary>
    [Tooltip("World-units per second for outbound and return flight.")]
    public float boomerangFlightSpeed = 11f;
    [Tooltip("Base degrees per second while flying; spin phase adds level scaling on top.")]
    public float boomerangSpinSpeed = 360f;
    [Tooltip("World-unit distance from the player where return flight counts as caught.")]
    public float boomerangCatchRadius = 0.7f;
    /// <summary>
    /// 0.8 sits well above the 0.15 minAttackCooldown, so for the boomerang this floor is reached
    /// first.
    /// </summary>
    [Tooltip("Lower bound for boomerang's level-reduced cooldown before the global minimum attack cooldown.")]
    public float boomerangMinCooldown = 0.8f;

    [Header("Attack - Rock Shot")]
    [Tooltip("Level 1 rock damage before attack-level scaling, STR, and mana multiplier.")]
    public float rockShotBaseDamage = 4f;
    [Tooltip("Base seconds between rock shots before attack-level and stat speed scaling.")]
    public float rockShotCooldown = 1.0f;
    [Tooltip("Auto-target search range and max rock travel distance before attack-level range scaling. DISTANCE LADDER: projectile tier = 1.5x lanceRange.")]
    public float rockShotRange = 4.5f;
    [Tooltip("World-units per second applied to the rock Rigidbody.")]
    public float rockShotProjectileSpeed = 18f;
    /// <summary>
    /// At 240 degrees a second a rock turns 90 degrees in 0.375 seconds. At 18 units a second, that
    /// turn spans 6.75 units, more than the 4.5 unit range.
    /// </summary>
    [Tooltip(
        "How hard the rock steers toward the enemy it was fired at, in degrees per second. It flies at whoever it locked on to rather than at where they were standing when it left, which is what used to make it miss anything that kept walking. Turn this down for a lazier, more dodgeable arc; 0 makes it fly dead straight like it used to."
    )]
    public float rockShotHomingTurnRate = 240f;
    [Tooltip("The rock stops steering once it is this close to its target, so the last stretch is a committed lunge and it cannot spiral around something it has already reached.")]
    public float rockShotHomingLockDistance = 1.2f;
    [Tooltip("Size of the rock. It is a rough-cut wedge with the point leading, so this scales the whole thing, hit box included.")]
    public float rockShotSize = 0.4f;
    /// <summary>
    /// 0.55 of the 0.4 size is a 0.22 hit radius.
    /// </summary>
    [Tooltip("Hit radius as a fraction of the rock's size. A little generous on purpose: the visible point is narrow, and a projectile that looks like it connected has to connect.")]
    public float rockShotHitRadiusFraction = 0.55f;

    [Header("Attack - Fire Burst")]
    [Tooltip("Level 1 burst damage before attack-level scaling, STR, and mana multiplier.")]
    public float fireBaseDamage = 3f;
    [Tooltip("Base seconds between fire bursts before attack-level and stat speed scaling.")]
    public float fireCooldown = 2.5f;
    [Tooltip("World-unit radius of the Fire Burst OverlapSphere before attack-level range scaling.")]
    public float fireRange = 3.8f;

    [Header("Attack - Water Wave")]
    [Tooltip("Level 1 wave damage before attack-level scaling, STR, and mana multiplier.")]
    public float waterBaseDamage = 7f;
    [Tooltip(
        "Base seconds between tidal waves before attack-level and stat speed scaling. Session 237: 2.2 -> 4.5 (level 1 fired too often; one deliberate wave at a time)."
    )]
    public float waterCooldown = 4.5f;

    [Tooltip(
        "Tidal wave forward speed at level 1. A level 1 wave is meant to be something you watch roll across the ground and can walk beside, not something that is gone before you have read it. It gains waterWaveSpeedPerLevel per level up to the waterWaveTravelSpeed cap."
    )]
    public float waterWaveSpeedLevel1 = 2.6f;

    [Tooltip(
        "Speed gained per attack level until the waterWaveTravelSpeed cap. From 2.6 at level 1 this reaches the cap around level 9, so the wave getting FASTER is most of what levelling it feels like."
    )]
    public float waterWaveSpeedPerLevel = 0.45f;

    [Tooltip(
        "Seconds between damage ticks on an enemy the wave is passing THROUGH (lance-style stab rhythm)."
    )]
    public float waterWavePassTickInterval = 0.25f;
    [Tooltip(
        "Fraction of full wave damage dealt per pass-through tick."
    )]
    public float waterWavePassDamageFraction = 0.55f;

    [Tooltip(
        "Search and hit radius before attack-level range scaling."
    )]
    public float waterRange = 7f;
    [Tooltip(
        "Base cone angle in degrees; WaterWaveAttack uses half on each side before per-level widening."
    )]
    public float waterConeAngle = 120f;
    /// <summary>
    /// The half-angle at level 10 is 60 + 9 × 2.5 = 82.5, a 165 degree cone.
    /// </summary>
    [Tooltip(
        "Degrees added to the cone half-angle per level beyond 1."
    )]
    public float waterConeAnglePerLevel = 2.5f;
    [Tooltip(
        "Visible wave-animation duration (seconds)."
    )]
    public float waterWaveAnimDuration = 0.3f;
    [Tooltip(
        "Visible wave base width at level 1."
    )]
    public float waterWaveBaseWidth = 4f;
    /// <summary>
    /// Visible width at level 10 is 4 + 9 × 0.5 = 8.5.
    /// </summary>
    [Tooltip(
        "Extra visible wave width added per level beyond 1."
    )]
    public float waterWaveWidthPerLevel = 0.5f;
    [Tooltip(
        "Seconds the tidal wave's left-behind water puddle keeps hurting enemies standing in it. 0 disables the puddle damage. Session 237: 3 -> 5, and the live value is floored at (wave flight time + 2s) so the trail always outlives the wave."
    )]
    public float waterWaveDotDuration = 5f;
    [Tooltip(
        "Seconds between puddle damage ticks."
    )]
    public float waterWaveDotTickInterval = 0.5f;
    /// <summary>
    /// Worked: a tick every 0.5 seconds over 5 seconds is 10 ticks at 0.25 of the hit, 2.5× the
    /// wave's hit in all for an enemy standing in the puddle the whole time.
    /// </summary>
    [Tooltip(
        "Each puddle tick deals this fraction of the wave's hit damage."
    )]
    public float waterWaveDotDamageFraction = 0.25f;
    [Tooltip(
        "Half-width of the damaging water corridor the wave leaves along its path (also the width of the bubbling wall that marks it)."
    )]
    public float waterWaveDotRadius = 2.4f;
    [Tooltip(
        "Forward speed of the visible wave front in units per second. (Unused since the wave became a single cleave + standing wall.)"
    )]
    public float waterWaveTravelSpeed = 12f;

    [Tooltip(
        "Uniform size of the bubbling water wall the tidal cleave leaves on the ground as its lingering-damage marker. Raise for a bigger wall."
    )]
    public float waterWaveWallScale = 0.7f;

    [Tooltip(
        "Width of the tidal wave in world units. It stays ONE wave: each enemy is hit once and it leaves one set of puddles across this width, no matter which part connects."
    )]
    public float waterWaveWidth = 2.5f;

    [Tooltip(
        "Seconds the tidal wave HOLDS STILL the moment it washes onto someone new. The same beat the lance takes when it impales: the wave stops dead for an instant so the hit reads as weight instead of as something sliding through. At most one hold per frame however many enemies it catches, and a rhythm tick on someone already inside the wave never holds it, so every pause maps to a fresh victim. 0 turns it off."
    )]
    public float waterWaveImpactHoldSeconds = 0.05f;

    [Tooltip(
        "Seconds the ENEMY freezes when the tidal wave first hits it. Only that enemy hitches, never the game. Bosses only hitch when the Stun Stone perk allows it, the same rule the lance follows. 0 turns it off."
    )]
    public float waterWaveHitFreezeSeconds = 0.06f;

    [Header("Attack - Wind Slash")]
    [Tooltip("Level 1 wind-blade damage before attack-level scaling, STR, and mana multiplier.")]
    public float windSlashBaseDamage = 4f;
    [Tooltip("Base seconds between wind blades before attack-level and stat speed scaling.")]
    public float windSlashCooldown = 0.8f;
    [Tooltip("Auto-target range and projectile max travel distance before attack-level range scaling. DISTANCE LADDER: projectile tier = 1.5x lanceRange.")]
    public float windSlashRange = 4.5f;
    [Tooltip("Forward travel speed of the spinning star blade.")]
    public float windSlashProjectileSpeed = 18f;
    [Tooltip("Base blade size at level 1 (also scales collider radius).")]
    public float windSlashBladeSizeBase = 0.28f;
    /// <summary>
    /// A level 10 blade is 0.28 + 9 × 0.03 = 0.55, with a collider radius of 0.42 × 0.55 ≈ 0.23.
    /// </summary>
    [Tooltip("Blade-size increase per level beyond 1.")]
    public float windSlashBladeSizePerLevel = 0.03f;
    [Tooltip("Blade collider radius as a fraction of blade size.")]
    public float windSlashColliderRatio = 0.42f;
    /// <summary>
    /// 720 degrees a second is two full turns a second.
    /// </summary>
    [Tooltip("Rotation speed (degrees per second) of the star.")]
    public float windSlashSpinSpeed = 720f;
    /// <summary>
    /// At 18 units a second the 4.5 unit range takes 0.25 seconds, far inside the 4 second
    /// lifetime.
    /// </summary>
    [Tooltip("Lifetime in seconds before the star despawns.")]
    public float windSlashLifetime = 4f;

    [Header("Attack - Chain Lightning")]
    [Tooltip("Level 1 first-target damage before attack-level scaling, STR, and mana multiplier.")]
    public float chainLightningBaseDamage = 6f;
    [Tooltip("Base seconds between chain casts before attack-level and stat speed scaling.")]
    public float chainLightningCooldown = 3f;
    [Tooltip("World-unit search range for the first lightning target before attack-level range scaling.")]
    public float chainLightningRange = 6f;
    [Tooltip("Max distance (world units) from the previous hit where the next chain hop can jump to.")]
    public float chainLightningHopRange = 4.5f;
    /// <summary>
    /// Worked: four targets take 6, 4.8, 3.84 and about 3.07.
    /// </summary>
    [Tooltip("Damage multiplier applied per chain hop - 0.8 means each successive hit does 80% of the previous.")]
    public float chainLightningHopFalloff = 0.8f;

    [Header("Attack - Light Beam")]
    [Tooltip("How loud the beam's own firing sound is. Lower than the 0.5 every other attack uses because the beam holds its note while the rest are short hits, so the same number lands much louder in the ear.")]
    [Range(0f, 1f)]
    public float lightBeamCastVolume = 0.22f;
    [Tooltip("Level 1 beam damage budget before attack-level scaling, STR, and mana multiplier.")]
    public float lightBeamBaseDamage = 12f;
    [Tooltip("Base seconds between beam casts before attack-level and stat speed scaling.")]
    public float lightBeamCooldown = 4f;
    [Tooltip("Level 1 beam length floor; later levels lerp from this to lightBeamMaxRange. DISTANCE LADDER: = lanceRange at level 1.")]
    public float lightBeamRange = 3f;
    [Tooltip("Beam sweep duration base (seconds) at level 1.")]
    public float lightBeamDurationBase = 1.2f;
    [Tooltip("Extra beam duration per level beyond 1.")]
    public float lightBeamDurationPerLevel = 0.08f;
    [Tooltip("Damage ticks per second at level 1.")]
    public float lightBeamTicksPerSecondBase = 2f;
    [Tooltip("Extra ticks per second added per level beyond 1.")]
    public float lightBeamTicksPerSecondPerLevel = 0.3f;
    /// <summary>
    /// At level 10, the duration is 1.92 seconds at 4.7 ticks a second, about 9 ticks, and the
    /// damage multiplier is 1 + 9 × 0.1 = 1.9.
    /// </summary>
    [Tooltip("Damage multiplier per level beyond 1 (stacks multiplicatively with baseDamage).")]
    public float lightBeamDamagePerLevel = 0.1f;
    [Tooltip("Max range reached at level 10 (level 1 uses lightBeamRange as the floor). DISTANCE LADDER: matches the lance at level 10 (lanceRange x 1.45).")]
    public float lightBeamMaxRange = 4.35f;
    [Tooltip("Hit-detection radius at level 1 (must stay large enough to catch small enemies at ground level).")]
    public float lightBeamHitRadiusBase = 0.8f; // must cover small enemies (slimes) near ground
    [Tooltip("Hit-detection radius added per level beyond 1.")]
    public float lightBeamHitRadiusPerLevel = 0.05f;
    [Tooltip("Beam start height above the player pivot (chest height) so it looks like it comes from the body. NOTE the player pivot is at BODY CENTRE (CharacterController h=2, centred; feet at pivot-1, head at pivot+1), so chest is ~+0.5, NOT +1.25 (that lands above the head).")]
    public float lightBeamOriginHeight = 0.5f;
    [Tooltip("Beam origin nudge forward along the aim so it emerges from the front of the chest.")]
    public float lightBeamOriginForward = 0.35f;
    [Tooltip("Fraction of the beam (0..1 from the origin) that is the thin jet neck before it widens to full width.")]
    public float lightBeamNeckFraction = 0.18f;
    [Tooltip("Beam width at the very origin as a fraction of full width (the focused-jet pinch).")]
    public float lightBeamNeckWidthFraction = 0.55f;
    [Tooltip("Crush (anti-barrier) damage formula kicks in at this level.")]
    public int lightBeamCrushMinLevel = 7;
    [Tooltip("Crush damage at lightBeamCrushMinLevel = GetDamage() × this value.")]
    public float lightBeamCrushMultiplierBase = 2.5f;
    /// <summary>
    /// Crush is 2.5× at level 7 and 2.5 + 3 × 0.1 = 2.8× at level 10.
    /// </summary>
    [Tooltip("Extra crush multiplier per level beyond lightBeamCrushMinLevel.")]
    public float lightBeamCrushMultiplierPerLevel = 0.1f;

    [Header("Attack - Omni Charge (Surge Stone unlock)")]
    [Tooltip("Seconds of holding the attack input to reach a full charge.")]
    public float omniChargeTime = 1f;
    [Tooltip("Damage multiplier at full charge - every equipped attack fires at this x (crit stacks on top).")]
    public float omniMaxMultiplier = 3.5f;
    [Tooltip("Damage multiplier at MINIMUM charge. Kept low so a quick tap-charge can't spam a full burst of hyper damage; the curve is quadratic so only a near-full charge reaches omniMaxMultiplier.")]
    public float omniMinMultiplier = 1.25f;
    [Tooltip("Fraction of each attack's normal range at MINIMUM charge - a short charge only reaches this far and can whiff; ramps to full range at full charge.")]
    public float omniMinRangeMult = 0.3f;
    /// <summary>
    /// A press shorter than 0.25 seconds is a normal attack, and a full charge takes the whole 1
    /// second.
    /// </summary>
    [Tooltip("Minimum hold (seconds) before a release counts as an omni; a shorter press is just a normal attack.")]
    public float omniMinHold = 0.25f;
    [Tooltip("Seconds the omni damage multiplier stays active after release, so over-time attacks still land scaled.")]
    public float omniWindowSeconds = 5f;

    [Header("Attack - Shadow Strike")]
    [Tooltip("Level 1 shadow hit damage before attack-level scaling, STR, and mana multiplier.")]
    public float shadowStrikeBaseDamage = 3f;
    [Tooltip("Base seconds between shadow strikes before attack-level and stat speed scaling.")]
    public float shadowStrikeCooldown = 2f;
    [Tooltip("Candidate search radius before attack-level range scaling; enemy collider edge counts as in range.")]
    public float shadowStrikeRange = 6f;

    [Header("Attack - Healing Pulse")]
    [Tooltip("Level 1 purification damage to enemies before attack-level scaling, STR, and mana multiplier; healing uses local formulas.")]
    public float healingPulseBaseDamage = 3f;
    [Tooltip("Base seconds between healing pulses before attack-level and stat speed scaling.")]
    public float healingPulseCooldown = 3f;
    [Tooltip("World-unit pulse radius for enemy damage and tree-heal gating before attack-level range scaling.")]
    public float healingPulseRange = 3.5f;

    [Header("Attack - Gravity Well")]
    [Tooltip("Level 1 crush tick damage before attack-level scaling, INT, and mana multiplier.")]
    public float gravityWellBaseDamage = 4f;
    [Tooltip("Base seconds between gravity wells before attack-level and stat speed scaling.")]
    public float gravityWellCooldown = 4f;
    [Tooltip("Search range for finding the target enemy before attack-level range scaling. Higher = the well fires on enemies that are farther away.")]
    public float gravityWellRange = 9f;
    [Tooltip("How far BEHIND the closest enemy (far side from the player) the well pops for NORMAL enemies - small so it still reads as popping ON the closest enemy while tugging the pull backward. Bosses ignore this (they use a fixed top-back placement). 0 = drop it right on the enemy.")]
    public float gravityWellBehindOffset = 0.4f;
    [Tooltip("Radius around the well centre that grabs enemies to pull in (before the +0.5/level growth). Higher = the well sucks in a wider area.")]
    public float gravityWellPullRadius = 3f;
    /// <summary>
    /// At level 10 the pull radius is 3 + 9 × 0.25 = 5.25.
    /// </summary>
    [Tooltip("Extra pull radius gained per Gravity Well level after level 1.")]
    public float gravityWellPullRadiusPerLevel = 0.25f;
    [Tooltip("World-units/second the well drags grabbed enemies toward it. Higher = a stronger, snappier pull back.")]
    public float gravityWellPullSpeed = 6f;
    [Tooltip("Seconds a level 1 Gravity Well remains active.")]
    public float gravityWellDuration = 3f;
    /// <summary>
    /// At level 10 the well lasts 3 + 9 × 0.3 = 5.7 seconds.
    /// </summary>
    [Tooltip("Extra active seconds gained per Gravity Well level after level 1.")]
    public float gravityWellDurationPerLevel = 0.3f;
    [Tooltip("Seconds between damage ticks while enemies are held in the well.")]
    public float gravityWellTickInterval = 0.5f;
    /// <summary>
    /// The crush deals 1.5 ticks' damage: with a tick of 4, the crush deals 6.
    /// </summary>
    [Tooltip("Final crush damage as a multiple of one damage tick.")]
    public float gravityWellCrushDamageMultiplier = 1.5f;
    [Tooltip("Seconds enemies are stunned by the final crush.")]
    public float gravityWellCrushStunDuration = 0.1f;
    /// <summary>
    /// Starting from one and adding one per two levels gives 1, 1, 2, 2, 3, 3, 4, 4, 5, 5 for
    /// levels 1 to 10.
    /// </summary>
    [Tooltip("How many wells may be alive at once at level 10. The count grows " +
             "one per two levels from one at level 1, and a cast is refused " +
             "while the table is full, so an open well always plays its whole " +
             "life through the crush. Set 2026-08-22 on the lead's order: five " +
             "at level 10.")]
    public int gravityWellMaxLive = 5;
    /// <summary>
    /// This field and the two merge fields after it have no initializer, so a new asset starts them
    /// at 0.
    /// </summary>
    [Tooltip("The largest radius a MERGED well may grow to, in metres. A cast that lands inside a live well merges into it, ordered 2026-08-23: the radius grows by the area rule below, and this cap is what stops a chain of merges swallowing the arena.")]
    public float gravityWellMergedRadiusCap;
    [Tooltip("How much of a merging cast's AREA the live well gains, 0 to 1. Ordered 2026-08-23 second pass: a merge should read brighter and more powerful more than bigger, so only half the area lands by default. 1 restores the full area-sum rule.")]
    [Range(0f, 1f)]
    public float gravityWellMergeAreaShare;
    [Tooltip("The most remaining life, in seconds, a merged well may hold. Ordered 2026-08-23 second pass: a merge ADDS the cast's full duration to the remaining life, a significant extension, and this cap keeps a chained merge from living forever. 12 is about four level 10 durations.")]
    public float gravityWellMergeLifeCap;

    [Header("Crit / Global Freeze")]
    [Tooltip("Crit damage multiplier (2 = double damage on a crit). Rolled per hit at the one damage choke point, so every weapon can crit.")]
    public float critMultiplier = 2f;
    [Tooltip("Crit-chance ceiling with NO Surge Stone. FAVOR scales you toward this (max FAVOR alone = this chance).")]
    public float critCeilingBase = 0.20f;
    /// <summary>
    /// Worked: at max FAVOR without the stone a hit crits 20% of the time, and with ten stacks 80%.
    /// </summary>
    [Tooltip("Crit-chance ceiling with the Surge Stone maxed (10 stacks). FAVOR scales you toward this.")]
    public float critCeilingMax = 0.80f;
    [Tooltip("Duration (real seconds) of the whole-game freeze fired by a crit or a maxed-Stun-Stone hit.")]
    public float critFreezeDuration = 0.05f;
    /// <summary>
    /// A 0.5 second gap allows at most two throttled freezes a second, each 0.05, so crits freeze
    /// at most 10% of real time.
    /// </summary>
    [Tooltip("Minimum real seconds between throttled global freezes (crit / maxed Stun Stone) so rapid hits don't re-freeze the world.")]
    public float critFreezeMinGap = 0.5f;
    [Tooltip("Duration (real seconds) of the whole-game freeze on a BOSS kill (not throttled - boss kills are rare).")]
    public float bossKillFreezeDuration = 0.5f;

    // ═══════════════════════════════════════════════════════
    //  BOSS SYSTEM - THE CIRCLER
    // ═══════════════════════════════════════════════════════

    [Header("Boss - Circle Phase")]
    [Tooltip("World-unit radius the boss orbits the tree on during the Circle phase. Raise = boss orbits wider (more open ground between boss and tree); lower = tighter orbit. Read by BossBehavior.LoadConfig.")]
    public float bossCircleRadius = 12f;
    [Tooltip("SUPERSEDED (session 234): the tree heal zone now aligns to treeRingRadius, not this margin. Kept for backward compat; no longer read by TreeHealth.")]
    public float treeHealZoneBossMargin = -2f;
    [Tooltip("World radius of the cleared grass ring around the Great Tree, measured from the terrain detail map (session 234: grass edge ~19.85). The tree's heal-zone edge AND its auto-attack pulse both align here so their visible edges land on the grass boundary. Distinct from grassRingRadius (the nominal value used only for enemy-eject / training-chest placement).")]
    public float treeRingRadius = 20f;
    /// <summary>
    /// 2π / 6 ≈ 1.05 radians a second. On the 12 unit orbit that is about 12.6 units a second,
    /// faster than runSpeedMax 10.
    /// </summary>
    [Tooltip("Seconds for one full revolution around the tree during the Circle phase. Lower = faster orbit / less reaction time; higher = slower. Read by BossBehavior.LoadConfig (derives circleSpeed = 2pi / this).")]
    public float bossCircleRevolutionTime = 6f;
    /// <summary>
    /// At 8 a second, an ignored boss empties a 500 HP tree in 62.5 seconds.
    /// </summary>
    [Tooltip("Tree HP drained per second while the boss is in the Circle phase. Raise = tree dies faster if the player ignores the boss; lower = more lenient. Read by BossBehavior.LoadConfig.")]
    public float bossTreeDrainPerSecond = 8f;
    [Tooltip("World units per second the boss uses for non-charge movement (approach + reposition). Raise = boss closes faster between phases; lower = sluggish. Read by BossBehavior line 251.")]
    public float bossMoveSpeed = 3.2f;

    [Header("Boss - Interception")]
    [Tooltip("Forward-arc half-angle in degrees the player must sit inside for the boss to commit to a Telegraph + Charge. Raise = boss commits more often (easier to bait); lower = boss waits for cleaner alignment. Read by BossBehavior.LoadConfig.")]
    public float bossInterceptionArcDegrees = 110f;
    /// <summary>
    /// On the 12 unit orbit, a tolerance of 2 makes the trigger band run from 10 to 14 units from
    /// the tree.
    /// </summary>
    [Tooltip("How far off the orbit radius the player can be and still trigger interception (world units). Raise = wider band that triggers a charge; lower = player has to be near the orbit ring. Read by BossBehavior.LoadConfig.")]
    public float bossInterceptionRadialTolerance = 2f;

    [Header("Boss - Charge")]
    [Tooltip("Seconds the red ! telegraph holds before the boss commits to its charge. Raise = more dodge time (easier); lower = less reaction time (harder). Read by BossBehavior.LoadConfig.")]
    public float bossTelegraphDuration = 0.5f;
    [Tooltip("World-unit length of the charge path. Raise = boss covers more ground per charge; lower = shorter dash. Read by BossBehavior.LoadConfig.")]
    public float bossChargeDistance = 18f;
    /// <summary>
    /// 18 units at an average of 24 takes 0.75 seconds, peaking near 36.
    /// </summary>
    [Tooltip("Average world units per second across the charge (smoothed curve peaks at 1.5x this). Raise = harder to dodge; lower = easier. Read by BossBehavior.LoadConfig.")]
    public float bossChargeSpeed = 24f;
    /// <summary>
    /// A 4 unit strip reaches 2 units either side of the charge line.
    /// </summary>
    [Tooltip("World-unit width of the charge damage strip (matches the visual path). Raise = wider hit zone; lower = narrower. Read by BossBehavior.LoadConfig.")]
    public float bossChargeStripWidth = 4f;

    [Header("Boss - Vulnerable")]
    [Tooltip("Seconds the boss stays vulnerable after a successful intercept by the player. Raise = bigger attack window; lower = the punish window shrinks. Read by BossBehavior.LoadConfig.")]
    public float bossVulnerableDuration = 2.5f;
    [Tooltip("Multiplier applied to player damage against the boss during the Vulnerable window. Raise = bigger payoff for a clean intercept; lower = smaller. Read by BossBehavior.LoadConfig (sets bossAI.incomingDamageMult).")]
    public float bossVulnerableDamageMult = 2f;

    [Header("Boss - Slam (BossBehavior)")]
    [Tooltip("World units the boss leaps up before slamming. Raise = bigger telegraph arc in the air; lower = quicker slam. Read by BossBehavior.LoadConfig.")]
    public float bossSlamJumpHeight = 12f;
    [Tooltip("Seconds the boss hovers at peak before crashing down. Raise = more time to dodge clear of bossSlamRadius; lower = harder to escape. Read by BossBehavior.LoadConfig.")]
    public float bossSlamHoverDuration = 2f;
    [Tooltip("World-unit AOE radius of the slam damage zone (also drives the ground telegraph ring size). Raise = larger danger zone; lower = smaller. Read by BossBehavior.LoadConfig.")]
    public float bossSlamRadius = 8f;
    [Tooltip("Seconds the boss is stuck recovering after slam before returning to the Circle phase. Raise = longer punish window; lower = shorter. Read by BossBehavior.LoadConfig.")]
    public float bossRecoveryDuration = 1.5f;

    // ═══════════════════════════════════════════════════════
    //  BOSS 2 - THE SPOREKING
    // ═══════════════════════════════════════════════════════

    [Header("Boss - SporeKing")]
    [Tooltip("Scale multiplier on top of the normal mana-boss scale for the SporeKing model. Raise = bigger silhouette and bigger collider; lower = closer to a normal Sporekin. Read by WaveManager line 982 when spawning SporeKing.")]
    public float sporeKingScaleMultiplier = 1.5f;
    [Tooltip("Seconds the intro puddle stays alive. -1 = permanent (current ship default; the puddle persists for the whole fight). Raise = longer-lived; lower = fades sooner. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingPuddleDuration = -1f;
    [Tooltip("World-unit radius of the intro puddle (the tree-drain and player-damage zone). Raise = bigger no-go zone near the tree; lower = smaller. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingPuddleRadius = 4f;
    /// <summary>
    /// Two overlapping hazards drain 6% a second, about 40 HP a second from a 675 HP player.
    /// </summary>
    [Tooltip("Fraction of player max health drained per second per overlapping puddle / patch (0.03 = 3% per second). Raise = puddle and patches bite harder; lower = lighter chip damage. Read by SporeKingBehavior.LoadConfig (applied per overlapping hazard at line 597).")]
    public float sporeKingPuddleDrainPctPerSec = 0.03f;
    [Tooltip("Seconds the red ground telegraph shows before each slam lands. Raise = more dodge time; lower = harder to dodge. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingTelegraphDuration = 2.0f;
    [Tooltip("Seconds the boss shakes in place as a windup tell before the slam jump. Raise = more telegraph; lower = faster commit. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingShakeDuration = 0.8f;
    [Tooltip("World-unit radius of each spore patch placed during the Patch phase. Raise = bigger hazard footprints; lower = smaller. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingPatchRadius = 3.5f;
    [Tooltip("Seconds between patch placements inside the Patch phase. Raise = patches drop slower; lower = faster barrage. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingPatchInterBeat = 1.5f;
    [Tooltip("Maximum spore patches placed per Patch phase. Raise = more hazards to dodge per round; lower = fewer. Read by SporeKingBehavior.LoadConfig.")]
    public int sporeKingMaxPatches = 3;
    [Tooltip("World-unit AOE radius of the slam hit (and the ground telegraph ring size). Raise = bigger danger zone; lower = smaller. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingSlamRadius = 6f;
    [Tooltip("Multiplier on the boss's base attack damage for slam hits. Raise = slam hits harder; lower = lighter. Read by SporeKingBehavior line 279 (damage = bossAI.GetAttackDamage() * this).")]
    public float sporeKingSlamDamageMult = 1.5f;
    [Tooltip("Seconds the boss hovers at peak before slamming. Raise = more time to dodge clear; lower = harder to escape. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingSlamHoverDuration = 1.0f;
    [Tooltip("World units the boss leaps up before slamming. Raise = bigger telegraph arc; lower = quicker slam. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingSlamJumpHeight = 4f;
    [Tooltip("Seconds the boss stays vulnerable after the slam recovery. Raise = bigger attack window; lower = shorter punish. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingVulnerableDuration = 2.0f;
    [Tooltip("Multiplier on player damage against SporeKing during the Vulnerable window. Raise = bigger payoff for a clean dodge; lower = smaller. Read by SporeKingBehavior.LoadConfig.")]
    public float sporeKingVulnerableDamageMult = 2f;
    [Tooltip("How close the player has to be to the crystal, in world units, for damage to reach the boss. Anything landed further out is turned away by his body. Raise = a more forgiving target; lower = the player has to stand right on it. THE VALUE IS A TEST PLACEHOLDER.")]
    public float sporeKingCrystalHitRadius = 2.5f;
    [Tooltip("Seconds the crystal takes to tear out of his back, arc over and land. It is a telegraph as much as an effect: the player is being shown where to go. Raise = a longer, more readable eruption; lower = a snappier one. THE VALUE IS A TEST PLACEHOLDER.")]
    public float sporeKingCrystalEmergeSeconds = 0.7f;
    [Tooltip("How far behind the boss the crystal lands, measured in his own edge lengths so it stays put when the boss is scaled up on later waves. Raise = the player has to commit further round the back; lower = it sits closer in. THE VALUE IS A TEST PLACEHOLDER.")]
    public float sporeKingCrystalBackDistanceEdges = 0.9f;
    [Tooltip("Size of the crystal in world units, tip to tip. Big on purpose: it has to read at a glance from the fixed isometric camera on a phone. THE VALUE IS A TEST PLACEHOLDER.")]
    public float sporeKingCrystalSize = 1.8f;
    /// <summary>
    /// A three-argument Color sets alpha to 1, so the crystal is fully opaque.
    /// </summary>
    [Tooltip("Body colour of the crystal. It glows from the same colour, so a dim one reads as dull rather than as dark.")]
    public Color sporeKingCrystalColor = new Color(0.4f, 0.9f, 0.85f);
    [Tooltip("RGBA color tint of the intro puddle hazard. Alpha controls how visible the floor stain is. Read by SporeKingBehavior.LoadConfig.")]
    public Color sporeKingPuddleColor = new Color(0.45f, 0f, 0.55f, 0.62f);
    [Tooltip("RGBA color tint of patch hazards placed during the Patch phase. Alpha controls how visible the floor stain is. Read by SporeKingBehavior.LoadConfig.")]
    public Color sporeKingPatchColor = new Color(0.45f, 0f, 0.55f, 0.62f);
    [Tooltip("Scale multiplier for the exact Sporekin death spore burst played at SporeKing puddle and patch creation points.")]
    public float sporeKingPuddleSporeScale = 0.65f;

    // ═══════════════════════════════════════════════════════
    //  PLAYER MOVEMENT
    // ═══════════════════════════════════════════════════════

    [Header("Player - Movement")]
    [Tooltip("Degrees per second the player turns to face the move direction. Raise = snappier turns; lower = the character pivots slowly. Read by PlayerController3D line 65.")]
    public float playerRotationSpeed = 360f;
    [Tooltip("Stick dead zone: input magnitudes below this read as zero (no movement, no aim). Raise = more drift forgiven on a worn stick; lower = more sensitive to tiny inputs.")]
    public float playerInputDeadZone = 0.1f;

    /// <summary>
    /// Worked: at walk speed 4 the burst is 6 for 0.3 seconds, about 1.8 units. At run speed 10 it
    /// is 15, about 4.5 units.
    /// </summary>
    [Header("Player - Dodge")]
    [Tooltip("Multiplier on player walk speed during the dodge burst. 1.5 = 50% faster for the dodge window. Raise = bigger reposition per dodge; lower = shorter dash. Read by PlayerController3D line 329.")]
    public float dodgeBurstMultiplier = 1.5f;
    [Tooltip("Seconds the dodge burst lasts. Raise = longer dash + longer i-frame window; lower = shorter. Read by PlayerController3D line 330.")]
    public float dodgeDuration = 0.3f;

    /// <summary>
    /// 0.5 seconds of i-frames caps hits on the player at two a second, the same rate
    /// treeDamageCooldown sets for the tree.
    /// </summary>
    [Header("Player - Combat")]
    [Tooltip("Seconds of invulnerability after the player takes damage (prevents instant chip-death from overlapping hits). Raise = more lenient combat; lower = harder. Read by PlayerHealth line 65 and SporeKingBehavior line 577 (used as the per-tick clamp for puddle drain).")]
    public float playerIFrameDuration = 0.5f;

    // ═══════════════════════════════════════════════════════
    //  BOSS PORTALS
    // ═══════════════════════════════════════════════════════

    [Header("Boss Portal")]
    [Tooltip("World units between the boss spawn marker and where the boss portal appears. Raise = portal lands farther from the boss spawn; lower = closer. Read by BossPortal line 83.")]
    public float portalMarkerDistance = 3f;
    /// <summary>
    /// After a boss kill the player has 5 seconds to step in before the portal activates on its
    /// own.
    /// </summary>
    [Tooltip("Seconds the player has to step into the portal before it auto-activates after a boss kill. Raise = longer extract window; lower = the portal closes sooner. Read by BossPortal line 85.")]
    public float portalActivateTime = 5f;

    // ═══════════════════════════════════════════════════════
    //  ARENA
    // ═══════════════════════════════════════════════════════

    [Header("Arena")]
    [Tooltip("Half-size of the square arena boundary. LEGACY: the boundary is a circle now (see arenaRadius). Kept only for anything that still wants a square number.")]
    public float arenaHalfSize = 49f;
    /// <summary>
    /// 62 is 13 more than the old 49 half-size on straight headings and about 7 less than the
    /// square's 69.3 on the diagonals.
    /// </summary>
    [Tooltip("How far from the middle of the map anything can go, player and enemies alike. This is a CIRCLE, not a square, because the treeline is a ring: the innermost trees sit about 64 out, so 62 stops you a stride short of them on every heading. The old square stopped you at 49 on a straight north or south run, which is out in the open field with the trees still a long way off, and it let you reach 69 on the diagonals where the trees actually are.")]
    public float arenaRadius = 62f;
}
