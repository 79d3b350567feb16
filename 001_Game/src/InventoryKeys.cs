// Translation layer between the in-engine ShopItemType / QuestSampleType enums and the
// lowercase snake_case `item` strings stored in Supabase.
public static class InventoryKeys
{
    /// <summary>
    /// Maps each ShopItemType to its server item string. Any type without a case, such as Empty,
    /// yields null, and InventoryManager's MoveLocal then skips the server move while still
    /// applying the local change.
    /// </summary>
    public static string ToServerKey(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.HealthPotion: return "health_potion";
            case ShopItemType.HiPotion: return "hi_potion";
            case ShopItemType.SuperPotion: return "super_potion";
            case ShopItemType.StatGem: return "stat_gem";
            // The enum member and the server string differ here, so FromServerKey's "mana_magnet"
            // case must remain the exact inverse or a round trip breaks.
            case ShopItemType.ManasMagnet: return "mana_magnet";
            case ShopItemType.PureWater: return "pure_water";
            case ShopItemType.Pickaxe: return "pickaxe";
            case ShopItemType.Orby: return "orby";
            case ShopItemType.Sprout: return "sprout";
            case ShopItemType.StarterBag: return "starter_bag";
            case ShopItemType.BagTier2: return "bag_tier_2";
            case ShopItemType.BagTier3: return "bag_tier_3";
            case ShopItemType.BagTier4: return "bag_tier_4";
            default: return null;
        }
    }

    /// <summary>
    /// Inverse of ToServerKey. Null, empty or unrecognised strings all collapse to Empty, so
    /// SyncFromServerRows drops such rows instead of failing.
    /// </summary>
    public static ShopItemType FromServerKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return ShopItemType.Empty;
        // Matching is ordinal and case-sensitive, so "Health_Potion" falls through to the default
        // and becomes Empty.
        switch (key)
        {
            case "health_potion": return ShopItemType.HealthPotion;
            case "hi_potion": return ShopItemType.HiPotion;
            case "super_potion": return ShopItemType.SuperPotion;
            case "stat_gem": return ShopItemType.StatGem;
            case "mana_magnet": return ShopItemType.ManasMagnet;
            case "pure_water": return ShopItemType.PureWater;
            case "pickaxe": return ShopItemType.Pickaxe;
            case "orby": return ShopItemType.Orby;
            case "sprout": return ShopItemType.Sprout;
            case "starter_bag": return ShopItemType.StarterBag;
            case "bag_tier_2": return ShopItemType.BagTier2;
            case "bag_tier_3": return ShopItemType.BagTier3;
            case "bag_tier_4": return ShopItemType.BagTier4;
            default: return ShopItemType.Empty;
        }
    }

    /// <summary>
    /// Quest samples follow the same contract: None or any unmapped value gives null.
    /// </summary>
    public static string ToServerKey(QuestSampleType type)
    {
        switch (type)
        {
            case QuestSampleType.SlimeSample: return "slime_sample";
            case QuestSampleType.SplitterSample: return "splitter_sample";
            case QuestSampleType.SporekinSample: return "sporekin_sample";
            case QuestSampleType.BossSlimeSample: return "boss_slime_sample";
            case QuestSampleType.DragonScale: return "dragon_scale";
            default: return null;
        }
    }

    /// <summary>
    /// Returns None for null, empty or unknown keys, in the same way FromServerKey uses Empty as
    /// its "no item" value.
    /// </summary>
    public static QuestSampleType QuestSampleFromServerKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return QuestSampleType.None;
        switch (key)
        {
            case "slime_sample": return QuestSampleType.SlimeSample;
            case "splitter_sample": return QuestSampleType.SplitterSample;
            case "sporekin_sample": return QuestSampleType.SporekinSample;
            case "boss_slime_sample": return QuestSampleType.BossSlimeSample;
            case "dragon_scale": return QuestSampleType.DragonScale;
            default: return QuestSampleType.None;
        }
    }

    // Display strings: long form and short form (used in tight slots / slot labels).
    public static string ToQuestSampleDisplayName(QuestSampleType type)
    {
        switch (type)
        {
            case QuestSampleType.SlimeSample: return "Slime Sample";
            case QuestSampleType.SplitterSample: return "Splitter Sample";
            // The display name does not have to echo the enum member; this one reads "Sporekin
            // Cap".
            case QuestSampleType.SporekinSample: return "Sporekin Cap";
            case QuestSampleType.BossSlimeSample: return "Boss Slime Sample";
            case QuestSampleType.DragonScale: return "Dragon Scale";
            // None and unmapped values give an empty string, so callers can render the result
            // without a null check.
            default: return "";
        }
    }

    /// <summary>
    /// Labels are uppercase and at most six characters, e.g. "DRAGON". Unmapped values again return
    /// an empty string.
    /// </summary>
    public static string ToQuestSampleShortLabel(QuestSampleType type)
    {
        switch (type)
        {
            case QuestSampleType.SlimeSample: return "SLIME";
            case QuestSampleType.SplitterSample: return "SPLIT";
            case QuestSampleType.SporekinSample: return "SPORE";
            case QuestSampleType.BossSlimeSample: return "BOSS";
            case QuestSampleType.DragonScale: return "DRAGON";
            default: return "";
        }
    }
}
