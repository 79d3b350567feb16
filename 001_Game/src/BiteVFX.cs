/*
 * Plays a short bite effect at a point. Spawn takes an object from PoolManager or makes a new one,
 * builds the teeth once, lays the object flat along the bite direction and starts the Chomp
 * coroutine. Chomp closes the jaws, holds them shut, fades the teeth, then opens the jaws again
 * before handing the object back to the pool or destroying it.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Chomp shown where an enemy's bite lands: an upper and a lower row of teeth snap shut along
/// the bite direction, then fade. Pooled by PoolManager; Spawn is the only entry point.
/// </summary>
public class BiteVFX : MonoBehaviour
{
    /// <summary>
    /// Upper teeth fill indices 0 to 2 of the renderer array and lower teeth fill 3 to 5.
    /// </summary>
    private const int TeethPerJaw = 3;
    private const float OpenGap = 0.45f;
    private const float SnapSeconds = 0.09f;
    private const float HoldSeconds = 0.06f;
    private const float FadeSeconds = 0.14f;

    private static readonly Color ToothColor = new Color(1f, 0.96f, 0.9f);
    private static readonly Color ToothGlow = new Color(1f, 0.25f, 0.2f);

    private Transform upperJaw;
    private Transform lowerJaw;
    private Renderer[] teeth;
    private bool built;

    /// <summary>Builds the two jaws once, for the pool's factory.</summary>
    public void Build()
    {
        // Guards against building the jaws twice, whether the object is reused from the pool or
        // Spawn is called again.
        if (built) return;
        built = true;
        teeth = new Renderer[TeethPerJaw * 2];
        upperJaw = BuildJaw("UpperJaw", 1f, 0);
        lowerJaw = BuildJaw("LowerJaw", -1f, TeethPerJaw);
    }

    private Transform BuildJaw(string jawName, float side, int firstTooth)
    {
        GameObject jaw = new GameObject(jawName);
        jaw.transform.SetParent(transform, false);
        Material solid = MaterialHelper.SharedSolidMaterial();
        for (int i = 0; i < TeethPerJaw; i++)
        {
            GameObject tooth = UIHelper.CreatePrimitive(PrimitiveType.Cube);
            tooth.name = "Tooth" + i;
            Collider col = tooth.GetComponent<Collider>();
            // The collider is removed so the teeth never take part in physics.
            if (col != null) Destroy(col);
            tooth.transform.SetParent(jaw.transform, false);
            // Teeth sit on a shallow arc across the bite, points toward the other jaw.
            float across = (i - (TeethPerJaw - 1) * 0.5f) * 0.28f;
            float arc = -Mathf.Abs(across) * 0.6f;
            tooth.transform.localPosition = new Vector3(across, 0f, arc);
            tooth.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            tooth.transform.localScale = new Vector3(0.16f, 0.16f, 0.08f);
            Renderer r = tooth.GetComponent<Renderer>();
            if (r != null)
            {
                if (solid != null) r.sharedMaterial = solid;
                teeth[firstTooth + i] = r;
            }
        }
        // Jaws start open, 0.45 above and below the centre.
        jaw.transform.localPosition = new Vector3(0f, side * OpenGap, 0f);
        return jaw.transform;
    }

    /// <summary>Plays one bite at a point, facing along the bite direction.</summary>
    public static void Spawn(Vector3 position, Vector3 direction, float scale)
    {
        GameObject obj = PoolManager.Instance != null ? PoolManager.Instance.GetBiteVFX() : null;
        bool pooled = obj != null;
        if (!pooled) obj = new GameObject(nameof(BiteVFX));

        BiteVFX vfx = obj.GetComponent<BiteVFX>();
        if (vfx == null) vfx = obj.AddComponent<BiteVFX>();
        vfx.Build();

        Vector3 flat = direction;
        flat.y = 0f;
        obj.transform.position = position;
        // A vertical or zero direction cannot be flattened, so the bite then uses the default
        // rotation.
        obj.transform.rotation = flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat.normalized) : Quaternion.identity;
        // The scale never drops below 0.1.
        obj.transform.localScale = Vector3.one * Mathf.Max(0.1f, scale);
        obj.SetActive(true);
        // pooled records whether the object goes back to the pool or is destroyed once the bite
        // ends.
        vfx.StartCoroutine(vfx.Chomp(pooled));
    }

    private IEnumerator Chomp(bool pooled)
    {
        SetTeethColor(1f);

        float t = 0f;
        while (t < SnapSeconds)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / SnapSeconds);
            // Accelerating close, so the jaws meet with a snap rather than a slide.
            float gap = OpenGap * (1f - k * k);
            upperJaw.localPosition = new Vector3(0f, gap, 0f);
            lowerJaw.localPosition = new Vector3(0f, -gap, 0f);
            yield return null;
        }
        // Set exactly to zero, since the last frame's k may not land on 1.
        upperJaw.localPosition = Vector3.zero;
        lowerJaw.localPosition = Vector3.zero;

        yield return new WaitForSeconds(HoldSeconds);

        t = 0f;
        while (t < FadeSeconds)
        {
            t += Time.deltaTime;
            SetTeethColor(1f - Mathf.Clamp01(t / FadeSeconds));
            yield return null;
        }

        // The jaws are left open so the next use from the pool starts in the same pose.
        upperJaw.localPosition = new Vector3(0f, OpenGap, 0f);
        lowerJaw.localPosition = new Vector3(0f, -OpenGap, 0f);
        if (pooled && PoolManager.Instance != null) PoolManager.Instance.ReturnBiteVFX(gameObject);
        else Destroy(gameObject);
    }

    private void SetTeethColor(float alpha)
    {
        // Alpha fades the tooth colour and scales the glow down with it, reaching black at 0.
        Color c = new Color(ToothColor.r, ToothColor.g, ToothColor.b, alpha);
        for (int i = 0; i < teeth.Length; i++)
        {
            if (teeth[i] != null) MaterialHelper.SetBaseAndEmission(teeth[i], c, ToothGlow * alpha);
        }
    }
}
