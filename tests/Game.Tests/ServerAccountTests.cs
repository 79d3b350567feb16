/*
 * Each test starts its own server process and game world, seeds the wallet's account on the server
 * through a Device that signs in with the same wallet and calls server functions directly, then
 * signs the game in through the title screen, drives the UI, and checks both the game's managers
 * and the account read back from the server. Order matters: seeding calls come before SignIn so
 * the login sync picks them up, and Account is read last because its sign-in takes the session
 * away from the game. The xUnit "Engine" collection keeps these tests from running in parallel
 * with others in that collection.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Game.Shell.Backend;
using Solana.Unity.SDK;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// The signed-in wallet's account on the server stand-in: crash reports, stats, selling, the item shop, the store,
// sessions and the login sync (J01 crash report, J07, J08, J13, J14, J16, J29).
[Collection("Engine")]
public class ServerAccountTests
{
    // Another device with the same wallet: the desktop wallet's key in the world's data folder signs a fresh
    // login message, which auth-verify turns into a token (and so supersedes any older session of the wallet).
    internal sealed class Device
    {
        /// <summary>
        /// The server this device talks to; its Url is the base of every function path.
        /// </summary>
        readonly Server server;
        /// <summary>
        /// Bearer token from auth-verify, sent with every Call; it belongs to this device's
        /// session, not the game's.
        /// </summary>
        readonly string token;

        public Device(Server server)
        {
            this.server = server;
            // The constructor signs a fresh login message as soon as the device exists, so
            // creating a Device is what supersedes the game's session.
            var wallet = new DesktopBrowserWallet(RpcCluster.DevNet, "", null, false);
            string address = wallet.Login().Result.PublicKey.Key;
            string body = JsonSerializer.Serialize(new { wallet = address, signature = wallet.LastLogin.Signature, message = wallet.LastLogin.Message });
            // auth-verify is posted without a bearer; a reply without a "token" property makes
            // GetProperty throw and fails the test here.
            token = Post("auth-verify", body, null).GetProperty("token").GetString();
        }

        /// <summary>
        /// Call with no JSON sends an empty object, as set-tutorial-done and get-progression need.
        /// </summary>
        public JsonElement Call(string function, string json = "{}") => Post(function, json, token);

        /// <summary>
        /// Sends one POST and blocks on its result; the reply is parsed whatever its status code,
        /// so a refusal comes back as JSON for the caller to inspect.
        /// </summary>
        JsonElement Post(string function, string json, string bearer)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, server.Url + "/functions/v1/" + function)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            // The header is added only when a bearer is given, which is how auth-verify reaches
            // the server unauthenticated.
            if (bearer != null) request.Headers.Add("Authorization", "Bearer " + bearer);
            string answer = http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            // Clone gives an element that no longer depends on the parsed document, so it can be
            // returned and read later.
            return JsonDocument.Parse(answer).RootElement.Clone();
        }
    }

    // The account as the server keeps it, read by a fresh sign-in (which ends the game's session: read it last).
    internal static JsonElement Account(Server server) => new Device(server).Call("get-progression");

    /// <summary>
    /// Sums the counts of every inventory row for this item kept at "hub"; rows at other locations,
    /// such as the pet slot, are ignored, and an absent item yields 0.
    /// </summary>
    static int Count(JsonElement account, string item) => account.GetProperty("inventory").EnumerateArray()
        .Where(r => r.GetProperty("item").GetString() == item && r.GetProperty("location").GetString() == "hub")
        .Sum(r => r.GetProperty("count").GetInt32());

    /// <summary>
    /// Title to hub: accept, connect, wait until the wallet is authenticated and the hub shows
    /// FRESH RUN, then dismiss the optional SKIP FOR NOW prompt if it is there.
    /// </summary>
    static void SignIn(World world)
    {
        world.Click("ACCEPT");
        world.Click("CONNECT WALLET");
        world.Until(() => WalletManager.Instance.IsAuthenticated, 20f, "sign-in");
        world.Until(() => world.Shows("FRESH RUN"), 20f, "hub");
        if (world.Button("SKIP FOR NOW") != null) world.Click("SKIP FOR NOW");
    }

    // Letter-spaced labels ("C O M I N G  S O O N") read without their spaces.
    static string Squeeze(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c) && c != '\u200A'));

    /// <summary>
    /// Both sides are squeezed, so "COIN PACKS - COMING SOON" matches however the label spaces its
    /// letters.
    /// </summary>
    static bool ShowsSpaced(World world, string text) =>
        world.Texts().Any(t => t != null && Squeeze(t).Contains(Squeeze(text)));

    // A visible button in the object named `under` (a card, a modal, a panel), as a pointer would pick it there.
    static void ClickIn(World world, string under, string label = "")
    {
        // Find is a local function so it is rerun after the wait; a button found earlier could be
        // replaced when the UI rebuilds. An empty label matches any interactable button under the
        // named object, since every string contains "".
        Button Find() => UiQuery.VisibleButtons().FirstOrDefault(b => b.IsInteractable()
            && b.GetComponentsInParent<Transform>().Any(t => t.name == under)
            && Squeeze(UiQuery.LabelOf(b)).Contains(Squeeze(label)));
        // Waits up to 10 s for the button to appear, then asserts that the click took.
        world.Until(() => Find() != null, 10f, $"button '{label}' in {under}");
        Assert.True(UiQuery.Click(Find()), $"click on '{label}' in {under}");
        // A short pause lets the click's effect reach the UI before the next step looks for it.
        world.Seconds(0.1f);
    }

    /// <summary>
    /// A Debug.LogError after sign-in must reach report-crash with the breadcrumbs: scene, "menu"
    /// state, the last server call and its status, and the wallet.
    /// </summary>
    [Fact]
    public void AnErrorLogPostsACrashReportWithBreadcrumbs()
    {
        using var server = new Server();
        using var world = new World();
        SignIn(world);
        Debug.LogError("ledger went negative");
        // The same endpoint answers a GET with the reports it holds, which is polled until the
        // message appears.
        world.Until(() => server.Get("/functions/v1/report-crash").Contains("ledger went negative"), 30f, "the crash report");
        // Single fails the test if the one error was reported twice or not at all.
        var report = JsonDocument.Parse(server.Get("/functions/v1/report-crash")).RootElement.EnumerateArray()
            .Single(r => r.GetProperty("message").GetString() == "ledger went negative");
        var context = report.GetProperty("context");
        Assert.Equal("error", report.GetProperty("kind").GetString());
        Assert.False(string.IsNullOrEmpty(context.GetProperty("scene").GetString()));
        Assert.Equal("menu", context.GetProperty("gameState").GetString());
        Assert.False(string.IsNullOrEmpty(context.GetProperty("lastServerCall").GetString()));
        Assert.Equal("HTTP 200", context.GetProperty("lastServerStatus").GetString());
        Assert.Equal(WalletManager.Instance.WalletAddress, context.GetProperty("wallet").GetString());
    }

    /// <summary>
    /// Seeding a run_level of 10 leaves points to spend; the assertions here and in the other tests
    /// imply 11 in all, so 3 spent leave 8.
    /// </summary>
    [Fact]
    public void ApplySpendsStatPointsOnTheServer()
    {
        using var server = new Server();
        using var world = new World();
        var device = new Device(server);
        device.Call("submit-extract", "{\"run_id\":\"r1\",\"wave_reached\":10,\"extracted\":true,\"run_level\":10}");
        SignIn(world);
        world.Click("CHARACTER");
        ClickIn(world, "CPlus_STR");
        ClickIn(world, "CPlus_STR");
        ClickIn(world, "CPlus_VIT");
        world.Click("APPLY");
        // The local count drops at once on APPLY; the server's copy is checked only after the game
        // has heard back.
        Assert.Equal(8, PlayerStats.Instance.unspentStatPoints);
        // The crash breadcrumbs keep the last server call the game heard back from.
        world.Until(() => JsonUtility.ToJson(CrashReporter.Context).Contains("\"lastServerCall\":\"spend-stat-points\""), 30f, "the server's answer");
        var account = Account(server);
        Assert.Equal(2, account.GetProperty("permanent_str").GetInt32());
        Assert.Equal(1, account.GetProperty("permanent_vit").GetInt32());
        Assert.Equal(8, account.GetProperty("unspent_points").GetInt32());
    }

    /// <summary>
    /// Six Hi-Potions sold in three steps: 1, then HALF of the 5 left (rounded down to 2, as the
    /// SELL 2 label shows), then ALL (3).
    /// </summary>
    [Fact]
    public void InventorySellsOneHalfAndAllAfterConfirming()
    {
        using var server = new Server();
        using var world = new World();
        var device = new Device(server);
        device.Call("submit-extract", "{\"run_id\":\"r1\",\"wave_reached\":3,\"extracted\":true,"
            + "\"inventory_after\":[{\"item\":\"hi_potion\",\"location\":\"hub\",\"count\":6}]}");
        SignIn(world);
        world.Click("CHARACTER");
        world.Click("INVENTORY");
        world.Until(() => world.Shows("OWN 6"), 30f, "six Hi-Potions in storage");

        ClickIn(world, "QChip_1");
        ClickIn(world, "SellBtn", "SELL 1");
        Assert.True(world.Shows("CONFIRM SELL"));
        // Cancelling the confirm must leave the count at 6, so no sale is sent before confirming.
        ClickIn(world, "InvConfirmModal", "CANCEL");
        world.Seconds(1f);
        Assert.Equal(6, InventoryManager.Instance.GetInventoryCount(ShopItemType.HiPotion));
        ClickIn(world, "SellBtn", "SELL 1");
        ClickIn(world, "InvConfirmModal", "SELL 1");
        world.Until(() => world.Shows("Sold 1× Hi-Potion"), 30f, "one sold");

        ClickIn(world, "QChip_HALF");
        ClickIn(world, "SellBtn", "SELL 2");
        ClickIn(world, "InvConfirmModal", "SELL 2");
        world.Until(() => world.Shows("Sold 2× Hi-Potion"), 30f, "half sold");

        ClickIn(world, "QChip_ALL");
        ClickIn(world, "SellBtn", "SELL 3");
        ClickIn(world, "InvConfirmModal", "SELL 3");
        world.Until(() => world.Shows("Sold 3× Hi-Potion"), 30f, "the rest sold");
        Assert.Equal(0, InventoryManager.Instance.GetInventoryCount(ShopItemType.HiPotion));
        // Each Hi-Potion sold adds 900 MC to a 5,000 balance, so 6 sold give 10,400, and the
        // server's balance must agree.
        Assert.Equal(5000 + 6 * 900, MetaProgression.Instance.permanentCores);
        var account = Account(server);
        Assert.Equal(0, Count(account, "hi_potion"));
        Assert.Equal(5000 + 6 * 900, account.GetProperty("total_mc_balance").GetInt64());
    }

    // Cards: 0 Health Potion, 1 Hi-Potion (1,500 MC / 1.2 CC), 2 Super Potion (5,000 MC / 4 CC), 3 Stat Gem, …, 6 Pickaxe (0.8 CC).
    [Fact]
    public void ItemShopBuysForMcAndForCcAfterConfirming()
    {
        using var server = new Server();
        using var world = new World();
        // Converting 1,250 MC leaves 3,750 of 5,000 and gives 1 CC, the same 1,250-per-CC rate the
        // guild bank uses later (125,000 MC to 100 CC).
        new Device(server).Call("convert-mc-to-cc", "{\"mc_amount\":1250}");
        SignIn(world);
        world.Click("GUILD");
        world.Click("SHOP");
        world.Until(() => world.Shows("MC: 3,750"), 30f, "the shop with 3,750 MC");

        ClickIn(world, "ShopBuyMc_1");
        // 3,750 minus the 1,500 MC price leaves 2,250; the second buy leaves 750.
        world.Until(() => world.Shows("MC: 2,250"), 30f, "a Hi-Potion bought for MC");
        // The server's cap (game-config's item_max_count_hi_potion, 99) lets a second one through.
        ClickIn(world, "ShopBuyMc_1");
        world.Until(() => world.Shows("MC: 750"), 30f, "a second Hi-Potion");
        Assert.Equal(2, InventoryManager.Instance.GetInventoryCount(ShopItemType.HiPotion));
        // At 750 MC the 5,000 MC Super Potion button must be disabled rather than refused by the
        // server.
        Assert.False(GameObject.Find("ShopBuyMc_2").GetComponentInChildren<Button>().IsInteractable(), "Super Potion is out of MC reach");

        ClickIn(world, "ShopBuyCc_6");
        Assert.True(world.Shows("Confirm CC Purchase"));
        // CC buys go through a confirm modal; the Pickaxe takes 0.8 of the 1 CC.
        ClickIn(world, "InvConfirmModal", "CONFIRM");
        world.Until(() => world.Shows("Bought Pickaxe"), 30f, "the transaction chip");
        ClickIn(world, "SolanaTxBar");
        // Clicking the transaction bar opens an explorer link, recorded in the world's log.
        Assert.Contains(world.Log, line => line.StartsWith("[open url] https://explorer.solana.com/tx/"));
        ClickIn(world, "ShopBuyCc_2");
        ClickIn(world, "InvConfirmModal", "CONFIRM");
        // The Super Potion's 4 CC exceeds the 0.2 CC left, so the server refuses and the refusal
        // code shows on the chip.
        world.Until(() => world.Shows("insufficient_cc"), 30f, "the refused CC buy on its chip");

        var account = Account(server);
        Assert.Equal(2, Count(account, "hi_potion"));
        Assert.Equal(1, Count(account, "pickaxe"));
        Assert.Equal(0, Count(account, "super_potion"));
        Assert.Equal(750, account.GetProperty("total_mc_balance").GetInt64());
        // 1 CC paid minus 0.8 spent leaves 0.2, compared to three decimal places since both are
        // floats.
        Assert.Equal(0.2f, account.GetProperty("total_ccore_paid").GetSingle() - account.GetProperty("total_ccore_spent").GetSingle(), 3);
    }

    /// <summary>
    /// Seeds 3 STR and 2 DEX on the server, then has the Stat Gem hand all 11 points back as
    /// unspent.
    /// </summary>
    [Fact]
    public void StatGemHeldResetsTheStatsOnTheServer()
    {
        using var server = new Server();
        using var world = new World();
        var device = new Device(server);
        device.Call("submit-extract", "{\"run_id\":\"r1\",\"wave_reached\":10,\"extracted\":true,\"run_level\":10}");
        device.Call("spend-stat-points", "{\"permanent_stats\":{\"str\":3,\"dex\":2}}");
        SignIn(world);
        world.Click("GUILD");
        world.Click("SHOP");
        ClickIn(world, "ShopBuyMc_3");
        world.Until(() => world.Shows("HOLD TO RESET"), 30f, "the stat gem overlay");
        // The mouse held down on HOLD TO RESET for its 3 s.
        var corners = new Vector3[4];
        ((RectTransform)GameObject.Find("HoldResetBtn").transform).GetWorldCorners(corners);
        // The pointer goes to the centre of the button's rect (corners 0 and 2 are opposite)
        // before the press.
        InputState.SetMousePosition((corners[0] + corners[2]) / 2f);
        InputState.PressMouse(0);
        // 3.5 s holds past the 3 s the reset needs.
        world.Seconds(3.5f);
        InputState.ReleaseMouse(0);
        world.Until(() => PlayerStats.Instance.unspentStatPoints == 11, 30f, "the points back to unspent");
        var account = Account(server);
        Assert.Equal(0, account.GetProperty("permanent_str").GetInt32());
        Assert.Equal(11, account.GetProperty("unspent_points").GetInt32());
        Assert.Equal(2, account.GetProperty("stat_gem_free_resets_remaining").GetInt32());
    }

    /// <summary>
    /// The seeded 120,000 MC plus the 5,000 balance make the 125,000 MAX converts into 100 CC.
    /// </summary>
    [Fact]
    public void StoreSaysComingSoonAndBuysYbotOnceTheWalletHoldsTheCc()
    {
        using var server = new Server();
        using var world = new World();
        new Device(server).Call("submit-extract", "{\"run_id\":\"r1\",\"wave_reached\":3,\"cores_claimed\":120000,\"extracted\":true}");
        SignIn(world);
        world.Click("STORE");
        ClickIn(world, "StorePanel", "LOCK IN $5");
        Assert.True(world.Shows("LIFETIME PASS COMING SOON"));
        ClickIn(world, "StorePanel", "COIN PACKS");
        Assert.True(ShowsSpaced(world, "COIN PACKS - COMING SOON"));
        ClickIn(world, "StorePanel", "PETS & SKINS");
        ClickIn(world, "Section_PetsSkins", "BUY");
        // Before converting the wallet has no CC, so the first YBOT buy is refused and the game
        // shows the refusal.
        world.Until(() => world.Shows("NOT ENOUGH CRYSTAL CORES"), 30f, "the 402 refusal");

        world.Click("BACK");
        world.Click("GUILD");
        world.Click("GUILD BANK");
        world.Click("MAX");
        world.Click("CONVERT");
        world.Until(() => world.Shows("CC Balance: 100"), 30f, "100 CC after converting 125,000 MC");
        world.Click("BACK");
        world.Click("BACK");
        world.Click("STORE");
        ClickIn(world, "Section_PetsSkins", "BUY");
        world.Until(() => world.Shows("Y-BOT UNLOCKED!"), 30f, "the YBOT purchase");
        Assert.True(ShowsSpaced(world, "✓ OWNED"));
        var account = Account(server);
        Assert.Contains("ybot", account.GetProperty("owned_skins").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(100f, account.GetProperty("total_ccore_spent").GetSingle(), 3);   // the 100 CC the card names
    }

    /// <summary>
    /// The second device's sign-in supersedes the game's session; the game learns this only on its
    /// next server call, here the BUY.
    /// </summary>
    [Fact]
    public void ASecondSignInElsewhereSupersedesTheSessionUntilReconnectAndDisconnectReturnsToTheTitle()
    {
        using var server = new Server();
        using var world = new World();
        SignIn(world);
        world.Click("STORE");
        ClickIn(world, "StorePanel", "PETS & SKINS");

        // The same wallet signs in on another device and buys YBOT there.
        var device = new Device(server);
        // The other device funds the wallet to 100 CC and buys YBOT, so after reconnecting the
        // game's own buy must be refused as already owned.
        device.Call("submit-extract", "{\"run_id\":\"r1\",\"wave_reached\":3,\"cores_claimed\":120000,\"extracted\":true}");
        device.Call("convert-mc-to-cc", "{\"mc_amount\":125000}");
        device.Call("purchase-skin", "{\"skin_id\":\"ybot\"}");

        ClickIn(world, "Section_PetsSkins", "BUY");
        world.Until(() => world.Shows("SIGNED IN ELSEWHERE"), 30f, "the session superseded overlay");
        Assert.False(WalletManager.Instance.IsAuthenticated);
        // RECONNECT signs the game in again, which in turn supersedes the device's session.
        world.Click("RECONNECT");
        world.Until(() => WalletManager.Instance.IsAuthenticated, 20f, "the session taken back");
        Assert.False(world.Shows("SIGNED IN ELSEWHERE"));
        ClickIn(world, "Section_PetsSkins", "BUY");
        world.Until(() => world.Shows("ALREADY UNLOCKED"), 30f, "the 409 refusal");

        world.Click("BACK");
        world.Click("DISCONNECT WALLET");
        world.Until(() => world.Shows("CONNECT WALLET") && world.Shows("PLAY OFFLINE"), 20f, "the title again");
        Assert.False(world.Shows("FRESH RUN"));
        Assert.False(WalletManager.Instance.IsConnected);
        // Disconnecting also clears the remembered wallet address from PlayerPrefs.
        Assert.Equal("", PlayerPrefs.GetString("edge_last_wallet_address", ""));
    }

    /// <summary>
    /// Seeds MC, a level, items, a pet's XP, stats, the tutorial flag, a saved run and a CC
    /// conversion, then checks that the login sync copies each into the game.
    /// </summary>
    [Fact]
    public void LoginSyncTakesTheServersAccountAndTheChainBalance()
    {
        using var server = new Server();
        using var world = new World();
        var device = new Device(server);
        // A run with Sprout in the pet slot: the stand-in counts each of its 60 kills as 1 XP for the equipped pet,
        // level 2 (50 XP) and 10 over.
        device.Call("submit-extract", "{\"run_id\":\"r1\",\"wave_reached\":10,\"cores_claimed\":3000,\"extracted\":true,\"run_level\":10,"
            + "\"total_kills\":60,\"inventory_after\":[{\"item\":\"hi_potion\",\"location\":\"hub\",\"count\":2},"
            + "{\"item\":\"pickaxe\",\"location\":\"hub\",\"count\":1},{\"item\":\"sprout\",\"location\":\"pet\",\"count\":1}]}");
        // Spending 4 of the 11 points on VIT leaves the 7 unspent checked after sign-in.
        device.Call("spend-stat-points", "{\"permanent_stats\":{\"vit\":4}}");
        device.Call("set-tutorial-done");
        string runSave = "{\"run_id\":\"r2\",\"wave\":7,\"cores\":120,\"kills\":30,\"run_level\":5,\"time_alive\":300.0,\"saved_at_utc\":\"2026-01-01T00:00:00Z\"}";
        device.Call("save-run", JsonSerializer.Serialize(new { run_save = runSave }));
        // Leaves 5,000 plus 3,000 claimed minus 1,250 converted, the 6,750 MC waited for below,
        // and 1 CC on the chain.
        device.Call("convert-mc-to-cc", "{\"mc_amount\":1250}");
        // The flag is unset locally before sign-in, so only the sync can set it.
        Assert.False(TutorialState.IsComplete);

        SignIn(world);
        world.Until(() => MetaProgression.Instance.permanentCores == 6750, 30f, "the server's MC");
        Assert.Equal(9, MetaProgression.Instance.creditedLevel);
        Assert.Equal(2, InventoryManager.Instance.GetInventoryCount(ShopItemType.HiPotion));
        Assert.Equal(1, InventoryManager.Instance.GetInventoryCount(ShopItemType.Pickaxe));
        Assert.Equal(4, PlayerStats.Instance.permanentVIT);
        Assert.Equal(7, PlayerStats.Instance.unspentStatPoints);
        Assert.Equal((2, 10), (PetSystem.Instance.SproutLevel, PetSystem.Instance.SproutXP));
        Assert.Equal(ShopItemType.Sprout, InventoryManager.Instance.GetPetSlot());
        Assert.True(TutorialState.IsComplete);
        // The saved run comes back as the same string that was saved.
        Assert.Equal(runSave, PlayerPrefs.GetString("EdgeRunSnapshot", ""));
        // The chain balance is kept in millionths of a CC, so 1 CC reads as 1,000,000.
        world.Until(() => WalletManager.Instance.CachedCcoreDust == 1_000_000, 30f, "1 CC read from the chain");
        world.Click("GUILD");
        Assert.True(world.Shows("CC Balance: 1"));
    }
}
