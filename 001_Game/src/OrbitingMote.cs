using UnityEngine;

// A mote circling its parent on a pulsing orbit, evaluated from Time.time each Update.

public class OrbitingMote : MonoBehaviour
{
    public float radius = 1.5f;
    public float speed = 2f;

    // Per-mote phase offset, set at spawn time.
    public float phase;

    // Base local height of the orbit.
    public float height;

    // Orbit radius pulse amount and rate; adjustable at runtime.
    public float pulseAmp = 0.18f;
    public float pulseRate = 3f;

    void Update()
    {
        float t = Time.time;
        float angle = phase + (t * speed);
        // The radius swings between radius * (1 - 2 * pulseAmp) and radius; for example 1.5 with
        // 0.18 gives 0.96..1.5, and it never exceeds the set radius.
        float wobbled = radius * (1f - pulseAmp + (pulseAmp * Mathf.Sin((t * pulseRate) + phase)));

        // Position is set absolutely from Time.time each frame, so changing speed jumps the angle
        // instead of continuing smoothly from it.
        transform.localPosition = new Vector3(
            Mathf.Cos(angle) * wobbled,
            height + (Mathf.Sin((t * 2.2f) + phase) * 0.18f),  // out-of-plane bob so each orbit has its own 3D motion
            Mathf.Sin(angle) * wobbled);
    }
}
