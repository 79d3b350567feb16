using UnityEngine;

/// <summary>
/// Model-based anchors for player-attached visuals (wisken halo, tag, mastery ring, shields, VFX).
/// Uses SkinnedMeshRenderer world bounds so heights match hats and all loaded meshes.
/// </summary>
public static class PlayerModelAnchors
{
    private const float FallbackHeight = 1.8f;

    /// <summary>
    /// World-space bounds of visible player meshes (combined).
    /// Returns false if no mesh renderers are found.
    /// </summary>
    public static bool TryGetBounds(Transform player, out Bounds worldBounds)
    {
        worldBounds = default;
        if (player == null) return false;

        // The search includes inactive children, so hidden meshes still count toward the bounds.
        var renderers = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        bool found = false;
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            if (!found)
            {
                // The first valid renderer seeds the bounds. Encapsulating into default bounds
                // would pull in the world origin.
                worldBounds = renderers[i].bounds;
                found = true;
            }
            else
            {
                worldBounds.Encapsulate(renderers[i].bounds);
            }
        }
        return found;
    }

    /// <summary>Total vertical extent in world units (top of head to feet).</summary>
    public static float Height(Transform player)
    {
        // Without meshes, a fixed height of 1.8 units is assumed.
        if (!TryGetBounds(player, out Bounds b))
            return FallbackHeight;
        return b.size.y;
    }

    /// <summary>Floor contact (feet / ground), centered on player XZ.</summary>
    public static Vector3 Feet(Transform player)
    {
        if (player == null) return Vector3.zero;
        // X and Z always come from the transform; only the height comes from the mesh bounds.
        float y = TryGetBounds(player, out Bounds b) ? b.min.y : player.position.y;
        var p = player.position;
        return new Vector3(p.x, y, p.z);
    }

    /// <summary>Middle of the player bounds, centered on player XZ.</summary>
    public static Vector3 HalfHeight(Transform player)
    {
        if (player == null) return Vector3.zero;
        float y;
        if (TryGetBounds(player, out Bounds b))
            y = b.min.y + b.size.y * 0.5f;
        else
            y = player.position.y + FallbackHeight * 0.5f;
        var p = player.position;
        return new Vector3(p.x, y, p.z);
    }

    /// <summary>Upper body band — top 25% of bounds above feet.</summary>
    public static Vector3 QuarterFromTop(Transform player)
    {
        if (player == null) return Vector3.zero;
        float y;
        if (TryGetBounds(player, out Bounds b))
            y = b.max.y - b.size.y * 0.25f;
        else
            y = player.position.y + FallbackHeight * 0.75f;
        var p = player.position;
        return new Vector3(p.x, y, p.z);
    }

    /// <summary>Quarter-from-top band, shifted along player forward (combat / mana sway).</summary>
    public static Vector3 Front(Transform player, float frontDistance)
    {
        if (player == null) return Vector3.zero;
        return QuarterFromTop(player) + player.forward * frontDistance;
    }
}
