using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Shared look of the code-built UI: the light "glass" palette, the fonts, the generated sprites
/// (rounded rects, soft shadows, currency icons) and the small builders the menus, the store, the
/// level-up cards and the transaction chip put together.
/// </summary>
public static class UITheme
{
    // ── Palette: frosted white glass over the sky-blue hub, dark blue-grey ink ──
    // The ink and accent values are the inventory palette of MainMenuUI, so themed and hand-built
    // screens read as one UI.
    public static readonly Color BgPanel = new Color(0.97f, 0.985f, 1f, 0.93f);
    public static readonly Color BgCard = new Color(1f, 1f, 1f, 0.82f);
    public static readonly Color BgCardHover = new Color(1f, 1f, 1f, 0.96f);
    // Also the empty track under progress fills, so it stays a step darker than the cards.
    public static readonly Color BgCardLocked = new Color(0.84f, 0.875f, 0.93f, 0.92f);
    public static readonly Color BgFeatured = new Color(0.95f, 0.93f, 1f, 0.94f);

    public static readonly Color TextPrimary = new Color(0.118f, 0.165f, 0.267f);
    public static readonly Color TextSecondary = new Color(0.318f, 0.38f, 0.541f);
    public static readonly Color TextMuted = new Color(0.541f, 0.592f, 0.698f);
    public static readonly Color TextOnGold = new Color(0.353f, 0.227f, 0.055f);

    public static readonly Color AccentPrimary = new Color(0.24f, 0.55f, 0.95f);
    public static readonly Color AccentGold = new Color(0.961f, 0.761f, 0.294f);
    public static readonly Color AccentEmerald = new Color(0.176f, 0.725f, 0.416f);
    public static readonly Color AccentPurple = new Color(0.604f, 0.247f, 0.847f);
    public static readonly Color AccentRose = new Color(0.92f, 0.34f, 0.55f);
    public static readonly Color AccentRed = new Color(0.88f, 0.27f, 0.3f);

    // Button labels switch from white to ink above this background luminance.
    const float LightBackgroundLuminance = 0.6f;
    // Icons are drawn at this edge length with 3×3 supersampling.
    const int IconSize = 64;
    const int IconSamples = 3;
    // A hair space (U+200A) per step of letter-spacing.
    const char HairSpace = '\u200A';

    static Font uiFont;
    static Sprite whitePixel;
    static Sprite mcIcon;
    static Sprite ccIcon;
    static Sprite usdIcon;
    static readonly Dictionary<int, Sprite> roundedRects = new Dictionary<int, Sprite>();
    static readonly Dictionary<int, Sprite> softShadows = new Dictionary<int, Sprite>();

    // ───────────────────────────── Fonts ─────────────────────────────

    public static Font GetFont()
    {
        if (uiFont == null)
        {
            uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Older editors ship the same face as Arial.ttf.
            if (uiFont == null) uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
        return uiFont;
    }

    // The build ships only the built-in face; headings get their weight from FontStyle.Bold at
    // the call sites.
    public static Font GetDisplayFont()
    {
        return GetFont();
    }

    // ───────────────────────────── Sprites ─────────────────────────────

    /// <summary>
    /// White rounded rectangle with anti-aliased alpha corners of the given radius in pixels,
    /// meant for Image.Type.Sliced and tinted by Image.color. One texture per radius.
    /// </summary>
    public static Sprite GetRoundedRect(int radius)
    {
        radius = Mathf.Max(0, radius);
        if (roundedRects.TryGetValue(radius, out Sprite cached) && cached != null) return cached;

        // Two corners plus a 2 px stretchable middle on each axis.
        int size = radius * 2 + 2;
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = DistanceOutsideCore(x, y, size, radius);
                // Half a pixel of ramp either side of the arc gives a smooth edge.
                float a = Mathf.Clamp01(radius - d + 0.5f);
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }
        Sprite sprite = MakeSprite(px, size, "UITheme.RoundedRect." + radius);
        roundedRects[radius] = sprite;
        return sprite;
    }

