using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// J07-J10 and J13's offline part: the hub's menus, played offline on what earlier sessions left; and the rule that a
// shop buy with too little MC is refused before any server call.
[Collection("Engine")]
public class MenuJobTests
{
    // Moves the menu's selection arrow as the arrow keys do (one step per press; the menu repeats at most every 0.2 s).
    static void Arrow(World world, Key key, int steps)
    {
        for (int i = 0; i < steps; i++)
        {
            world.Hold(key, 0.05f);
            // Waiting 0.2 s after each 0.05 s press lets the next press count as a new step, so
            // steps = 7 moves the arrow seven places.
            world.Seconds(0.2f);
        }
    }

    /// <summary>
    /// Finds the BUY MC button whose parent is named "ShopBuyMc_" plus the card number, e.g. card 3
    /// gives "ShopBuyMc_3"; First throws if that card is not visible, so the shop must be open.
    /// </summary>
    static Button ShopBuyMc(int card) => UiQuery.VisibleButtons().First(b => b.transform.parent.name == "ShopBuyMc_" + card);

    [Fact]
    public void CharacterSpendsPointsOfflineSwitchesTabsAndTurnsThePreview()
    {
        using var world = new World();
        world.Relaunch(("pUnspent", 3));
        world.ToHub();
        world.Click("CHARACTER");
        // Two plus and one minus leave one point pending; APPLY then gives STR 1, drops unspent
        // from 3 to 2, and saves 2 under pUnspent.
        world.Click("CPlus_STR");
        world.Click("CPlus_STR");
        world.Click("CMinus_STR");
        Assert.True(world.Shows("+1 point pending"));
        world.Click("APPLY");
        Assert.Equal(1, PlayerStats.Instance.permanentSTR);
        Assert.Equal(2, PlayerStats.Instance.unspentStatPoints);
        Assert.Equal(2, PlayerPrefs.GetInt("pUnspent", -1));

        var model = GameObject.Find("PreviewModel").transform;
        float yaw = model.eulerAngles.y;
        // A 192-pixel horizontal drag should turn the model by -36 degrees; the test lets 0.1 s
        // pass before reading the angle and wraps the expected yaw into 0 to 360 with
        // Mathf.Repeat.
        Object.FindFirstObjectByType<CharacterPreviewDragHandler>().OnDrag(new PointerEventData(EventSystem.current) { delta = new Vector2(192f, 0f) });
        world.Seconds(0.1f);
        Assert.Equal(Mathf.Repeat(yaw - 36f, 360f), model.eulerAngles.y, 1);

        world.Click("UNLOCKS");
        Assert.True(world.Shows("BOSS WAVE MILESTONES") && !world.Shows("COMBAT STATS"));
        world.Click("STATS");
        Assert.True(world.Shows("COMBAT STATS"));
        world.Click("INVENTORY");
        Assert.True(world.Shows("Run Bag"));

        // The applied point outlives a relaunch.
        world.Relaunch();
        Assert.Equal(1, PlayerStats.Instance.permanentSTR);
        Assert.Equal(2, PlayerStats.Instance.unspentStatPoints);
    }

