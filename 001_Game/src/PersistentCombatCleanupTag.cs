using UnityEngine;

/// <summary>
/// Marks combat objects that outlive the boss-extract cleanup and are destroyed only by a full
/// world wipe.
/// </summary>
public class PersistentCombatCleanupTag : MonoBehaviour
{
}
