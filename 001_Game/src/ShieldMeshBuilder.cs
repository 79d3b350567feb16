/*
 * Turns a sprite's alpha channel into a thick 3D mesh. The texture overload reads the pixels and
 * passes them to the raw-pixel overload. That overload checks a static string-keyed cache; on a
 * miss it traces an outline by casting rays from the opaque-pixel centroid, then extrudes the
 * outline into front, back and rim submeshes. The cache is shared static state that the class
 * never empties, and a hit returns the same mesh instance. The fit vector gives the outline box's
 * centre and size as fractions of the texture.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ShieldMeshBuilder
{
    /// <summary>
    /// Submesh indices passed to SetTriangles; a renderer's material array pairs with them by
    /// index.
    /// </summary>
    public const int SubFront = 0;
    public const int SubBack  = 1;
    public const int SubRim   = 2;

    private static readonly Dictionary<string, (Mesh mesh, Vector4 fit)> cache =
        new Dictionary<string, (Mesh, Vector4)>();

    /// <summary>
    /// Build an extruded rim from a source sprite texture.
    /// </summary>
    /// <param name="frontReadable">
    /// A Texture2D with Read/Write enabled. Returns null if the texture is
    /// null or its pixels cannot be read.
    /// </param>
    public static Mesh Build(
        Texture2D  frontReadable,
        string     cacheKey,
        float      thickness = 0.09f,
        int        rays      = 128
    )
    {
        // GetPixels32 throws when the texture is not marked readable, hence the catch.
        if (frontReadable == null) return null;
        int w = frontReadable.width, h = frontReadable.height;
        Color32[] px;
        try { px = frontReadable.GetPixels32(); }
        catch (System.Exception) { return null; }   // unreadable texture
        // The fit vector is computed but discarded on this path.
        return Build(px, w, h, cacheKey, thickness, rays, out Vector4 _);
    }

    /// <summary>Overload for callers that already have raw pixels in hand.</summary>
    public static Mesh Build(
        Color32[] px, int texW, int texH,
        string cacheKey, float thickness, int rays, out Vector4 fit)
    {
        // Assigned first so every early return still hands back a centred, full-texture fit.
        fit = new Vector4(0.5f, 0.5f, 1f, 1f);
        // For example, a 64x32 texture needs exactly 2048 pixels.
        if (px == null || px.Length != texW * texH) return null;
        // Keys ignore thickness and rays, so a repeat key returns the first mesh built. A
        // destroyed Unity mesh compares equal to null, so that case falls through to a rebuild.
        if (!string.IsNullOrEmpty(cacheKey) && cache.TryGetValue(cacheKey, out var hit)
            && hit.mesh != null) { fit = hit.fit; return hit.mesh; }

        Vector2[] outline = TraceOutline(px, texW, texH, rays);
        if (outline == null || outline.Length < 3) return null;

        Mesh m = Extrude(outline, texW, texH, thickness, out fit);
        if (!string.IsNullOrEmpty(cacheKey)) cache[cacheKey] = (m, fit);
        return m;
    }

    // -------- Outline tracing --------
    private static Vector2[] TraceOutline(Color32[] px, int w, int h, int rays)
    {
        // Pixels with alpha 40 or more out of 255 count as solid; anything off the texture counts
        // as empty.
        bool Opaque(int x, int y) =>
            x >= 0 && x < w && y >= 0 && y < h && px[y * w + x].a >= 40;

        double accX = 0, accY = 0; long count = 0;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            if (px[y * w + x].a >= 40) { accX += x; accY += y; count++; }
        if (count == 0) return null;
        float cx = (float)(accX / count), cy = (float)(accY / count);
        // The diagonal is the longest distance any ray can travel inside the texture.
        float maxR = Mathf.Sqrt(w * w + h * h);

        var pts = new List<Vector2>(rays);
        for (int i = 0; i < rays; i++)
        {
            // Rays are spaced evenly; 128 rays are about 2.81 degrees apart.
            float t = (2f * Mathf.PI) * i / rays;
            float dx = Mathf.Cos(t), dy = Mathf.Sin(t);
            Vector2 last = new Vector2(cx, cy);
            bool foundBoundary = false;
            // Steps are 0.75 px. The last opaque sample is kept, so each ray records its farthest
            // solid pixel and skips interior holes.
            for (float r = 0f; r <= maxR; r += 0.75f)
            {
                int sx = Mathf.RoundToInt(cx + dx * r);
                int sy = Mathf.RoundToInt(cy + dy * r);
                if (sx < 0 || sx >= w || sy < 0 || sy >= h) break;
                if (Opaque(sx, sy)) { last = new Vector2(sx, sy); foundBoundary = true; }
            }
            // A ray with no opaque hit adds no point, so the outline can have fewer than rays
            // points.
            if (foundBoundary) pts.Add(last);
        }
        return pts.Count < 3 ? null : pts.ToArray();
    }

    // -------- Mesh construction (with per-face topology) --------
    private static Mesh Extrude(Vector2[] outlinePx, int texW, int texH, float thickness, out Vector4 fit)
    {
        int N = outlinePx.Length;

        float minX = float.MaxValue, minY = float.MaxValue,
              maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < N; i++)
        {
            minX = Mathf.Min(minX, outlinePx[i].x); maxX = Mathf.Max(maxX, outlinePx[i].x);
            minY = Mathf.Min(minY, outlinePx[i].y); maxY = Mathf.Max(maxY, outlinePx[i].y);
        }
        // The clamp to 1 prevents division by zero on a flat outline.
        float bboxH = Mathf.Max(1f, maxY - minY);
        float bboxW = Mathf.Max(1f, maxX - minX);
        float ccx = (minX + maxX) * 0.5f, ccy = (minY + maxY) * 0.5f;

        // Both axes divide by box height, which keeps the aspect ratio: a 100x50 px box spans 2 by
        // 1 units. The third argument becomes z.
        Vector3 LocalPos(float px, float py, float cy)
            => new Vector3((px - ccx) / bboxH, (py - ccy) / bboxH, cy);
        Vector2 UvFront(float px, float py) => new Vector2(px / texW, py / texH);
        // Mirrors U across the texture for the back face.
        Vector2 UvBack (float px, float py) => new Vector2(1f - px / texW, py / texH);

        // Packs centre x, centre y, height and width, each as a fraction of the texture.
        fit = new Vector4(ccx / texW, ccy / texH, bboxH / texH, bboxW / texW);
        float halfT = thickness * 0.5f;

        var verts = new List<Vector3>();
        var uvs   = new List<Vector2>();
        var frontTris = new List<int>();
        var backTris  = new List<int>();
        var rimTris   = new List<int>();

        // --- front cap ring ---
        int frontStart = verts.Count;
        verts.Add(LocalPos(ccx, ccy, +halfT));
        uvs.Add(UvFront(ccx, ccy));
        int frontRingStart = verts.Count;
        for (int i = 0; i < N; i++)
        {
            verts.Add(LocalPos(outlinePx[i].x, outlinePx[i].y, +halfT));
            uvs.Add(UvFront(outlinePx[i].x, outlinePx[i].y));
        }
        // Fan triangles from the centre vertex; the modulo wraps the last edge back to the first
        // ring vertex.
        for (int i = 0; i < N; i++)
        {
            int a = frontRingStart + i, b = frontRingStart + (i + 1) % N;
            frontTris.Add(frontStart); frontTris.Add(a); frontTris.Add(b);
        }

        // --- back cap ring ---
        int backStart = verts.Count;
        verts.Add(LocalPos(ccx, ccy, -halfT));
        uvs.Add(UvBack(ccx, ccy));
        int backRingStart = verts.Count;
        for (int i = 0; i < N; i++)
        {
            verts.Add(LocalPos(outlinePx[i].x, outlinePx[i].y, -halfT));
            uvs.Add(UvBack(outlinePx[i].x, outlinePx[i].y));
        }
        for (int i = 0; i < N; i++)
        {
            int a = backRingStart + i, b = backRingStart + (i + 1) % N;
            // Reversed winding makes the back cap face the opposite way.
            backTris.Add(backStart); backTris.Add(b); backTris.Add(a);
        }

        // --- rim ---
        for (int i = 0; i < N; i++)
        {
            int fa = frontRingStart + i, fb = frontRingStart + (i + 1) % N;
            int ba = backRingStart + i,  bb = backRingStart + (i + 1) % N;
            rimTris.Add(fa); rimTris.Add(fb); rimTris.Add(bb);
            rimTris.Add(fa); rimTris.Add(bb); rimTris.Add(ba);
        }

        var m = new Mesh { name = "ShieldExtruded" };
        m.SetVertices(verts);
        m.SetUVs(0, uvs);
        // The submesh count must be set before triangles are assigned to indices 1 and 2.
        m.subMeshCount = 3;
        m.SetTriangles(frontTris, SubFront);
        m.SetTriangles(backTris,  SubBack);
        m.SetTriangles(rimTris,   SubRim);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
