/*
 * Builds and runs a full-screen level-up overlay entirely in code. Awake constructs a dimmed panel
 * with three card slots, a hold-to-skip button and an AUTO PICK button, and Start subscribes
 * ShowChoices to the attack slot manager's choices event. ShowChoices fills up to three cards from
 * the choice list, pushes a "levelUp" pause and starts the sparkle and card-effect coroutines.
 * Update then turns keyboard, gamepad and mouse input into timed holds or two-tap confirmations. A
 * pick goes through OnCardClicked and a skip through OnSkipClicked; both end in Hide, which clears
 * shared state, stops coroutines and either starts the next pending level-up or pops the pause.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Game.Shell;
using Game.View;

/// <summary>
/// Level-up choice overlay: up to three cards plus a skip and an auto-pick button.
///
/// Cards are picked by holding 1/2/3 (or LB+X/A/B) or by tapping the same card twice.
/// Skip is held (Shift+S, LB+Y, or the mouse on the button) and grants bonus XP.
/// Each card carries a gold frame, an element hairline, an icon in the art window,
/// live balance cells and level pips; sparkles and a title shimmer celebrate the level.
/// </summary>
public class LevelUpUI : MonoBehaviour
{
    #region UI References
    /// <summary>
    /// Root of the overlay: a full-screen dim image that parents every other element, so one
    /// SetActive call shows or hides the whole overlay.
    /// </summary>
    [Header("UI References")]
    private GameObject panel;
    /// <summary>
    /// Its text switches between defaultTitleText and the tap-again prompt in SetFocusedCard and
    /// ResetCardFocus, and TitleSparkle animates its scale and colour.
    /// </summary>
    private Text titleText;
    /// <summary>
    /// Set in ShowChoices from the slot manager's pending stat points; left empty when there are
    /// none.
    /// </summary>
    private Text statPointText;
    /// <summary>
    /// A plain GameObject with an Image, not a Button: Update detects presses with a screen-rect
    /// test, and ShowChoices hides it when skipping is not allowed.
    /// </summary>
    private GameObject skipButton;
    /// <summary>
    /// A real Button whose onClick calls OnAutoPickClicked, which is why BuildUI makes sure an
    /// EventSystem and a GraphicRaycaster exist.
    /// </summary>
    private GameObject autoPickButton;
    // True while AUTO PICK drove the current screen; keeps the next screens
    // (e.g. chained level-ups) auto-picking instead of stopping at cards,
    // until the chain ends in Hide.
    private bool autoPicking;

    /// <summary>
    /// Soft radial sprite from CreateCoreSprite, shared by every card's art backdrop and header
    /// seal; the sheen sprite is used only by the foil band.
    /// </summary>
    private Sprite coreSprite;
    private Sprite sheenSprite;
    /// <summary>
    /// Coroutine handles are kept so ShowChoices can stop a loop left over from a previous show
    /// before restarting it, and Hide can stop it and null the handle.
    /// </summary>
    private Coroutine foilRoutine;
    private Coroutine relicAuraRoutine;
    /// <summary>
    /// Set by ShowChoices and nulled by Hide; entry i backs card slot i, so every index coming from
    /// input is range-checked against its Count before use.
    /// </summary>
    private List<LevelUpChoice> currentChoices;

    /// <summary>True while the level-up card overlay is displayed.</summary>
    private bool isShowing = false;
    /// <summary>
    /// Guards PushPause so one level-up chain pushes "levelUp" once and Hide pops it once, even
    /// when ShowChoices runs several times in a row.
    /// </summary>
    private bool levelUpPauseActive = false;

    // Card focus feedback. The focused card floats up and scales. Hover is
    // deliberately ignored; selection requires a real click/touch.
    private const float CardAspect = 5f / 7f;
    /// <summary>
    /// Applied by AnimateCardFocus to the focused card only: for example, a card eases toward 1.14
    /// times its size and 18 units above its resting anchored position.
    /// </summary>
    private const float FocusedCardScale = 1.14f;
    private const float FocusedCardLift = 18f;

    // Hold-to-select tracking
    private bool holdingSkip = false;
    /// <summary>
    /// One start time serves both card holds and the skip hold; this works because starting either
    /// hold first calls ResetHoldState, so only one hold is ever timed.
    /// </summary>
    private float holdStartTime = 0f;
    /// <summary>
    /// Horizontal Filled image over the skip button whose fillAmount shows the hold progress from 0
    /// to 1.
    /// </summary>
    private Image skipHoldFill;

    /// <summary>
    /// 4x4 white texture sprite used as the base for the Filled hold images, since fill modes need
    /// a sprite to cut.
    /// </summary>
    private Sprite holdSprite;

    // Sparkle particle pool
    private RectTransform sparkleContainer;
    private Coroutine sparkleRoutine;
    /// <summary>
    /// Star-shaped alpha sprite from CreateSparkleSprite, reused by every sparkle particle.
    /// </summary>
    private Sprite sparkleSprite;

    /// <summary>
    /// Built-in legacy font for the plain labels; the card titles and body text use UITheme fonts
    /// instead.
    /// </summary>
    private Font uiFont;

    /// <summary>
    /// Printed on each card's set badge in BuildCard and written back by PopulateCard for every
    /// non-skip card.
    /// </summary>
    const string FoundationSetName = "FOUNDATION SET";
    /// <summary>
    /// Hex values go straight into rich-text colour tags, so they must stay valid "#RRGGBB"
    /// strings.
    /// </summary>
    const string ColRoll = "#8D3FB8"; // deep violet bonus value
    const string ColStat = "#FFD36B"; // warm gold scale value
    #endregion

    #region Singleton
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys itself in Awake.
    /// </summary>
    public static LevelUpUI Instance { get; private set; }
    #endregion

    /// <summary>
    /// Public read of isShowing, which is true from the start of ShowChoices until Hide.
    /// </summary>
    public bool IsShowing => isShowing;

    #region Lifecycle
    /// <summary>
    /// Enforces the singleton and then builds the whole UI once, so later shows only repopulate
    /// existing objects.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
        {
            Destroy(gameObject);
            // Returning here keeps a duplicate from building a second overlay during the frame
            // before Destroy takes effect.
            return;
        }

        // Tries the newer built-in font name first and falls back to the older one if that
        // resource is not found.
        uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (uiFont == null)
        {
            uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        // BuildUI creates panel, so the SetActive call that follows must come after it; the
        // overlay starts hidden.
        BuildUI();
        panel.SetActive(false);
    }

    /// <summary>
    /// Subscribes at Start rather than Awake so the slot manager's own Awake has had a chance to
    /// set its Instance.
    /// </summary>
    void Start()
    {
        if (AttackSlotManager.Instance != null)
        {
            AttackSlotManager.Instance.OnLevelUpChoicesReady += ShowChoices;
        }
        else
        {
            // If the manager is still missing, the retry coroutine waits briefly instead of
            // failing.
            StartCoroutine(LateSubscribe());
        }
    }

    /// <summary>
    /// Waits two frames and then subscribes once; if the manager still has no instance, no
    /// subscription is made and the overlay never opens from that event.
    /// </summary>
    System.Collections.IEnumerator LateSubscribe()
    {
        yield return null;
        yield return null;
        if (AttackSlotManager.Instance != null)
        {
            AttackSlotManager.Instance.OnLevelUpChoicesReady += ShowChoices;
        }
    }
    #endregion

    #region UI Construction
    /// <summary>
    /// Creates every overlay element under the UI canvas, in sibling order so later children draw
    /// on top: panel, title, subtitle, stat text, three cards, skip button, auto-pick button and
    /// the sparkle layer last.
    /// </summary>
    void BuildUI()
    {
        // Shared sprites
        Texture2D holdTex = new Texture2D(4, 4);
        // The 16 white pixels fill the 4x4 texture; each fill image tints this white base with its
        // own colour.
        Color[] whitePixels = new Color[4 * 4];
        for (int fi = 0; fi < 16; fi++) whitePixels[fi] = Color.white;
        holdTex.SetPixels(whitePixels);
        holdTex.Apply();
        holdSprite = Sprite.Create(holdTex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));

        sparkleSprite = CreateSparkleSprite();
        coreSprite    = CreateCoreSprite();
        sheenSprite   = CreateSheenSprite();

        // Resolve canvas
        Canvas canvas = UIHelper.FindUICanvas("LevelUpUI");
        // Raises the canvas to sort order 100 or higher so the overlay draws above other canvases
        // at lower orders, without lowering a canvas that is already higher.
        canvas.sortingOrder = Mathf.Max(canvas.sortingOrder, 100);

        // EventSystem ensure
        if (Object.FindFirstObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
        {
            // Without an EventSystem the AUTO PICK Button would never receive clicks; the module
            // added here is the Input System UI module.
            GameObject esObj = new GameObject("EventSystem");
            esObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
            esObj.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
        }

        // A GraphicRaycaster is needed so UI clicks reach the AUTO PICK Button on this canvas.
        if (canvas.GetComponent<GraphicRaycaster>() == null)
        {
            canvas.gameObject.AddComponent<GraphicRaycaster>();
        }

        // Dim backdrop (full screen)
        panel = CreateUIObject("LevelUpPanel", canvas.transform);
        // Zero offsets with 0-1 anchors make the panel exactly fill the canvas at any resolution.
        RectTransform panelRect = panel.GetComponent<RectTransform>();
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.offsetMin = Vector2.zero;
        panelRect.offsetMax = Vector2.zero;

        Image panelBg = panel.AddComponent<Image>();
        // Black at 75% alpha dims the scene behind the cards while leaving it faintly visible.
        panelBg.color = new Color(0f, 0f, 0f, 0.75f);

        // Title
        GameObject titleObj = CreateUIObject("Title", panel.transform);
        RectTransform titleRect = titleObj.GetComponent<RectTransform>();
        // Anchors place the title across the middle 60% of the width, between 72% and 88% of the
        // height.
        titleRect.anchorMin = new Vector2(0.2f, 0.72f);
        titleRect.anchorMax = new Vector2(0.8f, 0.88f);
        titleRect.offsetMin = Vector2.zero;
        titleRect.offsetMax = Vector2.zero;

        // The base colour set below is the same gold that TitleSparkle restores at the end of its
        // pulse.
        titleText       = titleObj.AddComponent<Text>();
        titleText.text  = "LEVEL UP!";
        titleText.font  = UITheme.GetDisplayFont();
        titleText.fontSize = 62;
        titleText.alignment = TextAnchor.MiddleCenter;
        titleText.color = new Color(1f, 0.9f, 0.3f);
        titleText.fontStyle = FontStyle.Bold;

        // Subtitle hint
        GameObject subObj = CreateUIObject("Subtitle", panel.transform);
        RectTransform subRect = subObj.GetComponent<RectTransform>();
        subRect.anchorMin = new Vector2(0.3f, 0.66f);
        subRect.anchorMax = new Vector2(0.7f, 0.72f);
        subRect.offsetMin = Vector2.zero;
        subRect.offsetMax = Vector2.zero;

        Text subText       = subObj.AddComponent<Text>();
        // Static hint; the two-tap mouse flow and the gamepad chords are not mentioned in it.
        subText.text       = "Hold to select (1 / 2 / 3)";
        subText.font       = uiFont;
        subText.fontSize   = 22;
        subText.alignment  = TextAnchor.MiddleCenter;
        subText.color      = new Color(0.8f, 0.8f, 0.8f);

        // Stat points indicator
        GameObject statObj = CreateUIObject("StatPoints", panel.transform);
        RectTransform statRectT = statObj.GetComponent<RectTransform>();
        // Anchored near the bottom, between the card row and the skip button.
        statRectT.anchorMin = new Vector2(0.35f, 0.12f);
        statRectT.anchorMax = new Vector2(0.65f, 0.18f);
        statRectT.offsetMin = Vector2.zero;
        statRectT.offsetMax = Vector2.zero;

        statPointText       = statObj.AddComponent<Text>();
        statPointText.text  = "+1 Stat Point";
        statPointText.font  = uiFont;
        statPointText.fontSize = 20;
        statPointText.alignment = TextAnchor.MiddleCenter;
        statPointText.color = new Color(0.5f, 1f, 0.5f);

        // Three cards centred across the panel. Layout remains anchor-based.
        float cardWidth = 0.22f;
        // Worked layout: three 0.22-wide cards and two 0.04 gaps span 0.74 of the width, so startX
        // is 0.13 and the cards start at 0.13, 0.39 and 0.65, ending at 0.87.
        float cardGap   = 0.04f;
        float totalWidth = cardWidth * 3 + cardGap * 2;
        float startX = 0.5f - (totalWidth / 2f);

        // Exactly three card slots are built; ShowChoices hides any slot without a matching
        // choice.
        for (int i = 0; i < 3; i++)
        {
            float xStart = startX + i * (cardWidth + cardGap);
            BuildCard(i, panel.transform, xStart, cardWidth);
        }

        // Skip button
        skipButton = CreateUIObject("SkipButton", panel.transform);
        // The Update hit-test reads this rect directly, so the button's clickable area is exactly
        // these anchors.
        RectTransform skipRect = skipButton.GetComponent<RectTransform>();
        skipRect.anchorMin = new Vector2(0.38f, 0.06f);
        skipRect.anchorMax = new Vector2(0.62f, 0.12f);
        skipRect.offsetMin = Vector2.zero;
        skipRect.offsetMax = Vector2.zero;

        // The background image is the visible surface that the mouse hold is tested against.
        Image skipBg = skipButton.AddComponent<Image>();
        skipBg.color = new Color(0.2f, 0.2f, 0.25f, 0.9f);

        GameObject skipLabelObj = CreateUIObject("SkipLabel", skipButton.transform);
        RectTransform skipLabelRect = skipLabelObj.GetComponent<RectTransform>();
        skipLabelRect.anchorMin = Vector2.zero;
        skipLabelRect.anchorMax = Vector2.one;
        skipLabelRect.offsetMin = Vector2.zero;
        skipLabelRect.offsetMax = Vector2.zero;

        Text skipLabel        = skipLabelObj.AddComponent<Text>();
        // Label text names the keyboard and gamepad chords that Update checks.
        skipLabel.text        = "HOLD SKIP (+XP)  [Shift+S / LB+Y]";
        skipLabel.font        = uiFont;
        skipLabel.fontSize    = 18;
        skipLabel.alignment   = TextAnchor.MiddleCenter;
        skipLabel.color       = new Color(0.7f, 0.7f, 0.7f);
        skipLabel.fontStyle   = FontStyle.Bold;

        // Skip hold-progress fill
        GameObject skipFillObj = CreateUIObject("SkipHoldFill", skipButton.transform);
        // Added after the label, so the translucent fill draws over the text as it sweeps left to
        // right.
        RectTransform skipFillRect = skipFillObj.GetComponent<RectTransform>();
        skipFillRect.anchorMin = Vector2.zero;
        skipFillRect.anchorMax = Vector2.one;
        skipFillRect.offsetMin = Vector2.zero;
        skipFillRect.offsetMax = Vector2.zero;

        // raycastTarget is false so the fill never takes pointer events meant for elements beneath
        // it.
        skipHoldFill = skipFillObj.AddComponent<Image>();
        skipHoldFill.sprite   = holdSprite;
        skipHoldFill.type     = Image.Type.Filled;
        skipHoldFill.fillMethod = Image.FillMethod.Horizontal;
        skipHoldFill.fillAmount = 0f;
        skipHoldFill.color    = new Color(0.5f, 1f, 0.5f, 0.3f);
        skipHoldFill.raycastTarget = false;

        // Auto Pick -- picks a random card now and keeps picking random cards
        // on the following level-ups.
        autoPickButton = CreateUIObject("AutoPickButton", panel.transform);
        // Placed bottom-right, apart from the centred skip button.
        RectTransform autoRect = autoPickButton.GetComponent<RectTransform>();
        autoRect.anchorMin = new Vector2(0.80f, 0.06f);
        autoRect.anchorMax = new Vector2(0.97f, 0.12f);
        autoRect.offsetMin = Vector2.zero;
        autoRect.offsetMax = Vector2.zero;

        Image autoBg = autoPickButton.AddComponent<Image>();
        autoBg.color = new Color(0.16f, 0.3f, 0.22f, 0.95f);

        // onClick is wired once here; OnAutoPickClicked ignores clicks that arrive while no
        // choices are showing.
        Button autoBtn = autoPickButton.AddComponent<Button>();
        autoBtn.targetGraphic = autoBg;
        autoBtn.onClick.AddListener(OnAutoPickClicked);

        GameObject autoLabelObj = CreateUIObject("AutoPickLabel", autoPickButton.transform);
        RectTransform autoLabelRect = autoLabelObj.GetComponent<RectTransform>();
        autoLabelRect.anchorMin = Vector2.zero;
        autoLabelRect.anchorMax = Vector2.one;
        autoLabelRect.offsetMin = Vector2.zero;
        autoLabelRect.offsetMax = Vector2.zero;

        Text autoLabel = autoLabelObj.AddComponent<Text>();
        autoLabel.text = "AUTO PICK";
        autoLabel.font = uiFont;
        autoLabel.fontSize = 18;
        autoLabel.alignment = TextAnchor.MiddleCenter;
        autoLabel.color = new Color(0.75f, 1f, 0.8f);
        autoLabel.fontStyle = FontStyle.Bold;
        // With raycastTarget off, clicks on the label reach the button's background graphic.
        autoLabel.raycastTarget = false;

        // Sparkle container (covers the panel, sparkles spawned inside)
        GameObject sparkleContainerObj = CreateUIObject("SparkleContainer", panel.transform);
        // Sparkles are positioned inside this rect; SetAsLastSibling below keeps them drawing
        // above the cards and buttons.
        sparkleContainer = sparkleContainerObj.GetComponent<RectTransform>();
        sparkleContainer.anchorMin = new Vector2(0.08f, 0.18f);
        sparkleContainer.anchorMax = new Vector2(0.92f, 0.92f);
        sparkleContainer.offsetMin = Vector2.zero;
        sparkleContainer.offsetMax = Vector2.zero;
        // Moving the container last in the panel's child order makes every sparkle render over
        // everything else in the overlay.
        sparkleContainer.SetAsLastSibling();
    }

    /// <summary>
    /// Builds one choice card: a Foundation-inspired draft coupon with a centred
    /// attack arena, segmented upgrade pips, a complete rule list and a fixed action
    /// band.
    /// </summary>
    void BuildCard(int index, Transform parent, float xStart, float width)
    {
        // The slot takes the anchor column from BuildUI, while the card inside it is
        // aspect-fitted, so the card's size comes from both the slot's height and its width.
        GameObject slotObj = CreateUIObject($"CardSlot_{index}", parent);
        RectTransform slotRect = slotObj.GetComponent<RectTransform>();
        slotRect.anchorMin = new Vector2(xStart, 0.14f);
        slotRect.anchorMax = new Vector2(xStart + width, 0.70f);
        slotRect.offsetMin = Vector2.zero;
        slotRect.offsetMax = Vector2.zero;

        // BASE CARD. The button owns the full aspect-fitted surface; its colour
        // transition only tints the gold border, never the cream card.
        GameObject cardObj = CreateUIObject($"Card_{index}", slotObj.transform);
        // Stretched to fill the slot before the AspectRatioFitter shrinks it to a 5:7 shape.
        RectTransform cardRect = cardObj.GetComponent<RectTransform>();
        Stretch(cardRect);

        // FitInParent keeps the whole 5:7 card inside the slot, centred, with empty margin on the
        // longer axis.
        AspectRatioFitter cardAspect = cardObj.AddComponent<AspectRatioFitter>();
        cardAspect.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        cardAspect.aspectRatio = CardAspect;
        // cardObjects drive visibility and mouse hit-tests, and cardRects drive the focus scale
        // and lift animation.
        cardObjects[index] = cardObj;
        cardRects[index] = cardRect;

        // Display font for headings and body font for the rule text, both fetched once per card.
        Font cardDisplayFont = UITheme.GetDisplayFont();
        Font cardBodyFont    = UITheme.GetFont();

        // 0. Outer bevel/drop shadow. Soft-edged sliced sprite gives a rounded-corner
        //    shadow regardless of card resolution.
        GameObject glowObj = CreateUIObject("Glow", cardObj.transform);
        RectTransform glowRect = glowObj.GetComponent<RectTransform>();
        // Extends 12 units past each edge so the soft shadow shows around the card's silhouette.
        StretchBeyond(glowRect, 12f);
        cardGlows[index] = glowObj.AddComponent<Image>();
        cardGlows[index].sprite = UITheme.GetSoftShadow(28);
        cardGlows[index].type   = Image.Type.Sliced;
        cardGlows[index].raycastTarget = false;
        // Fully transparent until PopulateCard gives it a colour.
        cardGlows[index].color  = new Color(1, 1, 1, 0f);

        // 1. Dark gold outer frame.
        GameObject frameBorderObj = CreateUIObject("FrameBorder", cardObj.transform);
        RectTransform frameBorderRect = frameBorderObj.GetComponent<RectTransform>();
        Stretch(frameBorderRect);
        // The only raycast target in the card stack, so it also works as the Button's target
        // graphic and its tint target.
        cardFrameBorders[index] = frameBorderObj.AddComponent<Image>();
        cardFrameBorders[index].sprite = UITheme.GetRoundedRect(22);
        cardFrameBorders[index].type   = Image.Type.Sliced;
        cardFrameBorders[index].color  = FoundationFrameDark;
        cardFrameBorders[index].raycastTarget = true;

        // 2. Element-free antique gold second rule.
        GameObject frameInlayObj = CreateUIObject("FrameInlay", cardObj.transform);
        RectTransform frameInlayRect = frameInlayObj.GetComponent<RectTransform>();
        Stretch(frameInlayRect);
        // Insets grow layer by layer (2.5, 11.5, 13.25), so each later layer leaves a ring of the
        // one below visible as a border.
        frameInlayRect.offsetMin = new Vector2(2.5f, 2.5f);
        frameInlayRect.offsetMax = new Vector2(-2.5f, -2.5f);
        cardFrameInlays[index] = frameInlayObj.AddComponent<Image>();
        cardFrameInlays[index].sprite = UITheme.GetRoundedRect(20);
        cardFrameInlays[index].type = Image.Type.Sliced;
        cardFrameInlays[index].color  = FoundationFrameGold;
        cardFrameInlays[index].raycastTarget = false;

        // 3. Element hairline. Silhouette/line color is recoloured per option.
        GameObject elementOutlineObj = CreateUIObject("ElementOutline", cardObj.transform);
        RectTransform outlineRect = elementOutlineObj.GetComponent<RectTransform>();
        Stretch(outlineRect);
        // An 11.5 inset leaves a ring of the gold inlay outside this hairline and is itself mostly
        // covered by the body's 13.25 inset.
        outlineRect.offsetMin = new Vector2(11.5f, 11.5f);
        outlineRect.offsetMax = new Vector2(-11.5f, -11.5f);
        cardElementOutlines[index] = elementOutlineObj.AddComponent<Image>();
        cardElementOutlines[index].sprite = UITheme.GetRoundedRect(17);
        cardElementOutlines[index].type = Image.Type.Sliced;
        cardElementOutlines[index].color = Color.white;
        cardElementOutlines[index].raycastTarget = false;

        // 4. Trimmed cream card body. This is the main coupon surface.
        GameObject frameObj = CreateUIObject("Body", cardObj.transform);
        RectTransform frameRect = frameObj.GetComponent<RectTransform>();
        frameRect.anchorMin = Vector2.zero;
        frameRect.anchorMax = Vector2.one;
        // Anchors are set by hand here instead of Stretch because the body gets its own 13.25
        // inset on every side.
        frameRect.offsetMin = new Vector2(13.25f, 13.25f);
        frameRect.offsetMax = new Vector2(-13.25f, -13.25f);
        cardFrames[index] = frameObj.AddComponent<Image>();
        cardFrames[index].sprite = UITheme.GetRoundedRect(16);
        cardFrames[index].type   = Image.Type.Sliced;
        cardFrames[index].color  = UITheme.BgCard;
        cardFrames[index].raycastTarget = false;
        // RectMask2D clips the sheen band, which is a child of the body, to the body's rectangle
        // as it sweeps past the edges.
        frameObj.AddComponent<RectMask2D>();

        // 4.5. Holographic sheen sweep -- a soft bright diagonal band that only plays on
        //       FOIL options.
        GameObject sheenObj = CreateUIObject("Sheen", frameObj.transform);
        RectTransform sheenRt = sheenObj.GetComponent<RectTransform>();
        // Anchors start left of the body (-0.3 to -0.1) and extend above and below it, so the band
        // is offscreen until FoilSheenLoop moves it.
        sheenRt.anchorMin = new Vector2(-0.3f, -0.15f);
        sheenRt.anchorMax = new Vector2(-0.1f, 1.15f);
        sheenRt.offsetMin = Vector2.zero;
        sheenRt.offsetMax = Vector2.zero;
        sheenRt.localRotation = Quaternion.Euler(0, 0, 14f);
        cardSheens[index] = sheenObj.AddComponent<Image>();
        cardSheens[index].sprite = sheenSprite;
        cardSheens[index].raycastTarget = false;
        cardSheens[index].color  = new Color(1, 1, 1, 0f);

        // 5. Text background panel behind the effect lines. Recoloured per card.
        GameObject textPlateObj = CreateUIObject("TextPlate", cardObj.transform);
        RectTransform textPlateRect = textPlateObj.GetComponent<RectTransform>();
        // The plate covers the lower text area from 7.5% to 37% of the card's height, behind the
        // description, roll row and live plate.
        textPlateRect.anchorMin = new Vector2(0.055f, 0.075f);
        textPlateRect.anchorMax = new Vector2(0.945f, 0.370f);
        textPlateRect.offsetMin = Vector2.zero;
        textPlateRect.offsetMax = Vector2.zero;
        cardTextPlates[index] = textPlateObj.AddComponent<Image>();
        cardTextPlates[index].sprite = UITheme.GetRoundedRect(14);
        cardTextPlates[index].type = Image.Type.Sliced;
        cardTextPlates[index].raycastTarget = false;
        cardTextPlates[index].color = new Color(0.95f, 0.88f, 0.70f, 0.98f);

        // 5.5. Artwork compartment: elemental field with the attack or perk icon
        // painted over it.
        GameObject artFrameObj = CreateUIObject("ArtFrame", cardObj.transform);
        RectTransform artFrameRect = artFrameObj.GetComponent<RectTransform>();
        // The art window spans 43.5% to 88% of the card's height, between the category band and
        // the header.
        artFrameRect.anchorMin = new Vector2(0.060f, 0.435f);
        artFrameRect.anchorMax = new Vector2(0.940f, 0.880f);
        artFrameRect.offsetMin = Vector2.zero;
        artFrameRect.offsetMax = Vector2.zero;
        cardArtFrames[index] = artFrameObj.AddComponent<Image>();
        cardArtFrames[index].sprite = UITheme.GetRoundedRect(12);
        cardArtFrames[index].type   = Image.Type.Sliced;
        cardArtFrames[index].color  = new Color(0.24f, 0.15f, 0.08f, 1f);
        cardArtFrames[index].raycastTarget = false;
        // Masking lets PopulateCard stretch full-bleed art beyond the window while only the
        // window's area is drawn.
        artFrameObj.AddComponent<RectMask2D>();

        // Soft radial backdrop behind the icon; tinted per card in PopulateCard.
        GameObject artBackObj = CreateUIObject("ArtBack", artFrameObj.transform);
        RectTransform artBackRect = artBackObj.GetComponent<RectTransform>();
        // These default anchors are overwritten in PopulateCard for perk cards and tintable attack
        // art.
        artBackRect.anchorMin = new Vector2(0.22f, 0.10f);
        artBackRect.anchorMax = new Vector2(0.78f, 0.90f);
        artBackRect.offsetMin = Vector2.zero;
        artBackRect.offsetMax = Vector2.zero;
        cardArtBacks[index] = artBackObj.AddComponent<Image>();
        cardArtBacks[index].sprite = coreSprite;
        cardArtBacks[index].preserveAspect = true;
        cardArtBacks[index].raycastTarget = false;
        cardArtBacks[index].color = Color.white;

        // Card icon centred in the art window.
        GameObject iconObj = CreateUIObject("CardIcon", artFrameObj.transform);
        RectTransform iconRect = iconObj.GetComponent<RectTransform>();
        // The icon starts transparent so an empty sprite slot shows nothing until PopulateCard
        // assigns art.
        iconRect.anchorMin = new Vector2(0.34f, 0.24f);
        iconRect.anchorMax = new Vector2(0.66f, 0.76f);
        iconRect.offsetMin = Vector2.zero;
        iconRect.offsetMax = Vector2.zero;
        cardIcons[index] = iconObj.AddComponent<Image>();
        cardIcons[index].preserveAspect = true;
        cardIcons[index].raycastTarget = false;
        cardIcons[index].color = new Color(1, 1, 1, 0f);

        // 6. Confirmed category gets its own band just above the effect box.
        GameObject catBandObj = CreateUIObject("CategoryBand", cardObj.transform);
        RectTransform catBandRect = catBandObj.GetComponent<RectTransform>();
        // A thin band from 38% to 42.5% of the height, holding the category line.
        catBandRect.anchorMin = new Vector2(0.060f, 0.380f);
        catBandRect.anchorMax = new Vector2(0.940f, 0.425f);
        catBandRect.offsetMin = Vector2.zero;
        catBandRect.offsetMax = Vector2.zero;
        cardBandPlates[index] = catBandObj.AddComponent<Image>();
        cardBandPlates[index].sprite = UITheme.GetRoundedRect(7);
        cardBandPlates[index].type   = Image.Type.Sliced;
        cardBandPlates[index].raycastTarget = false;
        cardBandPlates[index].color  = new Color(0.94f, 0.84f, 0.63f, 1f);

        GameObject livePlateObj = CreateUIObject("LivePlate", cardObj.transform);
        RectTransform liveRect = livePlateObj.GetComponent<RectTransform>();
        // The header plate is drawn over the top strip of this plate, from 0.222 to 0.255, leaving
        // 0.120 to 0.222 for the value cells and meta line.
        liveRect.anchorMin = new Vector2(0.060f, 0.120f);
        liveRect.anchorMax = new Vector2(0.940f, 0.255f);
        liveRect.offsetMin = Vector2.zero;
        liveRect.offsetMax = Vector2.zero;
        cardLivePlates[index] = livePlateObj.AddComponent<Image>();
        cardLivePlates[index].sprite = UITheme.GetRoundedRect(6);
        cardLivePlates[index].type = Image.Type.Sliced;
        cardLivePlates[index].color = new Color(0.12f, 0.07f, 0.16f, 0.98f);
        cardLivePlates[index].raycastTarget = false;
        GameObject liveHeaderObj = CreateUIObject("LiveHeaderPlate", cardObj.transform);
        RectTransform liveHeaderRect = liveHeaderObj.GetComponent<RectTransform>();
        // Added after the live plate, so it draws over that plate's top edge as a darker cap.
        liveHeaderRect.anchorMin = new Vector2(0.060f, 0.222f);
        liveHeaderRect.anchorMax = new Vector2(0.940f, 0.255f);
        liveHeaderRect.offsetMin = Vector2.zero;
        liveHeaderRect.offsetMax = Vector2.zero;
        cardLiveHeaderPlates[index] = liveHeaderObj.AddComponent<Image>();
        cardLiveHeaderPlates[index].color = new Color(0.25f, 0.13f, 0.31f, 1f);
        cardLiveHeaderPlates[index].raycastTarget = false;

        // Set badge over the lower-left corner of the artwork.
        GameObject setBadgeObj = CreateUIObject("SetBadge", cardObj.transform);
        RectTransform setBadgeRect = setBadgeObj.GetComponent<RectTransform>();
        // Sits over the lower-left of the art window; the -3 degree tilt is purely visual.
        setBadgeRect.anchorMin = new Vector2(0.095f, 0.458f);
        setBadgeRect.anchorMax = new Vector2(0.425f, 0.502f);
        setBadgeRect.offsetMin = Vector2.zero;
        setBadgeRect.offsetMax = Vector2.zero;
        setBadgeRect.localRotation = Quaternion.Euler(0f, 0f, -3f); // sticker badge feel
        cardSetBadges[index] = setBadgeObj.AddComponent<Image>();
        cardSetBadges[index].sprite = UITheme.GetRoundedRect(4);
        cardSetBadges[index].type   = Image.Type.Sliced;
        cardSetBadges[index].color  = new Color(0.91f, 0.79f, 0.55f, 0.98f);
        cardSetBadges[index].raycastTarget = false;
        Outline setBadgeOutline = setBadgeObj.AddComponent<Outline>();
        // Reuses the ink colour at 72% alpha for the outline stroke.
        setBadgeOutline.effectColor    = new Color(DraftInk.r, DraftInk.g, DraftInk.b, 0.72f);
        setBadgeOutline.effectDistance = new Vector2(1.2f, -1.2f);
        // The label fills the badge, and best-fit sizing between 8 and 13 lets the set name shrink
        // to fit.
        cardSetLabels[index] = MakeLabel(setBadgeObj.transform, "SetLabel", cardDisplayFont, 11, FontStyle.Bold,
            Vector2.zero, Vector2.one);
        cardSetLabels[index].text = FoundationSetName;
        cardSetLabels[index].color = DraftInk;
        cardSetLabels[index].resizeTextForBestFit = true;
        cardSetLabels[index].resizeTextMinSize = 8;
        cardSetLabels[index].resizeTextMaxSize = 13;

        // Typed route seal that sits with the name at a clear gap from the label.
        GameObject orbObj = CreateUIObject("HeaderOrb", cardObj.transform);
        RectTransform orbRect = orbObj.GetComponent<RectTransform>();
        // A small seal left of the title in the header row, tinted from the element colour in
        // PopulateCard.
        orbRect.anchorMin = new Vector2(0.06f, 0.895f);
        orbRect.anchorMax = new Vector2(0.145f, 0.970f);
        orbRect.offsetMin = Vector2.zero;
        orbRect.offsetMax = Vector2.zero;
        cardHeaderOrbs[index] = orbObj.AddComponent<Image>();
        cardHeaderOrbs[index].sprite = coreSprite;
        cardHeaderOrbs[index].preserveAspect = true;
        cardHeaderOrbs[index].raycastTarget = false;
        Outline orbOutline = orbObj.AddComponent<Outline>();
        orbOutline.effectColor    = new Color(0.27f, 0.15f, 0.06f, 0.95f);
        orbOutline.effectDistance = new Vector2(2, -2);

        // The title spans from after the seal to 71.5% of the width, leaving the rest of the
        // header row to the type label.
        cardTitles[index] = MakeLabel(cardObj.transform, "CardTitle", cardDisplayFont, 31, FontStyle.Bold,
            new Vector2(0.155f, 0.885f), new Vector2(0.715f, 0.985f));
        cardTitles[index].color = UITheme.TextPrimary;
        cardTitles[index].alignment = TextAnchor.MiddleLeft;
        cardTitles[index].resizeTextForBestFit = true;
        cardTitles[index].resizeTextMinSize = 15;
        cardTitles[index].resizeTextMaxSize = 31;

        // Rich text is enabled because PopulateCard writes colour and size tags into this label.
        cardTypeLabels[index] = MakeLabel(cardObj.transform, "DraftTier", cardDisplayFont, 19, FontStyle.Bold,
            new Vector2(0.715f, 0.880f), new Vector2(0.94f, 0.985f));
        cardTypeLabels[index].alignment = TextAnchor.MiddleRight;
        cardTypeLabels[index].supportRichText = true;
        cardTypeLabels[index].resizeTextForBestFit = true;
        cardTypeLabels[index].resizeTextMinSize = 11;
        cardTypeLabels[index].resizeTextMaxSize = 19;

        GameObject headerDividerObj = CreateUIObject("HeaderDivider", cardObj.transform);
        RectTransform headerDividerRect = headerDividerObj.GetComponent<RectTransform>();
        // A 0.002-high anchor band gives a hairline rule just under the header row.
        headerDividerRect.anchorMin = new Vector2(0.06f, 0.884f);
        headerDividerRect.anchorMax = new Vector2(0.94f, 0.886f);
        headerDividerRect.offsetMin = Vector2.zero;
        headerDividerRect.offsetMax = Vector2.zero;
        Image headerDivider = headerDividerObj.AddComponent<Image>();
        headerDivider.color = new Color(DraftInk.r, DraftInk.g, DraftInk.b, 0.35f);
        headerDivider.raycastTarget = false;

        // Category notation sits on the band. Line, rule and description each occupy
        // a separate layer so moderate length changes cannot create overlap.
        cardSubtitles[index] = MakeLabel(cardObj.transform, "Category", cardBodyFont, 14, FontStyle.Bold,
            new Vector2(0.075f, 0.383f), new Vector2(0.925f, 0.422f));
        cardSubtitles[index].resizeTextForBestFit = true;
        cardSubtitles[index].resizeTextMinSize = 9;
        cardSubtitles[index].resizeTextMaxSize = 14;

        // Wrap with Truncate plus best fit lets long descriptions shrink down to size 11 and then
        // be cut rather than spill over other layers.
        cardDescriptions[index] = MakeLabel(cardObj.transform, "CardDesc", cardBodyFont, 19, FontStyle.Normal,
            new Vector2(0.075f, 0.315f), new Vector2(0.925f, 0.370f));
        cardDescriptions[index].color = UITheme.TextSecondary;
        cardDescriptions[index].horizontalOverflow = HorizontalWrapMode.Wrap;
        cardDescriptions[index].verticalOverflow = VerticalWrapMode.Truncate;
        cardDescriptions[index].resizeTextForBestFit = true;
        cardDescriptions[index].resizeTextMinSize = 11;
        cardDescriptions[index].resizeTextMaxSize = 20;

        // CARD ROLL / BONUS / AFFIXES row above the live balance plate.
        cardStats[index] = MakeLabel(cardObj.transform, "CardRoll", cardBodyFont, 14, FontStyle.Bold,
            new Vector2(0.065f, 0.255f), new Vector2(0.340f, 0.315f));
        // The three roll-row labels split the width into columns 0.065–0.340, 0.340–0.660 and
        // 0.660–0.935, and the dividers below sit on the two inner borders.
        cardStats[index].resizeTextForBestFit = true;
        cardStats[index].resizeTextMinSize = 8;
        cardStats[index].resizeTextMaxSize = 14;

        cardBonusLabels[index] = MakeLabel(cardObj.transform, "CardBonus", cardBodyFont, 14, FontStyle.Bold,
            new Vector2(0.340f, 0.255f), new Vector2(0.660f, 0.315f));
        cardBonusLabels[index].resizeTextForBestFit = true;
        cardBonusLabels[index].resizeTextMinSize = 8;
        cardBonusLabels[index].resizeTextMaxSize = 14;

        cardAffixLabels[index] = MakeLabel(cardObj.transform, "CardAffixes", cardBodyFont, 14, FontStyle.Bold,
            new Vector2(0.660f, 0.255f), new Vector2(0.935f, 0.315f));
        cardAffixLabels[index].resizeTextForBestFit = true;
        cardAffixLabels[index].resizeTextMinSize = 8;
        cardAffixLabels[index].resizeTextMaxSize = 14;

        // Note-paper dividers split CARD ROLL / BONUS / AFFIXES so the three read as
        // deliberate columns instead of one drifting row. They sit on the column
        // borders so the text itself is unaffected.
        cardRollDividers[index] = new Image[2];
        // Two dividers: d 0 sits at x 0.34 and d 1 at 0.66, matching the column borders.
        for (int d = 0; d < 2; d++)
        {
            float divX = d == 0 ? 0.34f : 0.66f;
            GameObject divObj = CreateUIObject($"RollDivider{d}", cardObj.transform);
            RectTransform divRect = divObj.GetComponent<RectTransform>();
            divRect.anchorMin = new Vector2(divX, 0.262f);
            divRect.anchorMax = new Vector2(divX, 0.308f);
            // Both anchors share one x, so the 1-unit sizeDelta width is the divider's whole
            // thickness.
            divRect.sizeDelta = new Vector2(1f, 0f);
            Image divImg = divObj.AddComponent<Image>();
            divImg.color = new Color(DraftInk.r, DraftInk.g, DraftInk.b, 0.35f);
            divImg.raycastTarget = false;
            cardRollDividers[index][d] = divImg;
        }

        // Fills the header plate's strip, so the header text sits on the darker cap.
        cardLiveHeaders[index] = MakeLabel(cardObj.transform, "LiveHeader", cardBodyFont, 12, FontStyle.Bold,
            new Vector2(0.070f, 0.222f), new Vector2(0.930f, 0.255f));
        cardLiveHeaders[index].resizeTextForBestFit = true;
        cardLiveHeaders[index].resizeTextMinSize = 8;
        cardLiveHeaders[index].resizeTextMaxSize = 12;
        // Four value cells and three dividers per card; SetAttackLiveCells and SetPerkLiveCell
        // rely on these exact lengths.
        cardLiveCells[index] = new Text[4];
        cardLiveCellDividers[index] = new Image[3];
        // Four cells of 0.215 each cover 0.070 to 0.930, the same span as the header.
        float liveSegmentWidth = 0.215f;
        // Cell 0 is kept in its own array as well because SetPerkLiveCell widens it to the full
        // row.
        cardFirstLiveCells[index] = MakeLabel(cardObj.transform, "LiveCell0", cardBodyFont, 14, FontStyle.Bold,
            new Vector2(0.070f, 0.158f), new Vector2(0.070f + liveSegmentWidth, 0.222f));
        cardFirstLiveCells[index].resizeTextForBestFit = true;
        cardFirstLiveCells[index].resizeTextMinSize = 8;
        cardFirstLiveCells[index].resizeTextMaxSize = 14;
        cardLiveCells[index][0] = cardFirstLiveCells[index];
        // Cells 1 to 3 each get a divider on their left edge, at x 0.285, 0.500 and 0.715.
        for (int liveIndex = 1; liveIndex < 4; liveIndex++)
        {
            float x0 = 0.070f + liveSegmentWidth * liveIndex;
            Text cell = MakeLabel(cardObj.transform, $"LiveCell{liveIndex}", cardBodyFont, 14, FontStyle.Bold,
                new Vector2(x0, 0.158f), new Vector2(x0 + liveSegmentWidth, 0.222f));
            cell.resizeTextForBestFit = true;
            cell.resizeTextMinSize = 8;
            cell.resizeTextMaxSize = 14;
            cardLiveCells[index][liveIndex] = cell;
            GameObject liveDividerObj = CreateUIObject($"LiveDivider{liveIndex}", cardObj.transform);
            RectTransform liveDividerRect = liveDividerObj.GetComponent<RectTransform>();
            liveDividerRect.anchorMin = new Vector2(x0, 0.164f);
            liveDividerRect.anchorMax = new Vector2(x0, 0.216f);
            liveDividerRect.sizeDelta = new Vector2(1f, 0f);
            Image liveDivider = liveDividerObj.AddComponent<Image>();
            liveDivider.color = new Color(0.86f, 0.77f, 0.94f, 0.28f);
            liveDivider.raycastTarget = false;
            cardLiveCellDividers[index][liveIndex - 1] = liveDivider;
        }
        // Meta line under the cells, from 0.120 to 0.158, holding the mechanics text or a fixed
        // label.
        cardMetaLabels[index] = MakeLabel(cardObj.transform, "LiveSecondary", cardBodyFont, 13, FontStyle.Bold,
            new Vector2(0.070f, 0.120f), new Vector2(0.930f, 0.158f));
        cardMetaLabels[index].color = UITheme.TextSecondary;
        cardMetaLabels[index].horizontalOverflow = HorizontalWrapMode.Wrap;
        cardMetaLabels[index].verticalOverflow = VerticalWrapMode.Truncate;
        cardMetaLabels[index].resizeTextForBestFit = true;
        cardMetaLabels[index].resizeTextMinSize = 8;
        cardMetaLabels[index].resizeTextMaxSize = 15;

        // Footer drama: a letterspaced level label + tiny stepped segments (Foundation
        // bars). Segment count and filled levels are computed in PopulateCard.
        cardRarityLabels[index] = MakeLabel(cardObj.transform, "LevelLabel", cardDisplayFont, 14, FontStyle.Bold,
            new Vector2(0.065f, 0.078f), new Vector2(0.285f, 0.120f));
        // Left-aligned level text in the footer, to the left of the pip row that starts at x 0.30.
        cardRarityLabels[index].alignment = TextAnchor.MiddleLeft;
        cardRarityLabels[index].resizeTextForBestFit = true;
        cardRarityLabels[index].resizeTextMinSize = 9;
        cardRarityLabels[index].resizeTextMaxSize = 14;

        // Ten pips are built, so PopulateCard can show at most ten level segments whatever
        // maxLevel says.
        cardLevelSegs[index] = new Image[10];
        float segStart = 0.30f;
        float segEnd   = 0.935f;
        float segGap   = 0.009f;
        // Worked width: (0.935 − 0.30 − 9 × 0.009) / 10 = 0.0554, so pip 9 starts at 0.30 + 9 ×
        // 0.0644 ≈ 0.8796 and ends at 0.935.
        float segW     = (segEnd - segStart - segGap * 9f) / 10f;
        for (int s = 0; s < 10; s++)
        {
            // Each pip advances by its width plus the gap, so the ten pips exactly fill 0.30 to
            // 0.935.
            float x0 = segStart + s * (segW + segGap);
            GameObject segObj = CreateUIObject($"Seg{s}", cardObj.transform);
            RectTransform segRect = segObj.GetComponent<RectTransform>();
            segRect.anchorMin = new Vector2(x0, 0.087f);
            segRect.anchorMax = new Vector2(x0 + segW, 0.108f);
            segRect.offsetMin = Vector2.zero;
            segRect.offsetMax = Vector2.zero;
            Image segImg = segObj.AddComponent<Image>();
            segImg.sprite = UITheme.GetRoundedRect(4);
            segImg.type   = Image.Type.Sliced;
            segImg.raycastTarget = false;
            segImg.color  = new Color(1f, 1f, 1f, 0.10f);
            cardLevelSegs[index][s] = segImg;
        }

        // Printed convention at the very foot of the card, like a series number on a
        // retail game. Static text so there is visibly nothing numeric hidden down here.
        cardFooterLabels[index] = MakeLabel(cardObj.transform, "FoundationFooter", cardBodyFont, 10,
            FontStyle.Bold, new Vector2(0.060f, 0.020f), new Vector2(0.940f, 0.068f));
        // PopulateCard writes this same string back for non-skip cards and clears it for skip
        // cards, so both copies have to match.
        cardFooterLabels[index].text = "FOUNDATION  •  GOLD RELEASE        ILLUS. SYRIMEX STUDIO        ©2026 SYRIMEX";
        cardFooterLabels[index].color = DraftInkSoft;
        cardFooterLabels[index].resizeTextForBestFit = true;
        cardFooterLabels[index].resizeTextMinSize = 7;
        cardFooterLabels[index].resizeTextMaxSize = 10;

        // The Button gives hover and press tints, while selection itself comes from Update's
        // hit-tests rather than onClick.
        Button btn = cardObj.AddComponent<Button>();
        btn.targetGraphic = cardFrameBorders[index];

        // The colour multipliers apply only to the dark gold border, the target graphic; a
        // highlighted value above 1 brightens it on hover.
        ColorBlock colors   = btn.colors;
        colors.normalColor      = Color.white;
        colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
        colors.pressedColor     = new Color(0.85f, 0.85f, 0.85f, 1f);
        colors.fadeDuration     = 0.12f;
        btn.colors        = colors;
        cardButtons[index] = btn;

        // Added last in the card, so the radial hold fill draws over every other card layer while
        // a number or chord is held.
        GameObject fillObj = CreateUIObject("HoldFill", cardObj.transform);
        RectTransform fillRect = fillObj.GetComponent<RectTransform>();
        Stretch(fillRect);
        cardHoldFills[index] = fillObj.AddComponent<Image>();
        cardHoldFills[index].sprite    = holdSprite;
        cardHoldFills[index].type      = Image.Type.Filled;
        cardHoldFills[index].fillMethod = Image.FillMethod.Radial360;
        cardHoldFills[index].fillAmount = 0f;
        cardHoldFills[index].color     = new Color(1f, 1f, 1f, 0.22f);
        cardHoldFills[index].raycastTarget = false;
    }

    // ----------------------------------------------------------- helper builders

    /// <summary>Creates a centred, raycast-free Text with the given anchors.</summary>
    Text MakeLabel(Transform parent, string name, Font font, int size, FontStyle style,
                   Vector2 anchorMin, Vector2 anchorMax)
    {
        // Every label gets Overflow wrap by default; callers that need wrapping switch it to Wrap
        // after the call.
        GameObject obj = CreateUIObject(name, parent);
        RectTransform rt = obj.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        Text t = obj.AddComponent<Text>();
        t.font = font;
        t.fontSize = size;
        t.fontStyle = style;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = Color.white;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        return t;
    }

    /// <summary>
    /// Fills the parent exactly: full anchors and zero offsets.
    /// </summary>
    void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Full anchors with offsets pushed out by pad on each side; for example, pad 12 makes the rect
    /// 24 units wider and taller than its parent.
    /// </summary>
    void StretchBeyond(RectTransform rt, float pad)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(-pad, -pad);
        rt.offsetMax = new Vector2(pad, pad);
    }
    #endregion

    #region Update
    /// <summary>
    /// Runs only while the overlay is showing. Each frame it eases card focus, reads input, and
    /// then resolves a card hold first and a skip hold second, so one frame never both picks and
    /// skips.
    /// </summary>
    void Update()
    {
        if (!isShowing) return;
        AnimateCardFocus();

        // Check number key holds (1/2/3) and controller holds (LB+X/A/B)
        int heldCard = -1;
        // heldCard stays -1 when nothing is held; skipHeld is only set in the skip block below.
        bool skipHeld = false;

        // With no input manager, no key, chord or mouse input is read, so no pick or skip can
        // happen; only the focus animation runs.
        GameInputManager gim = GameInputManager.Instance;
        if (gim != null)
        {
            // Lower digits win: holding 1 and 3 together selects card 0.
            if (gim.IsDigitKeyHeld(1)) heldCard = 0;
            else if (gim.IsDigitKeyHeld(2)) heldCard = 1;
            else if (gim.IsDigitKeyHeld(3)) heldCard = 2;

            // The LB chord is checked after the digits and overrides them, so a held digit and a
            // held chord on the same frame resolve to the chord's card.
            if (gim.GamepadLBHeld)
            {
                if (gim.GamepadXHeld) heldCard = 0;
                else if (gim.GamepadAHeld) heldCard = 1;
                else if (gim.GamepadBHeld) heldCard = 2;
            }

            // A click on a card goes to the two-tap flow and returns at once, so no hold progress
            // is processed that frame.
            if (gim.MouseClickPressed)
            {
                int clickedCard = GetCardUnderMouse();
                if (clickedCard >= 0) { HandleCardTap(clickedCard); return; }
                // Clicking empty space clears focus, but clicks on the skip button keep it so a
                // skip hold does not reset the focused card.
                if (!IsMouseOverSkip()) SetFocusedCard(-1);
            }
        }

        // Read once so the skip duration choice below and the Shift+S check see the same value.
        bool shiftHeld = gim != null && gim.ShiftHeld;

        // Skip needs a deliberate hold: Shift+S, LB+Y, or the mouse held on the button.
        if (skipButton != null && skipButton.activeSelf && gim != null)
        {
            // Skip is only possible while the button is visible, so a hidden skip also disables
            // the keyboard and gamepad skip chords.
            if (shiftHeld && gim.SKeyHeld) skipHeld = true;
            if (gim.GamepadLBHeld && gim.GamepadYHeld) skipHeld = true;
            if (gim.MouseHeld && IsMouseOverSkip()) skipHeld = true;
        }

        // --- Card triggers first, skip second ----------------------------
        // A skip hold can never shadow deliberate card selection on the same frame.
        if (heldCard >= 0 && heldCard < (currentChoices?.Count ?? 0))
        {
            // Any valid card hold cancels a simultaneous skip hold; a held digit beyond the number
            // of choices fails the range check and is ignored.
            skipHeld = false;

            // Switching from one held card to another restarts the timer and moves focus to the
            // new card.
            if (holdingCardIndex != heldCard)
            {
                // New card hold started.
                ResetHoldState();
                SetFocusedCard(heldCard);
                holdingCardIndex = heldCard;
                holdStartTime = Time.unscaledTime;
            }

            // Worked timing with cardHoldDuration 1.5: after 0.75 s the radial fill shows 0.5 and
            // the pick fires once 1.5 s have passed; unscaled time keeps the hold moving even if
            // the pause sets time scale to zero.
            float elapsed = Time.unscaledTime - holdStartTime;
            float progress = elapsed / cardHoldDuration;
            if (cardHoldFills[holdingCardIndex] != null)
                cardHoldFills[holdingCardIndex].fillAmount = Mathf.Clamp01(progress);

            // State is reset before picking so no fill or timer stays behind when OnCardClicked
            // hides the overlay.
            if (progress >= 1f)
            {
                ResetHoldState();
                OnCardClicked(heldCard);
                return;
            }
            // While a card hold is running, the skip branch and the release reset below are
            // skipped.
            return;
        }

        // The skip hold starts its timer once and keeps it while any of the three skip inputs
        // stays held.
        if (skipHeld)
        {
            if (!holdingSkip)
            {
                // Defensive reset: a pending card hold must not outlive a skip hold.
                ResetHoldState();
                holdingSkip = true;
                holdStartTime = Time.unscaledTime;
            }

            // Shift or the controller chord use the shorter card hold time.
            float effectiveSkipHoldDuration = shiftHeld ||
                (gim != null && gim.GamepadLBHeld && gim.GamepadYHeld)
                ? cardHoldDuration : skipHoldDuration;

            // Worked timing: a Shift+S or LB+Y hold completes after cardHoldDuration, 1.5 s, while
            // a mouse-only hold needs skipHoldDuration, 3 s, so at 1.5 s its bar is half full.
            float elapsed = Time.unscaledTime - holdStartTime;
            float progress = elapsed / effectiveSkipHoldDuration;
            if (skipHoldFill != null)
                skipHoldFill.fillAmount = Mathf.Clamp01(progress);

            if (progress >= 1f)
            {
                ResetHoldState();
                OnSkipClicked();
                return;
            }
        }
        else if (holdingCardIndex >= 0 || holdingSkip)
        {
            // Releasing every input cancels a card or skip hold partway and empties its fill, so
            // the next press starts from zero.
            ResetHoldState();
        }
    }

    /// <summary>
    /// Clears both kinds of hold and every fill bar; ShowChoices, Hide, taps and new holds call it
    /// so no progress carries between holds or screens.
    /// </summary>
    void ResetHoldState()
    {
        holdingCardIndex = -1;
        holdingSkip = false;
        holdStartTime = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (cardHoldFills[i] != null) cardHoldFills[i].fillAmount = 0f;
        }
        if (skipHoldFill != null) skipHoldFill.fillAmount = 0f;
    }

    /// <summary>
    /// Mouse or touch path: the first tap on a card focuses it and clicks, and a second tap on the
    /// already focused card confirms it through OnCardClicked.
    /// </summary>
    void HandleCardTap(int index)
    {
        if (index < 0 || currentChoices == null || index >= currentChoices.Count)
            return;

        // Any tap cancels a keyboard or gamepad hold in progress.
        ResetHoldState();

        // Desktop keyboard/controller and mobile remain distinct: numbers are the
        // direct shortcuts, while mouse/finger taps focus first and require
        // confirming the already-focused card.
        if (focusedCardIndex == index)
        {
            OnCardClicked(index);
            return;
        }

        SetFocusedCard(index);
        SFXManager.Instance?.Play(SFXType.UIClick, 0.35f);
    }

    /// <summary>
    /// Only stores the index and swaps the title text; AnimateCardFocus eases the card toward its
    /// new pose over the following frames.
    /// </summary>
    void SetFocusedCard(int index)
    {
        focusedCardIndex = index;
        if (titleText != null)
            titleText.text = focusedCardIndex >= 0 ? "TAP AGAIN TO CLAIM" : defaultTitleText;
    }

    /// <summary>
    /// Unlike SetFocusedCard, this snaps every card back to unit scale and zero offset at once, so
    /// a new screen never starts mid-animation.
    /// </summary>
    void ResetCardFocus()
    {
        focusedCardIndex = -1;
        if (titleText != null) titleText.text = defaultTitleText;
        for (int i = 0; i < cardRects.Length; i++)
        {
            if (cardRects[i] == null) continue;
            cardRects[i].localScale = Vector3.one;
            cardRects[i].anchoredPosition = Vector2.zero;
        }
    }

    /// <summary>
    /// Eases each visible card toward its target pose: the focused card toward 1.14 scale and 18
    /// units of lift, the others back to rest.
    /// </summary>
    void AnimateCardFocus()
    {
        // Frame-rate-independent smoothing: at 60 fps t is about 0.18 per frame, and after 0.25 s
        // only about 5% of the distance (e^-3) remains, at any frame rate.
        float t = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
        for (int i = 0; i < cardRects.Length; i++)
        {
            RectTransform rect = cardRects[i];
            // Hidden cards are skipped, so an unused slot keeps whatever scale ResetCardFocus gave
            // it.
            if (rect == null || !rect.gameObject.activeSelf) continue;
            bool focused = i == focusedCardIndex;
            Vector3 targetScale = Vector3.one * (focused ? FocusedCardScale : 1f);
            Vector2 targetPos = focused ? new Vector2(0f, FocusedCardLift) : Vector2.zero;
            rect.localScale = Vector3.Lerp(rect.localScale, targetScale, t);
            rect.anchoredPosition = Vector2.Lerp(rect.anchoredPosition, targetPos, t);
        }
    }

    /// <summary>Returns the first active card whose rect contains the mouse, or -1.</summary>
    int GetCardUnderMouse()
    {
        // Without an input manager the test uses (0,0), so only a card covering the screen's
        // corner could register.
        Vector2 mousePos = GameInputManager.Instance != null
            ? GameInputManager.Instance.MousePosition
            : Vector2.zero;
        // Cards are tested in index order and the first hit wins; the focus scale can make cards
        // overlap, so the lower index takes the shared area.
        for (int i = 0; i < 3; i++)
        {
            if (cardObjects[i] == null || !cardObjects[i].activeSelf) continue;
            RectTransform rt = cardObjects[i].GetComponent<RectTransform>();
            if (rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, mousePos))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// True while the mouse is over the Skip button. Uses a direct screen-point
    /// containment test (not IsPointerOverGameObject, whose state isnt updated for
    /// overlay clicks while the frozen game drives the input module) against the
    /// anchor-stretched skipButton rect, so the exact button bounds are hit.
    /// </summary>
    bool IsMouseOverSkip()
    {
        // A hidden skip button can never be hit, which also blocks the mouse skip hold while
        // skipping is disallowed.
        if (skipButton == null || !skipButton.activeSelf) return false;
        RectTransform rt = skipButton.GetComponent<RectTransform>();
        Vector2 mousePos = GameInputManager.Instance != null
            ? GameInputManager.Instance.MousePosition
            : Vector2.zero;
        return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, mousePos);
    }
    #endregion

    #region Show / Hide
    /// <summary>
    /// Entry point from the slot manager's event. It either auto-picks at once, or pauses, fills
    /// the cards, decides whether skipping is allowed, shows the panel and starts the effect
    /// coroutines.
    /// </summary>
    public void ShowChoices(List<LevelUpChoice> choices)
    {
        // An empty or null list leaves any current state untouched and shows nothing.
        if (choices == null || choices.Count == 0) return;

        currentChoices = choices;
        isShowing      = true;
        // isShowing is set before the auto path because OnCardClicked ignores calls while it is
        // false.
        ResetHoldState();

        // AUTO PICK (or the auto level-up setting): take a random card right away
        // without showing the overlay.
        if (autoPicking || SettingsPlay.AutoLevelUp)
        {
            // The auto path picks before any pause is pushed or panel shown; Hide's pop is guarded
            // by levelUpPauseActive, so nothing is popped that was never pushed.
            OnCardClicked(Random.Range(0, choices.Count));
            return;
        }

        // Clears the player's input so keys held during play do not carry into the overlay.
        if (PlayerController3D.Instance != null)
            PlayerController3D.Instance.ClearInput();

        // Only the first screen of a chain pushes the pause; later screens find the flag already
        // set.
        if (!levelUpPauseActive && PauseManager.Instance != null)
        {
            PauseManager.Instance.PushPause("levelUp");
            levelUpPauseActive = true;
        }

        // Falls back to level 1 when no experience system exists; the resulting text becomes the
        // title that focus changes restore.
        int playerLevel = ExperienceSystem.Instance != null ? ExperienceSystem.Instance.CurrentLevel : 1;
        defaultTitleText = $"LEVEL {playerLevel}!";
        // Snaps the cards back and restores the level title before repopulating.
        ResetCardFocus();

        if (AttackSlotManager.Instance != null)
        {
            // For example, 1 gives "+1 Stat Point" and 3 gives "+3 Stat Points"; zero leaves the
            // line blank.
            int statPts = AttackSlotManager.Instance.GetPendingStatPoints();
            statPointText.text = statPts > 0
                ? $"+{statPts} Stat Point{(statPts > 1 ? "s" : "")}"
                : "";
        }

        // Slots beyond the choice count are hidden, so a two-choice list shows cards 0 and 1 only.
        for (int i = 0; i < 3; i++)
        {
            if (i < choices.Count)
            {
                cardObjects[i].SetActive(true);
                PopulateCard(i, choices[i]);
            }
            else
            {
                cardObjects[i].SetActive(false);
            }
        }

        // Skip is allowed by default, and also when no slot manager exists; an empty active attack
        // slot or fewer perks than active perk slots disables it.
        bool canSkip = true;
        if (AttackSlotManager.Instance != null)
        {
            int activeSlots = AttackSlotManager.Instance.GetActiveAttackSlots();
            for (int s = 0; s < activeSlots; s++)
            {
                if (AttackSlotManager.Instance.GetAttackInSlot(s) == null)
                { canSkip = false; break; }
            }

            if (canSkip && PerkManager.Instance != null)
            {
                int activePerkSlots = AttackSlotManager.Instance.GetActivePerkSlots();
                // For example, 2 active perks against 3 perk slots makes canSkip false and hides
                // the skip button.
                canSkip = PerkManager.Instance.GetActivePerkCount() >= activePerkSlots;
            }
        }
        // Visibility of the skip button also gates every skip input in Update.
        if (skipButton != null)
            skipButton.SetActive(canSkip);

        // The panel is shown only after every card is populated, so old content never appears for
        // a frame.
        panel.SetActive(true);

        // Fire a "level up" SFX when the choice panel surfaces.
        SFXManager.Instance?.Play(SFXType.LevelUp, 0.6f);

        // Spawn celebratory sparkles
        if (sparkleRoutine != null) StopCoroutine(sparkleRoutine);
        // A leftover spawn loop from an earlier show is stopped first so only one loop spawns at a
        // time.
        sparkleRoutine = StartCoroutine(SparkleSpawnLoop());
        // The title pulse runs untracked and ends by itself after 0.4 s.
        StartCoroutine(TitleSparkle());

        // Start looping relic auras / foil sheens
        if (relicAuraRoutine != null) StopCoroutine(relicAuraRoutine);
        relicAuraRoutine = StartCoroutine(RelicAuraLoop());
        if (foilRoutine != null) StopCoroutine(foilRoutine);
        foilRoutine = StartCoroutine(FoilSheenLoop());

        // Frees and shows the cursor so the cards can be clicked; this code does not restore it.
        UnityEngine.Cursor.visible = true;
        UnityEngine.Cursor.lockState = CursorLockMode.None;
    }

    /// <summary>
    /// Populates all text and visual elements on a card from the choice data.
    /// </summary>
    void PopulateCard(int index, LevelUpChoice choice)
    {
        // Read the element straight off the data.
        bool isSkip = choice.choiceType == LevelUpChoiceType.Skip;
        // The element colour feeds the ink, hairline, seal, band, backdrop and pip colours below.
        Color elementColor = choice.color;

        (int prevLevel, int newLevel, int maxLevel) = GetCardLevels(choice);

        // The cleaned title drops leading symbols and anything from an arrow on.
        string cleanTitle = CleanTitle(choice.displayName);
        cardTitles[index].text         = cleanTitle;
        cardDescriptions[index].text   = choice.description;
        // Skip cards use the light theme text on a dark body; other cards use dark ink on the
        // cream paper.
        cardTitles[index].color        = isSkip ? UITheme.TextPrimary : DraftInk;
        cardDescriptions[index].color  = isSkip ? UITheme.TextSecondary : DraftInkSoft;

        // Three lines of rich text: a tier word, a violet "+0%" and a small caption, all fixed
        // text.
        cardTypeLabels[index].text     = isSkip
            ? "" : "DRAFT\n<color=" + ColRoll + ">+0%</color>\n<size=8>TOTAL BONUS</size>";
        cardTypeLabels[index].color    = isSkip ? UITheme.TextSecondary : DraftInk;
        // For example, a new physical weapon that is not a sword and shield reads "NEW  •
        // PHYSICAL WEAPON  •  OFFENSE".
        cardSubtitles[index].text      = isSkip ? "NO ROLL" : BuildCategoryLine(choice);
        cardSubtitles[index].color     = isSkip ? UITheme.TextSecondary : InkElement(elementColor);

        // Header seal + set badge show on every real card.
        cardSetBadges[index].gameObject.SetActive(!isSkip);
        // The seal colour is set even on skip cards, where the seal is hidden.
        cardHeaderOrbs[index].gameObject.SetActive(!isSkip);
        cardHeaderOrbs[index].color = Color.Lerp(elementColor, Color.white, 0.18f);
        for (int d = 0; d < cardRollDividers[index].Length; d++)
            cardRollDividers[index][d].gameObject.SetActive(!isSkip);

        // Clearing the set label and footer along with hiding the badge leaves skip cards with no
        // set branding.
        cardSetLabels[index].text = isSkip ? "" : FoundationSetName;
        cardFooterLabels[index].text = isSkip
            ? ""
            : "FOUNDATION  •  GOLD RELEASE        ILLUS. SYRIMEX STUDIO        ©2026 SYRIMEX";

        // Each layer gets a dark grey version for skip cards and its gold or cream colour
        // otherwise.
        cardFrameBorders[index].color  = isSkip
            ? new Color(0.10f, 0.11f, 0.14f, 1f)
            : FoundationFrameDark;
        cardFrameInlays[index].color   = isSkip
            ? new Color(0.22f, 0.23f, 0.27f, 1f)
            : FoundationFrameGold;
        cardElementOutlines[index].color = isSkip
            ? new Color(0.52f, 0.54f, 0.60f, 0.55f)
            : ElementHairline(elementColor);
        // The cream body colour comes from DraftPaper rather than the theme card colour set in
        // BuildCard.
        cardFrames[index].color        = isSkip ? new Color(0.10f, 0.11f, 0.14f, 0.98f) : DraftPaper;
        cardTextPlates[index].color    = isSkip
            ? new Color(0.13f, 0.14f, 0.17f, 0.98f)
            : new Color(0.95f, 0.88f, 0.70f, 0.98f);
        // Non-skip bands are the parchment tone shifted 10% toward the element colour.
        cardBandPlates[index].color    = isSkip
            ? new Color(0.15f, 0.16f, 0.20f, 1f)
            : Color.Lerp(new Color(0.94f, 0.84f, 0.63f, 1f), elementColor, 0.10f);
        cardGlows[index].color         = isSkip
            ? new Color(0f, 0f, 0f, 0.16f)
            : FoundationShadow;

        // Both rects may be re-anchored below, depending on the art type.
        RectTransform artBack = cardArtBacks[index].rectTransform;
        RectTransform iconRT = cardIcons[index].rectTransform;
        // Skip cards show a faint grey backdrop and a transparent icon.
        if (isSkip)
        {
            cardArtFrames[index].color = new Color(0.13f, 0.14f, 0.17f, 1f);
            cardArtBacks[index].color = new Color(0.32f,0.34f,0.40f,0.45f);
            cardIcons[index].color    = new Color(1,1,1,0);
        }
        else if (choice.isPerk)
        {
            // The perk window mixes 35% element colour into the ink, slightly more than the 30%
            // used for attacks.
            cardArtFrames[index].color = Color.Lerp(DraftInk, elementColor, 0.35f);
            artBack.anchorMin = new Vector2(0.20f,0.08f);
            artBack.anchorMax = new Vector2(0.80f,0.92f);
            cardArtBacks[index].color = Color.Lerp(elementColor,Color.white,0.18f);
            // A perk without an icon leaves the icon transparent, so the window shows only the
            // tinted backdrop.
            Sprite perkIcon = PerkManager.GetPerkIcon(choice.perkType);
            iconRT.anchorMin = new Vector2(0.32f,0.22f);
            iconRT.anchorMax = new Vector2(0.68f,0.78f);
            if (perkIcon != null)
            {
                cardIcons[index].sprite = perkIcon;
                cardIcons[index].color  = new Color(1,1,1,1);
            }
            else cardIcons[index].color=new Color(1,1,1,0);
        }
        else // attack card: element backdrop for tintable icons, full-bleed art otherwise
        {
            // Tintable attack art is recoloured with the bright element colour over a backdrop;
            // other art is drawn in its own colours.
            CardArt.Art art = CardArt.GetAttackArt(choice.attackType);
            cardArtFrames[index].color = Color.Lerp(DraftInk, elementColor, 0.30f);
            cardIcons[index].sprite = art.sprite;
            // Non-tintable art gets white, which leaves the sprite's own colours unchanged.
            cardIcons[index].color = art.tintable ? BrightElement(elementColor) : Color.white;
            if (art.tintable)
            {
                artBack.anchorMin = new Vector2(0.20f,0.08f);
                artBack.anchorMax = new Vector2(0.80f,0.92f);
                cardArtBacks[index].color = Color.Lerp(elementColor, Color.white, 0.10f);
                iconRT.anchorMin=new Vector2(0.34f,0.24f);
                iconRT.anchorMax=new Vector2(0.66f,0.76f);
            }
            else
            {
                cardArtBacks[index].color = new Color(1f,1f,1f,0f);
                // Anchors from -0.33 to 1.33 make the icon taller than the window, and the
                // window's mask crops it into a full-bleed picture.
                iconRT.anchorMin=new Vector2(0f,-0.33f);
                iconRT.anchorMax=new Vector2(1f,1.33f);
            }
            // Offsets are zeroed after re-anchoring so the rects sit exactly on their anchors.
            artBack.offsetMin = Vector2.zero;
            artBack.offsetMax = Vector2.zero;
            iconRT.offsetMin = Vector2.zero;
            iconRT.offsetMax = Vector2.zero;
        }

        // Skip cards blank every roll, live and level element and hide their plates and pips; the
        // else branch turns them back on, since slots are reused between screens.
        if (isSkip)
        {
            cardStats[index].text     = "";
            cardBonusLabels[index].text = "";
            cardAffixLabels[index].text = "";
            cardLiveHeaders[index].text = "";
            // Also hides the cells and dividers, not just their text.
            ClearLiveCells(index);
            cardMetaLabels[index].text = "";
            cardRarityLabels[index].text   = "";
            cardFooterLabels[index].text  = "";
            cardLivePlates[index].gameObject.SetActive(false);
            cardLiveHeaderPlates[index].gameObject.SetActive(false);
            for (int s = 0; s < cardLevelSegs[index].Length; s++)
                cardLevelSegs[index][s].gameObject.SetActive(false);
        }
        else
        {
            // Plates are re-enabled here because a skip card shown earlier in this slot may have
            // hidden them.
            cardLivePlates[index].gameObject.SetActive(true);
            cardLiveHeaderPlates[index].gameObject.SetActive(true);
            // The roll, bonus and affix columns hold fixed text; only their colour matches the
            // ink.
            cardStats[index].text = "CARD ROLL\nDRAFT";
            cardStats[index].color = DraftInk;
            cardBonusLabels[index].text = "BONUS\n<color=" + ColRoll + ">+0%</color>";
            cardBonusLabels[index].color = DraftInk;
            cardAffixLabels[index].text = "AFFIXES\n<size=9>NONE</size>";
            cardAffixLabels[index].color = DraftInk;
            if (choice.isPerk)
            {
                cardLiveHeaders[index].text = "LIVE EFFECT   •   FILLED IN GAME";
                // The perk preview is cleaned of its level prefix before going into the single
                // wide cell.
                SetPerkLiveCell(index, CleanPerkPreview(choice.statsPreview));
                cardMetaLabels[index].text = "PASSIVE   •   GAME-BALANCED";
                cardMetaLabels[index].color = new Color(0.86f, 0.77f, 0.94f, 1f);
            }
            else
            {
                // Before→after values are shown only for upgrades of an attack with known damage;
                // with dmgBefore at 0 only the new values appear.
                bool showLiveDelta = choice.choiceType == LevelUpChoiceType.LevelUpExisting
                    && choice.dmgBefore > 0f;
                // The Gravity attack labels its damage cell "TICK"; every other attack uses "DMG".
                string damageLabel = choice.attackType == AttackType.Gravity ? "TICK" : "DMG";
                string damage = LiveValue(choice.dmgBefore, choice.dmgAfter, showLiveDelta);
                string cooldown = LiveValue(choice.cooldownBefore, choice.cooldown, showLiveDelta, "s");
                string range = LiveValue(choice.rangeBefore, choice.range, showLiveDelta);
                // A missing stat tag shows as a dash, so the scale cell is never blank.
                string scale = string.IsNullOrEmpty(choice.statTag) ? "-" : choice.statTag;
                cardLiveHeaders[index].text = "LIVE BALANCE   •   FILLED IN GAME";
                SetAttackLiveCells(index, damageLabel, damage, cooldown, range, scale);
                // The meta line prefers the choice's mechanics text and falls back to a fixed
                // label when it is empty.
                cardMetaLabels[index].text = string.IsNullOrEmpty(choice.mechanicsText)
                    ? "AFTER PICK   •   GAME-BALANCED"
                    : choice.mechanicsText;
                cardMetaLabels[index].color = Color.white;
            }
            // For example, an upgrade from level 2 reads "LEVEL 2 → 3", while a new card reads
            // "LEVEL 1".
            cardRarityLabels[index].text   = choice.choiceType == LevelUpChoiceType.LevelUpExisting
                ? $"LEVEL {prevLevel} → {newLevel}"
                : $"LEVEL {newLevel}";
            cardRarityLabels[index].color  = DraftInk;

            // Fill the picked-level tally pips: filled bars = current level, with the
            // just-picked one a little brighter.
            for (int s = 0; s < cardLevelSegs[index].Length; s++)
            {
                Image seg = cardLevelSegs[index][s];
                // Pips at or beyond maxLevel are hidden; with newLevel 3 and maxLevel 5, pips 0–1
                // get the element ink, pip 2 is brighter, pips 3–4 are the faint off colour and
                // pips 5–9 are hidden.
                bool active = s < maxLevel;
                seg.gameObject.SetActive(active);
                if (!active) continue;
                if (s < newLevel)
                {
                    bool isNewest = s == newLevel - 1;
                    // Uniform Foundation ink fill; only the just-picked pip is brighter.
                    Color pipFill = SegmentElement(elementColor);
                    if (isNewest)
                        pipFill = Color.Lerp(pipFill, Color.white, 0.18f);
                    seg.color = new Color(pipFill.r, pipFill.g, pipFill.b, 1f);
                }
                else
                    seg.color = DraftSegmentOff;
            }
        }

        // Both effect flags are cleared on every populate, and the sheen is made transparent, so
        // no effect from a previous screen stays on a reused slot.
        cardIsRelic[index] = false;
        cardIsFoil[index]  = false;
        if (cardSheens[index] != null)
            cardSheens[index].color = new Color(1f, 1f, 1f, 0f);
    }

    /// <summary>
    /// Fills all four cells with a small label over a value; the cells are re-anchored each time
    /// because SetPerkLiveCell may have widened cell 0 on an earlier screen.
    /// </summary>
    void SetAttackLiveCells(
        int index,
        string damageLabel,
        string damage,
        string cooldown,
        string range,
        string scale)
    {
        string[] labels = { damageLabel, "CD", "RNG", "SCALE" };
        string[] values = { damage, cooldown, range, $"<color={ColStat}>{scale}</color>" };
        float segW = 0.215f;
        for (int cell = 0; cell < 4; cell++)
        {
            Text text = cardLiveCells[index][cell];
            text.gameObject.SetActive(true);
            RectTransform rt = text.rectTransform;
            rt.anchorMin = new Vector2(0.070f + segW * cell, 0.158f);
            rt.anchorMax = new Vector2(0.070f + segW * (cell + 1), 0.222f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // Each cell's first line is a size-9 label and its second the value; the scale value
            // is wrapped in the gold colour tag.
            text.text = $"<size=9>{labels[cell]}</size>\n{values[cell]}";
            text.color = Color.white;
        }
        // Dividers come back on because perk and skip layouts turn them off.
        for (int divider = 0; divider < cardLiveCellDividers[index].Length; divider++)
            cardLiveCellDividers[index][divider].gameObject.SetActive(true);
    }

    /// <summary>
    /// Passives have no fabricated attack stats. Their single live rule is placed in
    /// the wide left cell, with every unused slot actually disabled instead of being
    /// populated with placeholder metrics.
    /// </summary>
    void SetPerkLiveCell(int index, string effect)
    {
        // Cell 0 is stretched across the full row from 0.070 to 0.930 to hold the single effect
        // line.
        Text cell = cardLiveCells[index][0];
        cell.gameObject.SetActive(true);
        RectTransform rt = cell.rectTransform;
        rt.anchorMin = new Vector2(0.070f, 0.158f);
        rt.anchorMax = new Vector2(0.930f, 0.222f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        cell.text = "<size=9>EFFECT</size>\n" + effect;
        cell.color = Color.white;
        // Cells 1–3 and all dividers are hidden so the wide cell has the row to itself.
        for (int i = 1; i < cardLiveCells[index].Length; i++)
            cardLiveCells[index][i].gameObject.SetActive(false);
        for (int divider = 0; divider < cardLiveCellDividers[index].Length; divider++)
            cardLiveCellDividers[index][divider].gameObject.SetActive(false);
    }

    /// <summary>
    /// Empties and hides all four cells and the three dividers; used for skip cards.
    /// </summary>
    void ClearLiveCells(int index)
    {
        for (int cell = 0; cell < cardLiveCells[index].Length; cell++)
        {
            cardLiveCells[index][cell].text="";
            cardLiveCells[index][cell].gameObject.SetActive(false);
        }
        for (int divider = 0; divider < cardLiveCellDividers[index].Length; divider++)
            cardLiveCellDividers[index][divider].gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds "state • doctrine • role": state is STACK or NEW for perks, SWAP for weapon swaps,
    /// and UPGRADE or NEW for other attacks.
    /// </summary>
    static string BuildCategoryLine(LevelUpChoice choice)
    {
        string stateLabel;
        if (choice.isPerk)
            stateLabel = choice.choiceType == LevelUpChoiceType.LevelUpExisting ? "STACK" : "NEW";
        else if (choice.choiceType == LevelUpChoiceType.SwapWeapon || choice.isWeaponSwap)
            stateLabel = "SWAP";
        else
            stateLabel = choice.choiceType == LevelUpChoiceType.LevelUpExisting ? "UPGRADE" : "NEW";

        // Attacks in the physical list read as weapons; any other attack type reads as a mana
        // attack.
        string doctrine = choice.isPerk
            ? "PERK"
            : (IsPhysicalCard(choice.attackType) ? "PHYSICAL WEAPON" : "MANA ATTACK");

        // For example, an upgrade of the Gravity attack gives "UPGRADE  •  MANA ATTACK  •
        // CONTROL".
        return $"{stateLabel}  •  {doctrine}  •  {CardRole(choice)}";
    }

    /// <summary>
    /// Seven attack types count as physical; any type not listed, including new ones, falls through
    /// to mana.
    /// </summary>
    static bool IsPhysicalCard(AttackType type)
    {
        return type == AttackType.Punch
            || type == AttackType.SwordShield || type == AttackType.Lance
            || type == AttackType.TwoHandedAxe || type == AttackType.Hammer
            || type == AttackType.BowArrow || type == AttackType.Boomerang
            ;
    }

    /// <summary>
    /// Perks are always PASSIVE; among attacks only Gravity, Healing and SwordShield have their own
    /// roles, and every other type reads OFFENSE.
    /// </summary>
    static string CardRole(LevelUpChoice choice)
    {
        if (choice.isPerk) return "PASSIVE";

        switch (choice.attackType)
        {
            case AttackType.Gravity: return "CONTROL";
            case AttackType.Healing: return "SUPPORT";
            case AttackType.SwordShield: return "GUARD";
            default: return "OFFENSE";
        }
    }

    /// <summary>
    /// A null or whitespace-only preview becomes "APPLIES ON PICK".
    /// </summary>
    static string CleanPerkPreview(string raw)
    {
        string s = raw ?? "";
        if (s.StartsWith("Lv"))
        {
            int sep = s.IndexOf("| ", System.StringComparison.Ordinal);
            // A "| " separator at index 1 to 7 cuts off the level prefix: "Lv 3 | +10% speed" has
            // it at index 5 and becomes "+10% speed"; a separator further in leaves the text as it
            // is.
            if (sep > 0 && sep <= 7) s = s.Substring(sep + 2).Trim();
        }
        return string.IsNullOrWhiteSpace(s) ? "APPLIES ON PICK" : s;
    }

    // Foundation-style colour recipe: a dense readable ink per element plus a brighter
    // matching stroke, instead of translucent coloured glass.
    static Color StrongElement(Color e)
    {
        // Keeps the hue, lifts saturation slightly (a grey at 0 becomes 0.08) and fixes the
        // brightness at 0.46, so every element gets the same depth of tone.
        float h, s, v;
        Color.RGBToHSV(e, out h, out s, out v);
        s = Mathf.Clamp01(s * 0.92f + 0.08f);
        v = 0.46f;
        Color c = Color.HSVToRGB(h, s, v);
        c.a = 1f;
        return c;
    }

    static Color BrightElement(Color e)
    {
        // Same hue with brightness fixed at 0.97; for pure red the saturation becomes 0.9, giving
        // about (0.97, 0.10, 0.10).
        float h, s, v;
        Color.RGBToHSV(e, out h, out s, out v);
        s = Mathf.Clamp01(s * 0.85f + 0.05f);
        v = 0.97f;
        Color c = Color.HSVToRGB(h, s, v);
        c.a = 1f;
        return c;
    }

    // Element-tinted dark ink: keeps the element's identity (violet vs saffron is not
    // legible on cream parchment without it) at a value that passes contrast
    // comfortably, per the Foundation habit of one ink tone per card.
    static Color InkElement(Color e)
    {
        // Pure red keeps saturation 1 at brightness 0.43, giving (0.43, 0, 0); a grey gains
        // saturation 0.1, so it still takes a faint hue.
        float h, s, v;
        Color.RGBToHSV(e, out h, out s, out v);
        s = Mathf.Clamp01(s * 0.9f + 0.1f);
        v = 0.43f;
        Color c = Color.HSVToRGB(h, s, v);
        c.a = 1f;
        return c;
    }

    // Filled bar: a touch brighter than the ink for separation on small pips.
    static Color SegmentElement(Color e)
    {
        // For pure red, 38% of the way from ink (0.43, 0, 0) toward bright (0.97, 0.10, 0.10) is
        // about (0.64, 0.04, 0.04).
        return Color.Lerp(InkElement(e), BrightElement(e), 0.38f);
    }

    static Color ElementHairline(Color e)
    {
        // Lifts the element halfway toward white at 78% alpha; pure red becomes (1, 0.48, 0.48,
        // 0.78).
        Color c = Color.Lerp(e, Color.white, 0.48f);
        c.a = 0.78f;
        return c;
    }

    static string LiveValue(float before, float after, bool showDelta, string suffix = "")
    {
        // The "0.#" format keeps at most one decimal: before 12 and after 14.5 with the delta on
        // reads "12→14.5", and a cooldown of 0.8 without the delta reads "0.8s".
        return showDelta
            ? $"{before:0.#}→{after:0.#}{suffix}"
            : $"{after:0.#}{suffix}";
    }

    /// <summary>
    /// Returns (prevLevel, newLevel, maxLevel) for the card used in the segment row.
    /// LevelUpExisting on perk: uses PerkManager stacks. LevelUpExisting on attack:
    /// uses BaseAttack.level. New perk/attack: prevLevel=0, newLevel=1.
    /// </summary>
    (int prevLevel, int newLevel, int maxLevel) GetCardLevels(LevelUpChoice choice)
    {
        // The config supplies the perk stack cap and falls back to 10 when no config exists.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        if (choice.isPerk)
        {
            // A perk's shown level is its current stack count plus one, capped at the maximum: 2
            // stacks out of 10 gives (2, 3, 10).
            int maxStacks = cfg != null ? cfg.maxPerkStacks : 10;
            int currentStacks = PerkManager.Instance != null
                ? PerkManager.Instance.GetStacks(choice.perkType)
                : 0;

            // At the cap the new level stays at maxStacks, so a perk already at 10 shows (10, 10,
            // 10).
            int newLvl = Mathf.Clamp(currentStacks + 1, 1, maxStacks);
            return (currentStacks, newLvl, maxStacks);
        }

        int maxAttackLevel = BaseAttack.MAX_LEVEL;
        if (choice.choiceType == LevelUpChoiceType.LevelUpExisting && choice.slotIndex >= 0 &&
            AttackSlotManager.Instance != null)
        {
            BaseAttack existing = AttackSlotManager.Instance.GetAttackInSlot(choice.slotIndex);
            // A missing attack in the slot is treated as level 1, so the card then shows level 1 →
            // 2.
            int currentLvl = existing != null ? existing.level : 1;
            int newLvl = Mathf.Clamp(currentLvl + 1, 1, maxAttackLevel);
            return (currentLvl, newLvl, maxAttackLevel);
        }

        // New attacks, swaps and upgrades without a valid slot all show level 0 → 1.
        return (0, 1, maxAttackLevel);
    }

    /// <summary>
    /// Strips leading characters that are not letters or digits and cuts at the first arrow, so "
    /// ** Blade Storm → II" becomes "Blade Storm"; null or empty input is returned unchanged.
    /// </summary>
    static string CleanTitle(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;

        string s = raw.Trim();
        int start = 0;
        while (start < s.Length && !char.IsLetterOrDigit(s[start])) start++;
        // A title made only of symbols is reduced to an empty string here.
        if (start > 0) s = s.Substring(start);

        int arrow = s.IndexOf('→');
        // An arrow at index 0 cannot occur after the stripping above, so any arrow found cuts the
        // title.
        if (arrow > 0) s = s.Substring(0, arrow);

        return s.Trim();
    }

    /// <summary>
    /// Upper-cases every character and puts a space before each capital after the first, so
    /// "SwordShield" becomes "SWORD SHIELD".
    /// </summary>
    static string SpaceCaps(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (i > 0 && char.IsUpper(ch)) sb.Append(' ');
            sb.Append(char.ToUpper(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// 64x64 white disc whose alpha falls smoothly from 1 at the centre to 0 at the edge, so
    /// tinting the image gives a soft coloured glow.
    /// </summary>
    Sprite CreateCoreSprite()
    {
        int s = 64;
        Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode   = TextureWrapMode.Clamp;

        Color[] px = new Color[s * s];
        // Distances are normalised so the edge midpoints are at 1; corners lie beyond 1 and are
        // fully transparent.
        float center = (s - 1) / 2f;
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                // Soft inner-radial highlight. No outer ring -- the card frame and element
                // hairline handle silhouettes.
                float inner = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - dist));
                px[y * s + x] = new Color(1, 1, 1, inner);
            }
        }
        tex.SetPixels(px);
        tex.Apply();

        return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Clicking while no choices are showing does nothing; otherwise the flag is set and a random
    /// card is picked.
    /// </summary>
    void OnAutoPickClicked()
    {
        // The flag is set before picking, so the chained level-ups that Hide triggers take the
        // auto path in ShowChoices. Hide clears it once no level-up is pending.
        if (!isShowing || currentChoices == null || currentChoices.Count == 0) return;
        autoPicking = true;
        OnCardClicked(Random.Range(0, currentChoices.Count));
    }

    /// <summary>
    /// Applies the chosen card, logs upgrades, grants favour XP, plays the confirm sound and
    /// closes; it ignores stale calls after Hide and out-of-range indexes.
    /// </summary>
    void OnCardClicked(int index)
    {
        if (!isShowing || currentChoices == null) return;
        if (index < 0 || index >= currentChoices.Count) return;

        LevelUpChoice chosen = currentChoices[index];

        // The choice itself is applied by the slot manager; without one, the overlay still closes
        // and grants the rewards below.
        if (AttackSlotManager.Instance != null)
            AttackSlotManager.Instance.ApplyChoice(chosen);

        // Only upgrades of existing cards count toward the run ledger and quests.
        if (chosen.choiceType == LevelUpChoiceType.LevelUpExisting)
        {
            if (RunLedger.Instance != null)
                RunLedger.Instance.LogCardUpgraded();
            if (QuestSystem.Instance != null)
                QuestSystem.Instance.NotifyCardUpgraded();
        }

        // Favour XP is granted for every pick, and OnSkipClicked grants the same.
        if (PlayerStats.Instance != null)
            PlayerStats.Instance.AddFavorXPFromCardSelection();

        SFXManager.Instance?.Play(SFXType.UIConfirm, 0.6f);

        // Hide runs last so the choice is applied before any chained level-up starts.
        Hide();
    }

    /// <summary>
    /// Grants bonus XP as a share of the XP needed for the next level, then gives the same favour
    /// XP as a pick and closes.
    /// </summary>
    void OnSkipClicked()
    {
        if (!isShowing) return;

        if (ExperienceSystem.Instance != null)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            // For example, 250 XP needed times the 0.1 fallback share rounds to 25 bonus XP; with
            // a config, its skip percent is used instead.
            int skipXP = Mathf.RoundToInt(
                ExperienceSystem.Instance.XPRequiredForNextLevel
                * (cfg != null ? cfg.skipXPPercent : 0.1f));
            ExperienceSystem.Instance.AddXPDirect(skipXP);
        }

        if (PlayerStats.Instance != null)
            PlayerStats.Instance.AddFavorXPFromCardSelection();

        SFXManager.Instance?.Play(SFXType.UIClick, 0.5f);

        Hide();
    }

    /// <summary>
    /// Clears the shared state, stops every tracked effect, destroys live sparkles and hides the
    /// panel, then decides whether the chain continues or the pause can end.
    /// </summary>
    public void Hide()
    {
        // isShowing goes false first, which also ends the spawn, relic and foil loops at their
        // next check.
        isShowing = false;
        currentChoices = null;
        ResetHoldState();
        ResetCardFocus();

        // Handles are nulled after stopping so ShowChoices does not try to stop a finished routine
        // again.
        if (sparkleRoutine != null)
        {
            StopCoroutine(sparkleRoutine);
            sparkleRoutine = null;
        }
        if (relicAuraRoutine != null)
        {
            StopCoroutine(relicAuraRoutine);
            relicAuraRoutine = null;
        }
        if (foilRoutine != null)
        {
            StopCoroutine(foilRoutine);
            foilRoutine = null;
        }
        // Children are destroyed from the last one back; each sparkle's own animation ends once
        // its object is gone.
        if (sparkleContainer != null)
        {
            for (int i = sparkleContainer.childCount - 1; i >= 0; i--)
                Destroy(sparkleContainer.GetChild(i).gameObject);
        }

        // The panel is hidden before the next level-up is processed, so a following screen starts
        // from a hidden panel.
        panel.SetActive(false);

        if (PlayerController3D.Instance != null)
            PlayerController3D.Instance.ClearInput();

        // Chain any pending multi-levels while the level-up pause stays active.
        if (ExperienceSystem.Instance != null && ExperienceSystem.Instance.PendingLevelUps > 0)
        {
            // Pending level-ups are processed one at a time while the pause stays pushed.
            ExperienceSystem.Instance.ProcessNextPendingLevelUp();
        }
        else
        {
            // The chain is over, and AUTO PICK with it: the next level-up shows its cards.
            autoPicking = false;
            // The pause is popped only when this code pushed it, so an auto-picked chain that
            // never paused pops nothing.
            if (levelUpPauseActive && PauseManager.Instance != null)
            {
                PauseManager.Instance.PopPause("levelUp");
                levelUpPauseActive = false;
            }
        }
    }
    #endregion

    #region Relic Aura + Foil Animations
    /// <summary>
    /// Loops while the overlay is visible. Drives the per-card relic aura
    /// (rainbow border cycle + soft glow halo) and the per-segment iridescent
    /// sweep. Self-exits when no cards are relic or the overlay closes.
    /// </summary>
    System.Collections.IEnumerator RelicAuraLoop()
    {
        // All relic cards share one hue: 0.16 hue per second cycles the border through the full
        // spectrum every 6.25 s.
        while (isShowing)
        {
            bool anyRelic = false;
            float t = Time.unscaledTime;
            for (int i = 0; i < 3; i++)
            {
                if (!cardIsRelic[i]) continue;
                anyRelic = true;

                // The hue comes from unscaled time, so the cycle keeps running while the game is
                // paused.
                float hue = Mathf.Repeat(t * 0.16f, 1f);
                if (cardFrameBorders[i] != null)
                    cardFrameBorders[i].color = Color.HSVToRGB(hue, 0.55f, 1f);
                if (cardGlows[i] != null)
                {
                    // The glow uses the opposite-leaning hue, 0.45 around the wheel, and its alpha
                    // swings between 0.20 and 0.64 (0.42 ± 0.22).
                    Color glowC = Color.HSVToRGB(Mathf.Repeat(hue + 0.45f, 1f), 0.42f, 1f);
                    float pulse = 0.42f + 0.22f * Mathf.Sin(t * 2.4f);
                    cardGlows[i].color = new Color(glowC.r, glowC.g, glowC.b, pulse);
                }

                // Animate the revealed level pips so prestige cards feel alive.
                Image[] segs = cardLevelSegs[i];
                if (segs != null)
                {
                    for (int s = 0; s < segs.Length; s++)
                    {
                        Image seg = segs[s];
                        if (seg == null || !seg.gameObject.activeSelf) continue;
                        // Each pip's hue lags the previous one by 0.07, so the colours appear to
                        // travel along the pip row.
                        Color sc = Color.HSVToRGB(Mathf.Repeat(t * 0.22f - s * 0.07f, 1f), 0.6f, 1f);
                        seg.color = new Color(sc.r, sc.g, sc.b, 1f);
                    }
                }
            }
            // The loop ends on the first frame with no relic card and has to be restarted by
            // ShowChoices.
            if (!anyRelic) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// Loops while the overlay is visible. For every FOIL card, sweeps a skewed
    /// iridescent sheen band across the frame every ~3.4s. Cheap because it only
    /// touches one Image per foil card during the active sweep window.
    /// </summary>
    System.Collections.IEnumerator FoilSheenLoop()
    {
        // Non-foil cards are forced transparent each frame, and the loop ends on the first frame
        // with no foil card.
        while (isShowing)
        {
            bool anyFoil = false;
            float t = Time.unscaledTime;
            for (int i = 0; i < 3; i++)
            {
                Image sheen = cardSheens[i];
                if (sheen == null) continue;

                if (!cardIsFoil[i])
                {
                    if (sheen.color.a != 0f) sheen.color = new Color(1, 1, 1, 0f);
                    continue;
                }
                anyFoil = true;

                // Each card sweeps during the first second of a 3.4 s period, offset by 1.25 s per
                // card; card 1 sweeps when (t + 1.25) mod 3.4 is below 1.
                float period = 3.4f;
                float offset = i * 1.25f;
                float phase  = Mathf.Repeat(t + offset, period);
                // During the sweep the band's centre moves from -0.3 to 1.05 across the body, so
                // it enters and leaves fully outside the mask.
                if (phase < 1f)
                {
                    float u = phase;
                    float span = 1.35f;
                    float start = -0.3f;
                    float axis = Mathf.Lerp(start, start + span, u);

                    RectTransform srt = sheen.rectTransform;
                    srt.anchorMin = new Vector2(axis - 0.10f, -0.15f);
                    srt.anchorMax = new Vector2(axis + 0.10f, 1.15f);
                    srt.offsetMin = Vector2.zero;
                    srt.offsetMax = Vector2.zero;

                    // Alpha rises and falls as a sine, peaking at 0.38 halfway through the sweep
                    // and reaching 0 at both ends.
                    float alpha = Mathf.Sin(u * Mathf.PI) * 0.38f;
                    sheen.color = new Color(1, 1, 1, alpha);
                }
                else if (sheen.color.a != 0f)
                {
                    sheen.color = new Color(1, 1, 1, 0f);
                }
            }
            // Ends once no card is foil, leaving any transparent sheens as they are.
            if (!anyFoil) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// Builds a soft elongated white-gradient sprite for the foil sheen.
    /// 24×8 grid; alpha peaks at the horizontal center and falls off toward the
    /// edges, while the rect rotation (set in BuildCard) makes it read as a
    /// diagonal light band when animated.
    /// </summary>
    Sprite CreateSheenSprite()
    {
        // A narrow 24x8 texture; the rect rotation and height set in BuildCard stretch it into a
        // tall slanted band.
        int w = 24, h = 8;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode   = TextureWrapMode.Clamp;

        Color[] px = new Color[w * h];
        float cx = (w - 1) / 2f;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float dx = (x - cx) / cx;
                // With dx normalised to -1..1, alpha is (1 − dx²)²: 1 at the centre, 0.5625
                // halfway out and 0 at the edges.
                float alpha = Mathf.Clamp01(1f - dx * dx);
                alpha *= alpha;
                px[y * w + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.SetPixels(px);
        tex.Apply();

        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
    }
    #endregion

    #region Sparkle System
    /// <summary>Quick gold/white pulse on the title text -- celebratory hit on overlay open.</summary>
    System.Collections.IEnumerator TitleSparkle()
    {
        // Runs for 0.4 s on unscaled time, so it plays even while the game is paused.
        if (titleText == null) yield break;

        Transform t     = titleText.transform;
        Color baseColor = new Color(1f, 0.9f, 0.3f);
        Color shimmerColor = Color.white;
        float elapsed = 0f;
        float duration = 0.4f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float u = elapsed / duration;
            // Scale peaks at 1.2 and colour reaches white halfway through; both return to the base
            // values, which are set exactly after the loop.
            float scale = 1f + Mathf.Sin(u * Mathf.PI) * 0.2f;
            t.localScale = Vector3.one * scale;
            titleText.color = Color.Lerp(baseColor, shimmerColor, Mathf.Sin(u * Mathf.PI));
            yield return null;
        }
        t.localScale    = Vector3.one;
        titleText.color = baseColor;
    }

    /// <summary>Soft 16x16 star-shaped alpha sprite used by every sparkle particle.</summary>
    Sprite CreateSparkleSprite()
    {
        // 16x16 star: two thin bright bars crossing at the centre plus a faint round core at a
        // quarter strength.
        int s = 16;
        Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode   = TextureWrapMode.Clamp;

        Color[] px = new Color[s * s];
        float center = (s - 1) / 2f;
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                // Star-ish: bright along cross + soft falloff
                float cross = Mathf.Max(0f, 1f - Mathf.Abs(dy) * 5f) * Mathf.Max(0f, 1f - Mathf.Abs(dx) * 1.2f);
                // The vertical bar mirrors the horizontal one by swapping dx and dy, and the
                // brighter of the two is used at each pixel.
                float crossV= Mathf.Max(0f, 1f - Mathf.Abs(dx) * 5f) * Mathf.Max(0f, 1f - Mathf.Abs(dy) * 1.2f);
                float radial= Mathf.Max(0f, 1f - (dx * dx + dy * dy) * 4f);
                float alpha = Mathf.Clamp01(Mathf.Max(cross, crossV) + radial * 0.25f);
                px[y * s + x] = new Color(1, 1, 1, alpha);
            }
        }
        tex.SetPixels(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
    }

    /// <summary>Spawns one drifting sparkle every 50ms while the overlay is open.</summary>
    System.Collections.IEnumerator SparkleSpawnLoop()
    {
        // One wait object is reused across iterations; at 50 ms per spawn and a 1.0–1.8 s life,
        // roughly 20 to 36 sparkles are alive at once.
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.05f);
        while (isShowing)
        {
            SpawnOneSparkle();
            yield return wait;
        }
    }

    void SpawnOneSparkle()
    {
        // Sparkles are spawned only once the container and sprite exist.
        if (sparkleContainer == null || sparkleSprite == null) return;

        Rect r = sparkleContainer.rect;

        GameObject go = new GameObject("Sparkle");
        RectTransform rt = go.AddComponent<RectTransform>();
        // Passing false keeps the sparkle's local values from being adjusted for the parent's
        // world transform.
        rt.SetParent(sparkleContainer, false);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot     = new Vector2(0.5f, 0.5f);

        Image img = go.AddComponent<Image>();
        img.sprite = sparkleSprite;
        img.raycastTarget = false;

        // The start point is a random spot inside the container's rect, given relative to its
        // centre because of the centred anchors and pivot.
        Vector2 startPos = new Vector2(
            UnityEngine.Random.Range(r.xMin, r.xMax),
            UnityEngine.Random.Range(r.yMin, r.yMax));
        rt.anchoredPosition = startPos;

        // The animation runs on this component, so it keeps running after Hide until its object is
        // destroyed.
        StartCoroutine(AnimateSparkle(go, rt, img));
    }

    System.Collections.IEnumerator AnimateSparkle(GameObject go, RectTransform rt, Image img)
    {
        // Each sparkle gets random life, size growth, upward drift, spin and a tint between pale
        // gold and white.
        float duration   = UnityEngine.Random.Range(1.0f, 1.8f);
        float startSize  = UnityEngine.Random.Range(10f, 22f);
        float endSize    = startSize * UnityEngine.Random.Range(1.5f, 2.4f);
        Vector2 startPos = rt.anchoredPosition;
        Vector2 drift    = new Vector2(
            UnityEngine.Random.Range(-28f, 28f),
            UnityEngine.Random.Range(30f, 70f));
        Color tint = Color.Lerp(
            new Color(1f, 0.88f, 0.45f),
            Color.white,
            UnityEngine.Random.value);
        float rotStart = UnityEngine.Random.Range(0f, 360f);
        float rotSpeed = UnityEngine.Random.Range(-200f, 200f);

        float elapsed = 0f;
        // Stops early once the object is destroyed, for example by Hide clearing the container.
        while (elapsed < duration && go != null && rt != null && img != null)
        {
            elapsed += Time.unscaledDeltaTime;
            float u = elapsed / duration;
            rt.anchoredPosition = startPos + drift * u;
            rt.localRotation    = Quaternion.Euler(0, 0, rotStart + rotSpeed * u);
            float size = Mathf.Lerp(startSize, endSize, u);
            rt.sizeDelta = new Vector2(size, size);

            // Alpha follows a sine from 0 up to 1 and back to 0, so sparkles fade in and out
            // without popping.
            float alpha = Mathf.Sin(u * Mathf.PI);
            img.color = new Color(tint.r, tint.g, tint.b, alpha);
            yield return null;
        }
        // Destroys the sparkle once its life ends, unless Hide has already destroyed it.
        if (go != null) Destroy(go);
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Every UI element is built through this helper, so each one gets a RectTransform under its
    /// parent with local values kept.
    /// </summary>
    GameObject CreateUIObject(string name, Transform parent)
    {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        obj.AddComponent<RectTransform>();
        return obj;
    }

    /// <summary>
    /// Removes the ShowChoices handler from the slot manager's event; on a destroyed duplicate the
    /// removal matches nothing and changes nothing.
    /// </summary>
    void OnDestroy()
    {
        if (AttackSlotManager.Instance != null)
            AttackSlotManager.Instance.OnLevelUpChoicesReady -= ShowChoices;
    }
    #endregion

    #region Card State
    // Per-card UI elements. All arrays are indexed 0-2, one entry per card.
    GameObject[] cardObjects = new GameObject[3];
    /// <summary>
    /// Each array is filled once in BuildCard and then only recoloured, re-anchored or shown and
    /// hidden.
    /// </summary>
    Text[] cardTitles        = new Text[3];
    Text[] cardSubtitles     = new Text[3];   // category band text (state + doctrine + role)
    Text[] cardDescriptions  = new Text[3];
    Text[] cardStats         = new Text[3];
    Text[] cardBonusLabels   = new Text[3];
    Text[] cardAffixLabels   = new Text[3];
    /// <summary>
    /// Refers to the same Text object as cardLiveCells[i][0].
    /// </summary>
    Text[] cardFirstLiveCells = new Text[3];       // first live balance cell
    /// <summary>
    /// Inner arrays are created in BuildCard: four cells per card here and three dividers per card
    /// in cardLiveCellDividers.
    /// </summary>
    Text[][] cardLiveCells = new Text[3][];
    Image[][] cardRollDividers = new Image[3][]; // note-paper column rules across the roll row
    Image[][] cardLiveCellDividers = new Image[3][];
    Text[] cardTypeLabels    = new Text[3];   // draft tier label in the header
    Text[] cardRarityLabels  = new Text[3];   // footer level label (e.g. "LEVEL 2 → 3")
    Text[] cardSetLabels     = new Text[3];   // set name on the badge
    Text[] cardLiveHeaders   = new Text[3];   // centred DMG/RNG/CD/SCALE row header
    Text[] cardFooterLabels  = new Text[3];   // tiny printed "series" convention line at the foot
    Image[] cardGlows        = new Image[3];
    Image[] cardFrames       = new Image[3];
    Image[] cardFrameBorders  = new Image[3]; // dark gold outer stroke
    Image[] cardFrameInlays   = new Image[3]; // antique gold inlay
    Image[] cardElementOutlines = new Image[3]; // element identity line
    Image[] cardArtBacks      = new Image[3]; // center circle backdrop
    Image[] cardArtFrames     = new Image[3]; // inner rim behind the icon
    Image[] cardBandPlates   = new Image[3];  // category band above the effect box
    Image[] cardLivePlates   = new Image[3];  // panel behind DMG/RNG/CD row
    Image[] cardLiveHeaderPlates = new Image[3]; // thin cap above the plate
    Image[] cardSetBadges    = new Image[3];  // plate behind the set text
    Image[] cardHeaderOrbs = new Image[3];   // route seal beside the name
    Button[] cardButtons      = new Button[3];
    Image[]  cardIcons        = new Image[3];
    Image[]  cardTextPlates   = new Image[3];
    Image[]  cardSheens       = new Image[3]; // foil sheen band (one per card)
    Text[]   cardMetaLabels   = new Text[3];
    Image[][] cardLevelSegs   = new Image[3][];   // [card][segment] tiny level-tally pips
    /// <summary>
    /// The RectTransforms of cardObjects, kept separately for the focus animation.
    /// </summary>
    RectTransform[] cardRects = new RectTransform[3];
    /// <summary>
    /// Read by the foil and relic loops and reset to false by PopulateCard.
    /// </summary>
    bool[] cardIsFoil   = new bool[3];
    bool[] cardIsRelic  = new bool[3];
    /// <summary>
    /// -1 means no card is focused; a mouse tap on the focused card confirms it.
    /// </summary>
    int focusedCardIndex = -1;
    string defaultTitleText = "LEVEL UP!";
    /// <summary>
    /// -1 while no card hold is running; otherwise the card whose radial fill is filling.
    /// </summary>
    int holdingCardIndex = -1;
    /// <summary>
    /// A card hold needs 1.5 s; a mouse skip hold needs 3 s, while the keyboard and gamepad skip
    /// chords use the card hold time.
    /// </summary>
    float cardHoldDuration = 1.5f;
    float skipHoldDuration = 3f;
    Image[] cardHoldFills = new Image[3];

    /// <summary>
    /// The draft colours give the cream paper, dark ink, softer ink, faint off-pip and the
    /// dark-gold and antique-gold frame tones used by PopulateCard.
    /// </summary>
    static readonly Color DraftPaper = new Color(0.90f, 0.81f, 0.62f, 1f);
    static readonly Color DraftInk = new Color(0.16f, 0.115f, 0.07f, 1f);
    static readonly Color DraftInkSoft = new Color(0.31f, 0.23f, 0.15f, 1f);
    static readonly Color DraftSegmentOff = new Color(0.45f, 0.32f, 0.18f, 0.18f);
    static readonly Color FoundationFrameDark = new Color(0.22f, 0.13f, 0.055f, 1f);
    static readonly Color FoundationFrameGold = new Color(0.52f, 0.38f, 0.19f, 1f);
    static readonly Color FoundationShadow = new Color(0.055f, 0.032f, 0.015f, 0.38f);
    #endregion
}
