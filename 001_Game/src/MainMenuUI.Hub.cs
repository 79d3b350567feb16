/*
 * Sells single items through the server and, once the server accepts a sale, mirrors it in local
 * inventory and currency. Also provides item lookups, filter rules, first-owned selection and a
 * code-built confirm dialog whose answer arrives as a Task. Builds the Loadout hub and Card
 * Collection screens from anchored rounded panels. Sell results flow from SupabaseClient into
 * InventoryManager and MetaProgression, and each item's reference id stays open until the server
 * answers. The screen builders fill shared fields such as loadoutButtons, cardsFilterChipBgs and
 * cardsGridContent and leave their panels inactive, so a screen must be built before it is opened.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Game.Shell.Backend;

public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Returns null when no answer arrived, the server's result unchanged when it refused, and the
    /// same result after local state was updated when it accepted. Callers can tell the three apart
    /// by null and by r.ok.
    /// </summary>
    private async Task<SupabaseClient.SellItemResult> SellOneServerAsync(ShopItemType type, string serverKey)
    {
        // per-item reference_id minted under its own INTENT so a resend reuses
        // the same id until the server has answered
        string sellIntentKey = "sell:" + serverKey;
        string sellReferenceId = SupabaseClient.GetOrCreateReferenceId(sellIntentKey);
        SupabaseClient.SellItemResult r = null;
        // Any exception from the call leaves r null, so the method returns null and the reference
        // id for this intent stays open for the next attempt.
        try { r = await SupabaseClient.SellItemAsync(serverKey, sellReferenceId); } catch (Exception) { }
        // Any answer, accepted or refused, resolves the intent, so the next sell of the same key
        // mints a fresh id. Only a missing answer keeps the old one for a resend.
        if (r != null) SupabaseClient.ResolveReferenceId(sellIntentKey);
        if (r == null) return null;
        if (!r.ok) return r; // stock / rejected — caller surfaces the friendly reason
        // Local state changes only after an accepted sale. Exactly one unit leaves the inventory,
        // and the currency balance is replaced with the server's figure rather than adjusted
        // locally, so the client follows the server's total.
        if (InventoryManager.Instance != null) InventoryManager.Instance.RemoveFromInventory(type, 1);
        if (MetaProgression.Instance != null) MetaProgression.Instance.ApplyServerMcBalance(r.new_mc_balance);
        return r;
    }

    // friendly strings for the reason codes returned by the sell_item call.
    private static string SellFailMessage(string reasonCode)
    {
        // Unknown codes fall through to the default with the raw code appended, and a null code
        // gives "Sell failed: unknown".
        switch (reasonCode)
        {
            case "insufficient_inventory": return "Not in storage. Unload it from your run bag to sell it.";
            case "item_not_sellable":      return "This item cannot be sold back.";
            case "session_superseded":     return "Signed in elsewhere - reconnect your wallet.";
            case "account_banned":         return "Account is banned. Contact support.";
            default:                       return "Sell failed: " + (reasonCode ?? "unknown");
        }
    }

    // first owned shop type in deterministic list order - selects which item's
    // Load/Unload targets after a sell removed the previously-selected one.
    private ShopItemType FirstOwnedShopType()
    {
        // With no inventory manager nothing can be counted, so Empty is returned, the same value
        // as owning nothing.
        if (InventoryManager.Instance == null) return ShopItemType.Empty;
        // Array order is the priority: potions first, then gear and pets, then bags. Owning both a
        // Pickaxe and a BagTier2 selects the Pickaxe.
        ShopItemType[] all = new ShopItemType[]
        {
            ShopItemType.HealthPotion, ShopItemType.HiPotion, ShopItemType.SuperPotion,
            ShopItemType.PureWater, ShopItemType.ManasMagnet, ShopItemType.Pickaxe, ShopItemType.Orby, ShopItemType.Sprout,
            ShopItemType.StarterBag, ShopItemType.BagTier2, ShopItemType.BagTier3, ShopItemType.BagTier4
        };
        for (int i = 0; i < all.Length; i++)
            if (InventoryManager.Instance.GetInventoryCount(all[i]) > 0) return all[i];
        return ShopItemType.Empty;
    }

    // same for quests - first owned sample type (None only means 'owns nothing').
    private QuestSampleType FirstOwnedQuestType()
    {
        if (QuestSystem.Instance == null) return QuestSampleType.None;
        // Enum.GetValues yields members sorted by their underlying values, and that order decides
        // which owned sample wins when several are held.
        foreach (QuestSampleType t in System.Enum.GetValues(typeof(QuestSampleType)))
        {
            // None is skipped here, so it comes back only when no real type has a positive count
            // or the quest system is absent.
            if (t == QuestSampleType.None) continue;
            if (QuestSystem.Instance.GetTotalSampleCount(t) > 0) return t;
        }
        return QuestSampleType.None;
    }

    // ---------------------------------------------------------------------
    // Item filter chips: ALL / HEALING / HERO GEAR / SPELLS.
    // ---------------------------------------------------------------------
    private bool PassesFilter(ShopItemType t)
    {
        // invActiveFilter holds the selected chip index; 0 and any value outside 1 to 3 let every
        // item through.
        switch (invActiveFilter)
        {
            case 1: // HEALING
                return t == ShopItemType.HealthPotion || t == ShopItemType.HiPotion
                    || t == ShopItemType.SuperPotion || t == ShopItemType.PureWater;
            case 2: // HERO GEAR
                // Bags count as hero gear only while the inventory manager exists to answer IsBag.
                // Without it only the four listed items pass this chip.
                return t == ShopItemType.ManasMagnet || t == ShopItemType.Pickaxe
                    || t == ShopItemType.Orby || t == ShopItemType.Sprout
                    || (InventoryManager.Instance != null && InventoryManager.Instance.IsBag(t));
            case 3: // SPELLS — item-only
                // Spells are not shop items, so this chip hides every item.
                return false;
            default:
                return true;
        }
    }

    // ---------------------------------------------------------------------
    // Data lookups
    // ---------------------------------------------------------------------
    private ShopItem GetShopItem(ShopItemType type)
    {
        // A linear scan that returns the first entry with a matching type, or null when the array
        // is missing or holds no such entry.
        if (shopInventory == null) return null;
        for (int i = 0; i < shopInventory.Length; i++)
        {
            if (shopInventory[i].type == type) return shopInventory[i];
        }
        return null;
    }

    private string GetItemDescription(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.HealthPotion:  return "Restores your health. Your bread-and-butter heal.";
            case ShopItemType.HiPotion:      return "A stronger heal for tougher fights.";
            case ShopItemType.SuperPotion:   return "Your strongest heal. Save it for boss fights.";
            case ShopItemType.PureWater:     return "Pour it on the Great Tree to heal it.";
            case ShopItemType.ManasMagnet:   return "Pulls in nearby Monster Cores and pickups.";
            case ShopItemType.Pickaxe:       return "Breaks rocks and ore for extra loot.";
            case ShopItemType.Orby:          return "A loyal pet that fights beside you. Equip it as your pet.";
            case ShopItemType.Sprout:        return "A gentle grove-wisp that heals you and fetches tapped loot. Equip it as your pet.";
            case ShopItemType.StarterBag:    return "Carries 1 item into a run.";
            case ShopItemType.BagTier2:      return "Carries 2 items into a run.";
            case ShopItemType.BagTier3:      return "Carries 3 items into a run.";
            case ShopItemType.BagTier4:      return "Carries 4 items into a run.";
            // Types without text get an empty string rather than null.
            default:                         return "";
        }
    }

    // ---------------------------------------------------------------------
    // Confirm modal
    // ---------------------------------------------------------------------
    private Task<bool> ConfirmInvAsync(string title, string body, string confirmLabel, Color accent)
    {
        // The task stays pending until one of the two buttons is pressed. Awaiting code then
        // resumes with true for confirm and false for cancel.
        var tcs = new TaskCompletionSource<bool>();
        Canvas canvas = menuCanvas != null ? menuCanvas.GetComponent<Canvas>() : null;
        // Without a menu canvas nothing can be shown, so the task completes at once with false,
        // the same answer as cancel.
        if (canvas == null) { tcs.SetResult(false); return tcs.Task; }

        GameObject root = new GameObject("InvConfirmModal", typeof(RectTransform), typeof(Image));
        root.transform.SetParent(canvas.transform, false);
        RectTransform rr = root.GetComponent<RectTransform>();
        rr.anchorMin = Vector2.zero; rr.anchorMax = Vector2.one;
        rr.offsetMin = Vector2.zero; rr.offsetMax = Vector2.zero;
        // The root stretches over the whole canvas with zero offsets. Its 82% opaque black image
        // dims the menu and, as a raycast target, keeps clicks from reaching controls underneath.
        root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.82f);

        // The panel spans 40% of the canvas width and 34% of its height, from (0.3, 0.34) to (0.7,
        // 0.68).
        Image panel = MakeRoundedPanel("Panel", root.transform,
            new Vector2(0.3f, 0.34f), new Vector2(0.7f, 0.68f),
            new Color(0.97f, 0.985f, 1f, 0.98f), corner: 24);
        // accent outline frames the modal
        var fr = panel.gameObject.AddComponent<Outline>();
        fr.effectColor = accent; fr.effectDistance = new Vector2(2f, -2f);

        Text titleText = MakeTextClean("Title", panel.transform, 0.06f, 0.8f, 0.94f, 0.95f, title, 22,
            TextAnchor.MiddleCenter, InvInk);
        titleText.fontStyle = FontStyle.Bold;

        MakeTextClean("Body", panel.transform, 0.08f, 0.34f, 0.92f, 0.78f, body, 15,
            TextAnchor.UpperCenter, InvSubText);

        // Each button settles the task with TrySetResult and destroys the whole root, so the
        // dialog closes and any later attempt to set a result is ignored instead of throwing.
        MakeBrightHubButton("Confirm", panel.transform,
            0.08f, 0.08f, 0.49f, 0.28f,
            confirmLabel, accent, new UnityAction(() => { tcs.TrySetResult(true); Destroy(root); }),
            16);

        MakeBrightHubButton("Cancel", panel.transform,
            0.51f, 0.08f, 0.92f, 0.28f,
            "CANCEL", new Color(0.72f, 0.76f, 0.84f),
            new UnityAction(() => { tcs.TrySetResult(false); Destroy(root); }),
            16);

        return tcs.Task;
    }

    // a label whose outline (if any) is made fully transparent.
    private Text MakeTextClean(string name, Transform parent, float xMin, float yMin, float xMax, float yMax, string text, int fontSize, TextAnchor align, Color color)
    {
        // MakeText may attach an Outline. Setting its alpha to zero hides it while keeping the
        // component, so the label draws without a border.
        Text t = MakeText(name, parent, xMin, yMin, xMax, yMax, text, fontSize, align, color);
        Outline o = t.GetComponent<Outline>();
        if (o != null)
            o.effectColor = new Color(1f, 1f, 1f, 0f);
        return t;
    }

    /// <summary>
    /// All sizing comes from the anchors: offsets are zeroed so the panel covers exactly that
    /// fraction of its parent. The sliced rounded sprite keeps its corners unstretched at any size.
    /// </summary>
    private Image MakeRoundedPanel(string name, Transform parent,
                                   Vector2 aMin, Vector2 aMax, Color color, int corner)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = aMin; rt.anchorMax = aMax;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        Image img = go.GetComponent<Image>();
        img.sprite = UITheme.GetRoundedRect(corner);
        img.type = Image.Type.Sliced;
        img.color = color;
        return img;
    }

    // ---------------------------------------------------------------------
    // Loadout screen — functional hub destination
    // ---------------------------------------------------------------------
    private void BuildLoadoutCardMaster()
    {
        // The master order is mana cards, then weapons, then perks, tagged with category 0, 1 and
        // 2. The 26 is only the starting capacity, and the list grows if the three arrays hold
        // more.
        loadoutCardMaster = new List<LoadoutCard>(26);
        foreach (AttackType a in LoadoutManaCards)
            loadoutCardMaster.Add(new LoadoutCard { category = 0, attack = a });
        foreach (AttackType a in LoadoutWeaponCards)
            loadoutCardMaster.Add(new LoadoutCard { category = 1, attack = a });
        foreach (PerkType p in LoadoutPerkCards)
            loadoutCardMaster.Add(new LoadoutCard { category = 2, perk = p });
    }

    private static string LoadoutAttackName(AttackType t)
    {
        switch (t)
        {
            case AttackType.Punch: return "Punch";
            case AttackType.Fire: return "Fire";
            case AttackType.Water: return "Water";
            case AttackType.Earth: return "Earth";
            case AttackType.Wind: return "Wind";
            case AttackType.Lightning: return "Lightning";
            case AttackType.Light: return "Light";
            case AttackType.Shadow: return "Shadow";
            case AttackType.Healing: return "Healing";
            case AttackType.Gravity: return "Gravity";
            case AttackType.SwordShield: return "Sword & Shield";
            case AttackType.Lance: return "Lance";
            case AttackType.TwoHandedAxe: return "Two-Handed Axe";
            case AttackType.Hammer: return "Hammer";
            case AttackType.BowArrow: return "Bow & Arrow";
            case AttackType.Boomerang: return "Boomerang";
            // Attacks without a listed name fall back to their enum identifier.
            default: return t.ToString();
        }
    }

    private static Color LoadoutAttackColor(AttackType t)
    {
        switch (t)
        {
            case AttackType.Punch:         return new Color(1.0f, 0.90f, 0.50f);
            case AttackType.Fire:          return new Color(1.0f, 0.42f, 0.20f);
            case AttackType.Water:         return new Color(0.32f, 0.62f, 1.0f);
            case AttackType.Earth:         return new Color(0.66f, 0.50f, 0.28f);
            case AttackType.Wind:          return new Color(0.55f, 0.92f, 0.70f);
            case AttackType.Lightning:     return new Color(1.0f, 0.88f, 0.30f);
            case AttackType.Light:         return new Color(1.0f, 0.95f, 0.62f);
            case AttackType.Shadow:        return new Color(0.58f, 0.40f, 0.78f);
            case AttackType.Healing:       return new Color(0.40f, 0.95f, 0.52f);
            case AttackType.Gravity:       return new Color(0.58f, 0.42f, 0.88f);
            case AttackType.SwordShield:   return new Color(0.72f, 0.78f, 0.88f);
            case AttackType.Lance:         return new Color(0.62f, 0.82f, 0.88f);
            case AttackType.TwoHandedAxe:  return new Color(0.86f, 0.62f, 0.42f);
            case AttackType.Hammer:        return new Color(0.80f, 0.62f, 0.38f);
            case AttackType.BowArrow:      return new Color(0.58f, 0.82f, 0.52f);
            case AttackType.Boomerang:     return new Color(0.42f, 0.82f, 0.76f);
            // Unlisted attacks get a neutral grey-blue.
            default:                       return new Color(0.8f, 0.82f, 0.88f);
        }
    }

    // Short flavor text per attack.
    private static string LoadoutAttackFlavor(AttackType t)
    {
        switch (t)
        {
            case AttackType.Punch:
                return "A quick strike at the nearest enemy. Your basic survival tool.";
            case AttackType.Fire:
                return "A burst of flame that scorches enemies in front of you.";
            case AttackType.Water:
                return "A jet of water that pushes and chills what it hits.";
            case AttackType.Earth:
                return "Raises the ground to slam nearby enemies.";
            case AttackType.Wind:
                return "A gust that knocks enemies back and clears space.";
            case AttackType.Lightning:
                return "A bolt that arcs between nearby enemies.";
            case AttackType.Light:
                return "A flash of radiant energy that burns the dark.";
            case AttackType.Shadow:
                return "Dark energy that lingers and saps enemies.";
            case AttackType.Healing:
                return "Restores health instead of dealing damage.";
            case AttackType.Gravity:
                return "Pulls enemies toward a single point.";
            case AttackType.SwordShield:
                return "A melee strike that can block while you swing.";
            case AttackType.Lance:
                return "A long reaching thrust that hits in a line.";
            case AttackType.TwoHandedAxe:
                return "A heavy wide swing for big, slow damage.";
            case AttackType.Hammer:
                return "A crushing blow that stuns what it lands on.";
            case AttackType.BowArrow:
                return "Fires arrows at range to soften enemies early.";
            case AttackType.Boomerang:
                return "A thrown arc that hits on the way out and back.";
            default:
                // Unlisted attacks have no flavor text and get an empty string.
                return "";
        }
    }

    /// <summary>
    /// Builds the loadout panel once and leaves it hidden for OpenLoadoutScreen. loadoutButtons
    /// ends up as back, CARDS, EQUIPMENT and PETS, in that order, so index 0 is the back button
    /// whenever one was found. The locked DECK tile returns null and is never added.
    /// </summary>
    private void BuildLoadoutScreen(Transform parent)
    {
        loadoutScreenPanel = MakePanel("LoadoutScreenPanel", parent);
        // The panel's own image is made fully transparent so the hub background styling supplies
        // the look.
        loadoutScreenPanel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        StyleHubBackground(loadoutScreenPanel);

        // back button to the hub home
        Button backBtn = MakeBrightHubButton("LoadoutBack", loadoutScreenPanel.transform,
            0.02f, 0.915f, 0.12f, 0.985f,
            "< BACK", InvGold,
            new UnityAction(OnLoadoutBackClicked), 20).GetComponentInChildren<Button>();
        // The back button is looked up among the children of the built object and is added only if
        // one exists.
        if (backBtn != null) loadoutButtons.Add(backBtn);

        Text lTitle = MakeTextClean("LoadoutTitle", loadoutScreenPanel.transform, 0.30f, 0.915f, 0.70f, 0.99f,
                                    "Loadout", 34, TextAnchor.MiddleCenter, InvInk);
        lTitle.fontStyle = FontStyle.Bold;
        MakeTextClean("LoadoutSub", loadoutScreenPanel.transform, 0.20f, 0.850f, 0.80f, 0.905f,
                      "Build your run: cards, your pet, and (soon) your deck.", 16,
                      TextAnchor.MiddleCenter, InvSubText);

        // 3 functional tiles + a locked deck slot, each routing to its own screen.
        loadoutButtons.Add(BuildLoadoutTile(loadoutScreenPanel.transform,
            0.040f, 0.30f, 0.245f, 0.78f,
            "CARDS",
            "Browse every card you own.",
            InvViolet, () => Navigate(MainMenuUI.MenuScreen.Cards), false));
        // Tiles are 0.205 wide with a 0.027 gap. CARDS runs 0.040 to 0.245, EQUIPMENT 0.272 to
        // 0.477, PETS 0.504 to 0.709 and DECK 0.736 to 0.941.
        loadoutButtons.Add(BuildLoadoutTile(loadoutScreenPanel.transform,
            0.272f, 0.30f, 0.477f, 0.78f,
            "EQUIPMENT",
            "Equip a bag for your item slots.",
            new Color(0.90f, 0.62f, 0.30f), () => Navigate(MainMenuUI.MenuScreen.Equipment), false));
        loadoutButtons.Add(BuildLoadoutTile(loadoutScreenPanel.transform,
            0.504f, 0.30f, 0.709f, 0.78f,
            "PETS",
            "Pick and read your companion.",
            InvGreen, () => Navigate(MainMenuUI.MenuScreen.Pets), false));
        BuildLoadoutTile(loadoutScreenPanel.transform,
            0.736f, 0.30f, 0.941f, 0.78f,
            "DECK",
            "Choose which cards fill your deck.",
            new Color(0.55f, 0.60f, 0.72f), null, true);

        // Built hidden; OpenLoadoutScreen activates it after HideAll.
        loadoutScreenPanel.SetActive(false);
    }

    // Glass tile: accent outline, a category cap on top, title + subtitle;
    // [locked] shows a COMING SOON band and returns no button.
    private Button BuildLoadoutTile(Transform parent, float xMin, float yMin, float xMax, float yMax,
        string title, string sub, Color accent, Action onClick, bool locked)
    {
        // A locked tile gets a paler fixed fill, and its outline and cap drop to 0.30 and 0.35
        // alpha, against 0.65 and 0.9 when open, so it reads as disabled.
        Image tile = MakeRoundedPanel("LoadoutTile_" + title,
            parent, new Vector2(xMin, yMin), new Vector2(xMax, yMax),
            locked ? new Color(0.92f, 0.94f, 0.98f, 0.8f) : InvGlass, HubBtnCorner);
        Outline border = tile.gameObject.AddComponent<Outline>();
        border.effectColor = new Color(accent.r, accent.g, accent.b, locked ? 0.30f : 0.65f);
        border.effectDistance = new Vector2(2f, -2f);

        // category cap along the top of the tile
        MakeRoundedPanel("LoadoutCap_" + title,
            tile.transform, new Vector2(0.10f, 0.78f), new Vector2(0.90f, 0.92f),
            new Color(accent.r, accent.g, accent.b, locked ? 0.35f : 0.9f), corner: 14);

        Text t = MakeTextClean("LoadoutTileTitle_" + title, tile.transform, 0.06f, 0.55f, 0.94f, 0.74f, title, 30,
                               TextAnchor.MiddleCenter, locked ? InvMuted : InvInk);
        t.fontStyle = FontStyle.Bold;

        MakeTextClean("LoadoutTileSub_" + title, tile.transform, 0.08f, 0.30f, 0.92f, 0.52f, sub, 15,
                      TextAnchor.UpperCenter, InvSubText);

        // Locked tiles return here, before any Button is added, so they never react to clicks and
        // the caller receives null.
        if (locked)
        {
            Image soon = MakeRoundedPanel("LoadoutSoon_" + title, tile.transform,
                new Vector2(0.22f, 0.13f), new Vector2(0.78f, 0.24f),
                new Color(0.55f, 0.60f, 0.72f, 0.9f), 10);
            MakeTextClean("LoadoutSoonTxt_" + title, soon.transform, 0f, 0f, 1f, 1f,
                          "COMING SOON", 13, TextAnchor.MiddleCenter, Color.white).fontStyle = FontStyle.Bold;
            MakeTextClean("LoadoutSoonNote_" + title, tile.transform, 0.08f, 0.04f, 0.92f, 0.12f,
                          "Unlocks with NFT cards.", 12, TextAnchor.MiddleCenter, InvMuted);
            return null;
        }

        Button btn = tile.gameObject.AddComponent<Button>();
        btn.targetGraphic = tile;
        tile.gameObject.AddComponent<UIButtonSound>();
        ColorBlock colors = btn.colors;
        // The hover tint sits just above white and the pressed tint below it, so the glass
        // brightens slightly on hover and darkens on press.
        colors.highlightedColor = new Color(1.06f, 1.06f, 1.06f);
        colors.pressedColor = new Color(0.9f, 0.9f, 0.9f);
        btn.colors = colors;
        // The null check lets a tile be built with no action, in which case clicking it does
        // nothing.
        btn.onClick.AddListener(() => { if (onClick != null) onClick(); });

        Image go = MakeRoundedPanel("LoadoutGo_" + title, tile.transform,
            new Vector2(0.30f, 0.10f), new Vector2(0.70f, 0.22f),
            accent, 12);
        // The OPEN badge is decorative and takes no raycasts of its own.
        go.raycastTarget = false;
        MakeTextClean("LoadoutGoTxt_" + title, go.transform, 0f, 0f, 1f, 1f,
                      "OPEN", 15, TextAnchor.MiddleCenter, Color.white).fontStyle = FontStyle.Bold;
        return btn;
    }

    // Shows the loadout screen and focuses its first button.
    private void OpenLoadoutScreen()
    {
        // HideAll runs first so that only the loadout panel is visible. Focus then goes to the
        // first entry of loadoutButtons, normally the back button.
        HideAll();
        if (loadoutScreenPanel != null) loadoutScreenPanel.SetActive(true);
        SelectButton(loadoutButtons, 0);
    }

    private void OnLoadoutBackClicked() { NavBack(); }

    // ---------------------------------------------------------------------
    // Card collection screen: glass grid panel, category filter chips, a
    // 5-column scrolling card grid and the card detail popover.
    // ---------------------------------------------------------------------
    private void BuildCardCollectionScreen(Transform parent)
    {
        // The master card list is built on demand, so this screen works whether or not the loadout
        // list was created earlier.
        if (loadoutCardMaster == null) BuildLoadoutCardMaster();

        cardsScreenPanel = MakePanel("CardsScreenPanel", parent);
        cardsScreenPanel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        StyleHubBackground(cardsScreenPanel);

        Button cardsBack = MakeBrightHubButton("CardsBack", cardsScreenPanel.transform,
            0.02f, 0.915f, 0.12f, 0.985f,
            "< BACK", InvGold,
            new UnityAction(OnCardsBackClicked), 20).GetComponentInChildren<Button>();
        if (cardsBack != null) cardsScreenButtons.Add(cardsBack);

        Text cTitle = MakeTextClean("CardsTitle", cardsScreenPanel.transform, 0.30f, 0.915f, 0.70f, 0.99f,
                                    "Card Collection", 32, TextAnchor.MiddleCenter, InvInk);
        cTitle.fontStyle = FontStyle.Bold;

        // quiet glass backdrop behind the chip row + grid
        Image gridPanel = MakeRoundedPanel("CardsGridPanel", cardsScreenPanel.transform,
                                           new Vector2(0.02f, 0.03f), new Vector2(0.695f, 0.9f),
                                           InvGlass, 24);
        MakeTextClean("CardsGridTitle", gridPanel.transform, 0.03f, 0.920f, 0.50f, 0.990f,
                      "Your cards", 20, TextAnchor.MiddleLeft, InvInk).fontStyle = FontStyle.Bold;
        MakeTextClean("CardsGridSub", gridPanel.transform, 0.03f, 0.875f, 0.60f, 0.920f,
                      "base set · higher tiers unlock with NFT mints",
                      12, TextAnchor.MiddleLeft, InvMuted);
        cardsCountText = MakeTextClean("CardsCount", gridPanel.transform, 0.70f, 0.920f, 0.97f, 0.990f,
                                       "0 / 0", 14, TextAnchor.MiddleRight, InvSubText);
        cardsCountText.fontStyle = FontStyle.Bold;

        // chip filter row — each chip calls OnCardsFilter with its index.
        string[] filterLabels = {
            "ALL",
            "MANA",
            "WEAPON",
            "PERK"
        };
        // Accent colors line up by index with filterLabels, so both need four entries, and
        // cardsFilterChipBgs must have at least four slots for the loop below.
        Color[] filterAccents = { InvGreen, new Color(0.32f, 0.52f, 0.92f), new Color(0.70f, 0.55f, 0.35f), InvViolet };
        float chipX = 0.03f;
        for (int i = 0; i < filterLabels.Length; i++)
        {
            // The loop variable is copied so each chip's listener keeps its own index. Capturing i
            // directly would give every chip the final value 4.
            int idx = i;
            float chipW = 0.12f;
            Image bg = MakeRoundedPanel("CardChip_" + filterLabels[i], gridPanel.transform,
                                         new Vector2(chipX, 0.800f), new Vector2(chipX + chipW, 0.865f),
                                         new Color(1f, 1f, 1f, 0.60f), 9);
            cardsFilterChipBgs[i] = bg;
            Button btn = bg.gameObject.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.onClick.AddListener(() => OnCardsFilter(idx));
            bg.gameObject.AddComponent<UIButtonSound>();
            Text chipLbl = MakeTextClean("CardChipLbl_" + filterLabels[i], bg.transform, 0f, 0f, 1f, 1f,
                                         filterLabels[i], 12, TextAnchor.MiddleCenter, filterAccents[i]);
            chipLbl.fontStyle = FontStyle.Bold;
            // Chips step by 0.132 of the panel width: they start at 0.03, 0.162, 0.294 and 0.426,
            // and the PERK chip ends at 0.546.
            chipX += chipW + 0.012f;
        }

        // scroll viewport (vertical only) and the 5-col grid content
        GameObject scrollGo = new GameObject("CardsScroll", typeof(RectTransform), typeof(Image));
        scrollGo.transform.SetParent(gridPanel.transform, false);
        RectTransform scrollRt = scrollGo.GetComponent<RectTransform>();
        scrollRt.anchorMin = new Vector2(0.025f, 0.02f);
        scrollRt.anchorMax = new Vector2(0.975f, 0.78f);
        scrollRt.offsetMin = Vector2.zero;
        scrollRt.offsetMax = Vector2.zero;
        // A nearly invisible image gives the viewport a raycast target, so drags over empty space
        // still scroll. RectMask2D clips cards that fall outside the viewport.
        scrollGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
        ScrollRect scroll = scrollGo.AddComponent<ScrollRect>();
        scrollGo.AddComponent<RectMask2D>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 24f;
        // Clamped movement stops scrolling at the content edges, with no elastic overshoot.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.viewport = scrollRt;

        GameObject gridGo = new GameObject("CardsGrid", typeof(RectTransform));
        gridGo.transform.SetParent(scrollGo.transform, false);
        RectTransform gridRt = gridGo.GetComponent<RectTransform>();
        gridRt.anchorMin = new Vector2(0f, 1f);
        gridRt.anchorMax = new Vector2(1f, 1f);
        // The content is pinned to the top edge with a top pivot. As the fitter grows its height,
        // rows extend downward and the first row stays in view.
        gridRt.pivot = new Vector2(0.5f, 1f);
        gridRt.offsetMin = Vector2.zero;
        gridRt.offsetMax = Vector2.zero;

        GridLayoutGroup grid = gridGo.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(150f, 196f);
        grid.spacing = new Vector2(14f, 14f);
        grid.padding = new RectOffset(8, 8, 6, 10);
        // The column count is fixed, so cells never wrap to fit the width. With five columns a row
        // needs 5*150 + 4*14 + 8 + 8 = 822 units of width, and anything wider than the viewport is
        // clipped by the mask.
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = CARDS_COLS;
        grid.childAlignment = TextAnchor.UpperLeft;
        ContentSizeFitter fitter = gridGo.AddComponent<ContentSizeFitter>();
        // The preferred vertical size makes the content exactly as tall as its rows, which sets
        // how far the ScrollRect can move. For example, 12 cards in five columns make three rows:
        // 6 + 3*196 + 2*14 + 10 = 632 units.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.content = gridRt;
        cardsGridContent = gridGo.transform;

        // card detail popover
        BuildCardDetailPanel(cardsScreenPanel.transform);

        // Built hidden like the loadout panel; cardsGridContent keeps the grid transform that
        // receives the card cells.
        cardsScreenPanel.SetActive(false);
    }

}
