using UnityEngine;

/// <summary>
/// Contract lifecycle states; Active must stay first as the default value.
/// </summary>
public enum ContractState
{
    Active,    // in inventory, live, can be extracted
    Complete,  // reached destination; awaiting cashout at vendor
}
