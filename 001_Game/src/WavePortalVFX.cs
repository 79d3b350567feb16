using System.Collections;
using System.Collections.Generic;
using Game.Shell.Backend;
using UnityEngine;

/// <summary>
/// Portal VFX shell: keeps the voxel magic portal visuals and drives the rainbow droplets.
///
/// The droplets are INWARD-ONLY: the emission shape is a full "Circle" ring sitting ON the portal
/// edge (the magic rim), every droplet is born there and then travels radially toward the portal
/// CENTER (outward motion is disabled entirely). Droplets shrink with their distance to the center
/// and are culled shortly before they reach the exact middle.
/// The inward travel is done manually in LateUpdate (particle positions pulled toward the center,
/// radius-derived size), because a radial "Circle" shape only emits on the rim surface.
/// </summary>
public sealed class WavePortalVFX : MonoBehaviour
{
    private static readonly Color DarkViolet = new Color(0.30f, 0.008f, 0.38f, 1f);
    private static readonly Color DarkBlue = new Color(0.008f, 0.04f, 0.26f, 1f);
    private static readonly Color DarkRed = new Color(0.32f, 0.006f, 0.025f, 1f);
    /// <summary>Inner radius where wisps are culled (no particles reach or stay at the dead center).</summary>
    private const float CenterFadeRadius = 0.05f;
    /// <summary>Extra forward container speed (m/s) so particles visibly stay inside the portal depth.</summary>
    private const float DepthContainmentSpeed = 5f;
    private const float MaximumMotionDelta = 0.05f;
    /// <summary>Cylinder mesh has radius 0.5; scale 2*R matches the magic SphericalPortal sphere (same as the boss "RingOfFire").</summary>
    private const float RimLocalRadius = 1f;
    /// <summary>Camera sits behind the sphere (45° from up-facing) so the XY circle reads as a tall oval.</summary>
    private const float PortalOvalAspectY = 1.6f;
    /// <summary>
    /// Constant spin (radians/second) applied when the magic SphericalPortal is reused.
    /// Positive pushes the vortex clockwise (seen from the camera), so the faces swirl inward.
    /// </summary>
    private const float VortexSpinRadiansPerSecond = 0f;
    private static readonly int SpinAngleId = Shader.PropertyToID("_SpinAngle");
    private static readonly int EdgeSoftId = Shader.PropertyToID("_EdgeSoft");
    private static readonly int DissolveAmountId = Shader.PropertyToID("_DissolveAmount");
    private static readonly int DissolveNoiseScaleId = Shader.PropertyToID("_DissolveNoiseScale");
    private static readonly int DissolveEdgeWidthId = Shader.PropertyToID("_DissolveEdgeWidth");
    private static readonly int DissolveEdgeColorId = Shader.PropertyToID("_DissolveEdgeColor");
    private static readonly int DissolveEdgeIntensityId = Shader.PropertyToID("_DissolveEdgeIntensity");
    /// <summary>Hard floor so the inward pull is never below this. Fast levels bump the actual speed above this floor.</summary>
    private const float MinInwardSpeed = 0.45f;
    /// <summary>Start size of the stationary rim dots.</summary>
    private const float RimCylinderSize = 0.235f;
    private const string SpiralShaderResource = "Shaders/PortalSpiral";
    private Transform visualRoot;
    private Material vortexMaterial;
    private Mesh vortexMesh;
    private Texture2D vortexTexture;
    private float spinAngle;
    private Vector3 normalScale;
    private Vector3 baseLocalPosition;
    private float normalRadius;
    private float inwardSpeed;
    private readonly List<ParticleEmitterState> particleStates = new List<ParticleEmitterState>(4);
    /// <summary>
    /// True once the circle begins destabilizing at wave start — the inward pull slows down and the
    /// droplets turn dark.
    /// </summary>
    private bool destabilized;
    private bool finalImploding;
    /// <summary>Rim dot cloud (the big colored circle around the edge).</summary>
    private ParticleSystem rimSystem;
    /// <summary>Active dissolve-in coroutine (null when not dissolving).</summary>
    private Coroutine dissolveInCo;
    // Boss-summon vibration.
    private float vibration01;
    private float vibrationPhase;
    private bool wasVibrating;
    private BoxCollider hitBox;

    public Vector3 FacingDirection { get; private set; } = Vector3.forward;

    /// <summary>World position of the portal's visual center (feet of the magic sphere).</summary>
    public Vector3 VisualCenter => visualRoot != null ? visualRoot.position : transform.position;

