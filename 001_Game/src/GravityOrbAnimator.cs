using UnityEngine;

// Procedural life for the gravity orb: a layered breathing scale and a small positional jitter.

public class GravityOrbAnimator : MonoBehaviour
{
    Vector3 baseScale;
    Vector3 basePos;

    void Start()
    {
        // The base scale and position are captured once, so outside changes to the transform after
        // Start are overwritten every frame.
        baseScale = transform.localScale;
        basePos = transform.localPosition;
    }

    void Update()
    {
        float t = Time.time;

        // (1) Breathing — two overlapping sine waves on the scale.

        float breathing = (Mathf.Sin(t * 55f) * 0.06f) + (Mathf.Sin(t * 83f) * 0.04f);
        transform.localScale = baseScale * (1f + breathing);

        // (2) Jitter — small offset on each local axis around the start position.

        Vector3 jitter = new Vector3(
            Mathf.Sin(t * 47f) * 0.05f,
            Mathf.Cos(t * 61f) * 0.05f,
            Mathf.Sin(t * 53f) * 0.05f);
        transform.localPosition = basePos + jitter;
    }
}
