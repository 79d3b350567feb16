/*
 * Keeps static caches, filled on first use, of the drop meshes and one shared drop material, plus
 * stateless functions that map a drop stage and the current time to emission, motion, jitter and
 * flash multipliers. Each mesh getter builds its mesh on the first call and returns that same
 * instance afterwards, and the generated shapes pass through Finalize for normals and bounds. The
 * stage functions read GameBalanceConfig.Instance on every call. They fall back to neutral values
 * (1 for multipliers, 0 for jitter) when it is absent or the stage is not handled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds and caches the meshes and shared material used for drops, and computes their stage-based emission, motion, jitter and flash values.
/// </summary>
public static class DropMeshHelper
{
    private static Mesh cachedOctahedron;
    private static Mesh cachedIcosahedron;
    private static Mesh cachedStellatedIco;
    private static Mesh cachedBuiltinSphere;
    private static Material cachedDropShineMaterial;

    /// <summary>Shared glowing material for every randomizable drop mesh.</summary>
    public static Material GetSharedDropShineMaterial()
    {
        // One material instance is shared by all callers, so changing it changes every drop that
        // uses it.
        if (cachedDropShineMaterial != null) return cachedDropShineMaterial;

        Shader shader = Shader.Find("EDGE/DropShine");
        // Falls back to the URP Lit shader when the custom drop shader is not found.
        if (shader == null)
            shader = Shader.Find("Universal Render Pipeline/Lit");

        cachedDropShineMaterial = new Material(shader)
        {
            name = "EDGE_DropShine_Shared"
        };

        // Instancing lets many drops with this material batch; the following properties set
        // opaque, depth-writing, geometry-queue rendering.
        cachedDropShineMaterial.enableInstancing = true;
        cachedDropShineMaterial.SetFloat("_Surface", 0f);
        cachedDropShineMaterial.SetOverrideTag("RenderType", "Opaque");
        cachedDropShineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        cachedDropShineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        cachedDropShineMaterial.SetInt("_ZWrite", 1);
        cachedDropShineMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
        return cachedDropShineMaterial;
    }

    public static Mesh GetOctahedron()
    {
        if (cachedOctahedron == null)
            cachedOctahedron = BuildOctahedron();
        return cachedOctahedron;
    }

    public static Mesh GetIcosahedron()
    {
        if (cachedIcosahedron == null)
            cachedIcosahedron = BuildIcosahedron();
        return cachedIcosahedron;
    }

    public static Mesh GetStellatedIcosahedron()
    {
        if (cachedStellatedIco == null)
            cachedStellatedIco = BuildStellatedIcosahedron();
        return cachedStellatedIco;
    }

    public static Mesh GetBuiltinSphere()
    {
        if (cachedBuiltinSphere != null) return cachedBuiltinSphere;

        // The sphere mesh is taken from a throwaway primitive; destroying the object leaves the
        // built-in mesh asset it referenced intact.
        GameObject sphere = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        cachedBuiltinSphere = sphere.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.Destroy(sphere);
        return cachedBuiltinSphere;
    }

    /// <summary>
    /// Stages 1, 2 and 3 map to the dim, medium and bright settings; any other stage or a missing
    /// config gives 1.
    /// </summary>
    public static float GetStageEmission(int stage)
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null) return 1f;

        switch (stage)
        {
            case 1: return config.dropStageDimEmission;
            case 2: return config.dropStageMediumEmission;
            case 3: return config.dropStageBrightEmission;
            default: return 1f;
        }
    }

    public static float GetStageMotion(int stage)
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null) return 1f;

        switch (stage)
        {
            case 1: return config.dropStageDimMotion;
            case 2: return config.dropStageMediumMotion;
            case 3: return config.dropStageBrightMotion;
            default: return 1f;
        }
    }

    /// <summary>
    /// Stage 1 gets the full jitter and stage 2 gets 40% of it, e.g. 0.2 becomes 0.08; stage 3 and
    /// others do not jitter.
    /// </summary>
    public static float GetStageJitterAmplitude(int stage)
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null) return 0f;

        switch (stage)
        {
            case 1: return config.dropStageDimJitter;
            case 2: return config.dropStageDimJitter * 0.4f;
            default: return 0f;
        }
    }

    public static Vector3 GetStageJitterOffset(int stage, int seedId)
    {
        float amplitude = GetStageJitterAmplitude(stage);
        if (amplitude <= 0f) return Vector3.zero;

        // The low 8 bits of the id give a noise offset from 0 to 25.5, so drops with different ids
        // drift out of step.
        float seed = ((float)(seedId & 0xFF)) * 0.1f;
        float t = Time.time * 2f;
        // Perlin output of about 0..1 is recentered to roughly -amplitude..amplitude, e.g. 0.75
        // with amplitude 0.2 gives 0.1; x and z sample different noise axes so they move
        // independently.
        float ox = (Mathf.PerlinNoise(t + seed, 0f) - 0.5f) * 2f * amplitude;
        float oz = (Mathf.PerlinNoise(0f, t + seed) - 0.5f) * 2f * amplitude;
        return new Vector3(ox, 0f, oz);
    }

    public static float GetStageFlashMultiplier(int stage, float referenceTime)
    {
        if (stage != 3) return 1f;

        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null) return 1f;

        // The interval is floored at 0.1 to keep the modulo away from zero.
        float interval = Mathf.Max(0.1f, config.dropStageFlashInterval);
        float duration = config.dropStageFlashDuration;
        float peak = config.dropStageFlashPeakEmission;

        // The phase restarts every interval from referenceTime, and only the first duration
        // seconds flash on a half sine to peak and back, e.g. interval 2, duration 0.4 and phase
        // 0.2 give t 0.5 and the full peak.
        float phase = (Time.time - referenceTime) % interval;
        if (phase >= duration) return 1f;

        float t = phase / duration;
        return Mathf.Lerp(1f, peak, Mathf.Sin(t * Mathf.PI));
    }

    public static float GetMaxMultFlashMultiplier(int concentrationLevel, int maxLevel)
    {
        // Only drops at or above maxLevel pulse; the sine is remapped to 0..1 and swings between
        // the configured min and max.
        if (concentrationLevel < maxLevel) return 1f;

        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null) return 1f;

        float t = (Mathf.Sin(Time.time * config.dropMaxMultFlashSpeed) + 1f) * 0.5f;
        return Mathf.Lerp(config.dropMaxMultFlashMin, config.dropMaxMultFlashMax, t);
    }

    private static Mesh BuildOctahedron()
    {
        // Tall octahedron with tips at plus and minus 0.75 on y and a square ring of radius 0.5 on
        // the ground plane.
        Vector3 top = new Vector3(0f, 0.75f, 0f);
        Vector3 bottom = new Vector3(0f, -0.75f, 0f);
        Vector3[] ring =
        {
            new Vector3(0.5f, 0f, 0f),
            new Vector3(0f, 0f, 0.5f),
            new Vector3(-0.5f, 0f, 0f),
            new Vector3(0f, 0f, -0.5f)
        };

        // Each of the 8 faces gets its own three vertices, so RecalculateNormals yields flat
        // per-face normals; 4 ring steps of 6 indices fill 24 slots.
        Vector3[] verts = new Vector3[24];
        int[] tris = new int[24];
        for (int i = 0; i < 4; i++)
        {
            int next = (i + 1) % 4;
            int baseIdx = i * 6;
            verts[baseIdx + 0] = top;
            verts[baseIdx + 1] = ring[next];
            verts[baseIdx + 2] = ring[i];
            // The lower face lists the ring pair in reverse, so it winds the same way relative to
            // its outer side as the upper face.
            verts[baseIdx + 3] = bottom;
            verts[baseIdx + 4] = ring[i];
            verts[baseIdx + 5] = ring[next];
            tris[baseIdx + 0] = baseIdx;
            tris[baseIdx + 1] = baseIdx + 1;
            tris[baseIdx + 2] = baseIdx + 2;
            tris[baseIdx + 3] = baseIdx + 3;
            tris[baseIdx + 4] = baseIdx + 4;
            tris[baseIdx + 5] = baseIdx + 5;
        }

        return Finalize(verts, tris, "Drop_Octahedron");
    }

    private static Vector3[] IcosahedronSharedVerts()
    {
        // Golden-ratio rectangles, scaled by 1 / sqrt(1 + t²) and halved, place all 12 vertices on
        // a sphere of radius 0.5.
        float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float invLen = 1f / Mathf.Sqrt(1f + t * t);
        float s = t * invLen * 0.5f;
        float o = invLen * 0.5f;
        return new[]
        {
            new Vector3(-o, s, 0), new Vector3(o, s, 0), new Vector3(-o, -s, 0), new Vector3(o, -s, 0),
            new Vector3(0, -o, s), new Vector3(0, o, s), new Vector3(0, -o, -s), new Vector3(0, o, -s),
            new Vector3(s, 0, -o), new Vector3(s, 0, o), new Vector3(-s, 0, -o), new Vector3(-s, 0, o)
        };
    }

    private static int[] IcosahedronFaces()
    {
        // Twenty triangles as index triples into IcosahedronSharedVerts; both icosahedron builders
        // read faces in this order.
        return new[]
        {
            0, 11, 5,  0, 5, 1,  0, 1, 7,  0, 7, 10,  0, 10, 11,
            1, 5, 9,  5, 11, 4,  11, 10, 2,  10, 7, 6,  7, 1, 8,
            3, 9, 4,  3, 4, 2,  3, 2, 6,  3, 6, 8,  3, 8, 9,
            4, 9, 5,  2, 4, 11,  6, 2, 10,  8, 6, 7,  9, 8, 1
        };
    }

    /// <summary>20-sided smooth mesh with shared vertices.</summary>
    private static Mesh BuildIcosahedron()
    {
        Vector3[] shared = IcosahedronSharedVerts();
        int[] f = IcosahedronFaces();
        // Vertices are copied per face index, 60 in all, so no two faces share a vertex and
        // normals come out per face.
        Vector3[] verts = new Vector3[60];
        int[] tris = new int[60];
        for (int i = 0; i < 60; i++)
        {
            verts[i] = shared[f[i]];
            tris[i] = i;
        }

        return Finalize(verts, tris, "Drop_Icosahedron");
    }

    /// <summary>20-sided stellated mesh with unique flat-shaded faces.</summary>
    private static Mesh BuildStellatedIcosahedron()
    {
        Vector3[] shared = IcosahedronSharedVerts();
        int[] f = IcosahedronFaces();
        Vector3[] verts = new Vector3[180];
        int[] tris = new int[180];
        int v = 0;
        for (int i = 0; i < 20; i++)
        {
            Vector3 a = shared[f[i * 3]];
            Vector3 b = shared[f[i * 3 + 1]];
            Vector3 c = shared[f[i * 3 + 2]];
            Vector3 centroid = (a + b + c) / 3f;
            // Each face becomes three triangles meeting at a spike pushed out to radius 0.9 along
            // its centroid direction, beyond the 0.5 radius of the base points.
            Vector3 spike = centroid.normalized * 0.9f;

            // Each sub-triangle keeps the source face's a, b, c edge order followed by the spike,
            // so all three keep the face's winding.
            verts[v + 0] = a; verts[v + 1] = b; verts[v + 2] = spike;
            tris[v + 0] = v; tris[v + 1] = v + 1; tris[v + 2] = v + 2; v += 3;

            verts[v + 0] = b; verts[v + 1] = c; verts[v + 2] = spike;
            tris[v + 0] = v; tris[v + 1] = v + 1; tris[v + 2] = v + 2; v += 3;

            verts[v + 0] = c; verts[v + 1] = a; verts[v + 2] = spike;
            tris[v + 0] = v; tris[v + 1] = v + 1; tris[v + 2] = v + 2; v += 3;
        }

        return Finalize(verts, tris, "Drop_StellatedIco");
    }

    private static Mesh Finalize(Vector3[] verts, int[] tris, string name)
    {
        Mesh mesh = new Mesh { name = name, vertices = verts, triangles = tris };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
