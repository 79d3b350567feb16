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
        if (instance == null)
        {
            Canvas canvas = UIHelper.FindUICanvas("RushWaveAnnouncement");
            if (canvas == null) return;
            GameObject go = new GameObject("RushWaveAnnouncement");
            go.transform.SetParent(canvas.transform, false);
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

        RectTransform root = (RectTransform)transform;
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.offsetMin = Vector2.zero;
        root.offsetMax = Vector2.zero;
        group = gameObject.AddComponent<CanvasGroup>();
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

        GameObject titleGO = new GameObject("Title");
        titleGO.transform.SetParent(bannerGO.transform, false);
        RectTransform trt = titleGO.AddComponent<RectTransform>();
        trt.anchorMin = new Vector2(0f, 0.35f);
        trt.anchorMax = Vector2.one;
        trt.offsetMin = Vector2.zero;
        trt.offsetMax = Vector2.zero;
        Text title = titleGO.AddComponent<Text>();
        title.font = font;
        title.text = "RUSH WAVE!";
        title.fontSize = 64;
        title.fontStyle = FontStyle.Bold;
        title.alignment = TextAnchor.MiddleCenter;
        title.color = new Color(1f, 0.86f, 0.3f);
        title.raycastTarget = false;
        Outline outline = titleGO.AddComponent<Outline>();
        outline.effectColor = Color.black;
        outline.effectDistance = new Vector2(3f, -3f);

        GameObject subGO = new GameObject("Subtitle");
        subGO.transform.SetParent(bannerGO.transform, false);
        RectTransform srt = subGO.AddComponent<RectTransform>();
        srt.anchorMin = Vector2.zero;
        srt.anchorMax = new Vector2(1f, 0.38f);
        srt.offsetMin = Vector2.zero;
        srt.offsetMax = Vector2.zero;
        Text sub = subGO.AddComponent<Text>();
        sub.font = font;
        sub.text = "Every portal is open";
        sub.fontSize = 28;
        sub.alignment = TextAnchor.MiddleCenter;
        sub.color = Color.white;
        sub.raycastTarget = false;

        bannerGO.SetActive(false);
    }

    private void Play()
    {
        if (!gameObject.activeInHierarchy) return;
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
        playing = null;
    }
}
