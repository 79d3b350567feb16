/*
 * Builds and drives two main-menu sub-screens: a filterable card grid with a detail header, and a
 * pet viewer that shows one pet card at a time under two tabs. The card side keeps one selected
 * master index, cardsSelIndex, which both the grid's gold ring and the detail header read, and any
 * filter or selection change rebuilds the whole grid from loadoutCardMaster. The pet side splits
 * PetCatalog by ownership (pet slot or inventory count), wraps a page index into the current tab's
 * list, and shows either the owned block, the locked note, or an empty-state message in place of
 * the card. Each pet refresh records the displayed pet in petsShownType, and the equip toggle acts
 * on that pet.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Game.View;

public partial class MainMenuUI : MonoBehaviour
{
    #region Cards sub-screen
    /// <summary>Card detail header: live readout of the selected card.</summary>
    void BuildCardDetailPanel(Transform parent)
    {
        // The pane takes the right-hand strip of the parent. Every widget RefreshCardDetail later
        // restyles is kept in a field, so a new selection only recolours and retexts these widgets
        // and never rebuilds them.
        Image pane = MakeRoundedPanel("CardsDetail", parent,
            new Vector2(0.705f, 0.03f), new Vector2(0.98f, 0.90f), InvGlass, 24);

        cardsDetailFrame = MakeRoundedPanel("CardDetFrame", pane.transform,
            new Vector2(0.22f, 0.50f), new Vector2(0.78f, 0.95f), InvSlotFill, 18);
        // RefreshCardDetail finds this Outline with GetComponent and recolours it to the selected
        // card's accent. Until then it keeps the draft colour.
        Outline dfr = cardsDetailFrame.gameObject.AddComponent<Outline>();
        dfr.effectColor = LoadoutDraftColor;
        dfr.effectDistance = new Vector2(2.5f, -2.5f);
        GameObject dgo = new GameObject("CardDetGlyph", typeof(RectTransform), typeof(Image));
        dgo.transform.SetParent(cardsDetailFrame.transform, false);
        RectTransform dgr = dgo.GetComponent<RectTransform>();
        dgr.anchorMin = new Vector2(0.16f, 0.14f); dgr.anchorMax = new Vector2(0.84f, 0.86f);
        // Zero offsets make the glyph fill its anchor box exactly: 0.84-0.16 = 68% of the frame's
        // width and 0.86-0.14 = 72% of its height.
        dgr.offsetMin = Vector2.zero; dgr.offsetMax = Vector2.zero;
        cardsDetailGlyph = dgo.GetComponent<Image>();
        cardsDetailGlyph.preserveAspect = true;
        cardsDetailGlyph.raycastTarget = false;

        // The placeholder stays until RefreshCardDetail runs with an in-range cardsSelIndex.
        cardsDetailName = MakeTextClean("CardDetName", pane.transform,
            0.06f, 0.41f, 0.94f, 0.49f, "Select a card", 22, TextAnchor.MiddleCenter, InvInk);
        cardsDetailName.fontStyle = FontStyle.Bold;
        // RefreshCardDetail does not touch the tier pill or its text, so the header always reads
        // DRAFT.
        cardsDetailTierPill = MakeRoundedPanel("CardDetTierPill", pane.transform,
            new Vector2(0.30f, 0.345f), new Vector2(0.70f, 0.40f), LoadoutDraftColor, 9);
        cardsDetailTier = MakeTextClean("CardDetTier", cardsDetailTierPill.transform,
            0f, 0f, 1f, 1f, "DRAFT", 12, TextAnchor.MiddleCenter, Color.white);
        cardsDetailTier.fontStyle = FontStyle.Bold;
        cardsDetailType = MakeTextClean("CardDetType", pane.transform,
            0.06f, 0.285f, 0.94f, 0.335f, "", 14, TextAnchor.MiddleCenter, InvSubText);
        cardsDetailType.fontStyle = FontStyle.Bold;
        cardsDetailDesc = MakeTextClean("CardDetDesc", pane.transform,
            0.08f, 0.10f, 0.92f, 0.275f, "", 14, TextAnchor.UpperCenter, InvSubText);
        MakeTextClean("CardDetNote", pane.transform,
            0.08f, 0.03f, 0.92f, 0.085f,
            "Higher-tier copies + rolled bonuses light up when NFT cards land.",
            11, TextAnchor.MiddleCenter, InvMuted);
    }

    /// <summary>Opens the merged Cards & Perks carousel.</summary>
    void OpenCardCollectionScreen()
    {
        // HideAll runs first so that the previous screen is closed before this panel is shown.
        HideAll();
        if (cardsScreenPanel != null) cardsScreenPanel.SetActive(true);
        // Every open resets to filter 0 (All) and master index 0, so an earlier filter or
        // selection does not carry over.
        cardsActiveFilter = 0;
        cardsSelIndex = 0;
        // The grid is built before the header. Each cell reads cardsSelIndex to decide whether it
        // gets the gold ring.
        RefreshCardsGrid();
        RefreshCardDetail();
        RefreshCardFilterChips();
        SelectButton(cardsScreenButtons, 0);
    }

    void OnCardsBackClicked()
    {
        NavBack();
    }

    void OnCardsFilter(int idx)
    {
        // The selection is not cleared here. A selected card that the new filter hides keeps
        // showing in the detail header, but no grid cell carries its ring.
        cardsActiveFilter = idx;
        RefreshCardFilterChips();
        RefreshCardsGrid();
    }

    void RefreshCardFilterChips()
    {
        for (int i = 0; i < cardsFilterChipBgs.Length; i++)
        {
            if (cardsFilterChipBgs[i] == null) continue;
            // Chips differ only by alpha: the active chip is at 0.95 and the others at 0.55.
            cardsFilterChipBgs[i].color = (i == cardsActiveFilter)
                ? new Color(1f, 1f, 1f, 0.95f) : new Color(1f, 1f, 1f, 0.55f);
        }
    }

    bool CardPassesFilter(LoadoutCard c)
    {
        // Filter indices 1–3 map to categories 0–2. Any other index, including 0, passes every
        // card.
        switch (cardsActiveFilter)
        {
            case 1: return c.category == 0;                     // Mana Attack
            case 2: return c.category == 1;                     // Physical Weapon
            case 3: return c.category == 2;                     // Perk
            default: return true;                               // All
        }
    }

    void RefreshCardsGrid()
    {
        if (cardsGridContent == null || loadoutCardMaster == null) return;
        // Children are walked from last to first. Each one gets Destroy, which Unity defers to the
        // end of the frame.
        for (int i = cardsGridContent.childCount - 1; i >= 0; i--)
            Destroy(cardsGridContent.GetChild(i).gameObject);

        // The count text shows passing cards over all master cards, for example "4 / 11" when the
        // filter keeps four of eleven.
        int shown = 0;
        for (int i = 0; i < loadoutCardMaster.Count; i++)
        {
            if (!CardPassesFilter(loadoutCardMaster[i])) continue;
            // The cell gets the master index, not its position in the filtered grid. Selection
            // therefore stays tied to loadoutCardMaster no matter which filter is active.
            BuildCardCell(i, loadoutCardMaster[i]);
            shown++;
        }
        if (cardsCountText != null) cardsCountText.text = $"{shown} / {loadoutCardMaster.Count}";
    }

    /// <summary>One grid cell: glyph + name + DRAFT tier pill. Tap selects.</summary>
    void BuildCardCell(int masterIndex, LoadoutCard c)
    {
        // The accent comes from the perk colour for perks and from the attack colour otherwise.
        // The band, glyph tint and fallback medallion all use it.
        Color col = c.IsPerk ? PerkManager.GetPerkColor(c.perk) : LoadoutAttackColor(c.attack);
        bool sel = (masterIndex == cardsSelIndex);

        GameObject go = new GameObject($"Card_{masterIndex}", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButtonSound));
        go.transform.SetParent(cardsGridContent, false);
        Image bg = go.GetComponent<Image>();
        bg.sprite = UITheme.GetRoundedRect(15);
        bg.type = Image.Type.Sliced;
        bg.color = InvSlotFill;
        Button btn = go.GetComponent<Button>();
        btn.targetGraphic = bg;
        int captured = masterIndex;
        // A tap calls SelectCard, which rebuilds the grid. The tapped cell is destroyed and
        // recreated with the ring.
        btn.onClick.AddListener(() => SelectCard(captured));

        // The band repeats the accent at 20% alpha behind the glyph. It does not take raycasts, so
        // taps reach the cell's button.
        Image band = MakeRoundedPanel("Band", go.transform,
            new Vector2(0.08f, 0.30f), new Vector2(0.92f, 0.92f),
            new Color(col.r, col.g, col.b, 0.2f), 12);
        band.raycastTarget = false;

        GameObject gly = new GameObject("Glyph", typeof(RectTransform), typeof(Image));
        gly.transform.SetParent(go.transform, false);
        RectTransform gr = gly.GetComponent<RectTransform>();
        gr.anchorMin = new Vector2(0.2f, 0.36f); gr.anchorMax = new Vector2(0.8f, 0.88f);
        gr.offsetMin = Vector2.zero; gr.offsetMax = Vector2.zero;
        Image gi = gly.GetComponent<Image>();
        gi.preserveAspect = true;
        gi.raycastTarget = false;
        // ApplyCardGlyph may disable this Image when an attack has no sprite. The cell then shows
        // only its band and name.
        ApplyCardGlyph(gi, c, col);

        Text nm = MakeTextClean("CardName", go.transform,
            0.05f, 0.04f, 0.95f, 0.27f, CardTitle(c), 13, TextAnchor.MiddleCenter, InvInk);
        nm.fontStyle = FontStyle.Bold;
        Image pill = MakeRoundedPanel("Tier", go.transform,
            new Vector2(0.06f, 0.90f), new Vector2(0.52f, 0.985f), LoadoutDraftColor, 6);
        pill.raycastTarget = false;
        Text tier = MakeTextClean("TierTxt", pill.transform,
            0f, 0f, 1f, 1f, "DRAFT", 9, TextAnchor.MiddleCenter, Color.white);
        tier.fontStyle = FontStyle.Bold;

        // Persistent gold selection ring (see-through card behind it).
        Outline oc = go.AddComponent<Outline>();
        // Unselected cells also get an Outline, but with zero alpha and zero offset, so only the
        // selected cell shows a ring.
        oc.effectColor = sel ? InvGold : new Color(1f, 1f, 1f, 0f);
        oc.effectDistance = sel ? new Vector2(3f, -3f) : Vector2.zero;
    }

    /// <summary>A card's glyph: its attack art (accent-tinted when tintable) or the
    /// perk's icon. Falls back to a flat medallion if the perk icon is missing.</summary>
    void ApplyCardGlyph(Image img, LoadoutCard c, Color accent)
    {
        // For attacks, the art's tintable flag decides between accent tint and plain white. The
        // Image is enabled only when the art has a sprite.
        if (!c.IsPerk)
        {
            CardArt.Art art = CardArt.GetAttackArt(c.attack);
            img.sprite = art.sprite;
            img.color = art.tintable ? accent : Color.white;
            img.enabled = art.sprite != null;
        }
        else
        {
            Sprite icon = PerkManager.GetPerkIcon(c.perk);
            if (icon != null) { img.sprite = icon; img.color = Color.white; img.enabled = true; }
            else
            {
                // When the perk icon is missing, a sliced rounded rect in the accent colour at 85%
                // alpha stands in as a medallion.
                img.sprite = UITheme.GetRoundedRect(48);
                img.type = Image.Type.Sliced;
                img.color = new Color(accent.r, accent.g, accent.b, 0.85f);
                img.enabled = true;
            }
        }
    }

    string CardTitle(LoadoutCard c)
    {
        return c.IsPerk ? PerkManager.GetPerkName(c.perk) : LoadoutAttackName(c.attack);
    }

    string CardTypeLabel(LoadoutCard c)
    {
        // Any category other than 0 or 1 is labelled PERK. Only category 2 passes the Perk filter
        // in CardPassesFilter.
        switch (c.category)
        {
            case 0:  return "MANA ATTACK";
            case 1:  return "PHYSICAL WEAPON";
            default: return "PERK";
        }
    }

    void SelectCard(int masterIndex)
    {
        // The grid is rebuilt in full just to move the gold ring, so each selection costs one cell
        // per filtered card.
        cardsSelIndex = masterIndex;
        RefreshCardsGrid();
        RefreshCardDetail();
    }

    /// <summary>Refresh the header for the selected card (name glyph stats).</summary>
    void RefreshCardDetail()
    {
        // An out-of-range index, such as 0 on an empty master list, returns early and leaves the
        // header as it was.
        if (loadoutCardMaster == null || cardsSelIndex < 0 || cardsSelIndex >= loadoutCardMaster.Count) return;
        LoadoutCard c = loadoutCardMaster[cardsSelIndex];
        Color col = c.IsPerk ? PerkManager.GetPerkColor(c.perk) : LoadoutAttackColor(c.attack);

        if (cardsDetailFrame != null)
        {
            // The frame fill uses the accent at 18% alpha, while the outline uses the full accent.
            cardsDetailFrame.color = new Color(col.r, col.g, col.b, 0.18f);
            Outline o = cardsDetailFrame.GetComponent<Outline>();
            if (o != null) o.effectColor = col;
        }
        if (cardsDetailGlyph != null) ApplyCardGlyph(cardsDetailGlyph, c, col);
        if (cardsDetailName != null) cardsDetailName.text = CardTitle(c);
        if (cardsDetailType != null) cardsDetailType.text = CardTypeLabel(c);
        // Perks show their description at level 1. Attacks show their flavour line.
        if (cardsDetailDesc != null)
            cardsDetailDesc.text = c.IsPerk
                ? PerkManager.GetPerkDescription(c.perk, 1)
                : LoadoutAttackFlavor(c.attack);
    }
    #endregion

    #region Pets sub-screen
    void BuildPetsScreen(Transform parent)
    {
        petsScreenPanel = MakePanel("PetsScreenPanel", parent);
        // The panel's own Image is fully transparent, so its look comes from StyleHubBackground.
        petsScreenPanel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        StyleHubBackground(petsScreenPanel);

        Button petsBack = MakeBrightHubButton("PetsBack", petsScreenPanel.transform,
            0.02f, 0.915f, 0.12f, 0.985f, "< BACK", InvGold, OnPetsBackClicked, 20
        ).GetComponentInChildren<Button>();
        // The back button is added to petsScreenButtons ahead of equip and next. OpenPetsScreen
        // focuses index 0 of that list.
        if (petsBack != null) petsScreenButtons.Add(petsBack);

        MakeTextClean("PetsTitle", petsScreenPanel.transform, 0.30f, 0.915f, 0.70f, 0.99f, "Pets", 34, TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;
        MakeTextClean("PetsSub", petsScreenPanel.transform, 0.18f, 0.86f, 0.82f, 0.905f,
            "Your companion fights beside you. One equipped at a time.",
            15, TextAnchor.MiddleCenter, InvSubText);

        // Tab chips: active chip reads white, inactive chips dim.
        string[] tabLabels = { "YOUR PETS", "OTHER PETS" };
        // The two chips span x 0.32–0.50 and 0.52–0.70. tabX advances by the width plus the gap
        // after each one.
        float tabX = 0.32f, tabW = 0.18f, tabGap = 0.02f;
        for (int i = 0; i < 2; i++)
        {
            // The loop variable is copied for the closure. A listener that captured i directly
            // would see its final value, 2, in both handlers.
            int idx = i;
            Image chip = MakeRoundedPanel($"PetTab_{i}", petsScreenPanel.transform,
                new Vector2(tabX, 0.795f), new Vector2(tabX + tabW, 0.85f),
                new Color(1f, 1f, 1f, 0.6f), 10);
            // petsTabChips and petsTabLabels must already hold at least two slots, or these stores
            // throw.
            petsTabChips[i] = chip;
            Button tabBtn = chip.gameObject.AddComponent<Button>();
            tabBtn.targetGraphic = chip;
            tabBtn.onClick.AddListener(() => OnPetsTab(idx));
            chip.gameObject.AddComponent<UIButtonSound>();

            petsTabLabels[i] = MakeTextClean($"PetTabLbl_{i}", chip.transform,
                0f, 0f, 1f, 1f, tabLabels[i], 14, TextAnchor.MiddleCenter, InvInk);
            petsTabLabels[i].fontStyle = FontStyle.Bold;
            tabX += tabW + tabGap;
        }

        // Pet card: frosted-glass medallion style.
        Image card = MakeRoundedPanel("PetCard", petsScreenPanel.transform,
            new Vector2(0.30f, 0.10f), new Vector2(0.70f, 0.77f), InvGlass, 24);
        // The whole card object is stored so that RefreshPetsScreen can hide it in the empty
        // state.
        petsCardPanel = card.gameObject;

        Image portraitBg = MakeRoundedPanel("PetPortrait", card.transform,
            new Vector2(0.28f, 0.62f), new Vector2(0.72f, 0.94f), InvSlotFill, 18);
        GameObject iconGo = new GameObject("PetIcon", typeof(RectTransform), typeof(Image));
        iconGo.transform.SetParent(portraitBg.transform, false);
        RectTransform iconRt = iconGo.GetComponent<RectTransform>();
        iconRt.anchorMin = new Vector2(0.12f, 0.10f); iconRt.anchorMax = new Vector2(0.88f, 0.90f);
        iconRt.offsetMin = Vector2.zero; iconRt.offsetMax = Vector2.zero;
        petsIcon = iconGo.GetComponent<Image>();
        petsIcon.preserveAspect = true;
        petsIcon.raycastTarget = false;

        // "Orby" is only a build-time placeholder. Both Configure methods overwrite the name.
        petsName = MakeTextClean("PetName", card.transform,
            0.06f, 0.53f, 0.94f, 0.61f, "Orby", 24, TextAnchor.MiddleCenter, InvInk);
        petsName.fontStyle = FontStyle.Bold;

        // Owned block (level/XP/stats/equip) - swapped out entirely for locked pets.
        petsOwnedBlock = new GameObject("PetOwnedBlock", typeof(RectTransform));
        petsOwnedBlock.transform.SetParent(card.transform, false);
        RectTransform ownedRt = petsOwnedBlock.GetComponent<RectTransform>();
        ownedRt.anchorMin = new Vector2(0.02f, 0.02f); ownedRt.anchorMax = new Vector2(0.98f, 0.52f);
        ownedRt.offsetMin = Vector2.zero; ownedRt.offsetMax = Vector2.zero;

        petsLevelText = MakeTextClean("PetLevel", petsOwnedBlock.transform,
            0.06f, 0.86f, 0.94f, 1.00f, "Lv 1", 18, TextAnchor.MiddleCenter, InvViolet);
        petsLevelText.fontStyle = FontStyle.Bold;
        Image xpTrack = MakeRoundedPanel("PetXpTrack", petsOwnedBlock.transform,
            new Vector2(0.08f, 0.66f), new Vector2(0.92f, 0.78f),
            new Color(0.30f, 0.36f, 0.52f, 0.20f), 7);
        // The fill's anchorMax.x starts at 0, leaving the bar empty. ConfigurePetCardOwned sets it
        // to the XP fraction, so 0.4 fills 40% of the track.
        petsXpFill = MakeRoundedPanel("PetXpFill", xpTrack.transform,
            new Vector2(0f, 0f), new Vector2(0f, 1f), InvGreen, 7);
        petsXpText = MakeTextClean("PetXp", petsOwnedBlock.transform,
            0.08f, 0.54f, 0.92f, 0.66f, "0 / 0 XP", 12, TextAnchor.MiddleCenter, InvMuted);
        petsStatsText = MakeTextClean("PetStats", petsOwnedBlock.transform,
            0.04f, 0.26f, 0.96f, 0.52f, "", 14, TextAnchor.UpperCenter, InvSubText);

        petsEquipButton = MakeBrightHubButton("PetEquip", petsOwnedBlock.transform,
            0.16f, 0.02f, 0.84f, 0.24f, "EQUIP", InvGreen, OnPetEquipToggle, 18);
        // The label is kept so the same button can read EQUIP or UNEQUIP.
        petsEquipLabel = petsEquipButton.GetComponentInChildren<Text>();
        Button equipBtn = petsEquipButton.GetComponentInChildren<Button>();
        if (equipBtn != null) petsScreenButtons.Add(equipBtn);

        // Locked block (shop-tab cards only).
        petsLockNote = MakeTextClean("PetLockNote", card.transform,
            0.08f, 0.16f, 0.92f, 0.50f, "", 15, TextAnchor.UpperCenter, InvMuted);

        // Empty-state message (no pets in the active tab), shown in place
        // of the card entirely.
        petsMessage = MakeTextClean("PetMessage", petsScreenPanel.transform,
            0.22f, 0.32f, 0.78f, 0.58f, "", 16, TextAnchor.MiddleCenter, InvMuted);

        petsNextButton = MakeBrightHubButton("PetsNext", petsScreenPanel.transform,
            0.78f, 0.45f, 0.95f, 0.52f, "NEXT PET >", InvGold, OnPetsNextClicked, 15);
        Button nextBtn = petsNextButton.GetComponentInChildren<Button>();
        if (nextBtn != null) petsScreenButtons.Add(nextBtn);
        // NEXT PET starts hidden. RefreshPetsScreen shows it only when the active tab has more
        // than one pet.
        petsNextButton.SetActive(false);

        petsScreenPanel.SetActive(false);
    }

    void OpenPetsScreen()
    {
        HideAll();
        if (petsScreenPanel != null) petsScreenPanel.SetActive(true);
        // The tab resets to YOUR PETS, but petsPageIndex keeps its old value. RefreshPetsScreen
        // wraps it into range.
        petsActiveTab = 0;
        RefreshPetTabChips();
        RefreshPetsScreen();
        SelectButton(petsScreenButtons, 0);
    }

    void OnPetsBackClicked()
    {
        NavBack();
    }

    void OnPetsTab(int idx)
    {
        petsActiveTab = idx;
        // A tab switch restarts at that tab's first pet.
        petsPageIndex = 0;
        RefreshPetTabChips();
        RefreshPetsScreen();
    }

    void OnPetsNextClicked()
    {
        // The index may run past the list length. RefreshPetsScreen wraps it, so NEXT cycles back
        // to the first pet.
        petsPageIndex++;
        RefreshPetsScreen();
    }

    void RefreshPetTabChips()
    {
        for (int i = 0; i < petsTabChips.Length; i++)
        {
            if (petsTabChips[i] == null) continue;
            bool sel = (petsActiveTab == i);
            petsTabChips[i].color = sel ? new Color(1f, 1f, 1f, 0.95f) : new Color(1f, 1f, 1f, 0.55f);
            // Besides the chip's alpha, the active label switches to ink and the inactive one to
            // the muted colour.
            if (petsTabLabels[i] != null) petsTabLabels[i].color = sel ? InvInk : InvMuted;
        }
    }

    /// <summary>A pet is "owned" once it sits in the pet slot or has an
    /// inventory stack.</summary>
    bool PetOwned(ShopItemType type)
    {
        // With no InventoryManager, every pet counts as unowned, so YOUR PETS is empty and all
        // pets appear under OTHER PETS.
        if (InventoryManager.Instance == null) return false;
        return InventoryManager.Instance.GetPetSlot() == type
            || InventoryManager.Instance.GetInventoryCount(type) > 0;
    }

    /// <summary>MY PETS: owned ones, paginated with NEXT PET >. OTHER PETS:
    /// unowned ones, same pagination. Empty state replaces the card entirely.</summary>
    void RefreshPetsScreen()
    {
        var visible = new List<PetEntry>();
        // Each catalog entry lands in exactly one of the two tabs, decided by PetOwned.
        foreach (var pet in PetCatalog)
        {
            bool owned = PetOwned(pet.type);
            if (petsActiveTab == 0 && owned) visible.Add(pet);
            if (petsActiveTab == 1 && !owned) visible.Add(pet);
        }

        PetEntry? current = null;
        if (visible.Count > 0)
        {
            // The double modulo keeps the index in [0, count) even when it is negative. For
            // example, 3 with count 2 gives 1, and -1 with count 2 gives (-1 + 2) % 2 = 1. The
            // wrapped value is stored, so the next NEXT press continues from it.
            petsPageIndex = ((petsPageIndex % visible.Count) + visible.Count) % visible.Count;
            current = visible[petsPageIndex];
        }

        if (petsNextButton != null) petsNextButton.SetActive(visible.Count > 1);

        if (current == null)
        {
            // In the empty state the card is hidden and petsShownType keeps the last pet shown.
            // The equip button sits inside the hidden card.
            if (petsCardPanel != null) petsCardPanel.SetActive(false);
            if (petsMessage != null)
            {
                petsMessage.gameObject.SetActive(true);
                petsMessage.text = petsActiveTab == 0
                    ? "You don't own any pets yet.\n\nOpen OTHER PETS to see what's available."
                    : "You own every pet available right now.\n\nMore pets arrive as you collect NFT pets - coming soon.";
            }
            return;
        }

        if (petsMessage != null) petsMessage.gameObject.SetActive(false);
        if (petsCardPanel != null) petsCardPanel.SetActive(true);

        PetEntry shown = current.Value;
        // OnPetEquipToggle reads this value, so the toggle acts on whichever pet this refresh
        // displayed.
        petsShownType = shown.type;
        // The layout follows the active tab, and the tab's list already matches ownership.
        if (petsActiveTab == 0) ConfigurePetCardOwned(shown);
        else ConfigurePetCardLocked(shown);
    }

    void ConfigurePetCardOwned(PetEntry pet)
    {
        if (petsOwnedBlock != null) petsOwnedBlock.SetActive(true);
        if (petsLockNote != null) petsLockNote.gameObject.SetActive(false);

        if (petsIcon != null)
        {
            Sprite icon = ItemIconStudio.GetShop(pet.type);
            petsIcon.sprite = icon;
            petsIcon.enabled = icon != null;
            petsIcon.color = Color.white;
        }
        if (petsName != null) petsName.text = pet.name;

        // A pet counts as equipped only when the pet slot holds exactly this type. An owned pet
        // that only has an inventory stack shows EQUIP.
        bool isEquipped = InventoryManager.Instance != null
            && InventoryManager.Instance.GetPetSlot() == pet.type;

        PetSystem ps = PetSystem.Instance;
        // Without a PetSystem the card falls back to level 1, an empty XP bar, a MAX LEVEL label
        // and blank stats.
        int level = ps != null ? ps.GetLevel(pet.type) : 1;
        if (petsLevelText != null)
            petsLevelText.text = isEquipped ? $"Lv {level} · EQUIPPED" : $"Lv {level}";

        if (petsXpFill != null)
        {
            float pct = ps != null ? Mathf.Clamp01(ps.GetXPProgressPercent(pet.type)) : 0f;
            petsXpFill.rectTransform.anchorMax = new Vector2(pct, 1f);
        }
        if (petsXpText != null)
        {
            int needed = ps != null ? ps.GetXPRequiredForNextLevel(pet.type) : 0;
            // A requirement of int.MaxValue is treated as the top level and shown as MAX LEVEL
            // instead of an XP fraction.
            petsXpText.text = (ps == null || needed == int.MaxValue)
                ? "MAX LEVEL"
                : $"{ps.GetXP(pet.type)} / {needed} XP";
        }
        if (petsStatsText != null)
        {
            // Sprout gets the heal line. Every other pet type gets the Orby damage and fire-rate
            // line.
            if (ps == null) petsStatsText.text = "";
            else if (pet.type == ShopItemType.Sprout)
                petsStatsText.text = $"Heals {ps.GetSproutHealPerSecond():0.##} HP/s   ·   Tap loot: he fetches it";
            else
                petsStatsText.text = $"Damage {ps.GetOrbyDamage():0.#}   ·   Fires every {ps.GetOrbyFireCooldown():0.0}s";
        }
        if (petsEquipLabel != null) petsEquipLabel.text = isEquipped ? "UNEQUIP" : "EQUIP";
    }

    void ConfigurePetCardLocked(PetEntry pet)
    {
        if (petsOwnedBlock != null) petsOwnedBlock.SetActive(false);
        if (petsLockNote != null)
        {
            petsLockNote.gameObject.SetActive(true);
            petsLockNote.text = pet.howToGet;
        }
        if (petsIcon != null)
        {
            Sprite icon = ItemIconStudio.GetShop(pet.type);
            petsIcon.sprite = icon;
            petsIcon.enabled = icon != null;
            // Locked pets keep their real icon but are drawn at 35% alpha.
            petsIcon.color = new Color(1f, 1f, 1f, 0.35f);
        }
        if (petsName != null) petsName.text = pet.name;
    }

    void OnPetEquipToggle()
    {
        // Presses are ignored unless the YOUR PETS tab is active, because only that tab has an
        // owned card.
        if (petsActiveTab != 0) return;
        if (InventoryManager.Instance == null) return;

        // Equip/unequip acts on the pet the OWNED card is currently showing
        // (petsShownType), not whichever pet happens to already be equipped -
        // these can differ, e.g. while viewing the other owned pet's card.
        if (InventoryManager.Instance.GetPetSlot() == petsShownType)
            InventoryManager.Instance.UnequipPet();
        else
            InventoryManager.Instance.EquipPet(petsShownType);

        // The refresh re-runs the ownership split and redraws the level line and the EQUIP/UNEQUIP
        // label for the new slot state.
        RefreshPetsScreen();
    }
    #endregion
}
