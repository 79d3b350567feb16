/// <summary>
/// Eleven perk kinds; QuickStone is the zero default.
/// </summary>
public enum PerkType
{
    QuickStone, GravityStone, OmniStone, EarthStone,
    VitalityStone, VacuumStone, TheDove, GoldenManaPouch, ShadeStep,
    StunStone, SurgeStone
}
