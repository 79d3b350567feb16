/*
 * Moves a cube enemy over a square lattice by tipping it edge over edge, and drives its charge
 * attack, its shoves, its slides into trap slots and its pushes from the gravity perk. A charge
 * passes from TryBeginCharge, which checks the limits and paints a warning lane, to UpdateCharge,
 * which waits out the warning and then takes one flip per call until the steps run out or a square
 * is blocked; EndCharge or ChargeImpact closes it and starts the cooldown. Each flip runs
 * BeginFlip, then UpdateFlipping until it lands, checks the square and returns to Settling. Cubes
 * share the LiveBlockers list and reserve destination squares through claimedSquare and hasClaim,
 * so that two cubes do not move onto one square.
 */
using System.Collections;

using UnityEngine;

public partial class BlockerAI : BaseEnemyAI
{
    /// <summary>
    /// The colour is cached in shieldBarColorCached, and a cached alpha of zero counts as not yet
    /// computed, since every result has alpha 1. An HDR hex colour is scaled so its brightest
    /// channel is 1: for example (2, 1, 0.5) becomes (1, 0.5, 0.25). If the material or its
    /// property is missing, the fixed blue is used.
    /// </summary>
    private static Color ShieldBarColor()
    {
        if (shieldBarColorCached.a > 0f)
        {
            return shieldBarColorCached;
        }
        Color color = new Color(0.3f, 0.65f, 1f);
        Material hexMaterial = Resources.Load<Material>("Materials/BlockerShieldHex");
        if (hexMaterial != null && hexMaterial.HasProperty("_HexColor"))
        {
            Color hexColor = hexMaterial.GetColor("_HexColor");
            float peak = Mathf.Max(hexColor.r, Mathf.Max(hexColor.g, hexColor.b));
            if (peak > 1f)
            {
                hexColor /= peak;
            }
            color = hexColor;
        }
        color.a = 1f;
        shieldBarColorCached = color;
        return color;
    }

    /// <summary>
    /// Measures the flat distance to the tree; being within one edge of the fence radius counts as
    /// being at the tree. With no tree it returns false.
    /// </summary>
    private bool AtTheTree()
    {
        TreeHealth tree = TreeHealth.Instance;
        if (tree == null)
        {
            return false;
        }
        return FlatGap(transform.position, tree.transform.position) <= FenceRadius() + edgeLength;
    }

