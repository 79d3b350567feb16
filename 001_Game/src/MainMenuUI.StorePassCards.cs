/*
 * Builds the store panel's interface in code. The passes section holds one featured card and one
 * standard card, alongside a coin-packs placeholder, a footer disclaimer, header currency pills
 * and tab switching. Each UI piece is a RectTransform child placed by fractional anchors, and buy
 * buttons come from MakeIconButton, which forwards clicks to the Action passed in. OnStoreClicked
 * opens the panel, refreshes balance text, enables the preview camera if one exists and reapplies
 * the remembered tab through SwitchStoreSection. SwitchStoreSection walks three parallel arrays of
 * contents, underlines and tab buttons. EnsureStoreSkinPreview makes a single attempt to build an
 * offscreen model, camera, lights and render texture; the camera it leaves in storeSkinCam is what
 * OnStoreClicked later enables.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Game.Platform;

public partial class MainMenuUI : MonoBehaviour
{
  // ---------------------------------------------------------------
  //  Store panel — isometric walk-in hub
  // ---------------------------------------------------------------


  /// <summary>
  /// Passes section: featured lifetime pass card on top and the seasonal
  /// ad-free standard card below it.
  /// </summary>
  GameObject BuildPassesSection(RectTransform parent)
  {
    var section = new GameObject("Section_Passes", typeof(RectTransform));
    section.transform.SetParent(parent, false);
    var sectionRt = section.GetComponent<RectTransform>();
    // Full-stretch anchors with zero offsets make the section cover its parent. The cards below
    // are then placed as fractions of it: the featured card gets x 0.05–0.95, y 0.60–0.98, and the
    // standard card gets x 0.05–0.45, y 0.10–0.55.
    sectionRt.anchorMin = Vector2.zero;
    sectionRt.anchorMax = Vector2.one;
    sectionRt.offsetMin = Vector2.zero;
    sectionRt.offsetMax = Vector2.zero;

    // Featured lifetime card (top)
    BuildFeaturedCard(sectionRt,
      position: new Vector2(0.05f, 0.6f),  // leave room for header row above
      sizePct: new Vector2(0.9f, 0.38f),
      eyebrow: "LIMITED EARLY-BIRD PRICE",
      title: "LIFETIME PASS",
      description: "Lock in forever. Future buyers will pay more.",
      priceText: "$5",
      perks: new[] {
        "No ads. Forever.",
        "1 free reroll every level-up",
        "Hold-vs-Instant upgrade toggle",
        "More perks land over time at no extra cost",
      },
      buyText: "LOCK IN $5",
      onBuy: OnLifetimePassClicked);

    // Standard card: SEASONAL AD-FREE
    BuildStandardCard(sectionRt,
      position: new Vector2(0.05f, 0.1f),
      sizePct: new Vector2(0.4f, 0.45f),
      title: "SEASONAL AD-FREE",
      tagline: "Quiet until the season ends",
      description: "No ads for the rest of the First Release Season. Resets when the next season starts.",
      priceText: "$10",
      currencyIcon: UITheme.GetUsdIcon(),
      currencyTint: UITheme.AccentEmerald,
      badgeText: "VALUE",
      badgeColor: UITheme.AccentPrimary,
      onPurchase: OnSeasonalPassClicked);

    // The section root is returned so a caller can show or hide it as one object.
    // RebuildPetsSkinsSection stores a section builder's result in storeSectionContents, which
    // SwitchStoreSection toggles.
    return section;
  }


  /// <summary>
  /// Holds only a centred, muted placeholder label; nothing in this section is wired to a purchase.
  /// </summary>
  GameObject BuildCoinPacksSection(RectTransform parent)
  {
    var section = new GameObject("Section_CoinPacks", typeof(RectTransform));
    section.transform.SetParent(parent, false);
    var sectionRt = section.GetComponent<RectTransform>();
    sectionRt.anchorMin = Vector2.zero;
    sectionRt.anchorMax = Vector2.one;
    sectionRt.offsetMin = Vector2.zero;
    sectionRt.offsetMax = Vector2.zero;

    var comingSoon = UITheme.MakeText(sectionRt, "ComingSoon",
      UITheme.SpaceLetters("COIN PACKS - COMING SOON", 3), 34,
      TextAnchor.MiddleCenter, UITheme.TextMuted, true);
    var comingSoonRt = comingSoon.GetComponent<RectTransform>();
    // The label is stretched over the whole section, so MiddleCenter alignment centres it in the
    // section rather than in a smaller box.
    comingSoonRt.anchorMin = Vector2.zero;
    comingSoonRt.anchorMax = Vector2.one;
    comingSoonRt.offsetMin = Vector2.zero;
    comingSoonRt.offsetMax = Vector2.zero;
    return section;
  }


  void BuildStoreFooter(Transform parent)
  {
    var footer = new GameObject("StoreFooter", typeof(RectTransform));
    footer.transform.SetParent(parent, false);
    var rt = footer.GetComponent<RectTransform>();
    // The footer is a full-width strip along the bottom 7% of the parent's height.
    rt.anchorMin = new Vector2(0f, 0f);
    rt.anchorMax = new Vector2(1f, 0.07f);
    rt.offsetMin = Vector2.zero;
    rt.offsetMax = Vector2.zero;

    var text = UITheme.MakeText(rt, "Disclaimer",
      "Prices in USD-equivalent. Wallet pays SOL, SKR or USDC at live rates. iOS storefront restrictions may apply to some passes.",
      13, TextAnchor.MiddleCenter, UITheme.TextMuted, false);
    var tr = text.GetComponent<RectTransform>();
    // The disclaimer is inset 5% from each side of the footer and uses the footer's full height.
    tr.anchorMin = new Vector2(0.05f, 0f);
    tr.anchorMax = new Vector2(0.95f, 1f);
    tr.offsetMin = Vector2.zero;
    tr.offsetMax = Vector2.zero;
  }


  /// <summary>
  /// Small standard card — title, tagline, description, price, optional BUY
  /// button and optional corner badge.
  /// </summary>
  GameObject BuildStandardCard(RectTransform parent, Vector2 position, Vector2 sizePct,
                                string title, string tagline, string description, string priceText,
                                Sprite currencyIcon, Color currencyTint,
                                string badgeText, Color badgeColor, System.Action onPurchase)
  {
    // The anchor's min corner is position and its max corner is position + sizePct, then it is
    // inset 12 px on every side to leave a gutter between cards. For position (0.05, 0.1) and size
    // (0.4, 0.45), the card spans 0.05–0.45 by 0.10–0.55 of the parent, minus 12 px all round.
    // tagline must not be null, because it is upper-cased below.
    var anchor = new GameObject("Card_" + title + "_Anchor", typeof(RectTransform));
    anchor.transform.SetParent(parent, false);
    var anchorRt = anchor.GetComponent<RectTransform>();
    anchorRt.anchorMin = position;
    anchorRt.anchorMax = new Vector2(position.x + sizePct.x, position.y + sizePct.y);
    anchorRt.offsetMin = new Vector2(12f, 12f);
    anchorRt.offsetMax = new Vector2(-12f, -12f);

    // The visible card is a child of the anchor: the anchor carries the layout rect and the card
    // carries the background and hover effect.
    var card = UITheme.MakeCard(anchorRt, "Card_" + title, UITheme.BgCard, 20, isInteractive: true);
    var cardRt = card.GetComponent<RectTransform>();

    // Title
    var titleTxt = UITheme.MakeCardTitle(cardRt, UITheme.SpaceLetters(title, 3));
    // Vertical stack inside the card: title 0.74–0.90, tagline 0.65–0.74, description 0.32–0.62,
    // price row roughly 0.10–0.24. The title colour is set after MakeCardTitle, so AccentPrimary
    // replaces whatever colour that helper applied.
    var titleRt = titleTxt.GetComponent<RectTransform>();
    titleRt.anchorMin = new Vector2(0.08f, 0.74f);
    titleRt.anchorMax = new Vector2(0.92f, 0.90f);
    titleRt.offsetMin = Vector2.zero; titleRt.offsetMax = Vector2.zero;
    titleTxt.color = UITheme.AccentPrimary;

    // Tagline (subtitle italic CAPS)
    var tagTxt = UITheme.MakeText(cardRt, "Tagline", tagline.ToUpperInvariant(),
      13, TextAnchor.MiddleLeft, UITheme.TextMuted, true);
    var tagRt = tagTxt.GetComponent<RectTransform>();
    tagRt.anchorMin = new Vector2(0.08f, 0.65f);
    tagRt.anchorMax = new Vector2(0.92f, 0.74f);
    tagRt.offsetMin = Vector2.zero; tagRt.offsetMax = Vector2.zero;

    // Description
    var descTxt = UITheme.MakeBody(cardRt, description);
    // The description uses MakeBody's default styling; only its rect is set here.
    var descRt = descTxt.GetComponent<RectTransform>();
    descRt.anchorMin = new Vector2(0.08f, 0.32f);
    descRt.anchorMax = new Vector2(0.92f, 0.62f);
    descRt.offsetMin = Vector2.zero; descRt.offsetMax = Vector2.zero;

    // Currency icon (left of price). Inline child of the card rather than an
    // out-of-band anchor so it's positioned cleanly above the price text.
    if (currencyIcon != null)
    {
      // The icon is anchored to a single point with a fixed 28×28 px size and a left pivot, so it
      // keeps its pixel size as the card grows. It sits to the left of the price, which starts at
      // x 0.21. raycastTarget is off so taps pass through to the card.
      var iconGo = new GameObject("PriceIcon", typeof(RectTransform), typeof(Image));
      iconGo.transform.SetParent(cardRt, false);
      var iconRt = iconGo.GetComponent<RectTransform>();
      iconRt.anchorMin = new Vector2(0.08f, 0.18f);
      iconRt.anchorMax = new Vector2(0.08f, 0.18f);
      iconRt.sizeDelta = new Vector2(28f, 28f);
      iconRt.pivot = new Vector2(0f, 0.5f);
      iconRt.anchoredPosition = Vector2.zero;
      var iconImg = iconGo.GetComponent<Image>();
      iconImg.sprite = currencyIcon;
      iconImg.color = currencyTint;
      iconImg.raycastTarget = false;
    }

    // Price text big. Pulled right to leave room for the icon + BUY button.
    var priceTxt = UITheme.MakeCardPrice(cardRt, priceText, currencyTint);
    // The price takes 0.21–0.55 horizontally so the BUY button can occupy 0.55–0.92 on the same
    // row.
    var priceRt = priceTxt.GetComponent<RectTransform>();
    priceRt.anchorMin = new Vector2(0.21f, 0.12f);
    priceRt.anchorMax = new Vector2(0.55f, 0.24f);
    priceRt.offsetMin = Vector2.zero; priceRt.offsetMax = Vector2.zero;

    // BUY button
    if (onPurchase != null)
    {
      // The button background uses the same tint as the currency icon and price, with TextOnGold
      // for the label.
      MakeIconButton(cardRt, "BuyBtn", "BUY",
        new Vector2(0.55f, 0.10f), new Vector2(0.92f, 0.24f),
        currencyTint, UITheme.TextOnGold, onPurchase);
    }
    else
    {
      // With no purchase callback there is no button, so the price widens to 0.92 to use the freed
      // space.
      priceRt.anchorMax = new Vector2(0.92f, 0.24f);
    }

    // Badge (top-right, e.g. "VALUE")
    if (!string.IsNullOrEmpty(badgeText))
      UITheme.AddBadge(cardRt, badgeText, badgeColor, UITheme.TextOnGold,
        TextAnchor.MiddleRight, 12f, 6f);

    // Every standard card gets the hover effect, including cards with no purchase action.
    UITheme.AttachHoverLift(card, UITheme.BgCardHover, 1.03f);
    if (onPurchase != null)
    {
      // A card-wide Button with no visual transition lets a tap anywhere on the card buy. Unity
      // sends a click to the nearest handler above the hit graphic, so a tap on BUY is handled by
      // the BUY button itself.
      var btn = card.AddComponent<Button>();
      btn.transition = Selectable.Transition.None;
      // onClick takes a UnityAction, so the System.Action is wrapped in a lambda.
      btn.onClick.AddListener(() => onPurchase());
    }

    // The caller receives the inner card, not its layout anchor.
    return card;
  }


  /// <summary>
  /// Featured hero card — FEATURED background, big title, description,
  /// perks list with emerald USD glyphs, and CTA button. Used for the only
  /// featured product (Lifetime Pass).
  /// </summary>
  void BuildFeaturedCard(RectTransform parent, Vector2 position, Vector2 sizePct,
                         string eyebrow, string title, string description, string priceText,
                         string[] perks, string buyText, System.Action onBuy)
  {
    // Same anchor scheme as the standard card. With position (0.05, 0.6) and size (0.9, 0.38), the
    // featured card spans x 0.05–0.95 and y 0.60–0.98 of the section, inset 12 px.
    var anchor = new GameObject("Featured_" + title + "_Anchor", typeof(RectTransform));
    anchor.transform.SetParent(parent, false);
    var anchorRt = anchor.GetComponent<RectTransform>();
    anchorRt.anchorMin = position;
    anchorRt.anchorMax = new Vector2(position.x + sizePct.x, position.y + sizePct.y);
    anchorRt.offsetMin = new Vector2(12f, 12f);
    anchorRt.offsetMax = new Vector2(-12f, -12f);

    // Featured-card surface uses a purple border so featured content reads
    // as the marquee piece.
    var card = UITheme.MakeCard(anchorRt, "Featured_" + title,
      UITheme.BgFeatured, 28, borderColor: UITheme.AccentPurple, isInteractive: true);
    // Layout uses two columns. The left column (x 0.04–0.55) holds eyebrow, title, description,
    // price and button; the right column (x 0.58 onward) holds the divider and perk rows.
    var cardRt = card.GetComponent<RectTransform>();

    // Eyebrow (rose, letter-spaced)
    var eyebrowTxt = UITheme.MakeText(cardRt, "Eyebrow",
      UITheme.SpaceLetters(eyebrow, 4), 13, TextAnchor.MiddleLeft, UITheme.AccentRose, true);
    var eyebrowRt = eyebrowTxt.GetComponent<RectTransform>();
    eyebrowRt.anchorMin = new Vector2(0.04f, 0.78f);
    eyebrowRt.anchorMax = new Vector2(0.55f, 0.9f);
    eyebrowRt.offsetMin = Vector2.zero; eyebrowRt.offsetMax = Vector2.zero;

    // Big title — letter-spaced, with a dark outline (if present) to lift it
    // off the card border.
    var titleTxt = UITheme.MakeText(cardRt, "Title",
      UITheme.SpaceLetters(title, 5), 56, TextAnchor.MiddleLeft, UITheme.TextPrimary, true);
    // The outline is adjusted only if MakeText attached one; otherwise the title has no outline.
    // An offset of (3, −3) puts the dark edge right of and below the glyphs.
    var titleOutline = titleTxt.GetComponent<Outline>();
    if (titleOutline != null)
    {
      titleOutline.effectColor = new Color(0f, 0f, 0f, 0.9f);
      titleOutline.effectDistance = new Vector2(3f, -3f);
    }
    var titleRt = titleTxt.GetComponent<RectTransform>();
    titleRt.anchorMin = new Vector2(0.04f, 0.52f);
    titleRt.anchorMax = new Vector2(0.55f, 0.80f);
    titleRt.offsetMin = Vector2.zero; titleRt.offsetMax = Vector2.zero;

    // Description
    var descTxt = UITheme.MakeText(cardRt, "Desc", description,
      18, TextAnchor.UpperLeft, UITheme.TextSecondary, false);
    var descRt = descTxt.GetComponent<RectTransform>();
    descRt.anchorMin = new Vector2(0.04f, 0.36f);
    descRt.anchorMax = new Vector2(0.55f, 0.5f);
    descRt.offsetMin = Vector2.zero; descRt.offsetMax = Vector2.zero;

    // Price (big, gold)
    var priceTxt = UITheme.MakeCardPrice(cardRt, priceText, UITheme.AccentGold);
    // The 60 pt size overrides whatever MakeCardPrice set, making this price larger than on
    // standard cards.
    priceTxt.fontSize = 60;
    // The price takes x 0.04–0.30, and the buy button created next sits beside it at 0.30–0.55.
    // There is no card-wide Button here, so only that button triggers onBuy.
    var priceRt = priceTxt.GetComponent<RectTransform>();
    priceRt.anchorMin = new Vector2(0.04f, 0.08f);
    priceRt.anchorMax = new Vector2(0.30f, 0.32f);
    priceRt.offsetMin = Vector2.zero; priceRt.offsetMax = Vector2.zero;

    // BUY button
    MakeIconButton(cardRt, "BuyBtn", buyText,
      new Vector2(0.30f, 0.10f), new Vector2(0.55f, 0.28f),
      UITheme.AccentGold, UITheme.TextOnGold, onBuy);

    // Perks list (right side, vertical, with emerald USD glyph)
    if (perks != null && perks.Length > 0)
    {
      // Thin vertical divider
      var divGo = new GameObject("Divider", typeof(RectTransform), typeof(Image));
      // The divider and every other right-column element exist only when perks has entries; a null
      // or empty array leaves that column blank. The divider is a 2 px line at x 0.58, spanning
      // 0.18–0.82, in white at 10% alpha.
      divGo.transform.SetParent(cardRt, false);
      var divRt = divGo.GetComponent<RectTransform>();
      divRt.anchorMin = new Vector2(0.58f, 0.18f);
      divRt.anchorMax = new Vector2(0.58f, 0.82f);
      divRt.sizeDelta = new Vector2(2f, 0f);
      var divImg = divGo.GetComponent<Image>();
      divImg.sprite = UITheme.GetWhitePixel();
      divImg.color = new Color(1f, 1f, 1f, 0.10f);
      divImg.raycastTarget = false;

      // Section eyebrow: WHAT'S INSIDE
      var perksHdr = UITheme.MakeText(cardRt, "PerksHdr",
        UITheme.SpaceLetters("WHAT'S INSIDE", 3), 13, TextAnchor.MiddleLeft, UITheme.AccentPurple, true);
      // The header spans x 0.62–0.96 and y 0.78–0.90, just above the first perk row.
      var ph = perksHdr.GetComponent<RectTransform>();
      ph.anchorMin = new Vector2(0.62f, 0.78f);
      ph.anchorMax = new Vector2(0.96f, 0.9f);
      ph.offsetMin = Vector2.zero; ph.offsetMax = Vector2.zero;

      // Perk rows
      float rowTopPct = 0.72f;
      // Each row starts 0.13 below the previous one, beginning at 0.72, and its text fills 85% of
      // that step. For i = 0 the row spans 0.6095–0.72, and for i = 3 it spans 0.2195–0.33.
      // Nothing clamps the rows: for i = 5 the bottom reaches −0.0405, below the card's lower
      // edge.
      float rowHeightPct = 0.13f;
      for (int i = 0; i < perks.Length; i++)
      {
        var rowY = rowTopPct - rowHeightPct * i;
        var rowBottomY = rowY - rowHeightPct * 0.85f;

        // Glyph (USD circle, emerald)
        var glyphGo = new GameObject($"Bullet_{i}", typeof(RectTransform), typeof(Image));
        glyphGo.transform.SetParent(cardRt, false);
        var glyphRt = glyphGo.GetComponent<RectTransform>();
        // The glyph is a fixed 14 px square anchored at a point 0.02 below the row's midpoint. For
        // i = 0 that point is (0.72 + 0.6095) / 2 − 0.02 ≈ 0.645.
        glyphRt.anchorMin = new Vector2(0.62f, (rowY + rowBottomY) * 0.5f - 0.02f);
        glyphRt.anchorMax = new Vector2(0.62f, (rowY + rowBottomY) * 0.5f - 0.02f);
        glyphRt.sizeDelta = new Vector2(14f, 14f);
        glyphRt.pivot = new Vector2(0f, 0.5f);
        var glyphImg = glyphGo.GetComponent<Image>();
        glyphImg.sprite = UITheme.GetUsdIcon();
        glyphImg.color = UITheme.AccentEmerald;
        glyphImg.raycastTarget = false;

        // Perk text
        var perkTxt = UITheme.MakeText(cardRt, $"Perk_{i}", perks[i],
          18, TextAnchor.MiddleLeft, UITheme.TextPrimary, false);
        var perkRt = perkTxt.GetComponent<RectTransform>();
        // The text starts at x 0.66, leaving room after the glyph at 0.62, and fills the row's
        // vertical band.
        perkRt.anchorMin = new Vector2(0.66f, rowBottomY);
        perkRt.anchorMax = new Vector2(0.96f, rowY);
        perkRt.offsetMin = Vector2.zero; perkRt.offsetMax = Vector2.zero;
      }
    }

    // The hover colour is BgFeatured raised by 0.03 in red and green and 0.05 in blue. The
    // three-argument Color constructor sets alpha to 1. The factor 1.015 is smaller than the 1.03
    // used on standard cards.
    UITheme.AttachHoverLift(card,
      new Color(UITheme.BgFeatured.r + 0.03f, UITheme.BgFeatured.g + 0.03f, UITheme.BgFeatured.b + 0.05f),
      1.015f);
  }


  GameObject MakeIconButton(Transform parent, string name, string label,
                             Vector2 anchorMin, Vector2 anchorMax,
                             Color bg, Color textColor, System.Action onClick)
  {
    // Creates a labelled Button stretched exactly between the given anchors, with zero offsets.
    var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
    go.transform.SetParent(parent, false);
    var rt = go.GetComponent<RectTransform>();
    rt.anchorMin = anchorMin;
    rt.anchorMax = anchorMax;
    rt.offsetMin = Vector2.zero;
    rt.offsetMax = Vector2.zero;

    var img = go.GetComponent<Image>();
    // The rounded-rect sprite is sliced so its corners keep their shape however wide the button
    // stretches.
    img.sprite = UITheme.GetRoundedRect(12);
    img.type = Image.Type.Sliced;
    img.color = bg;
    img.raycastTarget = true;

    // Explicit ColorBlock derived from the background colour so hover/press
    // states never inherit an ambient tint.
    var btn = go.GetComponent<Button>();
    btn.targetGraphic = img;
    // The state colours all come from bg. Highlighted moves 15% toward white and pressed moves 20%
    // toward black. For bg (1, 0.8, 0.2), highlighted is (1, 0.83, 0.32) and pressed is (0.8,
    // 0.64, 0.16). Disabled halves the RGB values and keeps the alpha.
    var cb = btn.colors;
    cb.normalColor      = bg;
    cb.highlightedColor = Color.Lerp(bg, Color.white, 0.15f);
    cb.pressedColor     = Color.Lerp(bg, Color.black, 0.20f);
    cb.selectedColor    = cb.highlightedColor;
    cb.disabledColor    = new Color(bg.r * 0.5f, bg.g * 0.5f, bg.b * 0.5f, bg.a);
    cb.fadeDuration     = 0.08f;
    btn.colors          = cb;
    // A null onClick gives a button that reacts visually but runs no action.
    if (onClick != null) btn.onClick.AddListener(() => onClick());

    var lblTxt = UITheme.MakeText(go.transform, "Label", UITheme.SpaceLetters(label, 2),
      24, TextAnchor.MiddleCenter, textColor, true);
    // The label fills the whole button so MiddleCenter alignment centres it.
    var ltRt = lblTxt.GetComponent<RectTransform>();
    ltRt.anchorMin = Vector2.zero; ltRt.anchorMax = Vector2.one;
    ltRt.offsetMin = Vector2.zero; ltRt.offsetMax = Vector2.zero;

    go.AddComponent<UIButtonSound>();
    return go;
  }


  /// <summary>
  /// Currency pill for store header bar. Icon on left + amount text on right.
  /// Returned Text is the amount.
  /// </summary>
  Text BuildCurrencyPill(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
                          Sprite icon, Color tint, string initialAmount)
  {
    // The pill is inset 4 px horizontally and 8 px vertically inside its anchors. Its backdrop has
    // raycastTarget off, so the pill does not block or take clicks.
    var go = new GameObject(name, typeof(RectTransform), typeof(Image));
    go.transform.SetParent(parent, false);
    var rt = go.GetComponent<RectTransform>();
    rt.anchorMin = anchorMin;
    rt.anchorMax = anchorMax;
    rt.offsetMin = new Vector2(4f, 8f);
    rt.offsetMax = new Vector2(-4f, -8f);

    // Dark pill backdrop
    var bgImg = go.GetComponent<Image>();
    bgImg.sprite = UITheme.GetRoundedRect(18);
    bgImg.type = Image.Type.Sliced;
    bgImg.color = UITheme.BgCard;
    bgImg.raycastTarget = false;

    // Icon child ON the left
    var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
    iconGo.transform.SetParent(rt, false);
    var iconRt = iconGo.GetComponent<RectTransform>();
    iconRt.anchorMin = new Vector2(0.06f, 0.18f);
    iconRt.anchorMax = new Vector2(0.32f, 0.82f);
    iconRt.offsetMin = Vector2.zero; iconRt.offsetMax = Vector2.zero;
    var iconImg = iconGo.GetComponent<Image>();
    iconImg.sprite = icon;
    iconImg.color = tint;
    iconImg.raycastTarget = false;
    // In FitInParent mode the AspectRatioFitter drives this icon rect's size and position from the
    // parent pill, keeping the fitter's aspect ratio.
    iconGo.AddComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.FitInParent;

    // Amount text on the right
    var amt = UITheme.MakeText(rt, "Amount", initialAmount ?? "-",
      24, TextAnchor.MiddleRight, UITheme.TextPrimary, true);
    // The amount shows "-" when initialAmount is null and fills x 0.34–0.94, right-aligned. Only
    // this Text is returned, so callers can rewrite the balance later.
    var amtRt = amt.GetComponent<RectTransform>();
    amtRt.anchorMin = new Vector2(0.34f, 0f);
    amtRt.anchorMax = new Vector2(0.94f, 1f);
    amtRt.offsetMin = Vector2.zero; amtRt.offsetMax = Vector2.zero;
    return amt;
  }


  void SwitchStoreSection(int idx)
  {
    // The index is clamped to 0–2: 5 becomes 2 and −1 becomes 0. The loop reads indices 0–2 of all
    // three arrays, skipping null slots. Only the chosen section and underline stay active, and
    // the chosen tab's label is brightened while the others are dimmed.
    currentStoreSection = Mathf.Clamp(idx, 0, 2);
    for (int i = 0; i < 3; i++)
    {
      bool active = i == currentStoreSection;
      if (storeSectionContents[i] != null) storeSectionContents[i].SetActive(active);
      if (storeSectionUnderlines[i] != null) storeSectionUnderlines[i].SetActive(active);
      if (storeSectionTabs[i] != null)
      {
        var t = storeSectionTabs[i].GetComponentInChildren<Text>();
        if (t != null) t.color = active ? UITheme.TextPrimary : UITheme.TextSecondary;
      }
    }
  }


  string GetMcDisplay()
  {
    // Shows "0" when MetaProgression has no instance. N0 adds group separators for the current
    // culture, so 12345 reads "12,345" in en-US.
    var meta = MetaProgression.Instance;
    if (meta == null) return "0";
    return meta.permanentCores.ToString("N0");
  }


  string GetCcDisplay()
  {
    var quest = QuestSystem.Instance;
    // The balance is stored in dust, with 1,000,000 dust per unit, and a missing QuestSystem
    // counts as 0. 3,000,000 shows "3", 2,500,000 shows "2.5", and 1,234 shows "0.001". A zero
    // balance fails the ≥ 1 check and prints "0".
    float cc = (quest != null ? quest.LocalCCBalanceDust : 0L) / 1_000_000f;
    // Whole-unit balances read cleaner without decimals.
    if (cc >= 1f && Mathf.Approximately(cc, Mathf.Round(cc)))
      return Mathf.Round(cc).ToString("N0");
    return cc.ToString("0.###");
  }


  void OnStoreClicked()
  {
    // HideAll runs first so the store is the only visible panel. storeSkinCam is null when no
    // preview rig was built, so the check skips enabling it.
    HideAll();
    if (storePanel != null) storePanel.SetActive(true);
    if (storeSkinCam != null) storeSkinCam.enabled = true;

    // Balances are rewritten on each open, so values changed elsewhere since the last visit are
    // shown.
    if (storeMcAmountText != null) storeMcAmountText.text = GetMcDisplay();
    RefreshAllCcDisplays();
    KickServerRefreshIfAuthed();
    // Reapplying the stored index reopens the store on the tab last viewed.
    SwitchStoreSection(currentStoreSection);
    MoveArrowTo((RectTransform)null);
  }


  /// <summary>
  /// Back navigation is delegated entirely to NavBack.
  /// </summary>
  void OnStoreBackClicked() { NavBack(); }


  void RebuildPetsSkinsSection()
  {
    // Rebuilds the first section under the same parent and restores its previous activeSelf, so a
    // hidden tab stays hidden. Object.Destroy takes effect at the end of the frame, so the old and
    // new sections briefly coexist.
    if (storeSectionContents[0] == null) return;
    var parent = storeSectionContents[0].transform.parent as RectTransform;
    if (parent == null) return;
    bool wasActive = storeSectionContents[0].activeSelf;
    Object.Destroy(storeSectionContents[0]);
    storeSectionContents[0] = BuildPetsSkinsSection(parent);
    if (storeSectionContents[0] != null) storeSectionContents[0].SetActive(wasActive);
  }


  /// <summary>
  /// Dedicated render rig for the store's skin preview: render texture +
  /// offscreen camera + offscreen root, instantiating the preview skin's
  /// modelPrefab directly. Set up once; failures leave the rig empty.
  /// </summary>
  void EnsureStoreSkinPreview()
  {
    // The flag is set before the attempt, so a skin that is missing or fails to build is never
    // retried; later calls return immediately.
    if (storeSkinPreviewSetupTried) return;
    storeSkinPreviewSetupTried = true;
    try
    {
    // Resolve the skin def through the skin manager, falling back to
    // Resources when no manager exists.
    CharacterSkinDef skin =
        CharacterSkinManager.Instance != null
            ? CharacterSkinManager.Instance.LoadSkin(StorePreviewSkinId)
            : Resources.Load<CharacterSkinDef>($"CharacterSkins/{StorePreviewSkinId}");
    // An early return here leaves storeSkinRT and storeSkinCam unset, and OnStoreClicked then has
    // no camera to enable.
    if (skin == null || skin.modelPrefab == null) return;

    // Render texture (256x256 RGBA + depth).
    storeSkinRT = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32);
    // A 16-bit depth buffer lets the camera sort the model's surfaces correctly.
    storeSkinRT.Create();

    // Far-away offscreen root so it never collides with the rest of the
    // world or overlaps the main menu.
    storeSkinPreviewRoot = new GameObject("StoreSkinPreviewRoot");
    // The camera and both lights are parented under this root, so the whole rig sits around this
    // point.
    storeSkinPreviewRoot.transform.position = new Vector3(300f, -600f, 0f);

    // Instantiate the model under the rig.
    var inst = UnityEngine.Object.Instantiate(skin.modelPrefab, storeSkinPreviewRoot.transform);
    inst.transform.localPosition = Vector3.zero;
    // The 180° yaw turns the model toward −z, the side where the camera is placed below.
    inst.transform.localEulerAngles = new Vector3(0f, 180f, 0f);  // face camera
    inst.transform.localScale = skin.localScale;

    // Animator — wire controller + avatar if the skin has them.
    var anim = inst.GetComponent<Animator>() ?? inst.AddComponent<Animator>();
    if (skin.controller != null) anim.runtimeAnimatorController = skin.controller;
    if (skin.avatarOverride != null) anim.avatar = skin.avatarOverride;
    // Root motion is off so animations cannot move the model out of the camera's framing.
    anim.applyRootMotion = false;

    // Camera framed to the model.
    var camGo = new GameObject("StoreSkinCam");
    camGo.transform.SetParent(storeSkinPreviewRoot.transform, false);
    storeSkinCam = camGo.AddComponent<Camera>();
    storeSkinCam.targetTexture = storeSkinRT;
    storeSkinCam.clearFlags = CameraClearFlags.SolidColor;
    storeSkinCam.backgroundColor = new Color(0.03f, 0.05f, 0.1f, 1f);
    // All layers are drawn, so anything else within the 0.1–20 unit clip range in front of this
    // camera would also appear in the preview.
    storeSkinCam.cullingMask = ~0;  // render everything
    storeSkinCam.nearClipPlane = 0.1f;
    storeSkinCam.farClipPlane = 20f;
    storeSkinCam.depth = -9f;
    storeSkinCam.aspect = 1f;
    storeSkinCam.fieldOfView = 30f;
    // Depth −9 and a target texture mean it renders only into storeSkinRT. It starts disabled and
    // OnStoreClicked turns it on.
    storeSkinCam.enabled = false;

    // Clean preview RT:
    //   - renderType = Base (not Overlay, since RT cam isn't in a camera stack)
    //   - no post-processing
    //   - renderShadows = false
    var urpData = camGo.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>()
               ?? camGo.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
    // Marked as a Base camera because it renders alone into the texture rather than in a camera
    // stack; post-processing and shadows are off.
    urpData.renderType = UnityEngine.Rendering.Universal.CameraRenderType.Base;
    urpData.renderPostProcessing = false;
    urpData.renderShadows = false;

    // Fit camera to the combined world-space renderer bounds (local bounds
    // are unreliable for skinned models).
    var renderers = inst.GetComponentsInChildren<Renderer>();
    // Distance is chosen so the larger of the x and y extents, padded by 25%, fits the 30° FOV,
    // with a minimum of 1.5. For a max extent of 1, that gives 1 × 1.25 / tan 15° ≈ 4.67. The
    // camera sits on the −z side of the bounds centre and looks at it; extents.z is not
    // considered.
    if (renderers.Length > 0)
    {
      Bounds combined = renderers[0].bounds;
      for (int i = 1; i < renderers.Length; i++)
        combined.Encapsulate(renderers[i].bounds);
      float maxExt = Mathf.Max(combined.extents.y, combined.extents.x);
      float distance = Mathf.Max(1.5f, maxExt * 1.25f / Mathf.Tan(storeSkinCam.fieldOfView * 0.5f * Mathf.Deg2Rad));
      camGo.transform.position = new Vector3(combined.center.x, combined.center.y, combined.center.z - distance);
      camGo.transform.rotation = Quaternion.LookRotation(combined.center - camGo.transform.position, Vector3.up);
    }
    else
    {
      // Without renderers there are no bounds, so the camera sits 4 units in front of the root at
      // height 1, facing +z toward the model.
      camGo.transform.localPosition = new Vector3(0f, 1f, -4f);
      camGo.transform.localRotation = Quaternion.identity;
    }

    // Two-point lighting: Key is the primary directional from upper-left
    // front, Fill is the cool complement.
    var keyGo = new GameObject("StoreSkinKey");
    // For directional lights only rotation affects shading; the local positions just keep the
    // objects near the rig.
    keyGo.transform.SetParent(storeSkinPreviewRoot.transform, false);
    keyGo.transform.localPosition = new Vector3(2f, 4f, -3f);
    keyGo.transform.localRotation = Quaternion.Euler(40f, -30f, 0f);
    var keyLight = keyGo.AddComponent<Light>();
    keyLight.type = LightType.Directional;
    keyLight.intensity = 1.2f;
    keyLight.color = new Color(1f, 0.96f, 0.9f);

    var fillGo = new GameObject("StoreSkinFill");
    fillGo.transform.SetParent(storeSkinPreviewRoot.transform, false);
    fillGo.transform.localPosition = new Vector3(-2f, 2f, -2f);
    fillGo.transform.localRotation = Quaternion.Euler(20f, 150f, 0f);
    var fillLight = fillGo.AddComponent<Light>();
    fillLight.type = LightType.Directional;
    fillLight.intensity = 0.5f;
    // The fill light is at 0.5 intensity against the key light's 1.2 and tinted blue, so it
    // softens shadows without competing with the key.
    fillLight.color = new Color(0.6f, 0.7f, 1f);
    }
    catch (System.Exception)
    {
      // Leave store render rig empty rather than letting a skin import break
      // the menu.
      storeSkinRT = null;
      // After an exception the texture and camera references are cleared, so OnStoreClicked's null
      // check skips the camera.
      storeSkinCam = null;
    }
  }
}
