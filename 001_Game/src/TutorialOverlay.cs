using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tour's veil: dims the whole screen, or everything but a hole over the step's target (a UI anchor,
/// a world object seen through the main camera, or a plain screen rect). The four dim panels around the
/// hole take the raycasts, so only the highlighted target can be pressed.
/// </summary>
public class TutorialOverlay : MonoBehaviour
{
    private enum Mode { Dim, Anchor, World, ScreenRect }

    private const int SortOrder = 1000;                 // above the menu (999), below the tour bubble (1010)
    private static readonly Color DimColor = new Color(0f, 0f, 0f, 0.62f);
    private static readonly Color RingColor = new Color(1f, 0.86f, 0.35f, 1f);
    private const float RingThickness = 4f;
    private const float RingPulseSpeed = 4f;

    private static TutorialOverlay instance;

    private RectTransform dimTop, dimBottom, dimLeft, dimRight;
    private RectTransform ringTop, ringBottom, ringLeft, ringRight;
    private Image[] ringImages;

    private Mode mode = Mode.Dim;
    private string anchorKey;
    private Transform worldTarget;
    private Vector3 worldOffset;
    private float worldScreenRadius;
    private Rect screenRect;
    private float padding;

    public static TutorialOverlay Get()
    {
        if (instance == null)
        {
            GameObject go = new GameObject("TutorialOverlayCanvas");
            UIHelper.AddOverlayCanvas(go, SortOrder, 0.5f);
            go.AddComponent<GraphicRaycaster>();
            instance = go.AddComponent<TutorialOverlay>();
            instance.Build();
            go.SetActive(false);
        }
        return instance;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Build()
    {
        dimTop = MakePanel("DimTop", DimColor, true).rectTransform;
        dimBottom = MakePanel("DimBottom", DimColor, true).rectTransform;
        dimLeft = MakePanel("DimLeft", DimColor, true).rectTransform;
        dimRight = MakePanel("DimRight", DimColor, true).rectTransform;
        // The ring only frames the hole; it must never swallow the press meant for the target.
        Image rt = MakePanel("RingTop", RingColor, false);
        Image rb = MakePanel("RingBottom", RingColor, false);
        Image rl = MakePanel("RingLeft", RingColor, false);
        Image rr = MakePanel("RingRight", RingColor, false);
        ringTop = rt.rectTransform; ringBottom = rb.rectTransform; ringLeft = rl.rectTransform; ringRight = rr.rectTransform;
        ringImages = new[] { rt, rb, rl, rr };
        Layout();
    }

    private Image MakePanel(string name, Color color, bool blocksInput)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(transform, false);
        Image img = go.GetComponent<Image>();
        img.color = color;
        img.raycastTarget = blocksInput;
        return img;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        Layout();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        worldTarget = null;
    }

    /// <summary>A plain full-screen veil with no hole.</summary>
    public void DimAll()
    {
        mode = Mode.Dim;
        worldTarget = null;
        Layout();
    }

    /// <summary>Opens the hole over a registered UI anchor. An anchor that isn't built yet dims until it appears.</summary>
    public void HighlightAnchor(string key, float pad)
    {
        mode = Mode.Anchor;
        anchorKey = key;
        padding = pad;
        worldTarget = null;
        Layout();
    }

    /// <summary>Opens the hole over a world object, following it as it or the camera moves.</summary>
    public void HighlightWorld(Transform target, Vector3 offset, float screenRadius, float pad)
    {
        mode = Mode.World;
        worldTarget = target;
        worldOffset = offset;
        worldScreenRadius = screenRadius;
        padding = pad;
        Layout();
    }

    public void HighlightScreenRect(Rect rect, float pad)
    {
        mode = Mode.ScreenRect;
        screenRect = rect;
        padding = pad;
        worldTarget = null;
        Layout();
    }

    // Late, so a camera that follows in LateUpdate or a panel that slid this frame is already in place.
    private void LateUpdate()
    {
        Layout();
        float a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * RingPulseSpeed);
        for (int i = 0; i < ringImages.Length; i++)
        {
            Color c = RingColor;
            c.a = a;
            ringImages[i].color = c;
        }
    }

    private bool TryHole(out Rect hole)
    {
        hole = default;
        switch (mode)
        {
            case Mode.Anchor:
                if (string.IsNullOrEmpty(anchorKey)) return false;
                if (!TutorialAnchors.TryGetRect(anchorKey, out RectTransform rt) || rt == null || !rt.gameObject.activeInHierarchy)
                    return false;
                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                hole = Rect.MinMaxRect(
                    Mathf.Min(corners[0].x, corners[2].x), Mathf.Min(corners[0].y, corners[2].y),
                    Mathf.Max(corners[0].x, corners[2].x), Mathf.Max(corners[0].y, corners[2].y));
                break;
            case Mode.World:
                if (worldTarget == null) return false;
                Camera cam = Camera.main;
                if (cam == null) return false;
                Vector3 s = cam.WorldToScreenPoint(worldTarget.position + worldOffset);
                if (s.z < 0f) return false;
                hole = new Rect(s.x - worldScreenRadius, s.y - worldScreenRadius, worldScreenRadius * 2f, worldScreenRadius * 2f);
                break;
            case Mode.ScreenRect:
                hole = screenRect;
                break;
            default:
                return false;
        }
        hole = Rect.MinMaxRect(hole.xMin - padding, hole.yMin - padding, hole.xMax + padding, hole.yMax + padding);
        float w = Screen.width, h = Screen.height;
        hole = Rect.MinMaxRect(Mathf.Clamp(hole.xMin, 0f, w), Mathf.Clamp(hole.yMin, 0f, h),
                               Mathf.Clamp(hole.xMax, 0f, w), Mathf.Clamp(hole.yMax, 0f, h));
        // A target wholly off screen leaves nothing to press: dim it all.
        return hole.width > 0f && hole.height > 0f;
    }

    private void Layout()
    {
        if (dimTop == null) return;
        float w = Screen.width, h = Screen.height;
        if (!TryHole(out Rect hole))
        {
            Place(dimTop, 0f, 0f, w, h);
            Place(dimBottom, 0f, 0f, 0f, 0f);
            Place(dimLeft, 0f, 0f, 0f, 0f);
            Place(dimRight, 0f, 0f, 0f, 0f);
            SetRingVisible(false);
            return;
        }
        Place(dimBottom, 0f, 0f, w, hole.yMin);
        Place(dimTop, 0f, hole.yMax, w, h);
        Place(dimLeft, 0f, hole.yMin, hole.xMin, hole.yMax);
        Place(dimRight, hole.xMax, hole.yMin, w, hole.yMax);

        SetRingVisible(true);
        float t = RingThickness;
        PlaceEdge(ringTop, hole.xMin, hole.yMax, hole.xMax, hole.yMax, new Vector2(-t, 0f), new Vector2(t, t));
        PlaceEdge(ringBottom, hole.xMin, hole.yMin, hole.xMax, hole.yMin, new Vector2(-t, -t), new Vector2(t, 0f));
        PlaceEdge(ringLeft, hole.xMin, hole.yMin, hole.xMin, hole.yMax, new Vector2(-t, 0f), new Vector2(0f, 0f));
        PlaceEdge(ringRight, hole.xMax, hole.yMin, hole.xMax, hole.yMax, new Vector2(0f, 0f), new Vector2(t, 0f));
    }

    private void SetRingVisible(bool on)
    {
        for (int i = 0; i < ringImages.Length; i++)
            if (ringImages[i].gameObject.activeSelf != on) ringImages[i].gameObject.SetActive(on);
    }

    // Screen pixels go in as anchors, so the layout holds whatever the canvas scale is.
    private static void Place(RectTransform r, float xMin, float yMin, float xMax, float yMax)
    {
        float w = Screen.width, h = Screen.height;
        r.anchorMin = new Vector2(xMin / w, yMin / h);
        r.anchorMax = new Vector2(xMax / w, yMax / h);
        r.offsetMin = Vector2.zero;
        r.offsetMax = Vector2.zero;
    }

    private static void PlaceEdge(RectTransform r, float xMin, float yMin, float xMax, float yMax, Vector2 offMin, Vector2 offMax)
    {
        float w = Screen.width, h = Screen.height;
        r.anchorMin = new Vector2(xMin / w, yMin / h);
        r.anchorMax = new Vector2(xMax / w, yMax / h);
        r.offsetMin = offMin;
        r.offsetMax = offMax;
    }
}