    [Fact]
    public void InventoryFiltersLoadsTheRunBagAndEquipsPetAndBag()
    {
        using var world = new World();
        world.Relaunch(("inv_hub_HealthPotion", 2), ("inv_hub_Orby", 1), ("inv_hub_BagTier2", 1));
        world.ToHub();
        world.Click("CHARACTER");
        world.Click("INVENTORY");
        var inv = InventoryManager.Instance;
        Assert.Equal(ShopItemType.BagTier2, inv.GetBagSlot());

        // The HEAL filter shows the potion's cell but not Orby's.
        world.Click("HEAL");
        Assert.True(world.Button("Cell_HealthPotion") != null && world.Button("Cell_Orby") == null);
        world.Click("Cell_HealthPotion");
        // Loading takes one potion out of the stock (2 to 1); CarryX_0 empties bag slot 0 and puts
        // it back (1 to 2).
        world.Click("LOAD INTO RUN BAG");
        Assert.Equal(ShopItemType.HealthPotion, inv.GetBagSlotType(0));
        Assert.Equal(1, inv.GetInventoryCount(ShopItemType.HealthPotion));
        world.Click("CarryX_0");
        Assert.Equal(ShopItemType.Empty, inv.GetBagSlotType(0));
        Assert.Equal(2, inv.GetInventoryCount(ShopItemType.HealthPotion));

        world.Click("ALL");
        world.Click("Cell_Orby");
        world.Click("EQUIP AS PET");
        Assert.Equal(ShopItemType.Orby, inv.GetPetSlot());
        // Equipping the starter bag returns Bag Tier II to the inventory, so its count becomes 1.
        world.Click("Cell_StarterBag");
        world.Click("EQUIP BAG");
        Assert.Equal(ShopItemType.StarterBag, inv.GetBagSlot());
        Assert.Equal(1, inv.GetInventoryCount(ShopItemType.BagTier2));
        Assert.True(world.Shows("0 / 1"));
    }

    [Fact]
    public void LoadoutShowsCardsEquipmentAndEquipsPets()
    {
        using var world = new World();
        world.Relaunch(("inv_hub_Orby", 1), ("inv_hub_Sprout", 1));
        world.ToHub();
        world.Click("LOADOUT");
        world.Click("CARDS");
        // All 27 cards are listed; the PERK filter narrows this to 11 and hides Fire.
        Assert.True(world.Shows("27 / 27"));
        world.Click("PERK");
        Assert.True(world.Shows("11 / 27") && world.Button("Fire") == null);
        world.Click("The Dove");
        Assert.True(world.Shows("1.10x FAVOR XP gain"));
        world.Click("< BACK");
        world.Click("EQUIPMENT");
        Assert.True(world.Shows("1 ITEM SLOT") && world.Shows("Bag Tier II (2 slots)"));
        world.Click("< BACK");

        world.Click("PETS");
        Assert.True(world.Shows("Orby"));
        world.Click("EQUIP");
        Assert.Equal(ShopItemType.Orby, InventoryManager.Instance.GetPetSlot());
        world.Click("UNEQUIP");
        Assert.Equal(ShopItemType.Empty, InventoryManager.Instance.GetPetSlot());
        world.Click("NEXT PET");
        Assert.True(world.Shows("Sprout") && world.Shows("Heals 1 HP/s"));
    }

    [Fact]
    public void GuildTilesOpenShopQuestsHistoryAndBankOffline()
    {
        using var world = new World();
        world.ToHub();
        world.Click("ADVENTURER'S GUILD");
        (string tile, string shows)[] tiles = { ("SHOP", "Item Shop"), ("QUESTS", "QUEST BOARD"), ("HISTORY", "BOUNTY HISTORY"), ("GUILD BANK", "Convert Amount") };
        foreach (var (tile, shows) in tiles)
        {
            world.Click(tile);
            Assert.True(world.Shows(shows), tile);
            world.Click("< BACK");
            Assert.True(world.Shows("Pick a service"), tile);
        }
    }

