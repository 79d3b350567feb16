/// <summary>
/// Eight character stats; STR is the zero default.
/// </summary>
public enum StatType { STR, VIT, SPD, DEX, INT, DEF, EVA, FAVOR }
