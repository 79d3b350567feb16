/// <summary>
/// Outcomes of a pickup attempt; AddedToBag is the default value zero.
/// </summary>
public enum PickupResult { AddedToBag, AddedToInventory, AutoSold, Failed }
