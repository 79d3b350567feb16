/*
 * Builds and drives the Blocker enemy's visuals: flat ground telegraph shapes with a scrolling
 * flow pattern, an eye plate whose mesh follows a mood and a random blink timer, a volume-keeping
 * squash of the body renderer, optional debug face plates, and a violet shield orb shown while the
 * enemy is alive and invulnerable. The shield is a small state machine. UpdateShieldOrb decides
 * each call whether the orb is up or breaking, ShowShieldOrb creates the orb and cap on first use,
 * UpdateShieldBreak grows and fades the orb until shieldBreakUntil passes, and
 * UpdateShieldGroundCap sizes a disc to where the sphere crosses the floor. Body, face and shield
 * materials sit in static fields, so every Blocker shares them once they are built. Tuning values
 * come from GameBalanceConfig.Instance, with hard-coded fallbacks when there is no config.
 */
using System;
using UnityEngine;

/// <summary>
/// The Blocker enemy: body, face and shield visuals.
/// </summary>
public partial class BlockerAI : BaseEnemyAI
{

    float nextBlinkAt;       // Time.time gate on the next eye blink.
    float blinkUntil;        // End of the current blink; 0 while eyes are open.
    FaceMood mood = FaceMood.Calm;
    MeshFilter faceMesh;     // The eye plate's MeshFilter.
    GameObject shieldOrb;    // Faint violet orb centred on the Blocker.
    Renderer shieldRend;     // Cached for per-frame recolour.
    GameObject shieldCap;    // Ground-contact disc where the orb meets the floor.
    Renderer shieldCapRend;
    bool shieldShown;        // Orb currently up.
    float shieldBreakUntil;  // > 0 while the break animation plays after the shield drops.
    Color shieldHexColor;    // Base hex glow, from the shield material's _BaseColor (cached once on create).
    Color shieldBorderColor; // Base border, ditto.
    Color shieldContactColor;// Base ground-contact colour, ditto.
    /// <summary>
    /// Shared by every Blocker's orb and cap and built on the first CreateShieldObjects. It stays
    /// null if no shader is found, and then the renderers keep the primitive's default material.
    /// </summary>
    static Material shieldOrbMat;
    /// <summary>
    /// Length of the break animation, during which the orb grows to 1.5 times its size and fades
    /// out.
    /// </summary>
    const float ShieldBreakSeconds = 0.35f;
    /// <summary>
    /// Extra brightness at the moment of breaking, tapering with the fade: at fade 1 the intensity
    /// is faintness × (1 + 2.2) = 3.2 × faintness.
    /// </summary>
    const float ShieldBreakFlash = 2.2f;
    // How far the ground cap is lifted off the floor.
    const float ShieldCapLift = 0.08f;

    static Mesh sharedRoundedBox;
    const int RoundedBoxSegments = 4;
    /// <summary>
    /// Also used as the height at which ground telegraph shapes are placed, 0.06 above the floor.
    /// </summary>
    const float RoundedBoxRadius = 0.06f;

    static Material sharedBodyMat; // Matte body material.
    static Material sharedFaceMat; // Eye plate — Solid copy, queue 2600.

    static Mesh eyesCalm;
    static Mesh eyesSet;
    static Mesh eyesAngry;
    static Mesh eyesHurt;
    static Mesh eyesShut;

    static float shrinkStartedAt = -99f;
    static Vector3 trapAnchor = Vector3.zero;
    static bool hasTrapAnchor;
    static int trapGeneration;
    const int CornersPerRing = 4;

    bool fleeingCage;
    static Vector3 boxSlideVelocity;

    float setFlashSeconds;

    bool locked;
    float shunSlotUntil;
    float stationGoodUntil;

    bool nearPost;
    static float nextPollAt;
    Vector3 stepAsideLane;
    float stepAsideUntil;
    BlockerAI stepAsideAsker;
    const float StepAsideRequestSeconds = 1.2f;

    const float FenceShimmyEdges = 1.25f;
    const float CornerShimmyEdges = 0.9f;
    static int unclaimedMask;

    float lockFlashUntil;
    const float LockFlashSeconds = 0.22f;

    protected Transform playerTransform;
    protected FlipState state = FlipState.Settling;
    protected float settleTimer;
    float jiggleSeed;
    protected const float groundY = 0f;
    bool seated;
    Transform faceAnchor;
    const float DeathShakeStrength = 0.25f;
    const float DeathShakeSeconds  = 0.18f;
    bool nonPlayerHit;
    float hurtUntil;    // End time of the Hurt face.

