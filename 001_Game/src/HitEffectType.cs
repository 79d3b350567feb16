/// <summary>
/// Hit and spawn visual effect kinds; an unset HitEffectType field defaults to Basic.
/// </summary>
public enum HitEffectType
{
    Basic,
    Heavy,
    Massive,
    Fire,
    Ice,
    Lightning,
    Magic,
    Shadow,
    GroundSlam,
    FireExplosion,
    EnemyDeath,
    SwordSlash,
    Electrified,
    MagicAura,
    HealLeaves,
    SpawnPoof,
    SpawnSpiral,
}
