/// <summary>
/// Sound effect cues, grouped by comments into combat, progression, UI, enemy, system, quest and
/// round-end sections; PunchHit is value zero, and because values follow declaration order,
/// inserting a member shifts the number of every later one.
/// </summary>
public enum SFXType
{
    // Combat
    PunchHit,
    SwordHit,
    HeavyHit,
    SlamHit,
    AxeSweep,
    LightHit,
    FireHit,
    WaterHit,
    StoneHit,
    WindHit,
    LightningHit,
    AbilityHit,
    GravityTick,
    WoodHit,
    BoxHit,
    SlimeHop,
    UIHover,
    UIDecline,
    UseItem,
    LaserStart,
    LaserTick,

    // Progression
    LevelUp,
    StatLevelUp,
    XPPickup,
    CorePickup,
    Merge,

    // UI
    UIClick,
    UIConfirm,
    UIError,
    Equip,

    // Enemy
    EnemyDeath,
    BeamFire,
    BossPhase,
    BossDeath,
    SplitterSplit,
    CrystalCoreConvert,

    // System
    ExtractSting,
    DeathSting,
    PlayerHurt,
    PlayerDeath,
    Heal,

    // Quest
    QuestAccept,
    QuestTurnIn,
    GravityCrush,
    // Round end: extraction and death stings
    RoundWhammy,
    RoundDip,
}
