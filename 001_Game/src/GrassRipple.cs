using UnityEngine;

// GRASS RIPPLE — an expanding ring from a world point that pushes the grass wind back.
// Feeds the shader globals (_GrassRippleCenter/Radius/Strength/_GrassWindMute). Self-retiring: sweeps out over the ring lifetime, then destroys itself and zeroes the shader strength.

public class GrassRipple : MonoBehaviour
{
    /// <summary>
    /// At most one ring exists; Emit replaces it, and OnDestroy resets the globals only for the
    /// current ring.
    /// </summary>
    static GrassRipple active;
    float t;

    const float Speed = 16f;      // expansion, metres/second
    const float Life = 5.5f;      // lifetime, seconds — only one ring is active at a time
    const float MaxPush = 0.85f;  // peak wind reduction
    const float HoldFraction = 0.62f; // full push until this point in the ring's life, then fades out

    static readonly int CenterId = Shader.PropertyToID("_GrassRippleCenter");
    static readonly int RadiusId = Shader.PropertyToID("_GrassRippleRadius");
    static readonly int StrengthId = Shader.PropertyToID("_GrassRippleStrength");
    static readonly int WindMuteId = Shader.PropertyToID("_GrassWindMute");

    const float MuteInSeconds = 0.25f; // wind mute ease-in
    const float MuteOutSeconds = 0.9f; // wind mute ease-out

    public static void Emit(Vector3 worldOrigin)
    {
        // Destroy is deferred, so the old ring's OnDestroy runs after active already points to the
        // new one and does not zero the new ring's globals.
        if (active != null) Destroy(active.gameObject);
        var go = new GameObject("GrassRipple");
        active = go.AddComponent<GrassRipple>();
        // Seed radius to 0 synchronously so the shader never sees a stale large radius at the new position.
        Shader.SetGlobalVector(CenterId, worldOrigin);
        Shader.SetGlobalFloat(RadiusId, 0f);
        Shader.SetGlobalFloat(StrengthId, MaxPush);
    }

    void Update()
    {
        // unscaledDeltaTime so the ring plays fully even while gameplay is paused (timeScale = 0).
        t += Time.unscaledDeltaTime;
        // life01 reaches 1 at 5.5 s, when the radius is 16 * 5.5 = 88 m.
        float life01 = Mathf.Clamp01(t / Life);
        Shader.SetGlobalFloat(RadiusId, t * Speed);
        // Hold full strength, then fade out quadratically over the rest of the ring's lifetime.
        float strengthT = 1f - Mathf.Clamp01((life01 - HoldFraction) / (1f - HoldFraction));
        Shader.SetGlobalFloat(StrengthId, MaxPush * strengthT * strengthT);

        // Wind mute follows the same ring lifetime: ramps in over MuteInSeconds and back out over the last MuteOutSeconds.
        float muteIn = Mathf.Clamp01(t / MuteInSeconds);
        // The mute starts falling at 5.5 - 0.9 = 4.6 s and reaches 0 exactly at Life.
        float muteOut = Mathf.Clamp01((Life - t) / MuteOutSeconds);
        Shader.SetGlobalFloat(WindMuteId, Mathf.Min(muteIn, muteOut));

        if (life01 >= 1f) Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (active == this)
        {
            active = null;
            Shader.SetGlobalFloat(StrengthId, 0f); // never leave a stale suppression behind.
            Shader.SetGlobalFloat(WindMuteId, 0f); // wind fully restores after the wave.
        }
    }
}