    /// <summary>
    /// White rounded blob whose alpha fades out smoothly over the given radius: drop shadows,
    /// glows and bokeh. Sliced, so the falloff keeps its width at any size.
    /// </summary>
    public static Sprite GetSoftShadow(int radius)
    {
        radius = Mathf.Max(1, radius);
        if (softShadows.TryGetValue(radius, out Sprite cached) && cached != null) return cached;

        int size = radius * 2 + 2;
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = DistanceOutsideCore(x, y, size, radius);
                float t = Mathf.Clamp01(1f - d / radius);
                px[y * size + x] = new Color(1f, 1f, 1f, t * t * (3f - 2f * t));
            }
        }
        Sprite sprite = MakeSprite(px, size, "UITheme.SoftShadow." + radius);
        softShadows[radius] = sprite;
        return sprite;
    }

    public static Sprite GetWhitePixel()
    {
        if (whitePixel != null) return whitePixel;
        var px = new Color[4 * 4];
        for (int i = 0; i < px.Length; i++) px[i] = Color.white;
        whitePixel = MakeSprite(px, 4, "UITheme.WhitePixel");
        return whitePixel;
    }

    /// <summary>Monster Core: a round core inside a faint aura ring. White, tinted by the caller.</summary>
    public static Sprite GetMcIcon()
    {
        if (mcIcon == null) mcIcon = MakeIcon("UITheme.McIcon", McCoverage);
        return mcIcon;
    }

    /// <summary>Crystal Core: a tall faceted crystal. White, tinted by the caller.</summary>
    public static Sprite GetCcIcon()
    {
        if (ccIcon == null) ccIcon = MakeIcon("UITheme.CcIcon", CcCoverage);
        return ccIcon;
    }

    /// <summary>USD: a coin rim around a dollar sign. White, tinted by the caller.</summary>
    public static Sprite GetUsdIcon()
    {
        if (usdIcon == null) usdIcon = MakeIcon("UITheme.UsdIcon", UsdCoverage);
        return usdIcon;
    }

    // ───────────────────────────── Builders ─────────────────────────────

    /// <summary>
    /// Text child stretched over its parent; callers re-anchor it as they need.
    /// </summary>
    public static Text MakeText(Transform parent, string name, string text, int fontSize,
                                TextAnchor anchor, Color color, bool bold = false)
    {
        RectTransform rt = NewRect(name, parent);
        Text t = rt.gameObject.AddComponent<Text>();
        t.font = GetFont();
        t.text = text;
        t.fontSize = fontSize;
        t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        t.alignment = anchor;
        t.color = color;
        // Large headings in tight rects stay whole instead of losing their last line.
        t.verticalOverflow = VerticalWrapMode.Overflow;
        return t;
    }

    /// <summary>
    /// Rounded button: Image and Button on the root, the label Text in a child named "Label".
    /// The Image holds the colour; the Button only tints it, so callers can recolour the Image.
    /// </summary>
    public static GameObject MakeButton(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
                                        string label, Color bg, UnityAction onClick, Font font, int fontSize)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        var img = go.GetComponent<Image>();
        img.sprite = GetRoundedRect(12);
        img.type = Image.Type.Sliced;
        img.color = bg;

        var btn = go.GetComponent<Button>();
        btn.targetGraphic = img;
        // Multiplied with the Image colour: white leaves it as it is.
        var cb = btn.colors;
        cb.normalColor = Color.white;
        cb.highlightedColor = new Color(1.1f, 1.1f, 1.1f, 1f);
        cb.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        cb.selectedColor = cb.highlightedColor;
        cb.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.6f);
        cb.fadeDuration = 0.08f;
        btn.colors = cb;
        if (onClick != null) btn.onClick.AddListener(onClick);

        Text t = MakeText(go.transform, "Label", label, fontSize, TextAnchor.MiddleCenter, LabelColorFor(bg), true);
        t.font = font;
        RectTransform lrt = t.rectTransform;
        lrt.offsetMin = new Vector2(6f, 2f);
        lrt.offsetMax = new Vector2(-6f, -2f);
        // Clicks land on the background Image.
        t.raycastTarget = false;

        go.AddComponent<UIButtonSound>();
        return go;
    }

    /// <summary>
    /// Full-screen glass backdrop for a menu screen. It catches clicks so nothing behind it reacts.
    /// </summary>
    public static GameObject MakePanel(Transform parent, string name)
    {
        RectTransform rt = NewRect(name, parent);
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = GetWhitePixel();
        img.color = BgPanel;
        img.raycastTarget = true;
        return rt.gameObject;
    }

    /// <summary>
    /// Rounded card filling its parent. The root Image is the surface (AttachHoverLift recolours
    /// it); a border, when given, is an Outline on that Image. Only interactive cards take pointer
    /// events.
    /// </summary>
    public static GameObject MakeCard(RectTransform parent, string name, Color bg, int radius,
                                      Color? borderColor = null, bool isInteractive = false)
    {
        RectTransform rt = NewRect(name, parent);
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = GetRoundedRect(radius);
        img.type = Image.Type.Sliced;
        img.color = bg;
        img.raycastTarget = isInteractive;

        if (borderColor.HasValue)
        {
            Outline border = rt.gameObject.AddComponent<Outline>();
            border.effectColor = borderColor.Value;
            border.effectDistance = new Vector2(2f, -2f);
        }
        return rt.gameObject;
    }

    public static Text MakeCardTitle(RectTransform parent, string text)
    {
        Text t = MakeText(parent, "Title", text, 28, TextAnchor.MiddleLeft, TextPrimary, true);
        t.font = GetDisplayFont();
        return t;
    }

    public static Text MakeBody(RectTransform parent, string text)
    {
        Text t = MakeText(parent, "Body", text, 16, TextAnchor.UpperLeft, TextSecondary);
        t.lineSpacing = 1.1f;
        return t;
    }

    public static Text MakeCardPrice(RectTransform parent, string text, Color color)
    {
        Text t = MakeText(parent, "Price", text, 40, TextAnchor.MiddleLeft, color, true);
        t.font = GetDisplayFont();
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        return t;
    }

    /// <summary>
    /// Pill badge hung inside the card's top edge. The anchor's horizontal part picks the side
    /// (left, centre, right); inset is the gap to the card's edges, padding the room around the
    /// label.
    /// </summary>
    public static void AddBadge(RectTransform parent, string text, Color bg, Color fg,
                                TextAnchor anchor, float inset, float padding)
    {
        float side = HorizontalFraction(anchor);

        RectTransform rt = NewRect("Badge", parent);
        rt.anchorMin = new Vector2(side, 1f);
        rt.anchorMax = new Vector2(side, 1f);
        rt.pivot = new Vector2(side, 1f);
        // Left badges move right, right badges move left, centred ones stay put.
        rt.anchoredPosition = new Vector2((1f - 2f * side) * inset, -inset);

        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = GetRoundedRect(10);
        img.type = Image.Type.Sliced;
        img.color = bg;
        img.raycastTarget = false;

        Text label = MakeText(rt, "Label", text, 13, TextAnchor.MiddleCenter, fg, true);
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        label.raycastTarget = false;

        // Pills get twice the padding sideways so the rounded ends clear the letters.
        rt.sizeDelta = new Vector2(label.preferredWidth + padding * 4f, label.fontSize * 1.2f + padding * 2f);
    }

    /// <summary>
    /// On pointer hover the object eases up to the given scale and its Image to the hover colour,
    /// and eases back when the pointer leaves.
    /// </summary>
    public static void AttachHoverLift(GameObject go, Color hover, float scale)
    {
        HoverLift lift = go.AddComponent<HoverLift>();
        lift.target = go.GetComponent<Image>();
        lift.restColor = lift.target != null ? lift.target.color : Color.white;
        lift.hoverColor = hover;
        lift.liftScale = scale;
        lift.restScale = go.transform.localScale;
    }

    /// <summary>
    /// Letter-spaced caps for headings: puts `amount` hair spaces between every two characters.
    /// </summary>
    public static string SpaceLetters(string text, int amount)
    {
        if (string.IsNullOrEmpty(text) || amount <= 0) return text;
        var sb = new StringBuilder(text.Length * (amount + 1));
        for (int i = 0; i < text.Length; i++)
        {
            sb.Append(text[i]);
            if (i < text.Length - 1) sb.Append(HairSpace, amount);
        }
        return sb.ToString();
    }

    // ───────────────────────────── Internals ─────────────────────────────

    static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    static Color LabelColorFor(Color bg)
    {
        float luminance = 0.299f * bg.r + 0.587f * bg.g + 0.114f * bg.b;
        return luminance > LightBackgroundLuminance ? TextPrimary : Color.white;
    }

    static float HorizontalFraction(TextAnchor anchor)
    {
        switch (anchor)
        {
            case TextAnchor.UpperLeft:
            case TextAnchor.MiddleLeft:
            case TextAnchor.LowerLeft:
                return 0f;
            case TextAnchor.UpperCenter:
            case TextAnchor.MiddleCenter:
            case TextAnchor.LowerCenter:
                return 0.5f;
            default:
                return 1f;
        }
    }

    // Distance in pixels from a pixel centre to the square core that the corner arcs wrap around.
    static float DistanceOutsideCore(int x, int y, int size, int radius)
    {
        float cx = x + 0.5f, cy = y + 0.5f;
        float qx = Mathf.Clamp(cx, radius, size - radius);
        float qy = Mathf.Clamp(cy, radius, size - radius);
        float dx = cx - qx, dy = cy - qy;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    static Sprite MakeSprite(Color[] px, int size, string name)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = name;
        tex.SetPixels(px);
        tex.Apply();
        Sprite sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    // Alpha is the share of each pixel's 3×3 sub-samples that the shape covers.
    static Sprite MakeIcon(string name, System.Func<float, float, bool> covered)
    {
        int n = IconSize;
        float cell = 1f / (n * IconSamples);
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < IconSamples; sy++)
                {
                    for (int sx = 0; sx < IconSamples; sx++)
                    {
                        // Shapes are described around the centre, in -0.5..0.5 with y up.
                        float u = (x * IconSamples + sx + 0.5f) * cell - 0.5f;
                        float v = (y * IconSamples + sy + 0.5f) * cell - 0.5f;
                        if (covered(u, v)) hits++;
                    }
                }
                px[y * n + x] = new Color(1f, 1f, 1f, hits / (float)(IconSamples * IconSamples));
            }
        }
        return MakeSprite(px, n, name);
    }

    static bool McCoverage(float u, float v)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        // Solid core, a gap, then a thin aura ring.
        return r <= 0.3f || (r >= 0.38f && r <= 0.46f);
    }

    static bool CcCoverage(float u, float v)
    {
        // Elongated rhombus, with a thin facet line cut down its middle and across its girdle.
        bool body = Mathf.Abs(u) / 0.3f + Mathf.Abs(v) / 0.47f <= 1f;
        bool facet = Mathf.Abs(u) <= 0.018f && Mathf.Abs(v) <= 0.3f;
        bool girdle = Mathf.Abs(v - 0.1f) <= 0.018f;
        return body && !facet && !girdle;
    }

    static bool UsdCoverage(float u, float v)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        if (r >= 0.4f && r <= 0.47f) return true;

        // The dollar's bar through the middle.
        if (Mathf.Abs(u) <= 0.022f && Mathf.Abs(v) <= 0.28f) return true;

        // The S: the upper loop runs from its upper right over the top down to the centre, the
        // lower loop from the centre round the right side to its lower left.
        const float loop = 0.095f, stroke = 0.032f;
        return ArcCovered(u, v - loop, loop, stroke, 30f, 270f)
               || ArcCovered(u, v + loop, loop, stroke, -150f, 90f);
    }

    // A stroke along a circle centred at the origin, between two angles in degrees (counter-clockwise).
    static bool ArcCovered(float u, float v, float radius, float halfWidth, float fromDeg, float toDeg)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        if (Mathf.Abs(r - radius) > halfWidth) return false;
        float deg = Mathf.Atan2(v, u) * Mathf.Rad2Deg;
        if (deg < fromDeg) deg += 360f;
        return deg <= toDeg;
    }

    /// <summary>
    /// Scale and colour ease for AttachHoverLift, on unscaled time so it also runs while a menu
    /// pauses the game.
    /// </summary>
    sealed class HoverLift : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        // Fraction of the ease covered per second.
        const float EaseSpeed = 10f;

        public Image target;
        public Color restColor;
        public Color hoverColor;
        public float liftScale;
        public Vector3 restScale;

        bool hovered;
        float blend;

        public void OnPointerEnter(PointerEventData eventData) { hovered = true; }

        public void OnPointerExit(PointerEventData eventData) { hovered = false; }

        void Update()
        {
            float next = Mathf.MoveTowards(blend, hovered ? 1f : 0f, Time.unscaledDeltaTime * EaseSpeed);
            // Nothing is written while at rest, so other code may recolour the card meanwhile.
            if (next == blend) return;
            blend = next;
            Apply();
        }

        // A card hidden while hovered comes back at rest.
        void OnDisable()
        {
            hovered = false;
            if (blend == 0f) return;
            blend = 0f;
            Apply();
        }

        void Apply()
        {
            transform.localScale = restScale * Mathf.Lerp(1f, liftScale, blend);
            if (target != null) target.color = Color.Lerp(restColor, hoverColor, blend);
        }
    }
}
