using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Spawn root indicators. 3D mesh roots emerge from the ground at enemy
/// spawn points to show which directions enemies will come from next wave.
/// No UI, no arrows, no text — just interesting mesh sprouting from the earth.
///
/// Public entry points: ShowArrows(int[], List&lt;GameObject&gt;) and ClearAllArrows().
///
/// State machine per root:
///   Underground (hidden) → Rising (-1.5->0.3) → Active (on ground) → Retreating (->-1.5) → destroyed.
///   Once a root has been active for the grace period, it retreats when no enemy
///   from its spawn is left or when the closest one is within the retreat threshold.
///
/// Proximity: rock emission brightens as the closest enemy from that spawn approaches
/// the tree.
/// </summary>
public class SpawnArrowIndicator : MonoBehaviour
{
    // ── Constants ──────────────────────────────────────────────────────────
    const float ROOT_DISTANCE     = 7f;     // 7m along spawn direction
    const float ROOT_Y_HIDDEN     = -1.5f;  // underground start
    const float ROOT_Y_VISIBLE    = 0.3f;   // above ground when rising
    const float RISE_DURATION     = 4f;     // seconds
    const float RETREAT_DURATION  = 3f;     // seconds
    const float RETREAT_THRESHOLD = 20f;    // meters — enemy this close to tower starts retreat
    const float BODY_DIAMETER     = 0.8f;   // bark log thickness
    const float BODY_LENGTH       = 3.5f;   // log length
    const float TIP_RADIUS        = 0.4f;   // visible roots, not a wall
    const float TIP_HEIGHT        = 1.2f;   // smaller, readable
    const int   ROCKS_PER_ROOT    = 3;      // mana rocks per root
    const float ROCK_SIZE         = 0.35f;  // rock diameter
    const float SHAKE_INTENSITY   = 0.04f;  // ground tremor during rise
    const float SHAKE_SPEED       = 30f;    // Hz of shake oscillation
    const float ACTIVE_GRACE_PERIOD = 8f;   // seconds a root stays active before it may retreat

    // ── State ──────────────────────────────────────────────────────────────
    List<RootData> activeRoots = new List<RootData>();

    // Earthy root palette. Body brown, rocks dim → cyan emission.
    static readonly Color rootBrown    = new Color(0.45f, 0.28f, 0.15f);
    static readonly Color rockGlowBright = new Color(0f, 0.8f, 1f) * 1.2f; // cyan HDR
    static readonly Color rockGlowOff  = Color.black;

    // ── Nested types ───────────────────────────────────────────────────────
    class RootData
    {
        public GameObject rootObj;
        public Renderer   bodyRenderer;
        public Renderer   tipRenderer;
        public Material   bodyMat;
        public Material   tipMat;
        public Material[] rockMats;            // rocks per root
        public Transform[] rockTransforms;     // rock child transforms
        public int        spawnIndex;
        public float      spawnDist;           // distance from spawn to tree
        public RootPhase  phase;
        public float      activeStartTime = 0f; // when root entered Active phase
    }

    enum RootPhase
    {
        Underground,
        Rising,
        Active,
        Retreating,
        Gone
    }

    // ── Public API ─────────────────────────────────────────────────────────

