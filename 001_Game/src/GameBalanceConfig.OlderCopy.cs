/*
 * Stores EDGE balance numbers as serialized fields on one ScriptableObject asset; the class has no
 * methods, only field declarations with default values. Unity copies these initializers into a new
 * asset created through the CreateAssetMenu entry, which proposes the file name GameBalanceConfig,
 * and after that the values saved in the asset take precedence over the numbers written here.
 * [Header] and [Tooltip] attributes only shape how fields look in the inspector, while the XML
 * summaries and line comments are visible only in source. Every field except waveTest is public
 * and mutable, so a runtime write changes the value for every reader holding the same asset
 * instance.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Single source of truth for EDGE game balance.
/// Create via Assets > Create > EDGE > Game Balance Config, save as Resources/GameBalance.asset.
/// </summary>
[CreateAssetMenu(fileName = "GameBalanceConfig", menuName = "EDGE/Game Balance Config")]
public partial class GameBalanceConfig : ScriptableObject
{
    /// <summary>
    /// Private but marked [SerializeField], so Unity stores and shows it while other classes cannot
    /// read it as a plain field. The initializer builds an instance when the object is constructed,
    /// and Unity's deserializer then fills that instance's fields from whatever the asset saved.
    /// </summary>
    [SerializeField] private WaveTestConfig waveTest = new WaveTestConfig();

    /// <summary>
    /// Changing any default in this class affects only assets created or reset afterwards; an
    /// existing asset keeps the number saved for each field, so retuning a live game means editing
    /// the asset itself. In the editor, writes made to the asset during play mode also persist to
    /// it.
    /// </summary>
    [Header("Testing")]
    public int testAttackLevel = 1;
    /// <summary>
    /// Unity serializes fields by name, so renaming one drops the value stored in existing assets
    /// unless the old name is kept with FormerlySerializedAs; reordering fields only moves them in
    /// the inspector and loses nothing.
    /// </summary>
    public float lanceGlobalHitstopTestDuration = 0.05f;

    /// <summary>
    /// statXPMultiplier is a multiplier and statXPPower an exponent, both floats; the level caps
    /// that follow are ints, so stat levels compared against them are whole numbers.
    /// </summary>
    [Header("Stats")]
    public float statXPMultiplier = 16f;
    public float statXPPower = 1.5f;
    /// <summary>
    /// maxStatLevel and perStatBaseCap both default to 125 while maxStatPoints defaults to 150;
    /// they are separate fields, so changing one in an asset leaves the others where they were.
    /// </summary>
    public int maxStatLevel = 125;
    public int perStatBaseCap = 125;
    public int maxStatPoints = 150;
    /// <summary>
    /// Damage and health each get a flat base plus a per-stat rate: 10 flat and 2 per STR for
    /// damage, 100 flat and 10 per VIT for health.
    /// </summary>
    public float baseDamageFlat = 10f;
    public float baseDamagePerSTR = 2f;
    public float baseHealthFlat = 100f;
    public float healthPerVIT = 10f;
    /// <summary>
    /// The defaults keep the jog threshold (20) below the run threshold (50); the three speed bands
    /// that follow are named for the same walk, jog and run tiers.
    /// </summary>
    public int jogSPDThreshold = 20;
    public int runSPDThreshold = 50;
    /// <summary>
    /// Walk spans 2 to 3.5, jog 4 to 6 and run 6.5 to 10: each band's min sits below its max, and
    /// the bands climb with a 0.5 gap between them and no overlap.
    /// </summary>
    public float walkSpeedMin = 2f;
    public float walkSpeedMax = 3.5f;
    public float jogSpeedMin = 4f;
    public float jogSpeedMax = 6f;
    public float runSpeedMin = 6.5f;
    public float runSpeedMax = 10f;
    /// <summary>
    /// baseSpeed defaults to 2, the same value as walkSpeedMin; maxLevelSpeedBonus is also 2, and
    /// speedBonusCapLevel is an int of 50.
    /// </summary>
    public float baseSpeed = 2f;
    public float maxLevelSpeedBonus = 2f;
    public int speedBonusCapLevel = 50;
    public float spdSpeedMultiplier = 5f;
    /// <summary>
    /// Small per-point rates: 0.02 attack speed per point and 0.04 mana damage per INT, both
    /// fractions rather than whole percents.
    /// </summary>
    public float attackSpeedPerPoint = 0.02f;
    public float manaDamagePerINT = 0.04f;
    public float defReductionPerPoint = 1.5f;
    /// <summary>
    /// maxEvasionPercent is written on a 0 to 100 scale (70), while regenMidPercent (0.0667) and
    /// regenMaxPercent (0.25) are written as 0 to 1 fractions; the two styles differ by a factor of
    /// 100.
    /// </summary>
    public float maxEvasionPercent = 70f;
    /// <summary>
    /// The VIT gates rise from 75 to 125, and 125 matches the maxStatLevel default; the paired
    /// regen fractions also rise, from 0.0667 to 0.25.
    /// </summary>
    public int regenUnlockVIT = 75;
    public int regenMidVIT = 125;
    public float regenMidPercent = 0.0667f;
    public float regenMaxPercent = 0.25f;
    /// <summary>
    /// runStatBonusInterval is an int, so its interval can only be a whole count.
    /// </summary>
    public int runStatBonusInterval = 10;
    /// <summary>
    /// The XP rates mix per-hit, per-tick, per-second and per-dodge amounts as their names state;
    /// evaXPPerBossDodge at 85 is much the largest and vitXPPerRegenTick at 0.8 the smallest.
    /// </summary>
    public float strXPPerHit = 5.6f;
    public float vitXPPerDamageTaken = 3f;
    public float vitXPPerHealTick = 4.5f;
    public float vitXPPerRegenTick = 0.8f;
    public float spdXPPerSecond = 4.7f;
    public float dexXPPerSecond = 8.8f;
    public float defXPPerDamageTaken = 4.2f;
    public float defXPPerShieldBlock = 8.5f;
    public float evaXPPerBossDodge = 85f;

    [Header("Enemy Scaling")]
    public float enemyHPBase = 35f;
    public float enemyHPPerWave = 8f;
    public float enemyHPScalingPower = 1.3f;
    public float enemySpeedBase = 1f;
    public float enemySpeedScaling = 0.35f;
    public float enemyDmgBase = 8f;
    public float enemyDmgPerWave = 2f;
    /// <summary>
    /// The XP base and per-wave values are ints (10 and 3), so they cannot hold fractions the way
    /// the HP and damage terms can.
    /// </summary>
    public int enemyXPBase = 10;
    public int enemyXPPerWave = 3;
    /// <summary>
    /// Core drop bounds default to 3 and 8, with the minimum below the maximum.
    /// </summary>
    public int coreDropMin = 3;
    public int coreDropMax = 8;
    /// <summary>
    /// Both fallbacks are long literals with the L suffix; the vault value of 1,750,000 is exactly
    /// seven times the daily value of 250,000.
    /// </summary>
    public long mcDailyCapFallback = 250000L;
    public long mcVaultCapFallback = 1750000L;
    /// <summary>
    /// trainingChestXPBase is 100 and the growth factor is 1.2.
    /// </summary>
    public float trainingChestXPBase = 100f;
    public float trainingChestXPGrowth = 1.2f;

    [Header("Boss Scaling")]
    public float bossHPMultiplier = 10f;
    public float bossSpeedMultiplier = 0.7f;
    public float bossDamageMultiplier = 1.5f;
    public int bossXPMultiplier = 10;
    public float treeTouchCooldown = 4f;
    /// <summary>
    /// maxStunDuration is 5; the boss stun i-frame window (1) is twice the ordinary one (0.5).
    /// </summary>
    public float maxStunDuration = 5f;
    public float stunIframeDuration = 0.5f;
    public float bossStunIframeDuration = 1f;

    [Header("Waves & Spawning")]
    public float timeBetweenWaves = 8f;
    /// <summary>
    /// Spawn timing has a base interval of 1.4, a per-wave reduction of 0.015 and a floor of 0.3,
    /// and the floor sits below the base.
    /// </summary>
    public float baseSpawnInterval = 1.4f;
    public float spawnIntervalReductionPerWave = 0.015f;
    public float minSpawnInterval = 0.3f;
    public float waveAdvanceTimeout = 30f;
    /// <summary>
    /// Portal eject has both a distance fraction (0.5) and a distance multiplier (1.7) as separate
    /// fields, plus a cadence of 0.35 and a knockback duration of 0.7.
    /// </summary>
    public float portalEjectDistanceFraction = 0.5f;
    public float grassRingRadius = 17f;
    public float pickupRestHeight = 0.55f;
    public float portalEjectCadenceSeconds = 0.35f;
    /// <summary>
    /// portalShakeMinDuration (1.2) and portalDestabilizeMaxOffset (0.14) are a minimum time and a
    /// maximum offset, so each bounds its quantity from one side only.
    /// </summary>
    public float portalShakeMinDuration = 1.2f;
    public float portalEjectKnockbackDuration = 0.7f;
    public float portalEjectDistanceMultiplier = 1.7f;
    public float portalDestabilizeMaxOffset = 0.14f;

    [Header("Submission & Updates")]
    public float offlineSubmitInitialGraceSeconds = 12f;
    public float offlineSubmitRetryIntervalSeconds = 30f;
    /// <summary>
    /// A 0.5 second poll against a 120 second stall timeout gives 240 polls inside one timeout
    /// window.
    /// </summary>
    public float updateDownloadPollSeconds = 0.5f;
    public float updateDownloadStallTimeoutSeconds = 120f;

    [Header("Level 1 Baseline Attack (Unarmed Punch — PlayerCombat)")]
    public float punchBaseDamage = 10f;
    public float punchCooldown = 2f;
    public float punchRange = 3.45f;
    public float punchWidth = 2.5f;
    /// <summary>
    /// Single-hit, combo-hit and hook durations are 0.15, 0.1 and 0.13, with an inter-hit pause of
    /// 0.04.
    /// </summary>
    public float punchSingleHitDuration = 0.15f;
    public float punchComboHitDuration = 0.1f;
    public float punchHookDuration = 0.13f;
    public float punchInterHitPause = 0.04f;
    /// <summary>
    /// The hook's lateral offset moves from 1.0 to -0.2, so it crosses to the other side of zero;
    /// the shoulder offset is 0.4.
    /// </summary>
    public float punchShoulderLateral = 0.4f;
    public float punchHookStartLateral = 1.0f;
    public float punchHookEndLateral = -0.2f;
    public float punchHookArcAmount = 1.0f;
    /// <summary>
    /// The setup hit is scaled down (0.75) and the finisher scaled up (1.15), around a neutral 1.
    /// </summary>
    public float punchSetupHitScale = 0.75f;
    public float punchFinisherHitScale = 1.15f;
    /// <summary>
    /// punchFistLengthFraction is a fraction (0.55), while punchMinTravel (0.5) is a plain distance
    /// value.
    /// </summary>
    public float punchFistLengthFraction = 0.55f;
    public float punchMinTravel = 0.5f;
    /// <summary>
    /// The hook knockback multiplier (2.5) is larger than the ordinary punch's (1.5), and the hook
    /// also gets a 1.5 damage multiplier.
    /// </summary>
    public float punchKnockbackMult = 1.5f;
    public float punchHookKnockbackMult = 2.5f;
    public float punchHookDamageMult = 1.5f;
    /// <summary>
    /// Hook chance has a base of 0.15, a per-level step of 0.03 and a cap of 0.8, all written as 0
    /// to 1 fractions.
    /// </summary>
    public float punchHookChanceBase = 0.15f;
    public float punchHookChancePerLevel = 0.03f;
    public float punchHookChanceMax = 0.8f;

    [Header("Level 1 Sword (PlayerCombat reference)")]
    public float swordBaseDamage = 10f;
    public float swordCooldown = 1.8f;
    public float swordRange = 5f;

    [Header("Level 1 Hammer (PlayerCombat)")]
    public float hammerBaseDamage = 20f;
    public float hammerCooldown = 3f;
    public float hammerRange = 5f;
    public float hammerSlamWidth = 4f;
    public float hammerImpactOffset = 1f;
    /// <summary>
    /// A bool toggle; it is the only non-numeric field in the hammer group.
    /// </summary>
    public bool hammerSwingVfx = true;
    /// <summary>Hammer swing charge/windup (seconds) before slam lands damage.</summary>
    public float hammerSwingDuration = 0.14f;
    /// <summary>Vertical lift from head-left (0°) to head-down (180°).</summary>
    public float hammerFlipDuration = 0.2f;

    /// <summary>Clockwise acceleration during windup (φ multiplier over run-and-gun).</summary>
    public float hammerSwingAccel = 3f;
    /// <summary>Head plants on the ground between windup and recoil.</summary>
    public float hammerPlantDuration = 0.12f;
    /// <summary>How high the head rebounds off the ground on impact.</summary>
    public float hammerRecoilHeight = 0.18f;
    /// <summary>
    /// The recoil duration (0.07) is the shortest of the hammer timings, next to swing 0.14, flip
    /// 0.2 and plant 0.12.
    /// </summary>
    public float hammerRecoilDuration = 0.07f;

    [Header("Level 1 Lance (PlayerCombat)")]
    public float lanceBaseDamage = 10f;
    public float lanceCooldown = 1.8f;
    public float lanceRange = 8.6f;
    /// <summary>
    /// The lance art values: butt inset 0.52, tip inset 12.04, overall width 0.91 and shaft width
    /// 0.44. lanceArtHeadStartFraction (0.5804) is a fraction, unlike the insets.
    /// </summary>
    public float lanceArtButtInset = 0.52f;
    public float lanceArtTipInset = 12.04f;
    public float lanceArtWidthUnits = 0.91f;
    public float lanceArtShaftWidthUnits = 0.44f;
    public float lanceArtHeadStartFraction = 0.5804f;

    [Header("Sword Art Painted Bounds (PlayerAttackArt, not legacy Anim idle map)")]
    /// <summary>
    /// Diagonal span along PaintedArtLongAxisForSword: pommel (ButtInset end) to substantial-triangle tip (TipInset end).
    /// PC idle blade end uses the same pommel→tip length × PC_SWORD_ART_PAINTED_WIDTH_FRACTION.
    /// </summary>
    public float swordArtPaintedLengthFraction = 0.9673f;

    /// <summary>
    /// Perpendicular to PaintedArtLongAxisForBlade, infinite line through pommel: width = this × swordArtPaintedLengthFraction × PlayerBody.
    /// </summary>
    public float swordArtPaintedWidthFraction = 0.4039f;

    [Header("Lance Stab")]
    public float lanceStabTravelDuration = 0.18f;
    public float lanceStabInterval = 0.09f;
    public float lanceStabIntervalPerLevel = 0.004f;
    public float lanceStabStutterDuration = 0.05f;
    public float lanceStabTipLength = 2.8f;
    /// <summary>
    /// lanceStabDamageFraction (0.6) is a fraction, and lanceStabTipLength (2.8) is a length.
    /// </summary>
    public float lanceStabDamageFraction = 0.6f;
    public float lanceStabFreezeDuration = 0.08f;
    [Tooltip("How far the lance tip starts along shaft when strike is triggered (0=butt, 1=tip).")]
    public float lanceStartOffset = 1.0f;
    /// <summary>
    /// The base stab count is an int (2), but its per-level increment is a float (1.0), so any sum
    /// of the two is fractional until rounded.
    /// </summary>
    public int lanceStabsPerEnemyBase = 2;
    [Tooltip("Additional stabs per Lance level (0.25 = +1 hit every 4 levels).")]
    public float lanceStabsPerEnemyPerLevel = 1.0f;

    [Header("Level 1 Axe (PlayerCombat)")]
    public float axeBaseDamage = 20f;
    public float axeCooldown = 3.5f;
    public float axeRange = 6f;
    /// <summary>
    /// axeSlashArtTipUnits is a precise art measurement (1.891), next to the round gameplay numbers
    /// above it.
    /// </summary>
    public float axeSlashArtTipUnits = 1.891f;

    [Header("Level 1 Bow (PlayerCombat)")]
    public float bowBaseDamage = 10f;
    public float bowCooldown = 2.5f;
    public float bowRange = 100f;
    public float bowArrowSpeed = 35f;

    [Header("Level 1 Boomerang (legacy reference)")]
    public float boomerangBaseDamage = 6f;
    public float boomerangCooldown = 4f;
    public float boomerangRange = 12.9f;
    public float boomerangTickInterval = 0.2f;
    public float boomerangFlightSpeed = 16f;
    public float boomerangSpinSpeed = 200f;
    public float boomerangCatchRadius = 1.5f;
    /// <summary>Hard floor for effective boomerang cooldown at max level (~22 levels of speed buffs).</summary>
    public float boomerangMinCooldown = 1f;

    [Header("Rock Shot (skill key 1)")]
    public float rockShotBaseDamage = 10f;
    public float rockShotCooldown = 1.5f;
    public float rockShotRange = 12.9f;
    public float rockShotProjectileSpeed = 12f;
    /// <summary>
    /// Homing turns at 420, and lock distance is 1.2.
    /// </summary>
    public float rockShotHomingTurnRate = 420f;
    public float rockShotHomingLockDistance = 1.2f;
    /// <summary>
    /// rockShotHitRadiusFraction (0.62) is a fraction, separate from rockShotSize (0.85).
    /// </summary>
    public float rockShotSize = 0.85f;
    public float rockShotHitRadiusFraction = 0.62f;

    [Header("Level 1 Fire (PlayerCombat)")]
    public float fireBaseDamage = 12f;
    public float fireCooldown = 2.5f;
    public float fireRange = 5f;

    [Header("Level 1 Water (PlayerCombat)")]
    public float waterBaseDamage = 8f;
    public float waterCooldown = 4.5f;
    /// <summary>
    /// Two separate speed settings exist: waterWaveSpeedLevel1 with its per-level step (2.6 plus
    /// 0.45) and waterWaveTravelSpeed (6); tuning one leaves the other untouched.
    /// </summary>
    public float waterWaveSpeedLevel1 = 2.6f;
    public float waterWaveSpeedPerLevel = 0.45f;
    public float waterWavePassTickInterval = 0.18f;
    /// <summary>
    /// The pass damage (0.5) and the DoT damage (0.15) are both fractions; the pass ticks every
    /// 0.18.
    /// </summary>
    public float waterWavePassDamageFraction = 0.5f;
    /// <summary>
    /// waterRange (6) and waterConeAngle (60 degrees) describe the cone; the per-level angle add
    /// sits in the next tooltip.
    /// </summary>
    public float waterRange = 6f;
    public float waterConeAngle = 60f;
    [Tooltip("Added to Water cone angle per Water weapon level once the weapon is on this level or higher. 0 = disabled.")]
    public float waterConeAnglePerLevel = 3f;
    [Tooltip("Seconds for the wave animation to play before damage applies (visual telegraph).")]
    public float waterWaveAnimDuration = 0.3f;
    /// <summary>
    /// waterWaveBaseWidth (3) with a 0.3 step per level is separate from waterWaveWidth (3.5) in
    /// the VFX group.
    /// </summary>
    public float waterWaveBaseWidth = 3f;
    public float waterWaveWidthPerLevel = 0.3f;
    /// <summary>
    /// A 5 second DoT with a 0.5 second tick interval spans ten intervals; its radius is 2.5.
    /// </summary>
    public float waterWaveDotDuration = 5f;
    public float waterWaveDotTickInterval = 0.5f;
    public float waterWaveDotDamageFraction = 0.15f;
    public float waterWaveDotRadius = 2.5f;
    public float waterWaveTravelSpeed = 6f;
    /// <summary>Peak spread density cap at walk speed. Charge scales down from this wall scale to the normal collider.</summary>
    public float waterWaveWallScale = 0.45f;

    [Header("Water Wave VFX")]
    public float waterWaveWidth = 3.5f;
    public float waterWaveImpactHoldSeconds = 0.16f;
    public float waterWaveHitFreezeSeconds = 0.08f;

    [Header("Level 1 Wind Slash (PlayerCombat)")]
    public float windSlashBaseDamage = 6f;
    public float windSlashCooldown = 2.5f;
    public float windSlashRange = 12.9f;
    public float windSlashProjectileSpeed = 15f;
    /// <summary>Base blade scale in local space at level 1.</summary>
    public float windSlashBladeSizeBase = 1.0f;
    /// <summary>Added to local scale per weapon level above 1 (0.06 = 10× the former 0.006).</summary>
    public float windSlashBladeSizePerLevel = 0.06f;
    /// <summary>Collision ellipse is this fraction of the visible sprite on the shortened axis (smaller = harder to hit).</summary>
    public float windSlashColliderRatio = 0.55f;
    /// <summary>
    /// Spin speed is 180 and lifetime 3.
    /// </summary>
    public float windSlashSpinSpeed = 180f;
    public float windSlashLifetime = 3f;

    [Header("Level 1 Chain Lightning (PlayerCombat)")]
    public float chainLightningBaseDamage = 9f;
    public float chainLightningCooldown = 1.8f;
    public float chainLightningRange = 7f;
    public float chainLightningHopRange = 5f;
    public float chainLightningHopFalloff = 0.8f;

    [Header("Level 1 Light Beam / Laser (PlayerCombat)")]
    [Tooltip("PlayerCombat volume multiplier for Light Beam cast SFX only (0–1).")]
    public float lightBeamCastVolume = 0.22f;
    /// <summary>
    /// Light Beam base damage is 7, cooldown 2.5 and range 8.6, with a separate lightBeamMaxRange
    /// further down.
    /// </summary>
    public float lightBeamBaseDamage = 7f;
    public float lightBeamCooldown = 2.5f;
    public float lightBeamRange = 8.6f;
    /// <summary>
    /// Duration starts at 1 with 0.15 per level; tick rate starts at 4 per second with 0.5 per
    /// level.
    /// </summary>
    public float lightBeamDurationBase = 1f;
    public float lightBeamDurationPerLevel = 0.15f;
    public float lightBeamTicksPerSecondBase = 4f;
    public float lightBeamTicksPerSecondPerLevel = 0.5f;
    /// <summary>
    /// lightBeamDamagePerLevel is 0.15, the same step as the duration.
    /// </summary>
    public float lightBeamDamagePerLevel = 0.15f;
    /// <summary>
    /// lightBeamMaxRange (12.5) is larger than lightBeamRange (8.6).
    /// </summary>
    public float lightBeamMaxRange = 12.5f;
    /// <summary>Base sphere-cast radius (world units) for Light Beam hit detection.</summary>
    public float lightBeamHitRadiusBase = 1.0f;
    /// <summary>
    /// The hit radius grows by 0.06 per level from the base of 1.0.
    /// </summary>
    public float lightBeamHitRadiusPerLevel = 0.06f;
    /// <summary>Height the beam emanates from above player's feet (should output from crystal at chest).</summary>
    public float lightBeamOriginHeight = 0.5f;
    /// <summary>
    /// Forward offset 0.15; the neck fractions (0.18 length, 0.12 width) are fractions rather than
    /// distances.
    /// </summary>
    public float lightBeamOriginForward = 0.15f;
    public float lightBeamNeckFraction = 0.18f;
    public float lightBeamNeckWidthFraction = 0.12f;
    /// <summary>
    /// The crush threshold is an int level (3), with its multiplier at 0.5 base and 0.2 per level.
    /// </summary>
    public int lightBeamCrushMinLevel = 3;
    public float lightBeamCrushMultiplierBase = 0.5f;
    public float lightBeamCrushMultiplierPerLevel = 0.2f;

    [Header("Omni Charged Weapon Blast")]
    public float omniChargeTime = 3f;
    public float omniMaxMultiplier = 5f;
    public float omniMinMultiplier = 0.25f;
    [Tooltip("Min Omni charge: cone/arc range uses multiplier / this (levels 1–10 vs max charge).")]
    public float omniMinRangeMult = 0.25f;
    /// <summary>
    /// omniMinHold (0.4) is much shorter than omniChargeTime (3).
    /// </summary>
    public float omniMinHold = 0.4f;
    /// <summary>Seconds the charged slot's shoot is held silent so the player can continue a normal burst before the blast fires.</summary>
    public float omniWindowSeconds = 0.75f;

    [Header("Level 1 Shadow Strike (PlayerCombat)")]
    public float shadowStrikeBaseDamage = 14f;
    public float shadowStrikeCooldown = 2f;
    public float shadowStrikeRange = 7f;

    [Header("Level 1 Healing Pulse (PlayerCombat)")]
    public float healingPulseBaseDamage = 4f;
    public float healingPulseCooldown = 3f;
    public float healingPulseRange = 6f;

    [Header("Level 1 Gravity Well (PlayerCombat)")]
    public float gravityWellBaseDamage = 5f;
    public float gravityWellCooldown = 4f;
    public float gravityWellRange = 11f;
    public float gravityWellBehindOffset = 1.5f;
    /// <summary>
    /// Pull radius starts at 3.5 with 1 per level; pull speed is 8.
    /// </summary>
    public float gravityWellPullRadius = 3.5f;
    public float gravityWellPullRadiusPerLevel = 1f;
    public float gravityWellPullSpeed = 8f;
    /// <summary>
    /// Duration starts at 1.5 with 0.2 per level, ticking every 0.5.
    /// </summary>
    public float gravityWellDuration = 1.5f;
    public float gravityWellDurationPerLevel = 0.2f;
    public float gravityWellTickInterval = 0.5f;
    /// <summary>
    /// Crush doubles damage (2) and stuns for 1.
    /// </summary>
    public float gravityWellCrushDamageMultiplier = 2f;
    public float gravityWellCrushStunDuration = 1f;
    /// <summary>
    /// gravityWellMaxLive is an int (5); gravWellMaxTargets, a separate ten-entry array, sits in
    /// the Smash Stick group further down.
    /// </summary>
    public int gravityWellMaxLive = 5;
    /// <summary>Hard cap on a merged well's last-known radius propagated through the chain. Stops the snowball → player-map problem when always-merging a long chain.</summary>
    public float gravityWellMergedRadiusCap = 20f;
    /// <summary>Fraction of (parent + new) areas granted to the merged well, summed at propagation time.</summary>
    public float gravityWellMergeAreaShare = 0.5f;
    /// <summary>Max combined lifetime carried from a merge (existing remaining + new duration) so wells can't be perpetuated forever.</summary>
    public float gravityWellMergeLifeCap = 12f;
    /// <summary>
    /// The crit and boss-kill freeze fields have no header of their own, so the inspector shows
    /// them under the Gravity Well heading; [Header] only draws a label above the next field.
    /// </summary>
    public float critMultiplier = 2f;
    /// <summary>
    /// The crit ceiling runs from 0.25 base to 0.8 max; the crit freeze lasts 0.05 with a minimum
    /// gap of 1 between freezes.
    /// </summary>
    public float critCeilingBase = 0.25f;
    public float critCeilingMax = 0.8f;
    public float critFreezeDuration = 0.05f;
    public float critFreezeMinGap = 1f;
    /// <summary>
    /// bossKillFreezeDuration (0.1) is twice critFreezeDuration (0.05).
    /// </summary>
    public float bossKillFreezeDuration = 0.1f;

    [Header("Boss Arena")]
    public float bossCircleRadius = 21f;
    /// <summary>Boss HP/contact/Tree heal belt starts this many metres outside <see cref="bossCircleRadius"/> until the next fence ring (expanding preset; legacy 26 kept 42m in fence 6).</summary>
    public float treeHealZoneBossMargin = 2.5f;
    /// <summary>Nav tangent ring for the Blocker King cage (authored 16.85: 10 inward 3.15).</summary>
    public float treeRingRadius = 19.85f;
    /// <summary>Seconds for the Blocker King to walk one full circle around the boss ring.</summary>
    public float bossCircleRevolutionTime = 5f;
    /// <summary>
    /// This boss tree drain (5) is a separate field from blockerTreeDrainPerSecond (0.42) in the
    /// Blocker group.
    /// </summary>
    public float bossTreeDrainPerSecond = 5f;
    /// <summary>
    /// bossMoveSpeed is 12, separate from the charge speed of 35.
    /// </summary>
    public float bossMoveSpeed = 12f;
    /// <summary>Degrees each side of the approaching dragon's ground line used to choose an intercept arc.</summary>
    public float bossInterceptionArcDegrees = 22f;
    /// <summary>Allowed metres around the chosen interception radius before the dragon treats the player as off-arena.</summary>
    public float bossInterceptionRadialTolerance = 2.5f;
    /// <summary>
    /// The telegraph is 1.5; the charge covers 15 at speed 35 over a strip 4 wide.
    /// </summary>
    public float bossTelegraphDuration = 1.5f;
    public float bossChargeDistance = 15f;
    public float bossChargeSpeed = 35f;
    public float bossChargeStripWidth = 4f;
    /// <summary>
    /// The vulnerable window is 3.5 with a 1.5 damage multiplier.
    /// </summary>
    public float bossVulnerableDuration = 3.5f;
    public float bossVulnerableDamageMult = 1.5f;
    /// <summary>
    /// Slam jump height 6, hover 1.5, radius 8 and recovery 1; these are separate from the
    /// player-side slamHoverDuration of 4.5.
    /// </summary>
    public float bossSlamJumpHeight = 6f;
    public float bossSlamHoverDuration = 1.5f;
    public float bossSlamRadius = 8f;
    public float bossRecoveryDuration = 1f;

    [Header("Spore King (local +X back crystal)")]
    /// <summary>Base uniform scale multiplier for the Spore King boss in the nature arena.</summary>
    public float sporeKingScaleMultiplier = 1.35f;
    /// <summary>Legacy large patch duration: negative = persist; ≤0 after load becomes persistPatches=true.</summary>
    public float sporeKingPuddleDuration = -1;
    /// <summary>Starting puddle Y-space radius (pixels flattened). Independent from careful trap spread radius.</summary>
    public float sporeKingPuddleRadius = 8f;
    /// <summary>Fraction of old starting puddle HP-pixels regrown per second.</summary>
    public float sporeKingPuddleDrainPctPerSec = 0.03f;
    /// <summary>Pause after emerge (while locomotion-locked) before pathing toward tree.</summary>
    public float sporeKingTelegraphDuration = 0.75f;
    /// <summary>Unused by orbital care-damage; kept for legacy asset stability.</summary>
    public float sporeKingShakeDuration = 1f;
    /// <summary>World radius for stationary checkpoint-cut regrowth patches.</summary>
    public float sporeKingPatchRadius = 8f;
    /// <summary>Seconds between checkpoint-cut regrowth puffs (after emerge).</summary>
    public float sporeKingPatchInterBeat = 2f;
    /// <summary>Maximum overlapping checkpoint-cut regrowth puffs.</summary>
    public int sporeKingMaxPatches = 3;
    /// <summary>
    /// Spore King's slam radius (8) matches bossSlamRadius, but it jumps higher (7 against 6),
    /// hovers shorter (0.9 against 1.5) and hits harder (2.5 multiplier).
    /// </summary>
    public float sporeKingSlamRadius = 8f;
    public float sporeKingSlamDamageMult = 2.5f;
    public float sporeKingSlamHoverDuration = 0.9f;
    public float sporeKingSlamJumpHeight = 7f;
    /// <summary>Exposure 2 only: seconds the back crystal stays exposed before Spore King heals it shut. 0 = auto_scale from the burst swing timer.</summary>
    public float sporeKingVulnerableDuration = 5.0f;
    /// <summary>
    /// sporeKingVulnerableDamageMult (2) is larger than the generic boss value (1.5).
    /// </summary>
    public float sporeKingVulnerableDamageMult = 2f;
    /// <summary>Horizontal X-Z sphere test for weapons clipping through the Spore King crystal door (local +X). Tune with Debug Hitboxes beam/weapon rings.</summary>
    public float sporeKingCrystalHitRadius = 3.2f;
    /// <summary>Crystal emerge envelope: grow from tiny and spin before drama settles.</summary>
    public float sporeKingCrystalEmergeSeconds = 0.65f;
    /// <summary>Crystal backs off this many enemy-edge-to-player edges from the player while exposed.</summary>
    public float sporeKingCrystalBackDistanceEdges = 1.15f;
    /// <summary>Crystal side length in world metres while exposed.</summary>
    public float sporeKingCrystalSize = 2.4f;
    /// <summary>Bright purple crystal tint.</summary>
    public Color sporeKingCrystalColor = new Color(0.72f, 0.36f, 1f, 0.92f);
    /// <summary>Smokey dark purple regrowth tint accompanied by mushroom/spore bursts.</summary>
    public Color sporeKingPuddleColor = new Color(0.16f, 0.04f, 0.24f, 0.86f);
    /// <summary>Same smokey-purple regrowth tint for each checkpoint groundwork patch.</summary>
    public Color sporeKingPatchColor = new Color(0.16f, 0.04f, 0.24f, 0.86f);
    /// <summary>PC laser beam tint is green in Nature. Spore puffs use this multiplier.</summary>
    public float sporeKingPuddleSporeScale = 4f;

    [Header("Player")]
    public float playerRotationSpeed = 720f;
    public float playerInputDeadZone = 0.15f;
    /// <summary>
    /// dodgeDuration and playerIFrameDuration share the value 0.5; the dodge burst multiplier is
    /// 1.5.
    /// </summary>
    public float dodgeBurstMultiplier = 1.5f;
    public float dodgeDuration = 0.5f;
    public float playerIFrameDuration = 0.5f;
    /// <summary>
    /// portalMarkerDistance is 8 and portalActivateTime 5.
    /// </summary>
    public float portalMarkerDistance = 8f;
    public float portalActivateTime = 5f;
    /// <summary>
    /// A half-size of 49 means 98 edge to edge, and arenaRadius (62) is larger than that half-size.
    /// </summary>
    public float arenaHalfSize = 49f;
    public float arenaRadius = 62f;

    [Header("Round Progression")]
    [Tooltip("Enemies in the first varied encounter.")]
    public int waveCountMin = 5;
    /// <summary>Enemies in the last objective before the grind(s), after ~13+ sweep adds.</summary>
    public int waveCountMax = 100;
    /// <summary>First N waves use SlotEnemyClass curriculum (1..N block boundaries).</summary>
    [Tooltip("How many encounters spawn each fresh class before mixing. Waveset 2 preset: hunters 5, blockers 10, sporekins 15.")]
    public List<WaveCurriculumBlock> waveCurriculum = new List<WaveCurriculumBlock>
    {
        new WaveCurriculumBlock { kind = EnemySlotKind.Hunter, throughWave = 5 },
        new WaveCurriculumBlock { kind = EnemySlotKind.Blocker, throughWave = 10 },
        new WaveCurriculumBlock { kind = EnemySlotKind.Sporekin, throughWave = 15 },
    };
    /// <summary>Starting headcount of the mixed grind (8 → 10 by Expanded Preset design).</summary>
    [Tooltip("Starting headcount of the mixed grind (8 → 10 by Expanded Preset design).")]
    public int openingTourFirstWaveCount = 30;
    /// <summary>Headcount of each boss escort (12 → 15).</summary>
    [Tooltip("Headcount of each boss escort (12 → 15).")]
    public int openingTourWaveCount = 15;
    /// <summary>
    /// The ramp per wave is a float (1.5), while the counts it sits beside are ints.
    /// </summary>
    public float openingTourRampPerWave = 1.5f;
    /// <summary>Fraction of each boss escort granted up front; the rest trickles in. Above ~0.5 the run-when-outnumbered rule in <see cref="EnemyAI"/> keeps minions at a distance instead of swarming.</summary>
    [Tooltip("Fraction of each boss escort granted up front; the rest trickles in. Above ~0.5 the run-when-outnumbered rule keeps minions at a distance instead of swarming.")]
    public float openingTourBossEscortFraction = 0.4f;
    /// <summary>
    /// First round III grind whose objective is three bosses. Rounds before this run the
    /// grinding minion round-robin opening; rounds at and after it run the boss-rush opening.
    /// </summary>
    [Tooltip("First round with the expanded waveset's three-boss rush opening. Below this it uses the grinding minion round-robin.")]
    public int firstBossWave = 11;
    /// <summary>
    /// firstBossWave (11), bossWaveInterval (7), rushStartWave (41) and rushWaveInterval (11) are
    /// all whole-wave ints; rushPortalMultiplier is an int of 1.
    /// </summary>
    [Tooltip("After the first boss rush, later rushes repeat at least every 7 rounds; a long grind may push a real rush to 17+.")]
    public int bossWaveInterval = 7;
    public int rushStartWave = 41;
    public int rushWaveInterval = 11;
    public int rushPortalMultiplier = 1;
    /// <summary>
    /// Through this wave every portal drops of the cycled minion kind verbatim, so a short grind
    /// shakes out one escort unit at a time.
    /// </summary>
    public int bottomOnlyUntilWave = 20;
    /// <summary>
    /// Through this wave a portal's drops hug the spawn point that emitted it, so several
    /// portals read as separate packs instead of one cloud.
    /// </summary>
    public int adjacencyUntilWave = 40;
    /// <summary>
    /// One extra adjacency slot per this many waves past adjacencyUntilWave (minus one, so the
    /// first extra slot lands at adjacencyUntilWave + spreadStepWaves). Drops may roll up to two
    /// slots away from their portal's spawn point; past the last ring they're omitted.
    /// </summary>
    public int spreadStepWaves = 20;
    /// <summary>
    /// One more active portal every this many rounds.
    /// </summary>
    public int portalCountStepWaves = 20;

    /// <summary>
    /// The list initializer builds five debut entries for each new instance; once an asset exists,
    /// the list saved in it is used instead. The debut waves ascend 11, 21, 26, 31, and the first
    /// entry sets no debutWave, so it keeps WaveEnemyDebut's own default. Count caps fall 30, 30,
    /// 25, 25, 20; all five use introRampDurationWaves 0, and dominance is 65 or 70.
    /// </summary>
    [Header("Enemy Debuts (class per wave)")]
    [Tooltip("Expanded Mobile Waveset 2: Hunter/Blocker/Sporekin rounds 1–20, then Attacker at round 26 and Splitter at round 31 (later rounds cycle all five). Waves past the last encounter hold the top kind and ramp count.")]
    public List<WaveEnemyDebut> enemyDebuts = new List<WaveEnemyDebut>
    {
        new WaveEnemyDebut { kind = EnemySlotKind.Hunter, countCap = 30, bossKind = WaveManager.BossKind.ManaBlight, introRampDurationWaves = 0, introDominancePct = 70 },
        new WaveEnemyDebut { kind = EnemySlotKind.Blocker, debutWave = 11, countCap = 30, bossKind = WaveManager.BossKind.BlockerKing, introRampDurationWaves = 0, introDominancePct = 65 },
        new WaveEnemyDebut { kind = EnemySlotKind.Sporekin, debutWave = 21, countCap = 25, bossKind = WaveManager.BossKind.SporeKing, introRampDurationWaves = 0, introDominancePct = 65 },
        new WaveEnemyDebut { kind = EnemySlotKind.Attacker, debutWave = 26, countCap = 25, bossKind = WaveManager.BossKind.NovaSlam, introRampDurationWaves = 0, introDominancePct = 70 },
        new WaveEnemyDebut { kind = EnemySlotKind.Splitter, debutWave = 31, countCap = 20, bossKind = WaveManager.BossKind.SplitterKing, introRampDurationWaves = 0, introDominancePct = 70 },
    };

    /// <summary>Knockback uses the same pixel math as player dash knockback (speed = this × 0.5 → world units/s); scales with STR like dash.</summary>
    [Tooltip("Knockback base velocity (internally halved vs legacy). Divide by 0.5 for same feel as before.")]
    public float baseKnockbackSpeed = 9.5f;
    /// <summary>
    /// STR knockback scaling (0.01) and the per-stack perk add (0.15) are separate rates next to
    /// the base speed of 9.5.
    /// </summary>
    public float knockbackSTRScale = 0.01f;
    public float knockbackPerkPerStack = 0.15f;
    [Tooltip("After a successful Lance stab, knockback and stun use this duration (screen-space port of Expanded lance skid/stun). Must align with the active lance strike animation schedule.")]
    public float knockbackDuration = 0.3f;
    /// <summary>
    /// The stun after knockback (0.4) outlasts the knockback itself (0.3).
    /// </summary>
    public float knockbackStunDuration = 0.4f;

    /// <summary>True in Expanded Player Skills so spec §4.4 trailing stun and §14.8 fatality contract are ON; negative_perks asset sets false (leaves √ band fixed with no extra stun).</summary>
    public bool fatalityWindowEnabled = false;
    /// <summary>Nominal fatality hitstop length for §14.15 ladder reference; flinch minimum floor remains in EnemyAI.</summary>
    public float fatalityWindowDuration = 0.3f;

    /// <summary>
    /// shieldBlockArc is 120 degrees.
    /// </summary>
    public float shieldBlockArc = 120f;
    [Tooltip("Player locomotion speed multiplier while shielding (full-speed turning). Was 0.15 for rotation-only action hitbox sync.")]
    public float shieldWalkSpeedMult = 0.85f;
    /// <summary>
    /// slamHoverDuration (4.5), slamSettleDuration (4) and slamCooldown (3) are separate from the
    /// boss slam hover of 1.5.
    /// </summary>
    public float slamHoverDuration = 4.5f;
    public float slamDriftSpeedPercent = 0.4f; // % of knockback speed for slight horizontal drift during hover
    public float slamCooldown = 3f;
    public float slamSettleDuration = 4f;
    /// <summary>
    /// The dodge warning adds 2.5 to range and has a 2 second cooldown.
    /// </summary>
    public float dodgeWarningRangeBonus = 2.5f;
    public float dodgeWarningCooldown = 2f;
    [Tooltip("Outer grow cap for dodge warning rings; only second-and-beyond PORTAL telegraphs use it.")]
    public float dodgeWarningMaxScale = 2f;
    /// <summary>
    /// activeDodgeSlowDuration is 1 and biteVFXCooldown 0.8.
    /// </summary>
    public float activeDodgeSlowDuration = 1f;
    public float biteVFXCooldown = 0.8f;
    /// <summary>Time-scale during the combat hitstop freeze. Tune to taste — 0.05 is "noticeably but not dramatically slow," 0 is full freeze (risks physics interp issues).</summary>
    public float hitstopTimeScale = 0.05f;

    [Header("Screen Shake")]
    public float defaultShakeIntensity = 0.15f;
    public float defaultShakeDuration = 0.12f;

    [Header("World-Space Telegraphs")]
    [Tooltip("Scroll speed (shader _FlowSpeed) for LightningTelegraph beams from sky to telegraph marker.")]
    public float telegraphFlowSpeed = 9f;
    /// <summary>
    /// Flow spacing (2.4) and strength (0.6) pair with the flow speed above; the tooltip gives
    /// strength's range as 0 to 1.
    /// </summary>
    [Tooltip("Noise U tiling for LightningTelegraph lines.")]
    public float telegraphFlowSpacing = 2.4f;
    [Tooltip("LightningTelegraph dissolve threshold (0–1); higher = more sparse flow.")]
    public float telegraphFlowStrength = 0.6f;

    /// <summary>
    /// Fields that tooltips or summaries call compatibility fields are still serialized like any
    /// other; deleting one drops its stored value from existing assets.
    /// </summary>
    [Header("Blocker Kitty Art")]
    [Tooltip("Blocker Kitty cubes are roughly twice as large as normal minions.")]
    public float blockerCubeEdge = 2.2f;
    [Tooltip("Seconds for one 90° organic cube flip.")]
    public float blockerFlipSeconds = 0.7f;
    [Tooltip("Settle window between flips; the spec's 1.5-2s idle exceeds aerial movement dwell and needs a display-only hold.")]
    public float blockerSettleSeconds = 0.35f;
    [Tooltip("Wider display-only idle rocking during blink-gap pauses; attack logic and grid cadence are unchanged.")]
    public float blockerJiggleAmount = 0.08f;
    [Tooltip("Inclusive one-second cube-face dwell range. The displayed top/dominant side may change once per second inside this range.")]
    public float blockerBlinkGapMin = 2.2f;
    /// <summary>
    /// The blink gap runs from 2.2 to 6, with the minimum below the maximum.
    /// </summary>
    public float blockerBlinkGapMax = 6f;
    [Tooltip("Seconds the sequenced beam stack hides during a display-only blink.")]
    public float blockerBlinkSeconds = 0.11f;
    [Tooltip("Blocker Kitty's spawn-facing escort footprint: 5 means a 5-wide, 2-deep cage.")]
    public int blockerTrapGridSize = 6;
    /// <summary>
    /// blockerTrapLocks is a bool defaulting to true.
    /// </summary>
    public bool blockerTrapLocks = true;
    [Tooltip("Distance from the spawn-locked grid where trap/escort locomotion behavior releases. This license is also the fixed distance from a player-built cage that admits the cube into active intercept/charge behavior. It does not change cube size or render size.")]
    public float blockerTrapReleaseDistance = 21f;
    [Tooltip("Distance between the preserved 5x2 cage and the preserved 6x6 siege wall. It does not change cube size or render size.")]
    public float blockerStopDistance = 6f;
    /// <summary>
    /// The charge telegraph is 0.55, the charge covers an int of 5 squares, the cooldown is 4 and
    /// at most 2 charge at once.
    /// </summary>
    public float blockerChargeTelegraphSeconds = 0.55f;
    public int blockerChargeSquares = 5;
    [Tooltip("Seconds for one fixed-target charge segment flip; a separate settle follows within the existing segment duration.")]
    public float blockerChargeFlipSeconds = 0.2f;
    [Tooltip("Very short flat settle after a charge segment and before entering the next. This does not extend the seven-pulse contract.")]
    public float blockerChargeSettleSeconds = 0.02f;
    public float blockerChargeCooldownSeconds = 4f;
    public int blockerChargeMaxAtOnce = 2;
    /// <summary>
    /// blockerWalkHomeSeconds is 3, the same as blockerReturnWindowSeconds further down.
    /// </summary>
    public float blockerWalkHomeSeconds = 3f;
    [Tooltip("Cube sides stay at authored size while the continuous passive shard pool uses 400% decoration.")]
    public float blockerEscortBoxScale = 2f;
    [Tooltip("Compatibility field for persisted configs; outside cage pressure is no longer a mechanic.")]
    public float blockerCageAnticipationEdges = 2.5f;
    [Tooltip("Compatibility field for persisted configs; displacement is no longer part of cage pressure.")]
    public float blockerCagePressFraction = 0.45f;
    [Tooltip("Compatibility field for persisted configs; completed cages preserve their fixed multi-target stance.")]
    public float blockerCageGatherEdges = 7f;
    [Tooltip("Compatibility field for persisted configs; completed-cage adjustment budget is clamped to the 5x2 trap.")]
    public float blockerCageMaxOffsetFraction = 0.55f;
    [Tooltip("How close escorts must be to their target-attached grid mini-square before stamina applies.")]
    public float blockerEscortStationEdges = 1.5f;
    [Tooltip("Allowed immobile grace at a station before stamina drain starts.")]
    public float blockerEscortStationGraceSeconds = 0.45f;
    [Tooltip("Compatibility field; completed cages preserve their fixed trap instead of repairing offsets.")]
    public float blockerCageSlideSeconds = 0.35f;
    [Tooltip("Compatibility field for persisted configs; no slide-correction movement remains.")]
    public float blockerCageSlideSpeed = 20f;
    [Tooltip("Continuous station contact required before a deliberately large shove releases one escort.")]
    public float blockerEscortKnockOffSeconds = 3f;
    [Tooltip("White shock and recovery pause for a displaced charging Blocker. This reaction is not Stun and does not change Huntsman's three-second window.")]
    public float blockerShockSeconds = 1f;
    [Tooltip("After shock, the Blocker remains recovering and cannot attack or accept damage for this many seconds. This timer is independent of displaced-pulse damage.")]
    public float blockerShockInvulnerableSeconds = 2f;
    [Tooltip("Small attacker-direction shove for a charging cube. No retreat follows.")]
    public float blockerChargeShoveEdges = 1f;
    /// <summary>
    /// The shove lasts 0.18, the same as blockerShoveSeconds.
    /// </summary>
    public float blockerChargeShoveSeconds = 0.18f;
    [Tooltip("Late-stage lockstep speed cap in world units/s. The arena is eight times the Rabbit escort arena, so late races can compress from 30 to 19 seconds.")]
    public float blockerFormingSpeedUnitsMax = 6.5f;
    [Tooltip("Early Blocker approach speed. Eased 6% with the Rabbit's early journey for grip; the waveset 2 Hunter/Blocker decoupling retune will revisit this pair.")]
    public float blockerFormingSpeedUnitsEarly = 5.7f;
    [Tooltip("Waveset 2 slows late formation arrival: speed reaches the Early/Max endpoints here, not by wave 100.")]
    public int blockerFormingSpeedCapWave = 200;
    [Tooltip("Distance from the current charge-cage center at which a newly spawned or refilling Blocker joins the watchful set. The current watchful set is fixed; later refills do not retarget it.")]
    public float blockerCageJoinDistance = 31f;
    [Tooltip("Fixed cages begin their interior pulse load after rapid lockstep formation and this compact settle. Free-formation activation and fatality/debug state changes bypass it.")]
    public float blockerFormingSettleSeconds = 0.1f;
    /// <summary>
    /// Leap rise, hang and fall add up to 1.4 (0.3, 0.9, 0.2), and the gap between leaps is 1.2.
    /// </summary>
    public float blockerLeapRiseSeconds = 0.3f;
    public float blockerLeapHangSeconds = 0.9f;
    public float blockerLeapFallSeconds = 0.2f;
    public float blockerLeapGapSeconds = 1.2f;
    [Tooltip("Additional wind-up added before the first leap only, after choreography reaches charging. Recurring gaps still use blockerLeapGapSeconds.")]
    public float blockerFirstGoDelaySeconds = 0.7f;
    /// <summary>
    /// Leap height is 2.2 edges, the same number as blockerCubeEdge's default.
    /// </summary>
    public float blockerLeapHeightEdges = 2.2f;
    [Tooltip("Half-edge landing smash used only after a destroyed cube prevents escort contraction.")]
    public float blockerLeapSmashHalfEdges = 0.85f;
    [Tooltip("Small tunable smash multiplier; defaults preserve the authored 1.")]
    public float blockerLeapSmashDamageMult = 1f;
    /// <summary>Compatibility only: Blocker Kitty no longer uses landing/fallback recovery timers. Per-pulse dizzy lanes provide recovery.</summary>
    [Tooltip("Compatibility field; the pulse/dizzy-lane model has no Blocker recovery timer.")]
    public float blockerLeapRecoverySeconds = 2f;
    [Tooltip("Compatibility field for PlayerStatsUI string configuration; unused by the scale-1 HUD.")]
    public float blockerImpactDizzySeconds = 2f;
    /// <summary>
    /// The slam announcement lasts 1.1.
    /// </summary>
    public float blockerSlamAnnounceSeconds = 1.1f;
    [Tooltip("Compatibility field for persisted configs; fixed cages now begin interior pulse load on formation.")]
    public float blockerCageFormedPauseSeconds = 0.6f;
    [Tooltip("Compatibility only: corner BFS rows have no separate highlight phase.")]
    public float blockerCornerHighlightSeconds = 0.6f;
    [Tooltip("Compatibility only: pulse/dizzy-lane rows do not target live centers, so no capture-time cap is needed.")]
    public float blockerLeapDizzyMaxSeconds = 1.5f;
    [Tooltip("How long neighbors follow the sequenced wave home before fading back into friendly cubes.")]
    public float blockerReturnWindowSeconds = 3f;
    /// <summary>
    /// The set flash lasts 0.55; the ring step is 2.5 edges.
    /// </summary>
    public float blockerSetFlashSeconds = 0.55f;
    public float blockerRingStepEdges = 2.5f;
    /// <summary>
    /// The shimmy lasts 0.5 with a shake amount of 0.12.
    /// </summary>
    public float blockerShimmySeconds = 0.5f;
    public float blockerShimmyShake = 0.12f;
    [Tooltip("Finite cube-height beam node height sampled from the enemy's existing determinate-grid visitation baseline.")]
    public float blockerBeamHeightEdges = 1f;
    [Tooltip("Short pulsing VFX tail so each beam remains exactly one enemy body-height tall.")]
    public float blockerBeamGlowHeightEdges = 0.35f;
    [Tooltip("Horizontal node size as a fraction of one grid edge.")]
    public float blockerBeamNodeEdges = 0.2f;
    [Tooltip("Display-only poll for occupancy-driven node relocation and shard-link reconnection.")]
    public float blockerGridPollSeconds = 0.25f;
    [Tooltip("Seconds for one escort's compact local shove during player-built-cage close.")]
    public float blockerShoveSeconds = 0.18f;
    [Tooltip("Cyan beam thickness as a fraction of one grid edge.")]
    public float blockerBeamThicknessEdges = 0.16f;
    [Tooltip("Standing preview visibility hold; width growth overlaps the hold.")]
    public float blockerCagePreviewGrowSeconds = 1.2f;
    [Tooltip("Footprint edge degradation for standing cage previews only.")]
    public float blockerCagePreviewWidthEdges = 0.22f;
    [Tooltip("Cage shield diameter as a fraction of the visible cube side. 1.0 meets edge to edge; >1 overlaps neighbors.")]
    public float blockerShieldDiameterEdges = 1f;
    [Tooltip("Cube/cage shield shader brightness multiplier; 1.0 is full white rim.")]
    public float blockerShieldBrightness = 0.55f;
    [Tooltip("Default cube/cage shield artwork stands the glass plane up so its plasma shaft radiates Y=0 to arena top.")]
    public Vector3 blockerShieldPatternEuler = new Vector3(0f, 0f, -90f);
    [Tooltip("Slowed siege drain duration while the cage shield remains deployed after a failed close.")]
    public float blockerDrainSpellSeconds = 10f;
    [Tooltip("Failed-lift slowdown. Only the completed cube that touches the player may finish the capture and restart this timer.")]
    public float blockerBoxCloseTimeoutSeconds = 12f;
    [Tooltip("Half-size star toy ring over a stunned or settling cube; no timer, metadata, or collider.")]
    public float blockerStunStarsSize = 0.5f;
    [Tooltip("Star ring height above the cube center.")]
    public float blockerStunStarsLift = 0.18f;
    /// <summary>
    /// A bool that defaults to true; the shield keeps a 0.6 health fraction and takes 0.05 of
    /// non-mana damage.
    /// </summary>
    public bool blockerInvulnerableWhenStill = true;
    public float blockerShieldHealthFraction = 0.6f;
    public float blockerShieldNonManaDamageFraction = 0.05f;
    /// <summary>
    /// The bounce hitstop (0.12) is shorter than the bounce (0.28), which is shorter than its
    /// recovery (0.6).
    /// </summary>
    public float blockerBounceHitstop = 0.12f;
    public float blockerBounceSeconds = 0.28f;
    public float blockerBounceRecoverySeconds = 0.6f;
    /// <summary>
    /// Crush multiplies damage by 1.5; an interrupted drain adds 1.5 seconds of dizziness.
    /// </summary>
    public float blockerCrushDamageMult = 1.5f;
    public float blockerDrainInterruptDizzySeconds = 1.5f;
    [Tooltip("Seconds every nearby Blocker Kitty remains frozen on the local beat it was hit.")]
    public float blockerDeathPauseSeconds = 0.8f;
    [Tooltip("Pause radius as a fraction of one grid cell edge. 3 equals one cell away from every side plus diagonals.")]
    public float blockerDeathPauseRadiusEdges = 3f;
    [Tooltip("Viewer-facing square fragment side in world units. The young prototype bodies upscale this cube per bloom, so the visible bodies keep roughly this size while pieces shrink.")]
    public float blockerDeathCubeSize = 0.44f;
    [Tooltip("Half-white pale swell before fragments render. Held on the kill's beat so clears bloom over the chaos.")]
    public float blockerDeathPaleSeconds = 0.15f;
    [Tooltip("How far the pale front crawls along the fixed grid per pale hold. Over a full clear this outpaces sequenced blooms 1.5 cells/beat — the serial cascade is the capture signature.")]
    public float blockerDeathSweepSeconds = 0.5f;
    /// <summary>
    /// Death cube lifetime 0.45, drift 2.6, rise 0.9, scatter 0.5, spin 200, glow 1.6 and pale lift
    /// 0.55.
    /// </summary>
    public float blockerDeathCubeLifeSeconds = 0.45f;
    public float blockerDeathCubeDrift = 2.6f;
    public float blockerDeathCubeRise = 0.9f;
    public float blockerDeathCubeScatter = 0.5f;
    public float blockerDeathCubeSpin = 200f;
    public float blockerDeathCubeGlow = 1.6f;
    public float blockerDeathPaleLift = 0.55f;
    [Tooltip("Legacy escort-spawn compatibility field. The Blocker Kitty siege boss uses encounter scaling and does not approach the tree as an ordinary escorted minion.")]
    public float blockerTreeSiegeDistance = 44f;
    [Tooltip("Legacy escort-spawn compatibility field. Blocker Kitty's encounter damage rate is separate from the persistent boss Tree-drain rule.")]
    public float blockerTreeDrainPerSecond = 0.42f;
    [Tooltip("Compatibility: the glowing grid border spans 23 automatic boundary lines.")]
    public int blockerFenceSlots = 23;
    [Tooltip("The interior 5x5 teal fence has 18 border slots. Its corners coincide with the red 7x7 perimeter; the outer red lines remain a boundary guide.")]
    public int blockerFenceInnerSlots = 18;
    [Tooltip("The Blocker Kitty's fixed trap has one interior lattice ring. Attempts beyond the 5x2 footprint are outside the arena.")]
    public int blockerCageRings = 1;
    [Tooltip("Blocker Kitty override multiplier. >1 makes Blocker Kitty the largest ground boss encounter.")]
    public float blockerKingScaleMultiplier = 2.5f;
    [Tooltip("Final challenge HP multiplier for Blocker Kitty siege encounters.")]
    public float blockerKingHealthMultiplier = 100f;
    [Tooltip("Seconds for one charge cube flip.")]
    public float blockerKingFlipSeconds = 1.15f;
    /// <summary>
    /// King settle (0.85) is shorter than king flip (1.15).
    /// </summary>
    public float blockerKingSettleSeconds = 0.85f;
    /// <summary>
    /// The step splash covers 1 edge at a 0.5 fraction; ordinary damage against the king is cut to
    /// 0.05.
    /// </summary>
    public float blockerKingStepSplashEdges = 1f;
    public float blockerKingStepSplashFraction = 0.5f;
    public float blockerKingNormalDamageFraction = 0.05f;
    /// <summary>
    /// King leap telegraph 1.1; rise, hang and fall add up to 1.4 (0.45, 0.7, 0.25), the same total
    /// as the ordinary Blocker leap.
    /// </summary>
    public float blockerKingLeapTelegraphSeconds = 1.1f;
    public float blockerKingLeapRiseSeconds = 0.45f;
    public float blockerKingLeapHangSeconds = 0.7f;
    public float blockerKingLeapFallSeconds = 0.25f;
    /// <summary>
    /// Height and radius are both 1.2 edges, with a 1.25 damage multiplier.
    /// </summary>
    public float blockerKingLeapHeightEdges = 1.2f;
    public float blockerKingLeapRadiusEdges = 1.2f;
    public float blockerKingLeapDamageMult = 1.25f;
    [Tooltip("Fraction of FULL max HP lost between consecutive charge pulses (0.2 = 20% per step). Amounts are evaluated when each charge cycle begins so boss shards cannot shift the schedule. 60 falls 1260 across seven pulses, 80 falls 7 after seven pulses, and 100 falls 7 after criticals only. Slam an open charge cube for extra squares; slam a closed charge cube, or target a Blocker Kitty-built attack square, to squeeze the Blocker Kitty.")]
    public float blockerKingChargeHealthStep = 0.1f;
    /// <summary>
    /// The king's charge covers an int of 4 squares, one fewer than blockerChargeSquares (5).
    /// </summary>
    public int blockerKingChargeSquares = 4;
    public float blockerKingChargeTelegraphSeconds = 0.7f;
    /// <summary>Reached only as a compatibility safety fallback. Normal retargeting uses the gap rule.</summary>
    [Tooltip("Absolute half-edge distance at which any movement immediately counts as attacking the charge cube. Required setup movement needs much less clearance on tabletop.")]
    public float blockerKingAttackWithinEdges = 1.35f;
    /// <summary>
    /// Reach is 2 squares; the side margin is 0.5 edges with 0.5 side damage.
    /// </summary>
    public float blockerKingChargeReachSquares = 2f;
    public float blockerKingChargeSideMarginEdges = 0.5f;
    public float blockerKingChargeSideDamageFraction = 0.5f;
    [Tooltip("Segment-to-player gap that immediately promotes any valid gap direction to an attack. This is the primary mobile/controller decision.")]
    public float blockerKingChargeAvoidanceGapEdges = 1.35f;
    [Tooltip("Full for walk speed. Full at or above half an edge per physics step on mobile; controller practice scales this down toward the retained floor.")]
    public float blockerKingChargeSetupGapEdges = 2.1f;
    [Tooltip("Re-evaluate a non-ready target on this cadence. A passive, determinate BFS failure waits for entry/step/stance/built-roster change or two seconds.")]
    public float blockerKingChargeRetargetSeconds = 0.75f;
    [Tooltip("Real attacks per continuously targetable square. Not charge advancement, not forced movement, and not one healing attack per target.")]
    public int blockerKingChargeHitsPerSquare = 5;
    [Tooltip("Completed elapsed time at which the step index first advances when no attack target remains; each subsequent index also needs charge step plus settle.")]
    public float blockerKingChargePassiveStepAdvanceSeconds = 3f;
    [Tooltip("Wider charge stay; additional wait before an implicit heal requires a target below its next internal marker.")]
    public float blockerKingChargeMinTargetingSeconds = 0.8f;
    /// <summary>Reached only through evaluateAtExpiry on item swap or disable. Combat evaluates immediately at each segment boundary.</summary>
    [Tooltip("Item/equip handoff probe only. The ordinary charge beat has no fixed egg-timer blind. The three internal health markers remain protected.")]
    public float blockerKingChargeJumpWindowSeconds = 0.35f;
    /// <summary>Finite Blocker Kitty charge flip; the seven egg-timer pulses remain independently fixed.</summary>
    [Tooltip("Seconds for each Blocker Kitty charge cube flip.")]
    public float blockerKingChargeFlipSeconds = 0.55f;
    /// <summary>
    /// King charge cooldown is 2, half the ordinary Blocker's 4.
    /// </summary>
    public float blockerKingChargeCooldownSeconds = 2f;
    /// <summary>
    /// The smash radius is 1.5 edges, the telegraph 0.9 and the damage multiplier 1.25.
    /// </summary>
    public float blockerKingSmashRadiusEdges = 1.5f;
    public float blockerKingSmashTelegraphSeconds = 0.9f;
    public float blockerKingSmashDamageMult = 1.25f;
    [Tooltip("Master switch for the ambient roamer presence.")]
    public bool roamersEnabled = true;
    [Tooltip("Target live roamer count. Grass only, so high visibility is cheap.")]
    public int roamerTargetCount = 30;
    [Tooltip("Roamers never spawn or wander this close to the player.")]
    public float roamerMinDistanceFromPlayer = 34f;
    [Tooltip("Roamers never spawn or wander this close to the Tree.")]
    public float roamerMinDistanceFromTree = 26f;
    [Tooltip("Roamers never spawn or wander this far from the Tree. Each spawn still clears the player distance, so a small arena yields fewer roamers while the player is inside.")]
    public float roamerMaxDistanceFromTree = 58f;
    [Tooltip("Seconds between refill spawns when below the target count.")]
    public float roamerRefillInterval = 4f;
    [Tooltip("Distance at which a roaming Attacker claims its target and stops wandering.")]
    public float roamerWakeDistance = 12f;
    [Tooltip("Radius of informal wander area around the spawn point.")]
    public float roamerWanderRadius = 9f;
    [Tooltip("Wander speed as a fraction of the Attacker's combat speed.")]
    public float roamerWanderSpeedFraction = 0.45f;
    [Tooltip("Pause with a '!' before a woken roamer closes in.")]
    public float roamerAlertSeconds = 0.35f;
    /// <summary>
    /// The alert turn speed of 12 pairs with roamerAlertSeconds (0.35).
    /// </summary>
    public float roamerAlertTurnSpeed = 12f;

    [Header("Blob Shadows")]
    [Tooltip("Master switch for baked circular foot shadows under the player and enemies.")]
    public bool blobShadowsEnabled = true;
    /// <summary>
    /// Shadow values: ground Y 0.05, opacity 0.35, radius multiplier 0.9 and fallback radius 0.5.
    /// </summary>
    [Tooltip("World height the shadow quad sits at — just above the grass/dirt plane to avoid z-fighting.")]
    public float blobShadowGroundY = 0.05f;
    [Tooltip("Peak opacity of the shadow disc, scaled down by jump height.")]
    public float blobShadowOpacity = 0.35f;
    [Tooltip("Shadow disc radius as a multiple of the footprint radius (player CircleCollider2D radius, or max(x,z)*0.5 of an enemy's BoxCollider2D).")]
    public float blobShadowRadiusMultiplier = 0.9f;
    [Tooltip("Fallback footprint radius used when a body has no CircleCollider2D / BoxCollider2D to read from.")]
    public float blobShadowFallbackRadius = 0.5f;

    [Header("Damage Numbers")]
    [Tooltip("Seconds within which a new hit on the same target joins the existing floating popup instead of spawning a new one.")]
    public float damageNumberStackWindow = 0.6f;
    /// <summary>
    /// damageNumberCriticalThreshold (20) is measured in raw damage, while damageNumberStackWindow
    /// (0.6) is measured in seconds.
    /// </summary>
    [Tooltip("Raw per-hit damage above which a floating number is treated as a critical: cyan-white tint, scale punch, shake.")]
    public float damageNumberCriticalThreshold = 20f;

    [Header("Extraction, XP & Core")]
    public float extractPointPercent = 1f;
    public float deathPointPercent = 0.2f;
    public float deathCoreCreditPercent = 0.5f;

    /// <summary>
    /// Slot defaults: 3 attack slots and 2 perk slots to start, attack slots every 10 levels, the
    /// first perk slot at 15 and then every 10, with 10 slots at most.
    /// </summary>
    public int baseAttackSlots = 3;
    public int basePerkSlots = 2;
    public int attackSlotInterval = 10;
    public int firstPerkSlotLevel = 15;
    public int perkSlotInterval = 10;
    public int maxSlots = 10;
    /// <summary>
    /// maxPerkStacks defaults to 10, and the perkStackPointCurve and perkStackMultiplierCurve
    /// arrays below each hold ten entries; the multiplier curve rises from 1.06 to 2.5, and the
    /// point entries add up to 25.
    /// </summary>
    public int maxPerkStacks = 10;
    /// <summary>
    /// checkpointWaveInterval is 10, matching levelPointDoubleInterval and the slot intervals.
    /// </summary>
    public int checkpointWaveInterval = 10;

    /// <summary>Every Nth level's point grant pays double — L10/20/30/40 give 2 points instead of 1.</summary>
    [Tooltip("Every Nth level's point grant pays double.")]
    public int levelPointDoubleInterval = 10;

    /// <summary>Consumable-slot milestones in curve order. Number of entries defines BASE_CONSUMABLE_SLOTS + N cap. Edit to add/remove tiers without code changes.</summary>
    public int[] consumableSlotsCurveLevels = { 20, 40, 60 };

    /// <summary>Consumable-stack-limit milestones in curve order. Same idea: N entries = base stack + N steps.</summary>
    public int[] consumableStackCurveLevels = { 40, 60, 80 };

    // Perk stack upgrade curve (indexed 0-based: stack 1->2, 2->3, ..., 9->10).
    public int[] perkStackPointCurve = { 1, 1, 1, 1, 1, 2, 3, 4, 5, 6 };

    // Parallel multiplier curve.
    public float[] perkStackMultiplierCurve = { 1.06f, 1.12f, 1.2f, 1.3f, 1.42f, 1.56f, 1.72f, 1.92f, 2.18f, 2.5f };
    /// <summary>
    /// The run XP base is an int (100), and the scaling power a float (1.2).
    /// </summary>
    public int runXPBaseRequired = 100;
    public float runXPScalingPower = 1.2f;

    [Header("Portals")]
    public int portalKillMaxDropCount = 12;
    /// <summary>Portal-hold enemies keep their normal creature body and HP.</summary>
    /// <remarks>2026 mobile waveset 2 defaults. Portal holds keep their normal HP, XP, and knockback scaling; overflow release is additionally lethal at three portals (3-Portal Lethal Pressure). Earlier tuning had washed minions into harmless drift and recovery.</remarks>
    public float portalHealthModifier = 1.0f;
    /// <summary>
    /// Portal XP is halved (0.5), while the HP modifier stays at 1.0.
    /// </summary>
    public float portalXPModifier = 0.5f;
    /// <summary>
    /// Portal visual radius 3, bubble inward speed 0.6 and orbital speed 1.15.
    /// </summary>
    public float portalVisualRadius = 3f;
    public float portalBubbleInwardSpeed = 0.6f;
    public float portalBubbleOrbitalSpeed = 1.15f;
    /// <summary>
    /// Enemies exit 1.4 out and drop over 0.75.
    /// </summary>
    public float portalEnemyExitOffset = 1.4f;
    public float portalEnemyDropDuration = 0.75f;
    /// <summary>
    /// The boss expand, hold and contract phases add up to 5.3 (1.25, 0.55, 3.5); post-boss spawn
    /// delay is 2.
    /// </summary>
    public float portalBossScaleMultiplier = 1f;
    public float portalBossExpandDuration = 1.25f;
    public float portalBossHoldDuration = 0.55f;
    public float portalBossContractDuration = 3.5f;
    public float portalPostBossSpawnDelay = 2f;
    /// <summary>
    /// Dissolve 2.5, spawn grace 3, hit box thickness 0.4, trigger radius 2.5 with centre Y 1.5.
    /// </summary>
    public float portalDissolveSeconds = 2.5f;
    public float portalSpawnGraceSeconds = 3f;
    public float portalHitBoxThickness = 0.4f;
    public float portalTriggerRadius = 2.5f;
    public float portalTriggerCenterY = 1.5f;

    /// <summary>
    /// Bar Y offset 7, width 2.5 and height 0.3.
    /// </summary>
    public float portalBarYOffset = 7f;
    public float portalBarWidth = 2.5f;
    public float portalBarHeight = 0.3f;

    [Header("Card Selection")]
    public float skipXPPercent = 0.1f;
    public float cardDupeBaseChance = 0.35f;
    public float cardDupeFavorScale = 0.35f;
    public float cardPerkRollChance = 0.4f;
    public float cardPhysicalSwapChance = 0.15f;

    /// <summary>
    /// statGemCooldown is 300, far longer than the 3 second reset hold and 4 second activation.
    /// </summary>
    public float statGemCooldown = 300f;
    /// <summary>Shift+hold this long to enter reset confirmation.</summary>
    [Tooltip("Shift+hold this long to enter reset confirmation.")]
    public float statGemResetHoldDuration = 3f;
    /// <summary>After charge fills, the serial-warning countdown and vine window (1:1 4s). Must not silently extend past this by repeated picks.</summary>
    [Tooltip("After charge fills, the serial-warning countdown and vine window (1:1 4s). Must not silently extend past this by repeated picks.")]
    public float statGemResetActivationDuration = 4f;

    /// <summary>
    /// Shop stock counts are ints: 5 potions, 3 magnets, 2 water and 3 pickaxes.
    /// </summary>
    public int shopPotionStock = 5;
    public int shopMagnetStock = 3;
    /// <summary>Fishtail River water opportunity: deliberately scarce and separate from ordinary Pickaxe stock.</summary>
    [Tooltip("Water opportunity: deliberately scarce and separate from ordinary Pickaxe stock.")]
    public int shopWaterStock = 2;
    public int shopPickaxeStock = 3;

    [Header("XP Orb Tiers")]
    [Tooltip("Every Nth level grants a permanent-base level-point double for free.")]
    public float xpOrbScaleSmall = 0.125f;
    /// <summary>
    /// The Tooltip above xpOrbScaleSmall belongs to that field, since an attribute attaches to the
    /// next declaration. Orb scales climb 0.125, 0.19, 0.275, and the size thresholds are 15 and
    /// 40.
    /// </summary>
    public float xpOrbScaleMedium = 0.19f;
    public float xpOrbScaleLarge = 0.275f;
    public int xpOrbMediumThreshold = 15;
    public int xpOrbLargeThreshold = 40;
    /// <summary>
    /// Magnet range (4) is well beyond collect range (0.6); magnet speed is 14.
    /// </summary>
    public float xpOrbMagnetRange = 4f;
    public float xpOrbMagnetSpeed = 14f;
    public float xpOrbCollectRange = 0.6f;
    /// <summary>
    /// Spawn bounce 3.5, spin 200, bob speed 3 and bob height 0.2.
    /// </summary>
    public float xpOrbSpawnBounceForce = 3.5f;
    public float xpOrbSpinSpeed = 200f;
    public float xpOrbBobSpeed = 3f;
    public float xpOrbBobHeight = 0.2f;

    [Header("Critical Currency Core")]
    public float coreRadius = 0.175f;
    public float coreThickness = 0.05f;
    /// <summary>
    /// Scale grows 0.15 per doubling from a base amount, an int of 5.
    /// </summary>
    public float coreScalePerDouble = 0.15f;
    public int coreScaleBaseAmount = 5;
    public float coreMagnetRange = 3f;
    /// <summary>
    /// Core magnet speed is 12, spin 360, bob speed 2 and bob height 0.15.
    /// </summary>
    public float coreMagnetSpeed = 12f;
    public float coreCollectRange = 0.5f;
    public float coreSpawnBounceForce = 3f;
    public float coreSpinSpeed = 360f;
    public float coreBobSpeed = 2f;
    public float coreBobHeight = 0.15f;

    [Header("Quest Sample Prototype")]
    public bool questSamplePrototypeEnabled = true;
    /// <summary>Initial pool size for the quest-sample pickup. Set high enough that unchecked 8-wave prototype bonus splats and their actual 525-point sample payouts can be physically collected without pool recycling.</summary>
    public int questSamplePoolPrewarm = 50;
    /// <summary>Hard cap per quest sample type. 99999 effectively disables the practical cap for prototype testing — the pool grows on demand if more than the prewarm count is ever live.</summary>
    public int questSampleMaxPerType = 99999;
    /// <summary>
    /// Quest sample magnet range is 2, speed 10 and collect range 0.65.
    /// </summary>
    public float questSampleMagnetRange = 2f;
    public float questSampleMagnetSpeed = 10f;
    public float questSampleCollectRange = 0.65f;
    /// <summary>
    /// Spawn bounce 3.4, spin 220, bob speed 2.2 and bob height 0.16.
    /// </summary>
    public float questSampleSpawnBounceForce = 3.4f;
    public float questSampleSpinSpeed = 220f;
    public float questSampleBobSpeed = 2.2f;
    public float questSampleBobHeight = 0.16f;
    /// <summary>
    /// Boss samples (0.46) are about twice the base sample scale (0.22); the dragon visual scale is
    /// 0.42.
    /// </summary>
    public float questSampleBaseScale = 0.22f;
    public float questBossSampleScale = 0.46f;
    public float questDragonScaleVisualScale = 0.42f;
    /// <summary>
    /// All four HUD colours use alpha 1.
    /// </summary>
    public Color questHudSlimeColor = new Color(0.55f, 1f, 0.4f, 1f);
    public Color questHudSplitterColor = new Color(0.45f, 0.95f, 1f, 1f);
    public Color questHudBossColor = new Color(1f, 0.78f, 0.32f, 1f);
    public Color questHudDragonColor = new Color(1f, 0.32f, 0.18f, 1f);
    /// <summary>Hard ceiling on any single bonus type's stash. The player cap is 30; the small buffer adds safety in case the UI's per-tick rendering hasn't caught up with a just-redeemed pickup. Once at the cap, matching drops short-circuit (no XP, no payout, no FX) — the enemy dies cleanly without contributing more bonus items.</summary>
    public int questBonusStashCap = 100;
    /// <summary>Pickup chance reaches this cap at favor LVL 10. Luck still supports the odds, so a dry leveling run is not guaranteed to produce a sample.</summary>
    public float favorQuestDropRateAtMax = 0.8f;
    /// <summary>
    /// Drop jitter 0.11 and grow pulse 0.25 over a scale amount of 0.3.
    /// </summary>
    public float dropVibrationJitterAmplitude = 0.11f;
    public float dropGrowPulseDuration = 0.25f;
    public float dropGrowPulseScaleAmount = 0.3f;
    /// <summary>
    /// Concentration grows over 4 seconds, adds 0.5 per level and stops at an int max level of 5.
    /// </summary>
    public float concentrationGrowSeconds = 4f;
    public float concentrationBonusPerLevel = 0.5f;
    public int concentrationMaxLevel = 5;
    /// <summary>
    /// Combine waits 3 seconds and needs an int count of 30 within a radius of 8, scanning every 1.
    /// </summary>
    public float combineDelaySeconds = 3f;
    public int combineCountThreshold = 30;
    public float combineRadius = 8f;
    public float combineScanInterval = 1f;
    /// <summary>
    /// The chain radius step is 3, capped at 10.
    /// </summary>
    public float combineRadiusChainStep = 3f;
    public float combineRadiusChainMax = 10f;
    /// <summary>
    /// The combine vibrate (0.4) runs longer than the suction (0.3).
    /// </summary>
    public float combineVibrateDuration = 0.4f;
    public float combineSuctionDuration = 0.3f;
    /// <summary>
    /// One merge before going stationary; the stationary attract radius (8) equals combineRadius.
    /// </summary>
    public int combineMergesBeforeStationary = 1;
    public float combineStationaryAttractRadius = 8f;
    /// <summary>
    /// combineMaxGrowths is an int of 5, and reach growth is capped at 2.
    /// </summary>
    public int combineMaxGrowths = 5;
    public float combineReachGrowthMax = 2f;
    /// <summary>Per-placed-Pouch-card multiplier applied to FlagTowerPickup.ComputedValue (Expanded §13.2.2 / Item 5.2). Base contribution to finalValue, before LevelPointMultiplier per §4.4.6.</summary>
    public float pouchValueBoostPerStack = 0.1f;
    /// <summary>Per-placed-Vacuum-card multiplier applied to FlagTowerPickup.ComputedValue (Expanded §13.3.2 / Item 5.3). Multiplies with Pouch and LevelPointMultiplier.</summary>
    public float vacuumValueBoostPerStack = 0.1f;

    // ----- Size-based value tiers (per-spawn randomized DropValue tier 1/2/3) -----
    public float xpOrbTier1Scale = 0.11f;
    /// <summary>
    /// These tier scales (0.11, 0.18, 0.28) are separate from xpOrbScaleSmall, Medium and Large
    /// above.
    /// </summary>
    public float xpOrbTier2Scale = 0.18f;
    public float xpOrbTier3Scale = 0.28f;

    /// <summary>
    /// The stage caps ascend 100, 200, 300, 600, 1000, 1500, 2500, 4000; tier 3 has only two
    /// stages.
    /// </summary>
    public int xpOrbT1S1Max = 100;
    public int xpOrbT1S2Max = 200;
    public int xpOrbT1S3Max = 300;
    public int xpOrbT2S1Max = 600;
    public int xpOrbT2S2Max = 1000;
    public int xpOrbT2S3Max = 1500;
    public int xpOrbT3S1Max = 2500;
    public int xpOrbT3S2Max = 4000;
    // Max=4000 snap stages keep their MaxDropValue calibrated for these caps.

    public float coreTier1Scale = 0.055f;
    /// <summary>
    /// Core tier scales run 0.055, 0.09, 0.14, each roughly half the matching orb tier scale.
    /// </summary>
    public float coreTier2Scale = 0.09f;
    public float coreTier3Scale = 0.14f;

    /// <summary>
    /// Core stage caps ascend 50, 150, 300, 500, 750, 1000, 1500, 2500; tier 3 again has two
    /// stages.
    /// </summary>
    public int coreT1S1Max = 50;
    public int coreT1S2Max = 150;
    public int coreT1S3Max = 300;
    public int coreT2S1Max = 500;
    public int coreT2S2Max = 750;
    public int coreT2S3Max = 1000;
    public int coreT3S1Max = 1500;
    public int coreT3S2Max = 2500;

    // ----- Visual escalation -----
    public float dropStageDimEmission = 0.55f;
    /// <summary>
    /// Emission climbs dim, medium, bright (0.55, 1.0, 2.0) while the motion values fall (1.5, 1.0,
    /// 0.4).
    /// </summary>
    public float dropStageMediumEmission = 1.0f;
    public float dropStageBrightEmission = 2.0f;
    public float dropStageDimMotion = 1.5f;
    public float dropStageMediumMotion = 1.0f;
    public float dropStageBrightMotion = 0.4f;
    public float dropStageDimJitter = 0.08f;
    /// <summary>
    /// Flash every 2.5 for 0.18, peaking at 3.5 emission.
    /// </summary>
    public float dropStageFlashInterval = 2.5f;
    public float dropStageFlashDuration = 0.18f;
    public float dropStageFlashPeakEmission = 3.5f;
    /// <summary>
    /// The max-multiplier flash runs at speed 3 between 1.5 and 3.5.
    /// </summary>
    public float dropMaxMultFlashSpeed = 3f;
    public float dropMaxMultFlashMin = 1.5f;
    public float dropMaxMultFlashMax = 3.5f;

    [Header("Enemy Cloud-Summon Materialize")]
    [Tooltip("Legacy spend material-in duration. The current cloud is gone after its pickup; the SD prototype exception keeps a reduced hold and release instead of vanishing on every unrelated hit.")]
    public float enemySpawnDissolveDuration = 1.1f;
    /// <summary>
    /// The invulnerable window (2) outlasts the dissolve (1.1).
    /// </summary>
    [Tooltip("Invulnerable spectral window (0.5s → 2s). Each arriving minion riddles the storm visibly (player wind flock + summon cloud, EnemyAI timed cloud burst) and still materialises only on its own local escort pulse — the authored mining eases so fresh bodies ride the next natural beat instead of rubber-banding a pack whose rider just got hurt.")]
    public float enemySpawnInvulDuration = 2f;
    /// <summary>
    /// Noise scale 8, edge width 0.12.
    /// </summary>
    public float enemySpawnNoiseScale = 8f;
    public float enemySpawnEdgeWidth = 0.12f;
    /// <summary>
    /// Blue is 1.5, above 1; a Color stores plain floats, so the value is kept as written, and the
    /// intensity field multiplies it further (4).
    /// </summary>
    public Color enemySpawnEdgeColor = new Color(0.4f, 0.9f, 1.5f, 1f);
    public float enemySpawnEdgeIntensity = 4f;
    /// <summary>
    /// A bool that defaults to true.
    /// </summary>
    public bool enemySpawnBurstEnabled = true;
    /// <summary>
    /// Burst light intensity 5, range 4.5 and duration 0.9.
    /// </summary>
    public float enemySpawnBurstLightIntensity = 5f;
    public float enemySpawnBurstLightRange = 4.5f;
    public float enemySpawnBurstDuration = 0.9f;
    /// <summary>
    /// The sparkle count is an int of 24.
    /// </summary>
    public int enemySpawnBurstSparkleCount = 24;

    [Header("Pet Orby")]
    public int petOrbyMaxLevel = 200;
    public int petOrbyBaseXP = 20;
    public float petOrbyXPPower = 1.4f;
    /// <summary>
    /// Heal per second runs between a 50 maximum and a 0.5 minimum, with a curve power of 1.5.
    /// </summary>
    public float petSproutHealMaxPerSecond = 50f;
    public float petSproutHealCurvePower = 1.5f;

    [Tooltip("Floor for the passive hover-heal ramp (L1 drip).")]
    public float petSproutHealMinPerSecond = 0.5f;

    [Tooltip("Stem-tap interaction radius for claiming the Sprout's carried XP in one burst. Phone inch values (PetSystem.TouchTargetMinPx 144 / PetRadialSilo.ComfyYMinPx 120 on ~480 dpi) would be ~6.5m here — unusable — so the target is a small *playable* radius, analogous to a 30cm tap circle on the tabletop. ~1m ≈ 7 in / ~10 in arena sweep at hover. Raise to loosen, lower to tighten.")]
    public float petSproutTapRadius = 1.0f;

    [Tooltip("Sprout hover height above the player — well above knee so WOW foliage stays clear.")]
    public float petSproutHoverHeight = 1.8f;

    [Tooltip("XP the Sprout must fetch from the player before it can yield: collectable = floor(aggregate / this), excess carries to the next fetch. Also the level-curve normalizer, so the bucket progress bar can never exceed 100% mid-bucket. The old 10-per-fetch setting emptied the pool in ~3% of a round on dense maps.")]
    public int petSproutXpPerFetch = 1;

    [Tooltip("Health restored per XP yielded to the player at claim — the spore overheal conversion (owner bullet 2026-07-30). Independent of petSproutXpPerFetch and of the level curve.")]
    public float petSproutHealHpPerXp = 100f;

    /// <summary>
    /// Orby base damage is 55, adding 1 per STR, with the player's STR weighted 0.1.
    /// </summary>
    public float petOrbyBaseDamage = 55f;
    public float petOrbyDamagePerSTR = 1f;
    public float petPlayerSTRInfluence = 0.1f;
    /// <summary>
    /// Knockback distance 1.5 and stun 0.25.
    /// </summary>
    public float petOrbyKnockbackDistance = 1.5f;
    public float petOrbyKnockbackStun = 0.25f;
    /// <summary>
    /// Fire cooldown starts at 3, drops 0.01 per level and has a floor of 0.6.
    /// </summary>
    public float petOrbyBaseFireCooldown = 3.0f;
    public float petOrbyFireCooldownPerLevel = 0.01f;
    public float petOrbyMinFireCooldown = 0.6f;
    /// <summary>
    /// Projectile speed 22 and max range 25.
    /// </summary>
    public float petOrbyProjectileSpeed = 22f;
    public float petOrbyProjectileMaxRange = 25f;
    /// <summary>
    /// Scan every 0.25; descend 0.18; trigger radius 0.7 and proximity radius 0.9; ground offset
    /// 0.6.
    /// </summary>
    public float petOrbyTargetScanInterval = 0.25f;
    public float petOrbyProjectileDescendDuration = 0.18f;
    public float petOrbyProjectileTriggerRadius = 0.7f;
    public float petOrbyProjectileProximityHitRadius = 0.9f;
    public float petOrbyProjectileGroundYOffset = 0.6f;
    /// <summary>
    /// Hover damp 3, height 2 and radius 2.2.
    /// </summary>
    public float petOrbyHoverFollowDamp = 3.0f;
    public float petOrbyHoverHeight = 2f;
    public float petOrbyHoverRadius = 2.2f;
    /// <summary>
    /// Engage speed 7 and attack standoff 5.
    /// </summary>
    public float petOrbyEngageSpeed = 7f;
    public float petOrbyAttackStandoff = 5f;

    [Header("Token & Drop Value System")]
    [Tooltip("Tokens awarded on Back On Its Feet (T+sum(BossDefeatedPending)), capped by maxTokensPerRun. Edited from 2 → 1 per Tokens Per Round + Wave-Adjacent Tooltip Pass. See ExpandedItemCatalog.md §2.")]
    public int tokensPerBoss = 1;
    /// <summary>
    /// Token limits are ints: 3 per wave and 100 per run.
    /// </summary>
    public int maxTokensPerWave = 3;
    public int maxTokensPerRun = 100;
    /// <summary>
    /// Value caps: 50 core per enemy, 1000 core per wave and 2000 mana orb per wave.
    /// </summary>
    public int maxCoreValuePerEnemy = 50;
    public int maxCoreValuePerWave = 1000;
    public int maxManaOrbValuePerWave = 2000;
    /// <summary>
    /// minSecondsPerWaveCount (8) equals timeBetweenWaves; 6 waves per minute works out to one wave
    /// every 10 seconds.
    /// </summary>
    public float minSecondsPerWaveCount = 8f;
    public float maxWavesPerMinute = 6f;
    /// <summary>
    /// boxPersistChance is a 0 to 1 fraction (0.05).
    /// </summary>
    public float boxPersistChance = 0.05f;

    [Header("Consumable Items")]
    public float potionHealAmount = 50f;
    public float itemUseCooldown = 2f;
    public int inventoryMaxPerType = 99;
    public int potionSellPrice = 200;
    /// <summary>
    /// Box drops: potion at 0.15, bonus core at 0.25 with a 5 to 15 range.
    /// </summary>
    public float boxPotionDropChance = 0.15f;
    public float boxBonusCoreChance = 0.25f;
    public int boxBonusCoreMin = 5;
    public int boxBonusCoreMax = 15;
    /// <summary>
    /// Tree-attacker potion chance (0.03) is far below the boss chance (0.50).
    /// </summary>
    public float treeAttackerPotionDropChance = 0.03f;
    public float bossPotionDropChance = 0.50f;

    [Header("Tree Health")]
    [Tooltip("Starting escort-facing Tree health. Increased from 50 by 10% so Blocker Kitty can wait through the fixed inward-pulse hit plus path already granted in the De-Fused Hive repair prototype.")]
    public float treeStartingHP = 76f;
    /// <summary>
    /// The tree starts at 76 against a max of 500, so it begins well below full.
    /// </summary>
    public float treeMaxHP = 500f;
    [Tooltip("Wave-begins-to-first-contact grace, exposed on the Verification Loft for the locked Raise-the-Stakes measurement.")]
    public float treeDamageCooldown = 0.25f;

    [Header("Attack Level Caps")]
    [Tooltip("Sim-proved 10-level curve (ScratchVerifications/AttackLevelBalanceSim.cs): at +10h field play reaches level 10; the +∞ routing band grows from L11. Old per-weapon uniques (damage +79~93%, cooldown 65~68% @ L10) are honored — keep this fleet-uniform.")]
    public float attackDamagePerLevel = 0.28f;
    /// <summary>
    /// The cooldown reduction (0.055) and range step (0.05) sit beside a cooldown floor of 0.15.
    /// </summary>
    public float attackCooldownReductionPerLevel = 0.055f;
    public float minAttackCooldown = 0.15f;
    public float attackRangePerLevel = 0.05f;
    /// <summary>
    /// maxAttackLevel is 10, and physicalWeaponManaMultUnlockLevel (5) falls halfway to it.
    /// </summary>
    public int maxAttackLevel = 10;
    public int physicalWeaponManaMultUnlockLevel = 5;

    [Header("XP Rates (xp/sec unless noted)")]
    public float intXPPerManaKill = 27f;
    public float evaXPPerDodge = 14f;
    public float evaXPPerActiveDodge = 28f;
    /// <summary>
    /// Favor XP: 10 from core, 148 from card selection, and extraction base 10 with 0.5 wave scale.
    /// </summary>
    public float favorXPFromCore = 10f;
    public float favorXPFromCardSelection = 148f;
    public float favorXPExtractionBase = 10f;
    public float favorXPExtractionWaveScale = 0.5f;

    [Header("Enemy Soft Separation (2026-05-01 measurement: was 2320 deep-overlap samples per 5 min with hard separation; never user-visible)")]
    public float enemySoftSepRadius = 0.3f;
    public float enemySoftSepForce = 2f;

    [Header("Smash Stick (PlayerCombat)")]
    public float smashFlySpeedMult = 1.2f;
    public float smashCollideDamageMult = 0.2f;
    public float smashDecayPerHit = 0.9f;
    /// <summary>
    /// The smash hitstop (0.15) and max duration (1.0) sit beside an impact hitstop running from
    /// 0.04 down to a minimum of 0.008.
    /// </summary>
    public float smashHitstopDuration = 0.15f;
    public float smashMaxDuration = 1.0f;
    public float smashImpactHitstopBase = 0.04f;
    public float smashImpactHitstopMin = 0.008f;
    /// <summary>
    /// The initializer allocates a fresh ten-entry array whose values ascend from 5 to 20; ten is
    /// also maxAttackLevel's default.
    /// </summary>
    public int[] gravWellMaxTargets = new int[] { 5, 6, 7, 8, 10, 12, 14, 16, 18, 20 };
    /// <summary>
    /// Formation spacing is 1.5.
    /// </summary>
    public float gravWellFormationSpacing = 1.5f;

    [Header("Bow Arrow Cap")]
    public int bowMaxArrows = 5;
    public int bowArrowCapLevel = 5;
    public float bowArrowDelayMax = 1.0f;
    public float bowArrowDelayMin = 0.5f;
    /// <summary>
    /// Explosion radius starts at 3.0 with 0.3 per level; knockback starts at 2.0 with 0.25 per
    /// level, and stun is 0.3.
    /// </summary>
    public float bowExplosionRadiusBase = 3.0f;
    public float bowExplosionRadiusPerLevel = 0.3f;
    public float bowKnockbackBase = 2.0f;
    public float bowKnockbackPerLevel = 0.25f;
    public float bowKnockbackStun = 0.3f;

    [Header("Splitter River Horde")]
    public float splitterKingScale = 2.0f;
    public float splitterKingHPMult = 3.0f;
    public float splitterKingSpeedMult = 0.8f;
    public float splitterKingDmgMult = 1.5f;

    /// <summary>
    /// Medium splitters keep HP and speed at 1 and gain 0.02 speed per wave.
    /// </summary>
    public float splitterMediumScale = 1.2f;
    public float splitterMediumHPMult = 1.0f;
    public float splitterMediumSpeedMult = 1.0f;
    public float splitterMediumSpeedBonusPerWave = 0.02f;
    public float splitterMediumDmgMult = 0.8f;

    /// <summary>
    /// Small splitters are much smaller (0.2), with half HP, 1.2 speed, 0.03 speed per wave and
    /// half damage.
    /// </summary>
    public float splitterSmallScale = 0.2f;
    public float splitterSmallHPMult = 0.5f;
    public float splitterSmallSpeedMult = 1.2f;
    public float splitterSmallSpeedBonusPerWave = 0.03f;
    public float splitterSmallDmgMult = 0.5f;

    /// <summary>
    /// Splitting takes 0.6, and children spawn 1.5 out.
    /// </summary>
    public float splitterSplitDuration = 0.6f;
    public float splitterChildSpawnOffset = 1.5f;

    [Header("World Health Bars")]
    public float worldBarFillSmoothing = 3f;
    public float worldBarGhostTrailSpeedFraction = 0.5f;
    /// <summary>
    /// The damage flash lasts 0.28 with a scale amount of 0.22 and a colour blend of 0.75.
    /// </summary>
    public float worldBarDamageFlashDuration = 0.28f;
    public float worldBarDamageFlashScaleAmount = 0.22f;
    public float worldBarDamageFlashColorBlend = 0.75f;

    [Header("First Contact Decisive Swings")]
    public int mobBarMaxCount = 128;
    public float mobBarWidthFraction = 0.8f;
    public float mobBarMinWidth = 0.6f;
    public float mobBarMaxWidth = 2f;
    [Tooltip("Dedicated overlay attack mark drawn above minion heads. This is separate from the autobattle pip budget.")]
    public float mobBarHeightFraction = 0.18f;
    /// <summary>
    /// Head gap 0.35, fill smoothing 6 (twice the world bar's 3) and ghost speed fraction 0.35.
    /// </summary>
    public float mobBarHeadGap = 0.35f;
    public float mobBarFillSmoothing = 6f;
    public float mobBarGhostSpeedFraction = 0.35f;
    /// <summary>
    /// Mob bar flash 0.22 with scale 0.35 and whitening 0.85.
    /// </summary>
    public float mobBarFlashDuration = 0.22f;
    public float mobBarFlashScaleAmount = 0.35f;
    public float mobBarFlashWhiten = 0.85f;
    /// <summary>
    /// Both bar colours are constructed per field initializer; the back colour uses alpha 0.85, and
    /// the number gap is 0.05.
    /// </summary>
    public Color mobBarFillColor = new Color(0.9f, 0.16f, 0.14f, 1f);
    public Color mobBarBackColor = new Color(0.05f, 0.05f, 0.08f, 0.85f);
    public float mobBarNumberGap = 0.05f;

    /// <summary>
    /// attackHitboxChestHeight defaults to 1.6, an absolute height value, and it is the last field
    /// in the class.
    /// </summary>
    [Header("Attack Hitbox Chest Placement")]
    [Tooltip("Weapon hitboxes are centered at this absolute world height — always chest level regardless of enemy or player scale.")]
    public float attackHitboxChestHeight = 1.6f;

}
