using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The move lesson's arrow: it stands beside the player pointing the way to go, as that way looks through the
/// camera, and fills from tail to tip while the player pushes that way. Full once the push has been held for
/// FillSeconds in all.
/// </summary>
public class TutorialMoveArrows : MonoBehaviour
{
    public enum Dir { Left, Right, Up, Down }

    private const int SortOrder = 1004;                  // over the run HUD, under the tour's arrow and bubble
    private const float FillSeconds = 0.8f;              // of pushing the right way
    private const float AlignDot = 0.7f;                 // how close to the arrow's way a push must be (about 45 degrees)
    private const float ArrowWidth = 90f;                // canvas units
    private const float ArrowLength = 120f;
    private const float PlayerDistance = 150f;           // px from the player's screen spot to the arrow's tail
    private const float PopSeconds = 0.3f;
    private static readonly Color TrackColor = new Color(1f, 1f, 1f, 0.3f);
    private static readonly Color FillColor = new Color(1f, 0.86f, 0.35f, 1f);
    private static readonly Color FullColor = new Color(0.45f, 0.95f, 0.45f, 1f);

    public static TutorialMoveArrows Instance { get; private set; }

    private RectTransform arrow;
    private Image fill;
    private Dir dir;
    private float progress;
    private float filledAt = -1f;

    public static TutorialMoveArrows Get()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("TutorialMoveArrowsCanvas");
            UIHelper.AddOverlayCanvas(go, SortOrder, 0.5f);
            Instance = go.AddComponent<TutorialMoveArrows>();
            Instance.Build();
            go.SetActive(false);
        }
        return Instance;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>True once the shown arrow has been filled by the player's push.</summary>
    public bool Filled => gameObject.activeSelf && progress >= 1f;

    private void Build()
    {
        Sprite sprite = UIHelper.MakeArrowSprite(36, 48, 20, 0.2f, new Vector2(0.5f, 0f));

        GameObject a = new GameObject("MoveArrow", typeof(RectTransform), typeof(Image));
        a.transform.SetParent(transform, false);
        arrow = a.GetComponent<RectTransform>();
        // Pivot at the tail, so the arrow grows out from beside the player.
        arrow.pivot = new Vector2(0.5f, 0f);
        arrow.sizeDelta = new Vector2(ArrowWidth, ArrowLength);
        Image track = a.GetComponent<Image>();
        track.sprite = sprite;
        track.color = TrackColor;
        track.raycastTarget = false;

        GameObject f = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        f.transform.SetParent(arrow, false);
        RectTransform fr = f.GetComponent<RectTransform>();
        fr.anchorMin = Vector2.zero;
        fr.anchorMax = Vector2.one;
        fr.offsetMin = Vector2.zero;
        fr.offsetMax = Vector2.zero;
        fill = f.GetComponent<Image>();
        fill.sprite = sprite;
        fill.color = FillColor;
        fill.raycastTarget = false;
        // The sprite points up its texture, so a bottom-origin vertical fill runs from tail to tip.
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Vertical;
        fill.fillOrigin = (int)Image.OriginVertical.Bottom;
        fill.fillAmount = 0f;
    }

    /// <summary>Shows an empty arrow pointing <paramref name="d"/>.</summary>
    public void Show(Dir d)
    {
        dir = d;
        progress = 0f;
        filledAt = -1f;
        fill.fillAmount = 0f;
        fill.color = FillColor;
        arrow.localScale = Vector3.one;
        gameObject.SetActive(true);
        Place();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    // Movement input maps straight onto the ground plane: stick x is world x, stick y is world z.
    private static Vector3 WorldDir(Dir d)
    {
        switch (d)
        {
            case Dir.Left: return Vector3.left;
            case Dir.Right: return Vector3.right;
            case Dir.Up: return Vector3.forward;
            default: return Vector3.back;
        }
    }

    private void Update()
    {
        if (progress < 1f)
        {
            PlayerController3D pc = PlayerController3D.Instance;
            // Counts while the player really moves the shown way; a locked or stunned player isn't moving.
            if (pc != null && pc.IsMoving() && Vector3.Dot(pc.GetMoveDirection(), WorldDir(dir)) >= AlignDot)
            {
                progress = Mathf.Min(1f, progress + Time.deltaTime / FillSeconds);
                if (progress >= 1f)
                {
                    filledAt = Time.unscaledTime;
                    fill.color = FullColor;
                }
            }
            fill.fillAmount = progress;
        }
        if (filledAt >= 0f)
        {
            float p = Mathf.Clamp01((Time.unscaledTime - filledAt) / PopSeconds);
            float s = 1f + 0.25f * Mathf.Sin(p * Mathf.PI);
            arrow.localScale = new Vector3(s, s, 1f);
        }
    }

    private void LateUpdate()
    {
        Place();
    }

    // Beside the player, pointing the shown way as the camera sees it.
    private void Place()
    {
        float w = Screen.width, h = Screen.height;
        Vector2 origin = new Vector2(w * 0.5f, h * 0.5f);
        Vector2 screenDir;
        switch (dir)
        {
            case Dir.Left: screenDir = Vector2.left; break;
            case Dir.Right: screenDir = Vector2.right; break;
            case Dir.Up: screenDir = Vector2.up; break;
            default: screenDir = Vector2.down; break;
        }
        Camera cam = Camera.main;
        Transform player = PlayerController3D.Instance != null ? PlayerController3D.Instance.transform : null;
        if (cam != null && player != null)
        {
            Vector3 a = cam.WorldToScreenPoint(player.position);
            Vector3 b = cam.WorldToScreenPoint(player.position + WorldDir(dir));
            if (a.z > 0f && b.z > 0f)
            {
                origin = new Vector2(a.x, a.y);
                Vector2 d = new Vector2(b.x - a.x, b.y - a.y);
                if (d.sqrMagnitude > 0.01f) screenDir = d.normalized;
            }
        }
        Vector2 tail = origin + screenDir * PlayerDistance;
        arrow.anchorMin = new Vector2(tail.x / w, tail.y / h);
        arrow.anchorMax = arrow.anchorMin;
        arrow.anchoredPosition = Vector2.zero;
        arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(screenDir.y, screenDir.x) * Mathf.Rad2Deg - 90f);
    }
}
