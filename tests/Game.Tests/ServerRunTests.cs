using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Guild and run jobs against the server stand-in: J11 quests and the G license sign-up, J12 history and bank, J17 run seed, J27 forfeit on
// death, J23 quest samples, J28 boss-wave extraction and its parked retry, J30 parked run snapshot.
[Collection("Engine")]
public class ServerRunTests
{
    static void SignIn(World world)
    {
        world.Click("ACCEPT");
        world.Click("CONNECT WALLET");
        world.Until(() => WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated, 20f, "sign-in");
        world.Until(() => world.Shows("FRESH RUN"), 20f, "hub");
    }

    // The quest board refreshes from the server as it opens; its buttons wait until the loading toast goes.
    static void OpenQuests(World world)
    {
        world.Click("ADVENTURER'S GUILD");
        world.Click("QUESTS");
        world.Until(() => !world.Shows("Loading contracts"), 30f, "the contracts");
    }

    // Steers the player with the movement keys until it stands at the point.
    static void WalkTo(World world, Vector3 target)
    {
        Transform player = PlayerController3D.Instance.transform;
        for (int i = 0; i < 300; i++)
        {
            // Level-up cards from the start at a later wave pause the run: let the game pick them.
            if (world.Button("AUTO PICK") != null) world.Click("AUTO PICK");
            Vector3 d = target - player.position;
            if (new Vector2(d.x, d.z).magnitude < 1f) return;
            Key key = Mathf.Abs(d.x) > Mathf.Abs(d.z) ? (d.x > 0 ? Key.D : Key.A) : (d.z > 0 ? Key.W : Key.S);
            world.Hold(key, 0.15f);
        }
        Assert.Fail($"the player stopped at {player.position}, short of {target}");
    }

    [Fact]
    public void GuildBankConvertsMcToCcAndHistoryListsTheConversion()
    {
        using var server = new Server();
        using var world = new World();
        SignIn(world);
        world.Click("SKIP FOR NOW");
        world.Click("ADVENTURER'S GUILD");
        world.Click("GUILD BANK");
        world.Until(() => world.Shows("Balance: 5,000 MC"), 10f, "the bank with the server's MC");
        world.Click("-");
        world.Click("CONVERT");
        world.Until(() => world.Shows("Balance: 1,250 MC"), 20f, "the conversion");
        world.Until(() => world.Shows("Converted 3.000 CC"), 10f, "the transaction chip");
        world.Click("BACK");
        world.Click("HISTORY");
        world.Until(() => world.Shows("3,750 MC → 3 CC"), 20f, "the conversion in the history");
    }

    [Fact]
    public void ASignedInRunPlaysTheSeedTheServerIssued()
    {
        using var server = new Server();
        using var world = new World();
        SignIn(world);
        world.Click("SKIP FOR NOW");
        world.Click("FRESH RUN");
        world.Until(() => WaveManager.Instance.CurrentRunSeed != 0, 20f, "the server's run seed");
        string issued = world.Log.Single(l => l.Contains("run_start OK"));
        Assert.EndsWith("seed=" + WaveManager.Instance.CurrentRunSeed.ToString("x16"), issued);
    }

    [Fact]
    public void ARunSnapshotParkedByAnUpdateIsUploadedAtSignIn()
    {
        using var server = new Server();
        using var world = new World();
        world.FreshRun();
        world.Until(() => PlayerPrefs.HasKey("EdgeRunSnapshot"), 30f, "the wave-start snapshot");
        string snapshot = PlayerPrefs.GetString("EdgeRunSnapshot", "");
        // The next launch is of another build: the marker the earlier build left differs from this version.
        PlayerPrefs.SetString("edge_local_data_version", "0.9.0");
        PlayerPrefs.Save();
        world.Boot();
        string parked = Path.Combine(world.DataDir, "parked_run_snapshot.json");
        Assert.True(File.Exists(parked), "the update wipe parks the snapshot");
        Assert.False(PlayerPrefs.HasKey("EdgeRunSnapshot"));
        // The disclosure was accepted on the title before; this session asks again at the sign-in.
        world.Click("CONNECT WALLET");
        world.Click("ACCEPT");
        world.Until(() => !File.Exists(parked), 20f, "the upload");
        // The login sync brings the server's run save back: the uploaded snapshot.
        world.Until(() => PlayerPrefs.GetString("EdgeRunSnapshot", "") == snapshot, 20f, "the server's run save");
    }

