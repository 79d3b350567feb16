/*
 * Builds a pet level-up popup in code at Start, keeps it hidden, and shows it each time PetSystem
 * raises its level-up event. The handler fills the title and stats for whichever pet PetSystem
 * reports as last leveled, then Show activates the panel and pushes a "petLevelUp" pause. The
 * ACCEPT button hides the panel and pops that same pause key. The isShowing flag means a pause is
 * pushed only while the panel is hidden and popped only while it is shown.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a popup when a pet levels up. Player must press ACCEPT to continue.
/// Displays which pet leveled up and a "coming soon" skill message.
/// </summary>
public class PetLevelUpUI : MonoBehaviour
{
    public static PetLevelUpUI Instance { get; private set; }

    private GameObject panel;
    private Text titleText;
    private Text statsText;
    private bool isShowing = false;

    private Font uiFont;

    void Awake()
    {
        // A second instance destroys only this component, not its GameObject, and returns before
        // loading a font.
        if (Instance == null) Instance = this;
        else { Destroy(this); return; }
        // Use Unity's built-in runtime font, falling back to Arial.
        uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (uiFont == null)
        {
            uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
    }

    void Start()
    {
        // The panel and text fields are built before subscribing, so they exist when the first
        // event arrives. MakeText also needs the font set in Awake.
        BuildPanel();
        // If PetSystem has no instance at this point, no subscription is made and this popup never
        // appears.
        if (PetSystem.Instance != null)
        {
            PetSystem.Instance.OnPetLeveledUp += OnPetLeveledUp;
        }
    }

    void OnDestroy()
    {
        if (PetSystem.Instance != null)
        {
            PetSystem.Instance.OnPetLeveledUp -= OnPetLeveledUp;
        }
    }

    private void BuildPanel()
    {
        // Create Canvas
        GameObject canvasObj = new GameObject("PetLevelUpCanvas");
        Canvas canvas = canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sorting order draws this overlay canvas above overlay canvases with lower
        // orders.
        canvas.sortingOrder = 195;
        CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        canvasObj.AddComponent<GraphicRaycaster>();

        // Semi-transparent background overlay
        panel = new GameObject("PetLevelUpPanel", typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(canvas.transform, false);
        RectTransform panelRect = panel.GetComponent<RectTransform>();
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.offsetMin = Vector2.zero;
        panelRect.offsetMax = Vector2.zero;
        // The dark image stretches over the whole screen. With the GraphicRaycaster on this
        // canvas, it catches pointer clicks aimed at UI on lower canvases.
        panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);

        // Inner frame
        GameObject frame = new GameObject("Frame", typeof(RectTransform), typeof(Image));
        frame.transform.SetParent(panel.transform, false);
        RectTransform frameRect = frame.GetComponent<RectTransform>();
        frameRect.anchorMin = new Vector2(0.5f, 0.5f);
        frameRect.anchorMax = new Vector2(0.5f, 0.5f);
        frameRect.pivot = new Vector2(0.5f, 0.5f);
        frameRect.sizeDelta = new Vector2(560, 480);
        frameRect.anchoredPosition = Vector2.zero;
        frame.GetComponent<Image>().color = new Color(0.07f, 0.1f, 0.18f, 0.95f);
        Outline outline = frame.AddComponent<Outline>();
        outline.effectColor = new Color(0.45f, 0.7f, 1f, 0.6f);
        outline.effectDistance = new Vector2(2, 2);

        // Title
        titleText = MakeText(frame.transform, "Title", new Vector2(0f, 0.78f), new Vector2(1f, 0.95f),
            "Orby reached Level 1!", 36, FontStyle.Bold, new Color(0.85f, 0.95f, 1f), TextAnchor.MiddleCenter);

        // Pet visual placeholder (big circle)
        MakeText(frame.transform, "OrbyVisual", new Vector2(0f, 0.45f), new Vector2(1f, 0.78f),
            "◉", 120, FontStyle.Normal, new Color(0.45f, 0.7f, 1f), TextAnchor.MiddleCenter);

        // Stats display (rich text)
        statsText = MakeText(frame.transform, "Stats", new Vector2(0.1f, 0.25f), new Vector2(0.9f, 0.45f),
            "STR: 10 | DMG: 18\nFire Cooldown: 3.0s",
            22, FontStyle.Normal, new Color(0.8f, 0.8f, 0.85f), TextAnchor.MiddleCenter);

        // Coming Soon message
        MakeText(frame.transform, "ComingSoon", new Vector2(0.05f, 0.13f), new Vector2(0.95f, 0.22f),
            "Skill points coming soon",
            18, FontStyle.Italic, new Color(0.6f, 0.55f, 0.7f), TextAnchor.MiddleCenter);

        // ACCEPT button
        GameObject btnObj = new GameObject("AcceptButton", typeof(RectTransform), typeof(Image), typeof(Button));
        btnObj.transform.SetParent(frame.transform, false);
        RectTransform btnRect = btnObj.GetComponent<RectTransform>();
        btnRect.anchorMin = new Vector2(0.3f, 0.04f);
        btnRect.anchorMax = new Vector2(0.7f, 0.13f);
        btnRect.offsetMin = Vector2.zero;
        btnRect.offsetMax = Vector2.zero;
        Image btnImage = btnObj.GetComponent<Image>();
        btnImage.color = new Color(0.2f, 0.45f, 0.55f, 1f);
        Outline btnOutline = btnObj.AddComponent<Outline>();
        btnOutline.effectColor = new Color(0.45f, 0.7f, 1f, 0.7f);
        btnOutline.effectDistance = new Vector2(1.5f, 1.5f);
        Button btn = btnObj.GetComponent<Button>();
        // The button tints this image for its hover and press transitions.
        btn.targetGraphic = btnImage;
        btn.onClick.AddListener(OnAcceptClicked);

        MakeText(btnObj.transform, "Label", Vector2.zero, Vector2.one, "ACCEPT",
            22, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);

        // Start hidden
        panel.SetActive(false);
    }

    /// <summary>
    /// Zero offsets make the rect match its anchors exactly, so anchors act as fractions of the
    /// parent. For example, the title spans 78% to 95% of the frame's height.
    /// </summary>
    private Text MakeText(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
        string content, int fontSize, FontStyle style, Color color, TextAnchor align)
    {
        GameObject textObj = new GameObject(name, typeof(RectTransform), typeof(Text));
        textObj.transform.SetParent(parent, false);
        RectTransform rect = textObj.GetComponent<RectTransform>();
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        Text t = textObj.GetComponent<Text>();
        t.font = uiFont;
        t.fontSize = fontSize;
        t.fontStyle = style;
        t.text = content;
        t.color = color;
        t.alignment = align;
        return t;
    }

    private void OnPetLeveledUp(int newLevel)
    {
        // The panel is null until BuildPanel has run.
        if (panel == null) return;

        PetSystem ps = PetSystem.Instance;
        // Any pet other than Sprout, or a missing PetSystem, is shown as Orby.
        bool isSprout = ps != null && ps.LastLeveledPet == ShopItemType.Sprout;

        if (titleText != null)
        {
            string pet = isSprout ? "Sprout" : "Orby";
            titleText.text = $"{pet} reached Level {newLevel}!";
        }

        // Without a PetSystem the stats text is left as it was, which is the placeholder on the
        // first level-up.
        if (statsText != null && ps != null)
        {
            if (isSprout)
            {
                float heal = ps.GetSproutHealPerSecond();
                // The "0.##" format drops trailing zeros, so 2.5 shows as "2.5" and 3.0 shows as
                // "3".
                statsText.text = $"Healing: {heal:0.##} HP/s\n" +
                                 $"Tap loot and Sprout fetches it";
            }
            else
            {
                float totalStr = ps.GetOrbyTotalSTR();
                float dmg = ps.GetOrbyDamage();
                float cd = ps.GetOrbyFireCooldown();
                // F0 rounds STR and DMG to whole numbers, and F2 shows the cooldown with two
                // decimals, so 3 becomes "3.00s".
                statsText.text = $"STR: {totalStr:F0}    DMG: {dmg:F0}\n" +
                                 $"Fire Cooldown: {cd:F2}s";
            }
        }

        Show();
    }

    private void Show()
    {
        // A level-up while the popup is already open still rewrites the text, but it returns here,
        // so no second pause is pushed.
        if (panel == null || isShowing) return;
        isShowing = true;
        panel.SetActive(true);
        if (PauseManager.Instance != null)
        {
            // The key string must match the one passed to PopPause in OnAcceptClicked, or the
            // pause is never released.
            PauseManager.Instance.PushPause("petLevelUp");
        }
    }

    private void OnAcceptClicked()
    {
        // Clicks that arrive while the popup is hidden return here, so they never pop a pause that
        // was not pushed.
        if (!isShowing) return;
        isShowing = false;
        panel.SetActive(false);
        if (PauseManager.Instance != null)
        {
            PauseManager.Instance.PopPause("petLevelUp");
        }
    }
}