    /// <summary>
    /// Sprout 3D roots at each given spawn point, replacing any existing roots.
    /// </summary>
    public void ShowArrows(int[] spawnIndices, List<GameObject> enemies)
    {
        // Clearing first also stops every rise and retreat coroutine from an earlier call, so
        // ShowArrows always replaces the previous roots rather than adding to them.
        ClearAllArrows();

        // Read tree position once — Update re-reads it every frame.
        Vector3 treeXZ = Vector3.zero;
        if (TreeHealth.Instance != null)
        {
            treeXZ = TreeHealth.Instance.transform.position;
        }
        // Flatten Y — roots emerge from the ground, never inherit tree height.
        treeXZ.y = 0f;

        // One root per entry. Duplicate indices give overlapping roots at the same spot, and an
        // empty array leaves no roots at all after the clear.
        for (int i = 0; i < spawnIndices.Length; i++)
        {
            int spawnIdx = spawnIndices[i];

            // Spawn direction from WaveManager.
            Vector3 spawnDir = WaveManager.GetSpawnDirection(spawnIdx);

            // Start position: 7m along direction from tree XZ, underground.
            Vector3 startPos = treeXZ + spawnDir * ROOT_DISTANCE;
            // Starting at -1.5 keeps the root out of sight until RiseRoot lifts it.
            startPos.y = ROOT_Y_HIDDEN;

            // Distance from spawn point to tree for proximity tracking (XZ only).
            float spawnDist = 50f; // fallback
            if (WaveManager.Instance != null)
            {
                Vector3 spawnPos = WaveManager.Instance.GetSpawnPointPosition(spawnIdx);
                spawnPos.y = 0f;
                spawnDist = Vector3.Distance(spawnPos, treeXZ);
                // A spawn point under 1m from the tree is treated as unusable and replaced by 50m,
                // so the brightness ramp in Update still has a span to work over.
                if (spawnDist < 1f) spawnDist = 50f; // fallback if position invalid
            }

            // Create root mesh.
            Renderer rootBody, rootTip;
            Material bodyMat, tipMat;
            Material[] rockMats;
            Transform[] rockTransforms;
            // CreateRootMesh sets only the rotation. The position is applied afterwards, so the
            // rotation is unaffected.
            GameObject rootObj = CreateRootMesh(spawnDir, out rootBody, out rootTip, out bodyMat, out tipMat, out rockMats, out rockTransforms);
            rootObj.transform.position = startPos;
            rootObj.name = $"SpawnRoot_{spawnIdx}";
            ApplyDitherSilhouette(rootObj);

            // Track root data.
            RootData rd = new RootData
            {
                rootObj    = rootObj,
                bodyRenderer = rootBody,
                tipRenderer  = rootTip,
                bodyMat    = bodyMat,
                tipMat     = tipMat,
                rockMats   = rockMats,
                rockTransforms = rockTransforms,
                spawnIndex = spawnIdx,
                spawnDist  = spawnDist,
                phase      = RootPhase.Underground
            };
            // The root goes into the list before its coroutine runs. Update skips it while it is
            // Underground or Rising.
            activeRoots.Add(rd);

            // Start rising coroutine.
            StartCoroutine(RiseRoot(rd));
        }
    }

    /// <summary>
    /// Instant cleanup — stops all root animations and destroys every root.
    /// </summary>
    public void ClearAllArrows()
    {
        // This stops every coroutine on this component, retreats included. Retreating roots are
        // destroyed here instead of finishing their sink.
        StopAllCoroutines();
        for (int i = 0; i < activeRoots.Count; i++)
        {
            if (activeRoots[i].rootObj != null)
            {
                Destroy(activeRoots[i].rootObj);
            }
        }
        activeRoots.Clear();
    }

