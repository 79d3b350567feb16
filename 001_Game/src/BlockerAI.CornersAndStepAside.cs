/*
 * Blocker cubes are organised around the numbered posts of a cage. A timed sweep (PollCorners)
 * gives each empty, usable post to the nearest eligible cube. Per-cube helpers then find free
 * corners, give way to and step aside for other cubes, walk home, and lock onto or release a post.
 * Every cube reads the shared LiveBlockers list and the TrapSlots map from slot index to holder,
 * and reaches GameBalanceConfig for timings, with built-in fallbacks when no config exists. The
 * rest of the file handles the lifecycle: registration on enable and disable, settling onto the
 * lattice, death, and pool reuse.
 */
using System.Collections;
using UnityEngine;

public partial class BlockerAI : BaseEnemyAI
{
    void PollCorners()
    {
        // The sweep is throttled: it returns early until nextPollAt, whatever the caller's frame
        // rate.
        if (Time.time < nextPollAt) return;
        var cfg = GameBalanceConfig.Instance;
        // The config interval is floored at 0.02 s so a zero or negative setting can't run the
        // sweep every frame; with no config it runs every 0.25 s.
        nextPollAt = Time.time + (cfg != null ? Mathf.Max(0.02f, cfg.blockerGridPollSeconds) : 0.25f);

        BuildSlotTable();
        // Both limits apply: if rings times CornersPerRing exceeds the offset table's length, the
        // table length wins, and any slot past slotCount is ignored.
        int slotCount = Mathf.Min(slotOffsets.Length, CageRings() * CornersPerRing);
        if (slotCount == 0) return;

        // Re-anchor the header table to this sweep's own snapshot.
        if (headers.Length < slotCount)
            headers = new BlockerAI[slotCount];
        // The array can be longer than slotCount from an earlier sweep, so only the live range is
        // cleared before it is refilled.
        for (int i = 0; i < slotCount; i++) headers[i] = null;
        // Any live cube already assigned to a slot becomes that slot's head, even if it hasn't yet
        // registered in TrapSlots.
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            var b = LiveBlockers[i];
            if (b == null || !b.IsAlive() || !b.isActiveAndEnabled) continue;
            if (b.mySlot < 0 || b.mySlot >= slotCount) continue; // not on a post, or a retired ring's post
            headers[b.mySlot] = b;
        }

