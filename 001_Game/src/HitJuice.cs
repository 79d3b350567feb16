using UnityEngine;

/// <summary>
/// Hit feel: camera shake and hit-stop (a brief near-freeze of game time).
///
/// Both run on real time, so a shake keeps moving through a hit-stop and a hit-stop ends even
/// though it slows scaled time. A hidden runner object drives them.
/// </summary>
public static class HitJuice
{
    // Shake state. The strength decays linearly to zero over the duration.
    private static float shakeStrength;
    private static float shakeDuration;
    private static float shakeTimeLeft;

    // Hit-stop state. The scale in force before the first stop is put back when the last one ends.
    private static bool hitStopActive;
    private static float hitStopEndsAt;
    private static float hitStopScale;
    private static float scaleBeforeHitStop = 1f;
    private static float lastThrottledHitStopAt = float.NegativeInfinity;

    private static HitJuiceRunner runner;
    // Its own generator, so shakes never shift the game's seeded Random sequence.
    private static readonly System.Random shakeRandom = new System.Random();

    /// <summary>
    /// Shakes the main camera by up to <paramref name="intensity"/> world units, fading out over
    /// <paramref name="duration"/> real seconds. A weaker shake does not cut a stronger one short.
    /// </summary>
    public static void Shake(float intensity, float duration)
    {
        if (intensity <= 0f || duration <= 0f) return;
        float current = shakeTimeLeft > 0f ? shakeStrength * (shakeTimeLeft / shakeDuration) : 0f;
        if (intensity < current) return;
        shakeStrength = intensity;
        shakeDuration = duration;
        shakeTimeLeft = duration;
        EnsureRunner();
    }

    /// <summary>
    /// Slows game time to the configured hit-stop scale for <paramref name="seconds"/> of real
    /// time. Overlapping stops extend the freeze instead of stacking.
    /// </summary>
    public static void HitStop(float seconds)
    {
        if (seconds <= 0f) return;
        // A paused game is not frozen again; restoring afterwards would unpause it.
        if (!hitStopActive && Time.timeScale <= 0f) return;

        float end = Time.unscaledTime + seconds;
        if (hitStopActive)
        {
            if (end > hitStopEndsAt) hitStopEndsAt = end;
            return;
        }

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        hitStopScale = Mathf.Clamp01(cfg != null ? cfg.hitstopTimeScale : 0.05f);
        scaleBeforeHitStop = Time.timeScale;
        hitStopActive = true;
        hitStopEndsAt = end;
        Time.timeScale = Mathf.Min(scaleBeforeHitStop, hitStopScale);
        EnsureRunner();
    }

    /// <summary>
    /// HitStop, unless the previous throttled stop started less than <paramref name="minGap"/>
    /// real seconds ago, so a burst of crits freezes the game once.
    /// </summary>
    public static void HitStopThrottled(float duration, float minGap)
    {
        float now = Time.unscaledTime;
        if (now - lastThrottledHitStopAt < minGap) return;
        lastThrottledHitStopAt = now;
        HitStop(duration);
    }

    private static void EnsureRunner()
    {
        if (runner != null) return;
        GameObject go = new GameObject("HitJuice") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<HitJuiceRunner>();
    }

    private static void EndHitStop()
    {
        hitStopActive = false;
        // Something else set the time scale during the stop; leave theirs alone.
        if (Mathf.Approximately(Time.timeScale, Mathf.Min(scaleBeforeHitStop, hitStopScale)))
            Time.timeScale = scaleBeforeHitStop;
    }

    // Runs after every other script, so the shake offset is added on top of wherever the camera
    // follow put the camera this frame, and taken off again before the next frame's LateUpdates.
    [DefaultExecutionOrder(10000)]
    private class HitJuiceRunner : MonoBehaviour
    {
        private Transform shakenCamera;
        private Vector3 appliedOffset;
        private Vector3 shakenPosition;

        private void Update()
        {
            // A pause that starts during a stop holds the stop's end until play resumes, so a pause
            // that puts back the scale it found (the stop's) is still undone here.
            if (hitStopActive && Time.unscaledTime >= hitStopEndsAt && Time.timeScale > 0f)
                EndHitStop();

            // Take last frame's offset off, unless something has placed the camera since.
            if (shakenCamera != null && shakenCamera.position == shakenPosition)
                shakenCamera.position = shakenPosition - appliedOffset;
            shakenCamera = null;
            appliedOffset = Vector3.zero;
        }

        private void LateUpdate()
        {
            if (shakeTimeLeft <= 0f) return;
            shakeTimeLeft -= Time.unscaledDeltaTime;
            if (shakeTimeLeft <= 0f) return;

            Camera cam = Camera.main;
            if (cam == null) return;
            Transform t = cam.transform;
            float strength = shakeStrength * (shakeTimeLeft / shakeDuration);
            float angle = (float)(shakeRandom.NextDouble() * Mathf.PI * 2.0);
            float reach = (float)shakeRandom.NextDouble() * strength;
            // In the camera's screen plane, so the shake never dollies the camera in or out.
            Vector3 offset = (t.right * Mathf.Cos(angle) + t.up * Mathf.Sin(angle)) * reach;
            t.position += offset;
            shakenCamera = t;
            appliedOffset = offset;
            shakenPosition = t.position;
        }

        private void OnDestroy()
        {
            if (runner == this) runner = null;
        }
    }
}