    // ── Update: proximity-driven emission and retreat triggers ──────────────
    void Update()
    {
        if (activeRoots.Count == 0) return;

        // Live tree position — TreeHealth.Instance can become available after ShowArrows fired.
        Vector3 treeXZ = Vector3.zero;
        if (TreeHealth.Instance != null)
        {
            treeXZ = TreeHealth.Instance.transform.position;
        }

        // Walking backwards lets RemoveAt drop entries without skipping the next one.
        for (int i = activeRoots.Count - 1; i >= 0; i--)
        {
            RootData rd = activeRoots[i];
            // Unity's null check also catches objects that were destroyed elsewhere. Their entries
            // are pruned here.
            if (rd.rootObj == null)
            {
                activeRoots.RemoveAt(i);
                continue;
            }

            // Only active (visible on ground) roots respond to proximity.
            if (rd.phase != RootPhase.Active) continue;

            // Find closest alive enemy from this spawn point.
            float closestDist = GetClosestEnemyDistance(rd.spawnIndex, treeXZ);

            // No enemies from this spawn left — auto-retreat after grace period expires.
            // Grace: counted from the moment the root became Active.
            bool graceExpired = Time.time - rd.activeStartTime >= ACTIVE_GRACE_PERIOD;
            // GetClosestEnemyDistance returns float.MaxValue when no living enemy from this spawn
            // exists.
            bool noEnemiesLeft = closestDist >= float.MaxValue;
            if (noEnemiesLeft && graceExpired)
            {
                // The phase is set before the coroutine starts, so later frames skip this root and
                // never start a second retreat.
                rd.phase = RootPhase.Retreating;
                StartCoroutine(RetreatRoot(rd));
                continue;
            }

            // Enemy within retreat threshold AND grace expired → retreat.
            if (closestDist <= RETREAT_THRESHOLD && graceExpired)
            {
                rd.phase = RootPhase.Retreating;
                StartCoroutine(RetreatRoot(rd));
                continue;
            }

            // Update emission based on proximity (closer = brighter).
            float maxDist = rd.spawnDist > 0f ? rd.spawnDist : 50f;
            // Example with spawnDist 50 and threshold 20: an enemy at 50m or farther gives t=0
            // (dark), at 35m t=0.5, and at 20m or closer t=1. With no enemies, MaxValue clamps the
            // ratio to 1, so t=0.
            float t = 1f - Mathf.Clamp01((closestDist - RETREAT_THRESHOLD) / (maxDist - RETREAT_THRESHOLD));
            Color targetEmission = Color.Lerp(rockGlowOff, rockGlowBright, t);
            SetRockEmission(rd, targetEmission);
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    void SetRockEmission(RootData rd, Color emission)
    {
        if (rd.rockMats == null) return;
        for (int i = 0; i < rd.rockMats.Length; i++)
        {
            if (rd.rockMats[i] != null)
            {
                // Each root owns its rock material instances, so this changes only this root's
                // glow.
                rd.rockMats[i].SetColor("_EmissionColor", emission);
            }
        }
    }

    float GetClosestEnemyDistance(int spawnIndex, Vector3 treeXZ)
    {
        float closest = float.MaxValue;
        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI ai = enemies[i];
            // Only living enemies from this spawn index count. Destroyed or dead ones are ignored.
            if (ai == null || !ai.IsAlive()) continue;
            if (ai.spawnPointIndex != spawnIndex) continue;
            float d = Vector3.Distance(ai.transform.position, treeXZ);
            if (d < closest) closest = d;
        }
        return closest;
    }

    /// <summary>Applies the dither silhouette material to the root, from the tree, the skin manager or resources.</summary>
    static void ApplyDitherSilhouette(GameObject root)
    {
        if (root == null) return;

        // Lookup order is the tree's material, then the skin manager's, then a Resources asset. If
        // all three are missing, the root keeps its own materials.
        Material ditherMat = TreeHealth.Instance != null ? TreeHealth.Instance.SilhouetteMaterial : null;
        if (ditherMat == null && CharacterSkinManager.Instance != null)
        {
            ditherMat = CharacterSkinManager.Instance.DitherMaterial;
        }
        if (ditherMat == null)
        {
            ditherMat = Resources.Load<Material>("DitherBlue");
        }
        if (ditherMat != null)
        {
            DitherHelper.ApplyTo(root, ditherMat);
        }
    }

    /// <summary>Rise phase: 0 → 4 seconds, underground → ground. Shake fades from SHAKE_INTENSITY to 0.</summary>
    System.Collections.IEnumerator RiseRoot(RootData rd)
    {
        if (rd.rootObj == null) yield break;

        rd.phase = RootPhase.Rising;
        Vector3 pos = rd.rootObj.transform.position;
        float baseX = pos.x;
        float baseZ = pos.z;

        float elapsed = 0f;
        // The last frame can overshoot RISE_DURATION, but SmoothStep clamps t to 1, so Y never
        // passes ROOT_Y_VISIBLE.
        while (elapsed < RISE_DURATION)
        {
            if (rd.rootObj == null) yield break;

            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / RISE_DURATION);

            // Y rises from underground to slightly above ground.
            pos.y = Mathf.Lerp(ROOT_Y_HIDDEN, ROOT_Y_VISIBLE, t);

            // Shake: oscillate X/Z around base, decays as root emerges.
            float shakeAmp = SHAKE_INTENSITY * (1f - t);
            // Z runs 1.3x faster than X, so the tremor traces a loop instead of a line. Its
            // amplitude, 0.04*(1-t), reaches 0 as the rise ends.
            pos.x = baseX + Mathf.Sin(elapsed * SHAKE_SPEED) * shakeAmp;
            pos.z = baseZ + Mathf.Cos(elapsed * SHAKE_SPEED * 1.3f) * shakeAmp;

            rd.rootObj.transform.position = pos;
            yield return null;
        }

        // Settle exactly.
        pos.x = baseX;
        // Snapping removes any leftover shake offset. Active starts here, and so does the grace
        // period Update measures.
        pos.z = baseZ;
        pos.y = ROOT_Y_VISIBLE;
        rd.rootObj.transform.position = pos;
        rd.phase = RootPhase.Active;
        rd.activeStartTime = Time.time;
    }

