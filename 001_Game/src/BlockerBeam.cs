using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One panel of the blocker's beam: a collider slab without a renderer, a glowing lens with a
/// rim along its lower and upper edge, a node at each end, and lightning bolts running between them.
/// </summary>
public class BlockerBeam
{
    static Transform holder;
    GameObject body;
    Transform bodyT;
    Transform glowT;
    static Material slabMat;
    static Material rimMat;
    const float RimThickness = 0.055f; // fraction of the lens height
    const float RimWiden = 1.7f; // width past the slab's sides
    static float flareUntil;
    static float flareSeconds;
    GameObject nodeA;
    GameObject nodeB;
    readonly GameObject[] arcs = new GameObject[ArcBeams];
    float nextArcAt;
    // Last line placed, for Carry.
    Vector3 lastStart;
    Vector3 lastEnd;
    bool hasLast;
    bool moved = true; // a fresh one has not been placed, so it goes to Place's spot

    const int ArcSegments = 12;
    const int ArcBeams = 3;
    const float ArcBeat = 0.07f; // seconds a bolt runs before it is new

    static readonly Color SlabPurple = new Color(0.52f, 0.26f, 0.95f);
    static readonly Color ArcPurple = new Color(0.8f, 0.55f, 1f);
    static readonly Color NodePurple = new Color(0.9f, 0.7f, 1f);

    public static BlockerBeam Take()
    {
        // Parked beams whose body was destroyed are thrown away, so Take only returns a beam with
        // a live body or a new one.
        while (Parked.Count > 0)
        {
            int last = Parked.Count - 1;
            BlockerBeam b = Parked[last];
            Parked.RemoveAt(last);
            if (b != null && b.body != null)
            {
                return b;
            }
        }
        return new BlockerBeam();
    }

    public static void Give(BlockerBeam b)
    {
        if (b == null)
        {
            return;
        }
        // Clearing the last line stops Carry from judging a reused beam against where it stood
        // before it was parked.
        b.hasLast = false;
        b.Hide();
        // The Contains check keeps a beam that is given twice from being handed out to two owners.
        if (b.body != null && !Parked.Contains(b))
        {
            Parked.Add(b);
        }
    }

    public void Place(Vector3 start, Vector3 end, float floorY, float height, float thickness, float nodeY, float nodeSize, float glowHeight)
    {
        Vector3 flat = end - start;
        flat.y = 0f;
        float length = flat.magnitude;
        // Lines shorter than 0.05 on the ground plane are hidden. Below that, LookRotation and the
        // division by length would be unstable.
        if (length < 0.05f)
        {
            Hide();
            return;
        }
        // The line is recorded before Build, so Carry has a reference even on the frame the beam
        // is first made.
        lastStart = start;
        lastEnd = end;
        hasLast = true;

        Build();
        if (body == null)
        {
            return;
        }

        Vector3 center = new Vector3((start.x + end.x) * 0.5f, floorY + height * 0.5f,
            (start.z + end.z) * 0.5f);

        Quaternion rot = Quaternion.LookRotation(flat / length, Vector3.up);
        Vector3 scale = new Vector3(thickness, height, length);
        // Transform writes happen only on a change or after a rebuild, since Place is called every
        // frame for a static wall.
        if (moved || bodyT.position != center || bodyT.rotation != rot || bodyT.localScale != scale)
        {
            bodyT.SetPositionAndRotation(center, rot);
            bodyT.localScale = scale;
            // The glow is only glowHeight tall and centred on the node height.
            if (glowT != null)
            {
                // The glow's scale and offset are fractions of the parent's height. For example, a
                // glowHeight of 0.5 on a 2 tall body gives a y scale of 0.25. With nodeY 0.5 above
                // the centre, the offset is 0.25.
                float lit = Mathf.Clamp(glowHeight, 0.02f, height);
                glowT.localScale = new Vector3(1f, lit / height, 1f);
                glowT.localPosition = new Vector3(0f, (nodeY - center.y) / height, 0f);
            }
            moved = false;
        }
        if (!body.activeSelf)
        {
            body.SetActive(true);
        }

        Vector3 a = new Vector3(start.x, nodeY, start.z);
        Vector3 b = new Vector3(end.x, nodeY, end.z);
        PlaceNode(ref nodeA, a, nodeSize);
        PlaceNode(ref nodeB, b, nodeSize);

        // Re-jitter on a beat, not every frame, or it reads like flicker rather than living light.
        // Re-aim the three persistent bolts, rather than spending three a beat to replace them.
        if (Time.time < nextArcAt)
        {
            return;
        }
        // Each beat is 0.07s jittered by ±30%, or 0.049 to 0.091s, so the three bolts do not pulse
        // in lockstep.
        nextArcAt = Time.time + ArcBeat * Random.Range(0.7f, 1.3f);
        float arcThickness = Mathf.Max(0.02f, nodeSize * 0.55f);
        for (int i = 0; i < ArcBeams; i++)
        {
            if (arcs[i] == null)
            {
                arcs[i] = ElementalVFX.Lightning(a, b, ArcPurple, arcThickness, ArcSegments);
            }
            else
            {
                ElementalVFX.ReJitter(arcs[i], a, b, arcThickness, ArcSegments);
            }
            if (arcs[i] != null && !arcs[i].activeSelf)
            {
                arcs[i].SetActive(true);
            }
        }
    }

