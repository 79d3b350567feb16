/*
 * Runs one shared leap cycle in which locked corner blockers take turns jumping from their posts
 * onto the player's square inside the trap. It also draws the walls between neighbouring slot
 * holders. UpdateLeapCycle is a static state machine over the Idle, Gap, Highlight and Airborne
 * phases, timed by leapPhaseUntil and slamAnnounceUntil; it picks corners from a shuffled
 * slamOrder through NextCornerToLeap and starts each jump with BeginLeap. UpdateLeap then carries
 * the chosen blocker through its Rise, Hang and Fall steps, and Smash lands it, deals damage and
 * returns control to the cycle through EndLeap and BeginLeapGap. UpdateBeams, also stepped at most
 * once per frame, keeps one pooled BlockerBeam per pair of adjacent held slots, pushes the player
 * out of those walls and grows ground preview strips until the cage is set. Timings and sizes come
 * from GameBalanceConfig, with fixed fallbacks when it has no instance.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A pillar that walks its square ring around a held tree, braces against a charge, and flips
/// into a wall segment to claim one side of the trap.
/// </summary>
public partial class BlockerAI : BaseEnemyAI
{
    private float appliedShieldIntensity = -1f;
    private Color bodyColor = Color.white;

    private int myTrapGeneration = -1;
    /// <summary>
    /// A negative slot means none; CageIsClosed skips such blockers and BeginLeap refuses to start
    /// from one.
    /// </summary>
    private int mySlot = -1;

    private int shunnedSlot = -1;
    private float walkHomeBy = -1f;

    /// <summary>
    /// Cleared by each BeginLeap; once true, LeapOpensMe reports the current leap as no longer
    /// open.
    /// </summary>
    private bool leapHitSpent;

    /// <summary>
    /// Scales the leap apex, the smash radius, the landing clamp and the drift step, and
    /// LiveEdgeLength reads it to size the walls.
    /// </summary>
    protected float edgeLength = 1f;

    private Vector3 finalBlowDirection = Vector3.forward;

    private float shieldMaxCached = -1f;

    private Vector3 chargeDir = Vector3.forward;
    protected Vector3 runAxis = Vector3.zero;

    private Quaternion flipOriginRotation = Quaternion.identity;

    /// <summary>
    /// Set by BeginLeap to the flat heading of the jump; Smash falls back on it to push aside a
    /// blocker that stands exactly on the landing point.
    /// </summary>
    protected Vector3 faceFacing = Vector3.forward;

    static void UpdateLeapCycle()
    {
        // Any further call in the same frame returns here, so the shared cycle advances at most
        // once per frame.
        if (leapCycleFrame == Time.frameCount) { return; }
        leapCycleFrame = Time.frameCount;

        // With no anchor or no locked corner the cycle drops back to Idle, and clearing
        // boxFirstLockAt restarts the close timeout in CageIsClosed.
        if (!hasTrapAnchor || CountLocked() == 0)
        {
            if (leapPhase != LeapPhase.Idle) { EndLeapCycle(); }
            boxFirstLockAt = 0f;
            return;
        }

        // Somebody is mid-air. The rest wait the whole jump out.
        if (leapPhase == LeapPhase.Airborne)
        {
            // The phase stays Airborne only while the leaper is alive and still Leaping; a leaper
            // cleared by CancelLeap, killed or otherwise finished falls through to a gap.
            if (leaper != null && leaper.IsAlive() && leaper.state == FlipState.Leaping) { return; }
            BeginLeapGap();
            return;
        }

        // Every phase other than Airborne waits out leapPhaseUntil before doing anything.
        if (Time.time < leapPhaseUntil) { return; }

        // Nobody starts whilst a corner is still off its post.
        if (AnyCornerAway()) { return; }

        // Until the cage is closed there is nothing to leap over; then a short pause first.
        if (leapPhase == LeapPhase.Idle)
        {
            // Idle becomes Gap with the cage-formed pause. Because EndLeapCycle left slamTurn at
            // 4, the first pass after that pause shuffles a fresh round.
            if (!CageIsClosed()) { return; }

            GameBalanceConfig show = GameBalanceConfig.Instance;
            leapPhase = LeapPhase.Gap;
            leapPhaseUntil = Time.time + (show != null ? Mathf.Max(0f, show.blockerCageFormedPauseSeconds) : 0.6f);
            return;
        }

        // Every corner has had its turn in this order: shuffle a fresh one.
        if (slamTurn >= 4) { BeginSlamRound(); return; }

        // The new order is announced before anybody moves.
        if (Time.time < slamAnnounceUntil) { return; }

        // The highlight has run its length, so the flashed corner now tries to jump.
        if (leapPhase == LeapPhase.Highlight)
        {
            // The pending leaper is cleared first so a failed attempt leaves no stale pick behind.
            BlockerAI held = pendingLeaper;
            pendingLeaper = null;

            // Leap only if still locked, on its post and standing.
            if (held == null || !held.IsAlive() || !held.locked || held.awayFromPost
                || held.state != FlipState.Settling || !held.BeginLeap())
            {
                // The corner is no longer fit to leap, or BeginLeap refused it. Its turn is
                // already used up, so the order moves on after the gap.
                BeginLeapGap();
                return;
            }

            leaper = held;
            leapPhase = LeapPhase.Airborne;
            return;
        }

        // Reached in the Gap phase once its pause is over. NextCornerToLeap advances slamTurn only
        // when it skips a slot or hands back a holder.
        BlockerAI corner = NextCornerToLeap();
        if (corner == null)
        {
            // A null here can mean the holder is not yet ready; slamTurn was not advanced, so the
            // same slot is retried after the gap.
            BeginLeapGap();
            return;
        }

        pendingLeaper = corner;
        leapPhase = LeapPhase.Highlight;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The flash lasts exactly as long as the Highlight phase, with the default 0.6 seconds
        // when no config exists.
        leapPhaseUntil = Time.time + (cfg != null ? Mathf.Max(0f, cfg.blockerCornerHighlightSeconds) : 0.6f);
        corner.FlashHighlight(leapPhaseUntil - Time.time);
        SFXManager.Instance?.PlayPitched(SFXType.UIClick, 0.5f, 1.3f);
    }

    void FlashHighlight(float seconds)
    {
        // A zero or negative length leaves any running flash untouched.
        if (seconds <= 0f) { return; }
        lockFlashUntil = Time.time + seconds;
        setFlashSeconds = seconds;
    }

    static float SlamAnnounceSeconds()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        return config != null ? Mathf.Max(0f, config.blockerSlamAnnounceSeconds) : 1.1f;
    }

    static void BeginSlamRound()
    {
        GameBalanceConfig config;

        // Fisher–Yates shuffle. The integer Random.Range excludes its upper bound, hence i + 1, so
        // any index up to i can swap with i.
        for (int i = slamOrder.Length - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            int tmp = slamOrder[i];
            slamOrder[i] = slamOrder[j];
            slamOrder[j] = tmp;
        }

        slamTurn = 0;
        // Defaults trace as follows: the announce runs 1.1 s, then the first-go delay adds 0.7 s,
        // so the first highlight can start no sooner than 1.8 s after the shuffle.
        slamAnnounceUntil = Time.time + SlamAnnounceSeconds();
        leapPhase = LeapPhase.Gap;
        config = GameBalanceConfig.Instance;
        leapPhaseUntil = slamAnnounceUntil
            + (config != null ? Mathf.Max(0f, config.blockerFirstGoDelaySeconds) : 0.7f);
        SFXManager.Instance?.PlayPitched(SFXType.UIClick, 0.55f, 0.8f);
    }

    /// <summary>
    /// Returns the 1-based turn of a slot, or 0 if the slot is not in the order. For an order of
    /// {2,0,3,1}, slot 3 gives 3.
    /// </summary>
    static int SlamNumberFor(int slot)
    {
        for (int i = 0; i < slamOrder.Length; i++)
        {
            if (slamOrder[i] == slot) { return i + 1; }
        }
        return 0;
    }

    /// <summary>The next corner in the order, or null if it is not ready yet or the round is over.</summary>
    static BlockerAI NextCornerToLeap()
    {
        // A zero or negative corner count means there is no cage to leap from.
        int corners = CageRings() * CornersPerRing;
        if (corners <= 0) { return null; }

        // The guard caps the scan at one pass over the order, even when every slot is skipped.
        for (int guard = 0; guard < slamOrder.Length; guard++)
        {
            if (slamTurn >= slamOrder.Length) { return null; }

            int slot = slamOrder[slamTurn];
            // Slots past the live rings and slots with no holder use up their turn and are
            // skipped.
            if (slot >= corners) { slamTurn++; continue; }

            BlockerAI holder = CornerHolder(slot);
            if (holder == null) { slamTurn++; continue; }
            // A holder that is away or not settling keeps its turn, so this corner is offered
            // again later rather than lost.
            if (holder.awayFromPost) { return null; }
            if (holder.state != FlipState.Settling) { return null; }

            slamTurn++;
            return holder;
        }
        return null;
    }

    /// <summary>Nobody is in the air and nobody should be about to be. The pause between the jumps.</summary>
    static void BeginLeapGap()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;

        leaper = null;
        leapPhase = LeapPhase.Gap;
        // The 0.05 s floor keeps every gap positive, so the cycle never restarts on the same frame
        // it ended a jump.
        leapPhaseUntil = Time.time + (config != null
            ? Mathf.Max(0.05f, config.blockerLeapGapSeconds)
            : 1.2f);
    }

    /// <summary>Stops the leap cycle: nobody leaps and the turn order is cleared.</summary>
    static void EndLeapCycle()
    {
        leaper = null;
        pendingLeaper = null;
        leapPhase = LeapPhase.Idle;
        leapPhaseUntil = 0f;
        // A slamTurn of 4 makes the next pass through UpdateLeapCycle shuffle a new round instead
        // of resuming the old order.
        slamTurn = 4; slamAnnounceUntil = 0f;
        BlockerAI.SlamTags.HideAll();
    }

    /// <summary>
    /// Is the cage set and is every corner holder locked, or has the close timeout passed?
    /// </summary>
    static bool CageIsClosed()
    {
        if (cagePhase != CagePhase.Set) { return false; }
        if (CountLocked() == 0) { return false; }

        // Waiting for all of them can take forever once one is a long way off, so after the
        // timeout the cage counts as closed anyway.
        if (boxFirstLockAt <= 0f) { boxFirstLockAt = Time.time; }
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float timeout = cfg != null ? Mathf.Max(0f, cfg.blockerBoxCloseTimeoutSeconds) : 12f;
        if (timeout > 0f && Time.time - boxFirstLockAt > timeout) { return true; }

        // Otherwise one living, enabled, unlocked corner blocker that is not sieging the tree and
        // that StopsNearPlayer keeps the cage open.
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI blocker = LiveBlockers[i];
            if (blocker == null || !blocker.IsAlive() || !blocker.isActiveAndEnabled) { continue; }
            if (blocker.locked) { continue; }
            if (blocker.siegingTree) { continue; }
            if (blocker.mySlot < 0 || IsFenceSlot(blocker.mySlot)) { continue; }
            if (!blocker.StopsNearPlayer) { continue; }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Is any corner blocker off its post right now?
    /// </summary>
    static bool AnyCornerAway()
    {
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI blocker = LiveBlockers[i];
            if (blocker == null || !blocker.IsAlive() || !blocker.isActiveAndEnabled) { continue; }
            // Fence posts never hold the cycle up, even when they are off their posts.
            if (IsFenceSlot(blocker.mySlot)) { continue; }
            if (blocker.awayFromPost) { return true; }
        }
        return false;
    }

    /// <summary>How many living blockers have locked into the ring right now.</summary>
    static int CountLocked()
    {
        // Fence posts are not counted, so fence posts alone do not keep the leap cycle running.
        int count = 0;
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI blocker = LiveBlockers[i];
            if (blocker != null && blocker.locked && blocker.IsAlive()
                && !IsFenceSlot(blocker.mySlot))
            {
                count++;
            }
        }
        return count;
    }

    static float LiveEdgeLength()
    {
        // The edge the trap is built at is read off a LOCKED blocker; any other living one is
        // only ever a fallback.
        float fallbackEdge = 0f;
        // The first locked blocker wins. Otherwise the first living blocker's edge is used, and 1
        // is returned when none gives a positive value.
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI blocker = LiveBlockers[i];
            if (blocker == null || !blocker.IsAlive()) { continue; }
            if (blocker.locked) { return blocker.edgeLength; }
            if (fallbackEdge <= 0f) { fallbackEdge = blocker.edgeLength; }
        }
        return fallbackEdge > 0f ? fallbackEdge : 1f;
    }

    float LeapRiseSeconds()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        // Each step lasts at least 0.05 s, so the divisions in UpdateLeap never divide by zero.
        return config != null ? Mathf.Max(0.05f, config.blockerLeapRiseSeconds) : 0.3f;
    }
    float LeapHangSeconds()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        return config != null ? Mathf.Max(0.05f, config.blockerLeapHangSeconds) : 0.9f;
    }
    float LeapFallSeconds()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        return config != null ? Mathf.Max(0.05f, config.blockerLeapFallSeconds) : 0.2f;
    }
    float LeapApex()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        // With an edge of 1 and the default 2.2 edges, the apex is 2.2 units above the takeoff
        // height.
        return edgeLength * (config != null ? Mathf.Max(0.2f, config.blockerLeapHeightEdges) : 2.2f);
    }
    float SmashHalfWidth()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        // This is the radius of both the painted circle and the damage check; with the default
        // 0.85 and an edge of 1, it is 0.85 units.
        return edgeLength * (config != null ? Mathf.Max(0.1f, config.blockerLeapSmashHalfEdges) : 0.85f);
    }

    /// <summary>
    /// Jump now, toward the player's square inside the box. No-op unless this one is locked onto
    /// a corner slot.
    /// </summary>
    bool BeginLeap()
    {
        // Only a locked blocker holding a corner (not a fence) slot may leap.
        if (!locked || mySlot < 0 || IsFenceSlot(mySlot)) { return false; }

        Transform target = playerTransform != null ? playerTransform : FindPlayer();
        if (target == null) { return false; }

        Vector3 there = target.position;
        there.y = 0f;
        // The landing is clamped half an edge inside the box. With BoxHalfWidth 3 and edge 1, half
        // is 2.5, so a player 4 units right of the anchor gives a landing 2.5 units right.
        float half = Mathf.Max(0f, BoxHalfWidth() - edgeLength * 0.5f);
        there.x = Mathf.Clamp(there.x, trapAnchor.x - half, trapAnchor.x + half);
        there.z = Mathf.Clamp(there.z, trapAnchor.z - half, trapAnchor.z + half);
        // A landing square inside the tree refuses the leap, and UpdateLeapCycle then starts a
        // gap.
        if (SquareInsideTree(there)) { return false; }

        leapFrom = transform.position;
        // Both ends of the jump sit half an edge above FloorY, which is the resting height
        // PlaceLeapBody adds the lift to.
        leapFrom.y = FloorY + edgeLength * 0.5f;
        leapTo = new Vector3(there.x, leapFrom.y, there.z);
        leapStep = LeapStep.Rise;
        leapStepUntil = Time.time + LeapRiseSeconds();
        leapHitSpent = false;
        leapDrifted = false;
        state = FlipState.Leaping;

        claimedSquare = new Vector3(leapTo.x, 0f, leapTo.z);
        hasClaim = true;

        Vector3 heading = leapTo - leapFrom;
        heading.y = 0f;
        // The length check avoids normalising a zero heading when the blocker lands on its own
        // square; faceFacing then keeps its old value.
        if (heading.sqrMagnitude > 0.0001f) { faceFacing = heading.normalized; }

        PaintSmashCircle();
        SetMood(FaceMood.Angry);
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.5f);
        return true;
    }

    void UpdateLeap()
    {
        // Armour is reapplied every leaping frame and only turned off in EndLeap.
        ApplyStillArmour(true);

        float left = leapStepUntil - Time.time;
        switch (leapStep)
        {
            case LeapStep.Rise:
            {
                float t = 1f - Mathf.Clamp01(left / LeapRiseSeconds());
                // Ease-out rise: at t = 0.5 the lift is 0.75 of the apex. The body stretches from
                // 1 up to 1.18.
                PlaceLeapBody(leapFrom, LeapApex() * (1f - (1f - t) * (1f - t)), 1f + t * 0.18f);
                if (left <= 0f)
                {
                    leapStep = LeapStep.Hang;
                    leapStepUntil = Time.time + LeapHangSeconds();
                }
                break;
            }
            case LeapStep.Hang:
            {
                float t = 1f - Mathf.Clamp01(left / LeapHangSeconds());
                // Smoothstep over the hang, so the sideways travel all happens at the apex: t =
                // 0.25 gives 0.15625 of the way and t = 0.5 gives half.
                float ease = t * t * (3f - 2f * t);
                PlaceLeapBody(Vector3.Lerp(leapFrom, leapTo, ease), LeapApex(), 1f);
                if (left <= 0f)
                {
                    leapStep = LeapStep.Fall;
                    leapStepUntil = Time.time + LeapFallSeconds();
                }
                break;
            }
            case LeapStep.Fall:
            {
                float t = 1f - Mathf.Clamp01(left / LeapFallSeconds());
                // Accelerating fall: lift is apex × (1 − t²), so t = 0.5 still leaves 0.75 of the
                // apex. The stretch grows to 1.25 just before Smash.
                PlaceLeapBody(leapTo, LeapApex() * (1f - t * t), 1f + t * 0.25f);
                if (left <= 0f) { Smash(); }
                break;
            }
        }
    }

    void PlaceLeapBody(Vector3 flat, float lift, float stretch)
    {
        // The lift is added to the flat point's own y, which is the takeoff or landing height, not
        // the floor.
        transform.position = new Vector3(flat.x, flat.y + lift, flat.z);
        if (CanSquashVisual()) { ApplySquash(stretch); }
    }

    void Smash()
    {
        // The marker and squash go first, then the body snaps to the landing point and gives up
        // its claim on the square.
        ClearSmashSquare();
        ClearSquash();

        Vector3 point = new Vector3(leapTo.x, 0f, leapTo.z);
        transform.position = leapTo;
        hasClaim = false;

        SFXManager.Instance?.Play(SFXType.SlamHit, 0.8f);
        HitJuice.Shake(0.22f, DeathShakeSeconds);
        HitEffectManager.Instance?.SpawnHit(point, HitEffectType.GroundSlam, 1.4f);
        if (CanSquashVisual()) { StartCoroutine(SmashSquash()); }

        BlockerAI buried = CubeOnSquare(point);
        if (buried != null)
        {
            // A blocker already on the square slides away from the impact along the snapped axis.
            // It falls back to the jump heading when the two centres coincide.
            Vector3 side = buried.transform.position - point;
            side.y = 0f;
            buried.SlideAside(side.sqrMagnitude > 0.0001f ? SnapToAxis(side) : SnapToAxis(faceFacing));
        }

        SmashHitsPlayer(point);

        // Being away from its post makes AnyCornerAway stall the whole cycle until this blocker is
        // back.
        boxTurnDone = true;
        awayFromPost = true;
        stunned = true;

        GameBalanceConfig config = GameBalanceConfig.Instance;
        // The dizzy time is at least 0.1 s and the return window at least 0.5 s. The hurt face
        // lasts exactly as long as the dizziness.
        leapDizzyOverAt = Time.time + (config != null ? Mathf.Max(0.1f, config.blockerLeapDizzyMaxSeconds) : 1.5f);
        leapReturnBy = Time.time + (config != null ? Mathf.Max(0.5f, config.blockerReturnWindowSeconds) : 3f);
        SetMood(FaceMood.Hurt);
        hurtUntil = leapDizzyOverAt;
        // EndLeap unlocks the blocker, so it must lock again before CountLocked or BeginLeap count
        // it.
        EndLeap();

        if (leaper == this) { BeginLeapGap(); }
    }

    /// <summary>The player in the circle is hit.</summary>
    bool SmashHitsPlayer(Vector3 centre)
    {
        Transform target = playerTransform != null ? playerTransform : FindPlayer();
        if (target == null) { return false; }

        PlayerHealth health = target.GetComponent<PlayerHealth>();
        if (health == null || !health.IsAlive()) { return false; }

        // The check is a circle on the ground. With a radius of 0.85, an offset of (0.6, 0.6)
        // gives 0.72 ≤ 0.7225 and hits, while (0.61, 0.61) gives 0.7442 and misses.
        float half = SmashHalfWidth();
        Vector3 gap = target.position - centre;
        gap.y = 0f;
        if (gap.sqrMagnitude > half * half) { return false; }

        GameBalanceConfig config = GameBalanceConfig.Instance;
        // A multiplier of 0 still calls TakeDamage with 0 and still shocks the player.
        float mult = config != null ? Mathf.Max(0f, config.blockerLeapSmashDamageMult) : 1f;
        health.TakeDamage(GetAttackDamage() * mult);
        ShockThePlayer();
        return true;
    }

    void EndLeap()
    {
        ClearSmashSquare();
        ClearSquash();
        leapStep = LeapStep.Rise;
        state = FlipState.Settling;
        // The settle timer restarts, so the blocker goes back to settling rather than straight to
        // another action.
        settleTimer = SettleSeconds();
        locked = false;
        SetMood(FaceMood.Calm);
        ApplyStillArmour(false);
        // BeginLeapGap also clears leaper, so the cycle no longer waits on this blocker.
        if (leaper == this) { BeginLeapGap(); }
    }

    /// <summary>The landing square slides one edge-length along the given heading, kept inside the box.</summary>
    void DriftLeap(Vector3 heading)
    {
        // With an edge of 1 and a heading of +x, the landing moves one unit along x before the
        // same box clamp that BeginLeap uses.
        Vector3 there = leapTo + heading * edgeLength;
        float half = Mathf.Max(0f, BoxHalfWidth() - edgeLength * 0.5f);
        there.x = Mathf.Clamp(there.x, trapAnchor.x - half, trapAnchor.x + half);
        there.z = Mathf.Clamp(there.z, trapAnchor.z - half, trapAnchor.z + half);

        // Never drift onto a tree square.
        if (SquareInsideTree(new Vector3(there.x, 0f, there.z))) { return; }

        // The marker, the claim and the drift flag follow the new landing; the jump's timing is
        // left unchanged.
        leapDrifted = true;
        leapTo = new Vector3(there.x, leapFrom.y, there.z);
        claimedSquare = new Vector3(leapTo.x, 0f, leapTo.z);
        PaintSmashCircle();
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.45f);
    }

    /// <summary>Abandons a leap in progress: the marker goes, the claim is released and the body settles.</summary>
    void CancelLeap()
    {
        // The marker and the leaper role are dropped even when no leap is running; the rest only
        // applies while Leaping.
        ClearSmashSquare();
        if (leaper == this) { leaper = null; }
        if (state != FlipState.Leaping) { return; }
        ClearSquash();
        leapStep = LeapStep.Rise;
        state = FlipState.Settling;
        // The body's position is not reset here. An Airborne cycle sees leaper as null and starts
        // the gap on its next step.
        hasClaim = false;
    }

    bool LeapOpensMe()
    {
        // True only while leaping and before leapHitSpent is set for this leap.
        if (state != FlipState.Leaping) { return false; }
        if (leapHitSpent) { return false; }
        return true;
    }

    void PaintSmashCircle()
    {
        ClearSmashSquare();
        Vector3 point = new Vector3(leapTo.x, 0f, leapTo.z);
        // The circle's radius matches SmashHalfWidth, so the painted area is the area
        // SmashHitsPlayer tests.
        leapMarker = MakeGroundCircle("BlockerSmashCircle", point, SmashHalfWidth(), TelegraphColor);
        FlowInward(leapMarker);
    }
    void ClearSmashSquare()
    {
        if (leapMarker != null) { Destroy(leapMarker); }
        leapMarker = null;
    }

    /// <summary>
    /// Rebuild the beam between every holding blocker and the one beside it, once a frame.
    /// </summary>
    static void UpdateBeams()
    {
        // Any further call in the same frame returns here, so the walls are rebuilt at most once
        // per frame.
        if (beamFrame == Time.frameCount) { return; }
        beamFrame = Time.frameCount;

        GameBalanceConfig config = GameBalanceConfig.Instance;
        float edge = LiveEdgeLength();
        // Preview strips show only while an anchor exists and the cage is not yet Set; after that
        // the real walls replace them.
        if (hasTrapAnchor && cagePhase != CagePhase.Set)
        {
            UpdateCagePreview(edge);
        }
        else
        {
            HideCagePreview();
        }
        // All sizes scale with the edge. With an edge of 1 and no config: height 1, glow 0.35,
        // thickness 0.16, node 0.2.
        float height = edge * (config != null ? Mathf.Max(0.05f, config.blockerBeamHeightEdges) : 1f);
        float glow = edge * (config != null ? Mathf.Max(0.02f, config.blockerBeamGlowHeightEdges) : 0.35f);
        float thick = edge * (config != null ? Mathf.Max(0.02f, config.blockerBeamThicknessEdges) : 0.16f);
        float floorY = config != null ? Mathf.Max(0f, config.blockerGroundClearance) : 0f;
        float nodeY = floorY + edge * 0.5f;
        float nodeSize = edge * (config != null ? Mathf.Max(0.02f, config.blockerBeamNodeEdges) : 0.2f);

        BlockerBeam.Pulse();
        BuildSlotTable();

        // The ring count is capped by slotOffsets, so no slot index runs past the offset table.
        // The modulo joins the last side of each ring back to its first slot.
        int rings = Mathf.Min(slotOffsets.Length / CornersPerRing, CageRings());
        for (int ring = 0; ring < rings; ring++)
        {
            for (int side = 0; side < 4; side++)
            {
                UpdateOneSide(ring * CornersPerRing + side, ring * CornersPerRing + (side + 1) % CornersPerRing,
                              edge, height, thick, floorY, nodeY, nodeSize, glow);
            }
        }

        // The fence posts are walled to the next post round the ring.
        int fence = FenceCount();
        // Each fence post is walled to the post FenceNextOnRing picks, keyed by the first post's
        // slot.
        for (int post = 0; post < fence; post++)
        {
            UpdateOneSide(FenceSlotBase + post, FenceSlotBase + FenceNextOnRing(post, 1),
                          edge, height, thick, floorY, nodeY, nodeSize, glow);
        }

        SlamTags.Tick();
    }

    static void UpdateOneSide(int fromSlot, int toSlot, float edge, float height,
                              float thick, float floorY, float nodeY, float nodeSize, float glow)
    {
        BlockerAI first = CornerHolder(fromSlot);
        BlockerAI second = CornerHolder(toSlot);
        // A side needs both of its slots held. Otherwise that slot's beam goes back to the pool.
        if (first == null || second == null) { DropBeam(fromSlot); return; }

        // A blocker off its corner (mid-leap or knocked away) is drawn at its post, so the wall
        // stays where the trap is; otherwise it is drawn from where it actually stands.
        Vector3 p0 = first.OffItsCorner() ? first.SlotPosition(fromSlot) : first.transform.position;
        Vector3 p1 = second.OffItsCorner() ? second.SlotPosition(toSlot) : second.transform.position;
        // Both ends are flattened to floorY, so a leaper's height never tilts a wall.
        p0.y = p1.y = floorY;

        Vector3 line = p1 - p0;
        line.y = 0f;
        float span = line.magnitude;
        if (span < 0.01f) { DropBeam(fromSlot); return; }

        Vector3 dir = line / span;
        float half = edge * 0.5f;
        Vector3 from = p0 + dir * half;
        // The wall is trimmed half an edge at each end so it starts at the cubes' faces. A span of
        // 4 with edge 1 gives a wall from 0.5 to 3.5 along the line, length 3.
        float length = span - half * 2f;
        if (length < 0.05f) { DropBeam(fromSlot); return; }
        Vector3 to = from + dir * length;

        BlockerBeam beam = TakeBeam(fromSlot);
        // The player is pushed out before the beam is placed for this frame.
        CarryPlayerWithWall(beam, from, to, thick);
        beam.Place(from, to, floorY, height, thick, nodeY, nodeSize, glow);
    }

    /// <summary>
    /// Walls do not go through people. The player is shoved back across the crossed face and their
    /// near surface stops on the wall's visible colliding face.
    /// </summary>
    static void CarryPlayerWithWall(BlockerBeam wall, Vector3 start, Vector3 finish, float thickness)
    {
        PlayerController3D player = PlayerController3D.Instance;
        if (player == null) { return; }

        // The reach is half the wall's thickness plus the player's radius, so the player's near
        // surface stops on the wall face.
        float halfWidth = thickness * 0.5f + PlayerHalfWidth();
        Vector3 push;
        float remaining;
        if (!wall.Carry(start, finish, player.transform.position, halfWidth, out push, out remaining))
        {
            return;
        }

        float dt = Mathf.Max(0.0001f, Time.deltaTime);
        float duration = Mathf.Max(0.03f, dt * 1.5f);
        // The push is spread over at least 0.03 s or 1.5 frames. At dt = 0.02 the duration is
        // 0.03, so remaining is scaled by 1.5.
        player.Shove(push, remaining * (duration / dt), duration);
    }

    /// <summary>The collider's radius, cached off the player it belongs to.</summary>
    protected static float PlayerHalfWidth()
    {
        PlayerController3D player = PlayerController3D.Instance;
        if (player == null) { return 0.5f; }
        // The radius is read again only when the player instance changes, with a floor of 0.1 and
        // 0.5 when there is no CharacterController.
        if (player != halfWidthOwner)
        {
            halfWidthOwner = player;
            CharacterController controller = player.GetComponent<CharacterController>();
            playerHalfWidth = controller != null ? Mathf.Max(0.1f, controller.radius) : 0.5f;
        }
        return playerHalfWidth;
    }

    bool OffItsCorner()
    {
        return state == FlipState.Leaping || awayFromPost;
    }

    static BlockerAI CornerHolder(int slot)
    {
        BlockerAI blocker;
        // A missing, dead or disabled occupant holds nothing, which drops its walls.
        if (!TrapSlots.TryGetValue(slot, out blocker)) { return null; }
        if (blocker == null || !blocker.IsAlive() || !blocker.isActiveAndEnabled) { return null; }
        // Off its post still counts as holding the corner.
        if (blocker.awayFromPost) { return blocker; }
        if (blocker.locked) { return blocker; }
        // Not locked yet: it holds while the cage shrinks, or once it is on station during the escort.
        if (cagePhase == CagePhase.Shrink) { return blocker; }
        if (cagePhase == CagePhase.Escort && blocker.OnStation()) { return blocker; }
        return null;
    }

    static BlockerBeam TakeBeam(int slot)
    {
        BlockerBeam beam;
        // An entry whose beam is null is replaced with a fresh beam from the pool.
        if (LiveBeams.TryGetValue(slot, out beam) && beam != null) { return beam; }
        beam = BlockerBeam.Take();
        LiveBeams[slot] = beam;
        return beam;
    }

    static void DropBeam(int slot)
    {
        BlockerBeam beam;
        // Unknown slots are ignored; a known one is removed before its beam goes back to the pool.
        if (!LiveBeams.TryGetValue(slot, out beam)) { return; }
        LiveBeams.Remove(slot);
        BlockerBeam.Give(beam);
    }

    static void UpdateCagePreview(float edge)
    {
        // A new trap generation clears every reveal timer, so the strips grow again from nothing.
        if (previewGeneration != trapGeneration)
        {
            previewGeneration = trapGeneration;
            for (int i = 0; i < previewBornAt.Length; i++) { previewBornAt[i] = 0f; }
        }

        GameBalanceConfig config = GameBalanceConfig.Instance;
        float coast = config != null ? Mathf.Max(0.05f, config.blockerCagePreviewGrowSeconds) : 1.2f;
        float half = edge * (config != null ? Mathf.Max(0.01f, config.blockerCagePreviewWidthEdges) : 0.06f) * 0.5f;
        int rings = Mathf.Min(slotOffsets.Length / CornersPerRing, CageRings());
        int used = 0;
        // The ring < 4 cap keeps ring-based indices within the rings the preview handles.
        for (int ring = 0; ring < rings && ring < 4; ring++)
        {
            for (int side = 0; side < 4; side++)
            {
                int a = ring * CornersPerRing + side;
                int b = ring * CornersPerRing + (side + 1) % CornersPerRing;
                // A side that already has a real beam shows no preview, and its timer is reset.
                if (LiveBeams.ContainsKey(a)) { previewBornAt[a] = 0f; continue; }

                BlockerAI first;
                if (!TrapSlots.TryGetValue(a, out first) || first == null || !first.IsAlive() || !first.isActiveAndEnabled) { previewBornAt[a] = 0f; continue; }
                BlockerAI second;
                if (!TrapSlots.TryGetValue(b, out second) || second == null || !second.IsAlive() || !second.isActiveAndEnabled) { previewBornAt[a] = 0f; continue; }
                // The reveal timer starts on the first frame both ends are present, and is cleared
                // whenever either end goes missing.
                if (previewBornAt[a] <= 0f) { previewBornAt[a] = Time.time; }
                float reveal = Mathf.Clamp01((Time.time - previewBornAt[a]) / coast);
                Vector3 p0 = first.transform.position;
                Vector3 p1 = second.transform.position;
                p0.y = p1.y = 0f;
                Vector3 line = p1 - p0;
                line.y = 0f;
                float span = line.magnitude;
                if (span < edge) { continue; }
                Vector3 dir = line / span;
                float outer = edge * 0.5f;
                // Two strips grow from the posts toward the midpoint. A span of 6 with edge 1
                // gives at most 2.5 each, so half revealed gives 1.25, centred 1.125 units in from
                // each post.
                float gap = Mathf.Max(0f, span * 0.5f - outer) * reveal;
                if (gap < 0.05f) { continue; }
                used = DrawPreviewStrip(used, p0 + dir * (outer + gap * 0.5f), dir, gap, half);
                used = DrawPreviewStrip(used, p1 - dir * (outer + gap * 0.5f), dir, gap, half);
            }
        }
        // Strips not used this frame are hidden, not destroyed, so they can be reused later.
        for (int i = used; i < previewStrips.Length; i++)
        {
            if (previewStrips[i] != null && previewStrips[i].activeSelf) { previewStrips[i].SetActive(false); }
        }
    }

    static int DrawPreviewStrip(int index, Vector3 centre, Vector3 dir, float length, float halfWidth)
    {
        // Once the strip array is full, further strips are simply not drawn.
        if (index >= previewStrips.Length) { return index; }
        if (previewStrips[index] == null)
        {
            previewStrips[index] = MakeGroundRect("BlockerCagePreview", centre, halfWidth, halfWidth, PreviewColor);
        }
        // A strip runs along z when its direction is mostly z, otherwise along x.
        bool alongZ = Mathf.Abs(dir.z) > 0.5f;
        Place(previewStrips[index], centre, alongZ ? halfWidth : length * 0.5f, alongZ ? length * 0.5f : halfWidth);
        return index + 1;
    }

    static void Place(GameObject piece, Vector3 centre, float halfX, float halfZ)
    {
        if (piece == null) { return; }
        if (!piece.activeSelf) { piece.SetActive(true); }
        piece.transform.position = new Vector3(centre.x, RoundedBoxRadius, centre.z);
        // Half extents are doubled into full widths for the scale.
        piece.transform.localScale = new Vector3(halfX * 2f, halfZ * 2f, 1f);
    }

    static void HideCagePreview()
    {
        for (int i = 0; i < previewStrips.Length; i++)
        {
            if (previewStrips[i] != null && previewStrips[i].activeSelf) { previewStrips[i].SetActive(false); }
        }
    }

    static void ClearBeams()
    {
        if (LiveBeams.Count == 0) { return; }
        // Every live beam goes back to the pool before the table is emptied.
        foreach (BlockerBeam beam in LiveBeams.Values) { BlockerBeam.Give(beam); }
        LiveBeams.Clear();
    }
}
