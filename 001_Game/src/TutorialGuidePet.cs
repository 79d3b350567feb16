using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sprout on the menu layer: a little sprite that flies between screen spots beside the speech bubble and
/// bobs while the bubble types. Over the world the orb stands in for it (TutorialGuideOrb).
/// </summary>
public class TutorialGuidePet : MonoBehaviour
{
    private const int SortOrder = 1015;                 // above the tour bubble (1010) whose tail points here
    private const float Size = 140f;                    // canvas units; TutorialManager keeps 70 px of clearance per side
    private const float FlySmoothTime = 0.22f;
    private const float FlyMaxSpeed = 4000f;            // px per second
    private const float ArriveDistance = 2f;            // px
    private const float BobAmplitude = 6f;
    private const float BobSpeed = 2.4f;
    private const float TalkSpeed = 18f;

    private static TutorialGuidePet instance;

    private RectTransform root;
    private RectTransform bodyRect;
    private RectTransform mouth;

    private Vector2 positionPx;
    private Vector2 targetPx;
    private Vector3 velocity;
    private bool everShown;
    private bool talking;

    public static TutorialGuidePet Get()
    {
        if (instance == null)
        {
            GameObject go = new GameObject("TutorialGuidePetCanvas");
            UIHelper.AddOverlayCanvas(go, SortOrder, 0.5f);
            instance = go.AddComponent<TutorialGuidePet>();
            instance.Build();
            go.SetActive(false);
        }
        return instance;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The pet's on-screen rect; the bubble's tail points at its centre.</summary>
    public RectTransform Rect => root;

    /// <summary>True while still travelling toward the last FlyTo spot. A hidden pet teleports, so it never moves.</summary>
    public bool IsMoving => gameObject.activeSelf && Vector2.Distance(positionPx, targetPx) > ArriveDistance;

    /// <summary>True while Sprout is away grabbing loot as the orb; the pet is not re-targeted meanwhile.</summary>
    public bool IsFetching => TutorialGuideOrb.Instance != null && TutorialGuideOrb.Instance.IsFetching;

    private void Build()
    {
        GameObject r = new GameObject("GuidePet", typeof(RectTransform));
        r.transform.SetParent(transform, false);
        root = r.GetComponent<RectTransform>();
        root.sizeDelta = new Vector2(Size, Size);

        Sprite circle = UIHelper.MakeCircleSprite();

        // The body bobs inside the root, so the root's position is only ever the flight position.
        bodyRect = MakeImage("Body", root, circle, new Color(0.42f, 0.80f, 0.36f), Vector2.zero, new Vector2(Size * 0.78f, Size * 0.78f));
        RectTransform leaf = MakeImage("Leaf", bodyRect, circle, new Color(0.24f, 0.62f, 0.25f), new Vector2(12f, Size * 0.42f), new Vector2(Size * 0.36f, Size * 0.2f));
        leaf.localRotation = Quaternion.Euler(0f, 0f, 28f);
        MakeImage("EyeL", bodyRect, circle, new Color(0.10f, 0.14f, 0.10f), new Vector2(-18f, 10f), new Vector2(14f, 18f));
        MakeImage("EyeR", bodyRect, circle, new Color(0.10f, 0.14f, 0.10f), new Vector2(18f, 10f), new Vector2(14f, 18f));
        mouth = MakeImage("Mouth", bodyRect, circle, new Color(0.45f, 0.16f, 0.16f), new Vector2(0f, -16f), new Vector2(18f, 5f));
    }

    private static RectTransform MakeImage(string name, RectTransform parent, Sprite sprite, Color color, Vector2 pos, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    public void Show()
    {
        if (gameObject.activeSelf) return;
        // The first appearance rises from below the screen; later ones reappear where it was left.
        if (!everShown)
        {
            positionPx = new Vector2(Screen.width * 0.5f, -Size);
            targetPx = positionPx;
            everShown = true;
        }
        velocity = Vector3.zero;
        gameObject.SetActive(true);
        ApplyPosition();
    }

    public void Hide()
    {
        talking = false;
        gameObject.SetActive(false);
    }

    /// <summary>Flies to a screen point (pixels) over the next moments, on unscaled time.</summary>
    public void FlyTo(Vector2 screenPos)
    {
        targetPx = screenPos;
        if (!gameObject.activeSelf)
        {
            positionPx = screenPos;
            velocity = Vector3.zero;
            everShown = true;
        }
    }

    public void SetTalking(bool on)
    {
        talking = on;
    }

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        Vector3 p = Vector3.SmoothDamp(positionPx, targetPx, ref velocity, FlySmoothTime, FlyMaxSpeed, dt);
        positionPx = Vector2.Distance(p, targetPx) <= ArriveDistance * 0.5f ? targetPx : (Vector2)p;
        ApplyPosition();

        float t = Time.unscaledTime;
        bodyRect.anchoredPosition = new Vector2(0f, Mathf.Sin(t * BobSpeed) * BobAmplitude);
        // Flying leans the body into the travel; talking works the mouth.
        bodyRect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Clamp(-velocity.x * 0.01f, -14f, 14f));
        float open = talking ? 5f + 9f * Mathf.Abs(Mathf.Sin(t * TalkSpeed)) : 5f;
        mouth.sizeDelta = new Vector2(18f, open);
    }

    private void ApplyPosition()
    {
        Vector2 a = new Vector2(positionPx.x / Screen.width, positionPx.y / Screen.height);
        root.anchorMin = a;
        root.anchorMax = a;
        root.anchoredPosition = Vector2.zero;
    }
}
