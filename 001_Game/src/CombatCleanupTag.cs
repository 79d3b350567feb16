using UnityEngine;

/// <summary>
/// Marks transient combat debris (telegraphs, beams, attack visuals). GameManager destroys every
/// tagged object when a run is cleaned up, including the boss-extract cleanup.
/// </summary>
public class CombatCleanupTag : MonoBehaviour
{
}
