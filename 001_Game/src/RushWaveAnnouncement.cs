using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Banner across the HUD when a rush wave starts (every portal opens at once): it punches in,
/// holds for a moment and fades out.
/// </summary>
public class RushWaveAnnouncement : MonoBehaviour
{
    private static RushWaveAnnouncement instance;

    private const float PunchSeconds = 0.25f;
    private const float HoldSeconds = 1.8f;
    private const float FadeSeconds = 0.6f;

    private CanvasGroup group;
    private RectTransform banner;
    private Coroutine playing;

    /// <summary>Plays the banner, restarting it if one is already up.</summary>
    public static void Trigger()
    {
        // Created the first time it is needed, under the UI canvas. With no canvas the trigger
        // does nothing.
        if (instance == null)
        {
            Canvas canvas = UIHelper.FindUICanvas("RushWaveAnnouncement");
            if (canvas == null) return;
            GameObject go = new GameObject("RushWaveAnnouncement");
            go.transform.SetParent(canvas.transform, false);
            // Added before Build, which casts transform to RectTransform; a plain Transform would
            // fail that cast.
            go.AddComponent<RectTransform>();
            instance = go.AddComponent<RushWaveAnnouncement>();
            instance.Build();
        }
        instance.Play();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Build()
    {
        Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        UIHelper.StretchFull((RectTransform)transform);
        group = gameObject.AddComponent<CanvasGroup>();
        // The banner never takes input, so clicks pass through it to the HUD.
        group.blocksRaycasts = false;
        group.interactable = false;
        group.alpha = 0f;

        GameObject bannerGO = new GameObject("RushBanner");
        bannerGO.transform.SetParent(transform, false);
        banner = bannerGO.AddComponent<RectTransform>();
        banner.anchorMin = new Vector2(0f, 0.62f);
        banner.anchorMax = new Vector2(1f, 0.74f);
        banner.offsetMin = Vector2.zero;
        banner.offsetMax = Vector2.zero;
        Image strip = bannerGO.AddComponent<Image>();
        strip.color = new Color(0.55f, 0.05f, 0.05f, 0.82f);
        strip.raycastTarget = false;

        Text title = MakeText("Title", bannerGO.transform, new Vector2(0f, 0.35f), Vector2.one, font,
            "RUSH WAVE!", 64, new Color(1f, 0.86f, 0.3f));
        title.fontStyle = FontStyle.Bold;
        Outline outline = title.gameObject.AddComponent<Outline>();
        outline.effectColor = Color.black;
        outline.effectDistance = new Vector2(3f, -3f);

        MakeText("Subtitle", bannerGO.transform, Vector2.zero, new Vector2(1f, 0.38f), font,
            "Every portal is open", 28, Color.white);

        bannerGO.SetActive(false);
    }

    private static Text MakeText(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Font font,
        string content, int size, Color color)
    {
        Text t = UIHelper.MakeRect(name, parent, anchorMin, anchorMax).gameObject.AddComponent<Text>();
        t.font = font;
        t.text = content;
        t.fontSize = size;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = color;
        t.raycastTarget = false;
        return t;
    }

    private void Play()
    {
        // StartCoroutine cannot run on an inactive object, so the banner is skipped entirely.
        if (!gameObject.activeInHierarchy) return;
        // A second trigger restarts from the punch instead of layering two runs.
        if (playing != null) StopCoroutine(playing);
        banner.gameObject.SetActive(true);
        playing = StartCoroutine(PlayRoutine());
        SFXManager.Instance?.Play(SFXType.BossPhase, 0.8f);
        HitJuice.Shake(0.25f, 0.3f);
    }

    private IEnumerator PlayRoutine()
    {
        // Real time, so a level-up pause during the banner does not freeze it on screen.
        float t = 0f;
        while (t < PunchSeconds)
        {
            t += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(t / PunchSeconds);
            group.alpha = k;
            // Overshoots, then settles at full size.
            float scale = Mathf.Lerp(1.6f, 1f, k) + Mathf.Sin(k * Mathf.PI) * 0.1f;
            banner.localScale = new Vector3(scale, scale, 1f);
            yield return null;
        }
        group.alpha = 1f;
        banner.localScale = Vector3.one;

        // The whole banner lasts 0.25 + 1.8 + 0.6 = 2.65 s.
        yield return new WaitForSecondsRealtime(HoldSeconds);

        t = 0f;
        while (t < FadeSeconds)
        {
            t += Time.unscaledDeltaTime;
            group.alpha = 1f - Mathf.Clamp01(t / FadeSeconds);
            yield return null;
        }
        group.alpha = 0f;
        banner.gameObject.SetActive(false);
        // Cleared so a later Play does not stop a finished coroutine.
        playing = null;
    }
}
