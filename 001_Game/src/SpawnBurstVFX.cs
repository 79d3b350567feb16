using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Spawn burst VFX: a momentary point-light flash + sparkle burst at a given position,
/// used when enemies materialize through the portals.
///
/// Reusable APIs:
///   SpawnBurstVFX.Spawn(position, tintColor) — fire-and-forget; returns itself to the pool after fade.
/// </summary>
public class SpawnBurstVFX : MonoBehaviour
{
    // Component lifecycle: pool (LIFO, dormant) → active (emitting) → release → re-active.
    static readonly List<GameObject> pool = new List<GameObject>(24);
    /// <summary>
    /// -1 never matches a real config value, so the first Fire always sets duration, lifetime and
    /// burst count.
    /// </summary>
    int appliedSparkles = -1;
    float appliedDuration = -1f;

    // ---- Scene-side references ----
    Light burstLight;
    ParticleSystem sparklePs;

    // ---- Per-fire state ----
    float peakIntensity;
    float duration;
    float t;
    bool tintApplied;
    Color appliedTint;

    // ---- Shared resources (lazy) ----
    static AnimationCurve _sizeCurve;
    static Material _sparkleMat;

    static AnimationCurve SizeCurve()
    {
        if (_sizeCurve == null)
        {
            // Sharp rise, soft decay — ease-out cubic feel without extra easing machinery.
            _sizeCurve = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(0.15f, 1f),
                new Keyframe(1f, 0f));
        }
        return _sizeCurve;
    }

    // Callers pass position + burst tint. Instance recycled from pool when available.
    public static void Spawn(Vector3 position, Color tintColor)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Without a config, the defaults below apply. Only an explicit disable turns the effect
        // off.
        if (cfg != null && !cfg.enemySpawnBurstEnabled) return;

        float intensity = cfg != null ? cfg.enemySpawnBurstLightIntensity : 5.0f;
        float range     = cfg != null ? cfg.enemySpawnBurstLightRange     : 4.5f;
        float dur       = cfg != null ? cfg.enemySpawnBurstDuration        : 0.9f;
        int   sparkles  = cfg != null ? cfg.enemySpawnBurstSparkleCount    : 24;

        SpawnBurstVFX comp = null;
        // Pull a pooled instance if available; otherwise build fresh.
        while (pool.Count > 0)
        {
            // The pool is LIFO. Entries whose object was destroyed, for example by a scene unload,
            // are dropped and skipped.
            GameObject candidate = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            if (candidate != null)
            {
                comp = candidate.GetComponent<SpawnBurstVFX>();
                break;
            }
        }
        if (comp == null)
        {
            comp = BuildNew();
        }

        comp.Fire(position, tintColor, intensity, range, dur, sparkles);
    }

    static SpawnBurstVFX BuildNew()
    {
        GameObject holder = new GameObject("PortalSpawnBurst");
        // Light and ParticleSystem share one GameObject; each instance owns its Light so
        // intensity and tint can vary per fire.

        Light li = holder.AddComponent<Light>();
        li.type = LightType.Point;
        li.shadows = LightShadows.None;

        // ParticleSystem simulated in world space.
        ParticleSystem ps = holder.AddComponent<ParticleSystem>();
        // This clears anything the newly added system started, so nothing shows before the first
        // Fire.
        ps.Stop(withChildren: true, stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystemRenderer prend = holder.GetComponent<ParticleSystemRenderer>();
        prend.sharedMaterial = GetSparkleMaterial();
        prend.renderMode = ParticleSystemRenderMode.Billboard;
        prend.alignment = ParticleSystemRenderSpace.Facing;

        ParticleSystem.MainModule main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.startSpeed = 5.0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Unscaled time matches Update's unscaledDeltaTime, so sparkles and light stay in step and
        // finish even when timeScale is 0.
        main.useUnscaledTime = true;
        // Negative gravity makes the sparkles drift upward.
        main.gravityModifier = -0.6f;
        main.stopAction = ParticleSystemStopAction.None;

        ParticleSystem.EmissionModule em = ps.emission;
        em.enabled = true;
        // All particles come from the single burst set in Fire, none from continuous emission.
        em.rateOverTime = 0f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.4f;
        shape.radiusThickness = 0f;

        ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
        vol.enabled = true;
        vol.space = ParticleSystemSimulationSpace.World;
        vol.x = new ParticleSystem.MinMaxCurve(0f);
        vol.y = new ParticleSystem.MinMaxCurve(0f);
        vol.z = new ParticleSystem.MinMaxCurve(0f);

        ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
        sol.enabled = true;
        sol.size = new ParticleSystem.MinMaxCurve(1f, SizeCurve());

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        // Gradient applied per-fire (tint is per-instance, read at Fire()).

        SpawnBurstVFX comp = holder.AddComponent<SpawnBurstVFX>();
        comp.burstLight = li;
        comp.sparklePs = ps;
        return comp;
    }

    void Fire(Vector3 position, Color tintColor, float intensity, float range, float dur, int sparkles)
    {
        transform.position = position;

        // Scene Light
        burstLight.color = tintColor;
        burstLight.intensity = intensity;
        burstLight.range = range;

        // Cache per-fire values
        peakIntensity = intensity;
        duration = dur;
        t = 0f;

        // Burst sparkle — stop + restart cleanly each fire
        sparklePs.Stop(withChildren: true, stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);

        // Start color from tintColor.
        // Only rebuild gradient if tint changed (avoids per-fire allocation).
        if (!tintApplied || appliedTint != tintColor)
        {
            tintApplied = true;
            appliedTint = tintColor;

            ParticleSystem.MainModule main = sparklePs.main;
            main.startColor = new ParticleSystem.MinMaxGradient(tintColor);

            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(tintColor, 0f),
                    new GradientColorKey(tintColor, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.85f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            ParticleSystem.ColorOverLifetimeModule col = sparklePs.colorOverLifetime;
            col.color = new ParticleSystem.MinMaxGradient(grad);
        }

        if (appliedDuration != dur)
        {
            appliedDuration = dur;
            ParticleSystem.MainModule main = sparklePs.main;
            main.duration = dur;
            // Particle lifetime equals the burst duration, so the sparkles are gone by the time
            // the instance goes back to the pool.
            main.startLifetime = new ParticleSystem.MinMaxCurve(dur);
        }

        if (appliedSparkles != sparkles)
        {
            appliedSparkles = sparkles;
            ParticleSystem.MainModule main = sparklePs.main;
            // For example, 24 sparkles give maxParticles = 32.
            main.maxParticles = sparkles + 8; // small headroom over burst count
            ParticleSystem.EmissionModule em = sparklePs.emission;
            em.SetBursts(new ParticleSystem.Burst[]
            {
                new ParticleSystem.Burst(0f, (ParticleSystem.MinMaxCurve)(float)sparkles)
            });
        }

        // Activate (was pooled dormant)
        gameObject.SetActive(true);
        sparklePs.Play();
    }

    void Update()
    {
        t += Time.unscaledDeltaTime;
        float normalized = Mathf.Clamp01(t / duration);

        // Ease-out quadratic light fade: (1 - x)^2
        float falloff = (1f - normalized) * (1f - normalized);
        if (burstLight != null) burstLight.intensity = peakIntensity * falloff;

        // Return to pool at end
        if (t >= duration)
        {
            // A deactivated object gets no Update calls, so each fire adds the instance to the
            // pool exactly once.
            gameObject.SetActive(false);
            pool.Add(gameObject);
        }
    }

    // ---- Material fallback: unlit billboard ----
    // Sparkle is INTENTIONALLY unlit — color comes from ParticleSystem colorOverLifetime,
    // not a stacked URP Lit particle material.
    static Material GetSparkleMaterial()
    {
        if (_sparkleMat != null) return _sparkleMat;

        Shader unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        // This fallback is used when the URP particle shader cannot be found.
        if (unlit == null) unlit = Shader.Find("Sprites/Default"); // extreme fallback

        _sparkleMat = new Material(unlit);
        _sparkleMat.name = "PortalSparkleMat (runtime)";
        // The guards let the same setup work on either shader, since the fallback may lack these
        // properties.
        if (_sparkleMat.HasProperty("_Surface"))
        {
            _sparkleMat.SetFloat("_Surface", 1f); // Transparent
            _sparkleMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _sparkleMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            if (_sparkleMat.HasProperty("_SrcBlend")) _sparkleMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (_sparkleMat.HasProperty("_DstBlend")) _sparkleMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (_sparkleMat.HasProperty("_ZWrite")) _sparkleMat.SetFloat("_ZWrite", 0f);
        }
        if (_sparkleMat.HasProperty("_BlendMode")) _sparkleMat.SetFloat("_BlendMode", 1f); // Additive
        if (_sparkleMat.HasProperty("_BaseColor")) _sparkleMat.SetColor("_BaseColor", Color.white);

        return _sparkleMat;
    }
}
