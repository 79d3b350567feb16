using System.Collections;
using UnityEngine;

/// <summary>
/// The generic enemy death for bodies without their own death animation: a burst of pooled
/// shards in the body colour, then the body shrinks away and the caller pools or destroys it.
/// </summary>
public static class DeathEffectUtil
{
    private const float ShrinkSeconds = 0.25f;
    private const int BurstCount = 14;
    private static readonly Color FallbackColor = new Color(0.6f, 0.6f, 0.6f, 1f);

    /// <summary>
    /// Plays the death on <paramref name="body"/> and calls <paramref name="onComplete"/> when it
    /// ends. The effect runs on the body's own behaviour, so it stops if the body is pooled or
    /// destroyed first, and onComplete is then never called.
    /// </summary>
    public static void Play(GameObject body, System.Action onComplete)
    {
        MonoBehaviour host = body != null && body.activeInHierarchy ? body.GetComponent<MonoBehaviour>() : null;
        if (host == null)
        {
            onComplete?.Invoke();
            return;
        }
        host.StartCoroutine(PlayRoutine(body.transform, BodyColor(body), onComplete));
    }

    /// <summary>
    /// Throws <paramref name="count"/> pooled shards out from <paramref name="pos"/>: a low,
    /// wide spray that falls back under gravity and fades (DeathShard does the flight).
    /// </summary>
    public static void SpawnShardBurst(Vector3 pos, Color color, int count)
    {
        PoolManager pool = PoolManager.Instance;
        if (pool == null) return;
        for (int i = 0; i < count; i++)
        {
            GameObject shard = pool.GetDeathShard();
            // No pool yet: no shards rather than instantiating mid-combat.
            if (shard == null) return;

            // An even spread around the circle with some jitter, so small bursts do not clump.
            float angle = (i + Random.Range(-0.35f, 0.35f)) / count * Mathf.PI * 2f;
            float speed = Random.Range(2.5f, 5.5f);
            Vector3 velocity = new Vector3(Mathf.Cos(angle) * speed, Random.Range(2f, 4.5f), Mathf.Sin(angle) * speed);

            Transform t = shard.transform;
            t.position = pos + Vector3.up * 0.3f;
            t.rotation = Random.rotation;
            // Init records this scale as the shard's start scale, so it is set first.
            t.localScale = Vector3.one * Random.Range(0.1f, 0.2f);

            shard.SetActive(true);
            DeathShard ds = shard.GetComponent<DeathShard>();
            if (ds != null)
            {
                ds.OnPoolSpawn();
                ds.Init(velocity, Random.Range(0.5f, 0.85f), color);
            }
        }
    }

    private static IEnumerator PlayRoutine(Transform body, Color color, System.Action onComplete)
    {
        SpawnShardBurst(body.position, color, BurstCount);

        // Real time, so the shrink plays through any hit-stop the kill started.
        Vector3 startScale = body.localScale;
        float elapsed = 0f;
        while (elapsed < ShrinkSeconds)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / ShrinkSeconds);
            body.localScale = startScale * (1f - t * t);
            yield return null;
        }
        body.localScale = Vector3.zero;
        onComplete?.Invoke();
    }

    private static Color BodyColor(GameObject body)
    {
        Renderer r = body.GetComponentInChildren<Renderer>();
        Material m = r != null ? r.sharedMaterial : null;
        if (m == null) return FallbackColor;
        Color c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color;
        c.a = 1f;
        return c;
    }
}