    /// <summary>Retreat phase: 3 seconds, ground → underground. Shake swells and fades while sinking.</summary>
    System.Collections.IEnumerator RetreatRoot(RootData rd)
    {
        if (rd.rootObj == null) yield break;

        Vector3 pos = rd.rootObj.transform.position;
        // The sink starts from the current Y, not from ROOT_Y_VISIBLE.
        float startY = pos.y;
        float baseX = pos.x;
        float baseZ = pos.z;

        float elapsed = 0f;
        while (elapsed < RETREAT_DURATION)
        {
            if (rd.rootObj == null) yield break;

            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / RETREAT_DURATION);

            pos.y = Mathf.Lerp(startY, ROOT_Y_HIDDEN, t);

            // Shake follows a sine arc over the retreat-local t (0→1 over retreat duration).
            float shakeAmp = SHAKE_INTENSITY * Mathf.Sin(t * Mathf.PI);
            pos.x = baseX + Mathf.Sin(elapsed * SHAKE_SPEED) * shakeAmp;
            pos.z = baseZ + Mathf.Cos(elapsed * SHAKE_SPEED * 1.3f) * shakeAmp;

            rd.rootObj.transform.position = pos;

            // Fade emission to black during retreat.
            Color fadeEmission = Color.Lerp(rockGlowBright, Color.black, t);
            SetRockEmission(rd, fadeEmission);

            yield return null;
        }