    [Fact]
    public void ABossWaveExtractionIsSubmittedAndPaidAndParkedWhileTheServerIsDown()
    {
        using var world = new World();
        string addresses;
        using (var server = new Server())
        {
            addresses = System.Environment.GetEnvironmentVariable("GAME_URL_MAP");
            SignIn(world);
            world.Click("SKIP FOR NOW");
            // CONTINUE from the wave-10 checkpoint, skipping the boss: the portals open at once.
            GameManager.Instance.StartRun(10, false, true);
            world.Until(() => BossPortal.Instance.IsActive(), 30f, "the boss-wave portals");
            WalkTo(world, BossPortal.Instance.ExtractPortalTransform.position);
            world.Until(() => world.Shows("MC banked"), 30f, "the accepted submission");
            world.Until(() => world.Log.Any(l => l.Contains("ClaimBossRewards OK paid=2")), 20f, "the boss rewards for waves 5 and 10");
            world.Until(() => world.Shows("HOLD TO RETURN"), 10f, "the results' return");
            world.Hold(Key.Enter, 2f);
            world.Until(() => world.Shows("FRESH RUN"), 10f, "the hub");
            // After the extract the refreshed progression holds the paid boss waves: CHARACTER → UNLOCKS.
            world.Click("CHARACTER");
            world.Click("UNLOCKS");
            world.Until(() => world.Shows("2 / 40 cleared"), 20f, "the paid boss waves");
        }

        // The server has stopped and its address answers nothing: the next extraction is parked on disk.
        System.Environment.SetEnvironmentVariable("GAME_URL_MAP", addresses);
        GameManager.Instance.StartRun(10, false, true);
        world.Until(() => BossPortal.Instance.IsActive(), 30f, "the boss-wave portals again");
        WalkTo(world, BossPortal.Instance.ExtractPortalTransform.position);
        world.Until(() => world.Shows("retrying in background"), 40f, "the parked submission");
        Assert.True(RunLedger.HasPending);
        // A server is back: the background loop signs in again and sends the parked submission.
        using var back = new Server();
        world.Until(() => !RunLedger.HasPending, 90f, "the parked submission sent");
        Assert.True(world.Shows("MC banked"));
    }

    // J11 and J27: the tour opens the quest board to a new player; a contract above the player's rank is refused, an MC
    // contract is taken and abandoned (double click), taken again with the tutorial cull, and after a run lost to
    // death the server has forfeited it while the cull stands complete, to be turned in.
    // An earlier session of this wallet (the world's data folder holds its key) submitted a run that cleared the
    // proving trials the server counts: level 10, two bosses, a card upgraded.
    static ServerAccountTests.Device ProvingRunOnRecord(Server server)
    {
        var device = new ServerAccountTests.Device(server);
        device.Call("run-start", "{\"run_id\":\"proving\"}");
        device.Call("submit-extract", "{\"run_id\":\"proving\",\"extracted\":true,\"alive\":true,\"wave_reached\":10,"
            + "\"run_level\":10,\"cards_upgraded\":1,\"kills\":[{\"type\":\"Boss\"},{\"type\":\"Boss\"}]}");
        return device;
    }