    public void Initialize(GameObject visual, Vector3 facingDirection, float radius, float bubbleInwardSpeed, float bubbleOrbitalSpeed)
    {
        if (visual == null)
        {
            return;
        }

        visualRoot = visual.transform;
        visualRoot.SetParent(transform, false);

        // The magic pack wires a MagicRotation on the sphere. Turn MagicRotation off
        // so only the vortex stays.
        MonoBehaviour[] packBehaviours = visualRoot.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < packBehaviours.Length; i++)
        {
            MonoBehaviour b = packBehaviours[i];
            // Matching by type name means the pack's script assembly is not referenced. Renaming
            // that type would silently leave its rotation enabled.
            if (b != null && b.GetType().Name == "MagicRotation")
            {
                b.enabled = false;
            }
        }

        // The facing direction is flattened to the ground plane so the portal always stands
        // upright. Near-zero input, such as a straight up or down vector, falls back to world
        // forward.
        facingDirection.y = 0f;
        if (facingDirection.sqrMagnitude < 0.001f)
        {
            facingDirection = Vector3.forward;
        }

        FacingDirection = facingDirection.normalized;
        // The radius floor of 0.1 keeps the scale, the hit box, and the lift away from zero or
        // negative values.
        normalRadius = Mathf.Max(0.1f, radius);

        // Keep width on the spawn line for the tween; height follows a taller oval.
        normalScale = new Vector3(normalRadius, normalRadius * PortalOvalAspectY, normalRadius);
        inwardSpeed = Mathf.Max(MinInwardSpeed, bubbleInwardSpeed);

        // Sides: slight yaw so the oval does not read as a flat ellipse to the left and right.
        Vector3 portalFront = FacingDirection;
        // When |z| is below 0.35 the facing is mostly east or west. A 15 degree yaw toward the
        // sign of x turns the oval slightly toward the camera. When x is 0, Sign returns 1.
        if (Mathf.Abs(FacingDirection.z) < 0.35f)
        {
            const float eastWestSouthYawDegrees = 15f;
            float yaw = Mathf.Sign(FacingDirection.x) * eastWestSouthYawDegrees;
            portalFront = Quaternion.Euler(0f, yaw, 0f) * FacingDirection;
        }

        visualRoot.localRotation = Quaternion.LookRotation(portalFront, Vector3.up);

        // This must run before the emitters are collected and before the vortex plane is created,
        // because it sets baseLocalPosition and creates the hit box that later steps rely on.
        ApplyVisualScale(normalScale);