    /// <summary>
    /// Whether point, judged by its side of the last placed line, was crossed by the move to this
    /// line and now lies within clearance of it. push is the side to move it to, distance how far.
    /// </summary>
    public bool Carry(Vector3 start, Vector3 end, Vector3 point, float clearance, out Vector3 push, out float distance)
    {
        push = Vector3.zero;
        distance = 0f;
        if (!hasLast)
        {
            return false;
        }
        Vector3 flat = end - start;
        flat.y = 0f;
        float length = flat.magnitude;
        if (length < 0.05f)
        {
            return false;
        }

        Vector3 along = flat / length;
        Vector3 normal = Vector3.Cross(Vector3.up, along);
        Vector3 lastFlat = lastEnd - lastStart;
        lastFlat.y = 0f;
        // 0.0025 is 0.05 squared, the same short-line cutoff as Place.
        if (lastFlat.sqrMagnitude < 0.0025f)
        {
            return false;
        }

        Vector3 lastNormal = Vector3.Cross(Vector3.up, lastFlat.normalized);
        Vector3 p = new Vector3(point.x, 0f, point.z);
        Vector3 toLastStart = p - new Vector3(lastStart.x, 0f, lastStart.z);
        Vector3 toStart = p - new Vector3(start.x, 0f, start.z);
        float lastWide = Vector3.Dot(toLastStart, lastNormal);
        float wide = Vector3.Dot(toStart, normal);
        float alongDist = Vector3.Dot(toStart, along);
        // Points past either end, beyond the clearance, are not carried. The wall ends there.
        if (alongDist < -clearance || alongDist > length + clearance)
        {
            return false;
        }
        // sign picks the side the point was on relative to the last line, so the push keeps it on
        // that side.
        float sign = lastWide >= 0f ? 1f : -1f;
        // across is how far the line moved toward the point along that side's normal. Zero or
        // negative means it moved away or held still.
        float across = (lastWide - wide) * sign;
        if (across <= 0.0001f)
        {
            return false;
        }
        // A move of more than 1 unit in a frame is treated as a jump rather than a sweep, and
        // nothing is carried.
        if (across > 1f)
        {
            return false;
        }
        float on = wide * sign;
        if (on >= clearance)
        {
            return false;
        }
        // Points already further behind the new line than this move could sweep were behind the
        // old one too. They are left alone.
        if (on < -clearance - across)
        {
            return false;
        }

        // For example, with a clearance of 0.5 and the point 0.2 in front of the line, it is
        // pushed 0.3 to sit at the clearance.
        distance = clearance - on;
        push = normal * sign;
        return true;
    }

    public void Hide()
    {
        if (body != null && body.activeSelf)
        {
            body.SetActive(false);
        }
        if (nodeA != null && nodeA.activeSelf)
        {
            nodeA.SetActive(false);
        }
        if (nodeB != null && nodeB.activeSelf)
        {
            nodeB.SetActive(false);
        }
        for (int i = 0; i < ArcBeams; i++)
        {
            if (arcs[i] == null)
            {
                continue;
            }
            // Bolts are handed back to the effect pool rather than kept hidden, and Place asks for
            // new ones on the next beat.
            ElementalVFX.ReleaseBolt(arcs[i]);
            arcs[i] = null;
        }
    }