        rd.phase = RootPhase.Gone;
        if (rd.rootObj != null)
        {
            // Destroy takes effect at the end of the frame. Deactivating hides the root right
            // away.
            rd.rootObj.SetActive(false);
            Destroy(rd.rootObj);
        }
        // The entry is removed here, outside Update's loop, so the reverse walk there is not
        // disturbed.
        activeRoots.Remove(rd);
    }

    /// <summary>Setup URP Lit material for earthy brown root.</summary>
    Material SetupRootMaterial(Renderer rend)
    {
        if (rend == null) return null;

        // If URP Lit cannot be found, the primitive's existing material is copied instead, so the
        // renderer always gets a material.
        Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
        Material mat;
        if (urpLit != null)
        {
            mat = new Material(urpLit);
        }
        else
        {
            mat = new Material(rend.material);
        }

        // These settings force opaque blending, depth writes and the geometry queue (2000),
        // whatever the source material was.
        mat.SetFloat("_Surface", 0f);  // Opaque
        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        mat.SetInt("_ZWrite", 1);
        mat.SetOverrideTag("RenderType", "Opaque");
        mat.renderQueue = 2000;
        mat.SetFloat("_Smoothness", 0f);  // rough
        mat.SetColor("_BaseColor", rootBrown);
        mat.DisableKeyword("_EMISSION");

        // The returned instance is the one kept in RootData for later edits.
        rend.material = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;

        return mat;
    }

    /// <summary>Setup URP Lit material for mana rock (emissive, starts dark).</summary>
    Material SetupRockMaterial(Renderer rend)
    {
        if (rend == null) return null;

        Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
        Material mat;
        if (urpLit != null)
        {
            mat = new Material(urpLit);
        }
        else
        {
            mat = new Material(rend.material);
        }

        mat.SetFloat("_Surface", 0f);  // Opaque
        mat.SetFloat("_Smoothness", 0.3f);  // slightly crystalline
        mat.SetColor("_BaseColor", new Color(0.1f, 0.1f, 0.15f));  // dark slate
        mat.EnableKeyword("_EMISSION");
        mat.SetColor("_EmissionColor", rockGlowOff);  // start dim, Update() ramps

        // Enable bloom extraction.
        mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;

        rend.material = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;

        return mat;
    }

    /// <summary>Build the root mesh container with body (log), tip (cone), and mana rocks.</summary>
    GameObject CreateRootMesh(Vector3 direction, out Renderer outBodyRend, out Renderer outTipRend,
        out Material outBodyMat, out Material outTipMat,
        out Material[] outRockMats, out Transform[] outRockTransforms)
    {
        GameObject root = new GameObject("SpawnRoot");

        int rootLayer = LayerMask.NameToLayer("Pickups");

        // Body: horizontal cylinder (log) lying flat on ground.
        float bodyXZ       = BODY_DIAMETER;
        float bodyLength   = BODY_LENGTH;

        GameObject bodyObj = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        bodyObj.name = "RootBody";
        bodyObj.transform.SetParent(root.transform, false);
        // The Unity cylinder's axis is local Y and it is 2 units tall. The 90° X turn lays it
        // along local +Z, and a half-length Y scale gives 1.75*2 = 3.5m.
        bodyObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);  // lay horizontal
        bodyObj.transform.localScale = new Vector3(bodyXZ, bodyLength * 0.5f, bodyXZ);
        // Root body on ground surface — Y=0.2 (above ground, partially underground visually).
        bodyObj.transform.localPosition = new Vector3(0f, 0.2f, 0f);

        Collider bodyCol = bodyObj.GetComponent<Collider>();
        // Colliders are removed so roots never block movement or raycasts.
        if (bodyCol != null) Object.Destroy(bodyCol);
        bodyObj.layer = rootLayer;

        MeshRenderer bodyMeshRend = bodyObj.GetComponent<MeshRenderer>();
        outBodyMat = SetupRootMaterial(bodyMeshRend);
        outBodyRend = bodyMeshRend;

        // Tip: cone pointing away from tree (local +Z after parent rotation).
        // Tip geometry is constants — hand-built 12-sided cone mesh.
        const float tipRadius = TIP_RADIUS;
        const float tipHeight = TIP_HEIGHT;

        GameObject tipObj = new GameObject("RootTip");
        tipObj.transform.SetParent(root.transform, false);

        MeshFilter tipMF = tipObj.AddComponent<MeshFilter>();
        MeshRenderer tipMR = tipObj.AddComponent<MeshRenderer>();
        // The cone has 12 sides, a 0.4m radius and a 1.2m height.
        tipMF.mesh = BuildConeMesh(12, tipRadius, tipHeight);
        // Cone axis rotated onto local +Z; the parent is later turned toward the spawn direction.
        tipObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        // z = 1.75 is the far end of the log, which spans -1.75 to 1.75, so the cone starts where
        // the log ends.
        tipObj.transform.localPosition = new Vector3(0f, 0.2f, bodyLength * 0.5f);
        tipObj.layer = rootLayer;

        // Tip gets a copy of the body material.
        outTipMat = new Material(outBodyMat);
        tipMR.material = outTipMat;
        tipMR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tipMR.receiveShadows = false;
        outTipRend = tipMR;

        // Mana rocks: emissive rock spheres along the log body.
        outRockMats = new Material[ROCKS_PER_ROOT];
        outRockTransforms = new Transform[ROCKS_PER_ROOT];

        for (int r = 0; r < ROCKS_PER_ROOT; r++)
        {
            GameObject rockObj = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            rockObj.name = $"ManaRock_{r}";
            rockObj.transform.SetParent(bodyObj.transform, false);

            Collider rockCol = rockObj.GetComponent<Collider>();
            if (rockCol != null) Object.Destroy(rockCol);
            rockObj.layer = rootLayer;

            // Place along upper portion of log — distribute across Y-axis.
            float rockY = Mathf.Lerp(-0.3f, 0.3f, (r + 0.5f) / ROCKS_PER_ROOT);
            float rockZ = (r % 2 == 0) ? 0.5f : -0.5f; // alternate sides
            rockObj.transform.localPosition = new Vector3(rockZ, rockY, 0f);
            // The local scale of 0.4375 is multiplied by the parent's (0.8, 1.75, 0.8), so the
            // rocks come out stretched along the log.
            rockObj.transform.localScale = Vector3.one * (ROCK_SIZE * 1.25f);

            MeshRenderer rockMeshRend = rockObj.GetComponent<MeshRenderer>();
            outRockMats[r] = SetupRockMaterial(rockMeshRend);
            outRockTransforms[r] = rockObj.transform;
        }

        // Orient root along the spawn direction. Y zeroed so roots emerge flat from ground.
        direction.y = 0f;
        // A zero or near-vertical direction leaves the default rotation, because LookRotation
        // needs a usable horizontal vector.
        if (direction.sqrMagnitude > 0.01f)
        {
            root.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        return root;
    }

    /// <summary>Build a cone mesh for the root tip.</summary>
    Mesh BuildConeMesh(int sides, float radius, float height)
    {
        // Vertex 0 is the base centre, vertices 1..sides are the rim, and vertex sides+1 is the
        // apex. Each side needs one base and one side triangle, which is 6 indices.
        Vector3[] verts = new Vector3[sides + 2];
        int[] tris = new int[sides * 6];

        verts[0] = Vector3.zero;
        verts[sides + 1] = new Vector3(0f, height, 0f);

        for (int i = 0; i < sides; i++)
        {
            float angle = i * Mathf.PI * 2f / sides;
            verts[i + 1] = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        for (int i = 0; i < sides; i++)
        {
            // The modulo closes the ring: the last rim vertex joins the first.
            int next = (i + 1) % sides; // connect last to first
            // Base face winding: CW from outside (-Y normal).
            tris[i * 6 + 0] = 0;
            tris[i * 6 + 1] = i + 1;
            tris[i * 6 + 2] = next + 1;
            // Side face winding: CW from outside (outward normal).
            tris[i * 6 + 3] = next + 1;
            tris[i * 6 + 4] = i + 1;
            tris[i * 6 + 5] = sides + 1;
        }

        Mesh mesh = new Mesh { vertices = verts, triangles = tris };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
