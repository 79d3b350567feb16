/*
 * Builds and caches translucent glow materials and hands out pooled lightning bolts drawn with a
 * LineRenderer. MakeGlowMat keys each material by its colour bytes and blend mode, so equal
 * requests share one material; ApplyGlow and Lightning both draw from that cache. Lightning reuses
 * a bolt from the pool or builds a new one, then Jitter lays out its zig-zag points; ReJitter
 * redraws an existing bolt, and ReleaseBolt hides it and returns it to the pool for the next
 * Lightning call.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared visual toolkit for elemental effects: cached transparent/additive glow
/// materials and a pooled, jittered lightning bolt. Prefers the URP Unlit shader and
/// falls back to Sprites/Default.
///
/// Primitives used: Material + LineRenderer.
/// </summary>
public static class ElementalVFX
{
    /// <summary>
    /// Converting a Color to Color32 rounds each channel to a byte, so colours that differ by less
    /// than one byte step map to the same cached material.
    /// </summary>
    static readonly Dictionary<long, Material> glowMatCache = new Dictionary<long, Material>(16);
    static readonly List<GameObject> boltPool = new List<GameObject>(16);

    /// <summary>URP Unlit tint material (translucent/additive for glow passes).</summary>
    public static Material MakeGlowMat(Color color, bool additive = true)
    {
        Color32 c = color;
        // Each channel takes its own 8-bit field (r at bit 33, g at 25, b at 17, a at 9) and bit 0
        // holds the blend mode, so no two inputs collide; opaque red additive gives 255<<33 |
        // 255<<9 | 1.
        long key = ((long)c.r << 33) | ((long)c.g << 25) | ((long)c.b << 17) | ((long)c.a << 9)
                 | (additive ? 1L : 0L);
        Material cached;
        // The null check also catches a cached material that Unity has since destroyed; such an
        // entry is rebuilt and overwritten below.
        if (glowMatCache.TryGetValue(key, out cached) && cached != null)
            return cached;

        Shader s = Shader.Find("Universal Render Pipeline/Unlit");
        if (s == null) s = Shader.Find("Sprites/Default");
        Material m = new Material(s);
        // URP Unlit reads its tint from _BaseColor, while the Sprites/Default fallback uses the
        // main colour set on the next line, so both are written.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        m.color = color;
        m.SetFloat("_Surface", 1f); // transparent
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // Additive mode (One) brightens whatever is behind the glow; otherwise OneMinusSrcAlpha
        // gives ordinary alpha blending.
        m.SetInt("_DstBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One
                                       : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.SetOverrideTag("RenderType", "Transparent");
        // Queue 3000 is Unity's Transparent queue, so glows draw after opaque geometry and, with
        // ZWrite off, never hide it.
        m.renderQueue = 3000;
        glowMatCache[key] = m;
        return m;
    }

    /// <summary>Apply a cached glow material to a renderer.</summary>
    public static void ApplyGlow(Renderer r, Color color, bool additive = true)
    {
        if (r != null)
            r.material = MakeGlowMat(color, additive);
    }

    // ---- Lightning bolt -----------------------------------------------------

    /// <summary>Spawn a jittered bolt from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static GameObject Lightning(Vector3 from, Vector3 to, Color color,
                                       float width, int segments = 9)
    {
        GameObject go = null;
        LineRenderer lr = null;
        while (boltPool.Count > 0)
        {
            // Pops from the end of the pool; entries destroyed while pooled are dropped and the
            // loop tries the next one.
            GameObject cand = boltPool[boltPool.Count - 1];
            boltPool.RemoveAt(boltPool.Count - 1);
            if (cand != null) { go = cand; lr = cand.GetComponent<LineRenderer>(); break; }
        }
        if (go == null)
        {
            go = new GameObject("LightningBolt");
            // Tagged for combat cleanup.
            go.AddComponent<CombatCleanupTag>();
            lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        lr.widthMultiplier = width;
        // The material comes from the shared cache, so every bolt of the same colour uses one
        // material instance.
        lr.sharedMaterial = MakeGlowMat(color, true);
        lr.startColor = color;
        lr.endColor = color;
        Jitter(lr, from, to, width, segments);
        // Pooled bolts were deactivated by ReleaseBolt, so activation is needed whether the bolt
        // is new or reused.
        go.SetActive(true);
        return go;
    }

    /// <summary>Return a bolt to the pool for reuse.</summary>
    public static void ReleaseBolt(GameObject bolt)
    {
        if (bolt == null) return;
        bolt.SetActive(false);
        boltPool.Add(bolt);
    }

    /// <summary>Re-jitter an existing bolt in place.</summary>
    public static void ReJitter(GameObject bolt, Vector3 from, Vector3 to, float width,
                                int segments = 9)
    {
        if (bolt == null) return;
        LineRenderer lr = bolt.GetComponent<LineRenderer>();
        if (lr == null) return;
        lr.widthMultiplier = width;
        // Colour and material stay as Lightning set them; only the width and the point positions
        // change.
        Jitter(lr, from, to, width, segments);
    }

    static void Jitter(LineRenderer lr, Vector3 from, Vector3 to, float width, int segments)
    {
        // If from equals to, d is zero, both axes come out zero and every point lands on from.
        Vector3 d = (to - from).normalized;
        Vector3 axis = Vector3.Cross(d, Vector3.up);
        // When the bolt runs nearly vertical, the cross product with up is too short to use, so
        // the right axis gives the perpendicular instead.
        if (axis.sqrMagnitude < 0.01f) axis = Vector3.Cross(d, Vector3.right);
        axis.Normalize();
        Vector3 axis2 = Vector3.Cross(d, axis).normalized;

        // With the default 9 segments there are 10 points; the two ends stay pinned and only the 8
        // inner points are offset.
        lr.positionCount = segments + 1;
        // Offsets reach up to four widths along each of the two perpendicular axes, so a width of
        // 0.1 allows up to ±0.4 on each axis.
        float amp = width * 4f;
        for (int i = 0; i <= segments; i++)
        {
            float t = (float)i / segments;
            Vector3 p = Vector3.Lerp(from, to, t);
            if (i != 0 && i != segments)
                p += axis * Random.Range(-amp, amp) + axis2 * Random.Range(-amp, amp);
            lr.SetPosition(i, p);
        }
    }
}
