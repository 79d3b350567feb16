/// <summary>
/// Ranks ascend from None to SS, so integer comparison follows this order.
/// </summary>
public enum LicenseRank { None, G, F, E, D, C, B, A, S, SS }
