/*
 * Builds a mushroom-shaped enemy body at runtime from three generated meshes and a set of
 * primitive spheres, then animates and tints it. Awake calls BuildVisualAndLayer once.
 * ApplyVisualProfile places each part for the normal or boss layout, and ApplyPalette recolours
 * every part from its role, tier, health, attack, hit and death state. Update drives idle
 * breathing, windup, landing squash and jump poses on modelRoot and capRoot, using flags set by
 * the public Set and Play methods. Meshes, shader and material are static and shared by every
 * instance; PlayDeath spawns spores and reports back through its callback, and ResetForPool
 * restores a reused instance.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Code-built mushroom monster visual. No prefabs required.
/// </summary>
public class SporekinAnimator : MonoBehaviour, IEnemyAnimator
{
    /// <summary>
    /// Base colour of every death spore; SpawnSporeBurstAt uses it at full strength for the base
    /// and scaled by 0.8 for emission.
    /// </summary>
    public static readonly Color DeathSporeColor = new Color(0.34f, 0.12f, 0.48f, 1f);

    /// <summary>
    /// Per-role base colours; GetRoleColor blends each with a small share of a tier colour, except
    /// Spot, which it returns unchanged.
    /// </summary>
    private static readonly Color DefaultStem = new Color(0.86f, 0.74f, 0.52f, 1f);
    private static readonly Color DefaultCap = new Color(0.96f, 0.06f, 0.04f, 1f);
    private static readonly Color DefaultSpot = new Color(1f, 0.96f, 0.86f, 1f);
    private static readonly Color DefaultCore = new Color(0.55f, 1f, 0.52f, 1f);
    private static readonly Color DefaultVeil = new Color(0.96f, 0.86f, 0.64f, 1f);

    /// <summary>Local offset for CapRoot pivot so wiggle/tilt rotates around under-cap neck, not mid-stem.</summary>
    private static readonly Vector3 CapPivotLocalPosition = new Vector3(0f, 1.04f, 0f);

    /// <summary>
    /// The role drives the colour chosen in GetRoleColor and the emission strength in ApplyPalette,
    /// and UpdateCoreGlow touches only Core parts.
    /// </summary>
    private enum PartRole
    {
        Stem,
        Cap,
        Spot,
        Core,
        Veil
    }

    /// <summary>
    /// Bookkeeping for one generated part. The normal fields hold the pose given at creation and
    /// never change; the base fields hold the pose after ApplyVisualProfile, and ResetForPool
    /// restores those. bossOnly hides the renderer unless the boss profile is on; none of the parts
    /// built here set it.
    /// </summary>
    private class VisualPart
    {
        public string name;
        public Transform transform;
        public Renderer renderer;
        public PartRole role;
        public Vector3 normalLocalPosition;
        public Vector3 normalLocalScale;
        public Vector3 baseLocalPosition;
        public Vector3 baseLocalScale;
        public Quaternion baseLocalRotation;
        public bool bossOnly;
    }

    /// <summary>
    /// Static caches shared by all instances, built lazily on first use and reused while non-null.
    /// </summary>
    private static Material sharedOpaqueMaterial;
    private static Shader cachedUrpLitShader;
    private static Mesh sharedCapMesh;
    private static Mesh sharedStemMesh;
    private static Mesh sharedVeilMesh;

    /// <summary>Resolved once: Find → temporary primitive sharedMaterial.</summary>
    private static Shader ResolveUrpLitShader()
    {
        // A cached result wins; a null cache means the lookup runs again on the next call.
        if (cachedUrpLitShader != null)
        {
            return cachedUrpLitShader;
        }

        cachedUrpLitShader = Shader.Find("Universal Render Pipeline/Lit");
        if (cachedUrpLitShader != null)
        {
            return cachedUrpLitShader;
        }

        // Runs when Shader.Find returns null: a throwaway primitive is created and the shader of
        // its default shared material is borrowed. If that also fails, the method returns null,
        // SharedOpaqueMaterial stays null, and parts keep the material their primitive came with.
        GameObject probeCube = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        Renderer probeRenderer = probeCube != null ? probeCube.GetComponent<Renderer>() : null;
        if (probeRenderer != null && probeRenderer.sharedMaterial != null && probeRenderer.sharedMaterial.shader != null)
        {
            cachedUrpLitShader = probeRenderer.sharedMaterial.shader;
        }

        if (probeCube != null)
        {
            // Destroy takes effect at the end of the frame, and the shader reference is already in
            // the cache by then.
            Destroy(probeCube);
        }

        return cachedUrpLitShader;
    }

    /// <summary>One shared URP Lit instance for all parts.</summary>
    private static Material SharedOpaqueMaterial
    {
        get
        {
            // Creation is retried on every access while the material is null, so an unresolved
            // shader costs a lookup and a probe cube on each call.
            if (sharedOpaqueMaterial == null)
            {
                Shader urpLit = ResolveUrpLitShader();
                if (urpLit != null)
                {
                    sharedOpaqueMaterial = new Material(urpLit);
                    // These settings force opaque mode: blend One/Zero, depth write on, the
                    // transparent keyword off and the Geometry queue. _EMISSION is enabled so
                    // emission colours set later take effect on URP Lit.
                    sharedOpaqueMaterial.SetFloat("_Surface", 0f);
                    sharedOpaqueMaterial.SetOverrideTag("RenderType", "Opaque");
                    sharedOpaqueMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    sharedOpaqueMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    sharedOpaqueMaterial.SetInt("_ZWrite", 1);
                    sharedOpaqueMaterial.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    sharedOpaqueMaterial.EnableKeyword("_EMISSION");
                    sharedOpaqueMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
                }
            }

            return sharedOpaqueMaterial;
        }
    }

    /// <summary>
    /// Holds every generated part in creation order; a capacity of 20 covers the eleven parts
    /// BuildVisualAndLayer adds.
    /// </summary>
    private readonly List<VisualPart> parts = new List<VisualPart>(20);

    /// <summary>
    /// modelRoot carries whole-body sway, squash and tilt. capRoot is its child and carries the cap
    /// and spots, so they rotate around CapPivotLocalPosition.
    /// </summary>
    private Transform modelRoot;
    private Transform capRoot;
    private bool built;
    private bool bossVisualProfile;
    private bool isDead;
    private bool isAttacking;
    private bool isJumping;
    private bool hasTier;
    /// <summary>
    /// Random offset of 0 to 1000 seconds added to Time.time, so instances do not breathe and sway
    /// in step.
    /// </summary>
    private float seed;
    /// <summary>
    /// Animation inputs written by the Set methods and read by Update: windup01, jumpProgress and
    /// jumpLift are clamped to 0..1, and jumpWiggle to -1..1.
    /// </summary>
    private float windup01;
    private float jumpProgress;
    private float jumpLift;
    private float jumpWiggle;
    private float bossHeadTiltDegrees;
    /// <summary>
    /// Health as 0..1, where 1 is full; ApplyPalette and UpdateCoreGlow lerp from a dimmed colour
    /// toward the full colour by this value.
    /// </summary>
    private float health01 = 1f;
    /// <summary>
    /// Counts down from LandingSquashDuration after PlayLandingSquash; Update turns the remaining
    /// time into a squash bump.
    /// </summary>
    private float landingSquashTimer;
    private const float LandingSquashDuration = 0.18f;
    /// <summary>
    /// Last pulse and health pushed to the core. MinValue makes the first UpdateCoreGlow call
    /// always apply, and ResetForPool sets them back for the same reason.
    /// </summary>
    private float lastAppliedGlowPulse = float.MinValue;
    private float lastAppliedGlowHealth = float.MinValue;
    private EnemyColorTier tier;
    /// <summary>
    /// Running hit flash, kept so a new hit can stop the previous one first.
    /// </summary>
    private Coroutine hitCoroutine;

    private void Awake()
    {
        seed = Random.Range(0f, 1000f);
        BuildVisualAndLayer();
    }

    public void BuildVisualAndLayer()
    {
        // The guard makes the build run once per instance; SetBossVisualProfile and ResetForPool
        // also call this so they can rely on the parts existing.
        if (built)
        {
            return;
        }

        // Both roots start with identity transforms under this object; Update rewrites modelRoot's
        // whole transform and capRoot's rotation every frame.
        modelRoot = new GameObject("SporekinVisual").transform;
        modelRoot.SetParent(transform, false);
        modelRoot.localPosition = Vector3.zero;
        modelRoot.localRotation = Quaternion.identity;
        modelRoot.localScale = Vector3.one;

        capRoot = new GameObject("CapRoot").transform;
        capRoot.SetParent(modelRoot, false);
        capRoot.localPosition = CapPivotLocalPosition;
        capRoot.localRotation = Quaternion.identity;
        capRoot.localScale = Vector3.one;

        // Stem, veil and core hang from modelRoot; the cap and the seven spots hang from capRoot,
        // so cap tilt and wiggle carry the spots along. These values are the normal layout, which
        // ApplyVisualProfile may override by part name.
        AddMeshPart("Stem", PartRole.Stem, modelRoot, SharedStemMesh(), new Vector3(0f, 0.02f, 0f), new Vector3(0.72f, 0.86f, 0.72f));
        AddMeshPart("VeilRing", PartRole.Veil, modelRoot, SharedVeilMesh(), new Vector3(0f, 0.83f, 0f), new Vector3(0.68f, 0.1f, 0.68f));
        AddMeshPart("Cap", PartRole.Cap, capRoot, SharedCapMesh(), new Vector3(0f, 0.06f, 0f), new Vector3(1.08f, 0.74f, 0.92f));
        AddPart(PrimitiveType.Sphere, "Core", PartRole.Core, modelRoot, new Vector3(0f, 0.86f, 0.54f), new Vector3(0.24f, 0.24f, 0.16f));
        // Each spot's rotation is stored as baseLocalRotation and reapplied by ApplyVisualProfile
        // and ResetForPool.
        AddPart(PrimitiveType.Sphere, "CapSpot_A", PartRole.Spot, capRoot, new Vector3(-0.32f, 0.56f, 0.12f), new Vector3(0.16f, 0.045f, 0.12f), Quaternion.Euler(5f, 0f, -10f), false);
        AddPart(PrimitiveType.Sphere, "CapSpot_B", PartRole.Spot, capRoot, new Vector3(0.25f, 0.58f, 0.21f), new Vector3(0.13f, 0.04f, 0.1f), Quaternion.Euler(8f, 0f, 12f), false);
        AddPart(PrimitiveType.Sphere, "CapSpot_C", PartRole.Spot, capRoot, new Vector3(0f, 0.63f, -0.14f), new Vector3(0.19f, 0.05f, 0.13f), Quaternion.Euler(-4f, 0f, 0f), false);
        AddPart(PrimitiveType.Sphere, "CapSpot_D", PartRole.Spot, capRoot, new Vector3(-0.5f, 0.43f, -0.05f), new Vector3(0.1f, 0.03f, 0.08f), Quaternion.Euler(-8f, 0f, -18f), false);
        AddPart(PrimitiveType.Sphere, "CapSpot_E", PartRole.Spot, capRoot, new Vector3(0.46f, 0.45f, -0.02f), new Vector3(0.1f, 0.03f, 0.08f), Quaternion.Euler(-6f, 0f, 18f), false);
        AddPart(PrimitiveType.Sphere, "CapSpot_F", PartRole.Spot, capRoot, new Vector3(-0.08f, 0.5f, 0.35f), new Vector3(0.08f, 0.026f, 0.065f), Quaternion.Euler(12f, 0f, -4f), false);
        AddPart(PrimitiveType.Sphere, "CapSpot_G", PartRole.Spot, capRoot, new Vector3(0.11f, 0.47f, -0.38f), new Vector3(0.075f, 0.024f, 0.06f), Quaternion.Euler(-10f, 0f, 6f), false);

        // NameToLayer returns -1 when no layer of that name exists; the object then keeps its
        // current layers.
        int hostiles = LayerMask.NameToLayer("Hostiles");
        if (hostiles != -1)
        {
            UIHelper.SetLayerRecursive(gameObject, hostiles);
        }

        // ApplyVisualProfile runs before ApplyPalette, so parts are placed for the current profile
        // before being coloured; both walk the list filled above.
        built = true;
        ApplyVisualProfile();
        ApplyPalette();
    }

    private VisualPart AddPart(
        PrimitiveType primitive,
        string name,
        PartRole role,
        Transform parent,
        Vector3 localPosition,
        Vector3 localScale)
    {
        // Convenience overload with identity rotation and bossOnly false.
        return AddPart(primitive, name, role, parent, localPosition, localScale, Quaternion.identity, false);
    }

    private VisualPart AddPart(
        PrimitiveType primitive,
        string name,
        PartRole role,
        Transform parent,
        Vector3 localPosition,
        Vector3 localScale,
        Quaternion localRotation,
        bool bossOnly = false)
    {
        // Parenting with worldPositionStays false makes the given position, rotation and scale
        // local to the parent.
        GameObject go = UIHelper.CreatePrimitive(primitive);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localRotation = localRotation;
        go.transform.localScale = localScale;

        // The primitive's collider is removed so the visual pieces add no collision shapes;
        // Destroy takes effect at the end of the frame.
        Collider col = go.GetComponent<Collider>();
        if (col != null)
        {
            Destroy(col);
        }

        Renderer r = go.GetComponent<Renderer>();
        // Without a resolved shared material, the primitive keeps its own material.
        if (r != null && SharedOpaqueMaterial != null)
        {
            r.sharedMaterial = SharedOpaqueMaterial;
        }

        // The normal and base values start equal; ApplyVisualProfile later rewrites the base
        // values for the boss layout.
        VisualPart part = new VisualPart
        {
            name = name,
            transform = go.transform,
            renderer = r,
            role = role,
            normalLocalPosition = localPosition,
            normalLocalScale = localScale,
            baseLocalPosition = localPosition,
            baseLocalScale = localScale,
            baseLocalRotation = localRotation,
            bossOnly = bossOnly
        };
        parts.Add(part);
        return part;
    }

    private VisualPart AddMeshPart(string name, PartRole role, Transform parent, Mesh mesh, Vector3 localPosition, Vector3 localScale)
    {
        return AddMeshPart(name, role, parent, mesh, localPosition, localScale, Quaternion.identity, false);
    }

    private VisualPart AddMeshPart(
        string name,
        PartRole role,
        Transform parent,
        Mesh mesh,
        Vector3 localPosition,
        Vector3 localScale,
        Quaternion localRotation,
        bool bossOnly = false)
    {
        // Works like AddPart, but builds an empty object with MeshFilter and MeshRenderer for a
        // generated mesh, so there is no collider to remove.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localRotation = localRotation;
        go.transform.localScale = localScale;

        // Assigning sharedMesh means every instance renders the same static mesh object.
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer r = go.AddComponent<MeshRenderer>();
        if (SharedOpaqueMaterial != null)
        {
            r.sharedMaterial = SharedOpaqueMaterial;
        }

        VisualPart part = new VisualPart
        {
            name = name,
            transform = go.transform,
            renderer = r,
            role = role,
            normalLocalPosition = localPosition,
            normalLocalScale = localScale,
            baseLocalPosition = localPosition,
            baseLocalScale = localScale,
            baseLocalRotation = localRotation,
            bossOnly = bossOnly
        };
        parts.Add(part);
        return part;
    }

    private static Mesh SharedCapMesh()
    {
        // The first caller generates the mesh; later callers reuse it while it is non-null.
        return sharedCapMesh != null ? sharedCapMesh : sharedCapMesh = BuildMushroomCapMesh();
    }

    private static Mesh SharedStemMesh()
    {
        return sharedStemMesh != null ? sharedStemMesh : sharedStemMesh = BuildMushroomStemMesh();
    }

    private static Mesh SharedVeilMesh()
    {
        return sharedVeilMesh != null ? sharedVeilMesh : sharedVeilMesh = BuildVeilRingMesh();
    }

    /// <summary>Wide scalloped cap: flat top, rounded underside, lobed rim.</summary>
    private static Mesh BuildMushroomCapMesh()
    {
        // Surface of revolution built from ten rings of 36 vertices: 360 vertices and 9 × 36 × 6 =
        // 1944 triangle indices. radii and steps pair up per ring. They run from the top centre
        // (radius 0, height 0.62) out to the rim (radius 1.02, height 0.05), then back in
        // underneath to radius 0 at -0.18.
        const int SegmentsPerRing = 36;
        float[] radii = { 0f, 0.24f, 0.48f, 0.7f, 0.88f, 1.02f, 0.96f, 0.72f, 0.38f, 0f };
        float[] steps = { 0.62f, 0.67f, 0.6f, 0.46f, 0.25f, 0.05f, -0.09f, -0.18f, -0.21f, -0.18f };
        Vector3[] vertices = new Vector3[radii.Length * SegmentsPerRing];
        Vector2[] uv = new Vector2[vertices.Length];
        int[] triangles = new int[(radii.Length - 1) * SegmentsPerRing * 6];

        for (int r = 0; r < radii.Length; r++)
        {
            for (int seg = 0; seg < SegmentsPerRing; seg++)
            {
                float angle = seg / (float)SegmentsPerRing * Mathf.PI * 2f;
                int index = r * SegmentsPerRing + seg;

                // lobe adds three and five bumps around the rim and stays within 1 ± 0.085. squash
                // stretches the z > 0 side by 1.08 and shrinks the other side by 0.94.
                // horizontalness widens x by 1.08 near angles 0 and π and narrows it to 0.92 near
                // π/2.
                float lobe = 1f + (Mathf.Sin(angle * 3f + 0.4f) * 0.055f) + (Mathf.Cos(angle * 5f - 0.7f) * 0.03f);
                float squash = Mathf.Sin(angle) > 0f ? 1.08f : 0.94f;
                float horizontalness = Mathf.Abs(Mathf.Cos(angle));

                float x = Mathf.Cos(angle) * radii[r] * lobe * Mathf.Lerp(0.92f, 1.08f, horizontalness);
                float z = Mathf.Sin(angle) * radii[r] * lobe * squash;
                // The height ripple scales with the ring radius, so each radius-0 ring collapses
                // to 36 coincident vertices at a single point.
                float y = steps[r] + (Mathf.Sin((angle * 2f) + 0.35f) * 0.018f * radii[r]);

                vertices[index] = new Vector3(x, y, z);
                // u runs from 0 to 35/36 around each ring, and v runs from 0 on the first ring to
                // 1 on the last.
                uv[index] = new Vector2(seg / (float)SegmentsPerRing, r / (float)(radii.Length - 1));
            }
        }

        int tri = 0;
        for (int r = 0; r < radii.Length - 1; r++)
        {
            for (int seg = 0; seg < SegmentsPerRing; seg++)
            {
                // The modulo wraps the last segment back to segment 0, closing the ring. Each quad
                // between ring r and ring r+1 becomes triangles a-c-b and b-c-d.
                int next = (seg + 1) % SegmentsPerRing;
                int a = r * SegmentsPerRing + seg;
                int b = r * SegmentsPerRing + next;
                int c = (r + 1) * SegmentsPerRing + seg;
                int d = (r + 1) * SegmentsPerRing + next;

                triangles[tri++] = a;
                triangles[tri++] = c;
                triangles[tri++] = b;
                triangles[tri++] = b;
                triangles[tri++] = c;
                triangles[tri++] = d;
            }
        }

        Mesh cap = new Mesh
        {
            name = "SporekinMushroomCap",
            vertices = vertices,
            uv = uv,
            triangles = triangles
        };
        cap.RecalculateNormals();
        cap.RecalculateBounds();
        return cap;
    }

    /// <summary>Tapered fungal stalk with irregular circumference.</summary>
    private static Mesh BuildMushroomStemMesh()
    {
        // Eight rings of 28 vertices give 224 vertices and 7 × 28 × 6 = 1176 indices. The result
        // is an open tube from height 0 to 1.08 whose radius narrows from 0.48 to 0.26 and widens
        // again near the top.
        const int SegmentsPerRing = 28;
        float[] radii = { 0.42f, 0.48f, 0.38f, 0.3f, 0.26f, 0.3f, 0.34f, 0.28f };
        float[] heights = { 0f, 0.1f, 0.25f, 0.45f, 0.64f, 0.82f, 0.96f, 1.08f };
        Vector3[] vertices = new Vector3[radii.Length * SegmentsPerRing];
        Vector2[] uv = new Vector2[vertices.Length];
        int[] triangles = new int[(radii.Length - 1) * SegmentsPerRing * 6];

        for (int r = 0; r < radii.Length; r++)
        {
            // taperOffset shifts a whole ring along x, so the stalk bends; for ring 2 it is
            // sin(1.5) × 0.045 ≈ 0.045.
            float taperOffset = Mathf.Sin(r * 0.75f) * 0.045f;
            for (int seg = 0; seg < SegmentsPerRing; seg++)
            {
                float angle = seg / (float)SegmentsPerRing * Mathf.PI * 2f;
                int index = r * SegmentsPerRing + seg;
                // noise varies the x radius by up to ±0.08 around each ring. z uses a per-ring
                // factor within 1 ± 0.035 instead, so cross-sections come out slightly elliptical.
                float noise = 1f + (Mathf.Sin(angle * 2f + r * 0.9f) * 0.055f) + (Mathf.Cos(angle * 5f) * 0.025f);
                float x = Mathf.Cos(angle) * radii[r] * noise + taperOffset;
                float z = Mathf.Sin(angle) * radii[r] * (1f + Mathf.Cos(r * 0.8f) * 0.035f);

                vertices[index] = new Vector3(x, heights[r], z);
                uv[index] = new Vector2(seg / (float)SegmentsPerRing, r / (float)(radii.Length - 1));
            }
        }

        int tri = 0;
        for (int r = 0; r < radii.Length - 1; r++)
        {
            for (int seg = 0; seg < SegmentsPerRing; seg++)
            {
                int next = (seg + 1) % SegmentsPerRing;
                int a = r * SegmentsPerRing + seg;
                int b = r * SegmentsPerRing + next;
                int c = (r + 1) * SegmentsPerRing + seg;
                int d = (r + 1) * SegmentsPerRing + next;

                triangles[tri++] = a;
                triangles[tri++] = c;
                triangles[tri++] = b;
                triangles[tri++] = b;
                triangles[tri++] = c;
                triangles[tri++] = d;
            }
        }

        Mesh stem = new Mesh
        {
            name = "SporekinOrganicStem",
            vertices = vertices,
            uv = uv,
            triangles = triangles
        };
        stem.RecalculateNormals();
        stem.RecalculateBounds();
        return stem;
    }

    /// <summary>Short wavy ring under the cap (fungal veil / skirt).</summary>
    private static Mesh BuildVeilRingMesh()
    {
        // Each of the 32 segments gives an inner top vertex and an outer lower vertex, stored at
        // 2i and 2i+1. The whole set is copied into the second half of the array, giving 128
        // vertices and 32 × 12 = 384 indices.
        const int segments = 32;
        Vector3[] vertices = new Vector3[segments * 4];
        Vector2[] uv = new Vector2[vertices.Length];
        int[] triangles = new int[segments * 6 * 2];

        for (int i = 0; i < segments; i++)
        {
            float angle = i / (float)segments * Mathf.PI * 2f;
            float wave = Mathf.Sin(angle * 7f) * 0.045f;
            float innerR = 0.3f;
            float outerR = 0.74f;
            // The inner edge sits near height 0.03 with a four-wave ripple of 0.015. The outer
            // edge drops to about -0.08 with a seven-wave ripple of 0.045, so the ring slopes
            // downward.
            float y = 0.03f + Mathf.Cos(angle * 4f) * 0.015f;
            float dropY = -0.08f + wave;

            int top = i * 2;
            int bottom = top + 1;

            vertices[top] = new Vector3(Mathf.Cos(angle) * innerR, y, Mathf.Sin(angle) * innerR);
            vertices[bottom] = new Vector3(Mathf.Cos(angle) * outerR, dropY, Mathf.Sin(angle) * outerR);
            uv[top] = new Vector2(i / (float)segments, 0f);
            uv[bottom] = new Vector2(i / (float)segments, 1f);
            // The copies let the back faces get their own normals from RecalculateNormals; with
            // shared vertices, front and back normals would average toward zero.
            vertices[top + segments * 2] = vertices[top];
            vertices[bottom + segments * 2] = vertices[bottom];
            uv[top + segments * 2] = uv[top];
            uv[bottom + segments * 2] = uv[bottom];
        }

        int tri = 0;
        for (int i = 0; i < segments; i++)
        {
            int next = (i + 1) % segments;
            int top = i * 2;
            int bottom = top + 1;
            int nTop = next * 2;
            int nBottom = nTop + 1;

            triangles[tri++] = top;
            triangles[tri++] = nTop;
            triangles[tri++] = bottom;
            triangles[tri++] = nTop;
            triangles[tri++] = nBottom;
            triangles[tri++] = bottom;

            // This repeats the same quad with reversed winding on the duplicated vertices to make
            // the back faces.
            int back = segments * 2;
            triangles[tri++] = top + back;
            triangles[tri++] = bottom + back;
            triangles[tri++] = nTop + back;
            triangles[tri++] = nTop + back;
            triangles[tri++] = bottom + back;
            triangles[tri++] = nBottom + back;
        }

        Mesh ring = new Mesh
        {
            name = "SporekinVeilRing",
            vertices = vertices,
            uv = uv,
            triangles = triangles
        };
        ring.RecalculateNormals();
        ring.RecalculateBounds();
        return ring;
    }

    private void ApplyVisualProfile()
    {
        // The cap pivot position is restored before the parts are placed.
        if (capRoot != null)
        {
            capRoot.localPosition = CapPivotLocalPosition;
        }

        for (int i = 0; i < parts.Count; i++)
        {
            VisualPart part = parts[i];
            // Starting from the creation pose every time means switching the boss profile on and
            // off does not compound the scaling.
            Vector3 localPosition = part.normalLocalPosition;
            Vector3 localScale = part.normalLocalScale;

            if (bossVisualProfile)
            {
                // The boss layout is chosen by part name. Stem and veil move up and widen, the cap
                // grows to 1.72 × 0.98 × 1.48, and the core moves from z 0.54 to z -0.72.
                switch (part.name)
                {
                    case "Stem":
                        localPosition = new Vector3(0f, 0f, 0f);
                        localScale = new Vector3(1f, 1.08f, 1f);
                        break;

                    case "VeilRing":
                        localPosition = new Vector3(0f, 1.03f, 0f);
                        localScale = new Vector3(1.08f, 0.12f, 1.08f);
                        break;

                    case "Cap":
                        localPosition = new Vector3(0f, 0.08f, 0f);
                        localScale = new Vector3(1.72f, 0.98f, 1.48f);
                        break;

                    case "Core":
                        localPosition = new Vector3(0f, 0.98f, -0.72f);
                        localScale = new Vector3(0.3f, 0.3f, 0.18f);
                        break;

                    case "CapSpot_A":
                    case "CapSpot_B":
                    case "CapSpot_C":
                    case "CapSpot_D":
                    case "CapSpot_E":
                    case "CapSpot_F":
                    case "CapSpot_G":
                        // Spots spread outward and upward to match the bigger cap. For example,
                        // CapSpot_A at (-0.32, 0.56, 0.12) becomes (-0.4416, 0.67, 0.156), and its
                        // scale grows by 1.22.
                        localPosition = new Vector3(localPosition.x * 1.38f, localPosition.y + 0.11f, localPosition.z * 1.3f);
                        localScale *= 1.22f;
                        break;
                }
            }

            // The base values keep the chosen layout for ResetForPool.
            part.baseLocalPosition = localPosition;
            part.baseLocalScale = localScale;

            if (part.transform != null)
            {
                part.transform.localPosition = localPosition;
                part.transform.localRotation = part.baseLocalRotation;
                part.transform.localScale = localScale;
            }

            // Renderer visibility is left alone while dead, so a profile change cannot show parts
            // that DeathRoutine hid.
            if (part.renderer != null && !isDead)
            {
                part.renderer.enabled = !part.bossOnly || bossVisualProfile;
            }
        }
    }

    private void Update()
    {
        // Nothing animates before the build or after death; DeathRoutine drives the transforms
        // from then on.
        if (!built || isDead)
        {
            return;
        }

        // A single time value drives all oscillations, shifted per instance by seed.
        float t = Time.time + seed;
        // The jump pose replaces idle motion completely, and the early return also pauses the
        // landing squash countdown. During a jump the core pulses at frequency 6 with ±0.28,
        // against 5 with ±0.22 when idle.
        if (isJumping)
        {
            UpdateJumpVisual(t);
            UpdateCoreGlow(1f + (Mathf.Sin(t * 6f) * 0.28f));
            return;
        }

        float landingSquash = 0f;
        if (landingSquashTimer > 0f)
        {
            // normalized goes from 0 to 1 as the timer drains, and the bump is sin(normalized·π)
            // reduced by up to 35 percent toward the end. At the midpoint (timer 0.09) it is 1 ×
            // 0.825, which widens x and z by 0.165 and lowers the y scale by 0.198.
            landingSquashTimer = Mathf.Max(0f, landingSquashTimer - Time.deltaTime);
            float normalized = 1f - (landingSquashTimer / LandingSquashDuration);
            landingSquash = Mathf.Sin(normalized * Mathf.PI) * (1f - normalized * 0.35f);
        }

        // Width grows by breathe while height shrinks by 0.8 × breathe. A full windup widens the
        // body by 0.12, flattens it by 0.2 and lowers it by 0.035.
        float breathe = Mathf.Sin(t * 1.7f) * 0.028f;
        float slowSway = Mathf.Sin(t * 1.4f) * 0.012f;
        float windup = windup01;
        modelRoot.localPosition = new Vector3(slowSway, -0.035f * windup, 0f);
        modelRoot.localScale = new Vector3(
            1f + breathe + windup * 0.12f + landingSquash * 0.2f,
            1f - breathe * 0.8f - windup * 0.2f - landingSquash * 0.24f,
            1f + breathe + windup * 0.12f + landingSquash * 0.2f);
        // The boss head tilt is split: 0.36 of it pitches the whole body, and a further 0.45
        // pitches the cap on top, roughly 0.81 of the value in total for the cap.
        modelRoot.localRotation = Quaternion.Euler(bossHeadTiltDegrees * 0.36f, 0f, 0f);

        // The cap wiggles with amplitudes of 2, 2.4 and 3.4 degrees; a full windup pitches it a
        // further 5 degrees down.
        capRoot.localEulerAngles = new Vector3(
            Mathf.Sin(t * 1.9f) * 2f - windup * 5f + bossHeadTiltDegrees * 0.45f,
            Mathf.Sin(t * 1.2f) * 2.4f,
            Mathf.Sin(t * 1.5f) * 3.4f);

        UpdateCoreGlow(1f + (Mathf.Sin(t * 5f) * 0.22f));
    }

    public void SetMoving(bool moving)
    {
        if (isDead)
        {
            return;
        }

        // Stopping clears the jump and windup so the next Update shows the idle pose; passing true
        // changes nothing.
        if (!moving)
        {
            isJumping = false;
            jumpProgress = 0f;
            jumpLift = 0f;
            jumpWiggle = 0f;
            windup01 = 0f;
        }
    }

    public void SetWindupPose(float value)
    {
        if (isDead)
        {
            return;
        }

        // Values outside 0..1 are clamped; Update feeds windup into scale, height and cap pitch.
        windup01 = Mathf.Clamp01(value);
    }

    public void SetJumpPose(float progress, float lift, float wiggle)
    {
        if (isDead)
        {
            return;
        }

        jumpProgress = Mathf.Clamp01(progress);
        jumpLift = Mathf.Clamp01(lift);
        jumpWiggle = Mathf.Clamp(wiggle, -1f, 1f);
        // Any nonzero input keeps the jump pose active, while all zeros return to idle on the next
        // Update. Windup is cleared so it cannot stack with the jump.
        isJumping = jumpProgress > 0f || jumpLift > 0f || Mathf.Abs(jumpWiggle) > 0.001f;
        windup01 = 0f;
    }

    public void PlayLandingSquash()
    {
        if (isDead)
        {
            return;
        }

        isJumping = false;
        jumpProgress = 0f;
        jumpLift = 0f;
        jumpWiggle = 0f;
        windup01 = 0f;
        // Clearing the jump makes Update leave the jump branch and start the 0.18 s squash from
        // full.
        landingSquashTimer = LandingSquashDuration;
    }

    public void SetBossHeadTilt(float degrees)
    {
        if (isDead)
        {
            return;
        }

        // The value is not clamped; Update multiplies it by 0.36 for the body and 0.45 for the
        // cap.
        bossHeadTiltDegrees = degrees;
    }

    public void SetBossVisualProfile(bool enabled)
    {
        // Builds first so the profile has parts to act on, then re-places and recolours them.
        BuildVisualAndLayer();
        bossVisualProfile = enabled;
        ApplyVisualProfile();
        ApplyPalette();
    }

    public void SetTier(EnemyColorTier newTier)
    {
        // Once a tier is set, hasTier stays true, and GetRoleColor blends from the tier's colours
        // instead of the built-in ones.
        tier = newTier;
        hasTier = true;
        ApplyPalette();
    }

    public void SetHealth01(float value, bool attacking)
    {
        float nextHealth = Mathf.Clamp01(value);
        // Skips recolouring when health moved by less than 0.001 and the attack flag is unchanged,
        // sparing a material update for every part.
        if (Mathf.Abs(nextHealth - health01) < 0.001f && attacking == isAttacking)
        {
            return;
        }

        health01 = nextHealth;
        isAttacking = attacking;
        ApplyPalette();
    }

    public void PlayHitReaction()
    {
        // Coroutines cannot start on an inactive object, so inactive or dead enemies get no
        // reaction.
        if (isDead || !gameObject.activeInHierarchy)
        {
            return;
        }

        // Stopping the running flash first leaves only one squash active, and the new routine
        // starts again from a full flash.
        if (hitCoroutine != null)
        {
            StopCoroutine(hitCoroutine);
        }

        hitCoroutine = StartCoroutine(HitRoutine());
    }

    private System.Collections.IEnumerator HitRoutine()
    {
        // Flash colour first, then a 0.14 s squash bump on scaled time peaking at normalized 0.5
        // (x and z +0.12, y -0.16), then normal colours and unit scale.
        ApplyPalette(true);
        float elapsed = 0f;
        while (elapsed < 0.14f)
        {
            elapsed += Time.deltaTime;
            float normalized = Mathf.Clamp01(elapsed / 0.14f);
            float bump = Mathf.Sin(normalized * Mathf.PI);
            modelRoot.localScale = new Vector3(1f + bump * 0.12f, 1f - bump * 0.16f, 1f + bump * 0.12f);
            yield return null;
        }

        modelRoot.localScale = Vector3.one;
        ApplyPalette();
        hitCoroutine = null;
    }

    public void PlayDeath(System.Action onComplete)
    {
        // Uses a default burst scale of 1.
        PlayDeath(onComplete, 1f);
    }

    public void PlayDeath(System.Action onComplete, float sporeBurstScale)
    {
        // No coroutine can run on an inactive object, so the callback fires at once and the dead
        // flag stays unset.
        if (!gameObject.activeInHierarchy)
        {
            onComplete?.Invoke();
            return;
        }

        isDead = true;
        isJumping = false;
        // StopAllCoroutines cancels any hit flash, so it cannot restore the palette or scale in
        // the middle of the death.
        StopAllCoroutines();
        StartCoroutine(DeathRoutine(onComplete, sporeBurstScale));
    }

    private System.Collections.IEnumerator DeathRoutine(System.Action onComplete, float sporeBurstScale = 1f)
    {
        // Shake, hit stop, white flash and an 18-spore burst all fire first. Waits then use
        // realtime and unscaledDeltaTime, so the routine's timing ignores Time.timeScale.
        HitJuice.Shake(0.18f, 0.16f);
        HitJuice.HitStop(0.045f);
        ApplyPalette(true, false);
        SpawnSporeBurst(18, sporeBurstScale);

        yield return new WaitForSecondsRealtime(0.08f);

        // Shrinks from whatever scale the body had. The first frame starts near 1.18 × startScale
        // wide and 0.75 × startScale tall, and eased = n² speeds the collapse toward 0.05 × 0.02 ×
        // 0.05 over 0.42 s while the cap spins 360 degrees per second about y.
        Vector3 startScale = modelRoot.localScale;
        float elapsed = 0f;
        while (elapsed < 0.42f)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / 0.42f);
            float eased = normalized * normalized;
            modelRoot.localScale = new Vector3(
                Mathf.Lerp(startScale.x * 1.18f, 0.05f, eased),
                Mathf.Lerp(startScale.y * 0.75f, 0.02f, eased),
                Mathf.Lerp(startScale.z * 1.18f, 0.05f, eased));
            capRoot.Rotate(0f, 360f * Time.unscaledDeltaTime, 70f * Time.unscaledDeltaTime, Space.Self);
            // The palette is reapplied each frame with the grey fade and without the flash.
            ApplyPalette(false, true);
            yield return null;
        }

        // Renderers are hidden after the shrink; ResetForPool turns them back on.
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].renderer != null)
            {
                parts[i].renderer.enabled = false;
            }
        }

        yield return new WaitForSecondsRealtime(0.18f);
        // The callback runs 0.18 s after hiding, about 0.08 + 0.42 + 0.18 = 0.68 s of real time
        // after the routine starts.
        onComplete?.Invoke();
    }

    public void ResetForPool()
    {
        // The order matters here. Coroutines stop and isDead clears before ApplyVisualProfile,
        // which only touches renderers when not dead, and capRoot's rotation is reset afterwards
        // to undo the death spin.
        BuildVisualAndLayer();
        StopAllCoroutines();
        hitCoroutine = null;
        isDead = false;
        isAttacking = false;
        isJumping = false;
        health01 = 1f;
        lastAppliedGlowPulse = float.MinValue;
        lastAppliedGlowHealth = float.MinValue;
        windup01 = 0f;
        jumpProgress = 0f;
        jumpLift = 0f;
        jumpWiggle = 0f;
        bossHeadTiltDegrees = 0f;
        landingSquashTimer = 0f;

        if (modelRoot != null)
        {
            modelRoot.localPosition = Vector3.zero;
            modelRoot.localRotation = Quaternion.identity;
            modelRoot.localScale = Vector3.one;
        }

        ApplyVisualProfile();

        if (capRoot != null)
        {
            capRoot.localPosition = CapPivotLocalPosition;
            capRoot.localRotation = Quaternion.identity;
        }

        // Reapplies the base pose and re-enables the renderers that DeathRoutine hid.
        for (int i = 0; i < parts.Count; i++)
        {
            VisualPart part = parts[i];
            if (part.transform != null)
            {
                part.transform.localPosition = part.baseLocalPosition;
                part.transform.localRotation = part.baseLocalRotation;
                part.transform.localScale = part.baseLocalScale;
            }

            if (part.renderer != null)
            {
                part.renderer.enabled = !part.bossOnly || bossVisualProfile;
            }
        }

        // Recolours at full health with the attack flag cleared.
        ApplyPalette();
    }

    private void UpdateJumpVisual(float t)
    {
        // arc peaks mid-jump: progress 0.5 gives sin(π/2) = 1, stretching the body to 0.94 × 1.22
        // × 0.96. At progress 0 and 1 the body is back to unit scale.
        float arc = Mathf.Sin(jumpProgress * Mathf.PI);
        // More lift drops the body less and tilts the cap back further.
        float lift = Mathf.Clamp01(jumpLift);

        // jumpWiggle shifts the body sideways by up to ±0.055 and also yaws the cap by up to ±18
        // degrees and rolls it by up to ±15.
        modelRoot.localPosition = new Vector3(
            jumpWiggle * 0.055f,
            -0.015f * (1f - lift),
            0f);
        modelRoot.localScale = new Vector3(
            1f - (arc * 0.06f),
            1f + (arc * 0.22f),
            1f - (arc * 0.04f));
        modelRoot.localRotation = Quaternion.Euler(bossHeadTiltDegrees * 0.36f, 0f, 0f);

        // Full lift pitches the cap back 9 degrees and adds a fast 2-degree yaw jitter; with zero
        // lift the body sinks by 0.015 instead.
        capRoot.localEulerAngles = new Vector3(
            (-9f * lift) + (jumpWiggle * 6f) + bossHeadTiltDegrees * 0.45f,
            jumpWiggle * 18f + Mathf.Sin(t * 8f) * 2f * lift,
            jumpWiggle * 15f);
    }

    private void SpawnSporeBurst(int count, float sizeScale)
    {
        // The spawn height follows the enemy's world y scale but never drops below 0.8; a y scale
        // of 4 gives 1.52 above the pivot.
        float heightScale = Mathf.Max(0.8f, transform.lossyScale.y * 0.38f);
        SpawnSporeBurstAt(transform.position + Vector3.up * heightScale, sizeScale, count);
    }

    public static void SpawnSporeBurstAt(Vector3 center, float scaleMultiplier, int count)
    {
        // Clamping means a zero or negative scale still gives small spores, and at least one spore
        // always spawns.
        scaleMultiplier = Mathf.Max(0.1f, scaleMultiplier);
        count = Mathf.Max(1, count);

        Color color = DeathSporeColor;
        bool usePool = PoolManager.Instance != null;

        for (int i = 0; i < count; i++)
        {
            // Pooled spores are used when a PoolManager exists; a null from the pool, or no pool
            // at all, falls back to a fresh spore from BuildSporePrototype.
            GameObject spore = usePool ? PoolManager.Instance.GetSpore() : null;
            if (spore == null)
            {
                spore = BuildSporePrototype();
            }

            // Spores scatter within a sphere of radius 0.35 × scale, with sizes between 0.055 and
            // 0.13 times scale.
            spore.transform.position = center + Random.insideUnitSphere * 0.35f * scaleMultiplier;
            spore.transform.localScale = Vector3.one * Random.Range(0.055f, 0.13f) * scaleMultiplier;
            spore.SetActive(true);

            Renderer renderer = spore.GetComponent<Renderer>();
            if (renderer != null)
            {
                MaterialHelper.SetBaseAndEmission(renderer, color, ScaleRgb(color, 0.8f));
            }

            Vector3 velocity = Random.onUnitSphere;
            // The vertical component is made positive and raised by 0.35 before normalising, so
            // every spore is thrown above the horizontal.
            velocity.y = Mathf.Abs(velocity.y) + 0.35f;

            PooledSporeParticle particle = spore.GetComponent<PooledSporeParticle>();
            if (particle != null)
            {
                // A spore without a PooledSporeParticle is placed and shown but not launched. The
                // first Launch value grows with scale: 1.33 at scale 1.
                particle.Launch(
                    1.15f + (0.18f * scaleMultiplier),
                    velocity.normalized * Random.Range(1.2f, 3.2f) * scaleMultiplier,
                    Random.insideUnitSphere * 2f * scaleMultiplier);
            }
        }
    }

    public static GameObject BuildSporePrototype()
    {
        // Random.value > 0.25 picks a sphere about three times in four, and a cube otherwise.
        GameObject spore = UIHelper.CreatePrimitive(Random.value > 0.25f ? PrimitiveType.Sphere : PrimitiveType.Cube);
        spore.name = "SporekinDeathSpore";
        Renderer renderer = spore.GetComponent<Renderer>();
        if (renderer != null && SharedOpaqueMaterial != null)
        {
            renderer.sharedMaterial = SharedOpaqueMaterial;
        }

        // A light rigidbody with gravity; the spore starts inactive, and SpawnSporeBurstAt
        // activates it.
        Rigidbody body = spore.AddComponent<Rigidbody>();
        body.useGravity = true;
        body.mass = 0.05f;
        spore.AddComponent<PooledSporeParticle>();
        spore.SetActive(false);
        return spore;
    }

    private void ApplyPalette(bool hitFlash = false, bool deathFade = false)
    {
        // Each part's role colour is dimmed toward 52 percent at zero health, then given the
        // attack tint on cap and core, the hit flash toward white and the death fade toward grey,
        // in that order. At health 0.5, a role colour comes out at 0.76 of its value before the
        // later steps.
        for (int i = 0; i < parts.Count; i++)
        {
            VisualPart part = parts[i];
            if (part.renderer == null)
            {
                continue;
            }

            Color roleColor = GetRoleColor(part.role);
            Color dim = ScaleRgb(roleColor, 0.52f);
            Color color = Color.Lerp(dim, roleColor, health01);

            if (isAttacking)
            {
                if (part.role == PartRole.Cap || part.role == PartRole.Core)
                {
                    color = Color.Lerp(color, new Color(1f, 0.58f, 0.18f, 1f), 0.35f);
                }
            }

            if (hitFlash)
            {
                color = Color.Lerp(color, Color.white, 0.62f);
            }

            if (deathFade)
            {
                color = Color.Lerp(color, Color.gray, 0.45f);
            }

            // Emission is the final colour scaled by 1.35 for the core, 0.18 for the cap and 0.04
            // for every other role.
            float emissionStrength = part.role == PartRole.Core ? 1.35f : part.role == PartRole.Cap ? 0.18f : 0.04f;
            MaterialHelper.SetBaseAndEmission(part.renderer, color, ScaleRgb(color, emissionStrength));
        }
    }

    private void UpdateCoreGlow(float pulse)
    {
        // The pulse is snapped to steps of 1/32, so 1.1 becomes round(35.2)/32 = 1.09375. The
        // material is only rewritten once the pulse or health changes by at least 0.004.
        pulse = Mathf.Round(pulse * 32f) / 32f;
        if (Mathf.Abs(pulse - lastAppliedGlowPulse) < 0.004f &&
            Mathf.Abs(health01 - lastAppliedGlowHealth) < 0.004f)
        {
            return;
        }

        lastAppliedGlowPulse = pulse;
        lastAppliedGlowHealth = health01;

        for (int i = 0; i < parts.Count; i++)
        {
            VisualPart part = parts[i];
            if (part.role != PartRole.Core || part.renderer == null)
            {
                continue;
            }

            Color core = GetRoleColor(part.role);
            // The core's dim range stops at 60 percent rather than ApplyPalette's 52, and its
            // emission follows the pulse times 1.55.
            Color coreColor = Color.Lerp(ScaleRgb(core, 0.6f), core, health01);
            MaterialHelper.SetBaseAndEmission(part.renderer, coreColor, ScaleRgb(coreColor, 1.55f * pulse));
        }
    }

    private Color GetRoleColor(PartRole role)
    {
        // Without a tier these built-in colours are used. Only a small share reaches each result:
        // 10 percent dark for the stem, 8 percent bright for the cap, 16 percent emission for the
        // core and 6 percent dark for the veil.
        Color bright = hasTier ? tier.bright : new Color(0.44f, 0.78f, 0.4f, 1f);
        Color dark = hasTier ? tier.dark : new Color(0.12f, 0.24f, 0.12f, 1f);
        Color emission = hasTier ? tier.emission : new Color(0.12f, 0.44f, 0.22f, 1f);

        switch (role)
        {
            case PartRole.Stem:
                return Color.Lerp(DefaultStem, dark, 0.1f);
            case PartRole.Cap:
                return Color.Lerp(DefaultCap, bright, 0.08f);
            case PartRole.Spot:
                return DefaultSpot;
            case PartRole.Core:
                return Color.Lerp(DefaultCore, emission, 0.16f);
            case PartRole.Veil:
                return Color.Lerp(DefaultVeil, dark, 0.06f);
            default:
                return Color.white;
        }
    }

    private static Color ScaleRgb(Color color, float scale)
    {
        // Alpha is kept, so only brightness changes.
        return new Color(color.r * scale, color.g * scale, color.b * scale, color.a);
    }
}
