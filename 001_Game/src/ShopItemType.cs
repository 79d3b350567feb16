// ShopCatalog.cs — Central definition of all items sold/acquired via PotionShop.

using UnityEngine;

/// <summary>
/// Shop and inventory item kinds, with bag tiers as separate entries.
/// </summary>
public enum ShopItemType
{
    HealthPotion,
    HiPotion,
    SuperPotion,
    StatGem,
    ManasMagnet,
    PureWater,
    Pickaxe,
    Orby,
    Sprout,
    StarterBag,
    BagTier2,
    BagTier3,
    BagTier4,
    /// <summary>
    /// Empty is last, so it is not the zero default.
    /// </summary>
    Empty,              // placeholder for 'no item selected'
}
