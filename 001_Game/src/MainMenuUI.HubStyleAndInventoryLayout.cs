/*
 * Builds the main menu's inventory screen in code: a vertical sky gradient with soft bokeh
 * circles, glossy layered pill buttons, and four regions (top bar, storage grid, item detail with
 * sell controls, and the run-bag tray). BuildInventoryScreen creates everything once and leaves it
 * hidden. The builders store the text, image and container references in class fields so later
 * refresh code can fill them. OpenInventoryScreen hides other screens, shows this panel, resets
 * the filter, selection and sell quantity, then refreshes the screen and focuses the first button
 * in inventoryScreenButtons. A helper also turns MC conversion reason codes into player-facing
 * messages.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using Solana.Unity.Wallet;

public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Maps a conversion failure code to a display message. "bad_amount" and "batch_misaligned"
    /// share one message. Unknown codes are still shown to the player: "timeout" becomes "Failed:
    /// timeout", while null or "" becomes "Unknown error.".
    /// </summary>
    static string ConvertMcReasonToText(string code)
    {
        switch (code)
        {
            case "bad_amount":                          return "Amount must be a multiple of 1,250 MC.";
            case "batch_misaligned":                    return "Amount must be a multiple of 1,250 MC.";
            case "price_zero":                          return "Conversion rate not set. Try again later.";
            case "insufficient_mc":                     return "Not enough MC.";
            case "in_flight":                           return "Conversion already in progress.";
            case "prior_attempt_failed":                return "Previous conversion failed. Refresh and retry.";
            case "cc_transfer_failed_refunded":         return "On-chain transfer failed. Your MC was refunded.";
            case "refund_failed_pending_reconciliation":return "On-chain transfer failed. Refund queued for review.";
            case "confirm_exhausted_retries":           return "Server timed out confirming. Refresh and check your balance.";
            case "rollback_failed_after_transfer_refused": return "On-chain transfer failed; rollback also failed. Queued for review.";
            case "session_superseded":                  return "Signed in elsewhere. Reconnect your wallet.";
            case "account_banned":                      return "Account is banned. Contact support.";
            case "daily_cap_hit":                       return "You've reached today's CC cap. Try again after midnight UTC.";
            default:                                    return string.IsNullOrEmpty(code) ? "Unknown error." : "Failed: " + code;
        }
    }

    /// <summary>
    /// Stretches the gradient image over the whole hub and adds four decorative bokeh circles.
    /// </summary>
    void StyleHubBackground(GameObject hub)
    {
        var sky = new GameObject("HubSkyBackground", typeof(RectTransform), typeof(Image));
        sky.transform.SetParent(hub.transform, false);
        // UI draws in sibling order, so making the sky the first child keeps it behind every
        // element already inside the hub.
        sky.transform.SetAsFirstSibling();
        var r = sky.GetComponent<RectTransform>();
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        var img = sky.GetComponent<Image>();
        img.sprite = MakeHubSkySprite();
        img.type = Image.Type.Simple;
        img.color = Color.white;
        // The full-screen sky takes raycasts, so clicks on empty parts of the hub stop here
        // instead of reaching anything behind the panel.
        img.raycastTarget = true;

        // Bokeh children are appended after the existing children. When this runs before the other
        // builders, as in BuildInventoryScreen, the circles end up behind the content built later.
        AddBokeh(hub.transform, new Vector2(0.16f, 0.3f), 240f, new Color(1f, 1f, 1f, 0.12f));
        AddBokeh(hub.transform, new Vector2(0.84f, 0.22f), 320f, new Color(0.7f, 0.9f, 1f, 0.14f));
        AddBokeh(hub.transform, new Vector2(0.8f, 0.68f), 200f, new Color(1f, 0.95f, 0.8f, 0.12f));
        AddBokeh(hub.transform, new Vector2(0.12f, 0.76f), 170f, new Color(0.85f, 0.8f, 1f, 0.12f));
    }

    /// <summary>
    /// The anchor is a fraction of the parent's rect. Because anchorMin equals anchorMax and the
    /// pivot is centred, the circle keeps a fixed size in pixels, centred on that point; for
    /// example (0.84, 0.22) with size 320 gives a 320x320 disc near the lower right.
    /// </summary>
    void AddBokeh(Transform parent, Vector2 anchor, float size, Color color)
    {
        var go = new GameObject("Bokeh", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(size, size);
        var img = go.GetComponent<Image>();
        img.sprite = UITheme.GetSoftShadow(40);
        img.type = Image.Type.Sliced;
        img.color = color;
        // The circles are decoration only, so they ignore raycasts and can't block buttons that
        // overlap them.
        img.raycastTarget = false;
    }

    /// <summary>
    /// Builds the gradient sprite once and caches it in cachedHubSky, so every hub that calls this
    /// shares one texture.
    /// </summary>
    Sprite MakeHubSkySprite()
    {
        if (cachedHubSky != null) return cachedHubSky;
        // Four pixels wide is enough because each row holds a single colour. The Simple image
        // stretches it to full width, and bilinear filtering smooths the 256 vertical steps.
        int height = 256, width = 4;
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        // Clamp stops the top and bottom rows from blending into each other at the edges when the
        // texture is sampled.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < height; y++)
        {
            // Row 0 gets HubSkyBottom and row 255 gets HubSkyTop, because texture rows start at
            // the bottom; row 128, for example, gives t = 128/255 ≈ 0.502, about midway between
            // the two colours.
            float t = y / (float)(height - 1);
            Color c = Color.Lerp(HubSkyBottom, HubSkyTop, t);
            for (int x = 0; x < width; x++) tex.SetPixel(x, y, c);
        }
        // Apply uploads the SetPixel writes to the GPU; without it the sprite would show the
        // texture's uninitialised contents.
        tex.Apply();
        cachedHubSky = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f);
        cachedHubSky.name = "HubSky";
        return cachedHubSky;
    }

    /// <summary>
    /// Builds a plain RectTransform root stretched to the given anchor fractions and stacks Shadow,
    /// Glow and the clickable Body inside it. The root is returned, not the Button, so callers that
    /// need the Button use GetComponentInChildren&lt;Button&gt;().
    /// </summary>
    GameObject MakeBrightHubButton(string name, Transform parent, float xMin, float yMin, float xMax, float yMax,
        string label, Color accent, UnityAction onClick, int fontSize = 22)
    {
        var root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(parent, false);
        var rootRt = root.GetComponent<RectTransform>();
        rootRt.anchorMin = new Vector2(xMin, yMin);
        rootRt.anchorMax = new Vector2(xMax, yMax);
        rootRt.offsetMin = Vector2.zero;
        rootRt.offsetMax = Vector2.zero;

        // Plush drop shadow
        AddHubButtonLayer(root.transform, "Shadow", UITheme.GetSoftShadow(HubBtnCorner),
            new Color(0.10f, 0.20f, 0.35f, 0.22f),
            new Vector2(-3f, -7f), new Vector2(3f, -1f));

        // Colored glow under the pill
        var glowColor = accent;
        // The glow keeps the accent hue at a fixed alpha and spreads 7 px past every edge, so it
        // shows as a halo around the body.
        glowColor.a = 0.55f;
        AddHubButtonLayer(root.transform, "Glow", UITheme.GetSoftShadow(26), glowColor,
            new Vector2(-7f, -7f), new Vector2(7f, 7f));

        // Gradient pill body
        var body = new GameObject("Body",
            typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButtonSound));
        body.transform.SetParent(root.transform, false);
        var bodyRt = body.GetComponent<RectTransform>();
        bodyRt.anchorMin = Vector2.zero; bodyRt.anchorMax = Vector2.one;
        bodyRt.offsetMin = Vector2.zero; bodyRt.offsetMax = Vector2.zero;
        var bodyImg = body.GetComponent<Image>();
        bodyImg.sprite = UITheme.GetRoundedRect(HubBtnCorner);
        bodyImg.type = Image.Type.Sliced;
        bodyImg.color = accent;
        var btn = body.GetComponent<Button>();
        // The Button tints this image, and a tint multiplies with the image colour. A white normal
        // colour leaves the accent unchanged, values above 1 brighten it slightly on hover, and
        // 0.88 darkens it on press.
        btn.targetGraphic = bodyImg;
        // A null callback is allowed; the button is then built without a click listener.
        if (onClick != null) btn.onClick.AddListener(onClick);
        var colors = btn.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1.12f, 1.12f, 1.12f);
        colors.pressedColor = new Color(0.88f, 0.88f, 0.88f);
        colors.fadeDuration = 0.08f;
        btn.colors = colors;

        // Gloss sheen across the upper half (children draw after Body, so this sits on top)
        var gloss = new GameObject("Gloss", typeof(RectTransform), typeof(Image));
        gloss.transform.SetParent(body.transform, false);
        var glossRt = gloss.GetComponent<RectTransform>();
        glossRt.anchorMin = new Vector2(0f, 0.52f); glossRt.anchorMax = new Vector2(1f, 1f);
        glossRt.offsetMin = new Vector2(4f, 0f); glossRt.offsetMax = new Vector2(-4f, -3f);
        var glossImg = gloss.GetComponent<Image>();
        glossImg.sprite = UITheme.GetRoundedRect(18);
        glossImg.type = Image.Type.Sliced;
        glossImg.color = new Color(1f, 1f, 1f, 0.18f);
        // The gloss and the label below ignore raycasts, so every click lands on the body image
        // that the Button uses as its target.
        glossImg.raycastTarget = false;

        // Chunky label with a dark outline
        var g = new GameObject("Label", typeof(RectTransform), typeof(Text), typeof(Outline));
        g.transform.SetParent(body.transform, false);
        var gRt = g.GetComponent<RectTransform>();
        gRt.anchorMin = Vector2.zero;
        gRt.anchorMax = Vector2.one;
        // Insets the text 8 px from the left and right edges and 2 px from the top and bottom, so
        // long labels stay off the rounded ends.
        gRt.offsetMin = new Vector2(8f, 2f);
        gRt.offsetMax = new Vector2(-8f, -2f);
        var t = g.GetComponent<Text>();
        t.font = uiFont;
        t.fontSize = ScaledFont(fontSize);
        t.text = label;
        t.color = Color.white;
        t.alignment = TextAnchor.MiddleCenter;
        t.fontStyle = FontStyle.Bold;
        t.raycastTarget = false;
        var outline = g.GetComponent<Outline>();
        outline.effectColor = new Color(0.08f, 0.12f, 0.25f, 0.65f);
        outline.effectDistance = new Vector2(1.5f, -1.5f);

        return root;
    }

    /// <summary>
    /// Adds one decorative image that stretches with the parent and is expanded or shifted by the
    /// offsets. Raycasts are off so it never takes clicks meant for the body.
    /// </summary>
    void AddHubButtonLayer(Transform parent, string name, Sprite sprite, Color color, Vector2 offMin, Vector2 offMax)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = offMin;
        rt.offsetMax = offMax;
        var img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.type = Image.Type.Sliced;
        img.color = color;
        // Layers are added in call order, so whichever layer is added later draws above the
        // earlier ones.
        img.raycastTarget = false;
    }

    /// <summary>
    /// Built once; the calling order sets both draw order and the order in which buttons enter
    /// inventoryScreenButtons.
    /// </summary>
    void BuildInventoryScreen(Transform parent)
    {
        inventoryScreenPanel = MakePanel("InventoryScreenPanel", parent);
        // The panel's own image is made fully transparent so the gradient sky added next is what
        // the player sees.
        inventoryScreenPanel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        StyleHubBackground(inventoryScreenPanel);

        // The top bar is built first, so its Back button enters inventoryScreenButtons before the
        // Load and Sell buttons; on a list that starts empty, index 0 is Back.
        BuildInvTopBar(inventoryScreenPanel.transform);
        BuildInvStoragePanel(inventoryScreenPanel.transform);
        BuildInvDetailPanel(inventoryScreenPanel.transform);
        BuildInvRunBagTray(inventoryScreenPanel.transform);

        // The screen stays hidden until OpenInventoryScreen activates it.
        inventoryScreenPanel.SetActive(false);
    }

    // Back bar + title + gold chip
    void BuildInvTopBar(Transform parent)
    {
        // Back button (left)
        var backBtn = MakeBrightHubButton("InvBack", parent, 0.020f, 0.915f, 0.120f, 0.985f,
            "< BACK", InvGold, OnInventoryBackClicked, fontSize: 20);
        var backComp = backBtn.GetComponentInChildren<Button>();
        // The list holds the Button on the Body child, because MakeBrightHubButton returns the
        // root object.
        if (backComp != null) inventoryScreenButtons.Add(backComp);

        // Title (centre)
        var titleT = MakeTextClean("InvTitle", parent, 0.300f, 0.915f, 0.700f, 0.990f,
            "Inventory", 34, TextAnchor.MiddleCenter, InvInk);
        titleT.fontStyle = FontStyle.Bold;

        // Gold chip (right) -> x 0.85-0.98, y 925-985
        var goldBg = MakeRoundedPanel("InvGoldChip", parent,
            new Vector2(0.850f, 0.925f), new Vector2(0.980f, 0.985f), new Color(1f, 1f, 1f, 0.72f), 14);
        // Coin icon (gold fill)
        var coinRing = MakeRoundedPanel("InvCoin", goldBg.transform,
            new Vector2(0.06f, 0.22f), new Vector2(0.26f, 0.78f), InvGold, 20);
        // Number right of the coin
        invGoldText = MakeTextClean("InvGoldNum", goldBg.transform,
            0.30f, 0f, 0.96f, 1f, "0", 18, TextAnchor.MiddleRight, InvGoldText);
        invGoldText.fontStyle = FontStyle.Bold;
    }

    // Left: panel + header + chips + scroll grid
    void BuildInvStoragePanel(Transform parent)
    {
        // Every anchor below is a fraction of this panel's rect, so the layout scales with the
        // panel.
        var storage = MakeRoundedPanel("InvStorage", parent,
            new Vector2(0.020f, 0.280f), new Vector2(0.695f, 0.900f), InvGlass, 24);

        // Header + item count on the same row (right-aligned count)
        var headerT = MakeTextClean("StorageTitle", storage.transform,
            0.030f, 0.900f, 0.500f, 0.990f, "Storage", 22, TextAnchor.MiddleLeft, InvInk);
        headerT.fontStyle = FontStyle.Bold;
        MakeTextClean("StorageSub", storage.transform,
            0.030f, 0.840f, 0.500f, 0.900f, "everything you own", 13, TextAnchor.MiddleLeft, InvMuted);
        // Placeholder count text; refresh code replaces it through invCountText.
        invCountText = MakeTextClean("StorageCount", storage.transform,
            0.700f, 0.900f, 0.970f, 0.990f, "0 / 0", 14, TextAnchor.MiddleRight, InvSubText);
        invCountText.fontStyle = FontStyle.Bold;

        // Filter chips
        string[] chipLabels = { "ALL", "HEAL", "TOOLS", "QUEST" };
        // chipColors is read by the same index as chipLabels, so the two arrays must keep the same
        // length and order.
        Color[] chipColors = {
            InvGreen,
            new Color(0.84f, 0.31f, 0.27f),
            new Color(0.18f, 0.37f, 0.55f),
            new Color(0.12f, 0.55f, 0.32f),
        };
        float fx = 0.030f;
        for (int i = 0; i < chipLabels.Length; i++)
        {
            // Each listener captures its own copy of i; a lambda capturing the loop variable would
            // share one variable that ends at 4 after the loop.
            int idx = i;
            float w = 0.110f;
            var chip = MakeRoundedPanel("Chip_" + chipLabels[i], storage.transform,
                new Vector2(fx, 0.755f), new Vector2(fx + w, 0.825f), new Color(1f, 1f, 1f, 0.60f), 9);
            // Stored by index for later styling, so invFilterChipBgs needs at least four entries.
            invFilterChipBgs[i] = chip;

            var chipBtn = chip.gameObject.AddComponent<Button>();
            chipBtn.targetGraphic = chip;
            chipBtn.onClick.AddListener(() => OnInvFilter(idx));
            chip.gameObject.AddComponent<UIButtonSound>();

            var chipLbl = MakeTextClean("ChipLbl_" + chipLabels[i], chip.transform,
                0f, 0f, 1f, 1f, chipLabels[i], 12, TextAnchor.MiddleCenter, chipColors[i]);
            chipLbl.fontStyle = FontStyle.Bold;
            // Chips start at x = 0.030, 0.152, 0.274 and 0.396; each is 0.110 wide with a 0.012
            // gap, so the last one ends at 0.506.
            fx += w + 0.012f;
        }

        // Scroll grid
        var scrollGo = new GameObject("StorageScroll", typeof(RectTransform), typeof(Image));
        scrollGo.transform.SetParent(storage.transform, false);
        var scrollRt = scrollGo.GetComponent<RectTransform>();
        scrollRt.anchorMin = new Vector2(0.025f, 0.020f);
        scrollRt.anchorMax = new Vector2(0.975f, 0.740f);
        scrollRt.offsetMin = Vector2.zero;
        scrollRt.offsetMax = Vector2.zero;
        // An almost invisible image is still a raycast target, so dragging on empty space in the
        // viewport scrolls the grid.
        scrollGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
        var scroll = scrollGo.AddComponent<ScrollRect>();
        // RectMask2D clips grid cells that scroll outside the viewport.
        scrollGo.AddComponent<RectMask2D>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 24f;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // The scroll object serves as its own viewport, which makes the masked rect and the scroll
        // bounds the same area.
        scroll.viewport = scrollRt;

        var gridGo = new GameObject("StorageGrid", typeof(RectTransform));
        gridGo.transform.SetParent(scrollGo.transform, false);
        var gridRt = gridGo.GetComponent<RectTransform>();
        gridRt.anchorMin = new Vector2(0f, 1f);
        gridRt.anchorMax = new Vector2(1f, 1f);
        // Anchored to the top edge with a top pivot, so growing the grid extends it downward and
        // the first row stays visible at rest.
        gridRt.pivot = new Vector2(0.5f, 1f);
        gridRt.offsetMin = Vector2.zero;
        gridRt.offsetMax = Vector2.zero;
        var grid = gridGo.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(150f, 150f);
        grid.spacing = new Vector2(14f, 14f);
        grid.padding = new RectOffset(8, 8, 6, 10);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = STORAGE_COLS;
        grid.childAlignment = TextAnchor.UpperLeft;  // flow top-to-bottom
        var csf = gridGo.AddComponent<ContentSizeFitter>();
        // The fitter sets the grid height to its rows. With STORAGE_COLS columns, 3 rows come to
        // 3×150 + 2×14 + 6 + 10 = 494 px, and ScrollRect scrolls only when that exceeds the
        // viewport.
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // Clamped movement, together with this content, stops the grid from being dragged past its
        // first or last row.
        scroll.content = gridRt;
        invStorageContent = gridGo.transform;
    }

    // Right: detail panel
    void BuildInvDetailPanel(Transform parent)
    {
        // Fills the right side of the same vertical band as the storage panel (0.280–0.900),
        // leaving a 0.010 gap.
        var detail = MakeRoundedPanel("InvDetail", parent,
            new Vector2(0.705f, 0.280f), new Vector2(0.980f, 0.900f), InvGlass, 24);

        // Big item thumbnail card (top-left)
        invDetailThumb = MakeRoundedPanel("DetThumb", detail.transform,
            new Vector2(0.06f, 0.830f), new Vector2(0.30f, 0.965f), InvSlotFill, 16);
        // Item icon child (refreshed via UpdateInvDetailThumb)
        var thumbIconGo = new GameObject("DetThumbIcon", typeof(RectTransform), typeof(Image));
        thumbIconGo.transform.SetParent(invDetailThumb.transform, false);
        var thumbIconRt = thumbIconGo.GetComponent<RectTransform>();
        thumbIconRt.anchorMin = new Vector2(0.08f, 0.06f);
        thumbIconRt.anchorMax = new Vector2(0.92f, 0.94f);
        thumbIconRt.offsetMin = Vector2.zero;
        thumbIconRt.offsetMax = Vector2.zero;
        // Kept in a field so selection code can swap the sprite; it starts disabled so no empty
        // white square shows.
        invDetailThumbIcon = thumbIconGo.GetComponent<Image>();
        invDetailThumbIcon.preserveAspect = true;
        invDetailThumbIcon.raycastTarget = false;
        invDetailThumbIcon.enabled = false; // hidden until an item is selected

        // Name
        invDetailName = MakeTextClean("DetName", detail.transform,
            0.340f, 0.900f, 0.960f, 0.965f, "Select an item", 22, TextAnchor.MiddleLeft, InvInk);
        invDetailName.fontStyle = FontStyle.Bold;

        // Stack pill (under name, only for stacking consumables)
        invDetailStackPill = MakeTextClean("DetStack", detail.transform,
            0.340f, 0.835f, 0.960f, 0.890f, "", 12, TextAnchor.MiddleLeft, InvSubText);
        invDetailStackPill.fontStyle = FontStyle.Bold;

        // Description (multi-line top-anchored, explicit height so long copy never intersects the chip below)
        invDetailDesc = MakeTextClean("DetDesc", detail.transform,
            0.060f, 0.660f, 0.950f, 0.810f, "", 14, TextAnchor.UpperLeft, InvSubText);

        // Effect chip (green-tinted rounded pill)
        var effectBg = MakeRoundedPanel("DetEffect", detail.transform,
            new Vector2(0.060f, 0.575f), new Vector2(0.520f, 0.645f),
            new Color(InvGreen.r, InvGreen.g, InvGreen.b, 0.12f), 10);
        // The chip's GameObject is stored, not just its text, so the whole pill can be shown or
        // hidden.
        invDetailEffectChip = effectBg.gameObject;
        invDetailEffectChipText = MakeTextClean("DetEffectTxt", invDetailEffectChip.transform,
            0.06f, 0f, 0.96f, 1f, "", 12, TextAnchor.MiddleLeft, InvGreen);
        invDetailEffectChipText.fontStyle = FontStyle.Bold;

        // LOAD INTO RUN BAG button (prominent call to action)
        invLoadButton = MakeBrightHubButton("DetLoad", detail.transform,
            0.060f, 0.460f, 0.950f, 0.555f, "LOAD INTO RUN BAG", InvGreen, OnInvLoadClicked, fontSize: 16);
        // The label and the Button both sit under Body, so they are found with child searches from
        // the returned root.
        invLoadButtonLabel = invLoadButton.GetComponentInChildren<Text>();
        var invLdComp = invLoadButton.GetComponentInChildren<Button>();
        if (invLdComp != null) inventoryScreenButtons.Add(invLdComp);
        // Registers the root rect, which covers the button's full area, under the key "InvEquip"
        // for tutorial use.
        TutorialAnchors.Register("InvEquip", invLoadButton.GetComponent<RectTransform>());

        // Quest note (shown when InspectQuest is on; replaces the sell section)
        invQuestNote = MakeTextClean("DetQuestNote", detail.transform,
            0.06f, 0.400f, 0.95f, 0.550f, "", 13, TextAnchor.MiddleCenter, InvViolet);
        // The quest note starts hidden.
        invQuestNote.gameObject.SetActive(false);

        // Sell section (bottom of detail)
        invSellSection = new GameObject("DetSellSection", typeof(RectTransform));
        invSellSection.transform.SetParent(detail.transform, false);
        var sellRt = invSellSection.GetComponent<RectTransform>();
        sellRt.anchorMin = new Vector2(0f, 0f);
        sellRt.anchorMax = new Vector2(1f, 0.430f);
        sellRt.offsetMin = Vector2.zero;
        sellRt.offsetMax = Vector2.zero;

        // Divider bar
        MakeRoundedPanel("DetDivider", invSellSection.transform,
            new Vector2(0.06f, 0.95f), new Vector2(0.95f, 0.965f), new Color(InvInk.r, InvInk.g, InvInk.b, 0.10f), 4);

        // Section label
        var sellLbl = MakeTextClean("SellQtyLbl", invSellSection.transform,
            0.060f, 0.800f, 0.500f, 0.920f, "SELL QUANTITY", 12, TextAnchor.MiddleLeft, InvSubText);
        sellLbl.fontStyle = FontStyle.Bold;

        // Quick chips 1 / HALF / ALL (top right)
        string[] quickLabels = { "1", "HALF", "ALL" };
        float qx = 0.550f;
        for (int i = 0; i < quickLabels.Length; i++)
        {
            // Copied per iteration so each chip reports its own index (0, 1 or 2) to
            // OnInvSellQuickChip.
            int idx = i;
            float w = 0.120f;
            var qBg = MakeRoundedPanel("QChip_" + quickLabels[i], invSellSection.transform,
                new Vector2(qx, 0.790f), new Vector2(qx + w, 0.920f),
                new Color(1f, 1f, 1f, 0.6f), 8);
            var qBtn = qBg.gameObject.AddComponent<Button>();
            qBtn.targetGraphic = qBg;
            qBtn.onClick.AddListener(() => OnInvSellQuickChip(idx));
            qBg.gameObject.AddComponent<UIButtonSound>();
            var qLbl = MakeTextClean("QChipLbl_" + quickLabels[i], qBg.transform,
                0f, 0f, 1f, 1f, quickLabels[i], 11, TextAnchor.MiddleCenter,
                i == 2 ? InvGoldText : InvSubText);
            qLbl.fontStyle = FontStyle.Bold;
            // Chips start at x = 0.550, 0.680 and 0.810 and are 0.120 wide, so the row ends at
            // 0.930.
            qx += w + 0.010f;
        }

        // Minus button (slate)
        MakeBrightHubButton("SellMinus", invSellSection.transform,
            0.060f, 0.500f, 0.200f, 0.740f, "-", new Color(0.62f, 0.68f, 0.82f), OnInvSellMinus, fontSize: 24);

        // Quantity display (big rounded white box)
        var qtyBox = MakeRoundedPanel("SellVal", invSellSection.transform,
            new Vector2(0.220f, 0.500f), new Vector2(0.780f, 0.740f), Color.white, 12);
        // The display starts at "1" to match the sell quantity that OpenInventoryScreen resets.
        invSellQtyText = MakeTextClean("SellValTxt", qtyBox.transform,
            0f, 0f, 1f, 1f, "1", 26, TextAnchor.MiddleCenter, InvInk);
        invSellQtyText.fontStyle = FontStyle.Bold;

        // Big green + button
        MakeBrightHubButton("SellPlus", invSellSection.transform,
            0.800f, 0.500f, 0.940f, 0.740f, "+", InvGreen, OnInvSellPlus, fontSize: 24);

        // SELL button (full-width gold pill)
        var sellBtn = MakeBrightHubButton("SellBtn", invSellSection.transform,
            0.060f, 0.060f, 0.940f, 0.440f, "SELL", InvGold, OnInvSellClicked, fontSize: 18);
        invSellButtonLabel = sellBtn.GetComponentInChildren<Text>();
        var sellBtnComp = sellBtn.GetComponentInChildren<Button>();
        if (sellBtnComp != null) inventoryScreenButtons.Add(sellBtnComp);
    }

    // Bottom RUN BAG card: badge, title, capacity bar and the slot row
    // holding the items carried into the next run.
    void BuildInvRunBagTray(Transform parent)
    {
        var trayRp = MakeRoundedPanel("InvRunBag", parent,
            new Vector2(0.020f, 0.030f), new Vector2(0.980f, 0.260f), InvBagTop, 24);
        // An Outline on the rounded panel draws its border in InvBagBorder, offset 2 px right and
        // 2 px down.
        var trayOutline = trayRp.gameObject.AddComponent<Outline>();
        trayOutline.effectColor = InvBagBorder;
        trayOutline.effectDistance = new Vector2(2f, -2f);

        // "CARRY INTO RUN" badge (gold bg, white text)
        var badge = MakeRoundedPanel("RunBagBadge", trayRp.transform,
            new Vector2(0.015f, 0.740f), new Vector2(0.175f, 0.930f), InvGold, 8);
        var badgeT = MakeTextClean("RunBagBadgeTxt", badge.transform,
            0f, 0f, 1f, 1f, "CARRY INTO RUN", 10, TextAnchor.MiddleCenter, Color.white);
        badgeT.fontStyle = FontStyle.Bold;

        // Title + subtitle
        var titleT = MakeTextClean("RunBagTitle", trayRp.transform,
            0.015f, 0.480f, 0.210f, 0.720f, "Run Bag", 20, TextAnchor.MiddleLeft, InvGoldText);
        titleT.fontStyle = FontStyle.Bold;
        MakeTextClean("RunBagSub", trayRp.transform,
            0.015f, 0.300f, 0.220f, 0.470f, "Only these items come with you\nwhen a run starts.",
            11, TextAnchor.UpperLeft, new Color(0.592f, 0.455f, 0.251f));

        // Capacity track + label
        var capTrack = MakeRoundedPanel("RunBagCapTrack", trayRp.transform,
            new Vector2(0.015f, 0.160f), new Vector2(0.210f, 0.240f),
            new Color(0.706f, 0.51f, 0.118f, 0.18f), 6);
        // The fill is anchored to fractions of the track, so its anchorMax.x is the filled share;
        // it starts at half width.
        invRunBagCapFill = MakeRoundedPanel("RunBagCapFill", capTrack.transform,
            new Vector2(0f, 0f), new Vector2(0.5f, 1f), InvGold, 6);
        invRunBagCapLabel = MakeTextClean("RunBagCapLbl", trayRp.transform,
            0.015f, 0.030f, 0.210f, 0.150f, "0 / 0", 11, TextAnchor.MiddleLeft, new Color(0.478f, 0.329f, 0.063f));
        invRunBagCapLabel.fontStyle = FontStyle.Bold;

        // Slot row: right portion of tray
        var slotsGo = new GameObject("RunBagSlots", typeof(RectTransform));
        slotsGo.transform.SetParent(trayRp.transform, false);
        var slotsRt = slotsGo.GetComponent<RectTransform>();
        slotsRt.anchorMin = new Vector2(0.240f, 0.100f);
        slotsRt.anchorMax = new Vector2(0.980f, 0.920f);
        slotsRt.offsetMin = Vector2.zero;
        slotsRt.offsetMax = Vector2.zero;
        // Only the container is stored here; its anchors take the part of the tray to the right of
        // the 0.240 mark.
        invRunBagSlots = slotsGo.transform;
    }

    /// <summary>
    /// State is reset before RefreshInventoryScreen runs, so the first frame shows the ALL filter,
    /// a default selection and a sell quantity of 1.
    /// </summary>
    void OpenInventoryScreen()
    {
        // Other screens are hidden first so only the inventory panel stays active.
        HideAll();
        if (inventoryScreenPanel != null) inventoryScreenPanel.SetActive(true);
        invActiveFilter = 0;
        invSelType   = FirstOwnedShopType();
        // The quest selection is cleared first, so when a shop item is found it is the only
        // selection.
        invSelQuest  = QuestSampleType.None;
        // When no shop item is owned (FirstOwnedShopType returns Empty), selection falls back to
        // the first owned quest sample.
        if (invSelType == ShopItemType.Empty) invSelQuest = FirstOwnedQuestType();
        invSellQty   = 1;
        RefreshInventoryScreen();
        // Runs after the refresh, so focus lands on a fully built screen; index 0 is the Back
        // button when the list held nothing before this screen was built.
        SelectButton(inventoryScreenButtons, 0);
    }

    /// <summary>
    /// Back in the top bar uses the shared NavBack navigation.
    /// </summary>
    void OnInventoryBackClicked() { NavBack(); }
}