    void Build()
    {
        if (body != null)
        {
            return;
        }
        if (holder == null)
        {
            holder = new GameObject("BlockerBeams").transform;
        }
        // A rebuilt body forces the next Place to write its transform even if the values look
        // unchanged.
        moved = true;

        // The collider body draws nothing; the glow is a child cube.
        body = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        body.name = "BlockerBeamBlocker";
        body.AddComponent<CombatCleanupTag>();
        bodyT = body.transform;
        bodyT.SetParent(holder, true);
        Renderer blockerMesh = body.GetComponent<Renderer>();
        if (blockerMesh != null)
        {
            Object.Destroy(blockerMesh);
        }
        MeshFilter blockerFilter = body.GetComponent<MeshFilter>();
        if (blockerFilter != null)
        {
            Object.Destroy(blockerFilter);
        }

        GameObject visual = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        visual.name = "BlockerBeam";
        Collider glowCollider = visual.GetComponent<Collider>();
        if (glowCollider != null)
        {
            Object.Destroy(glowCollider);
        }
        glowT = visual.transform;
        glowT.SetParent(bodyT, false);
        glowT.localRotation = Quaternion.identity;
        Renderer r = visual.GetComponent<Renderer>();
        if (r != null)
        {
            Material m = SlabMaterial();
            if (m != null)
            {
                r.sharedMaterial = m;
            }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // A bright rim along the lower and upper edge of the glow.
        MakeRim("BeamLowerRim", -0.5f);
        MakeRim("BeamUpperRim", 0.5f);
    }

    void MakeRim(string name, float atY)
    {
        GameObject rim = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        rim.name = name;
        Collider bar = rim.GetComponent<Collider>();
        if (bar != null)
        {
            Object.Destroy(bar);
        }
        Transform rt = rim.transform;
        rt.SetParent(glowT, false);
        rt.localRotation = Quaternion.identity;
        // A sliver of the glow's height, widened past its sides.
        rt.localScale = new Vector3(RimWiden, RimThickness, 1.004f);
        // The rim is moved inward by half its thickness to sit inside the edge. For an atY of 0.5
        // it lands at 0.4725.
        rt.localPosition = new Vector3(0f, atY - Mathf.Sign(atY) * RimThickness * 0.5f, 0f);
        Renderer r = rim.GetComponent<Renderer>();
        if (r != null)
        {
            Material m = RimMaterial();
            if (m != null)
            {
                r.sharedMaterial = m;
            }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }

    void PlaceNode(ref GameObject node, Vector3 at, float size)
    {
        if (node == null)
        {
            if (holder == null)
            {
                holder = new GameObject("BlockerBeams").transform;
            }
            node = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            node.name = "BlockerBeamNode";
            node.AddComponent<CombatCleanupTag>();
            Collider c = node.GetComponent<Collider>();
            if (c != null)
            {
                Object.Destroy(c);
            }
            node.transform.SetParent(holder, true);
            Renderer r = node.GetComponent<Renderer>();
            if (r != null)
            {
                // Each node gets its own glow material from MakeGlowMat. These are not shared the
                // way the slab and rim are.
                r.sharedMaterial = ElementalVFX.MakeGlowMat(NodePurple, true);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }
        node.transform.position = at;
        node.transform.localScale = Vector3.one * size;
        if (!node.activeSelf)
        {
            node.SetActive(true);
        }
    }

    /// <summary>
    /// Brighten the rim and the lens, fading back over this many seconds (at least 0.05).
    /// </summary>
    public static void Flare(float seconds)
    {
        // The 0.05 floor keeps the fade division in Pulse away from zero.
        flareSeconds = Mathf.Max(0.05f, seconds);
        flareUntil = Time.time + flareSeconds;
    }

    static Material SlabMaterial()
    {
        if (slabMat == null)
        {
            // The slab's queue of 3000 draws before the rim's 3001, so the rim lies over the lens.
            slabMat = MakeWallMaterial("BlockerWallSlab", 3000);
        }
        return slabMat;
    }

    static Material RimMaterial()
    {
        if (rimMat == null)
        {
            rimMat = MakeWallMaterial("BlockerWallRim", 3001);
        }
        return rimMat;
    }

    /// <summary>
    /// A transparent material on URP Unlit, falling back to URP Lit and then Sprites/Default;
    /// null if none of them is found.
    /// </summary>
    static Material MakeWallMaterial(string name, int queue)
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null)
        {
            sh = Shader.Find("Universal Render Pipeline/Lit");
        }
        if (sh == null)
        {
            sh = Shader.Find("Sprites/Default");
        }
        if (sh == null)
        {
            return null;
        }

        Material m = new Material(sh) { name = name };
        // These are URP surface properties that switch the material to alpha-blended transparency.
        // Sprites/Default ignores them and is already transparent.
        m.SetFloat("_Surface", 1f);
        m.SetFloat("_Blend", 0f);
        m.SetOverrideTag("RenderType", "Transparent");
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // Depth writes are off, so the lens does not hide what lies behind it.
        m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = queue;
        return m;
    }

    // The materials are shared, so once a frame is enough.
    public static void Pulse()
    {
        if (pulseFrame == Time.frameCount)
        {
            return;
        }
        pulseFrame = Time.frameCount;
        // pulse swings 0 to 1 with a period of about 1.14s (2π/5.5).
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 5.5f);
        // Flare strength, fading from 1 to 0 over the flare.
        float s = flareUntil > Time.time
            ? Mathf.Clamp01((flareUntil - Time.time) / Mathf.Max(0.01f, flareSeconds)) : 0f;
        // When idle, lens alpha breathes between 0.16 and 0.25. At the peak of a flare it reaches
        // 0.62.
        float lens = Mathf.Lerp(0.16f + 0.09f * pulse, 0.62f, s);
        float rim = Mathf.Lerp(0.7f + 0.25f * pulse, 1f, s);
        Color lensC = Color.Lerp(SlabPurple, Color.white, s * 0.55f);
        Color rimC = Color.Lerp(ArcPurple, Color.white, s * 0.7f);
        Tint(SlabMaterial(), new Color(lensC.r, lensC.g, lensC.b, lens));
        Tint(RimMaterial(), new Color(rimC.r, rimC.g, rimC.b, rim));
    }

    static int pulseFrame = -1;

    static void Tint(Material m, Color c)
    {
        if (m == null)
        {
            return;
        }
        m.SetColor("_BaseColor", c);
        // Both names are set because URP shaders read _BaseColor and Sprites/Default reads _Color.
        m.SetColor("_Color", c);
    }

    // Beams handed back by Give, reused by Take.
    static readonly List<BlockerBeam> Parked = new List<BlockerBeam>(8);
}
