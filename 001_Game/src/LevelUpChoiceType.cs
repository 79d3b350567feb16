/// <summary>
/// Kinds of level-up choice; EquipNew is the default value zero.
/// </summary>
public enum LevelUpChoiceType
{
    EquipNew,
    LevelUpExisting,
    Skip,
    SwapWeapon
}