    bool siegingTree;
    const int FenceSlotBase = 1000;
    static int fenceCrowdCount;
    GameObject treeLinkObj;
    LineRenderer treeLink;
    static Material sharedLinkMaterial;

    Job job;
    bool boxTurnDone;

    float drainedFor;
    float dizzyOverAt;

    bool beingCrushedByCube;
    bool opened;
    static int cageCandidateCount;
    float shieldHealth;
    static int chargersRightNow;

    bool charging;
    bool chargeHitSpent;
    int chargeStepsLeft;
    float chargeTelegraphUntil;
    float nextChargeAt;
    GameObject chargeMarker;
    bool chargeStruckPlayer;
    Vector3 pivotPoint;
    Vector3 pivotAxis;
    float flipProgress;
    float flipDuration;
    Vector3 flipDirection;
    bool landedThisFlip;

    Vector3 flipOriginCentre;
    bool flippingBack;

    Vector3 claimedSquare;
    bool hasClaim;
    bool sliding;
    Vector3 slideFrom;
    Vector3 slideTo;
    float slideProgress;
    bool shimmying;
    Vector3 shimmyFrom;
    Vector3 shimmyTo;
    float shimmyProgress;

    Vector3 pushAccum;
    float pushAccumUntil;
    bool gravityTipping;
    static float leapPhaseUntil;
    static BlockerAI leaper;
    static BlockerAI pendingLeaper;
    static float slamAnnounceUntil;
    static float boxFirstLockAt = -1f;
    LeapStep leapStep = LeapStep.Rise;
    float leapStepUntil;
    Vector3 leapFrom;
    Vector3 leapTo;


    bool awayFromPost;
    float backOnPostAt;

    bool stunned;
    float leapDizzyOverAt;
    float leapReturnBy;
    bool leapDrifted;
    GameObject leapMarker;

    static PlayerController3D halfWidthOwner;

    /// Scrolls a marker's flow pattern along dir.
    protected static void FlowAlong(GameObject marker, Vector3 dir)
    {
        // Non-radial, so ApplyFlow normalises the flattened direction before sending it.
        ApplyFlow(marker, dir, false);
    }

    /// Radial flow pattern instead of a linear scroll.
    protected static void FlowInward(GameObject marker)
    {
        // The direction is sent as zero and FlowRadial as 1.
        ApplyFlow(marker, Vector3.zero, true);
    }

    /// <summary>
    /// Writes the flow settings onto the marker's renderer. A null marker or a marker without a
    /// renderer is silently skipped. Config values are clamped: speed to at least 0, spacing to at
    /// least 0.1 and strength to 0..1. With no config the defaults are 9, 2.4 and 0.6.
    /// </summary>
    static void ApplyFlow(GameObject marker, Vector3 dir, bool radial)
    {
        if (marker == null)
        {
            return;
        }

        Renderer r = marker.GetComponent<Renderer>();
        if (r == null)
        {
            return;
        }

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float speed = cfg != null ? Mathf.Max(0f, cfg.telegraphFlowSpeed) : 9f;
        float spacing = cfg != null ? Mathf.Max(0.1f, cfg.telegraphFlowSpacing) : 2.4f;
        float strength = cfg != null ? Mathf.Clamp01(cfg.telegraphFlowStrength) : 0.6f;

        // Only the ground-plane part of dir matters, because it is sent as (x, z). For example (3,
        // 5, 4) becomes (3, 0, 4), normalises to (0.6, 0, 0.8) and is sent as (0.6, 0.8, 0, 0).
        // Vectors shorter than 0.01 are not normalised and pass through almost zero.
        dir.y = 0f;
        if (!radial && dir.sqrMagnitude > 0.0001f)
        {
            dir.Normalize();
        }

        MaterialHelper.SetVector(r, FlowDirId, new Vector4(dir.x, dir.z, 0f, 0f));
        MaterialHelper.SetFloat(r, FlowSpeedId, speed);
        MaterialHelper.SetFloat(r, FlowSpacingId, spacing);
        MaterialHelper.SetFloat(r, FlowStrengthId, strength);
        MaterialHelper.SetFloat(r, FlowRadialId, radial ? 1f : 0f);
    }

