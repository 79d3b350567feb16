using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UI;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

/// <summary>
/// Floating on-screen movement stick. A finger that lands on the left half of the screen (the
/// right half is for attack taps) and not on UI becomes the stick: the base appears under it and
/// the knob follows the finger up to the stick radius. Until a finger is down the stick is hidden
/// and its input is zero.
/// </summary>
public class TouchJoystick : MonoBehaviour
{
    public static TouchJoystick Instance { get; private set; }

    private const float Radius = 110f;     // knob travel for full deflection, in screen pixels
    private const float DeadZone = 0.1f;   // fraction of the radius that still reads as zero
    private static readonly Color BaseTint = new Color(1f, 1f, 1f, 0.35f);
    private static readonly Color KnobTint = new Color(1f, 1f, 1f, 0.7f);

    private const int NoFinger = -1;
    private int fingerId = NoFinger;
    private Vector2 origin;
    private Vector2 input;

    private GameObject stickRoot;
    private RectTransform baseRect;
    private RectTransform knobRect;

    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(this);
            return;
        }
        Instance = this;
        BuildVisual();
    }

    // Touch.activeTouches needs EnhancedTouch on; enabling is counted, so this pairs with OnDisable.
    private void OnEnable()
    {
        EnhancedTouchSupport.Enable();
    }

    private void OnDisable()
    {
        EnhancedTouchSupport.Disable();
        Release();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>A finger is holding the stick.</summary>
    public bool IsActive() => fingerId != NoFinger;

    /// <summary>Stick deflection, each axis -1..1, magnitude at most 1.</summary>
    public Vector2 GetInput() => input;

    private void Update()
    {
        var touches = Touch.activeTouches;

        if (fingerId != NoFinger)
        {
            bool found = false;
            for (int i = 0; i < touches.Count; i++)
            {
                Touch t = touches[i];
                if (t.touchId != fingerId) continue;
                found = true;
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) Release();
                else Follow(t.screenPosition);
                break;
            }
            if (!found) Release();
        }

        if (fingerId != NoFinger) return;

        for (int i = 0; i < touches.Count; i++)
        {
            Touch t = touches[i];
            if (t.phase != TouchPhase.Began) continue;
            if (t.screenPosition.x > Screen.width * 0.5f) continue;
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(t.touchId)) continue;
            Grab(t.touchId, t.screenPosition);
            break;
        }
    }

    private void Grab(int touchId, Vector2 screenPos)
    {
        fingerId = touchId;
        origin = screenPos;
        input = Vector2.zero;
        baseRect.anchoredPosition = origin;
        knobRect.anchoredPosition = Vector2.zero;
        stickRoot.SetActive(true);
    }

    private void Follow(Vector2 screenPos)
    {
        Vector2 offset = screenPos - origin;
        if (offset.magnitude > Radius) offset = offset.normalized * Radius;
        knobRect.anchoredPosition = offset;
        Vector2 raw = offset / Radius;
        input = raw.magnitude < DeadZone ? Vector2.zero : raw;
    }

    private void Release()
    {
        fingerId = NoFinger;
        input = Vector2.zero;
        if (stickRoot != null) stickRoot.SetActive(false);
    }

    private void BuildVisual()
    {
        // Its own overlay canvas, one pixel per unit, so screen positions place the stick directly.
        GameObject canvasGO = new GameObject("TouchJoystickCanvas", typeof(RectTransform));
        canvasGO.transform.SetParent(transform, false);
        Canvas canvas = canvasGO.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;

        stickRoot = new GameObject("Stick", typeof(RectTransform));
        stickRoot.transform.SetParent(canvasGO.transform, false);
        RectTransform rootRect = stickRoot.GetComponent<RectTransform>();
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;

        baseRect = MakeDisc("Base", stickRoot.transform, Radius * 2f, BaseTint);
        // The base is placed by screen position, so it hangs from the bottom-left corner.
        baseRect.anchorMin = Vector2.zero;
        baseRect.anchorMax = Vector2.zero;
        knobRect = MakeDisc("Knob", baseRect, Radius * 0.9f, KnobTint);

        stickRoot.SetActive(false);
    }

    private static RectTransform MakeDisc(string name, Transform parent, float diameter, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image img = go.AddComponent<Image>();
        img.sprite = UITheme.GetRoundedRect(Mathf.RoundToInt(diameter * 0.5f));
        img.type = Image.Type.Sliced;
        img.color = color;
        // Drawn only; taps pass through to whatever is underneath.
        img.raycastTarget = false;
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(diameter, diameter);
        return rt;
    }
}
