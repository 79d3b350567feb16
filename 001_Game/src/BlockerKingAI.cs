using UnityEngine;

/// <summary>
/// The King Blocker. A rolling boss with heavy attacks. Health steps arm the next act, which fires
/// once the player is in range or the King is wedged against them: a straight charge down a
/// telegraphed lane, a leap onto the player's square, or a ground smash. Each act is followed by
/// a vulnerability window in which the King takes extra damage.
/// </summary>
public class BlockerKingAI : BlockerAI
{
    // The direction of the current charge.
    private Vector3 kingChargeDir = Vector3.forward;

    // ---------------------------------------------------------------- King chain

    /// <summary>Health fraction at or below which the next attack is armed.</summary>
    private float armedBelow = float.NaN;
    private bool kingCharging;
    private int kingStepsLeft;
    private float kingTelegraphUntil;
    private bool kingChargePaid;       // lane damage is paid at most once per charge
    private float kingDizzyUntil;
    private float kingSmashArmedAt;
    private bool attackArmed;          // an armed act waits until the player is in reach
    private bool kingSmashing;
    private float kingSmashAt;
    private GameObject laneMarker;     // the corridor telegraph
    private GameObject marginMarker;   // the lane's side-margin telegraph (wider)
    private GameObject smashMarker;
    /// <summary>The King's leap: tell, rise, hang, fall.</summary>
    private enum KingLeapStep { None, Telegraph, Rise, Hang, Fall }
    private KingLeapStep kingLeapStep;
    private float kingLeapStepUntil;
    private Vector3 kingLeapFrom;
    private Vector3 kingLeapTo;
    /// <summary>Set when a step hits the player; the leap starts on the next think.</summary>
    private bool kingLeapArmed;
    private GameObject kingLeapMarker;

    public override void InitializeAsBoss(int wave)
    {
        base.InitializeAsBoss(wave);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The floor of 0.01 keeps maxHealth positive, which the health-fraction checks rely on.
        // Health is reset to the scaled maximum, so the King starts at full.
        float mult = cfg != null ? Mathf.Max(0.01f, cfg.blockerKingHealthMultiplier) : 1f;
        if (Mathf.Approximately(mult, 1f)) return;
        maxHealth *= mult;
        currentHealth = maxHealth;
    }

    public override bool CastsSquareShadow => true;

    protected override bool UsesStillArmour => false;

    /// <summary>The King does not stop next to the player; its collisions are hazards.</summary>
    protected override bool StopsNearPlayer => false;

    protected override bool GivesWay => false;

    // ---------------------------------------------------------------- geometry

