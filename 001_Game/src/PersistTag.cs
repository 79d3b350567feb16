using UnityEngine;

/// <summary>
/// Marks an object that GameManager's world cleanup must never destroy or return to a pool.
/// </summary>
public class PersistTag : MonoBehaviour
{
}