        for (int slot = 0; slot < slotCount; slot++)
        {
            // Passing null means any live, enabled holder counts as taken; a dead or disabled
            // holder leaves the post open.
            if (CornerTaken(slot, null)) continue;              // only ever on an empty post

            Vector3 post = SlotPosition(slot);
            if (!SlotUsable(slot, post)) continue;
            if (headers[slot] != null) continue;                // the sweep's head is settling there now

            BlockerAI closest = null;
            float closestGap = float.MaxValue;
            // Candidate filters follow: a cube must be free of the tree, willing to stop near the
            // player, near the fight and not charging.
            for (int i = 0; i < LiveBlockers.Count; i++)
            {
                var b = LiveBlockers[i];
                if (b == null || !b.IsAlive() || !b.isActiveAndEnabled) continue;
                if (b.siegingTree) continue;
                if (!b.StopsNearPlayer) continue;
                if (!b.NearTheFight()) continue;
                if (b.charging) continue;

                bool isFenceSlot = IsFenceSlot(b.mySlot);
                // A cube on a non-fence slot is never pulled over, but a fence-slot cube can be,
                // even a locked one; a slotless cube is eligible only when unlocked.
                if (b.mySlot >= 0 && !isFenceSlot) continue;
                if (b.locked && !isFenceSlot) continue;

                // A cube knocked off this post recently is kept away from it until its shun time
                // runs out.
                if (slot == b.shunnedSlot && Time.time < b.shunSlotUntil) continue;

                // The distance is to whichever of the post's two standing points is closer.
                float gap = Mathf.Min(FlatGap(b.transform.position, post),
                                      FlatGap(b.transform.position, NearSlotPosition(slot)));
                // The test is strictly less-than, so on a tie the cube earlier in LiveBlockers
                // keeps the post.
                if (gap >= closestGap) continue;

                closest = b;
                closestGap = gap;
            }

            if (closest == null) continue;

            // The fence slot is released first because ReleaseTrapSlot resets mySlot and the
            // shimmy and lock state; the new slot is written just after.
            if (IsFenceSlot(closest.mySlot)) closest.ReleaseTrapSlot();
            closest.mySlot = slot;
            closest.stationGoodUntil = 0f;
            closest.myTrapGeneration = trapGeneration;
            // nearPost records which standing point is closer, so the cube heads for the nearer
            // one.
            closest.nearPost = FlatGap(closest.transform.position, NearSlotPosition(slot))
                             < FlatGap(closest.transform.position, post);
            if (closest.job != Job.Box) closest.BeginJob(Job.Box);
            closest.SetMood(FaceMood.Set);
            // Because mySlot is now set, the filter at the candidate check excludes this cube from
            // later posts in the same sweep, unless the new slot counts as a fence slot.
            headers[slot] = closest;
        }
    }

    float WalkLeft()
    {
        // A slotless cube reports an endless walk, so in YieldsTo it gives way to any cube that
        // has a post.
        if (mySlot < 0) return float.MaxValue;
        return FlatGap(transform.position, SlotPosition(mySlot));
    }

    bool YieldsTo(BlockerAI other)
    {
        if (other == null || other == this) return false;
        // A cube that doesn't give way never yields, whatever the distances.
        if (!GivesWay) return false;

        float mine = WalkLeft();
        float theirs = other.WalkLeft();
        // The cube with less walk left has priority; for example, mine 4 and theirs 2 returns
        // true, so this cube yields.
        if (!Mathf.Approximately(mine, theirs)) return theirs < mine;
        // Equal distances, including two slotless cubes at MaxValue, are settled by instance ID,
        // so exactly one of the pair yields.
        return other.GetInstanceID() < GetInstanceID();                    // the coin flip
    }

    void AskToStepAside(Vector3 lane, BlockerAI asker)
    {
        // A request is refused by a locked cube, by one already on its own place, and by one that
        // outranks the asker.
        if (locked) return;
        if (mySlot >= 0 && OnOwnPlace()) return;
        if (!YieldsTo(asker)) return;

        stepAsideLane = lane;
        stepAsideAsker = asker;
        // The request is only recorded here; StepAsideIfAsked acts on it while the deadline is in
        // the future.
        stepAsideUntil = Time.time + StepAsideRequestSeconds;
    }

    void AskAllSidesToStepAside(Vector3 heading)
    {
        // The side vector is the heading turned 90° in the ground plane; for example (1,0,0)
        // becomes (0,0,1).
        Vector3 side = new Vector3(-heading.z, 0f, heading.x);
        // The cubes on the squares ahead, left and right are asked; an empty square yields null
        // and is skipped.
        CubeOnSquare(SquareAhead(heading))?.AskToStepAside(heading, this);
        CubeOnSquare(SquareAhead(side))?.AskToStepAside(side, this);
        CubeOnSquare(SquareAhead(-side))?.AskToStepAside(-side, this);
    }

    bool OnOwnPlace()
    {
        if (mySlot < 0) return false;
        Vector3 post = SlotPosition(mySlot);
        // "On its own place" means within shimmy reach of the post, so a fence slot and a corner
        // use different tolerances.
        return FlatGap(transform.position, post) <= ShimmyReach();
    }

    bool StepAsideIfAsked()
    {
        // A request is handled only before it expires, and only in the Settling state while no
        // slide, shimmy, charge or lock is in progress.
        if (Time.time >= stepAsideUntil) return false;
        if (locked || sliding || shimmying || charging) return false;
        if (state != FlipState.Settling) return false;

        if (mySlot >= 0 && OnOwnPlace()) { stepAsideUntil = 0f; return false; }
        // A dead asker, or one this cube no longer yields to, cancels the request rather than
        // leaving it pending.
        if (stepAsideAsker == null || !stepAsideAsker.IsAlive() || !YieldsTo(stepAsideAsker))
        {
            stepAsideUntil = 0f;
            return false;
        }

        Vector3 side = new Vector3(-stepAsideLane.z, 0f, stepAsideLane.x);
        // The cube tries one side, then the other, then forward along the asker's lane; the
        // short-circuit stops at the first slide that succeeds.
        bool moved = SlideAside(side) || SlideAside(-side) || SlideAside(stepAsideLane);
        // The request is consumed whether or not a slide happened.
        stepAsideUntil = 0f;
        return moved;
    }

    float WalkHomeSeconds()
    {
        var cfg = GameBalanceConfig.Instance;
        // The config value is floored at 0.1 s; the default is 3 s.
        return cfg != null ? Mathf.Max(0.1f, cfg.blockerWalkHomeSeconds) : 3f;
    }

    bool WalkingHome()
    {
        // Only a cube away from a non-fence post walks home; every other case clears the deadline
        // sentinel.
        if (!awayFromPost || mySlot < 0 || IsFenceSlot(mySlot)) { walkHomeBy = -1f; return false; }
        // A stunned cube still counts as walking home, but its deadline restarts after the stun
        // ends.
        if (stunned) { walkHomeBy = -1f; return true; }

        if (walkHomeBy < 0f)
            walkHomeBy = leapReturnBy > 0f ? Mathf.Min(leapReturnBy, Time.time + WalkHomeSeconds())
                                           : Time.time + WalkHomeSeconds();
        if (Time.time < walkHomeBy) return true;

        walkHomeBy = -1f;
        // After the deadline passes, the cube shimmies back and the sentinel resets for the next
        // trip.
        BeginShimmy(true);
        return true;
    }

    bool SlotUsable(int slot, Vector3 slotPos)
    {
        var cfg = GameBalanceConfig.Instance;
        // The arena bound is checked only when a config exists; the tree check always runs.
        if (cfg != null && cfg.IsOutsideArena(slotPos)) return false;
        return !SquareInsideTree(slotPos);
    }

    int NearestFreeCorner(float reach)
    {
        // With no anchor, while besieging the tree, or for a cube that doesn't stop near the
        // player, the result is -1, meaning no corner.
        if (!hasTrapAnchor || siegingTree || !StopsNearPlayer) return -1;
        if (HoldsCageCorner) return -1;

        BuildSlotTable();
        int slotCount = Mathf.Min(slotOffsets.Length, CageRings() * CornersPerRing);
        int best = -1;
        // The best distance starts at reach, so only slots strictly closer than reach qualify; a
        // reach of 0 matches nothing.
        float bestGap = reach;
        bool bestNear = false;
        for (int slot = 0; slot < slotCount; slot++)
        {
            if (slot == shunnedSlot && Time.time < shunSlotUntil) continue;
            // A slot held by this cube itself doesn't count as taken.
            if (CornerTaken(slot, this)) continue;

            Vector3 post = SlotPosition(slot);
            if (!SlotUsable(slot, post)) continue;

            float farGap = FlatGap(transform.position, post);
            float nearGap = FlatGap(transform.position, NearSlotPosition(slot));
            float gap = Mathf.Min(farGap, nearGap);
            if (gap >= bestGap) continue;

            bestGap = gap;
            best = slot;
            bestNear = nearGap < farGap;
        }
        // nearPost is written only when a slot is found, leaving the previous value otherwise.
        if (best >= 0) nearPost = bestNear;
        return best;
    }

    float ShimmyReach()
    {
        // The reach scales with the cube's edge, using a different number of edges for fence slots
        // and corners.
        return edgeLength * (IsFenceSlot(mySlot) ? FenceShimmyEdges : CornerShimmyEdges);
    }

    float CornerClaimReach()
    {
        // A result of 0 means no claim is possible; a cube with a slot may reach only within
        // shimmy range, and a slotless cube has unlimited reach.
        if (!NearTheFight() || !EnoughForACage()) return 0f;
        if (mySlot >= 0) return ShimmyReach();
        return float.MaxValue;
    }

    bool AnyUnclaimedCorner()
    {
        // The eligibility rules are the same as NearestFreeCorner's.
        if (!hasTrapAnchor || siegingTree || !StopsNearPlayer) return false;

        BuildSlotTable();
        int slotCount = Mathf.Min(slotOffsets.Length, CageRings() * CornersPerRing);
        if (slotCount <= 0) return false;

        // Computed once a frame and shared by every cube.
        if (unclaimedFrame != Time.frameCount)
        {
            unclaimedFrame = Time.frameCount;
            unclaimedMask = 0;
            // One bit stands for each slot index; for example, a cube on slot 3 sets bit 0b1000.
            int heldMask = 0;
            for (int i = 0; i < LiveBlockers.Count; i++)
            {
                var b = LiveBlockers[i];
                if (b == null || !b.IsAlive() || !b.isActiveAndEnabled) continue;
                if (b.mySlot < 0 || b.mySlot >= slotCount) continue;
                heldMask |= 1 << b.mySlot;
            }
            for (int slot = 0; slot < slotCount; slot++)
            {
                if ((heldMask & (1 << slot)) != 0) continue;
                // A slot counts as unclaimed only when no live cube is assigned to it, no live
                // holder is registered, and it is usable.
                if (CornerTaken(slot, null)) continue;
                if (!SlotUsable(slot, SlotPosition(slot))) continue;
                unclaimedMask |= 1 << slot;
            }
        }

        int mask = unclaimedMask;
        // The cube's own shunned slot is removed from a local copy, so the cached mask stays the
        // same for every cube.
        if (shunnedSlot >= 0 && Time.time < shunSlotUntil) mask &= ~(1 << shunnedSlot);
        return mask != 0;
    }

    static float FlatGap(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        // The distance ignores height; for example, (0,5,0) and (3,0,4) are 5 apart.
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    static bool CornerTaken(int slot, BlockerAI me)
    {
        if (!TrapSlots.TryGetValue(slot, out var holder)) return false;
        // A missing entry, a null or destroyed holder, or the asking cube itself all count as
        // free.
        if (holder == null || holder == me) return false;
        return holder.IsAlive() && holder.isActiveAndEnabled;
    }

    /// <summary>
    /// This is true only when the cube is registered in TrapSlots as the holder of its own
    /// non-fence slot.
    /// </summary>
    private bool HoldsCageCorner { get { return mySlot >= 0 && !IsFenceSlot(mySlot) && TrapSlots.TryGetValue(mySlot, out var h) && h == this; } }

    void ArriveOnStation()                             // the sweep promoted this cube
    {
        if (mySlot < 0) return;

        // If another live cube already holds the post, the assignment is dropped and the cube
        // calms down.
        if (CornerTaken(mySlot, this)) { mySlot = -1; SetMood(FaceMood.Calm); return; }

        // A cube already registered returns here, so the arrival sound doesn't replay.
        if (TrapSlots.TryGetValue(mySlot, out var holder) && holder == this) return;

        TrapSlots[mySlot] = this;
        myTrapGeneration = trapGeneration;
        SetMood(FaceMood.Set);
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.30f, 1.15f);
    }

    void KnockOffStation()                            // the sweep picked someone else
    {
        if (mySlot < 0 || IsFenceSlot(mySlot)) return;

        var cfg = GameBalanceConfig.Instance;
        shunnedSlot = mySlot;
        // The slot is shunned for the configured time (3 s by default), during which the sweep and
        // NearestFreeCorner skip it for this cube.
        shunSlotUntil = Time.time + (cfg != null ? Mathf.Max(0f, cfg.blockerEscortKnockOffSeconds) : 3f);

        ReleaseTrapSlot();
        SetMood(FaceMood.Calm);                                // the hands go down
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.45f, 0.65f);
    }

    void LockIntoTrap()                                       // the cage just earned its claim
    {
        // A cube with no slot has nothing to lock onto and only stops shimmying.
        if (mySlot < 0) { shimmying = false; return; }

        // Balance toggle off: instant station-keeping, no recovery pose.
        var tcfg = GameBalanceConfig.Instance;
        // When trap locks are switched off, the cube is marked locked with no armour, cue or
        // recovery timer.
        if (tcfg != null && !tcfg.blockerTrapLocks) { locked = true; SetMood(FaceMood.Angry); return; }

        // This guard keeps a repeat call from replaying the charge cancel, armour and cue.
        if (locked) return;
        locked = true;
        CancelCharge();
        SetMood(FaceMood.Angry);
        // A cube away from a cage corner gets a back-on-post time and armour now; the lock cue is
        // not played on this path.
        if (awayFromPost && !IsFenceSlot(mySlot))
        {
            var lcfg = GameBalanceConfig.Instance;
            backOnPostAt = Time.time + (lcfg != null ? Mathf.Max(0f, lcfg.blockerLeapRecoverySeconds) : 2f);
            ApplyStillArmour(true);
            return;
        }

        ApplyStillArmour(true);
        PlayLockCue();
    }

    void BackOnPost()
    {
        awayFromPost = false;
        backOnPostAt = 0f;
        leapReturnBy = 0f;
        // Any leftover away and hurt timers are cleared so they can't fire after the cube is back.
        hurtUntil = 0f;
        SetMood(FaceMood.Angry);

        ApplyStillArmour(true);
        PlayLockCue();
        // The Box job finishes only once its turn is done.
        if (job == Job.Box && boxTurnDone) FinishJob();
    }

    void PlayLockCue()
    {
        lockFlashUntil = Time.time + LockFlashSeconds;
        // Zeroing setFlashSeconds makes UpdateLockFlash use LockFlashSeconds as its fade window.
        setFlashSeconds = 0f;                  // the stationing cue replaces the Set flash

        float pitch = IsFenceSlot(mySlot) ? 1.35f : 1.35f;
        float volume = IsFenceSlot(mySlot) ? 0.22f : 0.5f;
        SFXManager.Instance?.PlayPitched(SFXType.UIClick, volume, pitch);   // not StoneHit — nothing broke
        // The squash pop runs only where CanSquashVisual allows it.
        if (CanSquashVisual()) StartCoroutine(LockPop());
    }

    void PlayUnlockCue(bool wasCageCorner)
    {
        lockFlashUntil = 0f;
        // The flash is cancelled at once and the normal health shade is restored.
        UpdateVisualState();

        if (!wasCageCorner) return;

        SFXManager.Instance?.PlayPitched(SFXType.UIClick, 0.4f, 0.70f);
    }

    void UpdateLockFlash()
    {
        if (lockFlashUntil <= 0f) return;
        // The flash ends at its deadline, or at once if the renderer is gone, and the regular
        // colour is restored.
        if (Time.time >= lockFlashUntil || enemyRenderer == null)
        {
            lockFlashUntil = 0f;
            setFlashSeconds = 0f;
            UpdateVisualState();
            return;
        }
        float window = setFlashSeconds > 0f ? setFlashSeconds : LockFlashSeconds;
        // k falls from 1 to 0 across the window; for example, with a 0.4 s window and 0.1 s left,
        // k is 0.25, giving 25% white.
        float k = (lockFlashUntil - Time.time) / window;
        SetBaseColor(Color.Lerp(bodyColor, Color.white, k));
    }

    IEnumerator LockPop()
    {
        float t = 0f;
        while (t < 0.18f && CanSquashVisual())
        {
            t += Time.deltaTime;
            // The scale dips along a half sine to 0.78 at 0.09 s and returns to 1 at 0.18 s.
            ApplySquash(1f - Mathf.Sin(t / 0.18f * Mathf.PI) * 0.22f);
            yield return null;
        }
        // The squash is cleared even when the loop stops early because squashing is no longer
        // allowed.
        ClearSquash();
    }

    void ReleaseTrapSlot()
    {
        // This is read before mySlot is reset, since the unlock cue depends on it.
        bool wasCageCorner = mySlot >= 0 && !IsFenceSlot(mySlot);
        if (mySlot >= 0)
        {
            // The map entry is removed only when this cube is the holder, so another cube's claim
            // on the slot is never evicted.
            if (TrapSlots.TryGetValue(mySlot, out var h) && h == this) TrapSlots.Remove(mySlot);
            mySlot = -1;
        }
        myTrapGeneration = -1;
        shimmying = false;
        shimmyProgress = 0f;
        awayFromPost = false;
        backOnPostAt = 0f;
        stunned = false;
        dizzyOverAt = 0f;
        leapDizzyOverAt = 0f;
        stationGoodUntil = 0f;
        nearPost = false;
        if (locked)                                         // only a cube that earned the lock has a lock to lose
        {
            locked = false;
            PlayUnlockCue(wasCageCorner);
            ApplyStillArmour(false);
        }
        SetMood(FaceMood.Calm);
    }

    // ---------------------------------------------------------------- Mechanics

    /// The lowest a cube can rest: the ground plus a configurable clearance.
    protected float FloorY
    {
        get
        {
            var cfg = GameBalanceConfig.Instance;
            // The clearance is floored at 0; with no config it is 0.5.
            return groundY + (cfg != null ? Mathf.Max(0f, cfg.blockerGroundClearance) : 0.5f);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        playerTransform = FindPlayer();
        jiggleSeed = Random.Range(0f, 1000f);
        seated = false;
        BindParts();
        // A freshly woken cube takes a random palette colour and measures its edge length.
        MeasureAndDress(repaint: true);
    }

    private void BindParts()
    {
        var vis = transform.Find("Visual");
        // enemyRenderer is replaced only when a "Visual" child with a renderer exists.
        if (vis != null) { var r = vis.GetComponent<Renderer>(); if (r != null) enemyRenderer = r; }
        faceAnchor = transform.Find("Face");
    }

    void LateUpdate()
    {
        PlaceStunStars();
        UpdateLockFlash();
        UpdateShieldOrb();
        UpdateDodgeWarningPosition();
        if (faceAnchor == null) return;
        var cfg = GameBalanceConfig.Instance;
        // The face is placed by hand only when a config exists and tumbling faces are off.
        if (cfg == null || cfg.blockerFaceTumbles) return;

        Vector3 n = faceFacing;
        n.y = 0f;
        // A near-zero facing falls back to world forward so Normalize has a direction.
        if (n.sqrMagnitude < 0.0001f) n = Vector3.forward;
        n.Normalize();

        var t = base.transform;
        // This is the cube's half-extent along n; axis-aligned it is edge/2, and turned 45° about
        // y it is about 0.707 times the edge.
        float outward = edgeLength * 0.5f * (Mathf.Abs(Vector3.Dot(t.right, n)) + Mathf.Abs(Vector3.Dot(t.up, n)) + Mathf.Abs(Vector3.Dot(t.forward, n)));
        // The face sits 0.02 beyond that surface.
        faceAnchor.position = t.position + n * (outward + 0.02f);
        faceAnchor.rotation = Quaternion.LookRotation(-n, Vector3.up);
        faceAnchor.localScale = Vector3.one;
    }

    protected override void Start()
    {
        base.Start();
        if (faceAnchor == null) BindParts();
        if (faceAnchor != null)
        {
            int defaultLayer = LayerMask.NameToLayer("Default");
            // NameToLayer returns -1 when the layer doesn't exist, and the layer is left unchanged
            // then.
            if (defaultLayer >= 0) faceAnchor.gameObject.layer = defaultLayer;
        }
    }

    protected override bool BitesOnTouch => false;

    protected override bool PinsDodgeWarning => true;

    protected override void OnEnable()
    {
        base.OnEnable();
        // The Contains check keeps a re-enabled cube from being listed twice.
        if (!LiveBlockers.Contains(this)) LiveBlockers.Add(this);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        LiveBlockers.Remove(this);
        CancelLeap();
        CancelCharge();
        DropTreeLink();
        // Beams are cleared only once the last blocker is gone.
        if (LiveBlockers.Count == 0) ClearBeams();
        // Releasing last frees the cube's TrapSlots entry so the sweep can reassign the post.
        ReleaseTrapSlot();
    }

    protected override void UpdateVisualState()
    {
        if (enemyRenderer == null) return;
        if (CurrentState == EnemyState.Dead) { SetBaseColor(Color.gray); return; }

        // With maxHealth 0 the ratio is 1; at half health the shade is halfway between the hurt
        // red and the body colour.
        float healthRatio = maxHealth > 0 ? Mathf.Clamp01(currentHealth / maxHealth) : 1f;
        var shade = Color.Lerp(new Color(0.85f, 0.15f, 0.12f, 1f), bodyColor, healthRatio);
        // The attacking and opened tints each blend 45% on top of the health shade.
        if (CurrentState == EnemyState.Attacking) shade = Color.Lerp(shade, Color.red, 0.45f);
        if (opened) shade = Color.Lerp(shade, new Color(0.62f, 0.20f, 0.95f), 0.45f);
        SetBaseColor(shade);
    }

    protected override void Die()
    {
        // The leap and charge are cancelled before base.Die so no movement runs into the death
        // sequence.
        CancelLeap();
        CancelCharge();
        base.Die();
    }

    protected override void TriggerDeathEffects()
    {
        DisableColliderForDeath();
    }

    protected override void StartDeathSequence()
    {
        // Neighbours are alerted first, then the body is hidden and replaced by the dissolve
        // effect.
        AlertNeighboursToMyDeath();
        HitJuice.Shake(DeathShakeStrength, DeathShakeSeconds);
        HideDrawnBodyForDeath();
        float dissolveTime = BlockerDisintegration.Play(transform.position, transform.rotation, edgeLength, bodyColor, finalBlowDirection);
        // The cube returns to the pool only after the dissolve time the effect reports.
        StartCoroutine(ReturnWhenGone(dissolveTime));
    }

    private void HideDrawnBodyForDeath()
    {
        ClearSquash();
        if (enemyRenderer != null) enemyRenderer.enabled = false;

        if (faceAnchor != null) { var fr = faceAnchor.GetComponent<Renderer>(); if (fr != null) fr.enabled = false; }

        ResetShieldOrb();
    }

    IEnumerator ReturnWhenGone(float seconds)
    {
        // One frame always passes, then the dissolve time, then any fatality window, before the
        // cube goes back to the pool.
        yield return null;
        if (seconds > 0f) yield return new WaitForSeconds(seconds);
        while (IsInFatalityWindow) yield return null;
        ReturnToPool();
    }

    /// Nearby resting cubes pause and flinch when a neighbour dies.
    void AlertNeighboursToMyDeath()
    {
        var cfg = GameBalanceConfig.Instance;
        float pause = cfg != null ? Mathf.Max(0f, cfg.blockerDeathPauseSeconds) : 0.8f;
        // A pause of 0 turns the flinch off entirely.
        if (pause <= 0f) return;

        float radius = edgeLength * (cfg != null ? Mathf.Max(0f, cfg.blockerDeathPauseRadiusEdges) : 3f);
        // Squared distances avoid a square root per neighbour; the radius is measured in edges (3
        // by default).
        float radiusSq = radius * radius;
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            var b = LiveBlockers[i];
            if (b == null || b == this || !b.IsAlive()) continue;

            Vector3 offset = b.transform.position - transform.position;
            offset.y = 0f;
            if (offset.sqrMagnitude > radiusSq) continue;
            // Only settling, unlocked cubes flinch; moving or locked ones are left alone.
            if (b.state != FlipState.Settling || b.locked) continue;

            // Max extends an existing settle wait but never shortens it.
            b.settleTimer = Mathf.Max(b.settleTimer, pause);
            b.SetMood(FaceMood.Hurt);
            b.hurtUntil = Time.time + pause;
        }
    }

    private void MeasureAndDress(bool repaint)
    {
        if (faceAnchor == null || enemyRenderer == null) BindParts();
        edgeLength = MeasureEdgeLength();

        // The body colour is kept when repaint is false, so settling doesn't change a cube's
        // colour.
        if (repaint) bodyColor = BodyPalette[Random.Range(0, BodyPalette.Length)];
        UpdateVisualState();
    }

    public override void BeginPortalArrival(Vector3 landingPosition, float duration)
    {
        // The edge is measured lazily in case arrival comes before Awake has measured it.
        if (edgeLength <= 0.0001f)
            edgeLength = MeasureEdgeLength();

        Vector3 toLanding = landingPosition - transform.position;
        toLanding.y = 0f;
        Vector3 snapped = SnapToLattice(landingPosition, edgeLength);
        // If snapping moved the landing point backwards against the travel direction, it is pushed
        // one edge forward along SnapToAxis of that direction.
        if (toLanding.sqrMagnitude > 0.0001f && Vector3.Dot(snapped - landingPosition, toLanding) < 0f)
            snapped += SnapToAxis(toLanding) * edgeLength;

        // Snapping affects only the ground position; the requested height is kept.
        snapped.y = landingPosition.y;
        base.BeginPortalArrival(snapped, duration);
    }

    protected void SettleOnGround()                        // → Settling
    {
        MeasureAndDress(repaint: false);

        transform.rotation = Quaternion.identity;

        var target = SnapToLattice(transform.position, edgeLength);
        // The centre sits half an edge above FloorY; for example, ground 0, clearance 0.5 and edge
        // 1 give y = 1.
        target.y = FloorY + edgeLength * 0.5f;
        transform.position = target;

        ClearSquash();
        state = FlipState.Settling; flipProgress = 0f;
        landedThisFlip = true;
        ResetShieldOrb();
        Transform faceTarget = playerTransform != null ? playerTransform
                             : TreeHealth.Instance != null ? TreeHealth.Instance.transform : null;
        // The face turns toward the player, else the tree, else world forward.
        faceFacing = faceTarget != null ? SnapToAxis(faceTarget.position - transform.position) : Vector3.forward;

        PlantFaceOnBody(faceFacing);
        // Settling drops every claim, lock, pending step-aside and shun, so the cube starts fresh.
        hasClaim = false; ReleaseTrapSlot(); locked = false; stepAsideUntil = 0f; runAxis = Vector3.zero;
        shunnedSlot = -1; shunSlotUntil = 0f;
        myTrapGeneration = -1; shimmying = false; shimmyProgress = 0f;

        nextBlinkAt = Time.time + Random.Range(0.2f, 5f);
        blinkUntil = 0f;
        hurtUntil = 0f;
        mood = FaceMood.Calm;
        RefreshFaceMesh();
        ApplyDebugFaceColours();
        // The first settle lasts 30–100% of the normal time, which staggers cubes that land
        // together.
        settleTimer = SettleSeconds() * Random.Range(0.3f, 1f);
    }

    public override void ReinitFromPool(Vector3 position, float scale)
    {
        base.ReinitFromPool(position, scale);
        seated = false;
        ResetShieldPool();
        CancelLeap();
        CancelCharge();
        DropTreeLink();
        nextChargeAt = 0f;
        stunned = false;
        dizzyOverAt = 0f;
        leapDizzyOverAt = 0f;
        opened = false;
        boxTurnDone = false;
        drainedFor = 0f;
        awayFromPost = false;
        backOnPostAt = 0f;
        stationGoodUntil = 0f;
        fleeingCage = false;
        // A pooled cube always starts on the Box job and gets a new colour.
        job = Job.Box;
        MeasureAndDress(repaint: true);
    }

    // --------------------------------------------------------------- Constants

    protected virtual float FlipSeconds()
    {
        var cfg = GameBalanceConfig.Instance;
        // Charging or fleeing cubes flip faster than normal; the fallbacks are 0.16 s and 0.45 s.
        if (cfg == null) return charging || fleeingCage ? 0.16f : 0.45f;
        if (charging || fleeingCage) return Mathf.Max(0.03f, cfg.blockerChargeFlipSeconds);
        // A cube hurrying to an assigned post flips at the forming speed.
        return HurryingToAPlace ? FormingFlipSeconds(cfg) : Mathf.Max(0.05f, cfg.blockerFlipSeconds);
    }

    private float FormingFlipSeconds(GameBalanceConfig cfg)
    {
        float cap = Mathf.Max(0.5f, cfg.blockerFormingSpeedUnitsMax);
        float early = Mathf.Clamp(cfg.blockerFormingSpeedUnitsEarly, 0.5f, cap);
        float speed = cap;
        int ramp = cfg.blockerFormingSpeedCapWave;
        if (ramp > 1)
        {
            // The speed ramps from early to cap over waves 1 to ramp; for example, early 2, cap 4,
            // ramp 5 and wave 3 give t 0.5 and speed 3, so an edge of 1.5 takes 0.5 s. A ramp of 1
            // or less uses cap at once.
            float t = Mathf.Clamp01((GetWaveNumber() - 1) / (float)(ramp - 1));
            speed = Mathf.Lerp(early, cap, t);
        }
        return Mathf.Max(0.03f, edgeLength / speed);
    }

    protected virtual float SettleSeconds()
    {
        var cfg = GameBalanceConfig.Instance;
        if (cfg == null) return charging || fleeingCage ? 0.02f : 0.35f;
        if (charging || fleeingCage) return Mathf.Max(0f, cfg.blockerChargeSettleSeconds);
        // The settle time follows the same three cases as FlipSeconds, each floored at 0.
        return HurryingToAPlace ? Mathf.Max(0f, cfg.blockerFormingSettleSeconds) : Mathf.Max(0f, cfg.blockerSettleSeconds);
    }

    /// <summary>
    /// This is true while the cube has a slot but isn't locked yet.
    /// </summary>
    bool HurryingToAPlace => !locked && mySlot >= 0;

    protected virtual float JiggleAmount()
    {
        var cfg = GameBalanceConfig.Instance;
        return cfg != null ? Mathf.Max(0f, cfg.blockerJiggleAmount) : 0.08f;
    }

    protected float MeasureEdgeLength()
    {
        var box = GetComponent<BoxCollider>();
        if (box == null) box = GetComponentInChildren<BoxCollider>(true);
        if (box != null)
        {
            var s = box.transform.lossyScale;
            // The world edge is the larger horizontal box size times the lossy scale; sizes of
            // 0.01 or less fall through to the capsule.
            float edge = Mathf.Max(Mathf.Abs(box.size.x * s.x), Mathf.Abs(box.size.z * s.z));
            if (edge > 0.01f) return edge;
        }

        var cap = GetComponent<CapsuleCollider>();
        if (cap == null) cap = GetComponentInChildren<CapsuleCollider>(true);
        if (cap != null)
        {
            var s = cap.transform.lossyScale;
            float width = cap.radius * 2f * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            if (width > 0.01f) return width;
        }

        float xz = Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
        // With no usable collider, the larger horizontal scale is used, or 1 when it is tiny.
        return xz > 0.01f ? xz : 1f;
    }

    public override void TakeDamageNoAggro(float damageAmount)
    {
        // nonPlayerHit is true only for the duration of the base damage call.
        nonPlayerHit = true;
        base.TakeDamageNoAggro(damageAmount);
        nonPlayerHit = false;
    }
}
