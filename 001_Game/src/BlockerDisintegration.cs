/*
 * Breaks a Blocker's body into a grid of cubes and animates them as one vertex-coloured mesh per
 * death. Play fills an Effect with each cube's resting offset, release time, scatter and spin
 * axis, builds the triangles once, and adds the effect to a static list. A hidden runner, created
 * on the first Play and kept across scene loads, rewrites every cube's vertices and colours from
 * elapsed time in each LateUpdate. Once an effect passes its end time, the runner destroys the
 * effect's GameObject and mesh. Rubble chips fly on their own component and are tracked only so
 * ClearAll can remove them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A Blocker's death: the body turns pale, then breaks into a grid of small cubes of light that
/// let go in a sweep from the side the killing blow came from, drift away from it, float up,
/// spin, brighten and shrink out. All the cubes of one death are one mesh, rebuilt each frame.
/// The blow also knocks a few chips of rubble off the struck side.
/// </summary>
public static class BlockerDisintegration
{
    private const int RubbleChips = 4;

    /// <summary>
    /// Shared by Play, the runner and ClearAll. Each entry owns its GameObject and Mesh, and both
    /// are always destroyed together.
    /// </summary>
    private static readonly List<Effect> effects = new List<Effect>();
    private static readonly List<GameObject> rubble = new List<GameObject>();
    private static Material sharedMaterial;
    private static Runner runner;

    /// <summary>
    /// Per-death state, with one array slot per cube. The verts and colors arrays hold 24 entries
    /// per cube (4 corners for each of 6 faces) and are reused every frame.
    /// </summary>
    private class Effect
    {
        public GameObject go;
        public Mesh mesh;
        public float startTime;
        public float life;
        public float pieceSize;
        public Vector3[] centers;
        /// <summary>
        /// Seconds after startTime at which each cube lets go; until then it sits in place, pale
        /// and full size.
        /// </summary>
        public float[] release;
        public Vector3[] scatter;
        public Vector3[] spinAxis;
        public Quaternion bodyRotation;
        public Vector3 driftDir;
        public Color pale;
        public Vector3[] verts;
        public Color[] colors;
        public float endTime;
    }

    /// <summary>Starts the break-up and returns how many seconds it lasts.</summary>
    public static float Play(Vector3 position, Quaternion rotation, float edgeLength, Color color, Vector3 blowDirection)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Each tunable is clamped so that a zero or negative config value cannot give zero-size
        // cubes or a zero lifetime, which UpdateEffect divides by.
        float cubeSize = cfg != null ? Mathf.Max(0.05f, cfg.blockerDeathCubeSize) : 0.44f;
        float paleSeconds = cfg != null ? Mathf.Max(0f, cfg.blockerDeathPaleSeconds) : 0.12f;
        float sweepSeconds = cfg != null ? Mathf.Max(0f, cfg.blockerDeathSweepSeconds) : 0.35f;
        float cubeLife = cfg != null ? Mathf.Max(0.01f, cfg.blockerDeathCubeLifeSeconds) : 0.55f;
        float drift = cfg != null ? cfg.blockerDeathCubeDrift : 1.6f;
        float rise = cfg != null ? cfg.blockerDeathCubeRise : 0.7f;
        float scatterAmount = cfg != null ? cfg.blockerDeathCubeScatter : 0.5f;
        float paleLift = cfg != null ? Mathf.Clamp01(cfg.blockerDeathPaleLift) : 0.85f;

        // The cube count grows with the cube of perSide. For example, edge 1.3 with cubeSize 0.44
        // gives round(2.95) = 3 per side, so 27 cubes with a piece of about 0.433 each.
        float edge = Mathf.Max(0.1f, edgeLength);
        int perSide = Mathf.Max(1, Mathf.RoundToInt(edge / cubeSize));
        int count = perSide * perSide * perSide;
        float piece = edge / perSide;

        // The blow is flattened to the ground plane. If almost nothing is left, the body's
        // flattened forward is used, and failing that, world forward.
        Vector3 blow = blowDirection;
        blow.y = 0f;
        if (blow.sqrMagnitude < 0.0001f) blow = rotation * Vector3.forward;
        blow.y = 0f;
        blow = blow.sqrMagnitude > 0.0001f ? blow.normalized : Vector3.forward;

        var fx = new Effect
        {
            startTime = Time.time,
            life = cubeLife,
            pieceSize = piece,
            centers = new Vector3[count],
            release = new float[count],
            scatter = new Vector3[count],
            spinAxis = new Vector3[count],
            bodyRotation = rotation,
            pale = Color.Lerp(color, Color.white, paleLift),
            verts = new Vector3[count * 24],
            colors = new Color[count * 24],
        };
        // Color.Lerp carries the input colour's alpha, so it is forced opaque here.
        fx.pale.a = 1f;
        // The pieces travel away from the blow, up, and apart from each other.
        fx.driftDir = blow * drift + Vector3.up * rise;

        float half = edge * 0.5f;
        int n = 0;
        for (int x = 0; x < perSide; x++)
        for (int y = 0; y < perSide; y++)
        for (int z = 0; z < perSide; z++)
        {
            // Cell centres in body space, starting half a piece in from the -half face, then
            // rotated into world orientation.
            Vector3 local = new Vector3(-half + (x + 0.5f) * piece, -half + (y + 0.5f) * piece, -half + (z + 0.5f) * piece);
            Vector3 offset = rotation * local;
            fx.centers[n] = offset;
            // 0 on the struck side, 1 on the far side.
            float along = Mathf.InverseLerp(-half * 1.74f, half * 1.74f, Vector3.Dot(offset, blow));
            fx.release[n] = paleSeconds + sweepSeconds * along;
            fx.scatter[n] = Random.insideUnitSphere * scatterAmount;
            fx.spinAxis[n] = Random.onUnitSphere;
            n++;
        }

        GameObject go = new GameObject("BlockerDisintegration");
        // Only position is set on the object; the body rotation is already baked into every cube
        // offset.
        go.transform.position = position;
        MeshFilter mf = go.AddComponent<MeshFilter>();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        Material mat = SharedMaterial();
        if (mat != null) mr.sharedMaterial = mat;
        fx.go = go;
        fx.mesh = new Mesh { name = "BlockerDisintegration" };
        // Triangles are built once here. Later frames only change vertices and colours.
        BuildTriangles(fx.mesh, fx.verts, count);
        mf.sharedMesh = fx.mesh;

        // Covers the last release (pale plus the full sweep) plus one cube life. With the default
        // values, 0.12 + 0.35 + 0.55 = 1.02 seconds.
        float duration = paleSeconds + sweepSeconds + cubeLife;
        fx.endTime = fx.startTime + duration;
        effects.Add(fx);
        // Writes the vertices now, so the first rendered frame shows the intact, pale body.
        UpdateEffect(fx, Time.time);

        KnockRubble(position, edge, color, blow);
        EnsureRunner();
        return duration;
    }

    /// <summary>Removes every break-up and rubble chip still in the world.</summary>
    public static void ClearAll()
    {
        for (int i = 0; i < effects.Count; i++)
        {
            if (effects[i].go != null) Object.Destroy(effects[i].go);
            if (effects[i].mesh != null) Object.Destroy(effects[i].mesh);
        }
        effects.Clear();
        for (int i = 0; i < rubble.Count; i++)
        {
            if (rubble[i] != null) Object.Destroy(rubble[i]);
        }
        rubble.Clear();
    }

    private static void KnockRubble(Vector3 position, float edge, Color color, Vector3 blow)
    {
        // Chips are 35% darker than the body.
        Color chipColor = Color.Lerp(color, Color.black, 0.35f);
        Material solid = MaterialHelper.SharedSolidMaterial();
        for (int i = 0; i < RubbleChips; i++)
        {
            GameObject chip = UIHelper.CreatePrimitive(PrimitiveType.Cube);
            chip.name = "BlockerRubble";
            Collider col = chip.GetComponent<Collider>();
            // The collider is removed so chips hit nothing; BlockerRubblePiece drives their
            // flight.
            if (col != null) Object.Destroy(col);
            // Chips come off the struck face, low on the body.
            Vector3 face = position - blow * edge * 0.45f + Random.insideUnitSphere * edge * 0.2f;
            face.y = position.y - edge * 0.2f;
            chip.transform.position = face;
            chip.transform.rotation = Random.rotation;
            chip.transform.localScale = Vector3.one * edge * Random.Range(0.1f, 0.18f);
            Renderer r = chip.GetComponent<Renderer>();
            if (r != null)
            {
                if (solid != null) r.sharedMaterial = solid;
                MaterialHelper.SetBaseColor(r, chipColor);
            }
            // A random sideways push, perpendicular to the blow in the ground plane.
            Vector3 side = Vector3.Cross(Vector3.up, blow) * Random.Range(-2f, 2f);
            Vector3 velocity = blow * Random.Range(2f, 4f) + side + Vector3.up * Random.Range(3f, 5.5f);
            chip.AddComponent<BlockerRubblePiece>().Begin(velocity, Random.onUnitSphere * Random.Range(200f, 500f));
            rubble.Add(chip);
        }
    }

    /// <summary>
    /// Age is measured from each cube's own release time. At age 0 or below the cube rests
    /// unchanged, at age life or beyond it collapses to a point, and in between u = age / life runs
    /// from 0 to 1 and drives drift, spin, shrink and colour.
    /// </summary>
    private static void UpdateEffect(Effect fx, float now)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float spin = cfg != null ? cfg.blockerDeathCubeSpin : 540f;
        float glow = cfg != null ? Mathf.Max(1f, cfg.blockerDeathCubeGlow) : 3f;

        float elapsed = now - fx.startTime;
        int count = fx.centers.Length;
        for (int i = 0; i < count; i++)
        {
            float age = elapsed - fx.release[i];
            Vector3 center = fx.centers[i];
            Quaternion rot = fx.bodyRotation;
            float size = fx.pieceSize;
            Color c = fx.pale;
            if (age >= fx.life)
            {
                size = 0f;
            }
            else if (age > 0f)
            {
                float u = age / fx.life;
                center += fx.driftDir * u + fx.scatter[i] * u;
                rot = Quaternion.AngleAxis(spin * age, fx.spinAxis[i]) * rot;
                size *= 1f - u;
                // Toward white and past it, so the piece reads as a spark going out.
                c = Color.Lerp(fx.pale, Color.white, u) * Mathf.Lerp(1f, glow, u);
                c.a = 1f - u * u;
            }
            WriteCube(fx.verts, fx.colors, i * 24, center, rot, size * 0.5f, c);
        }
        // Bounds are recalculated because cubes drift beyond the body's original extent.
        fx.mesh.vertices = fx.verts;
        fx.mesh.colors = fx.colors;
        fx.mesh.RecalculateBounds();
    }

    /// <summary>
    /// Unit corners at ±1, scaled by the half size in WriteCube.
    /// </summary>
    private static readonly Vector3[] CubeCorners =
    {
        new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, 1, -1), new Vector3(-1, 1, -1),
        new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, 1, 1),
    };

    // Four corners per face, each face wound clockwise seen from outside.
    private static readonly int[] FaceCorners =
    {
        0, 3, 2, 1,   // -Z
        5, 6, 7, 4,   // +Z
        4, 7, 3, 0,   // -X
        1, 2, 6, 5,   // +X
        3, 7, 6, 2,   // +Y
        4, 0, 1, 5,   // -Y
    };

    /// <summary>
    /// Every face gets its own four vertices instead of sharing corners, which is why each cube
    /// takes 24 slots.
    /// </summary>
    private static void WriteCube(Vector3[] verts, Color[] colors, int start, Vector3 center, Quaternion rot, float halfSize, Color c)
    {
        for (int k = 0; k < 24; k++)
        {
            verts[start + k] = center + rot * (CubeCorners[FaceCorners[k]] * halfSize);
            colors[start + k] = c;
        }
    }

    /// <summary>
    /// Two triangles per face, (0,1,2) and (0,2,3), so each cube uses 36 indices. Vertices are
    /// assigned before triangles so that every index refers to an existing vertex.
    /// </summary>
    private static void BuildTriangles(Mesh mesh, Vector3[] verts, int cubes)
    {
        int[] tris = new int[cubes * 36];
        int t = 0;
        for (int cube = 0; cube < cubes; cube++)
        {
            for (int face = 0; face < 6; face++)
            {
                int v = cube * 24 + face * 4;
                tris[t++] = v; tris[t++] = v + 1; tris[t++] = v + 2;
                tris[t++] = v; tris[t++] = v + 2; tris[t++] = v + 3;
            }
        }
        mesh.vertices = verts;
        mesh.triangles = tris;
    }

    private static Material SharedMaterial()
    {
        if (sharedMaterial != null) return sharedMaterial;
        // Sprites/Default draws vertex colours unlit, which is what carries each piece's glow.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) return null;
        sharedMaterial = new Material(shader) { name = "BlockerDisintegration_Shared" };
        return sharedMaterial;
    }

    /// <summary>
    /// The runner is hidden and kept across scene loads. Effect objects are not, so a scene load
    /// can destroy them while their entries remain.
    /// </summary>
    private static void EnsureRunner()
    {
        if (runner != null) return;
        GameObject go = new GameObject("BlockerDisintegrationRunner") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<Runner>();
    }

    private class Runner : MonoBehaviour
    {
        private void LateUpdate()
        {
            float now = Time.time;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                Effect fx = effects[i];
                // A null object means it was destroyed elsewhere, such as by a scene load. The
                // entry is dropped and its mesh freed.
                if (fx.go == null || now >= fx.endTime)
                {
                    if (fx.go != null) Destroy(fx.go);
                    if (fx.mesh != null) Destroy(fx.mesh);
                    effects.RemoveAt(i);
                    continue;
                }
                UpdateEffect(fx, now);
            }
            // Chips destroy themselves when their flight ends.
            rubble.RemoveAll(chip => chip == null);
        }

        /// <summary>
        /// Clears the static reference so the next Play builds a fresh runner.
        /// </summary>
        private void OnDestroy()
        {
            if (runner == this) runner = null;
        }
    }
}
