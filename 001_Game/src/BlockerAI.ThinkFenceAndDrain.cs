using UnityEngine;

public partial class BlockerAI : BaseEnemyAI
{
    protected virtual bool UsesStillArmour { get { return StillArmourOn(); } }
    protected virtual bool StopsNearPlayer { get { return true; } }
    protected virtual bool GivesWay { get { return true; } }

    protected override void TakeDamageInternal(float damageAmount, HitEffectType hitEffect, bool suppressVFX = false, bool suppressNumber = false)
    {
        // Taken before any damage lands, so the checks below can tell a killing blow from a blow
        // that leaves it standing.
        bool wasAlive = IsAlive();
        if (wasAlive && CurrentStatus != EnemyStatus.Invulnerable)
        {
            // Aim the blow knock-back AT THE PLAYER (not blindly away from the blocker — in a box those
            // can point down different walls). Runs BEFORE the kill, so the death shove uses this fresh
            // aim — and if the player slipped out meanwhile we no-op and the shove falls back to facing.
            Transform pl = playerTransform != null ? playerTransform : FindPlayer();
            if (pl != null)
            {
                Vector3 fromPlayer = transform.position - pl.position; fromPlayer.y = 0f;
                if (fromPlayer.sqrMagnitude > 0.0001f) finalBlowDirection = fromPlayer.normalized;
            }
        }
        // A hit that lands mid-leap is a counter-hit.
        bool leapHit    = wasAlive && CurrentStatus != EnemyStatus.Invulnerable && state == FlipState.Leaping;
        bool chargeHit  = wasAlive && charging   && !chargeHitSpent   && CurrentStatus != EnemyStatus.Invulnerable;
        bool shimmyHit  = wasAlive && stunned    && CurrentStatus != EnemyStatus.Invulnerable;
        // Only the crowd draining the tree gets interrupted. A blocker set around the player
        // (cage corner or fence) must not be forced out of its lock by a player shot.
        bool interruptable = wasAlive && locked && IsFenceSlot(mySlot) && !stunned && !beingCrushedByCube
                          && !nonPlayerHit && StopsNearPlayer && CurrentStatus != EnemyStatus.Invulnerable;

        // While armoured, the shell soaks the hit: its own hit points drain instead of the body's.
        GameBalanceConfig cfgOpen = GameBalanceConfig.Instance;
        // The shell only soaks while armoured and not yet broken. With the one-shot config on, the
        // hit goes straight to the body.
        if (wasAlive && CurrentStatus == EnemyStatus.Invulnerable && ShieldMaxHealth() > 0f && shieldHealth > 0f &&
            (cfgOpen == null || !cfgOpen.oneShotKills))
        {
            DamageShield(damageAmount, suppressVFX);
            // A soaked hit never reaches the body, so none of the reactions below fire on it.
            return;
        }

        // Note: when the player kills, the final blow was already aimed just above (pre-kill, at the
        // live player). The death shove uses it instead of this blow's facing direction.
        base.TakeDamageInternal(damageAmount, hitEffect, suppressVFX, suppressNumber);

        // Each reaction needs the blocker to survive the blow; a killing hit leaves the body to
        // the death handling.
        if (interruptable && IsAlive()) InterruptDrain();
        if (chargeHit && IsAlive()) { chargeHitSpent = true; SFXManager.Instance?.Play(SFXType.StoneHit, 0.6f); ApplyStillArmour(true); }
        // The leap counter-hit only pays out once, tracked by leapHitSpent.
        if (leapHit && IsAlive() && !leapHitSpent) { leapHitSpent = true; SFXManager.Instance?.Play(SFXType.StoneHit, 0.6f); ApplyStillArmour(true); }
        // Breaking a shimmy or a daze clears every timer and the run axis, so the next settle step
        // re-plans from scratch.
        if (shimmyHit && IsAlive()) { SFXManager.Instance?.Play(SFXType.StoneHit, 0.6f); stunned = false; dizzyOverAt = 0f; leapDizzyOverAt = 0f; settleTimer = 0f; runAxis = Vector3.zero; if (job == Job.Aggro) SetMood(FaceMood.Angry); ApplyStillArmour(false); }
        // A hurting blocker reads hurt — except while it's locked on its post or its armour is up.
        if (wasAlive && IsAlive() && !locked && CurrentStatus != EnemyStatus.Invulnerable)
        {
            SetMood(FaceMood.Hurt);
            // The hurt face holds for 0.45 seconds.
            hurtUntil = Time.time + 0.45f;
        }
    }

