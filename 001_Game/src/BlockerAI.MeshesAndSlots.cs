/*
 * Builds the blocker's cached meshes and runs the cage that blockers form around the player. A
 * rounded cube and several eye meshes are generated once and kept in static fields. A slot table
 * maps slot numbers to ring corners, and each slot's position comes from the shared trap anchor,
 * the ring half-width and the cage scale. UpdateTrap drives a static cage state through Escort (a
 * scaled-up box that slides after the player), Shrink (the box snapped to unscaled size once every
 * usable slot is held on station) and Set (flash once every usable slot has locked or a timeout
 * passes), and ClearTrapAnchor resets that state when the player gets out. Station checks, spare
 * lookups and anchor legalization against the arena edge and the tree feed these phase changes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Blocker -- takes a corner of the cage that shuts around the player.
/// Corners come from a ring schedule: ring 0 is the inner box, each next ring is a
/// step larger. Once every usable corner is on station the box shrinks around the
/// player, and once every corner has locked the cage flashes shut.
/// </summary>
public partial class BlockerAI : BaseEnemyAI
{
    /// <summary>Shared rounded-corner cube mesh (bevel radius 0 collapses to the plain box).</summary>
    protected static Mesh SharedRoundedBoxMesh()
    {
        // The mesh is built on the first call and the same instance is returned to every later
        // caller.
        if (sharedRoundedBox != null)
            return sharedRoundedBox;
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var tris = new List<int>();
        // For each face these tables give its axis normal, the grid's origin corner and the two
        // unit steps u and v that span it. Together the faces cover the unit cube from -0.5 to
        // 0.5.
        Vector3[] faceNormals =
        {
            new Vector3(0f, 0f, 1f),
            new Vector3(0f, 0f, -1f),
            new Vector3(0f, -1f, 0f),
            new Vector3(0f, 1f, 0f),
            new Vector3(-1f, 0f, 0f),
            new Vector3(1f, 0f, 0f)
        };
        Vector3[] origins =
        {
            new Vector3(-0.5f, -0.5f, 0.5f),
            new Vector3(0.5f, -0.5f, -0.5f),
            new Vector3(-0.5f, -0.5f, -0.5f),
            new Vector3(-0.5f, 0.5f, 0.5f),
            new Vector3(-0.5f, -0.5f, -0.5f),
            new Vector3(0.5f, -0.5f, 0.5f),
        };
        Vector3[] us =
        {
            new Vector3(1f, 0f, 0f),
            new Vector3(-1f, 0f, 0f),
            new Vector3(1f, 0f, 0f),
            new Vector3(1f, 0f, 0f),
            new Vector3(0f, 0f, 1f),
            new Vector3(0f, 0f, -1f),
        };
        Vector3[] vs =
        {
            new Vector3(0f, 1f, 0f),
            new Vector3(0f, 1f, 0f),
            new Vector3(0f, 0f, 1f),
            new Vector3(0f, 0f, -1f),
            new Vector3(0f, 1f, 0f),
            new Vector3(0f, 1f, 0f),
        };

        // half is the inner box that the rounding wraps around. With r = 0.1 it is 0.4, so only
        // the outer 0.1 near each cube edge gets bent.
        float r = RoundedBoxRadius;
        float half = 0.5f - r;
        var coords = new List<float>();
        // With no radius each face is a single quad, built from the two grid coordinates 0 and 1.
        if (r <= 0.0001f)
        {
            coords.Add(0f);
            coords.Add(1f);
        }
        else
        {
            // This makes two bands of RoundedBoxSegments+1 coordinates each, from 0 to r and from
            // 1-r to 1. With r = 0.1 and 2 segments the coordinates are 0, 0.05, 0.1, 0.9, 0.95
            // and 1, so m = 6 and the flat middle is one wide cell.
            for (int k = 0; k <= RoundedBoxSegments; k++)
                coords.Add(Mathf.Lerp(0f, 0.5f - half, k / (float)RoundedBoxSegments));
            for (int k = 0; k <= RoundedBoxSegments; k++)
                coords.Add(Mathf.Lerp(0.5f + half, 1f, k / (float)RoundedBoxSegments));
        }
        int m = coords.Count;

        for (int f = 0; f < 6; f++)
        {
            int first = verts.Count;
            for (int iu = 0; iu < m; iu++)
            {
                for (int iv = 0; iv < m; iv++)
                {
                    // coords[iv] steps along u and coords[iu] along v, so a vertex's index within
                    // its face is iu * m + iv. The triangle loop below uses the same indexing.
                    Vector3 lp = origins[f] + us[f] * coords[iv] + vs[f] * coords[iu];
                    // The point is first laid on the flat cube face and then pulled onto the
                    // rounded surface. Its normal is taken from the unrounded point.
                    verts.Add(RoundCorner(lp));
                    norms.Add(SurfaceNormal(lp, faceNormals[f]));
                }
            }

            for (int iu = 0; iu < m - 1; iu++)
            {
                for (int iv = 0; iv < m - 1; iv++)
                {
                    // Each grid cell becomes two triangles. id is the cell's corner, d10 is the
                    // next point along u, d01 is the next row along v and d11 is the diagonal.
                    int id = first + iu * m + iv;
                    int d10 = id + 1;
                    int d01 = id + m;
                    int d11 = d01 + 1;
                    tris.Add(id);
                    tris.Add(d10);
                    tris.Add(d01);
                    tris.Add(d10);
                    tris.Add(d11);
                    tris.Add(d01);
                }
            }
        }

        var mesh = new Mesh { name = "BlockerRoundedBox" };
        mesh.SetVertices(verts);
        mesh.SetNormals(norms);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        sharedRoundedBox = mesh;
        return sharedRoundedBox;
    }

    /// <summary>
    /// Flat faces keep their axis normals; only points on the rounded band use
    /// p − clampedPoint, so lighting stays even across the faces.
    /// </summary>
    private static Vector3 SurfaceNormal(Vector3 p, Vector3 faceNormal)
    {
        // A point on a flat face lies past the inner box only along that face's axis, so its
        // offset normalizes to the face normal. At a rounded edge or corner the offset points away
        // from the nearest inner-box point.
        float half = 0.5f - RoundedBoxRadius;
        var clamped = new Vector3(
            Mathf.Clamp(p.x, -half, half),
            Mathf.Clamp(p.y, -half, half),
            Mathf.Clamp(p.z, -half, half));
        var off = p - clamped;
        // The offset is near zero only when the point lies inside the inner box. That happens with
        // radius 0, where half is 0.5, and then the face normal is used instead.
        if (off.sqrMagnitude < 1e-6f)
            return faceNormal;
        return off.normalized;
    }

    /// <summary>
    /// Moves a point to distance RoundedBoxRadius from its nearest inner-box point. With r = 0.1
    /// the cube corner (0.5, 0.5, 0.5) clamps to (0.4, 0.4, 0.4) and ends up about 0.058 further
    /// out on each axis, at roughly (0.458, 0.458, 0.458).
    /// </summary>
    private static Vector3 RoundCorner(Vector3 p)
    {
        float half = 0.5f - RoundedBoxRadius;
        var clamped = new Vector3(
            Mathf.Clamp(p.x, -half, half),
            Mathf.Clamp(p.y, -half, half),
            Mathf.Clamp(p.z, -half, half));
        var off = p - clamped;
        if (off.sqrMagnitude < 1e-6f)
            return p;
        return clamped + off.normalized * RoundedBoxRadius;
    }

    /// <summary>
    /// The face mesh is the calm eyes, so it is the same cached mesh that EyesFor returns for Calm.
    /// </summary>
    protected static Mesh SharedFaceMesh() { return EyesFor(FaceMood.Calm); }

    protected static Mesh EyesFor(FaceMood mood)
    {
        // Each mood's mesh is built on its first request and cached in its own static field. The
        // numbers passed to BuildEyes are spread, height, half-width, half-height and slant.
        switch (mood)
        {
            case FaceMood.Set:
                return eyesSet ?? (eyesSet = BuildEyes("BlockerEyesSet", 0.15f, 0.06f, 0.085f, 0.062f, 0f));
            case FaceMood.Angry:
                // Eyes narrowed toward the middle of the face read as a frown.
                return eyesAngry ?? (eyesAngry = BuildEyes("BlockerEyesAngry", 0.155f, 0.05f, 0.085f, 0.075f, 0.055f));
            case FaceMood.Hurt:
                // Narrow square eyes, set a little higher.
                return eyesHurt ?? (eyesHurt = BuildEyes("BlockerEyesHurt", 0.145f, 0.1f, 0.055f, 0.055f, 0f));
            default:
                return eyesCalm ?? (eyesCalm = BuildEyes("BlockerEyesCalm", 0.15f, 0.06f, 0.075f, 0.11f, 0f));
        }
    }

    /// <summary>The blinked frame: wide thin slits across the eyes.</summary>
    protected static Mesh EyesBlink()
    {
        // This uses the same layout as the set eyes, but the half-height of 0.016 makes the eyes
        // read as slits.
        return eyesShut ?? (eyesShut = BuildEyes("BlockerEyesShut", 0.15f, 0.06f, 0.085f, 0.016f, 0f));
    }

    /// <summary>
    /// Two eye quads side by side. slant narrows each eye at the end that faces the
    /// middle of the face; 0 leaves both eyes as plain rectangles.
    /// </summary>
    private static Mesh BuildEyes(string name, float spread, float height, float w, float h, float slant)
    {
        // The capacities fit two quads: 8 vertices and 12 triangle indices.
        var verts = new List<Vector3>(8);
        var tris = new List<int>(12);
        // Adds one quad centred at cx. Its left edge at cx - w is pulled in by outerDrop at top
        // and bottom, and its right edge at cx + w by innerDrop.
        void AddEye(float cx, float innerDrop, float outerDrop)
        {
            int e = verts.Count;
            verts.Add(new Vector3(cx - w, height - h + outerDrop, 0f));
            verts.Add(new Vector3(cx - w, height + h - outerDrop, 0f));
            verts.Add(new Vector3(cx + w, height + h - innerDrop, 0f));
            verts.Add(new Vector3(cx + w, height - h + innerDrop, 0f));
            tris.Add(e);
            tris.Add(e + 1);
            tris.Add(e + 2);
            tris.Add(e);
            tris.Add(e + 2);
            tris.Add(e + 3);
        }
        // The left eye's inner end is its right edge and the right eye's inner end is its left
        // edge, so slant goes to innerDrop on the left eye and outerDrop on the right. With the
        // angry values, h = 0.075 and slant = 0.055 leave the inner ends 0.04 tall against 0.15 at
        // the outer ends.
        AddEye(-spread, slant, 0f);
        AddEye(spread, 0f, slant);

        var m = new Mesh { name = name };
        m.SetVertices(verts);
        m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Rebuilt only when the grid size changes.</summary>
    private static void BuildSlotTable()
    {
        // The grid size is clamped to 4..12, or set to 6 with no balance config. Only this value
        // feeds the ring widths; the corner table itself is the same for every size.
        var balance = GameBalanceConfig.Instance;
        int clampedSize = balance != null ? Mathf.Clamp(balance.blockerTrapGridSize, 4, 12) : 6;
        if (clampedSize == slotGridSize)
            return;

        // The table holds sixteen rings, each a copy of RingCorners, so slot s is corner s %
        // CornersPerRing of ring s / CornersPerRing. The distance from the anchor is applied later
        // through the ring half-width.
        var list = new List<Vector2>(16 * CornersPerRing);
        for (int ring = 0; ring < 16; ring++)
        {
            for (int corner = 0; corner < CornersPerRing; corner++)
                list.Add(RingCorners[corner]);
        }

        // slotGridSize is stored last, so the early return above skips the rebuild until the
        // clamped size changes.
        slotOffsets = list.ToArray();
        slotGridSize = clampedSize;
    }

    /// <summary>
    /// Negative slots, meaning no corner, count as ring 0.
    /// </summary>
    private static int SlotRing(int slot) { return Mathf.Max(0, slot) / CornersPerRing; }

    /// <summary>Rings a cage may use, from the balance config.</summary>
    private static int CageRings()
    {
        var balance = GameBalanceConfig.Instance;
        if (balance == null) return 1;
        // The limit of 16 matches the sixteen rings in the slot table; without a config only one
        // ring is used.
        return Mathf.Clamp(balance.blockerCageRings, 1, 16);
    }

    /// <summary>Half-width of ring r's box: the inner box plus r ring steps, scaled by the cage scale.</summary>
    private float RingHalfWidth(int ring)
    {
        var balance = GameBalanceConfig.Instance;
        BuildSlotTable();
        // The inner box is half the grid width in edges. With edgeLength 1, grid 6 and step 2.5,
        // ring 0 is 3 and ring 2 is 3 + 2 * 2.5 = 8; an escort cageScale of 2 doubles that to 16.
        float inner = edgeLength * slotGridSize * 0.5f;
        float step = edgeLength * (balance != null ? Mathf.Max(1f, balance.blockerRingStepEdges) : 2.5f);
        // cageScale is floored at 0.1, so a zero scale cannot collapse every ring onto the anchor.
        return (inner + ring * step) * Mathf.Max(0.1f, cageScale);
    }

    private float TrapReleaseDistance()
    {
        // A free blocker opens a new cage only when the player is within this distance of it. The
        // distance is at least 1, or 16 without a config.
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        return balance != null
            ? Mathf.Max(1f, balance.blockerTrapReleaseDistance)
            : 16f;
    }

    private float BoxHalfWidth() { return RingHalfWidth(0); }

    private Vector3 SlotPosition(int slot)
    {
        // Fence slots sit at their own fence spots and skip the ring table.
        if (IsFenceSlot(slot))
            return FenceSpot(slot - FenceSlotBase);

        BuildSlotTable();
        if (slotOffsets.Length == 0) return transform.position;
        // Out-of-range slots are clamped to the first or last table entry.
        int clampedSlot = Mathf.Clamp(slot, 0, slotOffsets.Length - 1);
        Vector2 offset = slotOffsets[clampedSlot];
        // half already includes cageScale. The check below compares against the calling blocker's
        // own mySlot and nearPost, so the same slot can give different positions depending on
        // which blocker asks.
        float half = RingHalfWidth(SlotRing(clampedSlot));
        // A corner at its own post keeps the unscaled ring width.
        if (slot == mySlot && nearPost)
            half /= Mathf.Max(0.1f, cageScale);
        // Ring corners are scaled by the half-width and laid on the XZ plane. The height is this
        // blocker's own, so the result is a flat target.
        var pos = trapAnchor + new Vector3(offset.x, 0f, offset.y) * half;
        pos.y = transform.position.y;
        return pos;
    }

    /// <summary>Where a slot stands at the unscaled ring width, ignoring the cage scale.</summary>
    private Vector3 NearSlotPosition(int slot)
    {
        BuildSlotTable();
        if (slotOffsets.Length == 0) return transform.position;
        int clampedSlot = Mathf.Clamp(slot, 0, slotOffsets.Length - 1);
        Vector2 offset = slotOffsets[clampedSlot];
        // This always divides out the cage scale and has no fence branch. With cageScale 2, a
        // ring-0 corner comes out at half its escort distance.
        float half = RingHalfWidth(SlotRing(clampedSlot)) / Mathf.Max(0.1f, cageScale);
        var pos = trapAnchor + new Vector3(offset.x, 0f, offset.y) * half;
        pos.y = transform.position.y;
        return pos;
    }

    private bool PlayerOutsideBox(Transform player)
    {
        // Uses the box at its current scale with no widening.
        return PlayerOutsideBox(player, 1f);
    }

    private bool PlayerOutsideBox(Transform player, float widen)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // beamHalf is half the beam thickness, at least 0.02 edges, or 0.16 edges without a
        // config.
        float beamHalf = edgeLength * (balance != null ? Mathf.Max(0.02f, balance.blockerBeamThicknessEdges) : 0.16f) * 0.5f;
        // The limit is the cage half-width times a widening factor of at least 1, plus half a beam
        // and the player's half-width, so the player counts as out only once fully past the beam.
        // For example, box half 3, widen 2, a 0.16-edge beam with edge 1 and player half 0.5 give
        // 6 + 0.08 + 0.5 = 6.58.
        float half = BoxHalfWidth() * Mathf.Max(1f, widen) + beamHalf + PlayerHalfWidth();
        Vector3 offset = player.position - trapAnchor;
        // This is a square test per axis on XZ, not a radius: going past the limit on either x or
        // z is enough, and height is ignored.
        return Mathf.Abs(offset.x) > half || Mathf.Abs(offset.z) > half;
    }

    private float CageZoneHalfWidth()
    {
        // The zone reaches one edge beyond the cage box on each side.
        return BoxHalfWidth() + edgeLength;
    }

    private bool InsideCageZone()
    {
        if (!hasTrapAnchor)
            return false;
        float half = CageZoneHalfWidth();
        Vector3 offset = transform.position - trapAnchor;
        return Mathf.Abs(offset.x) <= half && Mathf.Abs(offset.z) <= half;
    }

    private Vector3 CageExitSpot()
    {
        // This is the flattened direction from the anchor to this blocker. A blocker standing
        // right at the anchor heads along world forward instead.
        Vector3 outward = transform.position - trapAnchor;
        outward.y = 0f;
        if (outward.sqrMagnitude < 0.0001f)
            outward = Vector3.forward;
        // The exit lies two edges past the zone half-width, measured along that direction.
        Vector3 exit = trapAnchor + outward.normalized * (CageZoneHalfWidth() + edgeLength * 2f);
        exit.y = transform.position.y;
        return exit;
    }

    private void UpdateCageEviction()
    {
        // Blockers with no slot, or holding a fence slot, do not belong inside the cage zone.
        bool needsExit = mySlot < 0 || IsFenceSlot(mySlot);
        if (!fleeingCage)
        {
            // Fleeing starts only once such a blocker is inside the zone, and nothing else happens
            // on this call.
            if (needsExit && InsideCageZone())
                fleeingCage = true;
            return;
        }

        // Fleeing ends when the blocker gains a cage slot or has left the zone, and runAxis is
        // cleared in both cases.
        if (!needsExit || !InsideCageZone())
        {
            fleeingCage = false;
            runAxis = Vector3.zero;
            // A newly free non-cage agent joins the normal open-floor swarm.
            if (needsExit && job != Job.Drain)
                BeginJob(Job.Drain);
        }
    }

    /// <summary>
    /// The anchor the escort box chases: the player's position, led ahead along the
    /// player's input, pulled toward corners that are still far from their slots, or
    /// pressed toward open slots while some corners already hold. The offset is capped
    /// to a fraction of the box half-width and kept legal.
    /// </summary>
    private Vector3 EscortAnchorFor(Transform player)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        Vector3 playerPlanar = player.position;
        playerPlanar.y = 0f;
        float half = BoxHalfWidth();
        // A near-zero box leaves nothing to offset, so the anchor stays on the player.
        if (half <= 0.01f) return playerPlanar;

        Vector3 wanted = Vector3.zero;
        // The lead is anticipation edges along the player's current input, 2.5 edges without a
        // config. No input, or no player controller, leaves it at zero.
        float anticipation = edgeLength * (balance != null ? Mathf.Max(0f, balance.blockerCageAnticipationEdges) : 2.5f);
        if (anticipation > 0f && PlayerController3D.Instance != null)
        {
            Vector3 input = PlayerController3D.Instance.GetInputDirection();
            input.y = 0f;
            if (input.sqrMagnitude > 0.01f)
                wanted += input.normalized * anticipation;
        }

        // A slot counts as far when the blocker meant for it is more than gather from it, which is
        // 7 edges without a config.
        float gather = edgeLength * (balance != null ? Mathf.Max(1f, balance.blockerCageGatherEdges) : 7f);
        Vector3 pull = Vector3.zero;
        bool anyoneFar = false;
        Vector3 press = Vector3.zero;
        bool holdingShape = false;

        BuildSlotTable();
        // Only the rings the config allows are scanned, and never past the end of the slot table.
        int slotCount = Mathf.Min(slotOffsets.Length, CageRings() * CornersPerRing);
        for (int slot = 0; slot < slotCount; slot++)
        {
            Vector3 wantsHere = SlotPosition(slot);
            if (!SlotUsable(slot, wantsHere)) continue;

            TrapSlots.TryGetValue(slot, out BlockerAI claim);
            // A slot already held on station only marks the shape as partly held and adds no press
            // or pull. Calling OnStation also refreshes that blocker's grace window.
            if (claim != null && claim.IsAlive() && claim.isActiveAndEnabled && claim.OnStation())
            {
                holdingShape = true;
                continue;
            }

            Vector3 gap = wantsHere - playerPlanar;
            gap.y = 0f;
            // press sums unit directions from the player toward each open slot.
            if (gap.sqrMagnitude > 0.0001f) press += gap.normalized;

            // A live claimant is used even when it is off station; otherwise the nearest spare
            // blocker stands in for it.
            BlockerAI spare = (claim != null && claim.IsAlive()) ? claim : NearestSpareTo(wantsHere);
            if (spare == null)
            {
                anyoneFar = true;   // nobody comes back: hold the tight anchor
                continue;
            }
            Vector3 lagVec = spare.transform.position - playerPlanar;
            lagVec.y = 0f;
            // pull sums unit directions from the player toward each far blocker.
            if (FlatGap(spare.transform.position, wantsHere) > gather)
            {
                anyoneFar = true;
                if (lagVec.sqrMagnitude > 0.0001f) pull += lagVec.normalized;
            }
        }

        // With half 6 and the default max fraction 0.55, stragglers draw the anchor 1.65 toward
        // them. With no pull direction, the anchor stays on the player.
        if (anyoneFar)
        {
            // Only lean toward the stragglers, by half the allowed offset.
            wanted = Vector3.zero;
            if (pull.sqrMagnitude > 0.0001f)
                wanted = pull.normalized * (half * Mathf.Clamp01(balance != null ? balance.blockerCageMaxOffsetFraction : 0.55f) * 0.5f);
        }
        else if (holdingShape && press.sqrMagnitude > 0.0001f)
        {
            // When some corners hold and none are far, the box also moves toward the open slots by
            // pressTravel times the half-width. pressTravel is capped at 0.8, or 0.45 without a
            // config, and it adds to the input lead.
            float pressTravel = balance != null ? Mathf.Clamp(balance.blockerCagePressFraction, 0f, 0.8f) : 0.45f;
            wanted += press.normalized * (half * pressTravel);
        }

        // The total offset is always capped at half times the max fraction, which is 3.3 for half
        // 6 at 0.55. For instance, a 2.5 lead plus a 2.7 press in the same direction is cut back
        // to 3.3.
        float maxTravel = half * Mathf.Clamp01(balance != null ? balance.blockerCageMaxOffsetFraction : 0.55f);
        if (wanted.sqrMagnitude > maxTravel * maxTravel)
            wanted = wanted.normalized * maxTravel;

        Vector3 anchor = playerPlanar + wanted;
        anchor.y = 0f;
        // The capped anchor is then pulled back inside the arena and off the tree.
        return LegalCageAnchor(anchor, half);
    }

    /// <summary>The tree's keep-out half-width for the cage anchor (0 = no tree).</summary>
    private static float TreeKeepOutHalf()
    {
        TreeHealth tree = TreeHealth.Instance;
        // No tree, or a tree with a bark radius of 0.01 or less, means no keep-out. Otherwise half
        // an edge is added to the bark radius.
        if (tree == null || tree.BarkRadius <= 0.01f) return 0f;
        return tree.BarkRadius + LiveEdgeLength() * 0.5f;
    }

    /// <summary>
    /// Keeps an anchor legal: the four ring bends may not cross the arena edge nor the tree.
    /// Bend radius is half * sqrt2.
    /// </summary>
    private static Vector3 LegalCageAnchor(Vector3 want, float half)
    {
        Vector3 anchor = new Vector3(want.x, 0f, want.z);

        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // 1.4143 is about sqrt 2, the distance from the anchor to a box corner in units of half.
        // The disc of radius reach therefore keeps the corners within the arena radius, measured
        // from the world origin. For example, arena 62 and half 6 give a reach of about 53.5.
        float reach = (balance != null ? Mathf.Max(1f, balance.arenaRadius) : 62f) - half * 1.4143f;
        // When the box is so large that reach is 0.1 or less, the arena clamp is skipped.
        if (reach > 0.1f)
        {
            Vector3 planar = new Vector3(anchor.x, 0f, anchor.z);
            if (planar.magnitude > reach)
            {
                planar = planar.normalized * reach;
                anchor.x = planar.x;
                anchor.z = planar.z;
            }
        }

        float keep = TreeKeepOutHalf();
        if (keep > 0f)
        {
            Vector3 treePos = TreeHealth.Instance.transform.position;
            // band is the sum of the two half-widths. The box and the tree keep-out overlap while
            // the anchor is within band of the tree on both axes.
            float band = keep + half;
            float ox = anchor.x - treePos.x;
            float oz = anchor.z - treePos.z;
            // Box would overlap the tree: push out along the shorter axis.
            if (Mathf.Abs(ox) < band && Mathf.Abs(oz) < band)
            {
                // Comparing band - |ox| with band - |oz| picks the axis with the smaller overlap.
                // Ties push along x, and an offset of exactly 0 goes to the positive side. For
                // example, band 8 with ox 6 and oz 2 pushes x out to 8.
                if (band - Mathf.Abs(ox) <= band - Mathf.Abs(oz))
                    anchor.x = treePos.x + (ox >= 0f ? band : -band);
                else
                    anchor.z = treePos.z + (oz >= 0f ? band : -band);
            }
        }

        anchor.y = 0f;
        return anchor;
    }

    /// <summary>
    /// Whether a cage around the player stays within the allowed offset once its anchor
    /// is pushed back to legal space.
    /// </summary>
    private static bool CageCanHoldPlayer(Vector3 playerPos, float half)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float maxOffset = half * Mathf.Clamp01(balance != null ? balance.blockerCageMaxOffsetFraction : 0.55f);
        // The check centres the cage on the player, legalizes it and measures how far legalization
        // moved it. With half 6 and fraction 0.55, a shift of up to 3.3 is allowed, plus a small
        // tolerance.
        Vector3 centerDrift = LegalCageAnchor(playerPos, half) - playerPos;
        centerDrift.y = 0f;
        return centerDrift.sqrMagnitude <= maxOffset * maxOffset + 0.0001f;
    }

    private static float EscortHalfWidth()
    {
        BuildSlotTable();
        // This is the ring-0 width at the escort scale, using LiveEdgeLength and no ring steps.
        // With edge 1, grid 6 and scale 2 it is 6.
        return LiveEdgeLength() * slotGridSize * 0.5f * EscortScale();
    }

    /// <summary>
    /// The escort box slides toward its wanted spot instead of teleporting, so the player
    /// sees the box move; the close still snaps.
    /// </summary>
    private static Vector3 SlideBoxToward(Vector3 want)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float time = balance != null ? Mathf.Max(0f, balance.blockerCageSlideSeconds) : 0.35f;
        float cap = balance != null ? Mathf.Max(1f, balance.blockerCageSlideSpeed) : 15f;
        // A slide time of 0 snaps the anchor straight to the wanted spot and clears the shared
        // velocity.
        if (time <= 0f)
        {
            boxSlideVelocity = Vector3.zero;
            return want;
        }
        // SmoothDamp eases from the current trapAnchor using the static boxSlideVelocity. Speed is
        // limited to cap per second, which is 15 without a config.
        Vector3 next = Vector3.SmoothDamp(trapAnchor, want, ref boxSlideVelocity, time, cap, Time.deltaTime);
        next.y = 0f;
        return next;
    }

    private static void StopBoxSliding()
    {
        // Clearing the shared velocity keeps a later slide from starting with leftover speed.
        boxSlideVelocity = Vector3.zero;
    }

    private static float EscortScale()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // The escort box scale factor is at least 1, or 2 without a config.
        return balance != null ? Mathf.Max(1f, balance.blockerEscortBoxScale) : 2f;
    }

    private void TryCornerThePlayer(Transform player)
    {
        BuildSlotTable();
        int slotCount = Mathf.Min(slotOffsets.Length, CageRings() * CornersPerRing);
        // The close starts only when every usable slot in the scanned rings is claimed by a live,
        // enabled blocker that is on station. The first gap returns without any change.
        if (slotCount <= 0) return;
        bool anyUsable = false;
        for (int slot = 0; slot < slotCount; slot++)
        {
            Vector3 wantsHere = SlotPosition(slot);
            if (!SlotUsable(slot, wantsHere)) continue;
            if (!TrapSlots.TryGetValue(slot, out BlockerAI mine)) return;
            if (mine == null || !mine.IsAlive() || !mine.isActiveAndEnabled) return;
            if (!mine.OnStation()) return;
            anyUsable = true;
        }
        // A cage with no usable slot never closes.
        if (!anyUsable) return;

        // cageScale drops to 1 before the anchor is computed, so legalization uses the shrunk
        // ring-0 width. The slide is stopped because the close snaps into place.
        cageScale = 1f;
        trapAnchor = LegalCageAnchor(player.position, BoxHalfWidth());
        StopBoxSliding();
        cagePhase = CagePhase.Shrink;
        shrinkStartedAt = Time.time;
        // Corners stand down from their run axis for the close.
        foreach (var blocker in LiveBlockers)
        {
            if (blocker == null) continue;
            if (IsFenceSlot(blocker.mySlot)) continue;
            blocker.runAxis = Vector3.zero;
        }
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.8f, 0.7f);
        HitJuice.Shake(0.2f, 0.16f);
    }

    private void TryFinishShrink()
    {
        BuildSlotTable();
        int slotCountForShrink = Mathf.Min(slotOffsets.Length, CageRings() * CornersPerRing);
        if (slotCountForShrink <= 0) return;

        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float timeout = balance != null ? Mathf.Max(0f, balance.blockerBoxCloseTimeoutSeconds) : 12f;
        // The timeout counts from shrinkStartedAt: 12 seconds without a config, and 0 turns it
        // off. When it runs out, the cage sets even if some corners never locked.
        if (timeout > 0f && shrinkStartedAt > 0f && Time.time - shrinkStartedAt > timeout)
        {
            cagePhase = CagePhase.Set;
            FlashTheCage();
            return;
        }

        bool anyUsable = false;
        // Otherwise every usable slot must be held by a live, enabled blocker whose locked flag is
        // set. Any gap leaves the shrink waiting for a later frame.
        for (int slot = 0; slot < slotCountForShrink; slot++)
        {
            Vector3 wantsHere = SlotPosition(slot);
            if (!SlotUsable(slot, wantsHere)) continue;
            if (!TrapSlots.TryGetValue(slot, out BlockerAI bl)) return;
            if (bl == null || !bl.IsAlive() || !bl.isActiveAndEnabled) return;
            if (!bl.locked) return;
            anyUsable = true;
        }

        if (!anyUsable) return;
        cagePhase = CagePhase.Set;
        FlashTheCage();
    }

    private static void FlashTheCage()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // The flash lasts at least 0.05 seconds, or 0.55 without a config. The same value drives
        // each corner's flash, its squash and the beam flare.
        float flash = balance != null ? Mathf.Max(0.05f, balance.blockerSetFlashSeconds) : 0.55f;
        foreach (var blocker in LiveBlockers)
        {
            // Only live, enabled blockers holding a cage slot react; slotless and fence blockers
            // are skipped.
            if (blocker == null || !blocker.IsAlive() || !blocker.isActiveAndEnabled || blocker.mySlot < 0) continue;
            if (IsFenceSlot(blocker.mySlot)) continue;
            blocker.lockFlashUntil = Time.time + flash;
            blocker.setFlashSeconds = flash;
            blocker.SetMood(FaceMood.Angry);
            // The slam effect is placed at ground height under each corner.
            HitEffectManager.Instance?.SpawnHit(new Vector3(blocker.transform.position.x, 0f, blocker.transform.position.z), HitEffectType.GroundSlam, 1.1f);
            if (blocker.CanSquashVisual())
                blocker.StartCoroutine(blocker.SetPlant(flash));
        }
        SFXManager.Instance?.PlayPitched(SFXType.SlamHit, 0.95f, 0.62f);
        SFXManager.Instance?.PlayPitched(SFXType.SlamHit, 0.7f, 1.25f);
        HitJuice.Shake(0.45f, 0.34f);
        BlockerBeam.Flare(flash);
    }

    private IEnumerator SetPlant(float seconds)
    {
        float elapsed = 0f;
        // The loop also ends as soon as CanSquashVisual turns false, and ClearSquash runs in
        // either case.
        while (elapsed < seconds && CanSquashVisual())
        {
            elapsed += Time.deltaTime;
            float k = Mathf.Clamp01(elapsed / seconds);
            // The scale drops from 1 to 0.62 over the first 18% of the time, then recovers to 1
            // over the rest. For example, the scale is 0.81 at k = 0.09 and again at k = 0.59.
            float scale = k < 0.18f
                ? Mathf.Lerp(1f, 0.62f, k / 0.18f)
                : Mathf.Lerp(0.62f, 1f, (k - 0.18f) / (1f - 0.18f));
            ApplySquash(scale);
            yield return null;
        }
        ClearSquash();
    }

    private static void ClearTrapAnchor()
    {
        // Resets the shared cage state so that a later UpdateTrap starts a fresh cage.
        hasTrapAnchor = false;
        cagePhase = CagePhase.None;
        cageScale = 1f;
        shrinkStartedAt = 0f;
        StopBoxSliding();
        // Fence slots (>= FenceSlotBase) keep their claims.
        cageSlotScratch.Clear();
        // Keys are gathered into cageSlotScratch first because a dictionary cannot be changed
        // while it is being enumerated.
        foreach (var kv in TrapSlots)
        {
            if (!IsFenceSlot(kv.Key)) cageSlotScratch.Add(kv.Key);
        }
        for (int i = 0; i < cageSlotScratch.Count; i++)
            TrapSlots.Remove(cageSlotScratch[i]);
        trapGeneration++;
        HideCagePreview();
        boxFirstLockAt = 0f;
        EndLeapCycle();
    }

    private void UpdateTrap(Transform player)
    {
        if (hasTrapAnchor)
        {
            // If trapFrame already equals the frame count, the anchor update has run this frame
            // and this blocker runs only its own tail.
            if (trapFrame == Time.frameCount)
            {
                PerCubeTrapTail();
                return;
            }
            trapFrame = Time.frameCount;

            if (cagePhase == CagePhase.Escort)
            {
                // Drop the cage once its anchor can no longer hold the player.
                if (!CageCanHoldPlayer(player.position, BoxHalfWidth()))
                {
                    ClearTrapAnchor();
                    return;
                }
                // The slid anchor is legalized again, because a point between two legal anchors
                // can still overlap the tree's keep-out.
                trapAnchor = LegalCageAnchor(SlideBoxToward(EscortAnchorFor(player)), BoxHalfWidth());
                // Closing is checked right after the move, on the same frame.
                TryCornerThePlayer(player);
            }
            else if (cagePhase == CagePhase.Shrink)
            {
                // During the shrink, cageScale is already 1, so the player is tested against the
                // box widened by the escort scale.
                if (PlayerOutsideBox(player, EscortScale()))
                {
                    ClearTrapAnchor();
                    return;
                }
                TryFinishShrink();
            }
            else
            {
                // In the set phase the unwidened box is used, and the cage is kept while leapPhase
                // is Airborne even with the player outside.
                if (PlayerOutsideBox(player) && leapPhase != LeapPhase.Airborne)
                {
                    ClearTrapAnchor();
                    return;
                }
            }
        }
        else
        {
            Vector3 offset = player.position - transform.position;
            offset.y = 0f;
            // With no cage, a blocker starts one only when the player is within the release
            // distance on the XZ plane. When the player is farther away it returns without running
            // the tail.
            if (offset.sqrMagnitude > TrapReleaseDistance() * TrapReleaseDistance()) return;

            // A new cage begins in Escort at the escort scale, centred on the legalized player
            // position, with the slide at rest and nextPollAt cleared.
            cageScale = EscortScale();
            trapAnchor = LegalCageAnchor(player.position, BoxHalfWidth());
            StopBoxSliding();
            hasTrapAnchor = true;
            cagePhase = CagePhase.Escort;
            nextPollAt = 0f;
        }

        PerCubeTrapTail();
    }

    private void PerCubeTrapTail()
    {
        // Another corner may have taken our slot: drop it so no two corners hold the same post.
        if (mySlot >= 0 && CornerTaken(mySlot, this))
        {
            mySlot = -1;
            SetMood(FaceMood.Calm);
        }
        // PollCorners runs on every call, after any duplicate claim has been dropped.
        PollCorners();
    }

    /// <summary>The nearest standby blocker to a spot that holds no corner and is not sieging the tree.</summary>
    private static BlockerAI NearestSpareTo(Vector3 spot)
    {
        // Returns null when no blocker qualifies. On equal distances, the first match in
        // LiveBlockers wins.
        BlockerAI best = null;
        float bestDist = float.MaxValue;
        foreach (var blocker in LiveBlockers)
        {
            if (blocker == null || !blocker.IsAlive() || !blocker.isActiveAndEnabled) continue;
            // Corner holders, blockers sieging the tree and blockers that don't stop near the
            // player are never spares.
            if (blocker.HoldsCageCorner || blocker.siegingTree || !blocker.StopsNearPlayer) continue;
            float d = FlatGap(blocker.transform.position, spot);
            if (d < bestDist) { bestDist = d; best = blocker; }
        }
        return best;
    }

    private float StationReach()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // A corner within this many edges of its slot counts as on station: never under 0.2, and
        // 1.5 without a config.
        return edgeLength * (balance != null ? Mathf.Max(0.2f, balance.blockerEscortStationEdges) : 1.5f);
    }

    private float StationGrace()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // After leaving reach, a corner still counts as on station for this long, 0.45 seconds
        // without a config.
        return balance != null ? Mathf.Max(0f, balance.blockerEscortStationGraceSeconds) : 0.45f;
    }

    private bool OnStation()
    {
        // Slotless and fence blockers are never on station, and their grace window is cleared.
        if (mySlot < 0 || IsFenceSlot(mySlot))
        {
            stationGoodUntil = 0f;
            return false;
        }

        if (FlatGap(transform.position, SlotPosition(mySlot)) <= StationReach())
        {
            // Every check inside reach pushes the grace window forward, so calling OnStation
            // changes state.
            stationGoodUntil = Time.time + StationGrace();
            return true;
        }

        // Outside reach the result stays true until the window runs out. For example, a corner
        // last in reach at 9.9 with a 0.45 grace still returns true up to 10.35.
        return Time.time < stationGoodUntil;
    }
}
