/*
 * Builds and refreshes the inventory screen from the live state of the inventory, quest and
 * meta-progression singletons: a filtered Storage grid, a row of run-bag slots, a detail panel for
 * the current selection and a sell section. Nothing is patched in place: each refresh destroys the
 * old cells and builds new ones. Clicking a cell stores the choice in invSelType or invSelQuest,
 * which are kept mutually exclusive, and then rebuilds the grid and the detail panel. Load, unload
 * and sell actions go through InventoryManager, or the server for sales, and then call
 * RefreshInventoryScreen so every part shows the new counts. The shopPurchaseInProgress flag
 * blocks overlapping sales while one is running.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Redraws every part of the inventory screen, but only while its panel exists and is active,
    /// so callers can use it after any change without checking visibility.
    /// </summary>
    void RefreshInventoryScreen()
    {
        // When the panel is hidden or missing, nothing is rebuilt at all; the next refresh after
        // it opens picks up the current state.
        if (inventoryScreenPanel == null || !inventoryScreenPanel.activeSelf) return;
        // Shows the player's permanent cores with thousands separators, or 0 when MetaProgression
        // has no instance.
        if (invGoldText != null)
            invGoldText.text = (MetaProgression.Instance != null
                ? MetaProgression.Instance.permanentCores : 0L).ToString("N0");
        // The grid comes before the detail panel, but the two only share the selection fields, so
        // this order has no data dependency.
        RefreshStorageGrid();
        RefreshRunBagSlots();
        RefreshInvDetail();
        RefreshFilterChips();
    }
    /// <summary>
    /// Highlights the chip whose index equals invActiveFilter with 0.95 alpha and dims the others
    /// to 0.55; null entries in the array are skipped.
    /// </summary>
    void RefreshFilterChips()
    {
        for (int i = 0; i < invFilterChipBgs.Length; i++)
        {
            if (invFilterChipBgs[i] == null) continue;
            invFilterChipBgs[i].color = (i == invActiveFilter)
                ? new Color(1f, 1f, 1f, 0.95f) : new Color(1f, 1f, 1f, 0.55f);
        }
    }
    /// <summary>
    /// Rebuilds the Storage grid and updates the "shown / total" counter, where total counts every
    /// owned stack type and shown counts only those that pass the active filter.
    /// </summary>
    void RefreshStorageGrid()
    {
        if (invStorageContent == null) return;
        // Children are destroyed from the last index down, so removing one never shifts the index
        // of a child still to be visited.
        for (int i = invStorageContent.childCount - 1; i >= 0; i--)
            Destroy(invStorageContent.GetChild(i).gameObject);
        // For example, five owned types of which two pass the filter give the label "2 / 5".
        int shown = 0, sellableTotal = 0;
        // Shop items that can sit in Storage; the active filter decides which are shown.
        // Quest samples follow and are shown under the "all" and "quest" filters.
        ShopItemType[] storable = new[] {
            ShopItemType.HealthPotion, ShopItemType.HiPotion, ShopItemType.SuperPotion,
            ShopItemType.PureWater, ShopItemType.ManasMagnet, ShopItemType.Pickaxe,
            ShopItemType.Orby, ShopItemType.Sprout,
            ShopItemType.StarterBag, ShopItemType.BagTier2, ShopItemType.BagTier3, ShopItemType.BagTier4
        };
        if (InventoryManager.Instance != null)
        {
            foreach (ShopItemType type in storable)
            {
                int count = InventoryManager.Instance.GetInventoryCount(type);
                if (count <= 0) continue;
                // The total goes up before the filter check, so hidden items still count toward
                // the right-hand number.
                sellableTotal++;
                if (!PassesFilter(type)) continue;
                BuildStorageCellShop(type, count);
                shown++;
            }
        }
        if (QuestSystem.Instance != null)
        {
            // Each quest sample type other than None gets a cell when the player owns at least one
            // of it.
            foreach (QuestSampleType sample in Enum.GetValues(typeof(QuestSampleType)))
            {
                if (sample == QuestSampleType.None) continue;
                int count = QuestSystem.Instance.GetTotalSampleCount(sample);
                if (count <= 0) continue;
                sellableTotal++;
                // Quest samples bypass PassesFilter: they appear only under filter index 0 or 3.
                if (invActiveFilter == 0 || invActiveFilter == 3)
                {
                    BuildStorageCellQuest(sample, count);
                    shown++;
                }
            }
        }
        // With no owned items, or with both singletons missing, the label reads "0 / 0".
        if (invCountText != null)
            invCountText.text = $"{shown} / {sellableTotal}";
    }
    /// <summary>
    /// Builds one Storage cell for a shop item, wires its click to SelectInvShop, registers it as a
    /// tutorial anchor and marks bags with a BAG tag.
    /// </summary>
    void BuildStorageCellShop(ShopItemType type, int count)
    {
        (string abbrev, Color tint) = RunHUD.GetItemIcon(type);
        // A shop cell is outlined as selected only when no quest sample is selected, so the two
        // kinds of selection never both highlight.
        bool selected = (invSelType == type) && (invSelQuest == QuestSampleType.None);
        GameObject cell = BuildStorageCellBase(
            $"Cell_{type}", abbrev,
            new Color(tint.r, tint.g, tint.b, 0.85f), count, selected,
            ItemIconStudio.GetShop(type));
        Button btn = cell.GetComponent<Button>();
        // Copying the value into a local gives each cell's lambda its own type, not a shared
        // variable.
        ShopItemType captured = type;
        btn.onClick.AddListener(() => SelectInvShop(captured));
        // The anchor is registered on every rebuild under a key derived from the item type, so it
        // follows the newest cell object.
        TutorialAnchors.Register(TutorialAnchors.EquipKey(type.ToString()), cell.GetComponent<RectTransform>());
        if (InventoryManager.Instance != null && InventoryManager.Instance.IsBag(type))
        {
            AddCellTag(cell, "BAG", new Color(0.55f, 0.4f, 0.2f, 0.9f), Color.white);
        }
    }
    /// <summary>
    /// Builds a quest sample cell with its short label as the fallback text and a green QUEST tag;
    /// a click selects it through SelectInvQuest.
    /// </summary>
    void BuildStorageCellQuest(QuestSampleType type, int count)
    {
        Color tint = GetQuestSampleHudColor(type);
        bool selected = (invSelQuest == type);
        GameObject cell = BuildStorageCellBase(
            $"QCell_{type}", InventoryKeys.ToQuestSampleShortLabel(type),
            new Color(tint.r, tint.g, tint.b, 0.85f), count, selected,
            ItemIconStudio.GetQuest(type));
        Button btn = cell.GetComponent<Button>();
        QuestSampleType captured = type;
        btn.onClick.AddListener(() => SelectInvQuest(captured));
        AddCellTag(cell, "QUEST",
            new Color(0.647f, 0.941f, 0.776f, 0.9f),
            new Color(0.118f, 0.478f, 0.227f));
    }
    /// <summary>
    /// Creates the shared cell shell under invStorageContent: a sliced rounded background that also
    /// serves as the button graphic, then either the sprite icon or a tinted wash with a text
    /// label, a count badge, and an outline that shows selection.
    /// </summary>
    GameObject BuildStorageCellBase(string name, string label, Color tint, int count, bool selected, Sprite icon)
    {
        // UIButtonSound is added with the other components, so every storage cell gets it.
        GameObject cell = new GameObject(name,
            typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButtonSound));
        cell.transform.SetParent(invStorageContent, false);
        Image img = cell.GetComponent<Image>();
        img.sprite = UITheme.GetRoundedRect(15);
        img.type = Image.Type.Sliced;
        img.color = InvSlotFill;
        Button btn = cell.GetComponent<Button>();
        btn.targetGraphic = img;
        // Prefer the real Studio icon; keep the tinted-monogram wash only as
        // a fallback when no sprite exists.
        if (icon != null)
        {
            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(cell.transform, false);
            RectTransform irt = iconGo.GetComponent<RectTransform>();
            irt.anchorMin = new Vector2(0.08f, 0.10f);
            irt.anchorMax = new Vector2(0.92f, 0.94f);
            irt.offsetMin = Vector2.zero;
            irt.offsetMax = Vector2.zero;
            Image iimg = iconGo.GetComponent<Image>();
            iimg.sprite = icon;
            iimg.preserveAspect = true;
            iimg.raycastTarget = false;
        }
        else
        {
            Image wash = MakeRoundedPanel("Wash", cell.transform,
                new Vector2(0.12f, 0.2f), new Vector2(0.88f, 0.86f),
                new Color(tint.r, tint.g, tint.b, 0.5f), 14);
            wash.raycastTarget = false;
            MakeTextClean("Lbl", cell.transform,
                0.05f, 0.18f, 0.95f, 0.85f,
                label, 16, TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;
        }

        // Ownership count as a compact top-right corner badge, clear of the icon
        // and the top-left category tag.
        Image badge = MakeRoundedPanel("Badge", cell.transform,
            new Vector2(0.58f, 0.04f), new Vector2(0.95f, 0.28f),
            InvInk, 6);
        // The badge and its text ignore raycasts, so clicks on the corner still reach the cell's
        // button.
        badge.raycastTarget = false;
        MakeTextClean("BadgeTxt", badge.transform, 0f, 0f, 1f, 1f,
                      count.ToString(), 11, TextAnchor.MiddleCenter, Color.white).fontStyle = FontStyle.Bold;
        // Every cell gets an Outline; unselected cells use a fully transparent colour and a zero
        // offset, so the outline is invisible.
        Outline outline = cell.AddComponent<Outline>();
        outline.effectColor = selected ? InvGold : new Color(1f, 1f, 1f, 0f);
        outline.effectDistance = selected ? new Vector2(3f, -3f) : new Vector2(0f, 0f);
        return cell;
    }
    void AddCellTag(GameObject cell, string text, Color bg, Color fg)
    {
        Image tag = MakeRoundedPanel("Tag", cell.transform,
            new Vector2(0.04f, 0.74f), new Vector2(0.5f, 0.96f), bg, 5);
        tag.raycastTarget = false;
        MakeTextClean("TagTxt", tag.transform,
            0f, 0f, 1f, 1f,
            text, 8, TextAnchor.MiddleCenter, fg).fontStyle = FontStyle.Bold;
    }
    /// <summary>
    /// Lays out MaxBagSlotsEver carry slots across the strip, shows the unlocked ones as occupied
    /// or empty and the rest as locked, and updates the fill label and bar.
    /// </summary>
    void RefreshRunBagSlots()
    {
        if (invRunBagSlots == null || InventoryManager.Instance == null) return;
        for (int i = invRunBagSlots.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(invRunBagSlots.GetChild(i).gameObject);
        // realMax is how many slots are unlocked now; indices from realMax up to the constant cap
        // are drawn as locked.
        int realMax = InventoryManager.Instance.GetMaxBagSlots();
        int filled = 0;
        const int cap = InventoryManager.MaxBagSlotsEver;
        const float spacing = 0.012f;
        // Slot width spreads the gaps evenly; with a cap of 4, for instance, slotW = (1 - 0.036) /
        // 4 = 0.241, and slot 3 starts at 3 × 0.253 = 0.759 and ends at 1.0.
        const float slotW = (1f - spacing * (cap - 1)) / cap;
        // Level shown on each slot the player hasn't unlocked yet.
        int[] unlockAtLv = new int[] { 1, 20, 40, 60 };
        for (int s = 0; s < cap; s++)
        {
            float x = s * (slotW + spacing);
            if (s < realMax)
            {
                ShopItemType type = InventoryManager.Instance.GetBagSlotType(s);
                int count = InventoryManager.Instance.GetBagSlotCount(s);
                // A slot counts as occupied only when it has a type and a positive count; only
                // those slots add to filled.
                bool occupied = (type != ShopItemType.Empty) && count > 0;
                if (occupied) filled++;
                BuildCarrySlot(x, slotW, s, type, count, occupied, locked: false, lockLevel: 0);
            }
            else
            {
                BuildCarrySlot(x, slotW, s, ShopItemType.Empty, 0, occupied: false, locked: true, lockLevel: unlockAtLv[s]);
            }
        }
        if (invRunBagCapLabel != null)
            invRunBagCapLabel.text = $"{filled} / {realMax}";
        if (invRunBagCapFill != null)
        {
            // The ratio falls back to 0 when no slots are unlocked, so it never divides by zero;
            // for example, 2 filled of 3 gives a bar width of 0.667.
            float ratio = realMax > 0 ? (float)filled / realMax : 0f;
            invRunBagCapFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(ratio), 1f);
        }
    }
    /// <summary>
    /// Builds one carry slot at anchor x with width w; the locked, occupied and empty states each
    /// get their own look, and only occupied slots get an unload button.
    /// </summary>
    void BuildCarrySlot(float x, float w, int slotIndex,
                             ShopItemType type, int count,
                             bool occupied, bool locked, int lockLevel)
    {
        GameObject slot = new GameObject($"Carry_{slotIndex}",
            typeof(RectTransform), typeof(Image));
        slot.transform.SetParent(invRunBagSlots, false);
        RectTransform rt = slot.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(x, 0f);
        rt.anchorMax = new Vector2(x + w, 1f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        Image img = slot.GetComponent<Image>();
        img.sprite = UITheme.GetRoundedRect(18);
        img.type = Image.Type.Sliced;
        // A locked slot shows its unlock level and returns early, with no outline and no button.
        if (locked)
        {
            img.color = new Color(0.788f, 0.659f, 0.416f, 0.30f);
            MakeTextClean($"CarryLock_{slotIndex}", slot.transform,
                0f, 0.1f, 1f, 0.92f,
                $"LOCKED\nLv {lockLevel}", 13, TextAnchor.MiddleCenter,
                new Color(0.494f, 0.576f, 0.706f, 0.9f));
            return;
        }
        // The slot background is the item tint at low alpha, with the sprite icon or, failing
        // that, the text abbreviation on top, plus a count badge.
        if (occupied)
        {
            (_, Color tint) = RunHUD.GetItemIcon(type);
            img.color = new Color(tint.r, tint.g, tint.b, 0.32f);
            Outline o = slot.AddComponent<Outline>();
            o.effectColor = InvBagBorder;
            o.effectDistance = new Vector2(1.5f, -1.5f);
            Sprite carryIcon = ItemIconStudio.GetShop(type);
            if (carryIcon != null)
            {
                GameObject cij = new GameObject($"CarryIcon_{slotIndex}", typeof(RectTransform), typeof(Image));
                cij.transform.SetParent(slot.transform, false);
                RectTransform cir = cij.GetComponent<RectTransform>();
                cir.anchorMin = new Vector2(0.12f, 0.10f);
                cir.anchorMax = new Vector2(0.88f, 0.92f);
                cir.offsetMin = Vector2.zero;
                cir.offsetMax = Vector2.zero;
                Image cii = cij.GetComponent<Image>();
                cii.sprite = carryIcon;
                cii.preserveAspect = true;
                cii.raycastTarget = false;
            }
            else
            {
                MakeTextClean($"CarryLbl_{slotIndex}", slot.transform,
                    0.05f, 0.18f, 0.95f, 0.9f,
                    GetItemAbbreviationForInv(type), 18, TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;
            }
            Image badge = MakeRoundedPanel($"CarryBadge_{slotIndex}", slot.transform,
                new Vector2(0.58f, 0.06f), new Vector2(0.94f, 0.3f), InvInk, 6);
            MakeTextClean($"CarryBadgeTxt_{slotIndex}", badge.transform,
                0f, 0f, 1f, 1f,
                count.ToString(), 12, TextAnchor.MiddleCenter, Color.white).fontStyle = FontStyle.Bold;
            // Copied so the unload lambda keeps this slot's index.
            int captured = slotIndex;
            GameObject xObj = new GameObject($"CarryX_{slotIndex}",
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButtonSound));
            xObj.transform.SetParent(slot.transform, false);
            RectTransform xRt = xObj.GetComponent<RectTransform>();
            xRt.anchorMin = new Vector2(0.74f, 0.72f);
            xRt.anchorMax = new Vector2(0.98f, 0.98f);
            xRt.offsetMin = Vector2.zero; xRt.offsetMax = Vector2.zero;
            Image xImg = xObj.GetComponent<Image>();
            xImg.sprite = UITheme.GetRoundedRect(8);
            xImg.type = Image.Type.Sliced;
            xImg.color = new Color(0.85f, 0.3f, 0.3f, 0.95f);
            Button xBtn = xObj.GetComponent<Button>();
            xBtn.targetGraphic = xImg;
            // The red X unloads this slot's contents through OnInvUnloadSlot, which refreshes the
            // screen when the unload succeeds.
            xBtn.onClick.AddListener(() => OnInvUnloadSlot(captured));
            MakeTextClean($"CarryXTxt_{slotIndex}", xObj.transform,
                0f, 0f, 1f, 1f,
                "×", 16, TextAnchor.MiddleCenter, Color.white).fontStyle = FontStyle.Bold;
        }
        else
        {
            // Empty but unlocked slots use an amber wash and outline with an "EMPTY" label.
            img.color = new Color(0.961f, 0.761f, 0.294f, 0.14f);
            Outline o = slot.AddComponent<Outline>();
            o.effectColor = new Color(0.878f, 0.565f, 0.165f, 0.7f);
            o.effectDistance = new Vector2(1.5f, -1.5f);
            MakeTextClean($"CarryEmpty_{slotIndex}", slot.transform,
                0f, 0f, 1f, 1f,
                "EMPTY", 12, TextAnchor.MiddleCenter,
                new Color(0.753f, 0.478f, 0.071f));
        }
    }
    /// <summary>
    /// Fills the detail panel in one of three modes: a placeholder when nothing is selected, a
    /// read-only quest view, or a shop item view with load and sell controls.
    /// </summary>
    void RefreshInvDetail()
    {
        bool questHasSel = invSelQuest != QuestSampleType.None;
        bool typeHasSel  = invSelType  != ShopItemType.Empty;
        // With no selection every optional control is hidden, so nothing left over from an earlier
        // item stays on screen.
        if (!questHasSel && !typeHasSel)
        {
            if (invDetailName != null) invDetailName.text = "Select an item";
            if (invDetailStackPill != null) invDetailStackPill.text = "";
            if (invDetailDesc != null) invDetailDesc.text = "";
            if (invDetailThumb != null) invDetailThumb.color = InvSlotFill;
            SetThumbIcon(null);
            if (invDetailEffectChip != null) invDetailEffectChip.SetActive(false);
            if (invLoadButton != null) invLoadButton.SetActive(false);
            if (invSellSection != null) invSellSection.SetActive(false);
            if (invQuestNote != null) invQuestNote.gameObject.SetActive(false);
            return;
        }
        // The quest branch is checked first; quest items can't be loaded or sold, so the load
        // button and sell section are hidden.
        if (questHasSel)
        {
            Color tint = GetQuestSampleHudColor(invSelQuest);
            if (invDetailThumb != null) invDetailThumb.color = new Color(tint.r, tint.g, tint.b, 0.7f);
            SetThumbIcon(ItemIconStudio.GetQuest(invSelQuest));
            int count = QuestSystem.Instance != null
                ? QuestSystem.Instance.GetTotalSampleCount(invSelQuest) : 0;
            if (invDetailName != null) invDetailName.text = InventoryKeys.ToQuestSampleDisplayName(invSelQuest);
            if (invDetailStackPill != null) invDetailStackPill.text = $"QUEST ITEM · OWN {count}";
            if (invDetailDesc != null) invDetailDesc.text = "Quest proof. Turn it in at the Guild's quest board.";
            if (invDetailEffectChip != null) invDetailEffectChip.SetActive(false);
            if (invLoadButton != null) invLoadButton.SetActive(false);
            if (invSellSection != null) invSellSection.SetActive(false);
            if (invQuestNote != null)
            {
                invQuestNote.gameObject.SetActive(true);
                invQuestNote.text = "Turn in at the Guild • can't be loaded or sold";
            }
            return;
        }
        // The quest note is hidden here because the view may have been switched over from a quest
        // sample.
        if (invQuestNote != null) invQuestNote.gameObject.SetActive(false);
        (_, Color t) = RunHUD.GetItemIcon(invSelType);
        if (invDetailThumb != null)
            invDetailThumb.color = new Color(t.r, t.g, t.b, 0.6f);
        SetThumbIcon(ItemIconStudio.GetShop(invSelType));
        int c = InventoryManager.Instance != null
            ? InventoryManager.Instance.GetInventoryCount(invSelType) : 0;
        if (invDetailName != null) invDetailName.text = GetItemDisplayName(invSelType);
        if (invDetailStackPill != null) invDetailStackPill.text = $"OWN {c}";
        if (invDetailDesc != null) invDetailDesc.text = GetItemDescription(invSelType);
        string fx = RunHUD.GetItemEffect(invSelType);
        if (invDetailEffectChip != null)
        {
            bool hasFx = !string.IsNullOrEmpty(fx);
            invDetailEffectChip.SetActive(hasFx);
            if (hasFx && invDetailEffectChipText != null)
                invDetailEffectChipText.text = fx;
        }
        // Bags and the two pet items change the load button's label; OnInvLoadClicked makes the
        // same split when it is pressed.
        bool isBag = InventoryManager.Instance != null && InventoryManager.Instance.IsBag(invSelType);
        bool isPetItem = (invSelType == ShopItemType.Orby || invSelType == ShopItemType.Sprout);
        if (invLoadButton != null)
        {
            invLoadButton.SetActive(true);
            if (invLoadButtonLabel != null)
                invLoadButtonLabel.text = isBag ? "EQUIP BAG" : (isPetItem ? "EQUIP AS PET" : "LOAD INTO RUN BAG");
        }
        // Bags, StatGem and items without a shop entry or with a zero price never show the sell
        // section; SellQuantityAsync checks the same conditions again.
        bool isSellable = !isBag && invSelType != ShopItemType.StatGem &&
                          GetShopItem(invSelType) != null &&
                          GetShopItem(invSelType).price > 0;
        if (invSellSection != null)
            invSellSection.SetActive(isSellable);
        if (isSellable)
        {
            // Keeps the quantity between 1 and the owned count; with nothing owned it becomes 1.
            invSellQty = Mathf.Clamp(invSellQty, 1, Mathf.Max(1, c));
            RefreshSellLabels();
        }
    }
    /// <summary>
    /// Hides the thumbnail icon image when there is no sprite, so an empty image is never drawn.
    /// </summary>
    void SetThumbIcon(Sprite s)
    {
        if (invDetailThumbIcon == null) return;
        invDetailThumbIcon.sprite = s;
        invDetailThumbIcon.enabled = (s != null);
    }
    /// <summary>
    /// Clamps invSellQty to what Storage holds and writes the quantity label and the estimated
    /// price to the sell button.
    /// </summary>
    void RefreshSellLabels()
    {
        // Sell quantity is capped by what's actually in Storage, not run-bag capacity.
        int have = InventoryManager.Instance != null
            ? InventoryManager.Instance.GetInventoryCount(invSelType) : 0;
        // The lower bound stays 1 even when have is 0, so the label then reads "1 / 1".
        invSellQty = Mathf.Clamp(invSellQty, 1, Mathf.Max(1, have));
        if (invSellQtyText != null)
            invSellQtyText.text = $"{invSellQty} / {Mathf.Max(1, have)}";
        ShopItem item = GetShopItem(invSelType);
        // The per-unit price is rounded down before multiplying; for example, a price of 25 gives
        // 15 each, so selling 3 shows 45 MC, and a price of 7 gives 4 each.
        int perUnit = (item != null) ? Mathf.FloorToInt(item.price * 0.6f) : 0;
        if (invSellButtonLabel != null)
            invSellButtonLabel.text = $"SELL {invSellQty}   {perUnit * invSellQty:N0} MC";
    }
    /// <summary>
    /// Selecting a shop item clears any quest selection and resets the sell quantity to 1 before
    /// redrawing.
    /// </summary>
    void SelectInvShop(ShopItemType type)
    {
        invSelType  = type;
        invSelQuest = QuestSampleType.None;
        invSellQty  = 1;
        RefreshStorageGrid();
        RefreshInvDetail();
    }
    /// <summary>
    /// Clears both selections so the detail panel falls back to its "Select an item" placeholder.
    /// </summary>
    void TutorialClearInvSelection()
    {
        invSelType  = ShopItemType.Empty;
        invSelQuest = QuestSampleType.None;
        RefreshStorageGrid();
        RefreshInvDetail();
    }
    /// <summary>
    /// Sets invSelType to Empty so the two kinds of selection stay exclusive; the sell quantity is
    /// left as is because the quest view hides the sell section.
    /// </summary>
    void SelectInvQuest(QuestSampleType type)
    {
        invSelQuest = type;
        invSelType  = ShopItemType.Empty;
        RefreshStorageGrid();
        RefreshInvDetail();
    }
    /// <summary>
    /// Only the chips and the grid are rebuilt; the selection and detail panel stay as they are
    /// even if the chosen item is now filtered out.
    /// </summary>
    void OnInvFilter(int idx)
    {
        invActiveFilter = idx;
        RefreshFilterChips();
        RefreshStorageGrid();
    }
    /// <summary>
    /// Handles the load button, choosing between equip bag, equip pet and loading one unit into the
    /// run bag.
    /// </summary>
    void OnInvLoadClicked()
    {
        // A quest selection leaves invSelType Empty, so the button does nothing in that case.
        if (invSelType == ShopItemType.Empty || InventoryManager.Instance == null) return;
        // Bags equip directly into their own slot; everything else loads into run bag slots.
        if (InventoryManager.Instance.IsBag(invSelType))
            InventoryManager.Instance.EquipBag(invSelType);
        else if (invSelType == ShopItemType.Orby || invSelType == ShopItemType.Sprout)
            // Pets equip immediately into the player's pet slot - no run-bag loading step.
            InventoryManager.Instance.EquipPet(invSelType);
        else
            LoadOneIntoBag(invSelType);
        // Redraws the whole screen, since the action may have changed Storage counts, bag slots
        // and capacity.
        RefreshInventoryScreen();
    }
    /// <summary>
    /// Places one unit into the run bag: first into the lowest slot already holding this type with
    /// room below the stack limit, otherwise into the lowest empty slot.
    /// </summary>
    void LoadOneIntoBag(ShopItemType type)
    {
        if (InventoryManager.Instance == null) return;
        int max = InventoryManager.Instance.GetMaxBagSlots();
        int stack = InventoryManager.Instance.GetMaxStackPerSlot();
        int target = -1;
        // For example, with slots [Potion 5, Empty, Potion 2] and a stack limit of 5, slot 0 is
        // full, so slot 2 is chosen ahead of the empty slot 1.
        for (int i = 0; i < max; i++)
        {
            if (InventoryManager.Instance.GetBagSlotType(i) == type &&
                InventoryManager.Instance.GetBagSlotCount(i) < stack)
            { target = i; break; }
        }
        if (target < 0)
        {
            for (int i = 0; i < max; i++)
            {
                if (InventoryManager.Instance.GetBagSlotType(i) == ShopItemType.Empty)
                { target = i; break; }
            }
        }
        // When no slot matched either pass, the player gets a message and nothing changes.
        if (target < 0)
        {
            ShowInventoryMessage("Run Bag full - tap the X on a bag item to make room, then LOAD IT.",
                new Color(1f, 0.62f, 0.35f));
            return;
        }
        // Always loads a single unit; the caller refreshes the screen afterwards.
        InventoryManager.Instance.EquipToBag(target, type, 1);
    }
    void OnInvUnloadSlot(int slotIndex)
    {
        if (InventoryManager.Instance == null) return;
        // The screen is redrawn only when UnequipFromBag reports success.
        if (InventoryManager.Instance.UnequipFromBag(slotIndex))
            RefreshInventoryScreen();
    }
    /// <summary>
    /// Lowers the quantity but never below 1.
    /// </summary>
    void OnInvSellMinus()
    {
        if (invSellQty > 1) { invSellQty--; RefreshSellLabels(); }
    }
    /// <summary>
    /// Raises the quantity only while it is below the Storage count, so with nothing owned it stays
    /// put.
    /// </summary>
    void OnInvSellPlus()
    {
        int have = InventoryManager.Instance != null
            ? InventoryManager.Instance.GetInventoryCount(invSelType) : 0;
        if (invSellQty < have) { invSellQty++; RefreshSellLabels(); }
    }
    /// <summary>
    /// Quick chips set the quantity to one, half (rounded down, at least 1) or all; for example, 7
    /// owned gives 1, 3 or 7.
    /// </summary>
    void OnInvSellQuickChip(int idx)
    {
        int have = InventoryManager.Instance != null
            ? InventoryManager.Instance.GetInventoryCount(invSelType) : 0;
        have = Mathf.Max(1, have);
        invSellQty = idx switch { 0 => 1, 1 => Mathf.Max(1, have / 2), _ => have };
        RefreshSellLabels();
    }
    void OnInvSellClicked()
    {
        // Starts the sale without awaiting it; the task is discarded, and the in-progress flag is
        // what blocks overlapping sales.
        _ = SellQuantityAsync(invSelType, invSellQty);
    }
    /// <summary>
    /// Sells up to qty units from Storage after validation and player confirmation, one server call
    /// per unit, then reports the total sold and MC credited.
    /// </summary>
    async Task SellQuantityAsync(ShopItemType type, int qty)
    {
        // Returns silently while another sale or purchase holds the shared flag.
        if (shopPurchaseInProgress) return;
        if (type == ShopItemType.Empty) return;
        string serverKey = InventoryKeys.ToServerKey(type);
        // Types with no server key are dropped without a message.
        if (string.IsNullOrEmpty(serverKey)) return;

        ShopItem item = GetShopItem(type);
        if (item == null || item.price <= 0 || type == ShopItemType.StatGem)
        {
            ShowInventoryMessage("This item isn't sellable.", new Color(0.9f, 0.5f, 0.5f));
            return;
        }
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            ShowInventoryMessage("Connect wallet to sell items.", new Color(0.9f, 0.7f, 0.3f));
            return;
        }

        // Sell from Storage only - loaded items belong to the run bag, not the shop.
        int have = InventoryManager.Instance?.GetInventoryCount(type) ?? 0;
        // When Storage is empty, GetTotalOwned tells apart units loaded in the run bag from owning
        // none at all.
        if (have <= 0)
        {
            int loaded = InventoryManager.Instance?.GetTotalOwned(type) ?? 0;
            ShowInventoryMessage(
                loaded > 0 ? "Those are loaded in your run bag. Unload them to sell." : "Nothing to sell.",
                new Color(0.9f, 0.7f, 0.3f));
            return;
        }
        // The requested quantity is clamped to the Storage count at this moment, and also to at
        // least 1.
        qty = Mathf.Clamp(qty, 1, have);
        // The shop buys back at 60% of the buy price, so selling never profits.
        int refund = Mathf.FloorToInt(item.price * 0.6f) * qty;

        // The confirmation shows the estimate from the 60% rule; the amount actually credited
        // comes from the server replies.
        string body = $"Sell <b>{qty}× {item.name}</b>?\n\n"
                    + (refund > 0 ? $"You'll get about <b>{refund:N0} MC</b> back." : "");
        // Declining the dialog ends the sale before the in-progress flag is set.
        bool ok = await ConfirmInvAsync("CONFIRM SELL", body, $"SELL {qty}", InvGold);
        if (!ok) return;

        // Set only after confirmation and always cleared in finally, so a failed call can't leave
        // selling blocked.
        shopPurchaseInProgress = true;
        try
        {
            // One server sale per unit; stop as soon as Storage runs out or the server refuses.
            int sold = 0;
            long mcGained = 0;
            for (int i = 0; i < qty; i++)
            {
                // Storage is read again before each unit, so the loop ends early if the count
                // drops during the awaits.
                if ((InventoryManager.Instance?.GetInventoryCount(type) ?? 0) < 1) break;
                var result = await SellOneServerAsync(type, serverKey);
                // A null result is treated as the server being unreachable, and the loop stops.
                if (result == null)
                {
                    ShowInventoryMessage("Server unavailable - try again.", new Color(0.9f, 0.5f, 0.5f));
                    break;
                }
                // A refusal shows the text for its reason code and stops further units; units
                // already sold stay sold.
                if (!result.ok)
                {
                    ShowInventoryMessage(SellFailMessage(result.reason_code), new Color(0.9f, 0.5f, 0.5f));
                    break;
                }
                sold++;
                // Totals the server-reported credit, so the final message shows what was actually
                // paid, not the estimate.
                mcGained += result.mc_credited;
                // Redrawing after each unit keeps the counts on screen in step while the loop is
                // still running.
                RefreshInventoryScreen();
            }
            if (sold > 0)
            {
                // The MC part of the message is left out when the server credited nothing.
                string mcBit = mcGained > 0 ? $"  •  {mcGained:N0} MC" : "";
                ShowInventoryMessage($"Sold {sold}× {item.name}{mcBit}", new Color(0.4f, 1f, 0.5f));
            }
            // The final redraw also runs when the first unit failed, so the screen always ends
            // with current data.
            RefreshInventoryScreen();
        }
        finally
        {
            shopPurchaseInProgress = false;
        }
    }
}
