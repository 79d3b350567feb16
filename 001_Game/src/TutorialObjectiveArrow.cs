using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Points the player at the step's objective. On screen it bobs just above the target, pointing down at it
/// (below it, pointing up, when there's no room above); off screen it rides the screen edge on the line from
/// the centre toward the target, pointing out at it.
/// </summary>
public class TutorialObjectiveArrow : MonoBehaviour
{
    private const int SortOrder = 1005;                  // over the veil (1000), under the tour bubble (1010)
    private const float ArrowWidth = 56f;                // canvas units
    private const float ArrowLength = 64f;
    private const float Gap = 14f;                       // px between the arrow's tip and the target
    private const float EdgeMargin = 0.06f;              // off-screen arrow keeps this fraction clear of the edge
    private const float BobAmplitude = 10f;              // px
    private const float BobSpeed = 5f;
    private static readonly Color ArrowColor = new Color(1f, 0.86f, 0.35f, 1f);

    public static TutorialObjectiveArrow Instance { get; private set; }

    private RectTransform arrow;

    public static TutorialObjectiveArrow Get()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("TutorialObjectiveArrowCanvas");
            UIHelper.AddOverlayCanvas(go, SortOrder, 0.5f);
            Instance = go.AddComponent<TutorialObjectiveArrow>();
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
        GameObject go = new GameObject("ObjectiveArrow", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(transform, false);
        arrow = go.GetComponent<RectTransform>();
        // Pivot at the tip, so placing the pivot places the point of the arrow.
        arrow.pivot = new Vector2(0.5f, 1f);
        arrow.sizeDelta = new Vector2(ArrowWidth, ArrowLength);
        Image img = go.GetComponent<Image>();
        img.sprite = UIHelper.MakeArrowSprite(32, 40, 18, 0.18f, new Vector2(0.5f, 1f));
        img.color = ArrowColor;
        // It only points; a press on the target must reach the target.
        img.raycastTarget = false;
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>Points at a screen rect (pixels); called every frame while the step has an objective.</summary>
    public void PointAt(Rect screenRect, bool onscreen)
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        float bob = Mathf.Sin(Time.unscaledTime * BobSpeed) * BobAmplitude;
        float w = Screen.width, h = Screen.height;
        Vector2 tip;
        Vector2 dir;                                      // the way the arrow points
        if (onscreen)
        {
            float len = ArrowLength * ScaleFactor();
            bool roomAbove = screenRect.yMax + Gap + len + BobAmplitude < h;
            if (roomAbove)
            {
                tip = new Vector2(screenRect.center.x, screenRect.yMax + Gap + Mathf.Abs(bob));
                dir = Vector2.down;
            }
            else
            {
                tip = new Vector2(screenRect.center.x, screenRect.yMin - Gap - Mathf.Abs(bob));
                dir = Vector2.up;
            }
        }
        else
        {
            Vector2 centre = new Vector2(w * 0.5f, h * 0.5f);
            Vector2 d = screenRect.center - centre;
            if (d.sqrMagnitude < 1f) d = Vector2.up;
            dir = d.normalized;
            // Scale the centre-to-target line until it meets the inset screen edge.
            float halfW = w * (0.5f - EdgeMargin), halfH = h * (0.5f - EdgeMargin);
            float tx = Mathf.Abs(dir.x) > 0.0001f ? halfW / Mathf.Abs(dir.x) : float.MaxValue;
            float ty = Mathf.Abs(dir.y) > 0.0001f ? halfH / Mathf.Abs(dir.y) : float.MaxValue;
            tip = centre + dir * (Mathf.Min(tx, ty) + bob * 0.5f);
        }

        arrow.anchorMin = new Vector2(tip.x / w, tip.y / h);
        arrow.anchorMax = arrow.anchorMin;
        arrow.anchoredPosition = Vector2.zero;
        arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
    }

    // The canvas scale the CanvasScaler applies (1920x1080 reference, width/height matched halfway).
    private static float ScaleFactor()
    {
        float lw = Mathf.Log(Screen.width / 1920f, 2f);
        float lh = Mathf.Log(Screen.height / 1080f, 2f);
        return Mathf.Pow(2f, Mathf.Lerp(lw, lh, 0.5f));
    }
}
