using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The guide's speech bubble. Lines type out on unscaled time (so paused beats still read), and a confirm
/// press (the bubble itself, or the menu confirm) finishes the line being typed, then moves to the next. With
/// holdLast the final line stays up until the caller closes it. The body rests at a preferred viewport point
/// clamped to the rest band, and a tail points at a world object or a screen rect. While the tour allows
/// skipping, a SKIP TOUR button sits on the body's top edge.
/// </summary>
public class TreeSpeechBubble : MonoBehaviour
{
    private enum TailMode { None, World, Screen }

    private const int DefaultSortOrder = 100;
    private const float CharsPerSecond = 45f;
    private const float BodyWidth = 640f;            // canvas units
    private const float PadX = 28f;
    private const float PadTop = 16f;
    private const float PadBottom = 24f;
    private const float NameHeight = 30f;
    private const float MinBodyHeight = 110f;
    private const int LineFontSize = 26;
    private const int NameFontSize = 22;
    private const float TailWidth = 36f;
    private const float TailMinLength = 18f;
    private const float TailMaxLength = 90f;
    private const float TailGap = 12f;                 // the tip stops short of what it points at
    private const float GlideRate = 12f;               // body glide toward its rest spot, per second
    private const float CloseSeconds = 0.15f;
    private const float EdgeMarginX = 0.02f;           // rest band, as fractions of the screen
    private const float EdgeMarginBottom = 0.05f;
    private const float EdgeMarginTop = 0.04f;
    private static readonly Vector2 DefaultViewport = new Vector2(0.5f, 0.62f);
    private static readonly Color BodyColor = new Color(0.99f, 0.97f, 0.90f, 0.97f);
    private static readonly Color LineColor = new Color(0.16f, 0.20f, 0.16f);
    private static readonly Color NameColor = new Color(0.13f, 0.50f, 0.28f);

    private static TreeSpeechBubble instance;

    private Canvas canvas;
    private CanvasGroup group;
    private RectTransform body;
    private Text nameText;
    private Text lineText;
    private Text nextHint;
    private RectTransform tail;
    private GameObject skipButton;
    private Action onSkip;

    private string[] lines;
    private int lineIndex;
    private bool holdLast;
    private Action onDone;
    private bool active;
    private float charsShown;
    private int shownFrame = -1;
    private bool confirmClicked;

    private bool closing;
    private float closeTimer;

    private float bodyHeight = MinBodyHeight;
    private Vector2 restViewport = DefaultViewport;
    private Vector2 centerPx;
    private bool placed;

    private TailMode tailMode = TailMode.None;
    private Transform tailWorld;
    private float tailHeight;
    private RectTransform tailScreen;