    protected override void UpdateAI()
    {
        // Settle onto the ground on the first awake frame.
        if (!seated) { seated = true; SettleOnGround(); }
        UpdateBlink();
        UpdateBeams();
        UpdateLeapCycle();
        if (playerTransform == null) playerTransform = FindPlayer();
        Transform target = playerTransform;
        // Siege is worked out before the target is picked, since a besieging blocker targets the
        // tree even with a live player.
        siegingTree = ShouldSiegeTree(target);
        if (target == null || siegingTree)
        {
            // No player in reach, or the player is far off: the blockers' standing job is the tree itself.
            if (TreeHealth.Instance != null) target = TreeHealth.Instance.transform;
        }
        currentTarget = target;

        switch (state)
        {
            case FlipState.Settling: UpdateSettling(target); break;
            case FlipState.Leaping: UpdateLeap(); break;
            case FlipState.Flipping:
            case FlipState.Bouncing: UpdateFlipping(); break;
        }
    }

    protected virtual void UpdateSettling(Transform target)
    {
        float squashAmount = JiggleAmount();
        if (squashAmount > 0f && CanSquashVisual())
        {
            float v = (Time.time + jiggleSeed) * 9f;
            ApplySquash(1f + Mathf.Sin(v) * squashAmount);
        }
        settleTimer -= Time.deltaTime;

        // The cage this blocker held a corner of has been replaced by a newer one: let the corner go.
        if (mySlot >= 0 && !IsFenceSlot(mySlot) && myTrapGeneration != trapGeneration)
            ReleaseTrapSlot();

        if (stunned)
        {
            if (dizzyOverAt > 0f && Time.time >= dizzyOverAt)
            {
                // Back to its feet — and back to its own brain. Its job decides its mood.
                stunned = false; dizzyOverAt = 0f;
                settleTimer = 0f; runAxis = Vector3.zero;
                SetMood(job == Job.Aggro ? FaceMood.Angry : FaceMood.Calm);
            }
            else if (awayFromPost && leapDizzyOverAt > 0f && Time.time >= leapDizzyOverAt)
            {
                // The landing beat's done on its own: where it landed is where it stays — no walk home.
                stunned = false; leapDizzyOverAt = 0f;
                settleTimer = 0f; runAxis = Vector3.zero;
                SetMood(FaceMood.Calm);
            }
            else
            {
                // Still dizzy — stand and wait out the rest of it.
                if (IsAlive()) { SetMood(FaceMood.Hurt); ApplyStillArmour(true); settleTimer = SettleSeconds(); return; }
                else stunned = false; // it died while reeling — the kill beat owns the body now
            }
        }

        UpdateJob(target);
        // Only a boxing blocker, near the player and not besieging, works a cage corner.
        if (job == Job.Box && !siegingTree && StopsNearPlayer && target != null)
            UpdateTrap(target);
        else
        {
            // Not boxing: a corner holder lets the corner go.
            if (mySlot >= 0 && !IsFenceSlot(mySlot)) ReleaseTrapSlot();
        }
        if (job == Job.Drain)
        {
            if (mySlot < 0 && WantsFence()) PollFence();
        }
        else if (job != Job.Aggro && IsFenceSlot(mySlot))
            ReleaseTrapSlot(); // a fence place is only for draining
        if (locked)
        {
            // A lock with no seat left is stale: unlock, drop the armour and calm down.
            if (mySlot < 0) { locked = false; ApplyStillArmour(false); SetMood(FaceMood.Calm); return; }
            if (awayFromPost && backOnPostAt > 0f && Time.time >= backOnPostAt) BackOnPost();
            // Only fence places drain; a locked cage corner just holds still armoured.
            if (IsFenceSlot(mySlot)) DrainTheTree();
            ApplyStillArmour(true);
            return;
        }

        if (UsesStillArmour) ApplyStillArmour(true);

        if (sliding) { UpdateSlide(); return; }
        if (shimmying) { UpdateShimmy(); return; }

        // Charges hold the settle window open until they release it at the end.
        if (charging) { UpdateCharge(); return; }


        // The hold time from the last move has to run out before the next move is planned.
        if (settleTimer > 0f || target == null) return;

        if (TryBeginCharge(target)) return;

        UpdateCageEviction();
        if (job == Job.Aggro && (target == null || siegingTree || (hasTrapAnchor
                && !PlayerOutsideBox(target, cagePhase == CagePhase.Set ? 1f : EscortScale()))))
            FinishAggro();

        // Where this blocker is heading: out of the cage, at the player, to its slot, or to the tree.
        Vector3 toSpot = (fleeingCage ? CageExitSpot()
            : job == Job.Aggro ? target.position
            : mySlot >= 0 ? SlotPosition(mySlot)
            : (job == Job.Drain && StopsNearPlayer && TreeHealth.Instance != null) ? TreeHealth.Instance.transform.position
            : target.position) - transform.position;
        toSpot.y = 0f;
        // A free corner within claim reach pulls this blocker onto the box job, even away from the
        // job it chose.
        int free = NearestFreeCorner(CornerClaimReach());
        if (free >= 0 && free != mySlot)
        {
            if (job != Job.Box) BeginJob(Job.Box);
            mySlot = free; stationGoodUntil = 0f;
            myTrapGeneration = trapGeneration;
            SetMood(FaceMood.Set);
            Vector3 claim = SlotPosition(free);
            claim.y = transform.position.y;
            // Outside the escort phase, a corner already within shimmy reach is finished with a shimmy.
            if (cagePhase != CagePhase.Escort && (claim - transform.position).sqrMagnitude < ShimmyReach() * ShimmyReach())
            { BeginShimmy(false); return; }
            settleTimer = 0f; runAxis = Vector3.zero; // don't stall a frame on a stale hold time
        }
        // Escort: arriving means HOLDING — stop and take the station.
        if (mySlot >= 0 && !IsFenceSlot(mySlot) && cagePhase == CagePhase.Escort)
        {
            if (toSpot.sqrMagnitude <= StationReach() * StationReach())
            {
                ArriveOnStation();
                settleTimer = SettleSeconds(); runAxis = Vector3.zero; // let whoever needs the mark settle
                return;
            }
        }
        else if (job != Job.Aggro && !fleeingCage && mySlot >= 0 && toSpot.sqrMagnitude < ShimmyReach() * ShimmyReach()) { BeginShimmy(false); return; }
        // Already on the spot: nothing to move toward, so hold for a settle window.
        if (toSpot.sqrMagnitude < 0.0001f) { settleTimer = SettleSeconds(); return; }

        if (WalkingHome() && (shimmying || locked || mySlot < 0)) return;
        if (StepAsideIfAsked()) return;


        // The body runs along ONE axis and commits to that run until it's nearly spent.
        if (runAxis.sqrMagnitude < 0.5f || Vector3.Dot(toSpot, runAxis) < edgeLength * 0.5f)
            runAxis = SnapToAxis(toSpot);
        Vector3 step = runAxis;

        // Within 1.5 body-lengths of its seat, a queue ahead no longer turns it aside. This lets
        // holders close in on a crowded seat.
        bool nearOwnSeat = locked || (mySlot >= 0 && toSpot.sqrMagnitude < edgeLength * 1.5f * (edgeLength * 1.5f));
        // Two or more queued ahead count as blocked, the same as an occupied square.
        if (SquareBlocked(SquareAhead(step), transform.position) || (!nearOwnSeat && QueueAhead(step) >= 2))
        {
            // During the escort a blocker holding a cage corner in the way is knocked off its station.
            if (cagePhase == CagePhase.Escort)
            {
                var q = CubeOnSquare(SquareAhead(step));
                if (q != null && q != this && q.HoldsCageCorner) q.KnockOffStation();
            }
            if (mySlot >= 0)
            {
                // Slot holders get the one in the way to move instead of turning around themselves.
                var ahead = CubeOnSquare(SquareAhead(step));
                // Only a blocker that yields to this one can be shoved or asked aside.
                if (ahead != null && !ahead.YieldsTo(this)) ahead = null;
                if (ahead != null && ShoveOutOfLane(ahead, step)) { settleTimer = ShoveSeconds(); return; }
                if (ahead != null) ahead.AskToStepAside(step, this);
            }
            // The side step is a quarter turn; pick the side that still heads toward the spot.
            Vector3 alt = new Vector3(-step.z, 0f, step.x);
            if (Vector3.Dot(alt, toSpot) < 0f) alt = -alt;
            if (!SquareBlocked(SquareAhead(alt), transform.position)) step = alt;
            else if (!SquareBlocked(SquareAhead(-alt), transform.position)) step = -alt;
            else
            {
                // Packed in on all sides: ask the neighbours to step aside, then try again.
                AskAllSidesToStepAside(step);
                // Half a settle window, so it retries soon once the neighbours have moved.
                settleTimer = SettleSeconds() * 0.5f;
                return;
            }
        }

        runAxis = step;
        BeginFlip(step);
    }

