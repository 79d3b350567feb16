using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Guild and run jobs against the server stand-in: J11 quests and the G license sign-up, J12 history and bank, J17 run seed, J27 forfeit on
// death, J23 quest samples, J25 the pet's server-kept XP, J28 boss-wave extraction and its parked retry with J10's boss-reward RETRY,
// J30 parked run snapshot.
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

    // J28 and J10: the wave-10 extraction is submitted and its boss rewards claimed; the server's first transfer fails
    // and the Guild's RETRY pays it. The next extraction, with the server down, is parked, and after a restart the
    // sign-in sends it and claims its boss rewards by the wave it carries.
    [Fact]
    public void ABossWaveExtractionIsPaidWithAFailedRewardRetriedAndParkedWhileTheServerIsDown()
    {
        using var world = new World();
        string addresses;
        using (var server = new Server(failPayouts: 1))
        {
            addresses = System.Environment.GetEnvironmentVariable("GAME_URL_MAP");
            SignIn(world);
            world.Click("SKIP FOR NOW");
            // CONTINUE from the wave-10 checkpoint, skipping the boss: the portals open at once.
            GameManager.Instance.StartRun(10, false, true);
            world.Until(() => BossPortal.Instance.IsActive(), 30f, "the boss-wave portals");
            WalkTo(world, BossPortal.Instance.ExtractPortalTransform.position);
            world.Until(() => world.Shows("MC banked"), 30f, "the accepted submission");
            world.Until(() => world.Log.Any(l => l.Contains("ClaimBossRewards OK paid=1 skipped=0 failed=1")), 20f, "wave 10 paid, wave 5 failed");
            world.Until(() => world.Shows("HOLD TO RETURN"), 10f, "the results' return");
            world.Hold(Key.Enter, 2f);
            world.Until(() => world.Shows("FRESH RUN"), 10f, "the hub");
            world.Click("ADVENTURER'S GUILD");
            world.Until(() => world.Shows("1 pending boss rewards from 1 run"), 20f, "the retry banner");
            world.Click("RETRY");
            world.Until(() => world.Shows("Claimed 1 reward group"), 20f, "the retried reward");
            Assert.False(world.Shows("pending boss rewards"));
            world.Click("BACK");
            // The refreshed progression holds the paid boss waves: CHARACTER → UNLOCKS.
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
        // The game starts again and a server is back: the sign-in sends the parked submission and claims waves 5 and 10,
        // the first transfer failing again. The Guild, opened once the sign-in's quest refresh is no longer fresh (8 s), shows
        // RETRY when its own refresh comes.
        world.Boot();
        using var back = new Server(failPayouts: 1);
        world.Click("CONNECT WALLET");
        world.Click("ACCEPT");
        world.Until(() => !RunLedger.HasPending, 30f, "the parked submission sent");
        world.Until(() => world.Log.Count(l => l.Contains("ClaimBossRewards OK paid=1 skipped=0 failed=1")) == 2, 20f, "the boss rewards for waves 5 and 10");
        world.Seconds(9f);
        if (world.Button("SKIP FOR NOW") != null) world.Click("SKIP FOR NOW");
        world.Click("ADVENTURER'S GUILD");
        world.Until(() => world.Shows("1 pending boss rewards from 1 run"), 20f, "the retry banner on the first visit");
    }

    // J11 and J27: the tour opens the quest board to a new player; a contract above the player's rank is refused, an MC
    // contract is taken and abandoned (double click), taken again with the tutorial cull, and after a run lost to
    // death the server has forfeited it while the cull stands, not met by a run that killed no slime.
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
    public void GuildQuestsAreTakenAbandonedAndForfeitedOnDeathAndTheCullWantsKills()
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

        // Back in the tour, the cull stands but is not met: the submitted run killed no slime.
        world.Click("BACK");
        world.Click("BACK");
        world.Click("RESUME TUTORIAL");
        world.Until(() => TutorialManager.IsTourActive, 20f, "the resumed tour");
        world.Seconds(1);   // the resumed step sends the player home first
        OpenQuests(world);
        Assert.True(world.Shows("0 / 5") && world.Shows("IN PROGRESS"));
        Assert.Null(world.Button("TURN IN"));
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

    // J23, J11 and J25: a sample contract (its tax whole CC) taken with four samples banked by an earlier run, and a
    // bought Orby equipped: slimes drop the samples, and the run that picked one up and then lost the tree carries it
    // to the server, which completes the contract for TURN IN, keeps the Orby in the pet slot and gives it the run's
    // kills as XP.
    [Fact]
    public void ASampleContractCountsTheRunsSamplesForTurnInAndTheEquippedPetKeepsTheRunsXp()
    {
        using var server = new Server();
        using var world = new World(boot: false);
        var device = ProvingRunOnRecord(server);
        device.Call("claim-g-license");
        device.Call("submit-extract", "{\"run_id\":\"gel\",\"samples\":[{\"item_id\":\"slime_sample\",\"count\":4}]}");
        world.Boot();
        SignIn(world);
        world.Click("SKIP FOR NOW");
        OpenQuests(world);
        world.Click("Slime Samples");
        Assert.True(world.Shows("Guild tax: 1 CC"));
        world.Click("PAY 1 CC TAX");
        world.Until(() => world.Shows("ACTIVE CONTRACTS   1/5"), 20f, "the sample contract");
        Assert.True(world.Shows("4 / 5"));
        world.Click("BACK");
        world.Click("BACK");
        InventoryManager.Instance.AddToInventory(ShopItemType.Orby, 1);
        InventoryManager.Instance.EquipPet(ShopItemType.Orby);
        world.Click("FRESH RUN");
        world.Until(() => world.Shows("CORES"), 10f, "the run HUD");

        // Orby (given as the offline loot test gives it) shoots the slimes down; the player walks to a sample, then
        // leaves the run from the pause menu, a lost run as the tree's fall would be.
        Transform player = PlayerController3D.Instance.transform;
        world.Until(() =>
        {
            if (world.Button("AUTO PICK") != null) world.Click("AUTO PICK");
            if (world.Button("NEXT WAVE") != null && !BaseEnemyAI.ActiveEnemies.Any(e => e != null && e.IsAlive() && !(e is WaveSpawnPortal))) world.Click("NEXT WAVE");
            var target = Object.FindObjectsByType<EnemySamplePickup>(FindObjectsSortMode.None).FirstOrDefault(p => p.isActiveAndEnabled);
            Vector3 d = target != null ? target.transform.position - player.position : Vector3.zero;
            if (QuestSystem.Instance.GetPendingRunSampleCount(QuestSampleType.SlimeSample) == 0 && new Vector2(d.x, d.z).magnitude > 0.8f)
                world.Hold(Mathf.Abs(d.x) > Mathf.Abs(d.z) ? (d.x > 0 ? Key.D : Key.A) : (d.z > 0 ? Key.W : Key.S), 0.1f);
            return QuestSystem.Instance.GetPendingRunSampleCount(QuestSampleType.SlimeSample) > 0 && world.Button("AUTO PICK") == null;
        }, 400f, "a sample picked up");
        // A level-up landing as the pause menu opens holds the run: its card is taken and the menu asked again.
        world.Until(() =>
        {
            if (world.Button("AUTO PICK") != null) world.Click("AUTO PICK");
            else if (world.Button("ABANDON RUN") != null) world.Click("ABANDON RUN");
            else if (!world.Shows("RUN ABORTED")) world.Hold(Key.Escape, 0.1f);
            return world.Shows("RUN ABORTED");
        }, 20f, "the run left");
        world.Until(() => world.Shows("MC banked"), 20f, "the accepted submission");
        world.Until(() => world.Shows("HOLD TO RETURN"), 10f, "the results' return");
        world.Hold(Key.Enter, 2f);
        world.Until(() => world.Shows("FRESH RUN"), 10f, "the hub");
        OpenQuests(world);
        world.Until(() => world.Shows("5 / 5  COMPLETE"), 20f, "the contract complete");
        world.Click("TURN IN");
        world.Until(() => world.Shows("Reward claimed: 3 CC"), 20f, "the turn-in");
        Assert.True(world.Shows("ACTIVE CONTRACTS   0/5"));

        // The pet as the server keeps it is the one the refresh after the run restored.
        int level = PetSystem.Instance.OrbyLevel, xp = PetSystem.Instance.OrbyXP;
        var account = ServerAccountTests.Account(server);
        Assert.Equal("orby", account.GetProperty("pet_slot_item").GetString());
        Assert.Equal(level, account.GetProperty("equipped_pet_level").GetInt32());
        Assert.Equal(xp, account.GetProperty("equipped_pet_xp").GetInt64());
        Assert.True(level > 1 || xp > 0, "the run's kills as XP");
        Assert.Equal(1f, account.GetProperty("total_ccore_spent").GetSingle(), 3);   // the tax the board named
    }
}