    public static TreeSpeechBubble Get()
    {
        if (instance == null)
        {
            GameObject go = new GameObject("TreeSpeechBubbleCanvas");
            Canvas c = UIHelper.AddOverlayCanvas(go, DefaultSortOrder, 0.5f);
            go.AddComponent<GraphicRaycaster>();
            instance = go.AddComponent<TreeSpeechBubble>();
            instance.canvas = c;
            instance.Build();
            go.SetActive(false);
        }
        return instance;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The canvas scale the CanvasScaler applies (1920x1080 reference, width/height matched halfway).</summary>
    public float ScaleFactor
    {
        get
        {
            float lw = Mathf.Log(Screen.width / 1920f, 2f);
            float lh = Mathf.Log(Screen.height / 1080f, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(lw, lh, 0.5f));
        }
    }

    private void Build()
    {
        Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        group = gameObject.AddComponent<CanvasGroup>();

        // The tail is built first so it draws behind the body it grows out of.
        GameObject tailGo = new GameObject("Tail", typeof(RectTransform), typeof(Image));
        tailGo.transform.SetParent(transform, false);
        tail = tailGo.GetComponent<RectTransform>();
        tail.pivot = new Vector2(0.5f, 0f);
        Image tailImg = tailGo.GetComponent<Image>();
        tailImg.sprite = MakeTriangleSprite();
        tailImg.color = BodyColor;
        tailImg.raycastTarget = false;
        tailGo.SetActive(false);

        GameObject bodyGo = new GameObject("SpeechBubble", typeof(RectTransform), typeof(Image), typeof(Button));
        bodyGo.transform.SetParent(transform, false);
        body = bodyGo.GetComponent<RectTransform>();
        body.pivot = new Vector2(0.5f, 0.5f);
        Image bodyImg = bodyGo.GetComponent<Image>();
        bodyImg.color = BodyColor;
        Outline outline = bodyGo.AddComponent<Outline>();
        outline.effectColor = new Color(0.13f, 0.50f, 0.28f, 0.8f);
        outline.effectDistance = new Vector2(2f, 2f);
        Button btn = bodyGo.GetComponent<Button>();
        btn.targetGraphic = bodyImg;
        btn.transition = Selectable.Transition.None;
        // The bubble is read, not navigated: it must not steal the menu's keyboard focus.
        btn.navigation = new Navigation { mode = Navigation.Mode.None };
        btn.onClick.AddListener(() => confirmClicked = true);

        // The speaker's name comes first, so the bubble's button reads as its speaker.
        nameText = MakeText("Speaker", body, font, NameFontSize, FontStyle.Bold, NameColor, TextAnchor.UpperLeft);
        RectTransform nr = nameText.rectTransform;
        nr.anchorMin = new Vector2(0f, 1f);
        nr.anchorMax = new Vector2(1f, 1f);
        nr.pivot = new Vector2(0.5f, 1f);
        nr.offsetMin = new Vector2(PadX, -PadTop - NameHeight);
        nr.offsetMax = new Vector2(-PadX, -PadTop);
        nameText.gameObject.SetActive(false);

        lineText = MakeText("Line", body, font, LineFontSize, FontStyle.Normal, LineColor, TextAnchor.UpperLeft);
        lineText.horizontalOverflow = HorizontalWrapMode.Wrap;
        lineText.verticalOverflow = VerticalWrapMode.Overflow;

        nextHint = MakeText("Next", body, font, 18, FontStyle.Bold, NameColor, TextAnchor.LowerRight);
        RectTransform hr = nextHint.rectTransform;
        hr.anchorMin = new Vector2(1f, 0f);
        hr.anchorMax = new Vector2(1f, 0f);
        hr.pivot = new Vector2(1f, 0f);
        hr.sizeDelta = new Vector2(40f, 24f);
        hr.anchoredPosition = new Vector2(-10f, 4f);
        nextHint.text = "\u25BC";
        nextHint.gameObject.SetActive(false);

        skipButton = UITheme.MakeButton("SkipTourButton", body, new Vector2(0.74f, 1f), new Vector2(1f, 1f), "SKIP TOUR",
            NameColor, () => onSkip?.Invoke(), font, 18);
        RectTransform sr = skipButton.GetComponent<RectTransform>();
        sr.offsetMin = new Vector2(0f, 6f);
        sr.offsetMax = new Vector2(0f, 42f);
        skipButton.SetActive(false);

        LayoutLineRect();
        ApplyBodyRect();
    }

    private static Text MakeText(string name, RectTransform parent, Font font, int size, FontStyle style, Color color, TextAnchor anchor)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        Text t = go.GetComponent<Text>();
        t.font = font;
        t.fontSize = size;
        t.fontStyle = style;
        t.color = color;
        t.alignment = anchor;
        t.raycastTarget = false;
        return t;
    }