    /// Flat square lying on the ground (rotated up so it reads as a tile).  Caller owns cleanup/material intensity.
    protected static GameObject MakeGroundSquare(string name, Vector3 centre, float halfSize, Vector3 facing, Color color)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        go.AddComponent<CombatCleanupTag>();
        // The collider is removed so the tile is visual only.
        Collider col = go.GetComponent<Collider>();
        if (col != null)
        {
            UnityEngine.Object.Destroy(col);
        }
        facing.y = 0f;
        // A vertical or zero facing has no ground direction, so it falls back to world +Z.
        if (facing.sqrMagnitude < 0.0001f)
        {
            facing = Vector3.forward;
        }
        facing.Normalize();
        go.transform.position = new Vector3(centre.x, RoundedBoxRadius, centre.z);
        go.transform.rotation = Quaternion.LookRotation(Vector3.down, facing); // forward = -Y → +Z up on the board.
        // A Unity quad is 1×1, so the scale is the full width: halfSize 1.5 gives a 3×3 tile.
        go.transform.localScale = new Vector3(halfSize * 2f, halfSize * 2f, 1f);
        Renderer rend = go.GetComponent<Renderer>();
        if (rend != null)
        {
            Material shared = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (shared != null)
            {
                rend.material = shared;
            }
            // Alpha lives in the colour; intensity scales that colour at the call site.
            MaterialHelper.SetBaseColor(rend, color);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }
        return go;
    }

    /// <summary>
    /// Puts the stun stars just above the top of the body and keeps them upright with identity
    /// rotation, whatever the body's rotation is.
    /// </summary>
    void PlaceStunStars()
    {
        if (StunStars == null)
        {
            return;
        }
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float lift = cfg != null ? cfg.blockerStunStarsLift : 0.18f;
        float diameter = cfg != null ? Mathf.Max(0.01f, cfg.blockerStunStarsSize) : 0.5f;
        Vector3 centre = transform.position;
        // Height is the top face plus a fraction of an edge: with edgeLength 1 and lift 0.18 the
        // stars sit at FloorY + 1.18.
        centre.y = FloorY + edgeLength + edgeLength * lift;
        StunStars.position = centre;
        StunStars.rotation = Quaternion.identity;
        Vector3 s = transform.lossyScale;
        // Each axis is divided by the Blocker's lossy scale, floored at 0.0001 against a zero
        // scale, so the target size is diameter × edgeLength.
        StunStars.localScale = new Vector3(diameter * edgeLength / Mathf.Max(0.0001f, s.x), diameter * edgeLength / Mathf.Max(0.0001f, s.y), diameter * edgeLength / Mathf.Max(0.0001f, s.z));
    }

    /// <summary>
    /// Same as MakeGroundSquare but always aligned to the world axes, with separate half-extents on
    /// X and Z: halfX 2 and halfZ 0.5 give a 4×1 strip.
    /// </summary>
    protected static GameObject MakeGroundRect(string name, Vector3 centre, float halfX, float halfZ, Color color)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        go.AddComponent<CombatCleanupTag>();
        Collider col = go.GetComponent<Collider>();
        if (col != null)
        {
            UnityEngine.Object.Destroy(col);
        }
        go.transform.position = new Vector3(centre.x, RoundedBoxRadius, centre.z);
        go.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        go.transform.localScale = new Vector3(halfX * 2f, halfZ * 2f, 1f);
        Renderer rend = go.GetComponent<Renderer>();
        if (rend != null)
        {
            Material shared = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (shared != null)
            {
                rend.material = shared;
            }
            // Alpha lives in the colour; intensity scales that colour at the call site.
            MaterialHelper.SetBaseColor(rend, color);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }
        return go;
    }

    /// <summary>
    /// Swaps the normal body renderer for six coloured plates when the config flag is on, and back
    /// when it is off. The plates are built once under a child named "DebugFaces" and later calls
    /// only toggle that child.
    /// </summary>
    void ApplyDebugFaceColours()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        bool show = cfg != null && cfg.debugBlockerFaceColours;
        Transform debugRoot = transform.Find("DebugFaces");

        if (!show)
        {
            if (debugRoot != null)
            {
                debugRoot.gameObject.SetActive(false);
            }
            if (enemyRenderer != null)
            {
                enemyRenderer.enabled = true;
            }
            return;
        }

        if (enemyRenderer != null)
        {
            enemyRenderer.enabled = false;
        }

        if (debugRoot != null)
        {
            debugRoot.gameObject.SetActive(true);
            return;
        }

        GameObject root = new GameObject("DebugFaces");
        root.transform.SetParent(transform, false);

        Vector3[] normals =
        {
            Vector3.up, Vector3.forward, Vector3.right, Vector3.back, Vector3.left, Vector3.down
        };
        // Plate i gets DebugFaceColours[i] and the name Side(i+1), in the order up, forward,
        // right, back, left, down. Each is a cube flattened to 0.02 along its normal axis and
        // pushed 0.49 local units out along it.
        for (int i = 0; i < 6; i++)
        {
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plate.name = "Side" + (i + 1);
            plate.transform.SetParent(root.transform, false);
            Vector3 scale = Vector3.one;
            if (Mathf.Abs(normals[i].x) > 0.5f)
            {
                scale.x = 0.02f;
            }
            if (Mathf.Abs(normals[i].y) > 0.5f)
            {
                scale.y = 0.02f;
            }
            if (Mathf.Abs(normals[i].z) > 0.5f)
            {
                scale.z = 0.02f;
            }
            plate.transform.localScale = scale;
            plate.transform.localPosition = normals[i] * 0.49f;
            UnityEngine.Object.Destroy(plate.GetComponent<Collider>());

            // A material copy per plate so each keeps its own colour.
            Material swatch = new Material(MaterialHelper.SharedSolidMaterial());
            // Both _BaseColor and the main colour are set, so the swatch shows whether the shader
            // reads one or the other.
            swatch.SetColor("_BaseColor", DebugFaceColours[i]);
            swatch.color = DebugFaceColours[i];
            plate.GetComponent<Renderer>().sharedMaterial = swatch;
        }
    }

    protected void SetMood(FaceMood m)
    {
        // Returning early on an unchanged mood avoids reassigning the mesh on repeated calls.
        if (mood == m)
        {
            return;
        }
        mood = m;
        RefreshFaceMesh();
    }

    /// <summary>
    /// Finds the MeshFilter on faceAnchor the first time it is needed. While Time.time is before
    /// blinkUntil the blink mesh wins over the mood mesh. blinkUntil is 0 when no blink is running,
    /// so that test is false then.
    /// </summary>
    void RefreshFaceMesh()
    {
        if (faceMesh == null && faceAnchor != null)
        {
            faceMesh = faceAnchor.GetComponent<MeshFilter>();
        }
        if (faceMesh == null)
        {
            return;
        }
        bool blinking = Time.time < blinkUntil;
        faceMesh.sharedMesh = blinking ? EyesBlink() : EyesFor(mood);
    }

    /// <summary>
    /// Runs the Hurt timeout and the blink cycle. Each blink starts when nextBlinkAt is reached.
    /// Because nextBlinkAt starts at 0, the first call blinks at once.
    /// </summary>
    void UpdateBlink()
    {
        if (faceAnchor == null)
        {
            return;
        }

        // The Hurt face ends on its timer and falls back to the standing mood.
        if (mood == FaceMood.Hurt && hurtUntil > 0f && Time.time >= hurtUntil)
        {
            hurtUntil = 0f;
            // Fallback mood: Angry when locked, otherwise Calm without a slot (mySlot < 0) and Set
            // with one.
            SetMood(!locked ? (mySlot < 0 ? FaceMood.Calm : FaceMood.Set) : FaceMood.Angry);
        }

        GameBalanceConfig blinkCfg = GameBalanceConfig.Instance;
        float gapMin = blinkCfg != null ? Mathf.Max(0.2f, blinkCfg.blockerBlinkGapMin) : 2.2f;
        // gapMax is kept at least 0.1 above gapMin so the random range has a span: a configured
        // min 3 and max 2 gives max 3.1.
        float gapMax = blinkCfg != null ? Mathf.Max(gapMin + 0.1f, blinkCfg.blockerBlinkGapMax) : 6f;
        float blinkDur = blinkCfg != null ? Mathf.Max(0.02f, blinkCfg.blockerBlinkSeconds) : 0.11f;

        if (Time.time >= nextBlinkAt)
        {
            // The next gap is drawn when a blink starts, so gaps are measured from one blink's
            // start to the next.
            nextBlinkAt = Time.time + UnityEngine.Random.Range(gapMin, gapMax);
            blinkUntil = Time.time + blinkDur; // Brief closed-eye mesh.
            RefreshFaceMesh();
        }
        else if (blinkUntil > 0f && Time.time >= blinkUntil)
        {
            blinkUntil = 0f; // Eyes open — restore the mood mesh.
            RefreshFaceMesh();
        }
    }

    /// Plant the Blocker's eyes on whichever body face points along worldDirection.
    void PlantFaceOnBody(Vector3 worldDirection)
    {
        if (faceAnchor == null)
        {
            return;
        }
        worldDirection.y = 0f;
        if (worldDirection.sqrMagnitude < 0.0001f)
        {
            worldDirection = Vector3.forward;
        }
        worldDirection.Normalize();

        Vector3 local = transform.InverseTransformDirection(worldDirection);
        // Snap to the nearest of the six body axes; degenerate input falls back to our own front.
        float ax = Mathf.Abs(local.x), ay = Mathf.Abs(local.y), az = Mathf.Abs(local.z);
        // For example a local direction of (0.3, -0.1, -0.9) has its largest component on z and
        // snaps to (0, 0, -1).
        local = ax >= ay && ax >= az ? new Vector3(Mathf.Sign(local.x), 0f, 0f)
            : ay >= az ? new Vector3(0f, Mathf.Sign(local.y), 0f)
            : new Vector3(0f, 0f, Mathf.Sign(local.z));
        if (local.sqrMagnitude < 0.5f)
        {
            local = Vector3.forward;
        }

        // The plate sits 0.512 local units out along the chosen axis.
        faceAnchor.localPosition = local * 0.512f;

        // LookRotation needs an up vector that is not parallel to forward, so top and bottom faces
        // use forward as up. The plate faces along -local, toward the body centre.
        Vector3 up = Mathf.Abs(local.y) > 0.5f ? Vector3.forward : Vector3.up;
        faceAnchor.localRotation = Quaternion.LookRotation(-local, up);
        faceAnchor.localScale = Vector3.one;
    }

    bool CanSquashVisual()
    {
        // Squash only works when the renderer sits on a child, because scaling it must not scale
        // the root and everything parented to it.
        return enemyRenderer != null && enemyRenderer.transform != transform;
    }

    void ClearSquash()
    {
        if (!CanSquashVisual())
        {
            return;
        }
        // Resets the child renderer's scale, position and rotation to identity.
        enemyRenderer.transform.localScale = Vector3.one;
        enemyRenderer.transform.localPosition = Vector3.zero;
        enemyRenderer.transform.localRotation = Quaternion.identity;
    }

    /// Squashes the body along whichever local axis points up, keeping its volume.
    void ApplySquash(float amount)
    {
        if (!CanSquashVisual())
        {
            return;
        }
        // amount is floored at 0.05 and the two other axes get 1/√amount, so the volume stays 1:
        // amount 0.64 gives sides of 1.25, and 0.64 × 1.25 × 1.25 = 1.
        amount = Mathf.Max(0.05f, amount);
        float sideScale = 1f / Mathf.Sqrt(amount);
        // World up is turned into body space and its largest component picks which local axis to
        // squash, since the body may rest on any face.
        Vector3 upLocal = transform.InverseTransformDirection(Vector3.up);
        float ax = Mathf.Abs(upLocal.x), ay = Mathf.Abs(upLocal.y), az = Mathf.Abs(upLocal.z);
        Vector3 local;
        if (ax >= ay && ax >= az)
        {
            local = new Vector3(amount, sideScale, sideScale);
        }
        else if (ay >= az)
        {
            local = new Vector3(sideScale, amount, sideScale);
        }
        else
        {
            local = new Vector3(sideScale, sideScale, amount);
        }
        enemyRenderer.transform.localScale = local;
    }

    // ---- Shield visual: a faint violet orb centred on the Blocker.
    static float ShieldDiameterEdges
    {
        get
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            // Local diameter of the orb relative to the Blocker, floored at 1.74, with a fallback
            // of 2.
            return cfg != null ? Mathf.Max(1.74f, cfg.blockerShieldDiameterEdges) : 2f;
        }
    }

    static float ShieldFaintness
    {
        get
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            // Base intensity multiplier for the shield colours, at least 0, with a fallback of
            // 0.55.
            return cfg != null ? Mathf.Max(0f, cfg.blockerShieldBrightness) : 0.55f;
        }
    }

    void UpdateShieldOrb()
    {
        // Two branches. While shielded, any break is cancelled and the orb is shown, or its
        // intensity is restored if something else changed appliedShieldIntensity. On the first
        // call after the shield drops, the break timer and burst start, and later calls run
        // UpdateShieldBreak until it ends.
        bool shouldShow = IsAlive() && CurrentStatus == EnemyStatus.Invulnerable;
        if (shouldShow)
        {
            shieldBreakUntil = 0f;
            if (!shieldShown)
            {
                ShowShieldOrb();
            }
            else if (!Mathf.Approximately(appliedShieldIntensity, ShieldFaintness))
            {
                ApplyShieldIntensity(ShieldFaintness, ShieldTint.a); // Drop back from a breach burst (recolor only).
            }
        }
        else
        {
            if (shieldShown)
            {
                shieldShown = false;
                shieldBreakUntil = Time.time + ShieldBreakSeconds;
                PlayShieldBreakBurst();
            }
            if (shieldBreakUntil > 0f)
            {
                UpdateShieldBreak();
            }
        }

        if (shieldOrb != null && shieldOrb.activeSelf)
        {
            GameBalanceConfig balanceCfg = GameBalanceConfig.Instance;
            // Sets the world rotation each call, so the shield pattern keeps a fixed orientation
            // while the body rotates underneath it.
            shieldOrb.transform.rotation = balanceCfg != null
                ? Quaternion.Euler(balanceCfg.blockerShieldPatternEuler)
                : Quaternion.Euler(0f, 0f, -90f);
        }

        // Runs last so the cap matches the scale and state set above.
        UpdateShieldGroundCap();
    }

    void UpdateShieldBreak()
    {
        // Also ends early if the orb is gone or the Blocker has died. The grown scale is left in
        // place when the orb is hidden; ShowShieldOrb resets it.
        float remaining = shieldBreakUntil - Time.time;
        if (remaining <= 0f || shieldOrb == null || !IsAlive())
        {
            shieldBreakUntil = 0f;
            if (shieldOrb != null)
            {
                shieldOrb.SetActive(false);
            }
            return;
        }

        // Halfway through (remaining 0.175 of 0.35), t = 0.5, the scale is 1.25 times normal, fade
        // is 0.5 and intensity is 0.55 × 0.5 × (1 + 1.1) ≈ 0.58. At t = 0 it is 0.55 × 3.2 = 1.76.
        float t = 1f - (remaining / ShieldBreakSeconds); // 0 (just popped) → 1 (fully gone)
        shieldOrb.transform.localScale = Vector3.one * ShieldDiameterEdges * (1f + 0.5f * t);
        float fade = 1f - t;
        ApplyShieldIntensity(ShieldFaintness * fade * (1f + ShieldBreakFlash * fade), ShieldTint.a * fade);
    }

    void PlayShieldBreakBurst()
    {
        if (HitEffectManager.Instance == null || shieldOrb == null)
        {
            return;
        }
        // The effect size is 0.6 of the orb's world diameter, but never below 1.2.
        HitEffectManager.Instance.SpawnHit(shieldOrb.transform.position, HitEffectType.Magic, Mathf.Max(1.2f, shieldOrb.transform.lossyScale.x * 0.6f));
    }

    void ShowShieldOrb()
    {
        if (shieldOrb == null)
        {
            CreateShieldObjects();
        }
        // The scale is reset here to undo the growth of any earlier break, and intensity is set
        // before the orb is activated.
        shieldOrb.transform.localScale = Vector3.one * ShieldDiameterEdges;
        ApplyShieldIntensity(ShieldFaintness, ShieldTint.a);
        shieldOrb.SetActive(true);
        shieldShown = true;
    }

    void CreateShieldObjects()
    {
        if (shieldOrbMat == null)
        {
            shieldOrbMat = MakeShieldMaterial();
        }

        // The orb is parented with local pose zero so it follows the Blocker's centre.
        shieldOrb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        shieldOrb.name = "BlockerShield";
        Collider orbCol = shieldOrb.GetComponent<Collider>();
        if (orbCol != null)
        {
            UnityEngine.Object.Destroy(orbCol);
        }
        shieldRend = shieldOrb.GetComponent<Renderer>();
        PrepShieldRenderer(shieldRend);
        shieldOrb.transform.SetParent(transform, false);
        shieldOrb.transform.localPosition = Vector3.zero;

        shieldCap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        shieldCap.name = "BlockerShieldCap";
        Collider capCol = shieldCap.GetComponent<Collider>();
        if (capCol != null)
        {
            UnityEngine.Object.Destroy(capCol);
        }
        shieldCapRend = shieldCap.GetComponent<Renderer>();
        PrepShieldRenderer(shieldCapRend);
        // The cap keeps its world pose when parented, because UpdateShieldGroundCap sets its world
        // position and rotation each call.
        shieldCap.transform.SetParent(transform, true);
        shieldCap.SetActive(false);

        // The base colours are read only from a material that has the hex property. With the
        // fallback material they keep their default (0, 0, 0, 0), so the scaled colours stay zero
        // and only the base colour shows.
        if (shieldOrbMat != null && shieldOrbMat.HasProperty(ShieldHexColorId))
        {
            shieldHexColor = shieldOrbMat.GetColor(ShieldHexColorId);
            shieldBorderColor = shieldOrbMat.GetColor(ShieldBorderColorId);
            shieldContactColor = shieldOrbMat.GetColor(ShieldContactColorId);
        }
    }

    /// Shadow-free, with the shared shield material.
    static void PrepShieldRenderer(Renderer r)
    {
        if (r == null)
        {
            return;
        }
        if (shieldOrbMat != null)
        {
            r.sharedMaterial = shieldOrbMat;
        }
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    /// Sets overall intensity: the hex/border/contact colours all scale by intensity, with
    /// `fallbackAlpha` covering the fallback material's base colour.
    void ApplyShieldIntensity(float intensity, float fallbackAlpha)
    {
        // Recorded so UpdateShieldOrb can tell when the orb is no longer at its resting
        // brightness. The orb and the cap always get the same values.
        appliedShieldIntensity = intensity;
        Color fallback = ShieldTint;
        fallback.a = fallbackAlpha;
        ApplyShieldIntensityTo(shieldRend, intensity, fallback);
        ApplyShieldIntensityTo(shieldCapRend, intensity, fallback);
    }

    void ApplyShieldIntensityTo(Renderer r, float intensity, Color fallback)
    {
        if (r == null)
        {
            return;
        }
        // Unity's Color × float scales all four channels, so intensity also scales alpha: a hex
        // colour with alpha 0.8 at intensity 0.5 ends with alpha 0.4.
        MaterialHelper.SetColor(r, ShieldHexColorId, shieldHexColor * intensity);
        MaterialHelper.SetColor(r, ShieldBorderColorId, shieldBorderColor * intensity);
        MaterialHelper.SetColor(r, ShieldContactColorId, shieldContactColor * intensity);
        MaterialHelper.SetBaseColor(r, fallback); // Covers the fallback shader's base colour.
    }

    /// The ground cap shows only where the orb dips below the ground plane, sized to that intersection.
    void UpdateShieldGroundCap()
    {
        if (shieldCap == null)
        {
            return;
        }
        bool show = shieldOrb != null && shieldOrb.activeSelf && (shieldShown || shieldBreakUntil > 0f);
        if (!show)
        {
            if (shieldCap.activeSelf)
            {
                shieldCap.SetActive(false);
            }
            return;
        }
        float radius = shieldOrb.transform.lossyScale.x * 0.5f;
        float d = shieldOrb.transform.position.y - groundY;
        // For an orb of world diameter 2 (r = 1) centred 0.5 above the floor, h = 0.75 and capR ≈
        // 0.87, giving a disc about 1.73 wide. When h is 0.001 or less, the orb clears the floor
        // or only grazes it, and the cap is hidden.
        float h = radius * radius - d * d;
        if (h <= 0.001f)
        {
            if (shieldCap.activeSelf)
            {
                shieldCap.SetActive(false);
            }
            return;
        }
        if (!shieldCap.activeSelf)
        {
            shieldCap.SetActive(true);
        }
        float capR = Mathf.Sqrt(h);
        Vector3 orbPos = shieldOrb.transform.position;
        shieldCap.transform.SetPositionAndRotation(new Vector3(orbPos.x, ShieldCapLift, orbPos.z), Quaternion.identity);
        float bodyScale = Mathf.Max(0.001f, transform.lossyScale.x);
        // The cap is a child of the Blocker, so world sizes are divided by the body's lossy x
        // scale, which is used for all three axes. The world thickness is 0.006.
        shieldCap.transform.localScale = new Vector3(capR * 2f / bodyScale, 0.006f / bodyScale, capR * 2f / bodyScale);
    }

    /// Hides the orb and cap and clears the break state.
    void ResetShieldOrb()
    {
        shieldShown = false;
        shieldBreakUntil = 0f;
        if (shieldOrb != null)
        {
            shieldOrb.SetActive(false);
        }
        if (shieldCap != null)
        {
            shieldCap.SetActive(false);
        }
    }

    /// <summary>
    /// Prefers the hex material asset. Otherwise it builds a plain transparent material from the
    /// first shader found among URP Unlit, URP Lit and Sprites/Default, and returns null if none
    /// exists.
    /// </summary>
    static Material MakeShieldMaterial()
    {
        // The hex shield material first.
        Material hex = Resources.Load<Material>("Materials/BlockerShieldHex");
        if (hex != null)
        {
            return hex;
        }

        // Fallback: a plain alpha-blended transparent orb.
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
        Material mat = new Material(sh) { name = "BlockerShieldOrb" };
        // In URP, _Surface 1 means transparent and _Blend 0 means alpha blending. The blend modes,
        // disabled depth writes and queue 3002, just past the default transparent queue of 3000,
        // match that.
        mat.SetFloat("_Surface", 1f);
        mat.SetFloat("_Blend", 0f);
        mat.SetOverrideTag("RenderType", "Transparent");
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        mat.SetInt("_ZWrite", 0);
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.renderQueue = 3002;
        return mat;
    }

    /// Flat disc lying on the ground (radius in world units).  Caller owns cleanup/material intensity.
    protected static GameObject MakeGroundCircle(string name, Vector3 centre, float radius, Color color)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = name;
        go.AddComponent<CombatCleanupTag>();
        Collider col = go.GetComponent<Collider>();
        if (col != null)
        {
            UnityEngine.Object.Destroy(col);
        }
        go.transform.position = new Vector3(centre.x, RoundedBoxRadius, centre.z);
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = new Vector3(radius * 2f, 0.01f, radius * 2f);
        Renderer rend = go.GetComponent<Renderer>();
        if (rend != null)
        {
            Material shared = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (shared != null)
            {
                rend.material = shared;
            }
            // Alpha lives in the colour; intensity scales that colour at the call site.
            MaterialHelper.SetBaseColor(rend, color);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }
        return go;
    }

    // ---- Shared geometry and materials.

    /// Shared matte body material (Solid copy without specular highlights or reflections).
    public static Material SharedBodyMaterial()
    {
        // Returns the cached copy after the first successful build. If the solid material is
        // missing it returns null without caching, so a later call tries again.
        if (sharedBodyMat != null)
        {
            return sharedBodyMat;
        }
        Material solid = MaterialHelper.SharedSolidMaterial();
        if (solid == null)
        {
            return null;
        }
        sharedBodyMat = new Material(solid) { name = "BlockerBody" };
        // Each property is set only if the shader has it, while the keywords are toggled either
        // way.
        if (sharedBodyMat.HasProperty("_Smoothness"))
        {
            sharedBodyMat.SetFloat("_Smoothness", 0f);
        }
        if (sharedBodyMat.HasProperty("_Glossiness"))
        {
            sharedBodyMat.SetFloat("_Glossiness", 0f);
        }
        if (sharedBodyMat.HasProperty("_SpecularHighlights"))
        {
            sharedBodyMat.SetFloat("_SpecularHighlights", 0f);
        }
        if (sharedBodyMat.HasProperty("_EnvironmentReflections"))
        {
            sharedBodyMat.SetFloat("_EnvironmentReflections", 0f);
        }
        sharedBodyMat.DisableKeyword("_SPECULARHIGHLIGHTS_ON");
        sharedBodyMat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        sharedBodyMat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        return sharedBodyMat;
    }

    /// Shared plate for mood eyes — Solid copy with sort queue 2600.
    public static Material SharedFaceMaterial()
    {
        if (sharedFaceMat != null)
        {
            return sharedFaceMat;
        }
        // Like SharedBodyMaterial, a missing solid material returns null and is retried on the
        // next call.
        Material solid = MaterialHelper.SharedSolidMaterial();
        if (solid == null)
        {
            return null;
        }
        sharedFaceMat = new Material(solid) { name = "BlockerFace" };
        // Queue 2600 is after the opaque and alpha-test queues and before transparent ones, so the
        // eyes draw after the opaque body.
        sharedFaceMat.renderQueue = 2600;
        return sharedFaceMat;
    }

    /// Shared rounded box for the Blocker's body.
    public static Mesh SharedBodyMesh()
    {
        // Body and rounded box share one mesh instance.
        return SharedRoundedBoxMesh();
    }

    /// The same eye-plate mesh as `SharedFaceMesh()`.
    public static Mesh SharedEyesMesh() { return SharedFaceMesh(); }
}
