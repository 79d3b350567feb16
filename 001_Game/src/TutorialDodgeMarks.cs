/*
 * Shows a dodge tally on its own lazily created overlay canvas: a centred row of circular marks
 * with a "DODGES n / total" caption above it. Get builds the canvas once and leaves it inactive,
 * Show sizes and resets the row, SetCount and Fail change the count, and CompleteAndHide fills
 * every mark before a coroutine holds, fades and deactivates it. Refresh turns count, the
 * red-flash deadline and each mark's pop start time into colours, scales and caption text, both
 * after every change and every frame from Update. All timing uses unscaled time, so the animations
 * keep running while the game's time scale is zero.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The dodge lesson's tally: a row of marks under the top of the screen that fill as clean dodges are counted,
/// flash red and empty when a lunge lands, and fill all the way before fading out when the lesson is done.
/// </summary>
public class TutorialDodgeMarks : MonoBehaviour
{
    private const int SortOrder = 1004;                  // over the run HUD, under the tour's arrow and bubble
    private const float MarkSize = 54f;                  // canvas units
    private const float MarkSpacing = 72f;
    private const float RowY = 0.80f;                    // viewport height of the row
    private const float PopSeconds = 0.25f;
    private const float FailSeconds = 0.45f;
    private const float CompleteHoldSeconds = 0.9f;
    private const float FadeSeconds = 0.3f;
    private static readonly Color EmptyColor = new Color(1f, 1f, 1f, 0.28f);
    private static readonly Color FilledColor = new Color(0.45f, 0.95f, 0.45f, 1f);
    private static readonly Color FailColor = new Color(1f, 0.3f, 0.25f, 1f);

    public static TutorialDodgeMarks Instance { get; private set; }

    private RectTransform row;
    private Text caption;
    private CanvasGroup group;
    private Image[] marks = new Image[0];
    /// <summary>
    /// Per-mark time its pop began; -1 means it has not popped and rests at normal scale.
    /// </summary>
    private float[] popStart = new float[0];
    private int count;
    /// <summary>
    /// Deadline of the red flash in unscaled time; -1 is always in the past, so no flash shows.
    /// </summary>
    private float failUntil = -1f;
    private Coroutine finishCo;
    private Sprite markSprite;
    private Font font;

    public static TutorialDodgeMarks Get()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("TutorialDodgeMarksCanvas");
            UIHelper.AddOverlayCanvas(go, SortOrder, 0.5f);
            Instance = go.AddComponent<TutorialDodgeMarks>();
            Instance.Build();
            // Built inactive, so nothing is drawn and Update does not run until Show.
            go.SetActive(false);
        }
        return Instance;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Build()
    {
        group = gameObject.AddComponent<CanvasGroup>();
        // The tally is read, never pressed.
        group.blocksRaycasts = false;
        font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        markSprite = UIHelper.MakeCircleSprite();

        GameObject r = new GameObject("DodgeMarks", typeof(RectTransform));
        r.transform.SetParent(transform, false);
        row = r.GetComponent<RectTransform>();
        row.anchorMin = new Vector2(0.5f, RowY);
        row.anchorMax = new Vector2(0.5f, RowY);
        row.sizeDelta = new Vector2(MarkSpacing * 3f, MarkSize);

        GameObject c = new GameObject("DodgeCount", typeof(RectTransform), typeof(Text));
        c.transform.SetParent(row, false);
        caption = c.GetComponent<Text>();
        caption.font = font;
        caption.fontSize = 24;
        caption.fontStyle = FontStyle.Bold;
        caption.alignment = TextAnchor.MiddleCenter;
        caption.color = Color.white;
        caption.raycastTarget = false;
        RectTransform cr = caption.rectTransform;
        cr.anchorMin = new Vector2(0.5f, 1f);
        cr.anchorMax = new Vector2(0.5f, 1f);
        cr.pivot = new Vector2(0.5f, 0f);
        cr.sizeDelta = new Vector2(320f, 34f);
        cr.anchoredPosition = new Vector2(0f, 8f);
    }

    /// <summary>Shows <paramref name="total"/> empty marks.</summary>
    public void Show(int total)
    {
        StopFinish();
        // The mark objects are reused when the total is unchanged and rebuilt only when it
        // differs.
        if (total != marks.Length) RebuildMarks(total);
        count = 0;
        failUntil = -1f;
        group.alpha = 1f;
        gameObject.SetActive(true);
        Refresh();
    }

    /// <summary>Fills the first <paramref name="n"/> marks; a newly filled one pops.</summary>
    public void SetCount(int n)
    {
        n = Mathf.Clamp(n, 0, marks.Length);
        // Only marks that cross from empty to filled get a pop; for example, going from count 1 to
        // SetCount(3) stamps marks 1 and 2, and lowering the count stamps nothing.
        for (int i = count; i < n; i++) popStart[i] = Time.unscaledTime;
        count = n;
        // A new fill cuts a red flash short, while SetCount(0) lets it run out.
        if (n > 0) failUntil = -1f;
        Refresh();
    }

    /// <summary>A lunge landed: the count is gone, and the row flashes red to say so.</summary>
    public void Fail()
    {
        count = 0;
        failUntil = Time.unscaledTime + FailSeconds;
        Refresh();
    }

    /// <summary>Fills every mark, holds a moment, then fades out.</summary>
    public void CompleteAndHide()
    {
        // Unity will not start a coroutine on an inactive object, so a hidden tally ignores the
        // call.
        if (!gameObject.activeSelf) return;
        SetCount(marks.Length);
        // Stops any earlier finish so two fades never fight over alpha.
        StopFinish();
        finishCo = StartCoroutine(FinishRoutine());
    }

    public void Hide()
    {
        StopFinish();
        gameObject.SetActive(false);
    }

    private void StopFinish()
    {
        if (finishCo != null)
        {
            StopCoroutine(finishCo);
            finishCo = null;
        }
    }

    private IEnumerator FinishRoutine()
    {
        yield return new WaitForSecondsRealtime(CompleteHoldSeconds);
        float t = 0f;
        while (t < FadeSeconds)
        {
            t += Time.unscaledDeltaTime;
            // Alpha falls linearly, for example to 0.5 at 0.15 s of the 0.3 s fade.
            group.alpha = 1f - Mathf.Clamp01(t / FadeSeconds);
            yield return null;
        }
        finishCo = null;
        gameObject.SetActive(false);
    }

    private void RebuildMarks(int total)
    {
        for (int i = 0; i < marks.Length; i++)
            if (marks[i] != null) Destroy(marks[i].gameObject);
        marks = new Image[total];
        popStart = new float[total];
        // Centres the row on its anchor; with 3 marks the x offsets are -72, 0 and 72.
        float first = -(total - 1) * 0.5f * MarkSpacing;
        for (int i = 0; i < total; i++)
        {
            GameObject go = new GameObject("Mark" + (i + 1), typeof(RectTransform), typeof(Image));
            go.transform.SetParent(row, false);
            Image img = go.GetComponent<Image>();
            img.sprite = markSprite;
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(MarkSize, MarkSize);
            rt.anchoredPosition = new Vector2(first + i * MarkSpacing, 0f);
            marks[i] = img;
            popStart[i] = -1f;
        }
        // Max keeps the row's width above zero when the total is 0.
        row.sizeDelta = new Vector2(MarkSpacing * Mathf.Max(1, total), MarkSize);
    }

    private void Update()
    {
        Refresh();
    }

    private void Refresh()
    {
        // While flashing, every mark turns red whatever the count.
        bool failing = Time.unscaledTime < failUntil;
        for (int i = 0; i < marks.Length; i++)
        {
            marks[i].color = failing ? FailColor : (i < count ? FilledColor : EmptyColor);
            // p runs from 0 to 1 over PopSeconds; a mark that never popped uses 1.
            float p = popStart[i] < 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - popStart[i]) / PopSeconds);
            // The scale peaks at 1.35 when p is 0.5 and returns to 1 at both ends.
            float scale = 1f + 0.35f * Mathf.Sin(p * Mathf.PI);
            marks[i].rectTransform.localScale = new Vector3(scale, scale, 1f);
        }
        caption.text = "DODGES " + count + " / " + marks.Length;
        caption.color = failing ? FailColor : Color.white;
    }
}