    // A white up-pointing wedge; the tail is tinted and rotated toward its target.
    private static Sprite MakeTriangleSprite()
    {
        const int w = 32, h = 32;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            float half = (1f - (y + 0.5f) / h) * w * 0.5f;
            for (int x = 0; x < w; x++)
            {
                float d = half - Mathf.Abs(x + 0.5f - w * 0.5f);
                byte a = (byte)(Mathf.Clamp01(d + 0.5f) * 255f);
                px[y * w + x] = new Color32(255, 255, 255, a);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0f));
    }

    /// <summary>Shows the skip button, which calls skip; null hides it.</summary>
    public void SetSkip(Action skip)
    {
        onSkip = skip;
        skipButton.SetActive(skip != null);
    }

    public void SetCanvasSortingOrder(int order)
    {
        if (canvas != null) canvas.sortingOrder = order;
    }

    public void SetSpeakerName(string speaker)
    {
        bool has = !string.IsNullOrEmpty(speaker);
        nameText.text = has ? speaker : "";
        nameText.gameObject.SetActive(has);
        LayoutLineRect();
        if (active) FitBodyToLine();
    }

    /// <summary>Where the body should rest, as a viewport point; clamped to the rest band.</summary>
    public void SetPreferredViewport(Vector2 viewport)
    {
        restViewport = viewport;
    }

    public void SetWorldTailTarget(Transform target, float height)
    {
        tailMode = TailMode.World;
        tailWorld = target;
        tailHeight = height;
        tailScreen = null;
    }

    public void SetScreenTailTarget(RectTransform target)
    {
        tailMode = TailMode.Screen;
        tailScreen = target;
        tailWorld = null;
    }

    public void HideTail()
    {
        tailMode = TailMode.None;
        tailWorld = null;
        tailScreen = null;
        if (tail != null) tail.gameObject.SetActive(false);
    }

    /// <summary>
    /// Plays the lines in order. holdLast keeps the final line up until Close; otherwise confirming the final
    /// line closes the bubble. onDone runs once the reader is through: the last line confirmed, or the held
    /// line fully typed.
    /// </summary>
    public void ShowMessages(string[] messages, bool holdLastLine, Action done)
    {
        if (messages == null || messages.Length == 0)
        {
            done?.Invoke();
            return;
        }
        lines = messages;
        holdLast = holdLastLine;
        onDone = done;
        active = true;
        closing = false;
        group.alpha = 1f;
        group.blocksRaycasts = true;
        // The press that opened these lines must not also skip the first one.
        shownFrame = Time.frameCount;
        confirmClicked = false;
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        ShowLine(0);
    }

    public bool IsTyping() => active && Mathf.FloorToInt(charsShown) < (lines[lineIndex] ?? "").Length;

    public bool IsDialogueActive() => active;

    public bool IsWaitingOnHeldLine() => active && holdLast && lineIndex == lines.Length - 1 && !IsTyping();

    /// <summary>Ends the dialogue now and fades the bubble out.</summary>
    public void Close()
    {
        if (!active) return;
        active = false;
        lines = null;
        onDone = null;
        nextHint.gameObject.SetActive(false);
        if (!gameObject.activeSelf) return;
        closing = true;
        closeTimer = 0f;
        group.blocksRaycasts = false;
    }

    public void DismissImmediate()
    {
        active = false;
        closing = false;
        lines = null;
        onDone = null;
        placed = false;
        gameObject.SetActive(false);
    }

    /// <summary>The rest band: the range the body's centre may take, in screen pixels.</summary>
    public void GetRestBand(out float minX, out float maxX, out float minY, out float maxY)
    {
        float s = ScaleFactor;
        float halfW = BodyWidth * s * 0.5f;
        float halfH = bodyHeight * s * 0.5f;
        minX = Screen.width * EdgeMarginX + halfW;
        maxX = Screen.width * (1f - EdgeMarginX) - halfW;
        minY = Screen.height * EdgeMarginBottom + halfH;
        maxY = Screen.height * (1f - EdgeMarginTop) - halfH;
        // A screen narrower than the body pins it to the middle.
        if (minX > maxX) minX = maxX = Screen.width * 0.5f;
        if (minY > maxY) minY = maxY = Screen.height * 0.5f;
    }

    /// <summary>The body's rect on screen, in pixels.</summary>
    public Rect BodyScreenRect()
    {
        float s = ScaleFactor;
        float w = BodyWidth * s, h = bodyHeight * s;
        Vector2 c = placed ? centerPx : RestCenterPx();
        return new Rect(c.x - w * 0.5f, c.y - h * 0.5f, w, h);
    }

    private void ShowLine(int i)
    {
        lineIndex = i;
        charsShown = 0f;
        FitBodyToLine();
        lineText.text = "";
        nextHint.gameObject.SetActive(false);
    }

    // The body is sized for the whole line up front, so it doesn't grow while the line types.
    private void FitBodyToLine()
    {
        string full = lines[lineIndex] ?? "";
        string typed = lineText.text;
        lineText.text = full;
        float textH = lineText.preferredHeight;
        lineText.text = typed;
        float nameH = nameText.gameObject.activeSelf ? NameHeight : 0f;
        bodyHeight = Mathf.Max(MinBodyHeight, PadTop + nameH + textH + PadBottom);
        ApplyBodyRect();
    }

    private void LayoutLineRect()
    {
        float top = PadTop + (nameText.gameObject.activeSelf ? NameHeight : 0f);
        RectTransform lr = lineText.rectTransform;
        lr.anchorMin = new Vector2(0f, 0f);
        lr.anchorMax = new Vector2(1f, 1f);
        lr.offsetMin = new Vector2(PadX, PadBottom);
        lr.offsetMax = new Vector2(-PadX, -top);
    }

    private void Update()
    {
        if (closing)
        {
            closeTimer += Time.unscaledDeltaTime;
            group.alpha = 1f - Mathf.Clamp01(closeTimer / CloseSeconds);
            if (closeTimer >= CloseSeconds)
            {
                closing = false;
                placed = false;
                gameObject.SetActive(false);
            }
            return;
        }
        if (!active) return;

        string line = lines[lineIndex] ?? "";
        int before = Mathf.FloorToInt(charsShown);
        if (before < line.Length)
        {
            charsShown = Mathf.Min(line.Length, charsShown + CharsPerSecond * Time.unscaledDeltaTime);
            int now = Mathf.FloorToInt(charsShown);
            if (now != before) lineText.text = line.Substring(0, now);
        }

        bool confirm = confirmClicked
                       || (GameInputManager.Instance != null && GameInputManager.Instance.MenuConfirmPressed);
        confirmClicked = false;
        if (confirm && Time.frameCount != shownFrame) Confirm();
        if (!active) return;

        bool lastLine = lineIndex == lines.Length - 1;
        bool typing = IsTyping();
        nextHint.gameObject.SetActive(!typing && !(lastLine && holdLast));
        if (lastLine && holdLast && !typing && onDone != null)
        {
            Action cb = onDone;
            onDone = null;
            cb();
        }
    }

    private void Confirm()
    {
        string line = lines[lineIndex] ?? "";
        if (Mathf.FloorToInt(charsShown) < line.Length)
        {
            // First press finishes the line being typed.
            charsShown = line.Length;
            lineText.text = line;
            return;
        }
        if (lineIndex < lines.Length - 1)
        {
            ShowLine(lineIndex + 1);
            return;
        }
        // A held line stays until the caller closes it.
        if (holdLast) return;
        Action cb = onDone;
        Close();
        cb?.Invoke();
    }

    // After the camera and any sliding panels have moved this frame.
    private void LateUpdate()
    {
        Vector2 target = RestCenterPx();
        if (!placed)
        {
            centerPx = target;
            placed = true;
        }
        else
        {
            centerPx = Vector2.Lerp(centerPx, target, 1f - Mathf.Exp(-GlideRate * Time.unscaledDeltaTime));
        }
        ApplyBodyRect();
        UpdateTail();
    }

    private Vector2 RestCenterPx()
    {
        GetRestBand(out float minX, out float maxX, out float minY, out float maxY);
        return new Vector2(
            Mathf.Clamp(restViewport.x * Screen.width, minX, maxX),
            Mathf.Clamp(restViewport.y * Screen.height, minY, maxY));
    }

    private void ApplyBodyRect()
    {
        Vector2 c = placed ? centerPx : RestCenterPx();
        Vector2 a = new Vector2(c.x / Screen.width, c.y / Screen.height);
        body.anchorMin = a;
        body.anchorMax = a;
        body.sizeDelta = new Vector2(BodyWidth, bodyHeight);
        body.anchoredPosition = Vector2.zero;
    }

    private void UpdateTail()
    {
        if (!TryTailPoint(out Vector2 target))
        {
            if (tail.gameObject.activeSelf) tail.gameObject.SetActive(false);
            return;
        }
        Rect b = BodyScreenRect();
        if (b.Contains(target))
        {
            if (tail.gameObject.activeSelf) tail.gameObject.SetActive(false);
            return;
        }

        // The tail leaves the body where the line from its centre to the target crosses the edge.
        Vector2 d = target - b.center;
        float tx = Mathf.Abs(d.x) > 0.001f ? (b.width * 0.5f) / Mathf.Abs(d.x) : float.MaxValue;
        float ty = Mathf.Abs(d.y) > 0.001f ? (b.height * 0.5f) / Mathf.Abs(d.y) : float.MaxValue;
        Vector2 edge = b.center + d * Mathf.Min(tx, ty);
        Vector2 dir = d.normalized;
        float s = ScaleFactor;
        // The base tucks 2 px under the body so the two read as one shape.
        Vector2 basePx = edge - dir * 2f * s;
        float length = Mathf.Clamp(Vector2.Distance(basePx, target) - TailGap * s, TailMinLength * s, TailMaxLength * s);

        if (!tail.gameObject.activeSelf) tail.gameObject.SetActive(true);
        Vector2 a = new Vector2(basePx.x / Screen.width, basePx.y / Screen.height);
        tail.anchorMin = a;
        tail.anchorMax = a;
        tail.sizeDelta = new Vector2(TailWidth, length / s);
        tail.anchoredPosition = Vector2.zero;
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
        tail.localRotation = Quaternion.Euler(0f, 0f, angle);
    }

    private bool TryTailPoint(out Vector2 point)
    {
        point = default;
        switch (tailMode)
        {
            case TailMode.World:
                if (tailWorld == null) return false;
                Camera cam = Camera.main;
                if (cam == null) return false;
                Vector3 sp = cam.WorldToScreenPoint(tailWorld.position + Vector3.up * tailHeight);
                if (sp.z < 0f) return false;
                point = new Vector2(sp.x, sp.y);
                return true;
            case TailMode.Screen:
                // A target that isn't on screen (a hidden pet, a closed panel) gets no tail.
                if (tailScreen == null || !tailScreen.gameObject.activeInHierarchy) return false;
                Vector3[] corners = new Vector3[4];
                tailScreen.GetWorldCorners(corners);
                point = new Vector2((corners[0].x + corners[2].x) * 0.5f, (corners[0].y + corners[2].y) * 0.5f);
                return true;
            default:
                return false;
        }
    }
}