    [Fact]
    public void ItemShopOfflineShowsStockRefusesShortMcAndTheStatGemResetsWithCooldown()
    {
        using var world = new World();
        // meta_cores is saved as a string, and the two unspent points are spent below before the
        // gem is tried again.
        world.Relaunch(("meta_cores", "1200"), ("pUnspent", 2));
        world.ToHub();
        // With nothing allocated the gem offers only CANCEL, and holding Enter resets nothing and starts no cooldown.
        world.Click("ADVENTURER'S GUILD");
        world.Click("SHOP");
        Arrow(world, Key.DownArrow, 7);
        world.Hold(Key.Enter, 0.05f);
        Assert.True(world.Shows("Nothing to reset"));
        world.Hold(Key.Enter, 3.2f);
        world.Seconds(4.5f);
        Assert.True(world.Shows("Nothing to reset"));
        world.Click("CANCEL");
        // Card 3 is the Stat Gem; it stays interactable because the empty reset started no
        // cooldown.
        Assert.True(ShopBuyMc(3).IsInteractable(), "no cooldown");
        world.Click("< BACK");
        world.Click("< BACK");
        world.Click("CHARACTER");
        world.Click("CPlus_STR");
        world.Click("CPlus_STR");
        world.Click("APPLY");
        world.Click("< BACK");
        world.Click("ADVENTURER'S GUILD");
        world.Click("SHOP");
        Assert.Equal(9, UiQuery.VisibleButtons().Count(b => b.transform.parent.name.StartsWith("ShopBuyMc_")));
        Assert.True(world.Shows("Shop fully stocked") && world.Shows("MC: 1,200"));
        // With 1,200 MC the 1,500 MC Hi-Potion is locked and the 1,000 MC Pickaxe is open.
        Assert.False(ShopBuyMc(1).IsInteractable(), "Hi-Potion at 1,500 MC");
        Assert.True(ShopBuyMc(6).IsInteractable(), "Pickaxe at 1,000 MC");

        // Keys: the arrow from < BACK down to the Stat Gem's BUY MC (each card holds BUY MC and BUY CC), Enter opens
        // the gem, holding Enter resets.
        Arrow(world, Key.DownArrow, 7);
        world.Hold(Key.Enter, 0.05f);
        Assert.True(world.Shows("Your 2 allocated stat points will return to unspent."));
        world.Hold(Key.Enter, 3.2f);
        // Waits up to 6 s for the confirm dialog to close before checking the stats.
        world.Until(() => !world.Shows("RESET ALL STATS?"), 6f, "the reset");
        Assert.Equal(0, PlayerStats.Instance.permanentSTR);
        // Unspent went 2 to 0 when applied, and the reset returns both points, so it is 2 again
        // while STR is back to 0.
        Assert.Equal(2, PlayerStats.Instance.unspentStatPoints);
        Assert.True(world.Shows("WAIT 4:5"));
        Assert.False(ShopBuyMc(3).IsInteractable(), "the gem cools down");
    }

    // The client refuses a buy it cannot afford without asking the server; the server would answer a refused
    // buy with a reason the shop shows as a toast.
    [Fact]
    public void ShopBuyWithTooLittleMcIsRefusedBeforeAnyServerCall()
    {
        // The server starts before the World so the wallet sign-in can reach it; both are disposed
        // when the test ends.
        using var server = new Server();
        using var world = new World();
        world.Click("ACCEPT");
        world.Click("CONNECT WALLET");
        world.Until(() => world.Shows("FRESH RUN"), 20f, "hub");
        // The SKIP FOR NOW prompt does not always appear, so it is clicked only when present.
        if (world.Button("SKIP FOR NOW") != null) world.Click("SKIP FOR NOW");
        world.Click("ADVENTURER'S GUILD");
        world.Click("SHOP");
        world.Until(() => world.Shows("MC: 5,000"), 20f, "the account's 5,000 MC");
        Assert.False(ShopBuyMc(5).IsInteractable(), "Pure Water at 8,000 MC");

        // Enter on a selected button fires it even while it is locked, as the menu's keyboard selection does.
        ShopBuyMc(5).onClick.Invoke();
        // The stopwatch measures real time, not game time, so any request set off by the click has
        // 1.5 s to reach the server before the log is read.
        var clock = Stopwatch.StartNew();
        world.Until(() => clock.ElapsedMilliseconds > 1500, 600f, "1.5 s of real time");
        // Output is read under its lock so the list does not change during the checks.
        lock (server.Output)
        {
            // get-progression shows that the server logs the client's calls, so the missing
            // spend-mc line means no buy was sent.
            Assert.Contains(server.Output, l => l == "[backend] get-progression");
            Assert.DoesNotContain(server.Output, l => l == "[backend] spend-mc");
        }
        // The balance shown is still the full 5,000 MC after the refused buy.
        Assert.True(world.Shows("MC: 5,000"));
    }
}
