/*
 * Runs a boss fight as one coroutine chain that starts the first time the component is enabled: an
 * intro puddle, then repeated rounds of patch lobs, a shake, a telegraphed leap-and-slam and a
 * crystal window, until the boss AI reports it dead. Ground hazards live in one list that Update
 * expires and uses to drain the tree every frame and burn the player in timed ticks. The phases
 * share the crystal, telegraph and hazard objects with Cleanup, which the loop calls when the boss
 * dies and OnDestroy calls again. While the phases run, the base AI is switched off through its
 * flags, and the phases hand its touch damage, incoming damage multiplier and status back and
 * forth. ShouldDeflectDamageFromPlayer and TryPlayShieldDeflectFeedback are read from outside, and
 * both depend on crystalLanded.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The SporeKing boss. On arrival it soaks the ground by the Great Tree in a spore puddle that
/// drains the tree and burns the player. Then it loops: lobs spore patches onto the player,
/// shakes, leaps onto the player's spot behind a red ground telegraph and slams down, and
/// finally tears a crystal out of its back. His body turns every hit away; only damage landed
/// while the player stands at that crystal reaches him, during the vulnerable window.
/// </summary>
public class SporeKingBehavior : MonoBehaviour
{
    /// <summary>
    /// These values apply only when GameBalanceConfig.Instance is null, since LoadConfig overwrites
    /// every one of them. A negative puddle lifetime is read by AddHazard as never expiring, so by
    /// default the puddle lasts until Cleanup.
    /// </summary>
    private float puddleDuration = -1f;
    private float puddleRadius = 4f;
    private float puddleDrainPctPerSec = 0.03f;
    private float telegraphDuration = 2f;
    private float shakeDuration = 0.8f;
    private float patchRadius = 3.5f;
    private float patchInterBeat = 1.5f;
    private int maxPatches = 3;
    private float slamRadius = 6f;
    private float slamDamageMult = 1.5f;
    private float slamHoverDuration = 1f;
    private float slamJumpHeight = 4f;
    private float vulnerableDuration = 2f;
    private float vulnerableDamageMult = 2f;
    private float crystalHitRadius = 2.5f;
    private float crystalEmergeSeconds = 0.7f;
    private float crystalBackDistanceEdges = 0.9f;
    private float crystalSize = 1.8f;
    private Color crystalColor = new Color(0.4f, 0.9f, 0.85f);
    private Color puddleColor = new Color(0.45f, 0f, 0.55f, 0.62f);
    private Color patchColor = new Color(0.45f, 0f, 0.55f, 0.62f);
    private float puddleSporeScale = 0.65f;
    private float drainTickSeconds = 0.5f;
    private float treeDrainPerSecond = 8f;

    /// <summary>
    /// Number of particles in every spore burst, shared by hazard spawns and the slam landing.
    /// </summary>
    private const int SporeBurstCount = 18;
    /// <summary>
    /// Fixed length of the fall from the apex, and also taken out of the telegraph time when the
    /// rise length is worked out.
    /// </summary>
    private const float SlamDropSeconds = 0.15f;
    private const float DeflectFeedbackGap = 0.15f;

    /// <summary>
    /// One ground disc, with the centre and radius used for overlap tests. A negative lifetime
    /// stores PositiveInfinity in expiresAt. isPuddle marks the intro puddle: only puddles drain
    /// the tree, and PatchPhase never clears them.
    /// </summary>
    private class Hazard
    {
        public GameObject go;
        public Vector3 center;
        public float radius;
        public float expiresAt;
        public bool isPuddle;
    }

    /// <summary>
    /// Holds the puddle and the current round of patches. UpdateHazards, PatchPhase and Cleanup all
    /// remove entries from it.
    /// </summary>
    private readonly List<Hazard> hazards = new List<Hazard>();

    private BaseEnemyAI bossAI;
    private SporekinAnimator animator;
    private Transform playerTransform;
    /// <summary>
    /// Read once when the fight starts and used as the floor height for the slam target and
    /// landing.
    /// </summary>
    private float groundY;
    private float drainTickTimer;
    /// <summary>
    /// Starts far in the past so the first deflect always passes the throttle check.
    /// </summary>
    private float lastDeflectFeedback = -999f;

    private GameObject slamTelegraph;
    private GameObject crystal;
    /// <summary>
    /// Stays false while the crystal is still flying out of the back. Hits are only let through
    /// once it is true, so the vulnerable window really begins at landing.
    /// </summary>
    private bool crystalLanded;
    /// <summary>
    /// Makes sure later re-enables never start a second BossLoop.
    /// </summary>
    private bool loopStarted;

    private void LoadConfig()
    {
        // With no config, the inline defaults above are kept.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return;
        puddleDuration = cfg.sporeKingPuddleDuration;
        puddleRadius = cfg.sporeKingPuddleRadius;
        puddleDrainPctPerSec = cfg.sporeKingPuddleDrainPctPerSec;
        telegraphDuration = cfg.sporeKingTelegraphDuration;
        shakeDuration = cfg.sporeKingShakeDuration;
        patchRadius = cfg.sporeKingPatchRadius;
        patchInterBeat = cfg.sporeKingPatchInterBeat;
        maxPatches = cfg.sporeKingMaxPatches;
        slamRadius = cfg.sporeKingSlamRadius;
        slamDamageMult = cfg.sporeKingSlamDamageMult;
        slamHoverDuration = cfg.sporeKingSlamHoverDuration;
        slamJumpHeight = cfg.sporeKingSlamJumpHeight;
        vulnerableDuration = cfg.sporeKingVulnerableDuration;
        vulnerableDamageMult = cfg.sporeKingVulnerableDamageMult;
        crystalHitRadius = cfg.sporeKingCrystalHitRadius;
        crystalEmergeSeconds = cfg.sporeKingCrystalEmergeSeconds;
        crystalBackDistanceEdges = cfg.sporeKingCrystalBackDistanceEdges;
        crystalSize = cfg.sporeKingCrystalSize;
        crystalColor = cfg.sporeKingCrystalColor;
        puddleColor = cfg.sporeKingPuddleColor;
        patchColor = cfg.sporeKingPatchColor;
        puddleSporeScale = cfg.sporeKingPuddleSporeScale;
        // Drain lands in ticks one player i-frame apart; a hit any sooner would be swallowed.
        drainTickSeconds = Mathf.Max(0.05f, cfg.playerIFrameDuration);
        treeDrainPerSecond = cfg.bossTreeDrainPerSecond;
    }

    private void Awake()
    {
        bossAI = GetComponent<BaseEnemyAI>();
        animator = GetComponent<SporekinAnimator>();
        // The animator may be on a child. The true argument also finds it on inactive children.
        if (animator == null) animator = GetComponentInChildren<SporekinAnimator>(true);
    }

    // WaveManager keeps this component disabled until the portal arrival ends; the fight starts
    // the first time it is switched on.
    private void OnEnable()
    {
        if (loopStarted) return;
        loopStarted = true;
        LoadConfig();
        playerTransform = PlayerLocator.Get();
        groundY = transform.position.y;
        StartCoroutine(BossLoop());
    }

    private void OnDestroy()
    {
        Cleanup();
    }

    private bool IsAlive()
    {
        return bossAI != null && bossAI.IsAlive();
    }

    private void Update()
    {
        // Once the boss is dead, hazards stop expiring and damaging. BossLoop's Cleanup then
        // removes them.
        if (!IsAlive()) return;
        UpdateHazards();
    }

    // ── Damage routing (called by SporekinAI) ──

    /// <summary>True unless the crystal is out and the player is standing at it.</summary>
    public bool ShouldDeflectDamageFromPlayer()
    {
        if (!crystalLanded || crystal == null) return true;
        if (playerTransform == null) playerTransform = PlayerLocator.Get();
        if (playerTransform == null) return true;
        // The test is horizontal only, and squared distances are compared to avoid a square root.
        // For example, with a radius of 2.5 the limit is 6.25, so a player 2 units away (4) is let
        // through, and one 3 units away (9) is deflected.
        Vector3 d = playerTransform.position - crystal.transform.position;
        d.y = 0f;
        return d.sqrMagnitude > crystalHitRadius * crystalHitRadius;
    }

    /// <summary>
    /// The body's own "turned away" cue, throttled so a stream of hits reads as one ring. While
    /// the crystal is out it flares too, pointing the player at where hits do land.
    /// </summary>
    public bool TryPlayShieldDeflectFeedback()
    {
        // Returns false only when this component is inactive. Within the gap it still returns
        // true, so the hit counts as deflected even though no effect plays.
        if (!isActiveAndEnabled) return false;
        if (Time.time < lastDeflectFeedback + DeflectFeedbackGap) return true;
        lastDeflectFeedback = Time.time;

        if (HitEffectManager.Instance != null)
        {
            // The ring scales with the body but never drops below 1. For example, a local scale of
            // 3 gives 3.6.
            float size = Mathf.Max(1f, transform.localScale.x * 1.2f);
            HitEffectManager.Instance.SpawnHit(bossAI != null ? bossAI.GetHitEffectSurfacePosition() : transform.position, HitEffectType.Magic, size);
        }
        SFXManager.Instance?.PlayPitched(SFXType.StoneHit, 0.35f, 1.4f);

        if (crystal != null && crystalLanded)
        {
            Renderer r = crystal.GetComponentInChildren<Renderer>();
            // The crystal's emission jumps to three times its colour as a flare. VulnerablePhase
            // resets its own glow on the next frame.
            if (r != null) MaterialHelper.SetBaseAndEmission(r, crystalColor, crystalColor * 3f);
        }
        return true;
    }

    // ── Main loop ──

    private IEnumerator BossLoop()
    {
        if (bossAI != null)
        {
            // Stops the base AI moving the body while this script drives position and rotation,
            // until Cleanup releases it.
            bossAI.aiSuppressedByExternal = true;
            bossAI.SetStatus(BaseEnemyAI.EnemyStatus.Normal);
        }

        yield return StartCoroutine(IntroPhase());

        // The loop only ends when the boss is dead. Checks between phases skip the rest of the
        // cycle as soon as the boss dies.
        while (IsAlive())
        {
            yield return StartCoroutine(PatchPhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(ShakePhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(SlamPhase());
            if (!IsAlive()) break;

            yield return StartCoroutine(VulnerablePhase());
        }

        Cleanup();
    }

    private IEnumerator IntroPhase()
    {
        if (bossAI != null) bossAI.ReportExternalMovement(false);
        FacePoint(TreePosition());
        HitJuice.Shake(0.2f, 0.2f);
        yield return WaitCache.Half;

        // The puddle is laid against the trunk on the boss's side, so it covers the bark.
        Vector3 tree = TreePosition();
        Vector3 toBoss = transform.position - tree;
        toBoss.y = 0f;
        // If the boss sits on the trunk there is no direction, so a fixed one is used instead of
        // normalizing a zero vector.
        if (toBoss.sqrMagnitude < 0.01f) toBoss = Vector3.back;
        float bark = TreeHealth.Instance != null ? TreeHealth.Instance.BarkRadius : 0f;
        // The centre is half a radius past the bark. For example, with bark 1.5 and radius 4 the
        // centre is 3.5 out, so the disc reaches 0.5 past the trunk's centre and covers it.
        Vector3 center = tree + toBoss.normalized * (bark + puddleRadius * 0.5f);
        AddHazard(center, puddleRadius, puddleDuration, puddleColor, true);
        yield return WaitCache.Half;
    }

    private IEnumerator PatchPhase()
    {
        // A new round of patches replaces the last one.
        for (int i = hazards.Count - 1; i >= 0; i--)
        {
            // Walking backwards lets RemoveAt run without skipping entries. The puddle is kept.
            if (hazards[i].isPuddle) continue;
            if (hazards[i].go != null) Destroy(hazards[i].go);
            hazards.RemoveAt(i);
        }

        for (int i = 0; i < maxPatches && IsAlive(); i++)
        {
            if (playerTransform == null) playerTransform = PlayerLocator.Get();
            // The target is fixed before the crouch, so a player who moves during the windup
            // avoids that patch. With no player, the patch lands 4 units ahead.
            Vector3 target = playerTransform != null ? playerTransform.position : transform.position + transform.forward * 4f;
            FacePoint(target);

            // A short crouch before each lob.
            float windup = 0f;
            // The 0.25 s crouch is fixed and is not taken from the config.
            while (windup < 0.25f && IsAlive())
            {
                windup += Time.deltaTime;
                if (animator != null) animator.SetWindupPose(Mathf.Clamp01(windup / 0.25f));
                yield return null;
            }
            if (animator != null)
            {
                animator.SetWindupPose(0f);
                animator.PlayLandingSquash();
            }
            if (!IsAlive()) yield break;

            // A lifetime of -1 means patches never time out. They stay until the next PatchPhase
            // or Cleanup removes them.
            AddHazard(target, patchRadius, -1f, patchColor, false);
            SFXManager.Instance?.Play(SFXType.SlimeHop, 0.5f);

            float wait = 0f;
            while (wait < patchInterBeat && IsAlive())
            {
                wait += Time.deltaTime;
                yield return null;
            }
        }
    }

    private IEnumerator ShakePhase()
    {
        // The jitter is always applied around this saved spot, and the boss is put back there
        // afterwards, so the shake cannot move the boss.
        Vector3 home = transform.position;
        float elapsed = 0f;
        while (elapsed < shakeDuration && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / shakeDuration);
            // The tremor builds as the leap nears.
            float amp = Mathf.Lerp(0.03f, 0.14f, t) * transform.localScale.x;
            transform.position = home + new Vector3(Random.Range(-amp, amp), 0f, Random.Range(-amp, amp));
            if (animator != null)
            {
                animator.SetWindupPose(t);
                animator.SetBossHeadTilt(-20f * t);
            }
            yield return null;
        }
        transform.position = home;
        if (animator != null) animator.SetBossHeadTilt(0f);
    }

    private IEnumerator SlamPhase()
    {
        if (playerTransform == null) playerTransform = PlayerLocator.Get();
        Vector3 start = transform.position;
        // The landing spot is locked here, so the telegraph shows where the slam will actually
        // hit.
        Vector3 target = playerTransform != null ? playerTransform.position : start + transform.forward * 5f;
        target.y = groundY;
        FacePoint(target);

        slamTelegraph = MakeDisc("SporeKingSlamTelegraph", target, slamRadius, new Color(1f, 0.1f, 0.1f, 0.3f));
        Renderer telegraphRend = slamTelegraph != null ? slamTelegraph.GetComponent<Renderer>() : null;

        // The telegraph is up for the whole leap: the rise takes what the hover leaves of it.
        float riseSeconds = Mathf.Max(0.3f, telegraphDuration - slamHoverDuration - SlamDropSeconds);
        Vector3 apex = new Vector3(target.x, groundY + slamJumpHeight, target.z);
        if (animator != null) animator.SetWindupPose(0f);
        // Touch damage stays off through the landing and the whole VulnerablePhase, which turns it
        // back on at its end. If the boss dies first, Cleanup does it.
        if (bossAI != null) bossAI.touchDamageDisabled = true;
        SFXManager.Instance?.Play(SFXType.SlimeHop, 0.8f);

        float elapsed = 0f;
        float telegraphTotal = riseSeconds + slamHoverDuration;
        while (elapsed < riseSeconds && IsAlive())
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / riseSeconds);
            // The horizontal path uses SmoothStep while the height follows a quarter sine, so the
            // boss rises quickly and then eases into the apex above the target.
            float eased = Mathf.SmoothStep(0f, 1f, t);
            Vector3 pos = Vector3.Lerp(start, apex, eased);
            pos.y = Mathf.Lerp(start.y, apex.y, Mathf.Sin(t * Mathf.PI * 0.5f));
            transform.position = pos;
            if (animator != null) animator.SetJumpPose(t, Mathf.Sin(t * Mathf.PI * 0.5f), 0f);
            // The telegraph's pulse is timed over rise plus hover. It does not pulse during the
            // short drop.
            PulseTelegraph(telegraphRend, elapsed, telegraphTotal);
            yield return null;
        }

        float hover = 0f;
        while (hover < slamHoverDuration && IsAlive())
        {
            hover += Time.deltaTime;
            transform.position = apex;
            PulseTelegraph(telegraphRend, riseSeconds + hover, telegraphTotal);
            yield return null;
        }

        Vector3 landing = new Vector3(apex.x, groundY, apex.z);
        float drop = 0f;
        while (drop < SlamDropSeconds && IsAlive())
        {
            drop += Time.deltaTime;
            float t = Mathf.Clamp01(drop / SlamDropSeconds);
            // The t*t curve speeds up the fall into the ground.
            transform.position = Vector3.Lerp(apex, landing, t * t);
            yield return null;
        }
        transform.position = landing;
        DestroySlamTelegraph();
        if (animator != null)
        {
            animator.SetJumpPose(0f, 0f, 0f);
            animator.PlayLandingSquash();
        }
        if (!IsAlive()) yield break;

        SFXManager.Instance?.Play(SFXType.SlamHit, 0.8f);
        HitEffectManager.Instance?.SpawnGroundSlam(new Vector3(landing.x, 0f, landing.z), slamRadius * 0.3f);
        HitJuice.Shake(0.35f, 0.25f);
        SporekinAnimator.SpawnSporeBurstAt(new Vector3(landing.x, 0.5f, landing.z), puddleSporeScale, SporeBurstCount);

        if (playerTransform != null)
        {
            Vector3 d = playerTransform.position - landing;
            d.y = 0f;
            // The hit is horizontal only, with the slam radius as the edge. Without a boss AI, a
            // flat 30 damage is used.
            if (d.magnitude <= slamRadius)
            {
                PlayerHealth ph = playerTransform.GetComponent<PlayerHealth>();
                if (ph != null && ph.IsAlive())
                {
                    float dmg = bossAI != null ? bossAI.GetAttackDamage() * slamDamageMult : 30f;
                    ph.TakeDamage(dmg, transform);
                }
            }
        }
        yield return WaitCache.Half;
    }

    private IEnumerator VulnerablePhase()
    {
        if (bossAI != null)
        {
            bossAI.touchDamageDisabled = true;
            // Hits are multiplied only when they are let through, which
            // ShouldDeflectDamageFromPlayer allows only once the crystal has landed and the player
            // is at it.
            bossAI.incomingDamageMult = vulnerableDamageMult;
            bossAI.SetStatus(BaseEnemyAI.EnemyStatus.Vulnerable);
            // The cue is timed for the crystal's flight plus the window, because this method waits
            // for EmergeCrystal before counting vulnerableDuration.
            bossAI.ScheduleVulnerableEndCue(crystalEmergeSeconds + vulnerableDuration);
        }

        yield return StartCoroutine(EmergeCrystal());

        float elapsed = 0f;
        while (elapsed < vulnerableDuration && IsAlive())
        {
            elapsed += Time.deltaTime;
            if (crystal != null)
            {
                crystal.transform.Rotate(Vector3.up, 90f * Time.deltaTime, Space.World);
                Renderer r = crystal.GetComponentInChildren<Renderer>();
                // The emission swings between 1.2 and 2.0 times the colour, taking 0.4 s each way.
                float glow = 1.2f + Mathf.PingPong(elapsed * 2f, 0.8f);
                if (r != null) MaterialHelper.SetBaseAndEmission(r, crystalColor, crystalColor * glow);
            }
            yield return null;
        }

        DestroyCrystal();
        if (animator != null) animator.SetBossHeadTilt(0f);
        if (bossAI != null)
        {
            bossAI.incomingDamageMult = 1f;
            bossAI.SetStatus(BaseEnemyAI.EnemyStatus.Normal);
            bossAI.touchDamageDisabled = false;
        }
    }

    private IEnumerator EmergeCrystal()
    {
        Vector3 back = -transform.forward;
        back.y = 0f;
        // A back direction that is almost vertical is replaced by a fixed one so that normalizing
        // stays defined.
        back = back.sqrMagnitude > 0.0001f ? back.normalized : Vector3.back;
        float edge = BodyEdge();
        Vector3 from = transform.position + Vector3.up * edge * 0.9f;
        // The landing spot is behind the body by half an edge plus crystalBackDistanceEdges edges.
        // For example, with edge 2 and 0.9 it is 2.8 units back.
        Vector3 to = transform.position + back * (edge * 0.5f + crystalBackDistanceEdges * edge);
        // Stood on the ground, not at the height of his (scaled) pivot.
        to.y = crystalSize * 0.5f;

        crystal = new GameObject("SporeKingCrystal");
        crystal.AddComponent<CombatCleanupTag>();
        GameObject body = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        body.name = "CrystalBody";
        Collider col = body.GetComponent<Collider>();
        // The cube's collider is removed. The crystal hit test in ShouldDeflectDamageFromPlayer
        // uses distance only.
        if (col != null) Destroy(col);
        body.transform.SetParent(crystal.transform, false);
        // A cube stood on its corner reads as a cut gem; stretched upright it reads as a shard.
        body.transform.localRotation = Quaternion.Euler(45f, 0f, 45f);
        body.transform.localScale = new Vector3(0.55f, 1f, 0.55f) * (crystalSize * 0.6f);
        Renderer r = body.GetComponent<Renderer>();
        if (r != null)
        {
            Material solid = MaterialHelper.SharedSolidMaterial();
            if (solid != null) r.sharedMaterial = solid;
            MaterialHelper.SetBaseAndEmission(r, crystalColor, crystalColor * 1.5f);
        }
        crystal.transform.position = from;
        // Cleared again so that no hit counts while the crystal is in flight.
        crystalLanded = false;

        SFXManager.Instance?.Play(SFXType.CrystalCoreConvert, 0.7f);
        float elapsed = 0f;
        float arcHeight = edge * 1.2f;
        while (elapsed < crystalEmergeSeconds && IsAlive() && crystal != null)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, crystalEmergeSeconds));
            Vector3 p = Vector3.Lerp(from, to, t);
            // The sine gives a hop whose highest point, edge*1.2 above the straight line, is
            // reached halfway through the flight.
            p.y += Mathf.Sin(t * Mathf.PI) * arcHeight;
            crystal.transform.position = p;
            crystal.transform.Rotate(Vector3.up, 540f * Time.deltaTime, Space.World);
            // He bows forward as it tears out of his back.
            if (animator != null) animator.SetBossHeadTilt(25f * Mathf.Sin(t * Mathf.PI));
            yield return null;
        }
        // If the crystal was removed while in flight, the method stops without marking it landed.
        if (crystal == null) yield break;
        crystal.transform.position = to;
        crystalLanded = true;
        HitEffectManager.Instance?.SpawnHit(to, HitEffectType.Magic, crystalSize);
    }

    // ── Hazards ──

    private void AddHazard(Vector3 center, float radius, float lifetime, Color color, bool isPuddle)
    {
        // Hazard centres are flattened so that overlap tests and the disc position do not depend
        // on the height of the target.
        center.y = 0f;
        GameObject disc = MakeDisc(isPuddle ? "SporeKingPuddle" : "SporeKingPatch", center, radius, color);
        hazards.Add(new Hazard
        {
            go = disc,
            center = center,
            radius = radius,
            expiresAt = lifetime < 0f ? float.PositiveInfinity : Time.time + lifetime,
            isPuddle = isPuddle,
        });
        SporekinAnimator.SpawnSporeBurstAt(center + Vector3.up * 0.4f, puddleSporeScale, SporeBurstCount);
    }

    private void UpdateHazards()
    {
        for (int i = hazards.Count - 1; i >= 0; i--)
        {
            // Expired entries go first, walking backwards so removal does not skip any. Entries
            // with an infinite expiry never pass this check.
            if (Time.time < hazards[i].expiresAt) continue;
            if (hazards[i].go != null) Destroy(hazards[i].go);
            hazards.RemoveAt(i);
        }
        if (hazards.Count == 0) return;

        TreeHealth tree = TreeHealth.Instance;
        if (tree != null && tree.IsAlive())
        {
            for (int i = 0; i < hazards.Count; i++)
            {
                if (!hazards[i].isPuddle) continue;
                Vector3 d = tree.transform.position - hazards[i].center;
                d.y = 0f;
                // The drain counts the bark radius, so a puddle touching the trunk's edge drains
                // it. Each overlapping puddle drains on its own, per frame.
                if (d.magnitude <= hazards[i].radius + tree.BarkRadius)
                    tree.DrainHealth(treeDrainPerSecond * Time.deltaTime);
            }
        }

        // The timer only runs while at least one hazard exists, because of the return above.
        drainTickTimer += Time.deltaTime;
        if (drainTickTimer < drainTickSeconds) return;
        // The whole elapsed interval is charged at once, so the damage rate stays the same even if
        // frames overshoot the tick.
        float tick = drainTickTimer;
        drainTickTimer = 0f;

        if (playerTransform == null) playerTransform = PlayerLocator.Get();
        if (playerTransform == null) return;
        PlayerHealth ph = playerTransform.GetComponent<PlayerHealth>();
        if (ph == null || !ph.IsAlive()) return;

        // Each hazard the player stands in burns its own share.
        int overlapping = 0;
        for (int i = 0; i < hazards.Count; i++)
        {
            Vector3 d = playerTransform.position - hazards[i].center;
            d.y = 0f;
            if (d.sqrMagnitude <= hazards[i].radius * hazards[i].radius) overlapping++;
        }
        if (overlapping == 0) return;
        // For example, with 200 max health, 0.03 per second, a 0.5 s tick and two overlapping
        // hazards, the damage is 6. No source transform is passed, unlike the slam.
        ph.TakeDamage(ph.GetMaxHealth() * puddleDrainPctPerSec * tick * overlapping);
    }

    private static GameObject MakeDisc(string discName, Vector3 center, float radius, Color color)
    {
        GameObject disc = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
        disc.name = discName;
        disc.AddComponent<CombatCleanupTag>();
        Collider col = disc.GetComponent<Collider>();
        if (col != null) Destroy(col);
        // The disc sits slightly above the floor at a fixed height and ignores the centre's own y.
        disc.transform.position = new Vector3(center.x, 0.07f, center.z);
        // It is scaled flat, with its width set from twice the radius.
        disc.transform.localScale = new Vector3(radius * 2f, 0.02f, radius * 2f);
        Renderer r = disc.GetComponent<Renderer>();
        if (r != null)
        {
            Material onTop = MaterialHelper.SharedTelegraphOnTopMaterial();
            if (onTop != null) r.sharedMaterial = onTop;
            MaterialHelper.SetBaseColor(r, color);
        }
        return disc;
    }

    private static void PulseTelegraph(Renderer r, float elapsed, float total)
    {
        if (r == null) return;
        // The flashing quickens over the last second before impact.
        float rate = Mathf.Lerp(4f, 12f, Mathf.Clamp01(elapsed - (total - 1f)));
        // The alpha pulses between 0.2 and 0.4.
        float alpha = 0.2f + Mathf.PingPong(elapsed * rate, 0.2f);
        MaterialHelper.SetBaseColor(r, new Color(1f, 0.1f, 0.1f, alpha));
    }

    // ── Helpers ──

    private float BodyEdge()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        float scale = Mathf.Abs(transform.lossyScale.x);
        // This is the capsule's world diameter. For example, radius 0.5 at scale 2 gives 2.
        // Without a capsule, the scale is used, with 0.5 as the smallest value.
        return capsule != null ? capsule.radius * 2f * scale : Mathf.Max(0.5f, scale);
    }

    private void FacePoint(Vector3 point)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        // Points that are almost on top of the boss are ignored, so LookRotation never gets a zero
        // vector.
        if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d.normalized);
    }

    private static Vector3 TreePosition()
    {
        // Falls back to the world origin when there is no tree.
        return TreeHealth.Instance != null ? TreeHealth.Instance.transform.position : Vector3.zero;
    }

    private void DestroySlamTelegraph()
    {
        if (slamTelegraph != null) Destroy(slamTelegraph);
        slamTelegraph = null;
    }

    private void DestroyCrystal()
    {
        crystalLanded = false;
        if (crystal != null) Destroy(crystal);
        crystal = null;
    }

    /// <summary>Hands the body back and removes everything the fight put in the world. Safe to
    /// run twice (loop end, then OnDestroy).</summary>
    private void Cleanup()
    {
        // Only the three flags are reset here. The status last set by a phase is left as it is.
        if (bossAI != null)
        {
            bossAI.aiSuppressedByExternal = false;
            bossAI.touchDamageDisabled = false;
            bossAI.incomingDamageMult = 1f;
        }
        DestroySlamTelegraph();
        DestroyCrystal();
        for (int i = 0; i < hazards.Count; i++)
        {
            if (hazards[i].go != null) Destroy(hazards[i].go);
        }
        hazards.Clear();
    }
}