    protected override float FlipSeconds()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (kingCharging)
            return cfg != null ? Mathf.Max(0.03f, cfg.blockerKingChargeFlipSeconds) : 0.12f;
        return cfg != null ? Mathf.Max(0.05f, cfg.blockerKingFlipSeconds) : 0.8f;
    }

    protected override float SettleSeconds()
    {
        // The King does not pause between charge flips.
        if (kingCharging) return 0f;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? Mathf.Max(0f, cfg.blockerKingSettleSeconds) : 0.5f;
    }

    /// <summary>The health lost per armed trigger, as a health fraction. Each step arms the next one.</summary>
    private float HealthStep()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The lower clamp limits the King to at most 20 thresholds from full health.
        return cfg != null ? Mathf.Clamp(cfg.blockerKingChargeHealthStep, 0.05f, 1f) : 0.2f;
    }

    private float DizzySeconds()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? Mathf.Max(0.5f, cfg.bossVulnerableDuration) : 3.5f;
    }

    protected override void Start()
    {
        base.Start();
        // Normal status stays hard: only the vulnerability window opens the armour.
        incomingDamageMult = NormalDamageFraction();
    }

    private float NormalDamageFraction()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? Mathf.Clamp(cfg.blockerKingNormalDamageFraction, 0.01f, 1f) : 0.05f;
    }

    // ---------------------------------------------------------------- the think

    protected override void UpdateSettling(Transform target)
    {
        // The first threshold sits one health step below full.
        if (float.IsNaN(armedBelow))
            armedBelow = 1f - HealthStep();

        // While dizzy, nothing runs, not even a leap, charge or smash, so the vulnerability window
        // is never cut short.
        if (Time.time < kingDizzyUntil) return;
        // The King wakes before any other branch, so the armour and settle time are back before it
        // acts again.
        if (kingDizzyUntil > 0f) WakeFromDizzy();          // window over: armour returns

        if (kingLeapStep != KingLeapStep.None) { UpdateKingLeap(); return; }

        if (kingSmashing) { UpdateKingSmash(); return; }
        if (kingCharging) { UpdateKingCharge(); return; }
        Transform player = playerTransform != null ? playerTransform : BaseEnemyAI.FindPlayer();

        // The comparison is inclusive, so health landing exactly on a threshold arms the attack.
        if (maxHealth > 0f && CurrentHealth / maxHealth <= armedBelow)
        {
            SpendHealthTrigger();
            attackArmed = true;
        }

        // A pending leap comes before an armed attack. BeginKingLeap clears the flag even when it
        // fails, so a blocked landing square drops the leap instead of retrying it every think.
        if (kingLeapArmed && BeginKingLeap(player)) return;

        // An armed attack waits here until the player is within range or the King is wedged.
        // armedBelow has already moved on, so further damage cannot stack a second arming.
        if (attackArmed && player != null && (WithinAttackRange(player) || WedgedTowardPlayer(player)))
        {
            attackArmed = false;
            BeginKingAttack(player);
            return;
        }

        // Wedged against the player with no free square: smash the ground instead.
        if (player != null && Time.time >= kingSmashArmedAt && WedgedTowardPlayer(player))
        {
            BeginKingSmash();
            return;
        }

        base.UpdateSettling(target);
    }

    /// <summary>A King step is heavier than an ordinary blocker step: it slams and splashes at the
    /// flop's end. A step that hits the player arms the leap.</summary>
    protected override bool DoLandingDamage()
    {
        bool hitPlayer = base.DoLandingDamage();
        // Charge flips skip the slam and splash, so hits taken during a charge never arm a leap.
        if (!kingCharging)
        {
            PlayKingStepSlam();
            // The splash is tried only when the base landing damage did not already hit, so the
            // player is not damaged twice by one step.
            if (!hitPlayer)
                hitPlayer = KingStepSplash();
            if (hitPlayer)
                kingLeapArmed = true;   // a hit arms the leap
        }
        return hitPlayer;
    }

    /// <summary>The King's step sound, shake and ground effect at its square.</summary>
    private void PlayKingStepSlam()
    {
        Vector3 p = transform.position; p.y = 0f;
        HitJuice.Shake(0.22f, 0.16f);
        SFXManager.Instance?.Play(SFXType.SlamHit, 0.55f);
        HitEffectManager.Instance?.SpawnHit(p, HitEffectType.GroundSlam, 1.6f);
    }

    /// <summary>The step's ground splash: a player within the splash reach (plus half the player's
    /// width) of the King takes a fraction of the attack damage. Returns true when the player was hit.</summary>
    private bool KingStepSplash()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float reach = edgeLength * (cfg != null ? Mathf.Max(0f, cfg.blockerKingStepSplashEdges) : 1.5f);
        // A reach of half an edge or less would not extend past the King's own body, so the splash
        // is skipped.
        if (reach <= edgeLength * 0.5f) return false;
        Transform player = playerTransform != null ? playerTransform : BaseEnemyAI.FindPlayer();
        if (player == null) return false;
        PlayerHealth ph = player.GetComponent<PlayerHealth>();
        if (ph == null || !ph.IsAlive()) return false;
        Vector3 d = player.position - transform.position; d.y = 0f;
        // With an edge of 2 and the default 1.5 edges, reach is 3, plus half the player's width.
        if (d.magnitude > reach + PlayerHalfWidth()) return false;          // outside the splash
        float frac = cfg != null ? Mathf.Clamp01(cfg.blockerKingStepSplashFraction) : 0.5f;
        ph.TakeDamage(GetAttackDamage() * frac);
        return true;
    }

    private bool WithinAttackRange(Transform player)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float range = edgeLength * (cfg != null ? Mathf.Max(0.5f, cfg.blockerKingAttackWithinEdges) : 1.5f);
        Vector3 d = player.position - transform.position;
        d.y = 0f;
        // Squared distances are compared so no square root is needed.
        return d.sqrMagnitude <= range * range;
    }

    /// <summary>True when the player is not overlapping the King and none of the squares toward
    /// the player along either axis is free.</summary>
    private bool WedgedTowardPlayer(Transform player)
    {
        Vector3 d = player.position - transform.position; d.y = 0f;
        if (d.sqrMagnitude < 0.0001f) return false;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        bool anyFree = false;
        // An axis is tested only when the player is more than half an edge away along it. anyFree
        // is true if any tested square toward the player is free.
        if (Mathf.Abs(d.x) > edgeLength * 0.5f) anyFree |= StepFree(new Vector3(Mathf.Sign(d.x), 0f, 0f), cfg);
        if (Mathf.Abs(d.z) > edgeLength * 0.5f) anyFree |= StepFree(new Vector3(0f, 0f, Mathf.Sign(d.z)), cfg);
        // The overlap test runs after the free-square checks, so an overlapping player always
        // returns false.
        if (Mathf.Abs(d.x) <= edgeLength * 0.5f && Mathf.Abs(d.z) <= edgeLength * 0.5f) return false; // overlapping
        // Wedged only when no square toward the player is free.
        return !anyFree;
    }

    private bool StepFree(Vector3 dir, GameBalanceConfig cfg)
    {
        Vector3 at = SquareAhead(dir);
        if (SquareBlocked(at, transform.position)) return false;
        return cfg == null || !cfg.IsOutsideArena(at);
    }

    /// <summary>Charge toward the player along the dominant axis for as many free squares as the
    /// config allows; with no free square ahead, smash instead.</summary>
    private void BeginKingAttack(Transform player)
    {
        Vector3 d = player.position - transform.position; d.y = 0f;
        // With the player directly on top, the King charges the way it faces.
        if (d.sqrMagnitude < 0.0001f) d = faceFacing;
        Vector3 axis = SnapToAxis(d);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int maxSteps = cfg != null ? Mathf.Max(1, cfg.blockerKingChargeSquares) : 4;
        int steps = 0;
        Vector3 nextSquare = transform.position;
        nextSquare.y = 0f;
        // The loop counts free squares until the first tree or arena edge. With maxSteps 4 and a
        // tree on the third square, steps is 2.
        for (int i = 0; i < maxSteps; i++)
        {
            nextSquare += axis * edgeLength;
            if (SquareInsideTree(nextSquare) || (cfg != null && cfg.IsOutsideArena(nextSquare))) break;
            steps++;
        }
        if (steps <= 0) { BeginKingSmash(); return; }   // nothing to rush: smash instead
        BeginKingCharge(axis, steps);
    }

    /// <summary>Spend every threshold the King has reached; the next act waits for the next one.</summary>
    private void SpendHealthTrigger()
    {
        if (maxHealth <= 0f)
            return;
        float health = CurrentHealth / maxHealth;
        // This spends every threshold passed since the last think, so a big hit arms only one
        // attack. With a step of 0.2 and armedBelow at 0.8, health dropping to 0.45 moves
        // armedBelow to 0.6 and then 0.4. At zero health the loop runs until armedBelow goes
        // negative.
        while (armedBelow >= health)
            armedBelow -= HealthStep();
    }

    // ---------------------------------------------------------------- charge

    private void BeginKingCharge(Vector3 dir, int steps)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        kingChargeDir = dir;
        kingCharging = true;
        kingChargePaid = false;
        kingStepsLeft = steps;
        kingTelegraphUntil = Time.time + (cfg != null ? Mathf.Max(0.05f, cfg.blockerKingChargeTelegraphSeconds) : 1f);
        runAxis = kingChargeDir;
        faceFacing = kingChargeDir;
        SetMood(FaceMood.Angry);
        ShowDodgeWarning();
        PaintKingLane();
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.7f, 0.7f);
        HitJuice.Shake(0.12f, 0.12f);
    }

    private void UpdateKingCharge()
    {
        // The settle timer keeps counting during the telegraph, so the first flip can start as
        // soon as the telegraph ends.
        settleTimer -= Time.deltaTime;
        if (Time.time < kingTelegraphUntil) return;        // the corridor is shown; the flip waits
        HideDodgeWarning();
        if (settleTimer > 0f) return;                      // mid-flop rotation

        // Lane damage is checked before each flip, while the King still stands on its current
        // square.
        KingLaneDamage();

        Vector3 ahead = SquareAhead(kingChargeDir);
        BlockerAI blocker = CubeOnSquare(ahead);           // squash the cube standing there
        if (blocker != null && blocker != this) BlockerAI.KingChargeKill(blocker);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        bool blocked = SquareInsideTree(ahead)
            || (cfg != null && cfg.IsOutsideArena(ahead));
        // kingStepsLeft is the number of flips still to roll. The charge ends on the check after
        // the last flip or when the square ahead is blocked.
        if (kingStepsLeft <= 0 || blocked)
        {
            // The impact effect plays only when a hazard stops the charge before its planned
            // length.
            if (blocked && kingStepsLeft > 0) PlayKingImpact(ahead);
            EndKingCharge();
            return;
        }
        kingStepsLeft--;
        BeginFlip(kingChargeDir, FlipSeconds());
    }

    /// <summary>Impact feedback where the charge stops short of a hazard: heavy slam + ground smash.</summary>
    private void PlayKingImpact(Vector3 contactSquare)
    {
        SFXManager.Instance?.Play(SFXType.SlamHit, 1f);
        HitJuice.Shake(0.4f, 0.3f);
        Vector3 p = contactSquare; p.y = edgeLength * 0.4f;
        HitEffectManager.Instance?.SpawnHit(p, HitEffectType.GroundSlam, 2.2f);
    }

    /// <summary>Rush damage, paid once per charge when the player stands in the side margin of the lane.</summary>
    private void KingLaneDamage()
    {
        if (kingChargePaid) return;
        Transform player = playerTransform != null ? playerTransform : BaseEnemyAI.FindPlayer();
        if (player == null) return;
        PlayerHealth ph = player.GetComponent<PlayerHealth>();
        if (ph == null || !ph.IsAlive()) return;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float reach = edgeLength * (cfg != null ? Mathf.Max(0.5f, cfg.blockerKingChargeReachSquares) : 2f);
        float margin = edgeLength * (cfg != null ? Mathf.Max(0f, cfg.blockerKingChargeSideMarginEdges) : 0.5f);
        float sideFraction = cfg != null ? Mathf.Clamp01(cfg.blockerKingChargeSideDamageFraction) : 0.5f;
        // Distances are measured from the King's front face, not its centre.
        Vector3 rel = player.position - (transform.position + kingChargeDir * (edgeLength * 0.5f));
        rel.y = 0f;
        float forwardDist = Vector3.Dot(rel, kingChargeDir);
        if (forwardDist < 0f || forwardDist > reach) return;                 // behind us / beyond the rush
        // This vector is perpendicular to the charge direction on the ground plane.
        float lateral = Mathf.Abs(Vector3.Dot(rel, new Vector3(kingChargeDir.z, 0f, -kingChargeDir.x)));
        float half = edgeLength * 0.5f;
        // Only the side margin is damaged. With an edge of 2 and a margin of 1 edge, a lateral
        // distance in (1, 3] pays out.
        if (lateral <= half || lateral > half + margin) return;              // in the lane itself or outside the margin
        kingChargePaid = true;
        ph.TakeDamage(GetAttackDamage() * sideFraction);
        ShockThePlayer();
    }

    private void EndKingCharge()
    {
        kingCharging = false;
        kingStepsLeft = 0;
        ClearKingLane();
        HideDodgeWarning();
        BeginKingDizzy();
    }

    // ---------------------------------------------------------------- leap

    private float LeapSeconds(KingLeapStep step)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        switch (step)
        {
            case KingLeapStep.Telegraph:
                return cfg != null ? Mathf.Max(0.1f, cfg.blockerKingLeapTelegraphSeconds) : 1.1f;
            case KingLeapStep.Rise:
                return cfg != null ? Mathf.Max(0.05f, cfg.blockerKingLeapRiseSeconds) : 0.45f;
            case KingLeapStep.Hang:
                return cfg != null ? Mathf.Max(0.05f, cfg.blockerKingLeapHangSeconds) : 0.7f;
            default:
                return cfg != null ? Mathf.Max(0.05f, cfg.blockerKingLeapFallSeconds) : 0.25f;
        }
    }

    private float LeapApex()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return edgeLength * (cfg != null ? Mathf.Max(0.2f, cfg.blockerKingLeapHeightEdges) : 1.2f);
    }

    private float LeapRadius()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return edgeLength * (cfg != null ? Mathf.Max(0.3f, cfg.blockerKingLeapRadiusEdges) : 1.2f);
    }

    /// <summary>Start the King's leap at the player's square, snapped to the lattice. Returns false
    /// when there is no player or the target square is blocked or outside the arena.</summary>
    private bool BeginKingLeap(Transform player)
    {
        kingLeapArmed = false;
        if (player == null) return false;
        Vector3 target = SnapToLattice(player.position, edgeLength);
        target.y = 0f;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (SquareInsideTree(target)) return false;
        if (cfg != null && cfg.IsOutsideArena(target)) return false;

        kingLeapFrom = transform.position;
        // Both ends of the leap sit at body-centre height above the floor, so the arc lifts from a
        // grounded pose.
        kingLeapFrom.y = FloorY + edgeLength * 0.5f;
        kingLeapTo = new Vector3(target.x, kingLeapFrom.y, target.z);
        Vector3 flight = kingLeapTo - kingLeapFrom; flight.y = 0f;
        if (flight.sqrMagnitude > 0.0001f) faceFacing = flight.normalized;

        kingLeapStep = KingLeapStep.Telegraph;
        kingLeapStepUntil = Time.time + LeapSeconds(KingLeapStep.Telegraph);
        SetMood(FaceMood.Angry);
        ShowDodgeWarning();
        PaintKingLeapCircle();
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.7f, 0.55f);
        HitJuice.Shake(0.12f, 0.12f);
        return true;
    }

    private void UpdateKingLeap()
    {
        settleTimer -= Time.deltaTime;
        float remaining = kingLeapStepUntil - Time.time;
        // p runs from 0 to 1 over the current step.
        float p = 1f - Mathf.Clamp01(remaining / LeapSeconds(kingLeapStep));
        switch (kingLeapStep)
        {
            case KingLeapStep.Telegraph:
                if (remaining <= 0f) StepKingLeap(KingLeapStep.Rise);
                break;
            case KingLeapStep.Rise:
                // The rise eases out. At p = 0.5 the lift is already 0.75 of the apex.
                PlaceKingLeapBody(kingLeapFrom, LeapApex() * (1f - (1f - p) * (1f - p)));
                if (remaining <= 0f) StepKingLeap(KingLeapStep.Hang);
                break;
            case KingLeapStep.Hang:
                // Drift across to the landing square at the apex.
                float drift = p * p * (3f - 2f * p);
                PlaceKingLeapBody(Vector3.Lerp(kingLeapFrom, kingLeapTo, drift), LeapApex());
                if (remaining <= 0f) StepKingLeap(KingLeapStep.Fall);
                break;
            case KingLeapStep.Fall:
                // The fall eases in. At p = 0.5 the King is still at 0.75 of the apex, then it
                // drops fast.
                PlaceKingLeapBody(kingLeapTo, LeapApex() * (1f - p * p));
                if (remaining <= 0f) LandKingLeap();
                break;
        }
    }

    private void StepKingLeap(KingLeapStep next)
    {
        kingLeapStep = next;
        kingLeapStepUntil = Time.time + LeapSeconds(next);
        // The warning stays up through the whole telegraph and is hidden at lift-off.
        if (next == KingLeapStep.Rise) HideDodgeWarning();   // lift-off ends the warning
    }

    /// <summary>Place the King on its arc: flat square position, lifted by `lift`.</summary>
    private void PlaceKingLeapBody(Vector3 flat, float lift)
    {
        transform.position = new Vector3(flat.x, flat.y + lift, flat.z);
    }

    /// <summary>The King comes down on the target square: slam, dust, shake, damage to the player
    /// and the cubes in the circle, then the same dizzy window a charge opens.</summary>
    private void LandKingLeap()
    {
        kingLeapStep = KingLeapStep.None;
        ClearKingLeapMarker();
        HideDodgeWarning();
        // The King snaps exactly onto the landing square, which removes any leftover lift from the
        // last frame.
        transform.position = kingLeapTo;
        Vector3 land = kingLeapTo; land.y = 0f;
        float radius = LeapRadius();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        SFXManager.Instance?.Play(SFXType.SlamHit, 1f);
        HitJuice.Shake(0.45f, 0.3f);
        Vector3 p = land; p.y = edgeLength * 0.3f;
        HitEffectManager.Instance?.SpawnHit(p, HitEffectType.GroundSlam, 2.5f);

        Transform player = playerTransform != null ? playerTransform : BaseEnemyAI.FindPlayer();
        if (player != null)
        {
            PlayerHealth ph = player.GetComponent<PlayerHealth>();
            Vector3 rel = player.position - land; rel.y = 0f;
            if (ph != null && ph.IsAlive() && rel.magnitude <= radius + PlayerHalfWidth())
            {
                float mult = cfg != null ? Mathf.Max(0f, cfg.blockerKingLeapDamageMult) : 1.25f;
                ph.TakeDamage(GetAttackDamage() * mult);
                ShockThePlayer();
            }
        }

        // Half a blocker's edge (default 2.2, so 1.1) is added, so cubes whose bodies touch the
        // circle are caught.
        float halfCubeEdge = (cfg != null ? Mathf.Max(0.5f, cfg.blockerCubeEdge) : 2.2f) * 0.5f;
        // Iterating backward keeps the remaining indices valid if entries leave the list during
        // the loop.
        for (int i = BlockerAI.LiveBlockers.Count - 1; i >= 0; i--)
        {
            BlockerAI other = BlockerAI.LiveBlockers[i];
            if (other == null || other == this || !other.IsAlive()) continue;
            Vector3 d = other.transform.position - land; d.y = 0f;
            if (d.magnitude <= radius + halfCubeEdge) BlockerAI.KingChargeKill(other);
        }

        BeginKingDizzy();
    }

    private void PaintKingLeapCircle()
    {
        ClearKingLeapMarker();
        Vector3 c = kingLeapTo; c.y = 0f;
        kingLeapMarker = MakeGroundCircle("BlockerKingLeapCircle", c, LeapRadius(), TelegraphColor);
        FlowInward(kingLeapMarker);
    }

    private void ClearKingLeapMarker()
    {
        if (kingLeapMarker != null) Destroy(kingLeapMarker);
        kingLeapMarker = null;
    }

    /// <summary>Abandon a leap in progress (on death).</summary>
    private void CancelKingLeap()
    {
        kingLeapStep = KingLeapStep.None;
        kingLeapArmed = false;
        ClearKingLeapMarker();
    }

    // ---------------------------------------------------------------- smash

    private float SmashRadius()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return edgeLength * (cfg != null ? Mathf.Max(0.75f, cfg.blockerKingSmashRadiusEdges) : 1.5f);
    }

    private void BeginKingSmash()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        kingSmashing = true;
        kingSmashAt = Time.time + (cfg != null ? Mathf.Max(0.2f, cfg.blockerKingSmashTelegraphSeconds) : 0.9f);
        ShowDodgeWarning();
        ClearKingSmashMarker();
        Vector3 c = transform.position; c.y = 0f;
        smashMarker = MakeGroundCircle("BlockerKingSmashCircle", c, SmashRadius(), TelegraphColor);
        FlowInward(smashMarker);
        SetMood(FaceMood.Angry);
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.7f, 0.6f);
        HitJuice.Shake(0.1f, 0.1f);
    }

    private void UpdateKingSmash()
    {
        settleTimer -= Time.deltaTime;
        if (Time.time < kingSmashAt) return;
        DetonateKingSmash();
    }

    private void DetonateKingSmash()
    {
        kingSmashing = false;
        HideDodgeWarning();
        // The smash centre is taken from the marker, so the blast lands where it was telegraphed.
        Vector3 c = smashMarker != null ? smashMarker.transform.position : transform.position;
        c.y = 0f;
        ClearKingSmashMarker();
        float radius = SmashRadius();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        SFXManager.Instance?.Play(SFXType.SlamHit, 1f);
        HitJuice.Shake(0.45f, 0.3f);
        Vector3 p = c; p.y = edgeLength * 0.3f;
        HitEffectManager.Instance?.SpawnHit(p, HitEffectType.GroundSlam, 2.5f);

        Transform player = playerTransform != null ? playerTransform : BaseEnemyAI.FindPlayer();
        if (player != null)
        {
            PlayerHealth ph = player.GetComponent<PlayerHealth>();
            Vector3 rel = player.position - c; rel.y = 0f;
            if (ph != null && ph.IsAlive() && rel.magnitude <= radius + PlayerHalfWidth())
            {
                float mult = cfg != null ? Mathf.Max(0f, cfg.blockerKingSmashDamageMult) : 1.25f;
                ph.TakeDamage(GetAttackDamage() * mult);
                ShockThePlayer();
            }
        }

        float halfCubeEdge = (cfg != null ? Mathf.Max(0.5f, cfg.blockerCubeEdge) : 2.2f) * 0.5f;
        for (int i = BlockerAI.LiveBlockers.Count - 1; i >= 0; i--)
        {
            BlockerAI other = BlockerAI.LiveBlockers[i];
            if (other == null || other == this || !other.IsAlive()) continue;
            Vector3 d = other.transform.position - c; d.y = 0f;
            if (d.magnitude <= radius + halfCubeEdge) BlockerAI.KingChargeKill(other);
        }

        BeginKingDizzy();
    }

    private void ClearKingSmashMarker()
    {
        if (smashMarker != null) Destroy(smashMarker);
        smashMarker = null;
    }

    // ---------------------------------------------------------------- dizzy / vulnerability

    private void BeginKingDizzy()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float window = DizzySeconds();
        kingDizzyUntil = Time.time + window;
        // A fresh smash arms only after the vulnerability window and a cooldown…
        kingSmashArmedAt = kingDizzyUntil + (cfg != null ? Mathf.Max(0f, cfg.blockerKingChargeCooldownSeconds) : 1.5f);
        // …and the boss is beatable for the window.
        incomingDamageMult = cfg != null ? Mathf.Max(1f, cfg.bossVulnerableDamageMult) : 1.5f;
        SetStatus(EnemyStatus.Vulnerable);
        // The end cue is scheduled to the same window length that gates the think.
        ScheduleVulnerableEndCue(window);
        SetMood(FaceMood.Hurt);
        SFXManager.Instance?.Play(SFXType.SlamHit, 0.7f);
    }

    /// <summary>Vulnerability window over: armour returns and the King settles again.</summary>
    private void WakeFromDizzy()
    {
        kingDizzyUntil = 0f;
        incomingDamageMult = NormalDamageFraction();
        SetStatus(EnemyStatus.Normal);
        RefreshVisualColor();
        SetMood(FaceMood.Set);
        // A fresh settle delay keeps the King from acting on the very frame it wakes.
        settleTimer = SettleSeconds();
    }

    // ---------------------------------------------------------------- markers

    private void PaintKingLane()
    {
        ClearKingLane();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float reach = edgeLength * (cfg != null ? Mathf.Max(0.5f, cfg.blockerKingChargeReachSquares) : 2f);
        float margin = edgeLength * (cfg != null ? Mathf.Max(0f, cfg.blockerKingChargeSideMarginEdges) : 0.5f);
        // The lane covers every planned step plus the rush reach. With an edge of 2, 3 steps and a
        // reach of 4, it is 10 long and its centre sits 6 ahead of the King's centre.
        float length = edgeLength * kingStepsLeft + reach;
        // The extra half edge starts the lane at the front face, matching the origin
        // KingLaneDamage uses.
        Vector3 c = transform.position + kingChargeDir * (length * 0.5f + edgeLength * 0.5f);
        c.y = 0f;
        // The lane is one cube wide along the charge path; the margin extends it on both sides.
        bool alongZ = Mathf.Abs(kingChargeDir.z) > 0.5f;
        float halfForward = length * 0.5f;
        float halfSide = edgeLength * 0.5f;
        // The wider margin marker is created first, so the lane marker sits inside it.
        marginMarker = MakeGroundRect("BlockerKingChargeMargin", c,
            alongZ ? halfSide + margin : halfForward, alongZ ? halfForward : halfSide + margin, TelegraphShoulderColor);
        laneMarker = MakeGroundRect("BlockerKingChargeLane", c,
            alongZ ? halfSide : halfForward, alongZ ? halfForward : halfSide, TelegraphColor);
        FlowAlong(marginMarker, kingChargeDir);
        FlowAlong(laneMarker, kingChargeDir);
    }

    private void ClearKingLane()
    {
        if (laneMarker != null) Destroy(laneMarker);
        if (marginMarker != null) Destroy(marginMarker);
        laneMarker = null; marginMarker = null;
    }

    // ---------------------------------------------------------------- cleanup

    protected override void Die()
    {
        // The act state is cleared before base.Die, so no lane strike, smash or leap follows
        // death.
        kingCharging = false;        // no lane strike after death
        kingSmashing = false;
        attackArmed = false;
        kingStepsLeft = 0;
        ClearKingLane();
        ClearKingSmashMarker();
        CancelKingLeap();
        base.Die();
    }

    protected override void OnDestroy()
    {
        // The markers are separate objects, so they are destroyed here in case the King is removed
        // without dying.
        ClearKingLane();
        ClearKingSmashMarker();
        ClearKingLeapMarker();
        base.OnDestroy();
    }
}
