/*
 * Builds and drives the main menu's character screen: a three-tab header over stats, inventory and
 * unlocks pages, stat rows with bars and +/- buttons, slot grids for attack, perk and item slots,
 * a timed toast message, and an offscreen 3D preview rendered into a texture. BuildCharacterTabs
 * moves the panel's existing children into the stats page, creates the other pages and tabs, then
 * selects Stats through SwitchCharacterTab, which sets page visibility and tab colours together.
 * Slot grids are rebuilt from PlayerStats through per-kind callbacks, destroying earlier cells by
 * name prefix. The preview is set up in a fixed order (texture, model, camera, framing, lights)
 * because framing reads the model's renderer bounds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

public partial class MainMenuUI
{
    /// <summary>
    /// Runs after characterPanel already holds its stats widgets, since everything under it except
    /// CharBgRoot ends up inside the stats page. The view containers are created before the tabs,
    /// so the tabs are later siblings and draw above every page.
    /// </summary>
    void BuildCharacterTabs()
    {
        // Stats page root — existing panel children are reparented into it.
        statsViewContainer = new GameObject("StatsView");
        statsViewContainer.transform.SetParent(characterPanel.transform, false);
        RectTransform svRt = statsViewContainer.AddComponent<RectTransform>();
        svRt.anchorMin = Vector2.zero; svRt.anchorMax = Vector2.one;
        svRt.offsetMin = Vector2.zero; svRt.offsetMax = Vector2.zero;
        // Children are collected first and moved afterwards; reparenting inside the index loop
        // would shrink childCount and shift indices, so some children would be skipped.
        var reparentList = new List<Transform>();
        for (int i = 0; i < characterPanel.transform.childCount; i++)
        {
            var child = characterPanel.transform.GetChild(i);
            // StatsView is already a child and must not be moved into itself; CharBgRoot stays
            // directly under the panel, outside StatsView, so it is not hidden when another page
            // is active.
            if (child.gameObject == statsViewContainer || child.name == "CharBgRoot") continue;
            reparentList.Add(child);
        }
        foreach (var t in reparentList) { t.SetParent(statsViewContainer.transform, false); }

        // Inventory and Unlocks pages fill the panel exactly like StatsView but start hidden, so
        // only Stats is visible until a tab switch.
        inventoryViewContainer = new GameObject("InventoryView");
        inventoryViewContainer.transform.SetParent(characterPanel.transform, false);
        RectTransform ivRt = inventoryViewContainer.AddComponent<RectTransform>();
        ivRt.anchorMin = Vector2.zero; ivRt.anchorMax = Vector2.one;
        ivRt.offsetMin = Vector2.zero; ivRt.offsetMax = Vector2.zero;
        inventoryViewContainer.SetActive(false);

        // Unlocks page
        unlocksViewContainer = new GameObject("UnlocksView");
        unlocksViewContainer.transform.SetParent(characterPanel.transform, false);
        RectTransform uvRt = unlocksViewContainer.AddComponent<RectTransform>();
        uvRt.anchorMin = Vector2.zero; uvRt.anchorMax = Vector2.one;
        uvRt.offsetMin = Vector2.zero; uvRt.offsetMax = Vector2.zero;
        unlocksViewContainer.SetActive(false);

        // Stats tab
        GameObject statsTabGo = new GameObject("StatsTab");
        statsTabGo.transform.SetParent(characterPanel.transform, false);
        RectTransform statsTabRect = statsTabGo.AddComponent<RectTransform>();
        // Tabs share the top strip of the panel (y 0.93 to 0.99) with 0.02 gaps: Stats 0.14 to
        // 0.32, Inventory 0.34 to 0.54, Unlocks 0.56 to 0.74.
        statsTabRect.anchorMin = new Vector2(0.14f, 0.93f);
        statsTabRect.anchorMax = new Vector2(0.32f, 0.99f);
        statsTabRect.offsetMin = Vector2.zero; statsTabRect.offsetMax = Vector2.zero;
        statsTabBg = statsTabGo.AddComponent<Image>();
        // These initial colours (violet background, white label) match what SwitchCharacterTab
        // applies to the selected Stats tab; the other two tabs start in the glass and subtext
        // inactive look.
        statsTabBg.sprite = UITheme.GetRoundedRect(14); statsTabBg.type = Image.Type.Sliced; statsTabBg.color = InvViolet;
        Button statsTabBtn = statsTabGo.AddComponent<Button>();
        // Transition None stops the Button from tinting its Image on hover or press, so the colour
        // set by SwitchCharacterTab stays as set.
        statsTabBtn.targetGraphic = statsTabBg; statsTabBtn.transition = Selectable.Transition.None;
        statsTabBtn.onClick.AddListener(() => SwitchCharacterTab((int)CharacterTabPage.Stats));
        statsTabGo.AddComponent<UIButtonSound>();
        statsTabText = MakeText("StatsTabLabel", statsTabGo.transform, Vector2.zero, Vector2.one, "STATS", 18, TextAnchor.MiddleCenter, Color.white);
        statsTabText.fontStyle = FontStyle.Bold;

        // Inventory tab
        GameObject invTabGo = new GameObject("InventoryTab");
        invTabGo.transform.SetParent(characterPanel.transform, false);
        RectTransform invTabRect = invTabGo.AddComponent<RectTransform>();
        invTabRect.anchorMin = new Vector2(0.34f, 0.93f);
        invTabRect.anchorMax = new Vector2(0.54f, 0.99f);
        invTabRect.offsetMin = Vector2.zero; invTabRect.offsetMax = Vector2.zero;
        inventoryTabBg = invTabGo.AddComponent<Image>();
        inventoryTabBg.sprite = UITheme.GetRoundedRect(14); inventoryTabBg.type = Image.Type.Sliced; inventoryTabBg.color = InvGlass;
        Button invTabBtn = invTabGo.AddComponent<Button>();
        invTabBtn.targetGraphic = inventoryTabBg; invTabBtn.transition = Selectable.Transition.None;
        // Unlike the other two tabs, this one calls Navigate with the Inventory screen instead of
        // SwitchCharacterTab.
        invTabBtn.onClick.AddListener(() => Navigate(MenuScreen.Inventory));
        invTabGo.AddComponent<UIButtonSound>();
        inventoryTabText = MakeText("InvTabLabel", invTabGo.transform, Vector2.zero, Vector2.one, "INVENTORY", 18, TextAnchor.MiddleCenter, InvSubText);
        inventoryTabText.fontStyle = FontStyle.Bold;

        // Unlocks tab
        GameObject unlocksTabGo = new GameObject("UnlocksTab");
        unlocksTabGo.transform.SetParent(characterPanel.transform, false);
        RectTransform unlocksTabRect = unlocksTabGo.AddComponent<RectTransform>();
        unlocksTabRect.anchorMin = new Vector2(0.56f, 0.93f);
        unlocksTabRect.anchorMax = new Vector2(0.74f, 0.99f);
        unlocksTabRect.offsetMin = Vector2.zero; unlocksTabRect.offsetMax = Vector2.zero;
        unlocksTabBg = unlocksTabGo.AddComponent<Image>();
        unlocksTabBg.sprite = UITheme.GetRoundedRect(14); unlocksTabBg.type = Image.Type.Sliced; unlocksTabBg.color = InvGlass;
        Button unlocksTabBtn = unlocksTabGo.AddComponent<Button>();
        unlocksTabBtn.targetGraphic = unlocksTabBg; unlocksTabBtn.transition = Selectable.Transition.None;
        unlocksTabBtn.onClick.AddListener(() => SwitchCharacterTab((int)CharacterTabPage.Unlocks));
        unlocksTabGo.AddComponent<UIButtonSound>();
        unlocksTabText = MakeText("UnlocksTabLabel", unlocksTabGo.transform, Vector2.zero, Vector2.one, "UNLOCKS", 18, TextAnchor.MiddleCenter, InvSubText);
        unlocksTabText.fontStyle = FontStyle.Bold;

        // Populates the unlocks page before the default Stats selection; any later switch to
        // Unlocks calls RefreshUnlocksView on it.
        BuildUnlocksView();
        // Default
        SwitchCharacterTab((int)CharacterTabPage.Stats);
    }

    /// <summary>
    /// Takes a CharacterTabPage value cast to int. Every container and tab graphic is null-checked,
    /// so it can run before BuildCharacterTabs has created them; a value matching no page hides all
    /// three containers and paints all tabs inactive.
    /// </summary>
    void SwitchCharacterTab(int tab)
    {
        characterActiveTab = tab;
        // inventoryTabActive is kept in step with characterActiveTab, true only while the
        // Inventory page is current.
        inventoryTabActive = (tab == (int)CharacterTabPage.Inventory);
        if (statsViewContainer != null) { statsViewContainer.SetActive(tab == (int)CharacterTabPage.Stats); }
        if (inventoryViewContainer != null) { inventoryViewContainer.SetActive(tab == (int)CharacterTabPage.Inventory); }
        if (unlocksViewContainer != null) { unlocksViewContainer.SetActive(tab == (int)CharacterTabPage.Unlocks); }
        // Tab highlight
        Color active = InvViolet, inactive = InvGlass;
        Color activeT = Color.white, inactiveT = InvSubText;
        // When tab matches a page, exactly that tab gets the violet background and white label
        // while the others get glass and subtext.
        if (statsTabBg != null) statsTabBg.color = (tab == (int)CharacterTabPage.Stats) ? active : inactive;
        if (inventoryTabBg != null) inventoryTabBg.color = (tab == (int)CharacterTabPage.Inventory) ? active : inactive;
        if (unlocksTabBg != null) unlocksTabBg.color = (tab == (int)CharacterTabPage.Unlocks) ? active : inactive;
        if (statsTabText != null) statsTabText.color = (tab == (int)CharacterTabPage.Stats) ? activeT : inactiveT;
        if (inventoryTabText != null) inventoryTabText.color = (tab == (int)CharacterTabPage.Inventory) ? activeT : inactiveT;
        if (unlocksTabText != null) unlocksTabText.color = (tab == (int)CharacterTabPage.Unlocks) ? activeT : inactiveT;
        // Unlocks content is refreshed each time that page is shown, so it reflects current state
        // rather than the state at build time.
        if (tab == (int)CharacterTabPage.Unlocks) RefreshUnlocksView();
    }

    /// <summary>
    /// Boolean form: true selects Inventory, false selects Stats; Unlocks is reachable only through
    /// the int overload.
    /// </summary>
    void SwitchCharacterTab(bool showInventory) => SwitchCharacterTab(showInventory ? (int)CharacterTabPage.Inventory : (int)CharacterTabPage.Stats);



    // ═══════════════════════════════════════════════
    // INVENTORY HELPERS
    // ═══════════════════════════════════════════════

    string GetItemDisplayName(ShopItemType type)
    {
        // Maps each item type to its UI name; a type without a case falls back to its enum
        // identifier from ToString.
        switch (type)
        {
            case ShopItemType.HealthPotion: return "Health Potion";
            case ShopItemType.HiPotion: return "Hi-Potion";
            case ShopItemType.SuperPotion: return "Super Potion";
            case ShopItemType.ManasMagnet: return "Mana's Magnet";
            case ShopItemType.PureWater: return "Pure Water";
            case ShopItemType.Pickaxe: return "Pickaxe";
            case ShopItemType.Orby: return "Orby";
            case ShopItemType.Sprout: return "Sprout";
            case ShopItemType.StarterBag: return "Starter Bag (1 slot)";
            case ShopItemType.BagTier2: return "Bag Tier II (2 slots)";
            case ShopItemType.BagTier3: return "Bag Tier III (3 slots)";
            case ShopItemType.BagTier4: return "Bag Tier IV (4 slots)";
            default: return type.ToString();
        }
    }

    string GetItemAbbreviationForInv(ShopItemType type)
    {
        // Short codes for compact inventory cells; Orby, Sprout and any other type without a case
        // all map to "?".
        switch (type)
        {
            case ShopItemType.HealthPotion: return "P";
            case ShopItemType.HiPotion: return "P+";
            case ShopItemType.SuperPotion: return "P++";
            case ShopItemType.ManasMagnet: return "M";
            case ShopItemType.PureWater: return "W";
            case ShopItemType.Pickaxe: return "PK";
            case ShopItemType.StarterBag: return "BAG";
            case ShopItemType.BagTier2: return "BAG2";
            case ShopItemType.BagTier3: return "BAG3";
            case ShopItemType.BagTier4: return "BAG4";
            default: return "?";
        }
    }

    /// <summary>
    /// Returns a fixed opaque colour per quest sample type; unlisted types get neutral grey (0.7,
    /// 0.7, 0.7).
    /// </summary>
    static Color GetQuestSampleHudColor(QuestSampleType type)
    {
        switch (type)
        {
            case QuestSampleType.SlimeSample: return new Color(0.30f, 0.85f, 0.40f);
            case QuestSampleType.SplitterSample: return new Color(0.65f, 0.40f, 0.85f);
            case QuestSampleType.SporekinSample: return new Color(0.85f, 0.55f, 0.30f);
            case QuestSampleType.BossSlimeSample: return new Color(0.95f, 0.85f, 0.30f);
            case QuestSampleType.DragonScale: return new Color(0.95f, 0.40f, 0.30f);
            default: return new Color(0.7f, 0.7f, 0.7f);
        }
    }

    /// <summary>
    /// Creates the toast card lazily and only once; later calls return at the first check.
    /// </summary>
    void EnsureMenuToast()
    {
        if (menuToastRoot != null) return;
        // The toast attaches to hubPanel's parent; when hubPanel is null or has no parent nothing
        // is created and menuToastRoot stays null, so a later call tries again.
        Transform parent = hubPanel != null ? hubPanel.transform.parent : null;
        if (parent == null) return;
        // The card spans x 0.28 to 0.72 and y 0.86 to 0.93 of that parent, a strip near the top.
        Image card = MakeRoundedPanel("MenuToast", parent, new Vector2(0.28f, 0.86f), new Vector2(0.72f, 0.93f), new Color(0.10f, 0.12f, 0.18f, 0.94f), 18);
        // Neither the card nor its text take raycasts, so the toast does not block clicks on the
        // menu beneath it.
        card.raycastTarget = false;
        menuToastRoot = card.gameObject;
        menuToastText = MakeTextClean("MenuToastText", card.transform, 0.04f, 0f, 0.96f, 1f, "", 20, TextAnchor.MiddleCenter, Color.white);
        menuToastText.fontStyle = FontStyle.Bold; menuToastText.raycastTarget = false;
        // Starts hidden; MenuToastCoroutine shows it for each message.
        menuToastRoot.SetActive(false);
    }

    /// <summary>
    /// Shows msg in the given colour for 1.6 s; if the toast could not be built, it returns without
    /// showing anything.
    /// </summary>
    void ShowInventoryMessage(string msg, Color color)
    {
        EnsureMenuToast();
        if (menuToastText == null) return;
        // Stopping the running coroutine first lets a new message replace the old one and get its
        // full 1.6 s; otherwise the earlier coroutine would hide the new message when its own
        // timer ran out.
        if (invMessageCoroutine != null) StopCoroutine(invMessageCoroutine);
        invMessageCoroutine = StartCoroutine(MenuToastCoroutine(msg, color));
    }

    IEnumerator MenuToastCoroutine(string msg, Color color)
    {
        // Raise to render above any other full-screen overlay panels
        menuToastRoot.transform.SetAsLastSibling();
        menuToastRoot.SetActive(true);
        menuToastText.text = msg;
        menuToastText.color = color;
        // A realtime wait ignores Time.timeScale, so the toast still hides while the game is
        // paused at timeScale 0.
        yield return new WaitForSecondsRealtime(1.6f);
        menuToastRoot.SetActive(false);
        // Cleared at the end so the field is non-null only while a toast is on screen.
        invMessageCoroutine = null;
    }




    // ═══════════════════════════════════════════════
    // CHARACTER PANEL — stat rows & slot grids
    // ═══════════════════════════════════════════════

    void BuildCharStatRow(int index, Transform parent, string name, float y, float h)
    {
        // index selects the row in statBarColors and in every charStat* array, so each of them
        // needs at least index + 1 entries.
        Color accent = statBarColors[index];
        // Row layout inside rx0 0.010 to rx1 0.280: name 0.010 to 0.070, bar 0.075 to 0.140, value
        // 0.150 to 0.200, plus 0.205 to 0.240, minus 0.245 to 0.280.
        float rx0 = 0.010f, rx1 = 0.280f;
        // Stat name (dark ink, left-aligned)
        charStatNameTexts[index] = MakeTextClean("CStat_" + name, parent,
            rx0, y, rx0 + 0.060f, y + h, name, 18, TextAnchor.MiddleLeft, InvInk);
        charStatNameTexts[index].fontStyle = FontStyle.Bold;
        // Bar track + fill
        GameObject barBgGo = new GameObject("CBarBg_" + name);
        barBgGo.transform.SetParent(parent, false);
        RectTransform brt = barBgGo.AddComponent<RectTransform>();
        // The track is inset 0.018 above and below the row, so the bar is thinner than the text
        // and buttons beside it.
        brt.anchorMin = new Vector2(rx0 + 0.065f, y + 0.018f);
        brt.anchorMax = new Vector2(rx1 - 0.140f, y + h - 0.018f);
        brt.offsetMin = Vector2.zero; brt.offsetMax = Vector2.zero;
        charStatBarBgs[index] = barBgGo.AddComponent<Image>();
        charStatBarBgs[index].color = CharBarTrack;
        GameObject barFillGo = new GameObject("CBarFill_" + name);
        barFillGo.transform.SetParent(barBgGo.transform, false);
        RectTransform bfrt = barFillGo.AddComponent<RectTransform>();
        // anchorMax.x of 0 collapses the fill to the track's left edge; with zero offsets its
        // visible width equals anchorMax.x as a fraction of the track.
        bfrt.anchorMin = Vector2.zero; bfrt.anchorMax = new Vector2(0, 1);
        bfrt.offsetMin = Vector2.zero; bfrt.offsetMax = Vector2.zero;
        charStatBarFills[index] = barFillGo.AddComponent<Image>();
        charStatBarFills[index].color = new Color(accent.r, accent.g, accent.b, 1f);
        GameObject pendFillGo = new GameObject("CPendFill_" + name);
        // The pending fill is created after the main fill, so it draws over it inside the same
        // track; its colour is the accent blended 55% toward white.
        pendFillGo.transform.SetParent(barBgGo.transform, false);
        RectTransform pfrt = pendFillGo.AddComponent<RectTransform>();
        pfrt.anchorMin = Vector2.zero; pfrt.anchorMax = new Vector2(0, 1);
        pfrt.offsetMin = Vector2.zero; pfrt.offsetMax = Vector2.zero;
        charStatPendingFills[index] = pendFillGo.AddComponent<Image>();
        charStatPendingFills[index].color = Color.Lerp(accent, Color.white, 0.55f);
        // Value (dark ink)
        charStatLevelTexts[index] = MakeTextClean("CLvl_" + name, parent,
            rx1 - 0.130f, y, rx1 - 0.080f, y + h, "0", 18, TextAnchor.MiddleCenter, InvInk);
        charStatLevelTexts[index].fontStyle = FontStyle.Bold;
        // +/- buttons: soft green + / red -
        int idx = index;
        GameObject plusGo = MakeButton("CPlus_" + name, parent, rx1 - 0.075f, y + 0.005f, rx1 - 0.040f, y + h - 0.005f, "+", InvGreen, () => OnStatPlusClicked(idx), 16);
        charStatPlusButtons[index] = plusGo.GetComponent<Button>();
        // Only the first row's plus button is registered as the CharStatPlus tutorial anchor.
        if (index == 0) TutorialAnchors.Register("CharStatPlus", plusGo.GetComponent<RectTransform>());
        GameObject minusGo = MakeButton("CMinus_" + name, parent, rx1 - 0.035f, y + 0.005f, rx1, y + h - 0.005f, "-", new Color(0.95f, 0.45f, 0.45f), () => OnStatMinusClicked(idx), 16);
        charStatMinusButtons[index] = minusGo.GetComponent<Button>();
    }

    /// <summary>
    /// Lays out count cells for one slot kind inside parent: unlocked cells packed left in index
    /// order, then locked cells in a tight overlapping run. The three callbacks are queried per
    /// index, and isUnlocked is called repeatedly for each one.
    /// </summary>
    void BuildSlotGrid(Transform parent, string prefix, float startX, float startY, int count, System.Func<int, bool> isUnlocked, System.Func<int, string> getLabel, System.Func<int, Color> getColor)
    {
        // Clean existing dynamic slot children (if any)
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform c = parent.GetChild(i);
            // Walks children backwards and destroys only names starting with the prefix, e.g.
            // "AtkSlot_", so other grids under the same parent survive; labels go with their slot
            // as its children. Destroy takes effect at frame end, so old and new cells coexist
            // until then.
            if (c != null && c.name != null && c.name.StartsWith(prefix + "Slot_")) Destroy(c.gameObject);
        }
        // Locked slots are narrower so more slots fit in the limited panel width.
        const float cellW = 0.060f;   // unlocked slot width
        const float cellH = 0.070f;   // unlocked slot height
        const float lockedW = 0.038f; // locked slot width (narrower than unlocked)
        const float lockedH = 0.062f; // locked slot height (shorter than unlocked)
        const float gapW = 0.008f;    // gap after each unlocked slot
        // A negative gap makes each locked cell start 0.0152 after the previous one (0.038 -
        // 0.0228), so neighbours overlap by 60% of their width.
        float lockedGapW = -lockedW * 0.6f; // locked slots overlap so they stay within the grid width
        // Count unlocked first; they are packed left, then the '×' cells follow in
        // a trailing run (in index order).
        int unlockedCount = 0;
        for (int i = 0; i < count; i++) { if (isUnlocked(i)) unlockedCount++; }
        int lockedRun = 0; // how many '×' cells we've placed so far (drives its x origin)
        for (int i = 0; i < count; i++)
        {
            bool unlocked = isUnlocked(i);
            float sw = unlocked ? cellW : lockedW;
            float sh = unlocked ? cellH : lockedH;
            float cx, cy;
            if (unlocked)
            {
                int slotPos = 0;
                // slotPos counts unlocked cells before i, so unlocked cells close up over any
                // locked ones between them; with the index < max checks used here it equals i.
                for (int j = 0; j < i; j++) { if (isUnlocked(j)) slotPos++; }
                cx = startX + slotPos * (cellW + gapW);
                // cellH - sh is 0 for unlocked and 0.008 for locked cells, so both kinds share a
                // top edge at startY + 0.070 while locked cells end higher.
                cy = startY + (cellH - sh);
            }
            else
            {
                // x starts right after the unlocked cluster; a small left gap
                // keeps the first '×' clear of the last unlocked slot.
                cx = startX + unlockedCount * (cellW + gapW) + 0.010f + lockedRun * (lockedW + lockedGapW);
                cy = startY + (cellH - sh);
                // Attack grid with 3 unlocked: unlocked cells start at x 0.69, 0.758 and 0.826;
                // the first locked one at 0.69 + 3 × 0.068 + 0.010 = 0.904, then 0.9192, 0.9344
                // and 0.9496.
                lockedRun++;
            }
            // Keeps a cell inside the right edge: in that example the fifth locked cell would span
            // 0.9648 to 1.0028, so it and every later one is pinned to 1 - 0.038 - 0.01 = 0.952,
            // stacked on one spot.
            if (cx + sw > 1.0f) cx = 1.0f - sw - 0.01f;
            GameObject go = new GameObject($"{prefix}Slot_{i}");
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(cx, cy);
            rt.anchorMax = new Vector2(cx + sw, cy + sh);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            Image bg = go.AddComponent<Image>();
            bg.sprite = UITheme.GetRoundedRect(10); bg.type = Image.Type.Sliced;
            Color c = getColor(i);
            if (unlocked)
            {
                // Unlocked cell: light tint of the slot colour with a matching outline.
                bg.color = Color.Lerp(c, Color.white, 0.72f);
                // The outline is offset (1, -1), drawing an edge to the lower right in the slot
                // colour at 90% alpha.
                var outline = go.AddComponent<Outline>(); outline.effectColor = new Color(c.r, c.g, c.b, 0.9f); outline.effectDistance = new Vector2(1, -1);
            }
            else bg.color = new Color(0.86f, 0.88f, 0.93f, 0.95f);
            // Locked cells use a smaller base font (10 vs 13) and muted ink to suit their
            // narrower, overlapping cells.
            MakeText($"{prefix}Label_{i}", go.transform, Vector2.zero, Vector2.one, getLabel(i), unlocked ? 13 : 10, TextAnchor.MiddleCenter, unlocked ? InvInk : InvMuted);
        }
    }


    // Scale a base font size by the mobile font factor.
    static int ScaledFont(int baseSize)
    {
        // Rounds the scaled size and never goes below 1, so a tiny factor or base size still
        // yields a valid Text size; with a factor of 1.2, 18 becomes 22 (21.6 rounded).
        return Mathf.Max(1, Mathf.RoundToInt(baseSize * MOBILE_FONT_SCALE));
    }

    /// <summary>
    /// Creates a Text stretched between the given anchors with zero offsets, so it fills exactly
    /// that fraction of parent; fontSize is a base size passed through ScaledFont.
    /// </summary>
    Text MakeText(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
        string text, int fontSize, TextAnchor align, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        Text t = go.AddComponent<Text>();
        t.font = uiFont; t.fontSize = ScaledFont(fontSize); t.text = text;
        t.color = color; t.alignment = align;
        return t;
    }




    // ================================================================
    // SLOT GRIDS + STATS-MENU HOOKS
    // ================================================================

    void RebuildSlotGrids()
    {
        if (characterPanel == null) return;
        // Grids go into StatsView when it exists so they hide with the stats page, else directly
        // into the panel. They start at x 0.69 with rows at y 0.72, 0.42 and 0.12; item cells
        // always report unlocked, so all four use full size.
        Transform slotParent = statsViewContainer != null ? statsViewContainer.transform : characterPanel.transform;
        // ATTACK: 10 slots - first 3 by default, the rest unlock via level gate
        BuildSlotGrid(slotParent, "Atk", 0.69f, 0.72f, 10,
            idx => GetAttackSlotUnlocked(idx),
            idx => GetAttackSlotLabel(idx),
            idx => GetAttackSlotColor(idx));
        // PERK: 10 slots - first 2 unlocked by default, the rest via level gate
        BuildSlotGrid(slotParent, "Perk", 0.69f, 0.42f, 10,
            idx => GetPerkSlotUnlocked(idx),
            idx => GetPerkSlotLabel(idx),
            idx => GetPerkSlotColor(idx));
        // ITEM: 4 slots
        BuildSlotGrid(slotParent, "Item", 0.69f, 0.12f, 4,
            idx => true,
            idx => GetItemSlotLabel(idx),
            idx => GetItemSlotColor(idx));
    }

    void OnAttackSlotUnlocked(int newSlotCount)
    {
        // Rebuilds only while the character panel is active; when hidden, the grids keep their old
        // cells until the next RebuildSlotGrids call.
        if (characterPanel != null && characterPanel.activeSelf) RebuildSlotGrids();
    }

    bool GetAttackSlotUnlocked(int index)
    {
        // Without a PlayerStats instance the first 3 attack slots count as unlocked; the index <
        // max test makes unlocked slots always a leading run.
        int max = PlayerStats.Instance != null ? PlayerStats.Instance.GetMaxAttackSlots() : 3;
        return index < max;
    }
    string GetAttackSlotLabel(int index)
    {
        // Unlocked index 0 reads MAIN and others SLOT n, one-based; locked labels show a cross
        // over Lv (index - 2) × 10, so index 3 shows Lv10 and index 9 shows Lv70.
        if (GetAttackSlotUnlocked(index)) return index == 0 ? "MAIN" : $"SLOT {index + 1}";
        int lvl = (index - 2) * 10;
        return $"\u00D7\nLv{lvl}";
    }
    Color GetAttackSlotColor(int index)
    {
        // The main slot gets a lighter cyan than other unlocked slots; every locked slot shares
        // one dark red.
        if (GetAttackSlotUnlocked(index)) return index == 0 ? new Color(0.45f, 0.95f, 1f) : new Color(0.3f, 0.8f, 1f);
        return new Color(0.3f, 0.1f, 0.1f);
    }
    bool GetPerkSlotUnlocked(int index)
    {
        // Without a PlayerStats instance the first 2 perk slots count as unlocked.
        int max = PlayerStats.Instance != null ? PlayerStats.Instance.GetMaxPerkSlots() : 2;
        return index < max;
    }
    string GetPerkSlotLabel(int index)
    {
        if (GetPerkSlotUnlocked(index)) return "-";
        // Perk levels step by 10 from 15 at index 2: index 3 shows Lv25 and index 9 shows Lv85.
        int lvl = index == 2 ? 15 : (15 + (index - 2) * 10);
        return $"\u00D7\nLv{lvl}";
    }
    Color GetPerkSlotColor(int index)
    {
        if (GetPerkSlotUnlocked(index)) return new Color(0.6f, 0.3f, 0.8f);
        return new Color(0.3f, 0.1f, 0.1f);
    }
    string GetItemSlotLabel(int index)
    {
        // Only item slot 0 reads EMPTY; slots 1 to 3 show a cross over Soon, and GetItemSlotColor
        // follows the same split.
        if (index == 0) return "EMPTY";
        return "\u00D7\nSoon";
    }
    Color GetItemSlotColor(int index)
    {
        if (index == 0) return new Color(0.4f, 0.6f, 0.3f);
        return new Color(0.3f, 0.1f, 0.1f);
    }

    int GetCharStatTotal(PlayerStats ps, int i)
    {
        // Index order 0 to 7 is STR, VIT, SPD, DEX, INT, DEF, EVA, FAVOR; any other index returns
        // 0, and a null ps throws.
        switch (i)
        {
            case 0: return ps.TotalSTR;
            case 1: return ps.TotalVIT;
            case 2: return ps.TotalSPD;
            case 3: return ps.TotalDEX;
            case 4: return ps.TotalINT;
            case 5: return ps.TotalDEF;
            case 6: return ps.TotalEVA;
            case 7: return ps.TotalFAVOR;
            default: return 0;
        }
    }




    void SetupCharacterPreview() {
        // Create RenderTexture
        charPreviewRT = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
        // A 512 × 512 ARGB32 target with a 24-bit depth buffer, so the preview camera can
        // depth-test the model.
        charPreviewRT.Create();
        // Assign to RawImage
        if (charModelDisplay != null)
            charModelDisplay.texture = charPreviewRT;

        // Create preview root (off-map, safe distance from game world)
        previewRoot = new GameObject("CharPreviewRoot");
        previewRoot.transform.position = new Vector3(0f, -500f, 0f); // far below ground

        // Create the isolated display copy first so the camera can frame its actual bounds.
        CreatePreviewModel();

        // Create preview camera as child of root
        GameObject camGo = new GameObject("PreviewCamera");
        camGo.transform.SetParent(previewRoot.transform, false);
        previewCamera = camGo.AddComponent<Camera>();
        // Output goes only to charPreviewRT, not to the screen.
        previewCamera.targetTexture = charPreviewRT;
        previewCamera.clearFlags = CameraClearFlags.SolidColor;
        previewCamera.backgroundColor = CharPreviewStageColor;
        previewCamera.cullingMask = ~0; // everything
        previewCamera.nearClipPlane = 0.1f;
        previewCamera.farClipPlane = 20f;
        previewCamera.depth = -10; // render before other cameras
        previewCamera.enabled = false; // we trigger Render() manually
        previewCamera.aspect = 1f; // square RenderTexture
        // URP: add camera data and disable post-processing
        UniversalAdditionalCameraData uacd = camGo.GetComponent<UniversalAdditionalCameraData>();
        // URP camera data is added if absent; as a Base camera with post-processing and shadows
        // off, it draws the preview plainly into the texture.
        if (uacd == null) uacd = camGo.AddComponent<UniversalAdditionalCameraData>();
        uacd.renderType = CameraRenderType.Base;
        uacd.renderPostProcessing = false;
        uacd.renderShadows = false;
        // Camera position/rotation are set in FramePreviewCamera() (bounds-aware,
        // world-to-root transform) — do NOT reset localPosition to zero here.
        camGo.transform.localRotation = Quaternion.identity;

        // Frame the camera from the actual cloned stage bounds rather than a static transform guess.
        FramePreviewCamera();

        // Create light for preview
        GameObject lightGo = new GameObject("PreviewLight");
        lightGo.transform.SetParent(previewRoot.transform, false);
        // For directional lights only rotation sets the lighting direction: a warm key light at
        // 1.2 and a cool fill at 0.5 from roughly the opposite side.
        lightGo.transform.localPosition = new Vector3(2f, 4f, -3f);
        lightGo.transform.localRotation = Quaternion.Euler(40f, -30f, 0f);
        Light l = lightGo.AddComponent<Light>();
        l.type = LightType.Directional;
        l.color = new Color(1f, 0.95f, 0.9f);
        l.intensity = 1.2f;

        // Add a fill light from the other side
        GameObject fillGo = new GameObject("PreviewFillLight");
        fillGo.transform.SetParent(previewRoot.transform, false);
        fillGo.transform.localPosition = new Vector3(-2f, 2f, -2f);
        fillGo.transform.localRotation = Quaternion.Euler(20f, 150f, 0f);
        Light f = fillGo.AddComponent<Light>();
        f.type = LightType.Directional;
        f.color = new Color(0.6f, 0.7f, 1f);
        f.intensity = 0.5f;
    }

    /// <summary>
    /// Aims the preview camera at the combined renderer bounds of previewModel; it only moves the
    /// camera and sets its FOV, and the disabled camera draws nothing until rendered explicitly.
    /// </summary>
    void FramePreviewCamera()
    {
        if (previewCamera == null)
            return;

        Renderer[] renderers = previewModel != null
            ? previewModel.GetComponentsInChildren<Renderer>()
            : new Renderer[0];

        // With no model or no renderers, uses the configured offset and rotation from the root
        // origin, and 30° whenever previewCamFOV is not positive.
        if (renderers.Length == 0)
        {
            previewCamera.transform.localPosition = previewCamOffset;
            previewCamera.transform.localRotation = Quaternion.Euler(previewCamRotation);
            previewCamera.fieldOfView = previewCamFOV > 0f ? previewCamFOV : 30f;
            return;
        }

        // Bounds start from the first renderer and grow to enclose the rest; these are
        // world-space, axis-aligned boxes.
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);

        // The centre is converted into previewRoot space because the camera is the root's child,
        // so previewCamOffset applies relative to the model's centre.
        Vector3 localCenter = previewRoot.transform.InverseTransformPoint(bounds.center);
        previewCamera.transform.localPosition = localCenter + previewCamOffset;
        previewCamera.transform.localRotation = Quaternion.Euler(previewCamRotation);

        // A positive previewCamFOV overrides the automatic fit.
        if (previewCamFOV > 0f)
        {
            previewCamera.fieldOfView = previewCamFOV;
            return;
        }

        // Distance comes from the offset's z alone; its x, y and the camera rotation are not
        // considered.
        float distance = Mathf.Abs(previewCamOffset.z);
        float verticalExtent = bounds.extents.y * 1.2f;
        float horizontalExtent = bounds.extents.x * 1.2f;
        float screenSpaceRadius = Mathf.Max(verticalExtent, horizontalExtent);
        // Fits the larger half-extent padded by 20%: extents y 1, x 0.5 and offset z -4 give r =
        // 1.2, atan2(1.2, 4) ≈ 16.7°, doubled to ≈ 33.4°. An offset z of 0 gives 180°, which the
        // clamp cuts to 60°.
        float fovDeg = 2f * Mathf.Atan2(screenSpaceRadius, distance) * Mathf.Rad2Deg;
        previewCamera.fieldOfView = Mathf.Clamp(fovDeg, 10f, 60f);
    }
}
