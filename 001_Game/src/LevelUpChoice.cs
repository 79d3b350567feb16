using UnityEngine;

/// <summary>
/// Serializable card data for one level-up option, including before and after stats.
/// </summary>
[System.Serializable]
public struct LevelUpChoice
{
    public LevelUpChoiceType choiceType;
    public AttackType attackType;
    public PerkType perkType;
    public int slotIndex;
    /// <summary>
    /// These flags run alongside choiceType and should agree with it.
    /// </summary>
    public bool isPerk;
    public bool isWeaponSwap;
    public string displayName;
    public string description;
    public string statsPreview;
    public Color color;

    // Before/after stat data for preview display
    public float dmgBefore, dmgAfter;
    /// <summary>
    /// The after values are named without a suffix: cooldown and range.
    /// </summary>
    public float cooldownBefore, cooldown;
    public float rangeBefore, range;

    // statTag      = uppercase label ("DAMAGE" / "TICKS" / "RANGE" / "UTILITY")
    // mechanicsText = a single short string describing the card's effects
    public string statTag;
    public string mechanicsText;
}