    private bool ShouldSiegeTree(Transform player)
    {
        if (player == null || TreeHealth.Instance == null || !TreeHealth.Instance.IsAlive()) return false;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float siegeDist = cfg != null ? Mathf.Max(1f, cfg.blockerTreeSiegeDistance) : 34f;
        Vector3 toPlayer = player.position - transform.position;
        toPlayer.y = 0f;
        // Hysteresis: once besieging, only a genuine retreat by the player ends it.
        float threshold = siegingTree ? siegeDist - edgeLength * 2f : siegeDist;
        // Squared distances are compared so no square root is taken.
        return toPlayer.sqrMagnitude > threshold * threshold;
    }

    // ── the fence: slots around the tree, spoken for before it's sieged ──────
    private static bool IsFenceSlot(int slot) { return slot >= FenceSlotBase; }

    // The fence has two rings of places around the tree: outer and inner.
    private static int FenceOuterCount()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Clamped to at least 4 outer places so the outer ring is never empty; the inner ring may
        // be 0.
        return cfg != null ? Mathf.Clamp(cfg.blockerFenceSlots, 4, 64) : 26;
    }
    private static int FenceInnerCount()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? Mathf.Clamp(cfg.blockerFenceInnerSlots, 0, 64) : 22;
    }
    private static int FenceCount() { return FenceOuterCount() + FenceInnerCount(); }

    // Outer places come first in the index, inner after; neighbours wrap within their own ring.
    private static bool OnInnerRing(int index) { return index >= FenceOuterCount(); }
    private static int FenceNextOnRing(int index, int step)
    {
        int nOut = FenceOuterCount();
        if (index < nOut)
            return nOut > 0 ? ((index + step) % nOut + nOut) % nOut : index;
        int nIn = FenceInnerCount();
        // With no inner ring an inner index has no neighbours and maps to itself.
        if (nIn <= 0) return index;
        int local = index - nOut;
        // The double modulo keeps a negative step inside the ring. With 22 inner places, local 0
        // and step -1 gives (-1 % 22 + 22) % 22 = 21, the last inner place.
        return nOut + (((local + step) % nIn) + nIn) % nIn;
    }

    /// The OUTER fence ring: it hugs the planting circle, but stays at least one body-length
    /// outside the inner ring.
    private float FenceRadius()
    {
        if (TreeHealth.Instance == null) return 0f;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float planted = cfg != null ? cfg.treeRingRadius : 19.85f;
        // The outer ring stays at least one body-length outside the inner ring even when the
        // planting circle is small. With bark 3 and edge 2, inner is 4, so outer is at least 6;
        // with planted 19.85 it is 18.85.
        return Mathf.Max(FenceInnerRadius() + edgeLength, planted - edgeLength * 0.5f);
    }

    /// The INNER fence ring: just outside the bark.
    private float FenceInnerRadius()
    {
        TreeHealth th = TreeHealth.Instance;
        // Half a body-length outside the bark, so a blocker on an inner place stands just outside
        // the trunk.
        return th != null ? th.BarkRadius + edgeLength * 0.5f : 0f;
    }
    private float FenceRingRadius(int index) { return OnInnerRing(index) ? FenceInnerRadius() : FenceRadius(); }
    private Vector3 FenceSpot(int index)
    {
        TreeHealth th = TreeHealth.Instance;
        if (th == null) return transform.position;
        int nOut = FenceOuterCount();
        bool inner = OnInnerRing(index);
        int n = inner ? FenceInnerCount() : nOut;
        if (n <= 0) return transform.position;
        int local = inner ? index - nOut : index;
        // Places are spread evenly by their index within the ring. With 26 outer places, place 13
        // sits at 13 * 2π / 26 = π, on the far side of the tree.
        float angle = (local % n + n) % n * Mathf.PI * 2f / n;
        Vector3 p = th.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * FenceRingRadius(index);
        // The place takes this blocker's own height so the flat distance to it ignores the ground
        // level.
        p.y = transform.position.y;
        return p;
    }

    /// Someone who could be a fencer: a blocker that stops near the player, with a live tree,
    /// and either on the drain job or besieging the tree.
    private bool WantsFence()
    {
        if (!StopsNearPlayer) return false; // runners aren't fencers
        TreeHealth th = TreeHealth.Instance;
        if (th == null || !th.IsAlive()) return false;
        return job == Job.Drain || siegingTree;
    }

    /// Once per frame: give out free fence places to the nearest fencers.
    private void PollFence()
    {
        // Any blocker may call this, but the fence is handed out once per frame for all of them.
        if (fencePollFrame == Time.frameCount) return;
        fencePollFrame = Time.frameCount;
        int n = FenceCount();
        if (n <= 0) return;
        // The shared buffer only grows, and it is cleared before each pass.
        if (fenceHeaders.Length < n) fenceHeaders = new BlockerAI[n];
        for (int k = 0; k < n; k++) fenceHeaders[k] = null;
        bool outerSeeded = false, innerSeeded = false;
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI b = LiveBlockers[i];
            // The map of seats is rebuilt from the blockers that actually sit on fence places, not
            // kept from last frame.
            if (b == null || !b.IsAlive() || !b.isActiveAndEnabled || !IsFenceSlot(b.mySlot)) continue;
            int idx = FenceIndexOf(b.mySlot, n);
            if (idx >= 0)
            {
                fenceHeaders[idx] = b;
                if (OnInnerRing(idx)) innerSeeded = true;
                else outerSeeded = true;
            }
        }

        // Each OCCUPIED place is a seed: on a seeded ring only places next to an occupied one
        // are given out, so taken seats spread outward around the ring. An empty ring takes
        // its first seat anywhere.
        while (true)
        {
            int best = GiveOutOneFencePlace(n, outerSeeded, innerSeeded);
            // Places are handed out one at a time until no seeker or no eligible place is left.
            // Each pass can make a new neighbour eligible.
            if (best < 0) break;
            if (OnInnerRing(best)) innerSeeded = true; else outerSeeded = true;
        }
    }

    private int GiveOutOneFencePlace(int n, bool outerSeeded, bool innerSeeded)
    {
        int bestIdx = -1;
        BlockerAI bestSeeker = null;
        float bestD = float.MaxValue;
        for (int j = 0; j < n; j++)
        {
            if (fenceHeaders[j] != null) continue;
            // On a ring that already has someone, a free place is skipped unless a neighbour on
            // that ring is taken. Seats grow as one run rather than scattered.
            if ((OnInnerRing(j) ? innerSeeded : outerSeeded)
                && fenceHeaders[FenceNextOnRing(j, 1)] == null && fenceHeaders[FenceNextOnRing(j, -1)] == null) continue;
            Vector3 spot = FenceSpot(j);
            // The free seeker nearest to any candidate place wins that place.
            for (int i = 0; i < LiveBlockers.Count; i++)
            {
                BlockerAI b = LiveBlockers[i];
                if (b == null || !b.IsAlive() || !b.isActiveAndEnabled) continue;
                // Blockers that already hold any seat or are locked aren't seekers.
                if (b.locked || b.mySlot >= 0) continue;
                if (!b.WantsFence()) continue;
                float d = FlatGap(b.transform.position, spot);
                // The winner is the closest seeker and place pair over all candidates, not per
                // place.
                if (d < bestD) { bestD = d; bestIdx = j; bestSeeker = b; }
            }
        }
        if (bestSeeker == null) return -1;
        // Fence seats are numbered from FenceSlotBase upward, so IsFenceSlot can tell them from
        // cage corners.
        bestSeeker.mySlot = FenceSlotBase + bestIdx;
        bestSeeker.stationGoodUntil = 0f;
        bestSeeker.myTrapGeneration = trapGeneration;
        bestSeeker.SetMood(FaceMood.Set);
        fenceHeaders[bestIdx] = bestSeeker;
        return bestIdx;
    }

    private static int FenceIndexOf(int slot, int n)
    {
        if (!IsFenceSlot(slot)) return -1;
        int i = slot - FenceSlotBase;
        // Indices outside the current fence count give -1, for example when the configured count
        // shrinks.
        return (i < 0 || i >= n) ? -1 : i;
    }

    // ── the drain: hands on the tree, armour down, a purple line the hacks must snap ──
    private void DrainTheTree()
    {
        TreeHealth th = TreeHealth.Instance;
        if (th == null || !th.IsAlive()) { DropTreeLink(); return; }
        // A lone fencer doesn't drain: it takes at least two locked on the fence.
        if (FenceCrowd() < 2) { DropTreeLink(); return; }
        SetMood(FaceMood.Angry);
        RaiseTreeLink();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float rate = cfg != null ? Mathf.Max(0f, cfg.blockerTreeDrainPerSecond) : 0.05f;
        // Drain is per second, scaled by the frame time.
        if (rate > 0f) th.DrainHealth(rate * Time.deltaTime);
        drainedFor += Time.deltaTime;
        float spell = cfg != null ? Mathf.Max(1f, cfg.blockerDrainSpellSeconds) : 10f;
        // After the drain spell, which is at least 1 second, it picks its job again; BeginJob
        // resets drainedFor.
        if (drainedFor >= spell) FinishJob();
    }

    // Every fencer asks this each frame — cache the count per Time.frameCount.
    private static int FenceCrowd()
    {
        // The count is shared by every blocker and is only rebuilt on the first call in a frame.
        if (fenceCrowdFrame == Time.frameCount) return fenceCrowdCount;
        fenceCrowdFrame = Time.frameCount;
        int count = 0;
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI b = LiveBlockers[i];
            if (b != null && b.locked && b.IsAlive() && IsFenceSlot(b.mySlot)) count++;
        }
        fenceCrowdCount = count;
        return count;
    }

    // ── interrupting the drain: aggro, dizzy, perfectly hittable ──
    private void InterruptDrain()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        locked = false;
        // The job is set before stunned, since BeginJob resets the mood, which is then made hurt.
        BeginJob(Job.Aggro);
        stunned = true;
        // The daze lasts at least 0.1 seconds.
        dizzyOverAt = Time.time + (cfg != null ? Mathf.Max(0.1f, cfg.blockerDrainInterruptDizzySeconds) : 1.5f);
        settleTimer = 0f;
        SetMood(FaceMood.Hurt);
    }

    private void FinishAggro()
    {
        // Aggro only ever falls back to draining.
        if (job == Job.Aggro) BeginJob(Job.Drain);
    }

    // ── the purple link: the hacks need this visible, so we make it really visible ──
    private void RaiseTreeLink()
    {
        TreeHealth th = TreeHealth.Instance;
        if (th == null) return;
        if (treeLink == null)
        {
            treeLinkObj = new GameObject("BlockerTreeLink");
            // Tagged so combat cleanup can find the link object.
            treeLinkObj.AddComponent<CombatCleanupTag>();
            treeLink = treeLinkObj.AddComponent<LineRenderer>();
            treeLink.useWorldSpace = true;
            treeLink.positionCount = 2;
            treeLink.numCapVertices = 4;
            treeLink.sortingOrder = 5;
            // One material for every link, re-tinted per frame through startColor/endColor.
            // (https://docs.unity3d.com/ScriptReference/Renderer-sharedMaterial.html) The fall
            // back is Unlit URP, which renders without being lit.
            if (sharedLinkMaterial == null)
            {
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
                // With neither shader found, the link draws with the default material.
                if (sh != null) sharedLinkMaterial = new Material(sh) { name = "BlockerTreeLink" };
            }
            if (sharedLinkMaterial != null) treeLink.sharedMaterial = sharedLinkMaterial;
            // A hand first reaching the bark opens the blocker: one sound, first time only.
            if (!opened) { opened = true; SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.5f, 0.6f); UpdateVisualState(); }
        }
        treeLink.SetPosition(0, transform.position + Vector3.up * (edgeLength * 0.6f));
        treeLink.SetPosition(1, th.transform.position + Vector3.up * 3f);
        // Alpha pulses between 0.3 and 0.9, and the tree end fades to half of that.
        float pulse = 0.6f + Mathf.Sin(Time.time * 5f) * 0.3f;
        treeLink.startColor = new Color(0.65f, 0.1f, 0.95f, pulse);
        treeLink.endColor = new Color(0.45f, 0.05f, 0.75f, pulse * 0.5f);
        // Fat and unmissable.
        float w = edgeLength * (0.16f + Mathf.Sin(Time.time * 3f) * 0.04f);
        treeLink.startWidth = w;
        treeLink.endWidth = w * 0.4f;
    }

    private void DropTreeLink()
    {
        // The references are cleared as well so the next RaiseTreeLink builds a fresh link.
        if (treeLinkObj != null) Destroy(treeLinkObj);
        treeLinkObj = null;
        treeLink = null;
    }
    private bool NearTheFight()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float range = cfg != null ? Mathf.Max(1f, cfg.blockerCageJoinDistance) : 24f;
        Transform pl = playerTransform != null ? playerTransform : FindPlayer();
        if (pl == null) return false;
        Vector3 d = pl.position - transform.position;
        d.y = 0f;
        return d.sqrMagnitude <= range * range;
    }

    // One scan per frame: every blocker asks this.
    private static int CageCandidateCount()
    {
        // Counted once per frame for all blockers, like the fence crowd.
        if (cageCandidateFrame == Time.frameCount) return cageCandidateCount;
        cageCandidateFrame = Time.frameCount;
        int count = 0;
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI b = LiveBlockers[i];
            if (b != null && b.IsAlive() && b.isActiveAndEnabled && b.StopsNearPlayer && b.NearTheFight()) count++;
        }
        cageCandidateCount = count;
        return count;
    }
    private static bool EnoughForACage()
    {
        // Four blockers near the fight are needed for a cage.
        return CageCandidateCount() >= 4;
    }
    private Job ChooseJob()
    {
        if (siegingTree || !StopsNearPlayer) return Job.Drain;
        // A corner holder stays on the box job even when too few are left.
        if (HoldsCageCorner) return Job.Box;
        if (!NearTheFight()) return Job.Drain;
        if (!EnoughForACage()) return Job.Drain; // too few left for a cage that can close
        if (!hasTrapAnchor)
        {
            // No cage yet: only box if a cage could hold the player where they stand.
            Transform pl = playerTransform != null ? playerTransform : FindPlayer();
            if (pl == null) return Job.Drain;
            if (!CageCanHoldPlayer(pl.position, EscortHalfWidth())) return Job.Drain;
            return Job.Box;
        }
        // A cage is up: take a free corner if there is one, otherwise drain the tree.
        if (AnyUnclaimedCorner()) return Job.Box;
        return Job.Drain;
    }

    private void UpdateJob(Transform target)
    {
        // A blocker holding a slot, locked, or charging keeps its job.
        if (locked || charging || mySlot >= 0) return;

        // Nothing to target: stand down into the drain job.
        if (target == null) { if (job != Job.Drain) BeginJob(Job.Drain); return; }

        Job next = ChooseJob();
        if (next != job) BeginJob(next);
    }

    private void BeginJob(Job next)
    {
        // A seat that fits the new job is kept: a fence place for drain or aggro, a corner for
        // the box. Any other seat is given back.
        if (mySlot >= 0)
        {
            // Aggro keeps a fence seat so an interrupted drainer can go back to it.
            bool keep = next == Job.Aggro || next == Job.Drain ? IsFenceSlot(mySlot)
                      : next == Job.Box ? !IsFenceSlot(mySlot) : false;
            if (!keep) ReleaseTrapSlot();
        }
        job = next;
        boxTurnDone = false;
        drainedFor = 0f;
        fleeingCage = false;
        awayFromPost = false;
        backOnPostAt = 0f;
        runAxis = Vector3.zero;
        stepAsideUntil = 0f;
        // Any change of job drops the purple link and clears the drain time.
        DropTreeLink();
        SetMood(FaceMood.Calm);
    }

    private void FinishJob()
    {
        BeginJob(ChooseJob());
    }

    // ── still armour: a motionless blocker is invulnerable, except at the tree ──
    private bool StillArmourOn()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg == null || cfg.blockerInvulnerableWhenStill;
    }

    private void ApplyStillArmour(bool still)
    {
        ApplyStillArmourCore(still);
        ApplyOpenedFloor();
    }

    private void ApplyStillArmourCore(bool still)
    {
        // A daze always overrides the armour and multiplies incoming damage by at least 1.
        if (stunned)
        {
            // Dizzy reads undefended: it takes extra damage.
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            incomingDamageMult = cfg != null ? Mathf.Max(1f, cfg.bossVulnerableDamageMult) : 1.5f;
            if (CurrentStatus != EnemyStatus.Vulnerable) SetStatus(EnemyStatus.Vulnerable);
            return;
        }
        if (locked)
        {
            // Locked: open when its leap opens it, otherwise still armour.
            EnemyStatus want = LeapOpensMe() ? EnemyStatus.Normal : EnemyStatus.Invulnerable;
            incomingDamageMult = 1f;
            if (CurrentStatus != want) SetStatus(want);
            return;
        }
        if (!StillArmourOn())
        {
            if (CurrentStatus == EnemyStatus.Invulnerable) SetStatus(EnemyStatus.Normal);
            return;
        }
        // A charge is hittable until its one counter-hit is spent.
        if (charging && !chargeHitSpent)
        {
            incomingDamageMult = 1f;
            if (CurrentStatus != EnemyStatus.Normal) SetStatus(EnemyStatus.Normal);
            return;
        }
        if (CurrentStatus != EnemyStatus.Invulnerable) SetStatus(EnemyStatus.Invulnerable);
    }

    /// <summary>
    /// The armour comes off once the blocker has opened (its first hand on the tree), while it
    /// stands at the tree, or once its shell is broken.
    /// </summary>
    private void ApplyOpenedFloor()
    {
        bool shellBroken = ShieldMaxHealth() > 0f && shieldHealth <= 0f;
        // Runs after the armour core and can lift invulnerability again, so these three cases
        // always win over still armour.
        if (!opened && !AtTheTree() && !shellBroken) return;
        if (CurrentStatus == EnemyStatus.Invulnerable) SetStatus(EnemyStatus.Normal);
    }

    // ── armour shell: soaks hits while the blocker is invulnerable ──
    private float ShieldMaxHealth()
    {
        // A negative cache means no pool yet. The first read sizes it from MaxHealth and fills it;
        // with MaxHealth 100 and fraction 0.6 the shell holds 60.
        if (shieldMaxCached < 0f)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            float fraction = cfg != null ? Mathf.Max(0f, cfg.blockerShieldHealthFraction) : 0.6f;
            shieldMaxCached = MaxHealth * fraction;
            shieldHealth = shieldMaxCached;
        }
        return shieldMaxCached;
    }

    private void ResetShieldPool()
    {
        // -1 makes the next read rebuild a full shell.
        shieldMaxCached = -1f;
        shieldHealth = 0f;
    }

    private void DamageShield(float rawDamage, bool suppressVFX)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Mana hits do full shell damage; others only a fraction. At the 0.05 default, a 40 hit
        // takes 2 off the shell.
        float fraction = lastHitWasMana ? 1f : (cfg != null ? Mathf.Clamp01(cfg.blockerShieldNonManaDamageFraction) : 0.05f);
        float shieldDamage = rawDamage * fraction;
        shieldHealth = Mathf.Max(0f, shieldHealth - shieldDamage);
        BaseEnemyAI.NoteLandedHit();
        MobDamageBarRenderer.NotifyDamaged(this, 0f);

        if (!suppressVFX)
        {
            if (lastHitWasMana)
            {
                HitEffectManager.Instance?.SpawnHit(GetHitEffectSurfacePosition(), HitEffectType.Magic, Mathf.Max(0.8f, transform.localScale.x * 0.9f));
            }
            else
            {
                PlayBlockedFeedback();
            }
        }

        if (shieldHealth > 0f) return;

        SFXManager.Instance?.Play(SFXType.SlamHit, 0.6f);
        HitJuice.Shake(0.12f, 0.1f);
        // Burst the shell-break effect at the body's middle rather than on the floor.
        Vector3 shellOpenCenter = transform.position;
        // 1.4 body-lengths above the floor.
        shellOpenCenter.y = FloorY + edgeLength * 1.4f;
        HitEffectManager.Instance?.SpawnHit(shellOpenCenter, HitEffectType.Magic, 1.2f);

        // Breaking the shell dazes the blocker.
        BeginImpactDizzy();
    }
    public override bool TryGetShield(out float current, out float max, out Color color)
    {
        max = ShieldMaxHealth();
        current = shieldHealth;
        color = ShieldBarColor();
        // The bar only shows while the shell holds and the blocker hasn't opened.
        return max > 0f && current > 0f && !opened;
    }
}
