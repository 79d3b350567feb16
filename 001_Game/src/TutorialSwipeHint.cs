using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The move lesson's finger: a fingertip presses on the move half of the screen (the left; the right half
/// attacks) and drags the indicated way, leaving a fading trail, then lifts and starts over.
/// </summary>
public class TutorialSwipeHint : MonoBehaviour
{
    private const int SortOrder = 1004;                  // with the move arrow, under the tour's arrow and bubble
    private static readonly Vector2 Anchor = new Vector2(0.25f, 0.38f);   // viewport centre of the drag
    private const float DragDistance = 220f;             // canvas units
    private const float PressSeconds = 0.2f;
    private const float DragSeconds = 0.7f;
    private const float LiftSeconds = 0.3f;
    private const float RestSeconds = 0.35f;
    private const float TipSize = 72f;
    private const float TrailWidth = 26f;
    private static readonly Color TipColor = new Color(1f, 1f, 1f, 0.9f);
    private static readonly Color TrailColor = new Color(1f, 1f, 1f, 0.35f);

    public static TutorialSwipeHint Instance { get; private set; }

    private RectTransform stage;
    private RectTransform tip;
    private RectTransform trail;
    private Image tipImage;
    private Image trailImage;
    private Vector2 dir = Vector2.down;
    private float cycleStart;

    public static TutorialSwipeHint Get()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("TutorialSwipeHintCanvas");
            UIHelper.AddOverlayCanvas(go, SortOrder, 0.5f);
            Instance = go.AddComponent<TutorialSwipeHint>();
            Instance.Build();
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
        Sprite circle = UIHelper.MakeCircleSprite();

        GameObject s = new GameObject("SwipeHint", typeof(RectTransform));
        s.transform.SetParent(transform, false);
        stage = s.GetComponent<RectTransform>();
        stage.anchorMin = Anchor;
        stage.anchorMax = Anchor;
        stage.sizeDelta = Vector2.zero;

        // The trail is built first so it draws under the fingertip.
        GameObject t = new GameObject("Trail", typeof(RectTransform), typeof(Image));
        t.transform.SetParent(stage, false);
        trail = t.GetComponent<RectTransform>();
        trail.pivot = new Vector2(0.5f, 0f);
        trailImage = t.GetComponent<Image>();
        trailImage.sprite = circle;
        trailImage.raycastTarget = false;

        GameObject f = new GameObject("Fingertip", typeof(RectTransform), typeof(Image));
        f.transform.SetParent(stage, false);
        tip = f.GetComponent<RectTransform>();
        tip.sizeDelta = new Vector2(TipSize, TipSize);
        tipImage = f.GetComponent<Image>();
        tipImage.sprite = circle;
        // A hint over the play area must never take the touch that steers.
        tipImage.raycastTarget = false;
    }

    /// <summary>Loops a drag the given way (a screen direction).</summary>
    public void Show(Vector2 direction)
    {
        dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.down;
        cycleStart = Time.unscaledTime;
        gameObject.SetActive(true);
        Animate();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private void Update()
    {
        Animate();
    }

    private void Animate()
    {
        float cycle = PressSeconds + DragSeconds + LiftSeconds + RestSeconds;
        float t = Mathf.Repeat(Time.unscaledTime - cycleStart, cycle);
        Vector2 from = -dir * (DragDistance * 0.5f);

        float along;                                     // 0..1 along the drag
        float alpha;
        float press;                                     // 1 = finger down
        if (t < PressSeconds)
        {
            along = 0f;
            press = t / PressSeconds;
            alpha = press;
        }
        else if (t < PressSeconds + DragSeconds)
        {
            along = Mathf.SmoothStep(0f, 1f, (t - PressSeconds) / DragSeconds);
            press = 1f;
            alpha = 1f;
        }
        else if (t < PressSeconds + DragSeconds + LiftSeconds)
        {
            along = 1f;
            press = 1f - (t - PressSeconds - DragSeconds) / LiftSeconds;
            alpha = press;
        }
        else
        {
            along = 1f;
            press = 0f;
            alpha = 0f;
        }

        Vector2 at = from + dir * (DragDistance * along);
        tip.anchoredPosition = at;
        // A pressed fingertip reads a little smaller, as if pushed into the glass.
        float scale = Mathf.Lerp(1.15f, 0.9f, press);
        tip.localScale = new Vector3(scale, scale, 1f);
        Color c = TipColor;
        c.a *= alpha;
        tipImage.color = c;

        float length = DragDistance * along;
        trail.anchoredPosition = from;
        trail.sizeDelta = new Vector2(TrailWidth, length);
        trail.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
        Color tc = TrailColor;
        tc.a *= alpha;
        trailImage.color = tc;
    }
}