    /// <summary>
    /// Compares squared horizontal distances, which avoids a square root. With the default stop
    /// distance of 6, a target offset of (3, 0, 4) gives 25 &lt;= 36 and is in range.
    /// </summary>
    private bool WithinChargeRange(Transform target)
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float stopDistance = config != null ? Mathf.Max(0f, config.blockerStopDistance) : 6f;
        Vector3 toTarget = target.position - transform.position;
        toTarget.y = 0f;
        return toTarget.sqrMagnitude <= stopDistance * stopDistance;
    }

    /// <summary>
    /// The 0.03 second floor keeps the flip duration above zero when the config value is zero or
    /// negative.
    /// </summary>
    private float ChargeFlipSeconds()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null)
        {
            return 0.16f;
        }
        return Mathf.Max(0.03f, config.blockerChargeFlipSeconds);
    }

    private bool TryBeginCharge(Transform target)
    {
        // A charge needs an in-range target. It is limited by a cooldown and a count of cubes
        // charging at once, shared by all cubes, and Aggro skips both limits.
        if (charging || locked || target == null)
        {
            return false;
        }
        // Cubes sieging the tree, and those whose StopsNearPlayer is false, never charge.
        if (siegingTree || !StopsNearPlayer)
        {
            return false;
        }
        if (Time.time < nextChargeAt && job != Job.Aggro)
        {
            return false;
        }
        if (!WithinChargeRange(target))
        {
            return false;
        }
        GameBalanceConfig config = GameBalanceConfig.Instance;
        int maxChargers = config != null ? Mathf.Max(1, config.blockerChargeMaxAtOnce) : 2;
        if (chargersRightNow >= maxChargers && job != Job.Aggro)
        {
            return false;
        }
        Vector3 toTarget = target.position - transform.position;
        toTarget.y = 0f;
        // A target sitting on the cube gives no direction; SnapToAxis would fall back to forward
        // and charge an arbitrary way.
        if (toTarget.sqrMagnitude < 0.0001f)
        {
            return false;
        }
        // The charge runs along the dominant axis only: an offset of (3, 0, -5) becomes (0, 0,
        // -1).
        chargeDir = SnapToAxis(toTarget);
        if (hasTrapAnchor)
        {
            // A trap-anchored cube charges only once the player is outside its box; the box uses
            // full scale once the cage is Set, and EscortScale before that.
            float boxScale = cagePhase == CagePhase.Set ? 1f : EscortScale();
            if (!PlayerOutsideBox(target, boxScale))
            {
                return false;
            }
        }
        // If the first square is already blocked, the charge would end on its first step, so none
        // is started.
        if (SquareBlocked(SquareAhead(chargeDir), transform.position))
        {
            return false;
        }
        charging = true;
        // This increment is undone in EndCharge or CancelCharge, both of which clear charging
        // first, so each charge decrements the counter once.
        chargersRightNow++;
        chargeHitSpent = false;
        chargeStruckPlayer = false;
        chargeStepsLeft = config != null ? Mathf.Max(1, config.blockerChargeSquares) : 3;
        // UpdateCharge holds the cube still until this time passes, which gives the player time to
        // read the painted lane.
        chargeTelegraphUntil = Time.time + (config != null ? Mathf.Max(0.05f, config.blockerChargeTelegraphSeconds) : 0.55f);
        runAxis = chargeDir;
        faceFacing = chargeDir;
        SetMood(FaceMood.Angry);
        // The lane is painted after chargeStepsLeft is set, because its length is taken from that
        // count.
        PaintChargeLane();
        ApplyStillArmour(true);
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.45f, 0.8f);
        return true;
    }

    private void UpdateCharge()
    {
        // Armour is reapplied on every call, so the cube keeps it for the whole charge.
        ApplyStillArmour(true);
        if (Time.time < chargeTelegraphUntil)
        {
            return;
        }
        // The lane is removed once the warning is over; ClearChargeLane does nothing when no lane
        // remains.
        ClearChargeLane();
        // DoLandingDamage sets this flag when a charge landing hits the player, and the charge
        // then ends with an impact at the cube's leading face, half an edge ahead.
        if (chargeStruckPlayer)
        {
            chargeStruckPlayer = false;
            ChargeImpact(transform.position + chargeDir * (edgeLength * 0.5f));
            return;
        }
        // The next step waits until the settle time from the previous landing has run down.
        if (settleTimer > 0f)
        {
            return;
        }
        // Running out of steps ends the charge quietly. Being blocked with steps left is a
        // collision: a cube on that square is crushed, and an impact follows even if the tree was
        // the blocker and no cube was found.
        if (chargeStepsLeft <= 0 || SquareBlocked(SquareAhead(chargeDir), transform.position))
        {
            if (chargeStepsLeft > 0)
            {
                Vector3 square = SquareAhead(chargeDir);
                BlockerAI victim = CubeOnSquare(square);
                if (victim != null)
                {
                    ChargeCrush(victim);
                }
                ChargeImpact(square);
                return;
            }
            EndCharge();
            return;
        }
        chargeStepsLeft--;
        // Each step uses the charge flip time rather than the normal flip time.
        BeginFlip(chargeDir, ChargeFlipSeconds());
    }

    /// <summary>
    /// EndCharge runs first so the counter is released and the cooldown starts; the dizzy then
    /// replaces the normal settle with a stun. The effect is lowered to 0.4 of an edge above the
    /// ground.
    /// </summary>
    private void ChargeImpact(Vector3 contact)
    {
        EndCharge();
        SFXManager.Instance?.Play(SFXType.SlamHit, 0.8f);
        HitJuice.Shake(DeathShakeStrength, DeathShakeSeconds);
        contact.y = groundY + edgeLength * 0.4f;
        HitEffectManager.Instance?.SpawnHit(contact, HitEffectType.GroundSlam, 1.5f);
        BeginImpactDizzy();
    }

    private void BeginImpactDizzy()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        stunned = true;
        // The stun lasts at least 0.1 seconds, or 2 with no config, and the hurt face is held for
        // the same time.
        dizzyOverAt = Time.time + (config != null ? Mathf.Max(0.1f, config.blockerImpactDizzySeconds) : 2f);
        settleTimer = 0f;
        SetMood(FaceMood.Hurt);
        hurtUntil = dizzyOverAt;
    }

    /// <summary>
    /// Damage is attack damage times the crush multiplier: an attack of 10 with the default 1.5
    /// deals 15. beingCrushedByCube is true only during the TakeDamage call, so that call can tell
    /// a cube crush from other hits. The status is reset to Normal before the damage is dealt.
    /// </summary>
    protected void ChargeCrush(BlockerAI victim)
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float damage = GetAttackDamage() * (config != null ? Mathf.Max(0f, config.blockerCrushDamageMult) : 1.5f);
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.8f);
        HitJuice.Shake(0.15f, 0.1f);
        HitEffectManager.Instance?.SpawnHit(victim.transform.position, HitEffectType.Heavy, 1.1f);
        victim.beingCrushedByCube = true;
        victim.SetStatus(EnemyStatus.Normal);
        victim.TakeDamage(damage, HitEffectType.Heavy);
        victim.beingCrushedByCube = false;
        victim.SetMood(FaceMood.Hurt);
    }

    /// <summary>
    /// Damage of a hundred times maximum health far exceeds any health left, and no attacker stats
    /// are used, so the method can be static.
    /// </summary>
    protected static void KingChargeKill(BlockerAI victim)
    {
        if (victim == null || !victim.IsAlive())
        {
            return;
        }
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.9f);
        HitEffectManager.Instance?.SpawnHit(victim.transform.position, HitEffectType.Heavy, 1.6f);
        HitJuice.Shake(0.18f, 0.12f);
        victim.beingCrushedByCube = true;
        victim.SetStatus(EnemyStatus.Normal);
        victim.TakeDamage(victim.MaxHealth * 100f, HitEffectType.Heavy);
        victim.beingCrushedByCube = false;
    }

    /// <summary>
    /// The guard makes repeated calls harmless: the counter is not decremented twice and the
    /// cooldown is not restarted.
    /// </summary>
    private void EndCharge()
    {
        if (!charging)
        {
            return;
        }
        charging = false;
        // The counter never goes below zero, even if the counts get out of step.
        chargersRightNow = Mathf.Max(0, chargersRightNow - 1);
        chargeStepsLeft = 0;
        ClearChargeLane();
        GameBalanceConfig config = GameBalanceConfig.Instance;
        nextChargeAt = Time.time + (config != null ? Mathf.Max(0f, config.blockerChargeCooldownSeconds) : 4f);
        // Settling after a charge keeps the cube in place before it moves again.
        settleTimer = SettleSeconds();
        SetMood(FaceMood.Set);
        ApplyStillArmour(true);
        FinishAggro();
    }

    /// <summary>
    /// The lane covers the squares the charge can reach, starting at the cube's leading face. With
    /// an edge of 2 and 3 steps, the lane is 6 long and centred 4 ahead, so it spans 1 to 7 ahead,
    /// matching the squares centred at 2, 4 and 6.
    /// </summary>
    private void PaintChargeLane()
    {
        ClearChargeLane();
        float laneLength = edgeLength * chargeStepsLeft;
        Vector3 centre = transform.position + chargeDir * (laneLength * 0.5f + edgeLength * 0.5f);
        centre.y = 0f;
        // The long half-extent follows the charge axis and the short one is half an edge wide.
        bool alongZ = Mathf.Abs(chargeDir.z) > 0.5f;
        float halfX = alongZ ? edgeLength * 0.5f : laneLength * 0.5f;
        float halfZ = alongZ ? laneLength * 0.5f : edgeLength * 0.5f;
        chargeMarker = MakeGroundRect("BlockerChargeLane", centre, halfX, halfZ, TelegraphColor);
        FlowAlong(chargeMarker, chargeDir);
    }

    private void ClearChargeLane()
    {
        if (chargeMarker != null)
        {
            Object.Destroy(chargeMarker);
        }
        chargeMarker = null;
    }

    /// <summary>
    /// Unlike EndCharge, this sets no cooldown, settle, mood or dizzy and does not finish aggro.
    /// The lane and the struck flag are cleared even when no charge is running.
    /// </summary>
    private void CancelCharge()
    {
        ClearChargeLane();
        chargeStruckPlayer = false;
        if (!charging)
        {
            return;
        }
        charging = false;
        chargersRightNow = Mathf.Max(0, chargersRightNow - 1);
        chargeStepsLeft = 0;
    }

    /// <summary>
    /// Rounds x and z to the nearest multiple of the edge and keeps y: with an edge of 2, x = 3.1
    /// becomes 4. A near-zero edge returns the point unchanged, which avoids dividing by zero.
    /// </summary>
    protected static Vector3 SnapToLattice(Vector3 p, float edge)
    {
        if (edge <= 0.0001f)
        {
            return p;
        }
        return new Vector3(Mathf.Round(p.x / edge) * edge, p.y, Mathf.Round(p.z / edge) * edge);
    }

    /// <summary>
    /// Sets how long UpdateSlide takes to move a shoved cube one square.
    /// </summary>
    private float ShoveSeconds()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config == null)
        {
            return 0.18f;
        }
        return Mathf.Max(0.05f, config.blockerShoveSeconds);
    }

    private bool InTheAir
    {
        get { return state == FlipState.Leaping; }
    }

    /// <summary>
    /// Returns the first live, grounded cube in list order whose centre is within 85% of the mean
    /// edge length of the square; with two edges of 2 that is 1.7. Leaping cubes do not count.
    /// </summary>
    protected BlockerAI CubeOnSquare(Vector3 square)
    {
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI other = LiveBlockers[i];
            if (other != null && other != this && other.IsAlive() && !other.InTheAir)
            {
                Vector3 offset = other.transform.position - square;
                offset.y = 0f;
                float reach = (edgeLength + other.edgeLength) * 0.5f * 0.85f;
                if (offset.sqrMagnitude < reach * reach)
                {
                    return other;
                }
            }
        }
        return null;
    }

    private bool ShoveOutOfLane(BlockerAI inTheWay, Vector3 heading)
    {
        // The side vector is the heading turned a quarter in the ground plane. The cube in the way
        // tries one side, then the other, then straight ahead, and stops at the first that works.
        Vector3 side = new Vector3(-heading.z, 0f, heading.x);
        return inTheWay.SlideAside(side) || inTheWay.SlideAside(-side) || inTheWay.SlideAside(heading);
    }

    /// <summary>
    /// Only a settled cube that is not locked, sliding or shimmying can be pushed. The target is
    /// one edge along the push, snapped to the lattice, and it is refused if blocked or outside the
    /// arena. The claim reserves the square for the rest of the slide.
    /// </summary>
    private bool SlideAside(Vector3 push)
    {
        if (locked || sliding || shimmying)
        {
            return false;
        }
        if (state != FlipState.Settling)
        {
            return false;
        }
        Vector3 target = SnapToLattice(transform.position + push * edgeLength, edgeLength);
        target.y = 0f;
        if (SquareBlocked(target, transform.position))
        {
            return false;
        }
        GameBalanceConfig config = GameBalanceConfig.Instance;
        if (config != null && config.IsOutsideArena(target))
        {
            return false;
        }
        sliding = true;
        slideProgress = 0f;
        slideFrom = transform.position;
        slideTo = new Vector3(target.x, FloorY + edgeLength * 0.5f, target.z);
        claimedSquare = target;
        hasClaim = true;
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.3f);
        return true;
    }

    private void UpdateSlide()
    {
        slideProgress = Mathf.Min(1f, slideProgress + Time.deltaTime / ShoveSeconds());
        // Smoothstep, 3t² - 2t³: a progress of 0.25 gives 0.15625, and 0.5 gives 0.5.
        float eased = slideProgress * slideProgress * (3f - 2f * slideProgress);
        transform.position = Vector3.Lerp(slideFrom, slideTo, eased);
        if (slideProgress < 1f)
        {
            return;
        }
        // At the end the cube snaps exactly to the target, releases its claim and settles for half
        // the normal time.
        transform.position = slideTo;
        sliding = false;
        hasClaim = false;
        settleTimer = SettleSeconds() * 0.5f;
    }

    /// <summary>
    /// Without dragHome, a slot farther than ShimmyReach is ignored. If CornerTaken reports the
    /// slot as taken, the cube gives up its slot and calms down; if not, it registers in TrapSlots
    /// before moving.
    /// </summary>
    private void BeginShimmy(bool dragHome = false)
    {
        if (shimmying || mySlot < 0)
        {
            return;
        }
        Vector3 slot = SlotPosition(mySlot);
        slot.y = transform.position.y;
        if (!dragHome && FlatGap(transform.position, slot) > ShimmyReach())
        {
            return;
        }
        if (CornerTaken(mySlot, this))
        {
            mySlot = -1;
            SetMood(FaceMood.Calm);
            return;
        }
        TrapSlots[mySlot] = this;
        Vector3 toSlot = slot - transform.position;
        toSlot.y = 0f;
        // Within 6% of an edge of the slot, the cube locks in at once with no animation.
        if (toSlot.sqrMagnitude < edgeLength * 0.06f * (edgeLength * 0.06f))
        {
            transform.position = new Vector3(slot.x, FloorY + edgeLength * 0.5f, slot.z);
            transform.rotation = SnapToRightAngles(transform.rotation);
            SetMood(FaceMood.Set);
            LockIntoTrap();
            return;
        }
        shimmying = true;
        shimmyProgress = 0f;
        shimmyFrom = transform.position;
        shimmyTo = slot;
        SetMood(FaceMood.Set);
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.25f);
    }

    /// <summary>
    /// The cube moves along an eased path and wobbles sideways: the sine runs four full cycles over
    /// the move, and its amplitude of shake times edge (0.24 with the defaults and an edge of 2)
    /// fades linearly to zero on arrival.
    /// </summary>
    private void UpdateShimmy()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float seconds = config != null ? Mathf.Max(0.05f, config.blockerShimmySeconds) : 0.5f;
        float shake = config != null ? Mathf.Max(0f, config.blockerShimmyShake) : 0.12f;
        shimmyProgress = Mathf.Min(1f, shimmyProgress + Time.deltaTime / seconds);
        float eased = shimmyProgress * shimmyProgress * (3f - 2f * shimmyProgress);
        Vector3 position = Vector3.Lerp(shimmyFrom, shimmyTo, eased);
        Vector3 travel = shimmyTo - shimmyFrom;
        travel.y = 0f;
        if (travel.sqrMagnitude > 0.0001f && shimmyProgress < 1f)
        {
            Vector3 side = new Vector3(-travel.z, 0f, travel.x).normalized;
            float fade = 1f - shimmyProgress;
            position += side * Mathf.Sin(shimmyProgress * Mathf.PI * 8f) * shake * edgeLength * fade;
        }
        // Height is pinned so the cube rests on the floor throughout the wobble.
        position.y = FloorY + edgeLength * 0.5f;
        transform.position = position;
        if (shimmyProgress < 1f)
        {
            return;
        }
        // At the end the position and rotation are snapped before LockIntoTrap, so the locked cube
        // sits exactly on the lattice.
        transform.position = new Vector3(shimmyTo.x, FloorY + edgeLength * 0.5f, shimmyTo.z);
        transform.rotation = SnapToRightAngles(transform.rotation);
        shimmying = false;
        LockIntoTrap();
    }

    /// <summary>
    /// Gives the centre of the square one edge along the heading, at y = 0.
    /// </summary>
    protected Vector3 SquareAhead(Vector3 heading)
    {
        Vector3 square = transform.position + heading * edgeLength;
        square.y = 0f;
        return square;
    }

    protected bool SquareBlocked(Vector3 square, Vector3 from)
    {
        return SquareOccupied(square) || TreeBlocks(square, from);
    }

    /// <summary>
    /// Inside the fence, a move is blocked unless it takes the cube farther from the tree than
    /// where it started, so cubes can leave the tree area but cannot step inward or around it;
    /// equal distance counts as blocked. The tree is not null here, because SquareInsideTree
    /// returns false when there is none.
    /// </summary>
    private bool TreeBlocks(Vector3 square, Vector3 from)
    {
        if (!SquareInsideTree(square))
        {
            return false;
        }
        TreeHealth tree = TreeHealth.Instance;
        Vector3 squareOffset = square - tree.transform.position;
        squareOffset.y = 0f;
        Vector3 fromOffset = from - tree.transform.position;
        fromOffset.y = 0f;
        return squareOffset.sqrMagnitude <= fromOffset.sqrMagnitude;
    }

    protected bool SquareInsideTree(Vector3 square)
    {
        TreeHealth tree = TreeHealth.Instance;
        if (tree == null)
        {
            return false;
        }
        Vector3 offset = square - tree.transform.position;
        offset.y = 0f;
        // The test is strict, so a square exactly on the inner radius is outside.
        float radius = FenceInnerRadius();
        return offset.sqrMagnitude < radius * radius;
    }

    /// <summary>
    /// Counts the settled cubes lined up directly ahead, up to three, and stops at the first empty
    /// square: cubes at 1 and 2 with a gap at 3 give 2, and a cube only at 2 gives 0.
    /// </summary>
    private int QueueAhead(Vector3 heading)
    {
        int queued = 0;
        for (int step = 1; step <= 3; step++)
        {
            Vector3 square = transform.position + heading * (edgeLength * step);
            square.y = 0f;
            bool occupied = false;
            for (int i = 0; i < LiveBlockers.Count; i++)
            {
                BlockerAI other = LiveBlockers[i];
                if (other != null && other != this && other.IsAlive() && other.state == FlipState.Settling)
                {
                    Vector3 offset = other.transform.position - square;
                    offset.y = 0f;
                    float reach = (edgeLength + other.edgeLength) * 0.5f * 0.85f;
                    if (offset.sqrMagnitude < reach * reach)
                    {
                        occupied = true;
                        break;
                    }
                }
            }
            if (!occupied)
            {
                break;
            }
            queued++;
        }
        return queued;
    }

    /// <summary>
    /// A square is occupied if a grounded cube stands on it or any cube, even a leaping one, has
    /// claimed it, so cubes in motion still block their destination.
    /// </summary>
    private bool SquareOccupied(Vector3 square)
    {
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI other = LiveBlockers[i];
            if (other != null && other != this && other.IsAlive())
            {
                float reach = (edgeLength + other.edgeLength) * 0.5f * 0.85f;
                float reachSqr = reach * reach;
                if (!other.InTheAir)
                {
                    Vector3 offset = other.transform.position - square;
                    offset.y = 0f;
                    if (offset.sqrMagnitude < reachSqr)
                    {
                        return true;
                    }
                }
                if (other.hasClaim)
                {
                    Vector3 claimOffset = other.claimedSquare - square;
                    claimOffset.y = 0f;
                    if (claimOffset.sqrMagnitude < reachSqr)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The optional hitstop stuns briefly. flippingBack is set before the flip so that the return
    /// landing skips the blocked check. The cube is already on the blocked square, so flipping in
    /// the opposite direction takes it back to where it came from.
    /// </summary>
    private void BounceBack()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float hitstop = config != null ? Mathf.Max(0f, config.blockerBounceHitstop) : 0.12f;
        if (hitstop > 0f)
        {
            Stun(hitstop);
        }
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.55f);
        HitJuice.Shake(0.1f, 0.08f);
        HitEffectManager.Instance?.SpawnPoof(transform.position, 0.7f);
        flippingBack = true;
        BeginFlip(-flipDirection, config != null ? Mathf.Max(0.05f, config.blockerBounceSeconds) : 0.28f);
        // Set after BeginFlip, which sets Flipping, so the cube stays in Bouncing for the return.
        state = FlipState.Bouncing;
    }

    /// <summary>
    /// Ties go to x: (2, 0, 2) gives (1, 0, 0), and (1, 0, -3) gives (0, 0, -1). A near-zero input
    /// returns forward.
    /// </summary>
    protected static Vector3 SnapToAxis(Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 1e-06f)
        {
            return Vector3.forward;
        }
        if (!(Mathf.Abs(direction.x) >= Mathf.Abs(direction.z)))
        {
            return new Vector3(0f, 0f, Mathf.Sign(direction.z));
        }
        return new Vector3(Mathf.Sign(direction.x), 0f, 0f);
    }

    private static bool GravityCanShove()
    {
        PerkManager perks = PerkManager.Instance;
        // Pushing needs at least five stacks of the GravityStone perk.
        return perks != null && perks.GetStacks(PerkType.GravityStone) >= 5;
    }

    /// <summary>
    /// Pushes add up in a window that each push extends by 0.35 seconds, and one that arrives after
    /// the window has closed starts from zero. A move needs a total of half an edge: with an edge
    /// of 2, three pushes of 0.4 within the window reach 1.2 and trigger it. A leaping cube may
    /// drift only once per leap. A settled cube cancels its charge, leaves its slot, drops its stun
    /// and job, and tips over as a gravity tip.
    /// </summary>
    public override bool TryPush(Vector3 offset)
    {
        if (!IsAlive())
        {
            return false;
        }
        if (!GravityCanShove())
        {
            return false;
        }
        if (Time.time > pushAccumUntil)
        {
            pushAccum = Vector3.zero;
        }
        pushAccumUntil = Time.time + 0.35f;
        offset.y = 0f;
        pushAccum += offset;
        if (InTheAir)
        {
            if (leapDrifted)
            {
                return false;
            }
            if (pushAccum.magnitude < edgeLength * 0.5f)
            {
                return false;
            }
            DriftLeap(SnapToAxis(pushAccum));
            pushAccum = Vector3.zero;
            return true;
        }
        if (state != FlipState.Settling)
        {
            return false;
        }
        if (pushAccum.magnitude < edgeLength * 0.5f)
        {
            return false;
        }
        Vector3 direction = SnapToAxis(pushAccum);
        pushAccum = Vector3.zero;
        CancelCharge();
        if (mySlot >= 0)
        {
            ReleaseTrapSlot();
        }
        stunned = false;
        FinishJob();
        gravityTipping = true;
        BeginFlip(direction);
        return true;
    }

    /// <summary>
    /// Every other live cube within reach of the landing square takes crush damage, and a locked
    /// cube is first released from its trap slot; the tipping cube then takes the same damage
    /// itself.
    /// </summary>
    private void CrushInto(Vector3 landing)
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float damage = GetAttackDamage() * (config != null ? Mathf.Max(0f, config.blockerCrushDamageMult) : 1.5f);
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.8f);
        HitJuice.Shake(0.18f, 0.12f);
        HitEffectManager.Instance?.SpawnHit(landing, HitEffectType.Heavy, 1.1f);
        for (int i = 0; i < LiveBlockers.Count; i++)
        {
            BlockerAI other = LiveBlockers[i];
            if (other != null && other != this && other.IsAlive())
            {
                Vector3 offset = other.transform.position - landing;
                offset.y = 0f;
                float reach = (edgeLength + other.edgeLength) * 0.5f * 0.85f;
                if (offset.sqrMagnitude < reach * reach)
                {
                    if (other.locked)
                    {
                        other.ReleaseTrapSlot();
                    }
                    other.SetStatus(EnemyStatus.Normal);
                    other.TakeDamage(damage, HitEffectType.Heavy);
                    other.SetMood(FaceMood.Hurt);
                }
            }
        }
        SetStatus(EnemyStatus.Normal);
        TakeDamage(damage, HitEffectType.Heavy);
        SetMood(FaceMood.Hurt);
    }

    /// <summary>
    /// Squashes the cube to 0.82 at the midpoint of 0.22 seconds and back to 1, stopping early if
    /// CanSquashVisual turns false; the squash is cleared in both cases.
    /// </summary>
    private IEnumerator SmashSquash()
    {
        float elapsed = 0f;
        while (elapsed < 0.22f && CanSquashVisual())
        {
            elapsed += Time.deltaTime;
            float squash = 1f - Mathf.Sin(elapsed / 0.22f * Mathf.PI) * 0.18f;
            ApplySquash(squash);
            yield return null;
        }
        ClearSquash();
    }

    protected void BeginFlip(Vector3 direction)
    {
        BeginFlip(direction, FlipSeconds());
    }

    /// <summary>
    /// The pivot is the bottom leading edge, half an edge forward and half an edge down from the
    /// centre, and the axis lies flat, across the direction of travel. The square ahead is claimed
    /// before the cube moves. OnFlipCommitted gets the snapped direction and the landing centre,
    /// measured while the cube is still at its origin.
    /// </summary>
    protected void BeginFlip(Vector3 direction, float seconds)
    {
        flipDirection = SnapToAxis(direction);
        flipProgress = 0f;
        flipDuration = seconds;
        landedThisFlip = false;
        flipOriginCentre = transform.position;
        flipOriginRotation = transform.rotation;
        faceFacing = direction;
        claimedSquare = SquareAhead(direction);
        hasClaim = true;
        float halfEdge = edgeLength * 0.5f;
        pivotPoint = flipOriginCentre + flipDirection * halfEdge - Vector3.up * halfEdge;
        pivotAxis = Vector3.Cross(Vector3.up, flipDirection).normalized;
        ClearSquash();
        state = FlipState.Flipping;
        OnFlipCommitted(flipDirection, LandingCentre());
    }

    protected Vector3 LandingCentre()
    {
        Vector3 centre = transform.position + flipDirection * edgeLength;
        centre.y = 0f;
        return centre;
    }

    protected virtual void OnFlipCommitted(Vector3 direction, Vector3 landingCentre)
    {
    }

    protected virtual void OnLanded(Vector3 landingCentre)
    {
    }

    /// <summary>
    /// The transform is reset to its origin on every call and turned by the eased fraction of 90
    /// degrees, so small per-frame errors never add up.
    /// </summary>
    protected virtual void UpdateFlipping()
    {
        float step = Time.deltaTime / Mathf.Max(0.0001f, flipDuration);
        flipProgress = Mathf.Min(1f, flipProgress + step);
        transform.position = flipOriginCentre;
        transform.rotation = flipOriginRotation;
        transform.RotateAround(pivotPoint, pivotAxis, QuarterTurnEase(flipProgress) * 90f);
        if (flipProgress < 1f)
        {
            return;
        }
        // The landing is computed from the origin plus one edge and snapped to the lattice, then
        // placed at floor height.
        Vector3 landed = SnapToLattice(new Vector3(flipOriginCentre.x + flipDirection.x * edgeLength, 0f, flipOriginCentre.z + flipDirection.z * edgeLength), edgeLength);
        landed.y = FloorY + edgeLength * 0.5f;
        transform.position = landed;
        transform.rotation = SnapToRightAngles(Quaternion.AngleAxis(90f, pivotAxis) * flipOriginRotation);
        hasClaim = false;
        // landedThisFlip ensures the landing checks and damage run once per flip.
        if (!landedThisFlip)
        {
            landedThisFlip = true;
            Vector3 square = transform.position;
            square.y = 0f;
            // A blocked landing either crushes, for a gravity tip, or bounces back; a flip that is
            // already bouncing back skips the check.
            if (!flippingBack && SquareBlocked(square, flipOriginCentre))
            {
                if (gravityTipping)
                {
                    gravityTipping = false;
                    CrushInto(square);
                    settleTimer = SettleSeconds();
                    state = FlipState.Settling;
                    return;
                }
                BounceBack();
                return;
            }
            if (!flippingBack)
            {
                DoLandingDamage();
                OnLanded(square);
            }
        }
        bool wasFlippingBack = flippingBack;
        flippingBack = false;
        gravityTipping = false;
        settleTimer = SettleSeconds();
        // A bounce adds recovery time, 0.6 seconds by default, on top of the normal settle.
        if (wasFlippingBack)
        {
            GameBalanceConfig config = GameBalanceConfig.Instance;
            settleTimer += config != null ? Mathf.Max(0f, config.blockerBounceRecoverySeconds) : 0.6f;
        }
        state = FlipState.Settling;
    }

    /// <summary>
    /// Blends linear and quadratic timing by the config ease: with an ease of 0.5 at t = 0.5 the
    /// result is 0.375. The default of 0 keeps the turn linear.
    /// </summary>
    private static float QuarterTurnEase(float t)
    {
        t = Mathf.Clamp01(t);
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float ease = config != null ? Mathf.Clamp01(config.blockerTumbleEase) : 0f;
        if (ease <= 0.0001f)
        {
            return t;
        }
        return Mathf.Lerp(t, t * t, ease);
    }

    /// <summary>
    /// Rounds the forward and up vectors to the nearest world axes. If they come out parallel it
    /// uses right in place of up, and if they are still parallel it returns the rotation unchanged,
    /// because LookRotation needs two distinct axes.
    /// </summary>
    private static Quaternion SnapToRightAngles(Quaternion q)
    {
        Vector3 forward = NearestAxis(q * Vector3.forward);
        Vector3 up = NearestAxis(q * Vector3.up);
        if (Mathf.Abs(Vector3.Dot(forward, up)) > 0.5f)
        {
            up = NearestAxis(q * Vector3.right);
        }
        if (Mathf.Abs(Vector3.Dot(forward, up)) > 0.5f)
        {
            return q;
        }
        return Quaternion.LookRotation(forward, up);
    }

    /// <summary>
    /// Ties favour x, then y.
    /// </summary>
    private static Vector3 NearestAxis(Vector3 v)
    {
        float absX = Mathf.Abs(v.x);
        float absY = Mathf.Abs(v.y);
        float absZ = Mathf.Abs(v.z);
        if (absX >= absY && absX >= absZ)
        {
            return new Vector3(Mathf.Sign(v.x), 0f, 0f);
        }
        if (absY >= absZ)
        {
            return new Vector3(0f, Mathf.Sign(v.y), 0f);
        }
        return new Vector3(0f, 0f, Mathf.Sign(v.z));
    }

    /// <summary>
    /// Uses a square overlap test, not a circle: the reach on each axis is half an edge plus the
    /// player's half width, 1.5 for an edge of 2 and a half width of 0.5. A hit during a charge
    /// also shocks and shoves the player and sets the flag that makes UpdateCharge end the charge
    /// with an impact.
    /// </summary>
    protected virtual bool DoLandingDamage()
    {
        if (playerTransform == null)
        {
            return false;
        }
        Vector3 toPlayer = playerTransform.position - transform.position;
        toPlayer.y = 0f;
        float reach = edgeLength * 0.5f + PlayerHalfWidth();
        if (Mathf.Abs(toPlayer.x) > reach || Mathf.Abs(toPlayer.z) > reach)
        {
            return false;
        }
        PlayerHealth health = playerTransform.GetComponent<PlayerHealth>();
        if (health == null || !health.IsAlive())
        {
            return false;
        }
        health.TakeDamage(touchDamage);
        HitJuice.Shake(0.18f, 0.12f);
        SFXManager.Instance?.Play(SFXType.StoneHit, 0.5f);
        if (charging)
        {
            ShockThePlayer();
        }
        if (charging)
        {
            ShovePlayerAlongCharge();
        }
        if (charging)
        {
            chargeStruckPlayer = true;
        }
        return true;
    }

    /// <summary>
    /// Shocks the player for 1 second by default and grants 2 seconds of invulnerability. When no
    /// controller exists, the player is found through PlayerLocator and still gets the
    /// invulnerability.
    /// </summary>
    protected static void ShockThePlayer()
    {
        GameBalanceConfig config = GameBalanceConfig.Instance;
        PlayerController3D controller = PlayerController3D.Instance;
        if (controller != null)
        {
            controller.Shock(config != null ? Mathf.Max(0f, config.blockerShockSeconds) : 1f);
        }
        Transform player = controller != null ? controller.transform : PlayerLocator.Get();
        if (player == null)
        {
            return;
        }
        PlayerHealth health = player.GetComponent<PlayerHealth>();
        if (health == null)
        {
            return;
        }
        health.GrantInvulnerability(config != null ? Mathf.Max(0f, config.blockerShockInvulnerableSeconds) : 2f);
    }

    private void ShovePlayerAlongCharge()
    {
        PlayerController3D controller = PlayerController3D.Instance;
        if (controller == null)
        {
            return;
        }
        GameBalanceConfig config = GameBalanceConfig.Instance;
        // The shove distance is this count times the edge length, and a count of zero turns the
        // shove off.
        float edges = config != null ? Mathf.Max(0f, config.blockerChargeShoveEdges) : 1f;
        float seconds = config != null ? Mathf.Max(0.05f, config.blockerChargeShoveSeconds) : 0.18f;
        if (edges <= 0f)
        {
            return;
        }
        controller.Shove(chargeDir, edgeLength * edges, seconds);
    }

    public override bool IsImmovable
    {
        // Without the perk the cube is always immovable; with it, only a cube that is settled or
        // leaping can be moved.
        get { return !GravityCanShove() || (state != FlipState.Settling && !InTheAir); }
    }

    public override bool RefusesSoftSeparation
    {
        get { return true; }
    }
}
