/// <summary>
/// Attack kinds, with None first so a default AttackType means none.
/// </summary>
public enum AttackType
{
    None, Punch, Fire, Water, Earth, Wind, Lightning, Light,
    Shadow, Healing, Gravity, Boomerang, SwordShield, Lance, TwoHandedAxe, Hammer, BowArrow
}
