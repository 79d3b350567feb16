/*
 * Builds and refreshes the main menu's item shop cards and the separate store panel. BuildShopCard
 * creates one slot's widgets and stores them in per-slot arrays indexed like shopInventory;
 * RefreshShopDisplay later reads those arrays to rewrite price labels, colors and button states.
 * Price text and affordability go through FormatPriceMc, FormatPriceCc and GetEffectivePrice,
 * which share special cases for the Stat Gem cooldown, owned pets and the free health potion.
 * Stock and restock times come from QuestSystem when it exists, and a finished purchase goes
 * through FinalizeShopPurchase, which flashes the card and redraws. The store panel is built
 * header, tabs, sections, footer, and then hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Lays out one shop slot for shopInventory[index], with corners (x, y) and (x + w, y + h)
    /// passed to MakeRoundedPanel, and stores its widgets at the same index in the per-slot arrays.
    /// Both buy buttons call HandleClick with the slot index and a flag that is false for MC and
    /// true for CC.
    /// </summary>
    private void BuildShopCard(int index, Transform parent, float x, float y, float w, float h)
    {
        ShopItem item = shopInventory[index];
        Color borderCol = GetItemBorderColor(item.type);

        // Item slot: near-white fill outlined in the item's category color.
        Image slotPanel = MakeRoundedPanel("ShopCard_" + index, parent, new Vector2(x, y), new Vector2(x + w, y + h), InvSlotFill, 18);
        // Background and outline are stored before the Empty check, so placeholder slots still get
        // these two entries.
        itemIconBackgrounds[index] = slotPanel;
        Outline slotOutline = slotPanel.gameObject.AddComponent<Outline>();
        slotOutline.effectColor = borderCol;
        slotOutline.effectDistance = new Vector2(2f, -2f);
        itemCardOutlines[index] = slotOutline;

        // Empty placeholder slot - "coming soon" look, no name/price/buy chrome.
        if (item.type == ShopItemType.Empty)
        {
            // Placeholders keep the slot shape but use a half-transparent fill and a muted
            // half-alpha outline in place of the category color.
            slotPanel.color = new Color(0.94f, 0.96f, 1f, 0.5f);
            slotOutline.effectColor = new Color(InvMuted.r, InvMuted.g, InvMuted.b, 0.5f);
            Text soonText = MakeTextClean("ShopEmpty_" + index, slotPanel.transform, 0f, 0f, 1f, 1f, "COMING SOON", 14, TextAnchor.MiddleCenter, InvMuted);
            soonText.fontStyle = FontStyle.Bold;
            // Returning here leaves the name, description, price and button entries for this index
            // unset; RefreshShopDisplay skips Empty items, so it never reads them.
            return;
        }

        // ---- ICON (top-left of the slot): the shop sprite if there is one, otherwise a letter on a tinted tile.
        Sprite shopSprite = ItemIconStudio.GetShop(item.type);
        // The icon tile covers the slot's top-left corner, 5% to 38% of its width and 58% to 95%
        // of its height.
        Image iconTile = MakeRoundedPanel("ShopIconSlot_" + index, slotPanel.transform,
            new Vector2(0.05f, 0.58f), new Vector2(0.38f, 0.95f), new Color(1f, 1f, 1f, 0.85f), 12);
        if (shopSprite != null)
        {
            // The sprite sits on its own child, inset 8% on every side of the tile, and keeps its
            // aspect ratio inside that box.
            GameObject iconObj = new GameObject("ShopIcon_" + index, typeof(RectTransform), typeof(Image));
            iconObj.transform.SetParent(iconTile.transform, false);
            RectTransform iconRt = iconObj.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.08f, 0.08f);
            iconRt.anchorMax = new Vector2(0.92f, 0.92f);
            iconRt.offsetMin = Vector2.zero;
            iconRt.offsetMax = Vector2.zero;
            Image iconImg = iconObj.GetComponent<Image>();
            iconImg.sprite = shopSprite;
            iconImg.preserveAspect = true;
            // The icon takes no pointer events, so it does not block clicks on the slot beneath
            // it.
            iconImg.raycastTarget = false;
        }
        else
        {
            // Fallback when no shop sprite exists: Item1 of the tuple is the label text, and Item2
            // supplies the tile tint, applied at alpha 0.85.
            var glyph = RunHUD.GetItemIcon(item.type);
            iconTile.color = new Color(glyph.Item2.r, glyph.Item2.g, glyph.Item2.b, 0.85f);
            Text iconLetter = MakeTextClean("ShopIconLbl_" + index, iconTile.transform, 0f, 0f, 1f, 1f, glyph.Item1, 14, TextAnchor.MiddleCenter, Color.white);
            iconLetter.fontStyle = FontStyle.Bold;
        }

        // ---- ITEM NAME, right of the icon, near the top ----
        itemNameTexts[index] = MakeTextClean("ShopName_" + index, slotPanel.transform, 0.41f, 0.74f, 0.97f, 0.96f, item.name, 16, TextAnchor.MiddleLeft, InvInk);
        itemNameTexts[index].fontStyle = FontStyle.Bold;

        // ---- DESCRIPTION: wraps within its band ---
        itemDescTexts[index] = MakeTextClean("ShopDesc_" + index, slotPanel.transform, 0.06f, 0.40f, 0.96f, 0.57f, item.description, 11, TextAnchor.UpperLeft, InvSubText);
        // Lines wrap within the band's width, and extra lines spill below the band instead of
        // being clipped.
        itemDescTexts[index].horizontalOverflow = HorizontalWrapMode.Wrap;
        itemDescTexts[index].verticalOverflow = VerticalWrapMode.Overflow;

        // ---- BOTTOM ROW: per-currency prices + the two BUY buttons ----
        itemPriceTexts[index] = MakeTextClean("ShopPrice_" + index, slotPanel.transform, 0.06f, 0.27f, 0.50f, 0.39f, FormatPriceMc(index), 13, TextAnchor.MiddleCenter, InvGreen);
        itemPriceTexts[index].fontStyle = FontStyle.Bold;
        itemPriceCcTexts[index] = MakeTextClean("ShopPriceCc_" + index, slotPanel.transform, 0.50f, 0.27f, 0.96f, 0.39f, FormatPriceCc(index), 13, TextAnchor.MiddleCenter, InvViolet);
        itemPriceCcTexts[index].fontStyle = FontStyle.Bold;

        // The button callbacks close over this local to get the slot they belong to.
        int capturedIndex = index;
        GameObject mcBtnObj = MakeBrightHubButton("ShopBuyMc_" + index, slotPanel.transform, 0.05f, 0.05f, 0.49f, 0.25f, "BUY MC", InvGreen, () => HandleClick(capturedIndex, false), 14);
        // The Button may be on the returned object or on one of its children. The null check keeps
        // a missing button out of shopNavButtons.
        itemBuyButtons[index] = mcBtnObj.GetComponentInChildren<Button>();
        if (itemBuyButtons[index] != null)
        {
            // shopNavButtons fills in build order, MC then CC for each card.
            shopNavButtons.Add(itemBuyButtons[index]);
        }
        // Tutorial spotlight target for this Buy MC button.
        TutorialAnchors.Register(TutorialAnchors.ShopBuyKey(index),
            mcBtnObj.GetComponent<RectTransform>());

        GameObject ccBtnObj = MakeBrightHubButton("ShopBuyCc_" + index, slotPanel.transform, 0.51f, 0.05f, 0.96f, 0.25f, "BUY CC", InvViolet, () => HandleClick(capturedIndex, true), 14);
        itemBuyCcButtons[index] = ccBtnObj.GetComponentInChildren<Button>();
        if (itemBuyCcButtons[index] != null)
        {
            shopNavButtons.Add(itemBuyCcButtons[index]);
        }
    }

    // ====================================================================================================================
    // CC PURCHASE CONFIRM
    // ----------------------------------------------------------------------------------------------------------------
    // A CC purchase is on-chain and irreversible, so it gets an explicit confirm first. The returned Task resolves
    // true once the player confirms, false on cancel.
    // ====================================================================================================================

    private Task<bool> ConfirmCcPurchaseAsync(ShopItem item)
    {
        // Strip a trailing ".0" for whole amounts so the confirm copy reads clean ("4" not "4.000000").
        string ccAmount = item.ccPrice >= 1f && Mathf.Approximately(item.ccPrice, Mathf.Round(item.ccPrice))
            ? Mathf.Round(item.ccPrice).ToString("N0")
            : item.ccPrice.ToString("0.###");
        // ccAmount is formatted like FormatPriceCc: 4.0 gives "4", 1500 gives "1,500" with the
        // culture's group separator, 2.5 gives "2.5", and 0.1234 gives "0.123". Values below 1
        // always take the decimal path. The body uses rich-text bold tags and puts item.name in
        // unchanged.
        string body = "You are about to buy <b>" + item.name + "</b> for <b>" + ccAmount + " CC</b>.\n\n" +
                      "CC is on-chain and <b>non-refundable</b>. This purchase cannot be undone.";
        // The dialog's Task is returned as is, so callers await the player's choice directly.
        return ConfirmInvAsync("Confirm CC Purchase", body, "CONFIRM", InvViolet);
    }

    // ----- STAT GEM RECHARGE TIMER -----

    private float GetStatGemCooldownRemaining()
    {
        // Once QuestSystem has received at least one server refresh, its cooldown wins over the
        // local timestamp.
        if (QuestSystem.Instance != null && QuestSystem.Instance.EverRefreshed)
        {
            return QuestSystem.Instance.GetStatGemCooldownRemainingSec();
        }

        // Server hasn't delivered a snapshot yet - fall back to the local PlayerPrefs timestamp.
        long ticks;
        // A missing key defaults to "0", and a failed parse leaves ticks at 0; both cases count as
        // no cooldown.
        long.TryParse(PlayerPrefs.GetString("statGemLastUseUtcTicks", "0"), out ticks);
        if (ticks <= 0L)
        {
            return 0f;
        }
        // The stored value is read as UTC DateTime ticks and compared against the current UTC
        // time.
        DateTime last = new DateTime(ticks, DateTimeKind.Utc);
        double elapsed = (DateTime.UtcNow - last).TotalSeconds;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Without a balance config the cooldown is 300 s. Example: 120 s elapsed gives 300 - 120 =
        // 180 s remaining, and anything past 300 s clamps to 0.
        float cooldown = cfg != null ? cfg.statGemCooldown : 300f;
        float remaining = cooldown - (float)elapsed;
        return remaining > 0f ? remaining : 0f;
    }

    // ----- SHOP DISPLAY -----

    private string FormatPriceMc(int index)
    {
        // The checks run in a fixed order: Stat Gem, owned pet, unclaimed first potion, tour
        // potion, zero price, then the MC price. Moving them changes which label wins.
        ShopItem item = shopInventory[index];
        if (item.type == ShopItemType.StatGem)
        {
            float cooldown = GetStatGemCooldownRemaining();
            if (cooldown > 0f)
            {
                // Example: 185.7 s remaining gives minutes 3 and seconds 5, shown as "WAIT 3:05".
                int minutes = Mathf.FloorToInt(cooldown / 60f);
                int seconds = Mathf.FloorToInt(cooldown % 60f);
                return string.Format("WAIT {0}:{1:D2}", minutes, seconds);
            }
            // Off cooldown, the Stat Gem reads "FREE" whatever item.price holds.
            return "FREE";
        }

        // Pets already owned or equipped show as owned rather than falling through to a price/"FREE" label.
        if (IsPetItem(item.type) && IsPetOwnedOrEquipped(item.type))
        {
            // Ownership is checked before any price, so a pet with price 0 still reads as owned
            // and not "FREE".
            return "✓ OWNED";
        }

        // While the server reports the first health potion unclaimed, this label wins over the
        // tutorial-tour "FREE" below.
        if (item.type == ShopItemType.HealthPotion && !TutorialState.ServerPotionClaimed)
        {
            return "FREE (first one)";
        }
        if (IsTutorialFreePotion(item.type))
        {
            return "FREE";
        }

        // A zero listed price reads "FREE"; otherwise the price uses N0, so 1500 shows as "1,500
        // MC".
        if (item.price == 0)
        {
            return "FREE";
        }
        return string.Format("{0:N0} MC", item.price);
    }

    /// <summary>
    /// Only the health potion, and only while the tutorial tour is active, counts as tutorial-free.
    /// </summary>
    private bool IsTutorialFreePotion(ShopItemType type)
    {
        return type == ShopItemType.HealthPotion && TutorialManager.IsTourActive;
    }

    private string FormatPriceCc(int index)
    {
        ShopItem item = shopInventory[index];
        // The Stat Gem and unpriced items both show "-", while an owned pet shows an empty string,
        // which leaves its CC column blank.
        if (item.type == ShopItemType.StatGem)
        {
            // Stat Gem has no CC price.
            return "-";
        }
        // Pets already owned or equipped show no CC price.
        if (IsPetItem(item.type) && IsPetOwnedOrEquipped(item.type))
        {
            return "";
        }
        // Zero or negative CC prices count as unpriced.
        if (item.ccPrice <= 0f)
        {
            return "-";
        }
        // Strip a trailing ".0" for whole amounts; keep up to 3 decimals for fractional CC prices.
        string ccVal = item.ccPrice >= 1f && Mathf.Approximately(item.ccPrice, Mathf.Round(item.ccPrice))
            ? Mathf.Round(item.ccPrice).ToString("N0")
            : item.ccPrice.ToString("0.###");
        // Whole amounts of at least 1 lose their decimals, and fractional amounts keep up to three
        // digits, matching the confirm dialog.
        return ccVal + " CC";
    }

    /// <summary>
    /// Returns the MC price used for affordability in RefreshShopDisplay. It covers the same free
    /// cases as FormatPriceMc (Stat Gem, unclaimed first potion, tour potion) but not pet
    /// ownership, which RefreshShopDisplay checks separately.
    /// </summary>
    private int GetEffectivePrice(int index)
    {
        ShopItem item = shopInventory[index];
        if (item.type == ShopItemType.StatGem)
        {
                return 0; // cooldown handles the free gating; price is 0 so BUY is always enabled when off cooldown
        }
        // Either potion condition makes the price 0, which RefreshShopDisplay treats as always
        // affordable.
        if (IsTutorialFreePotion(item.type) || (item.type == ShopItemType.HealthPotion && !TutorialState.ServerPotionClaimed))
        {
            return 0;
        }
        // Otherwise the listed price is used as is, including a listed 0.
        return item.price;
    }

    /// <summary>
    /// Re-fetches progression from the server. When a result arrives and MetaProgression exists,
    /// the server data replaces local balances and then syncs inventory rows. A null result or a
    /// missing MetaProgression leaves local state unchanged.
    /// </summary>
    private async Task RefreshCcBalanceAfterSpendAsync()
    {
        SupabaseClient.ProgressionResult fresh = await SupabaseClient.GetProgressionAsync();
        if (fresh != null && MetaProgression.Instance != null)
        {
            MetaProgression.Instance.OverrideFromServer(fresh);
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.SyncFromServerRows(fresh.inventory);
            }
        }
    }

    /// <summary>
    /// Maps item types to the keys used for server stock lookups in RefreshShopDisplay. Types not
    /// listed, including Empty, give null.
    /// </summary>
    private string MapShopItemToServerKey(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.HealthPotion: return "health_potion";
            case ShopItemType.HiPotion: return "hi_potion";
            case ShopItemType.SuperPotion: return "super_potion";
            case ShopItemType.StatGem: return "stat_gem";
            case ShopItemType.ManasMagnet: return "mana_magnet";
            case ShopItemType.PureWater: return "pure_water";
            case ShopItemType.Pickaxe: return "pickaxe";
            case ShopItemType.Orby: return "orby";
            case ShopItemType.Sprout: return "sprout";
            default: return null;
        }
    }

    // ----- HELPERS -----

    private bool IsPetOwnedOrEquipped(ShopItemType type)
    {
        // With no InventoryManager, pets count as not owned, so their buy buttons are not blocked
        // for ownership.
        if (InventoryManager.Instance == null)
        {
            return false;
        }
        // A pet counts as owned if any are in inventory or it is the one in the pet slot.
        return InventoryManager.Instance.GetInventoryCount(type) > 0 || InventoryManager.Instance.GetPetSlot() == type;
    }

    // True for any shop item that is a pet.
    private bool IsPetItem(ShopItemType type)
    {
        // Only Orby and Sprout are treated as pets.
        return type == ShopItemType.Orby || type == ShopItemType.Sprout;
    }

    /// <summary>
    /// For stocked items (maxStock above 0) a server refresh starts without being awaited. The
    /// RefreshShopDisplay below therefore runs first with current data, and again when that refresh
    /// completes.
    /// </summary>
    private void FinalizeShopPurchase(int index, int price)
    {
        if (shopInventory[index].maxStock > 0)
        {
            RefreshShopStateFromServer();
        }
        // The null-conditional skips the sound when no SFXManager instance exists.
        SFXManager.Instance?.Play(SFXType.UIConfirm, 0.6f);
        if (itemCardOutlines[index] != null)
        {
            StartCoroutine(PurchaseFlash(index));
        }
        RefreshShopDisplay();
    }

    /// <summary>
    /// Turns the card outline white for 0.15 s of real time, which Time.timeScale does not affect,
    /// then restores the color read when the flash began.
    /// </summary>
    private IEnumerator PurchaseFlash(int index)
    {
        if (itemCardOutlines[index] == null)
        {
            yield break;
        }
        Color original = itemCardOutlines[index].effectColor;
        itemCardOutlines[index].effectColor = Color.white;
        yield return new WaitForSecondsRealtime(0.15f);
        itemCardOutlines[index].effectColor = original;
    }

    /// <summary>
    /// Does nothing without QuestSystem. Otherwise it awaits the server refresh and then redraws
    /// the shop from the new data.
    /// </summary>
    private async Task RefreshShopStateFromServer()
    {
        if (QuestSystem.Instance == null)
        {
            return;
        }
        await QuestSystem.Instance.RefreshFromServerAsync(false, true);
        RefreshShopDisplay();
    }

    /// <summary>
    /// A DateTime.MinValue restock time, or no QuestSystem, means no restock is pending and the
    /// label reads fully stocked.
    /// </summary>
    private void UpdateRestockDisplay()
    {
        if (shopRestockText == null)
        {
            return;
        }

        DateTime restockAt = QuestSystem.Instance != null
            ? QuestSystem.Instance.GetServerShopRestockAt()
            : DateTime.MinValue;

        if (restockAt == DateTime.MinValue)
        {
            shopRestockText.text = "Shop fully stocked";
            shopRestockText.color = new Color(0.1f, 0.55f, 0.3f);
            return;
        }

        // The restock time is compared against the current UTC time.
        TimeSpan remaining = restockAt - DateTime.UtcNow;
        if (remaining.TotalSeconds <= 0)
        {
            // Once the restock time has passed, each call shows "Restocking..." and starts an
            // un-awaited server refresh. This repeats until the server returns a new restock time.
            shopRestockText.text = "Restocking...";
            shopRestockText.color = new Color(0.1f, 0.55f, 0.3f);
            RefreshShopStateFromServer();
            return;
        }

        // Hours come from truncated TotalHours, so a day or more still shows as hours: 26 h 5 m
        // gives "26h 05m", and 4 m 7 s gives "4m 07s".
        int hours = (int)remaining.TotalHours;
        int minutes = remaining.Minutes;
        int seconds = remaining.Seconds;

        if (hours > 0)
        {
            shopRestockText.text = string.Format("Potions restock in: {0}h {1:D2}m", hours, minutes);
        }
        else
        {
            shopRestockText.text = string.Format("Potions restock in: {0}m {1:D2}s", minutes, seconds);
        }
        shopRestockText.color = InvSubText;
    }

    /// <summary>
    /// Re-derives every card's labels, colors and button states from current balance, stock,
    /// ownership and cooldown. The loop bound of 9 requires shopInventory and every per-slot array
    /// to have at least nine entries.
    /// </summary>
    private void RefreshShopDisplay()
    {
        // With no MetaProgression the balance is 0, so only effectively free items count as
        // affordable.
        long cores = MetaProgression.Instance != null ? MetaProgression.Instance.permanentCores : 0;
        if (shopCoresText != null)
        {
            shopCoresText.text = string.Format("MC: {0:N0}", cores);
        }
        RefreshAllCcDisplays();

        for (int i = 0; i < 9; i++)
        {
            ShopItem item = shopInventory[i];
            if (item.type == ShopItemType.Empty)
            {
                continue;
            }
            int effectivePrice = GetEffectivePrice(i);
            // Example: price 250 with 200 MC is unaffordable; an effective price of 0 is
            // affordable at any balance.
            bool mcCanAfford = effectivePrice == 0 || cores >= effectivePrice;

            // An owned pet or a Stat Gem still on cooldown can't be bought again.
            bool petAlreadyOwned = IsPetItem(item.type) && IsPetOwnedOrEquipped(item.type);
            // Stock comes from the server when available, otherwise from the item's own maximum.
            int serverStock = QuestSystem.Instance != null
                ? QuestSystem.Instance.GetShopStockOrFallback(MapShopItemToServerKey(item.type), item.maxStock)
                : item.maxStock;
            // Items with maxStock 0 are never marked out of stock, whatever the server reports.
            bool isOutOfStock = item.maxStock > 0 && serverStock <= 0;
            bool isStatGemOnCooldown = item.type == ShopItemType.StatGem && GetStatGemCooldownRemaining() > 0f;

            if (itemPriceTexts[i] != null)
            {
                // The out-of-stock override below runs last, so it replaces both the text and the
                // color chosen in this chain.
                itemPriceTexts[i].text = FormatPriceMc(i);
                // Price color: owned pet gold, Stat Gem cooldown orange, free Stat Gem teal, affordable green,
                // unaffordable red.
                if (petAlreadyOwned)
                {
                    itemPriceTexts[i].color = new Color(0.7f, 0.5f, 0.05f);
                }
                else if (isStatGemOnCooldown)
                {
                    itemPriceTexts[i].color = new Color(0.8f, 0.45f, 0.1f);
                }
                else if (item.type == ShopItemType.StatGem)
                {
                    itemPriceTexts[i].color = new Color(0.1f, 0.55f, 0.55f);
                }
                else if (mcCanAfford)
                {
                    itemPriceTexts[i].color = new Color(0.1f, 0.55f, 0.3f);
                }
                else
                {
                    itemPriceTexts[i].color = new Color(0.8f, 0.22f, 0.22f);
                }

                if (isOutOfStock)
                {
                    itemPriceTexts[i].text = "OUT OF STOCK";
                    itemPriceTexts[i].color = InvMuted;
                }
            }

            if (itemPriceCcTexts[i] != null)
            {
                // CC affordability is not checked here; only stock, ownership and cooldown grey
                // the label.
                itemPriceCcTexts[i].text = FormatPriceCc(i);
                // Greyed if the item can't be bought with CC right now (out of stock, owned pet, Stat Gem cooldown).
                itemPriceCcTexts[i].color = isOutOfStock || petAlreadyOwned || isStatGemOnCooldown
                    ? new Color(0.62f, 0.55f, 0.7f)
                    : InvViolet;
            }

            if (itemBuyButtons[i] != null)
            {
                // The MC button needs all four conditions: affordable, not an owned pet, in stock,
                // and not on cooldown.
                itemBuyButtons[i].interactable = mcCanAfford && !petAlreadyOwned && !isOutOfStock && !isStatGemOnCooldown;
            }
            if (itemBuyCcButtons[i] != null)
            {
                // CC button is hidden entirely if no CC price is configured; otherwise disabled while not buyable.
                bool showCc = item.ccPrice > 0f && !petAlreadyOwned && !isOutOfStock && !isStatGemOnCooldown;
                itemBuyCcButtons[i].interactable = showCc;
                // The parent holds the button built by MakeBrightHubButton. Hiding the parent
                // hides the whole button and its frame, and the button itself is hidden only when
                // it has no parent.
                Transform ccContainer = itemBuyCcButtons[i].transform.parent;
                (ccContainer != null ? ccContainer.gameObject : itemBuyCcButtons[i].gameObject).SetActive(item.ccPrice > 0f);
            }
        }
    }

    // Maps server rejection reason codes to player-facing copy. Unknown codes fall through to a generic message that
    // still preserves the raw code for debugging.
    private static string SpendCcReasonToText(string code)
    {
        // Codes are matched case-sensitively and must equal the server's strings exactly. Example:
        // "foo" gives "Failed: foo", while null or empty gives "Purchase failed.".
        switch (code)
        {
            case "item_invalid":
                return "Item is no longer available.";
            case "price_zero":
                return "Price not set. Try again later.";
            case "cc_transfer_failed":
                return "On-chain transfer failed. Try again.";
            case "item_cap_exceeded":
                return "You already own the maximum of this item.";
            case "in_flight":
                return "Purchase already in progress.";
            case "prior_attempt_failed":
                return "Previous purchase failed. Refresh and retry.";
            case "confirm_exhausted_retries":
                return "Server timed out confirming. Refresh and check your inventory.";
            case "rollback_failed_after_transfer_refused":
                return "On-chain transfer failed; rollback also failed. Queued for review.";
            case "session_superseded":
                return "Signed in elsewhere. Reconnect your wallet.";
            case "account_banned":
                return "Account is banned. Contact support.";
            default:
                return string.IsNullOrEmpty(code) ? "Purchase failed." : "Failed: " + code;
        }
    }

    /// <summary>
    /// The MC list adds "out_of_stock" and leaves out the CC-only codes. Codes such as
    /// "cc_transfer_failed" fall to the generic "Failed: " text here.
    /// </summary>
    private static string SpendMcReasonToText(string code)
    {
        switch (code)
        {
            case "item_cap_exceeded":
                return "You already own the maximum of this item.";
            case "out_of_stock":
                return "Out of stock. Wait for the shop to restock.";
            case "in_flight":
                return "Purchase already in progress.";
            case "prior_attempt_failed":
                return "Previous purchase failed. Refresh and retry.";
            case "confirm_exhausted_retries":
                return "Server timed out confirming. Refresh and check your inventory.";
            case "session_superseded":
                return "Signed in elsewhere. Reconnect your wallet.";
            case "account_banned":
                return "Account is banned. Contact support.";
            default:
                return string.IsNullOrEmpty(code) ? "Purchase failed." : "Failed: " + code;
        }
    }

    // ----- STORE STOREFRONT PANEL -----

    private void BuildStorePanel(Transform parent)
    {
        // Backdrop panel + subtle dark vignette.
        storePanel = UITheme.MakePanel(parent, "StorePanel");
        // A full-stretch black overlay at 30% alpha darkens the backdrop and takes no pointer
        // events.
        GameObject vignetteObj = new GameObject("Vignette", typeof(RectTransform), typeof(Image));
        vignetteObj.transform.SetParent(storePanel.transform, false);
        RectTransform vignetteRt = vignetteObj.GetComponent<RectTransform>();
        vignetteRt.anchorMin = Vector2.zero;
        vignetteRt.anchorMax = Vector2.one;
        vignetteRt.offsetMin = Vector2.zero;
        vignetteRt.offsetMax = Vector2.zero;
        Image vignetteImg = vignetteObj.GetComponent<Image>();
        vignetteImg.sprite = UITheme.GetWhitePixel();
        vignetteImg.color = new Color(0f, 0f, 0f, 0.3f);
        vignetteImg.raycastTarget = false;

        // Tabs are built before sections, so storeSectionTabs and storeSectionUnderlines are
        // already filled when BuildStoreSections calls SwitchStoreSection.
        BuildStoreHeader(storePanel.transform);
        BuildStoreTabs(storePanel.transform);
        BuildStoreSections(storePanel.transform);
        BuildStoreFooter(storePanel.transform);

        // The panel is built hidden and stays so until something activates it.
        storePanel.SetActive(false);
    }

    private void BuildStoreHeader(Transform parent)
    {
        // The header fills the top 10% of the panel's height.
        GameObject header = new GameObject("StoreHeader", typeof(RectTransform));
        header.transform.SetParent(parent, false);
        RectTransform headerRt = header.GetComponent<RectTransform>();
        headerRt.anchorMin = new Vector2(0f, 0.9f);
        headerRt.anchorMax = new Vector2(1f, 1f);
        headerRt.offsetMin = Vector2.zero;
        headerRt.offsetMax = Vector2.zero;

        // Hairline accent under the header.
        GameObject hairLine = new GameObject("HairLine", typeof(RectTransform), typeof(Image));
        // The line is 1 unit tall on the header's bottom edge, inset 4% on each side. Raising it
        // half a unit keeps it inside the header.
        hairLine.transform.SetParent(headerRt, false);
        RectTransform hairRt = hairLine.GetComponent<RectTransform>();
        hairRt.anchorMin = new Vector2(0.04f, 0f);
        hairRt.anchorMax = new Vector2(0.96f, 0f);
        hairRt.sizeDelta = new Vector2(0f, 1f);
        hairRt.anchoredPosition = new Vector2(0f, 0.5f);
        Image hairImg = hairLine.GetComponent<Image>();
        hairImg.sprite = UITheme.GetWhitePixel();
        hairImg.color = new Color(UITheme.AccentPrimary.r, UITheme.AccentPrimary.g, UITheme.AccentPrimary.b, 0.25f);
        hairImg.raycastTarget = false;

        // The back button takes 4% to 18% of the header's width and calls OnStoreBackClicked.
        MakeIconButton(headerRt, "BackBtn", "  ◀  BACK", new Vector2(0.04f, 0.2f), new Vector2(0.18f, 0.78f), UITheme.BgCard, UITheme.TextPrimary,
            OnStoreBackClicked);

        Text titleText = UITheme.MakeText(headerRt, "Title", "STORE", 56, TextAnchor.MiddleCenter, UITheme.TextPrimary);
        // The plain "STORE" text set by MakeText is replaced with the letter-spaced version.
        titleText.text = UITheme.SpaceLetters("STORE", 6);
        RectTransform titleRt = titleText.GetComponent<RectTransform>();
        titleRt.anchorMin = new Vector2(0.3f, 0f);
        titleRt.anchorMax = new Vector2(0.7f, 1f);
        titleRt.offsetMin = Vector2.zero;
        titleRt.offsetMax = Vector2.zero;
        // Heavier dark outline keeps the header readable over the backdrop.
        Outline titleOutline = titleText.GetComponent<Outline>();
        // The outline is tuned only when MakeText added one.
        if (titleOutline != null)
        {
            titleOutline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            titleOutline.effectDistance = new Vector2(3f, -3f);
        }

        // Currency pills (MC + CC): icon on the left, amount on the right.
        storeMcAmountText = BuildCurrencyPill(headerRt, "McPill", new Vector2(0.7f, 0.2f), new Vector2(0.83f, 0.78f),
            UITheme.GetMcIcon(), UITheme.AccentGold, GetMcDisplay());
        storeCcAmountText = BuildCurrencyPill(headerRt, "CcPill", new Vector2(0.84f, 0.2f), new Vector2(0.97f, 0.78f),
            UITheme.GetCcIcon(), UITheme.AccentPrimary, GetCcDisplay());
    }

    private void BuildStoreTabs(Transform parent)
    {
        // The tab strip sits between 83% and 90% of the panel's height, directly under the header.
        GameObject tabs = new GameObject("StoreTabs", typeof(RectTransform));
        tabs.transform.SetParent(parent, false);
        RectTransform tabsRt = tabs.GetComponent<RectTransform>();
        tabsRt.anchorMin = new Vector2(0f, 0.83f);
        tabsRt.anchorMax = new Vector2(1f, 0.9f);
        tabsRt.offsetMin = Vector2.zero;
        tabsRt.offsetMax = Vector2.zero;

        // Floating-text tabs: label plus a thin accent underline; the button itself paints nothing.
        float tabArea = 0.08f;
        // Three equal tabs share 0.08 to 0.92: each is 0.84 / 3 = 0.28 wide, giving 0.08 to 0.36,
        // 0.36 to 0.64 and 0.64 to 0.92.
        float eachTab = (0.92f - tabArea) / 3f;
        for (int i = 0; i < 3; i++)
        {
            // A for loop shares one variable across all iterations, so each listener needs its own
            // copy; capturing i directly would pass 3 to every tab.
            int sectionIndex = i;
            float tabMin = tabArea + eachTab * i;
            float tabMax = tabMin + eachTab;

            GameObject tabObj = new GameObject("Tab_" + i, typeof(RectTransform), typeof(Image), typeof(Button));
            tabObj.transform.SetParent(tabsRt, false);
            RectTransform tabRt = tabObj.GetComponent<RectTransform>();
            tabRt.anchorMin = new Vector2(tabMin, 0.1f);
            tabRt.anchorMax = new Vector2(tabMax, 0.95f);
            // An 8-unit inset on each side leaves gaps between neighboring tabs.
            tabRt.offsetMin = new Vector2(8f, 0f);
            tabRt.offsetMax = new Vector2(-8f, 0f);
            Image tabImg = tabObj.GetComponent<Image>();
            // Near-transparent fill so the tab still receives clicks.
            tabImg.color = new Color(0f, 0f, 0f, 0.001f);
            tabImg.raycastTarget = true;
            Button tabBtn = tabObj.GetComponent<Button>();
            tabBtn.targetGraphic = tabImg;
            tabBtn.onClick.AddListener(() => SwitchStoreSection(sectionIndex));
            // Tab indices 0 to 2 match StoreSectionLabels and the storeSectionContents entries
            // filled in BuildStoreSections.
            storeSectionTabs[i] = tabBtn;

            Text tabText = UITheme.MakeText(tabObj.transform, "Label", StoreSectionLabels[i], 24, TextAnchor.MiddleCenter, UITheme.TextSecondary);
            RectTransform tabTextRt = tabText.GetComponent<RectTransform>();
            tabTextRt.anchorMin = Vector2.zero;
            tabTextRt.anchorMax = Vector2.one;
            tabTextRt.offsetMin = Vector2.zero;
            tabTextRt.offsetMax = Vector2.zero;

            // The underline is 3 units tall across 15% to 85% of the tab's width, on its bottom
            // edge. It is kept per tab in storeSectionUnderlines.
            GameObject underlineObj = new GameObject("Underline", typeof(RectTransform), typeof(Image));
            underlineObj.transform.SetParent(tabObj.transform, false);
            RectTransform underlineRt = underlineObj.GetComponent<RectTransform>();
            underlineRt.anchorMin = new Vector2(0.15f, 0f);
            underlineRt.anchorMax = new Vector2(0.85f, 0f);
            underlineRt.sizeDelta = new Vector2(0f, 3f);
            underlineRt.anchoredPosition = new Vector2(0f, 1.5f);
            Image underlineImg = underlineObj.GetComponent<Image>();
            // A sliced rounded sprite keeps the corners undistorted when stretched across the tab.
            underlineImg.sprite = UITheme.GetRoundedRect(2);
            underlineImg.type = Image.Type.Sliced;
            underlineImg.color = UITheme.AccentPrimary;
            underlineImg.raycastTarget = false;
            storeSectionUnderlines[i] = underlineObj;
        }
    }

    private void BuildStoreSections(Transform parent)
    {
        // Section content fills 8% to 83% of the panel's height, between the tab strip and the
        // bottom 8%.
        GameObject sections = new GameObject("StoreSections", typeof(RectTransform));
        sections.transform.SetParent(parent, false);
        RectTransform sectionsRt = sections.GetComponent<RectTransform>();
        sectionsRt.anchorMin = new Vector2(0f, 0.08f);
        sectionsRt.anchorMax = new Vector2(1f, 0.83f);
        sectionsRt.offsetMin = Vector2.zero;
        sectionsRt.offsetMax = Vector2.zero;

        // Section indices must match the tab order: 0 pets and skins, 1 passes, 2 coin packs.
        storeSectionContents[0] = BuildPetsSkinsSection(sectionsRt);
        storeSectionContents[1] = BuildPassesSection(sectionsRt);
        storeSectionContents[2] = BuildCoinPacksSection(sectionsRt);

        // Applies the initial visible section from currentStoreSection.
        SwitchStoreSection(currentStoreSection);
    }

    private GameObject BuildPetsSkinsSection(RectTransform parent)
    {
        // A single skin card with a live preview.
        GameObject section = new GameObject("Section_PetsSkins", typeof(RectTransform));
        section.transform.SetParent(parent, false);
        RectTransform sectionRt = section.GetComponent<RectTransform>();
        sectionRt.anchorMin = Vector2.zero;
        sectionRt.anchorMax = Vector2.one;
        sectionRt.offsetMin = Vector2.zero;
        sectionRt.offsetMax = Vector2.zero;

        // Ownership is read once here, so the card's labels and click handler do not change until
        // the section is rebuilt.
        bool ybotOwned = IsSkinOwned(StorePreviewSkinId);
        // The card spans 5% to 22% of the width and 30% to 55% of the height. When the skin is
        // owned, the price and badge read "✓ OWNED", no icon sprite is passed, the accent is
        // emerald and the click handler is null; otherwise it shows "100" with the CC icon, a
        // "NEW" badge and OnYbotPurchaseClicked.
        GameObject skinCard = BuildStandardCard(sectionRt, new Vector2(0.05f, 0.3f), new Vector2(0.22f, 0.55f),
            "YBOT", "Unlockable character", "A sleek blue Guardian. More skins land here over time.",
            ybotOwned ? "✓ OWNED" : "100",
            ybotOwned ? (Sprite)null : UITheme.GetCcIcon(),
            ybotOwned ? UITheme.AccentEmerald : UITheme.AccentPrimary,
            ybotOwned ? "✓ OWNED" : "NEW",
            UITheme.AccentEmerald,
            ybotOwned ? (System.Action)null : OnYbotPurchaseClicked);
        // The skin preview is attached to the card object that BuildStandardCard returned.
        AttachStoreSkinPreview(skinCard);

        return section;
    }
}