        // Collect emitters. Two kinds:
        //   - the particle stars (WaterSplash/WaterCenter/WaterBase) — colored inward droplets
        //   - the rim dots (WaveCircles) — the big colored rim circle around the edge; stationary.
        // FlatColor is permanently hidden.
        particleStates.Clear();
        ParticleSystem[] allPs = visualRoot.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < allPs.Length; i++)
        {
            ParticleSystem ps = allPs[i];

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            // Unscaled time and local space keep droplets in step with the manual LateUpdate pull
            // and with the portal as it scales and shakes.
            main.useUnscaledTime = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.simulationSpeed = 1f;

            ParticleSystem.NoiseModule noise = ps.noise;
            // Noise would add motion that the manual pull does not control, so it is turned off.
            noise.enabled = false;

            string psName = ps.name;
            if (psName == "FlatColor")
            {
                ps.Clear(true);
                ParticleSystem.EmissionModule flat = ps.emission;
                flat.enabled = false;
                ps.gameObject.SetActive(false);
            }
            else if (psName == "WaveCircles")
            {
                FreezeRim(ps);
            }
            else
            {
                // WaterSplash droplets are bigger than the others.
                float targetEdgeSize = psName == "WaterSplash" ? 0.7f : 0.34f;
                ConfigureRainbowInward(ps);

                particleStates.Add(new ParticleEmitterState
                {
                    system = ps,
                    particles = new ParticleSystem.Particle[Mathf.Max(1, ps.main.maxParticles)],
                    edgeSize = targetEdgeSize
                });

                ps.Clear(true);
                ps.Play(true);
            }
        }

        // The plane must exist before BeginDissolveIn, which returns early without a
        // vortexMaterial. If the shader fails to load, the droplets keep emitting and the rim is
        // never re-emitted by the dissolve.
        CreateVortexPlane();
        BeginDissolveIn();
    }

    /// <summary>
    /// The rim dots ("WaveCircles") become a STATIC ring once: no lifetime, no size-over-lifetime
    /// change, no continuous emission — emitted a single time.
    /// </summary>
    private void FreezeRim(ParticleSystem ps)
    {
        rimSystem = ps;

        ParticleSystem.MainModule main = ps.main;
        // A lifetime of 100000 s is roughly 28 hours, so the single rim particle outlives any
        // session.
        main.startLifetime = 100000f;          // effectively immortal; never expires
        main.startSize = RimCylinderSize;
        main.startRotation = 0f;

        ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
        sol.enabled = false;

        ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
        rol.enabled = false;

        ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
        vol.enabled = false;

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = false;

        ParticleSystem.EmissionModule em = ps.emission;
        em.enabled = false;

        // Emit exactly once.
        ps.Clear(true);
        ps.Play(true);
        // With emission disabled, this single Emit is the only rim particle. BeginDissolveIn
        // clears it again until the plane finishes.
        ps.Emit(1);
    }

    private void LateUpdate()
    {
        if (visualRoot == null) { return; }
        if (finalImploding) { return; }

        // The frame time is capped at 0.05 s so a hitch cannot teleport droplets or the shake a
        // long way in one frame. Unscaled time keeps the portal animating while timeScale is 0.
        float dt = Mathf.Min(Time.unscaledDeltaTime, MaximumMotionDelta);
        // A zero delta, such as the first frame or a paused editor step, would make no change, so
        // the particle read and write is skipped.
        if (dt <= 0f) { return; }

        if (vortexMaterial != null)
        {
            spinAngle += VortexSpinRadiansPerSecond * dt;
            vortexMaterial.SetFloat(SpinAngleId, spinAngle);
        }

        // Boss-summon vibration: buzz the local transform off the cached center-anchored
        // position. The phase keeps accumulating so the shake does not snap-restart each summon.
        if (vibration01 > 0.0005f)
        {
            float v = vibration01;
            // Shake frequency rises from 2.5 Hz at v = 0 to 11 Hz at v = 1 (PI * 5 to PI * 22
            // radians per second), and the amplitude rises from 0.02 to 0.09 units.
            vibrationPhase += dt * Mathf.PI * Mathf.Lerp(5f, 22f, v);
            float amp = Mathf.Lerp(0.02f, 0.09f, v);
            // Using three different multipliers and offsets keeps the axes out of phase so the
            // shake looks irregular. Y is halved so the vertical buzz stays smaller.
            Vector3 shake = new Vector3(
                Mathf.Sin(vibrationPhase),
                Mathf.Sin(vibrationPhase * 2.13f + 0.5f) * 0.5f,
                Mathf.Sin(vibrationPhase * 1.37f + 1.1f)) * amp;
            // The shake is applied relative to baseLocalPosition, which ApplyVisualScale rewrites,
            // so a boss scale change during the shake keeps the correct lift.
            visualRoot.localPosition = baseLocalPosition + shake;
            wasVibrating = true;
        }
        else if (wasVibrating)
        {
            visualRoot.localPosition = baseLocalPosition;
            wasVibrating = false;
        }

        StepParticlesToCenter(dt);
    }

    /// <summary>Shake the portal visual: normalized 0 (still) .. 1 (max). Off-center position shake only — no damping return.</summary>
    public void SetVibration(float normalized)
    {
        vibration01 = Mathf.Clamp01(normalized);
    }

    /// <summary>
    /// Pull every rainbow particle radially toward the portal center (outward never happens), size
    /// it by its distance to the center, and cull wisps close to the exact center.
    /// </summary>
    private void StepParticlesToCenter(float dt)
    {
        // Per-frame radial distance. At the 0.45 floor with a 0.05 s clamped frame, that is 0.0225
        // units, or about 0.016 after destabilizing (factor 0.7). The slower simulationSpeed set
        // in SetDestabilized does not affect this step, because the pull moves positions directly.
        float step = inwardSpeed * (destabilized ? 0.7f : 1f) * dt;

        for (int s = 0; s < particleStates.Count; s++)
        {
            ParticleEmitterState state = particleStates[s];
            ParticleSystem ps = state.system;
            if (ps == null) { continue; }

            // The buffer was sized to maxParticles when it was set up, and ConfigureRainbowInward
            // raises maxParticles to 220 right after that. GetParticles only fills as many slots
            // as the buffer holds, so any live particles beyond its length are neither moved nor
            // resized.
            int count = ps.GetParticles(state.particles);
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle particle = state.particles[i];

                Vector3 position = particle.position;
                // Only X and Y count toward the radius because the rim circle lies in the local XY
                // plane and Z is handled separately as depth.
                float radius = Mathf.Sqrt((position.x * position.x) + (position.y * position.y));
                if (radius > 0.0001f)
                {
                    // Radial pull ONLY (XY). Never radially outward; no tangential component.
                    float newRadius = Mathf.Max(0f, radius - step);
                    // Scaling X and Y by the same ratio keeps the particle on its original ray
                    // from the center. Example: radius 1 with step 0.2 gives ratio 0.8, so (0.6,
                    // 0.8) becomes (0.48, 0.64).
                    float ratio = newRadius / radius;
                    position.x *= ratio;
                    position.y *= ratio;

                    // Size by distance to the center.
                    particle.startSize = state.edgeSize * Mathf.Clamp01(newRadius / RimLocalRadius);

                    if (newRadius <= CenterFadeRadius)
                    {
                        // Wisps near the exact center are released to avoid dense pile-up.
                        particle.remainingLifetime = Mathf.Min(particle.remainingLifetime, 0.1f);
                    }
                }

                // Tween depth toward the portal front plane.
                if (position.z != 0f)
                {
                    // At 5 units/s and a 0.05 s frame, a particle moves at most 0.25 units in Z
                    // per frame toward the portal plane.
                    position.z = Mathf.MoveTowards(position.z, 0f, DepthContainmentSpeed * dt);
                }

                particle.position = position;
                // Velocity is zeroed every frame so that all motion comes only from the manual
                // pull; any leftover speed would drift droplets outward.
                particle.velocity = Vector3.zero;
                state.particles[i] = particle;
            }
            ps.SetParticles(state.particles, count);
        }
    }

    /// <summary>
    /// The circle destabilizes when a wave starts: the inward pull slows down and the droplets turn
    /// dark, WITHOUT losing their existing positions — they keep traveling toward the center.
    /// </summary>
    public void SetDestabilized()
    {
        // The call is idempotent, so a repeated wave start does not reassign gradients or recolor
        // particles.
        if (destabilized) { return; }

        destabilized = true;

        // Dark droplets that keep their own inward pull toward the center.
        for (int s = 0; s < particleStates.Count; s++)
        {
            ParticleEmitterState state = particleStates[s];
            ParticleSystem ps = state.system;
            if (ps == null) { continue; }

            ParticleSystem.MainModule main = ps.main;
            // This affects only future births. The loop below recolors droplets that already
            // exist.
            main.startColor = CreateRandomColorGradient(CreateDarkGradient(1f));
            main.simulationSpeed = 0.55f; // slower overlay feel, still converging

            int count = ps.GetParticles(state.particles);
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle particle = state.particles[i];

                // Cycling by index spreads the three dark tones evenly over the live droplets.
                Color dark = (i % 3 == 0 ? DarkViolet : (i % 3 == 1 ? DarkBlue : DarkRed));
                particle.startColor = dark;
                particle.velocity = Vector3.zero;
                state.particles[i] = particle;
            }
            ps.SetParticles(state.particles, count);
        }
    }

    /// <summary>
    /// Portal appearance: the vortex plane dissolves into view, the droplets are released part way
    /// through and the rim dot is emitted once the plane is complete.
    /// </summary>
    private void BeginDissolveIn()
    {
        if (vortexMaterial == null) { return; }

        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // The dissolve duration comes from balance data with a floor of 0.1 s, or 2.5 s when no
        // config is loaded.
        float dissolveSeconds = balance != null ? Mathf.Max(0.1f, balance.portalDissolveSeconds) : 2.5f;

        vortexMaterial.SetFloat(DissolveAmountId, 0f);
        if (rimSystem != null) { rimSystem.Clear(true); }

        // Keep droplets unborn until the plane is already opening.
        SetDropletEmission(on: false, clearLive: true);

        dissolveInCo = StartCoroutine(DissolveInRoutine(dissolveSeconds));
    }

    private IEnumerator DissolveInRoutine(float duration)
    {
        float elapsed = 0f;
        bool particlesReleased = false;
        while (elapsed < duration)
        {
            // A wave start or final collapse ends the dissolve early and completes it at once.
            if (destabilized || finalImploding)
            {
                break;
            }

            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // Smoothstep gives the dissolve an ease-in and ease-out. For example, t = 0.5 gives
            // 0.5 and t = 0.25 gives about 0.156.
            float smooth = t * t * (3f - 2f * t);
            if (vortexMaterial != null)
            {
                vortexMaterial.SetFloat(DissolveAmountId, smooth);
            }

            // Droplets start at 60% of the time, which is 1.5 s of the default 2.5 s.
            if (!particlesReleased && t >= 0.6f)
            {
                particlesReleased = true;
                SetDropletEmission(on: true, clearLive: false);
            }

            yield return null;
        }

        if (vortexMaterial != null)
        {
            vortexMaterial.SetFloat(DissolveAmountId, 1f);
        }

        if (!particlesReleased)
        {
            SetDropletEmission(on: true, clearLive: false);
        }

        // The rim re-appears as a second step after the plane completes, unless the portal is collapsing.
        if (rimSystem != null && !finalImploding)
        {
            rimSystem.Clear(true);
            rimSystem.Emit(1);
        }

        dissolveInCo = null;
    }

    /// <summary>Dissolve the portal out from full to 0. Droplet emission stops and live droplets
    /// die off; the rim is cleared late in the fade.</summary>
    public IEnumerator DissolveOut(float duration)
    {
        if (dissolveInCo != null)
        {
            // A running dissolve-in would keep raising the amount and re-emitting the rim,
            // fighting this fade-out.
            StopCoroutine(dissolveInCo);
            dissolveInCo = null;
        }

        duration = Mathf.Max(0.1f, duration);

        // Stop emission but keep live particles for a natural die-off.
        SetDropletEmission(on: false, clearLive: false);
        for (int s = 0; s < particleStates.Count; s++)
        {
            ParticleEmitterState st = particleStates[s];
            if (st.system == null) { continue; }
            int cnt = st.system.GetParticles(st.particles);
            for (int i = 0; i < cnt; i++)
            {
                // The 0.7 factor lets droplets die before the plane is fully gone. For example, a
                // 2 s fade caps every remaining lifetime at 1.4 s.
                st.particles[i].remainingLifetime = Mathf.Min(
                    st.particles[i].remainingLifetime,
                    duration * 0.7f);
            }
            st.system.SetParticles(st.particles, cnt);
        }

        float elapsed = 0f;
        bool rimCleared = false;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float smooth = t * t * (3f - 2f * t);
            if (vortexMaterial != null)
            {
                vortexMaterial.SetFloat(DissolveAmountId, 1f - smooth);
            }
            // The rim disappears once 70% of the fade time has passed.
            if (!rimCleared && t >= 0.7f)
            {
                rimCleared = true;
                if (rimSystem != null) { rimSystem.Clear(true); }
            }
            yield return null;
        }

        if (vortexMaterial != null)
        {
            vortexMaterial.SetFloat(DissolveAmountId, 0f);
        }
        // The rim is cleared again after the loop in case the rim was emitted after the mid-fade
        // clear.
        if (rimSystem != null) { rimSystem.Clear(true); }
    }

    private void SetDropletEmission(bool on, bool clearLive)
    {
        for (int s = 0; s < particleStates.Count; s++)
        {
            ParticleSystem ps = particleStates[s].system;
            if (ps == null)
            {
                continue;
            }

            if (clearLive)
            {
                ps.Clear(true);
            }

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = on;
        }
    }

    /// <summary>Stop NEW droplet births during final portal collapse; existing droplets keep
    /// moving to the center (see StepFinalImplosion).</summary>
    public void BeginFinalImplosion()
    {
        if (finalImploding) { return; }

        finalImploding = true;

        for (int s = 0; s < particleStates.Count; s++)
        {
            ParticleSystem ps = particleStates[s].system;
            if (ps == null)
            {
                continue;
            }

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
        }
    }

    /// <summary>Final collapse: vortex scale and droplet pull share one progress driver so
    /// they meet at the portal center together.</summary>
    public void StepFinalImplosion(float dt, float progress, float scaleMultiplier)
    {
        if (!finalImploding)
        {
            BeginFinalImplosion();
        }

        if (visualRoot == null)
        {
            return;
        }

        // dt and progress are clamped here because they come from the caller. A scale below zero
        // would mirror the visual.
        dt = Mathf.Clamp(dt, 0f, MaximumMotionDelta);
        progress = Mathf.Clamp01(progress);
        scaleMultiplier = Mathf.Max(0f, scaleMultiplier);

        // localScale is written directly instead of through ApplyVisualScale, so the lift and the
        // hit box stay at normal size while the visual shrinks.
        visualRoot.localScale = normalScale * scaleMultiplier;
        // Setting the position pins the visual to rest, which cancels any boss shake still in
        // effect. LateUpdate stops running once finalImploding is set.
        visualRoot.localPosition = baseLocalPosition;

        // Pull speed ramps up with progress (gentle start, faster approach to the core).
        float radialStep = Mathf.Lerp(1.2f, 5f, progress) * dt;
        float swirlStep = Mathf.Lerp(2f, 7f, progress) * dt;

        for (int s = 0; s < particleStates.Count; s++)
        {
            ParticleEmitterState state = particleStates[s];
            ParticleSystem ps = state.system;
            if (ps == null)
            {
                continue;
            }

            int count = ps.GetParticles(state.particles);
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle particle = state.particles[i];

                Vector3 position = particle.position;
                float radius = Mathf.Sqrt((position.x * position.x) + (position.y * position.y));
                if (radius > 0.0001f)
                {
                    float newRadius = Mathf.Max(0f, radius - radialStep);

                    // Subtle inward spiral (angle advances with pull) — elegant collapse, not a straight drain.
                    float angle = Mathf.Atan2(position.y, position.x) + swirlStep;
                    position.x = Mathf.Cos(angle) * newRadius;
                    position.y = Mathf.Sin(angle) * newRadius;

                    // Size tracks radius like normal portal life.
                    particle.startSize = state.edgeSize * Mathf.Clamp01(newRadius / RimLocalRadius);

                    if (newRadius <= CenterFadeRadius)
                    {
                        particle.remainingLifetime = Mathf.Min(particle.remainingLifetime, 0.08f);
                    }
                }

                if (position.z != 0f)
                {
                    position.z = Mathf.MoveTowards(position.z, 0f, DepthContainmentSpeed * dt);
                }

                particle.position = position;
                particle.velocity = Vector3.zero;
                state.particles[i] = particle;
            }

            ps.SetParticles(state.particles, count);
        }
    }

    public IEnumerator ExpandForBoss(float scaleMultiplier, float duration, float holdDuration)
    {
        // The multiplier is floored at 1 so a boss summon never shrinks the portal.
        Vector3 targetScale = normalScale * Mathf.Max(1f, scaleMultiplier);
        yield return ScaleVisual(normalScale, targetScale, duration);

        float elapsed = 0f;
        while (elapsed < holdDuration)
        {
            if (visualRoot == null) { yield break; }

            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    public IEnumerator ReturnFromBoss(float duration)
    {
        if (visualRoot == null) { yield break; }

        // Starting from the current scale avoids a jump if the expand tween was interrupted.
        yield return ScaleVisual(visualRoot.localScale, normalScale, duration);
    }

    private IEnumerator ScaleVisual(Vector3 from, Vector3 to, float duration)
    {
        if (visualRoot == null) { yield break; }

        // A zero or negative duration snaps straight to the target instead of dividing by zero.
        if (duration <= 0f)
        {
            ApplyVisualScale(to);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (visualRoot == null) { yield break; }

            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float smooth = t * t * (3f - 2f * t);
            ApplyVisualScale(Vector3.LerpUnclamped(from, to, smooth));
            yield return null;
        }

        ApplyVisualScale(to);
    }

    /// <summary>Scales the visual and lifts it by its height so it sits on the portal origin, then updates the hit box.</summary>
    private void ApplyVisualScale(Vector3 scale)
    {
        if (visualRoot == null)
        {
            return;
        }

        visualRoot.localScale = scale;

        // SphericalPortal spans x,z ∈ [-1,1], y ∈ [0,1] around local (0,0,0).
        baseLocalPosition = Vector3.up * scale.y;
        visualRoot.localPosition = baseLocalPosition;

        UpdateHitBox(scale);
    }

    /// <summary>
    /// Oriented hidden trigger volume matching the portal visual: one box with the visual's
    /// rotation, width 2*scale.x, height 2*scale.y and depth = portalHitBoxThickness.
    /// Created once and handed to the WaveSpawnPortal on this object.
    /// </summary>
    private void UpdateHitBox(Vector3 scale)
    {
        WaveSpawnPortal spawn = GetComponent<WaveSpawnPortal>();
        if (spawn == null)
        {
            return;
        }

        // The box is created only once, and the WaveSpawnPortal receives it the first time. Later
        // calls only resize it.
        if (hitBox == null)
        {
            GameObject go = new GameObject("PortalHitBox");
            go.transform.SetParent(transform, false);
            go.layer = gameObject.layer;
            hitBox = go.AddComponent<BoxCollider>();
            hitBox.isTrigger = true;
            spawn.UseOrientedHitBox(hitBox);
        }

        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // The thickness has a floor of 0.05, or 0.4 when no config is loaded.
        float thickness = balance != null ? Mathf.Max(0.05f, balance.portalHitBoxThickness) : 0.4f;

        // Same basis as visualRoot.
        hitBox.transform.localRotation = visualRoot.localRotation;

        // Same lift as the visual root.
        hitBox.transform.localPosition = Vector3.up * scale.y;

        // Extents follow local +X (scale.x) and local +Y (scale.y); local Z is depth thickness.
        hitBox.size = new Vector3(scale.x * 2f, scale.y * 2f, thickness);
    }


    private void CreateVortexPlane()
    {
        if (visualRoot == null)
        {
            return;
        }

        Shader shader = Resources.Load<Shader>(SpiralShaderResource);
        if (shader == null)
        {
            Debug.LogWarning("[WavePortalVFX] Missing shader Resources/Shaders/PortalSpiral.", this);
            return;
        }

        vortexMesh = BuildQuadMesh();
        vortexTexture = CreateSpiralTexture();

        vortexMaterial = new Material(shader)
        {
            name = "PortalSpiral (Runtime)",
            hideFlags = HideFlags.DontSave
        };
        vortexMaterial.mainTexture = vortexTexture;
        if (vortexMaterial.HasProperty("_MainTex"))
        {
            vortexMaterial.SetTexture("_MainTex", vortexTexture);
        }
        vortexMaterial.SetFloat(EdgeSoftId, 0.06f);
        vortexMaterial.SetFloat(SpinAngleId, 0f);

        // 2995 sits just before the Transparent queue at 3000, so the plane draws before the
        // transparent particles.
        vortexMaterial.renderQueue = 2995;

        // Dissolve burn edge on the portal plane. Values tunable in Inspector via GameBalanceConfig.
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        vortexMaterial.SetFloat(DissolveNoiseScaleId,
            balance != null ? balance.enemySpawnNoiseScale : 8f);
        vortexMaterial.SetFloat(DissolveEdgeWidthId,
            balance != null ? balance.enemySpawnEdgeWidth : 0.12f);
        vortexMaterial.SetColor(DissolveEdgeColorId,
            balance != null ? balance.enemySpawnEdgeColor : new Color(0.40f, 0.90f, 1.5f, 1f));
        vortexMaterial.SetFloat(DissolveEdgeIntensityId,
            balance != null ? balance.enemySpawnEdgeIntensity : 4f);
        // The plane is created fully dissolved in. BeginDissolveIn resets it to 0 straight away.
        vortexMaterial.SetFloat(DissolveAmountId, 1f);

        GameObject planeGo = new GameObject("PortalSpiral");
        Transform planeTransform = planeGo.transform;
        planeTransform.SetParent(visualRoot, false);
        // The 0.1 Z offset moves the plane off the particle plane at z = 0, which keeps them from
        // z-fighting.
        planeTransform.localPosition = new Vector3(0f, 0f, 0.1f);
        planeTransform.localRotation = Quaternion.identity;
        planeTransform.localScale = Vector3.one;

        MeshFilter meshFilter = planeGo.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = vortexMesh;

        MeshRenderer meshRenderer = planeGo.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = vortexMaterial;
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    private static Mesh BuildQuadMesh()
    {
        Mesh mesh = new Mesh
        {
            name = "PortalSpiralQuad (Runtime)",
            hideFlags = HideFlags.DontSave
        };
        mesh.vertices = new[]
        {
            new Vector3(-1f, -1f, 0f),
            new Vector3(1f, -1f, 0f),
            new Vector3(1f, 1f, 0f),
            new Vector3(-1f, 1f, 0f)
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 0f),
            new Vector2(1f, 1f),
            new Vector2(0f, 1f)
        };
        // Both triangles use the same winding order so the quad faces a single side.
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Runtime sine-swirl colormap.</summary>
    private static Texture2D CreateSpiralTexture()
    {
        Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };

        Color[] pixels = new Color[256 * 256];
        for (int y = 0; y < 256; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                float px = (x / 255f) - 0.5f;
                float py = (y / 255f) - 0.5f;
                float radial = Mathf.Sqrt((px * px) + (py * py)) * 2f;
                float angle = Mathf.Atan2(py, px);

                float swirl = Mathf.Sin((angle * 3f) + (radial * 7f));
                float intensity = Mathf.Clamp01(0.5f + (0.5f * swirl));
                // Smoothstep on the intensity sharpens the bands of the swirl.
                intensity = intensity * intensity * (3f - 2f * intensity);

                // Deep violet base.
                float baseStrength = Mathf.Lerp(0.03f, 0.42f, intensity);
                float alpha = Mathf.Lerp(0.62f, 0.92f, intensity);
                // Red is 0.55 and green is 0.16 of the blue strength, which gives a violet tint.
                // Alpha stays between 0.62 and 0.92.
                pixels[(y * 256) + x] = new Color(
                    baseStrength * 0.55f,
                    baseStrength * 0.16f,
                    baseStrength,
                    alpha);
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private void OnDestroy()
    {
        DestroyRuntime(vortexMaterial);
        DestroyRuntime(vortexMesh);
        DestroyRuntime(vortexTexture);
    }

    private static void DestroyRuntime(Object o)
    {
        if (o == null)
        {
            return;
        }

        // Outside play mode, Destroy is not allowed, so DestroyImmediate is used instead.
        if (Application.isPlaying)
        {
            Destroy(o);
        }
        else
        {
            DestroyImmediate(o);
        }
    }

    /// <summary>
    /// Rainbow droplet emitter: born on a full circle at the rim with no speed of their own
    /// (the inward motion is driven in LateUpdate), fading in and out over their lifetime.
    /// </summary>
    private void ConfigureRainbowInward(ParticleSystem ps)
    {
        ParticleSystem.MainModule main = ps.main;
        main.startColor = CreateRandomColorGradient(CreateRainbowGradient());
        main.startSpeed = 0f;
        // With a lifetime of 3.2 s and the 0.45 floor speed, a droplet travels about 1.44 units,
        // which is enough to cross the radius-1 rim to the center.
        main.startLifetime = 3.2f;
        main.gravityModifier = 0f;
        main.maxParticles = 220;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = RimLocalRadius;
        // A radius thickness of 0 makes every droplet spawn exactly on the rim.
        shape.radiusThickness = 0f;
        shape.arc = 360f;
        // Random arc mode spreads births around the whole circle instead of sweeping around it.
        shape.arcMode = ParticleSystemShapeMultiModeValue.Random;
        shape.rotation = Vector3.zero;
        shape.position = Vector3.zero;

        ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
        vol.enabled = false;

        ParticleSystem.ForceOverLifetimeModule fol = ps.forceOverLifetime;
        fol.enabled = false;

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient fade = new Gradient();
        fade.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(1f, 0.85f),
                new GradientAlphaKey(0f, 1f)
            });
        col.color = fade;

        ParticleSystem.EmissionModule em = ps.emission;
        // Emission is 18 per second for WaterSplash and 34 per second for the others. Over a 3.2 s
        // lifetime that is about 58 and 109 live droplets, which stays under the 220 cap.
        em.rateOverTime = ps.name == "WaterSplash" ? 18f : 34f;
    }

    private sealed class ParticleEmitterState
    {
        public ParticleSystem system;
        public ParticleSystem.Particle[] particles;
        public float edgeSize;
    }

    private static ParticleSystem.MinMaxGradient CreateRandomColorGradient(Gradient gradient)
    {
        return new ParticleSystem.MinMaxGradient(gradient)
        {
            mode = ParticleSystemGradientMode.RandomColor
        };
    }

    private static Gradient CreateRainbowGradient()
    {
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 0.08f, 0.08f), 0f),
                new GradientColorKey(new Color(1f, 0.45f, 0.04f), 0.16f),
                new GradientColorKey(new Color(1f, 0.92f, 0.08f), 0.32f),
                new GradientColorKey(new Color(0.12f, 1f, 0.3f), 0.48f),
                new GradientColorKey(new Color(0.05f, 0.9f, 1f), 0.64f),
                new GradientColorKey(new Color(0.12f, 0.3f, 1f), 0.8f),
                new GradientColorKey(new Color(0.85f, 0.08f, 1f), 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 1f)
            });
        return gradient;
    }

    private static Gradient CreateDarkGradient(float alpha)
    {
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(DarkViolet, 0f),
                new GradientColorKey(DarkBlue, 0.5f),
                new GradientColorKey(DarkRed, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(alpha, 0f),
                new GradientAlphaKey(alpha, 1f)
            });
        return gradient;
    }
}