    [Fact]
    public void GuildQuestsAreTakenAbandonedForfeitedOnDeathAndTurnedIn()
    {
        using var server = new Server();
        using var world = new World();
        SignIn(world);
        world.Click("TAKE THE TOUR");
        OpenQuests(world);

        world.Click("Slime Samples");
        Assert.True(world.Shows("Requires a G license."));
        Assert.False(world.Button("LOCKED").IsInteractable());
        world.Click("CLOSE");

        world.Click("Splitter Cull");
        world.Click("PAY 200 MC");
        world.Until(() => world.Shows("ACTIVE CONTRACTS   1/5"), 20f, "the accepted contract");
        world.Click("X");
        world.Click("OK?");
        world.Until(() => world.Shows("Abandoned: Splitter Cull"), 20f, "the abandon");
        Assert.True(world.Shows("ACTIVE CONTRACTS   0/5"));

        world.Click("Splitter Cull");
        world.Click("PAY 200 MC");
        world.Until(() => world.Shows("ACTIVE CONTRACTS   1/5"), 20f, "the contract taken again");
        world.Click("Slime Culling");
        world.Click("ACCEPT");
        world.Until(() => world.Shows("ACTIVE CONTRACTS   2/5"), 20f, "the tutorial cull");

        // Leave the tour (hold Escape), and lose a run: the idle guardian falls.
        world.Hold(Key.Escape, 2.5f);
        world.Click("BACK");
        world.Click("BACK");
        world.Click("FRESH RUN");
        world.Until(() => world.Shows("HOLD TO RETURN"), 120f, "the death results");
        world.Hold(Key.Enter, 2f);
        world.Until(() => !QuestSystem.Instance.HasActiveContract("splitter_cull"), 20f, "the forfeit on death");

        // Without a G license the board gives way to the proving quest.
        OpenQuests(world);
        world.Click("ACCEPT PROVING QUEST");
        world.Until(() => world.Shows("QUEST IN PROGRESS"), 5f, "the proving quest");

        // Back in the tour, the submitted run finished the cull: TURN IN pays it.
        world.Click("BACK");
        world.Click("BACK");
        world.Click("RESUME TUTORIAL");
        world.Until(() => TutorialManager.IsTourActive, 20f, "the resumed tour");
        world.Seconds(1);   // the resumed step sends the player home first
        OpenQuests(world);
        Assert.True(world.Shows("5 / 5  COMPLETE"));
        long mc = MetaProgression.Instance.permanentCores;
        world.Click("TURN IN");
        world.Until(() => world.Shows("ACTIVE CONTRACTS   0/5"), 20f, "the turn-in");
        Assert.Equal(mc + 25000, MetaProgression.Instance.permanentCores);
    }

    [Fact]
    public void AProvingRunOnRecordOpensTheSignUpThatClaimsTheGLicense()
    {
        using var server = new Server();
        using var world = new World(boot: false);
        ProvingRunOnRecord(server);
        world.Boot();
        SignIn(world);
        world.Click("SKIP FOR NOW");
        OpenQuests(world);
        world.Until(() => world.Shows("Proving Quest cleared"), 10f, "the cleared proving quest");
        world.Click("SIGN UP AS ADVENTURER");
        world.Until(() => world.Shows("Welcome, Adventurer"), 20f, "the sign-up");
        Assert.True(QuestSystem.Instance.HasGLicense);
        world.Until(() => world.Shows("Slime Samples"), 20f, "the quest board");
        Assert.False(world.Shows("REQUIRES G LICENSE"));
        var account = ServerAccountTests.Account(server);
        Assert.True(account.GetProperty("has_g_license").GetBoolean());
    }

    // J23: with a sample contract taken, slimes drop its samples, and the ones picked up count toward it.
    [Fact]
    public void ASampleContractMakesSlimesDropSamplesThatCount()
    {
        using var server = new Server();
        using var world = new World(boot: false);
        ProvingRunOnRecord(server).Call("claim-g-license");
        world.Boot();
        SignIn(world);
        world.Click("SKIP FOR NOW");
        OpenQuests(world);
        world.Click("Slime Samples");
        world.Click("ACCEPT");
        world.Until(() => world.Shows("ACTIVE CONTRACTS   1/5"), 20f, "the sample contract");
        world.Click("BACK");
        world.Click("BACK");
        InventoryManager.Instance.AddToInventory(ShopItemType.Orby, 1);
        InventoryManager.Instance.EquipPet(ShopItemType.Orby);
        world.Click("FRESH RUN");
        world.Until(() => world.Shows("CORES"), 10f, "the run HUD");

        // Orby (given as the offline loot test gives it) shoots the slimes down; the player walks to the samples.
        Transform player = PlayerController3D.Instance.transform;
        world.Until(() =>
        {
            if (world.Button("AUTO PICK") != null) world.Click("AUTO PICK");
            if (world.Button("NEXT WAVE") != null && !BaseEnemyAI.ActiveEnemies.Any(e => e != null && e.IsAlive() && !(e is WaveSpawnPortal))) world.Click("NEXT WAVE");
            var target = Object.FindObjectsByType<EnemySamplePickup>(FindObjectsSortMode.None).FirstOrDefault(p => p.isActiveAndEnabled);
            Vector3 d = target != null ? target.transform.position - player.position : Vector3.zero;
            if (new Vector2(d.x, d.z).magnitude > 0.8f)
                world.Hold(Mathf.Abs(d.x) > Mathf.Abs(d.z) ? (d.x > 0 ? Key.D : Key.A) : (d.z > 0 ? Key.W : Key.S), 0.1f);
            return QuestSystem.Instance.GetTotalSampleCount(QuestSampleType.SlimeSample) > 0;
        }, 120f, "a slime sample picked up");
    }
}
