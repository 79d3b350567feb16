using UnityEngine;

/// <summary>Cached lookup for enemy TargetSelector and similar systems.</summary>
public static class PlayerLocator
{
    private static Transform cached;

    public static Transform Get()
    {
        // Found by the "Player" tag and kept until the object is destroyed. A failed lookup is
        // retried on the next call.
        if (cached == null)
        {
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p != null)
                cached = p.transform;
        }
        return cached;
    }
}
