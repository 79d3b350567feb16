using System.IO;
using System.Linq;
using LANTALOR.Upscaling.Framework;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// J01-J05, J15 and J36 offline: the boot hooks, GameManager's bootstrap, the title, the hub and its screens.
[Collection("Engine")]
public class BootAndHubTests
{
    // J01
    [Fact]
    public void BootWipesAnOlderBuildsProgressOnceAndTheGuardDropsAnUpscalerThatNeverStarts()
    {
        var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        urp.renderScale = 0.67f; // the lowered scale the upscaler was to fill
        using var world = new World();
        var upscaler = UnityEngine.Object.FindFirstObjectByType<LANTALORUpscaler>();
        Engine.Step(20);
        Assert.True(upscaler.enabled, "the guard gives the upscaler 30 frames");
        Engine.Step(15);
        Assert.False(upscaler.enabled);
        Assert.Equal(1f, urp.renderScale);
        Assert.Null(GameObject.Find("[UpscalerSupportGuard]"));

        // What an older build left (cores, stats, a hub potion, a bag potion, samples) is wiped on this build's first
        // launch, and only then.
        world.Relaunch(("edge_local_data_version", "0.9.0"), ("meta_cores", "5000"), ("pSTR", 3), ("inv_hub_HealthPotion", 2),
            ("inv_bag_0_HealthPotion", 1), ("quest_SlimeSample", 3));
        Assert.Equal(0, MetaProgression.Instance.permanentCores);
        Assert.Equal(0, PlayerPrefs.GetInt("pSTR", 0));
        Assert.Equal(0, InventoryManager.Instance.GetCountAt(ShopItemType.HealthPotion, InventoryManager.LocHub));
        Assert.Equal(0, InventoryManager.Instance.GetCountAt(ShopItemType.HealthPotion, InventoryManager.LocBag(0)));
        Assert.Equal(0, InventoryManager.Instance.GetQuestSampleCount(QuestSampleType.SlimeSample));
        Assert.Equal(Application.version, PlayerPrefs.GetString("edge_local_data_version", ""));
        PlayerPrefs.SetString("meta_cores", "5000");
        PlayerPrefs.Save();
        world.Boot();
        Assert.Equal(5000, MetaProgression.Instance.permanentCores);
    }

    // J02
    [Fact]
    public void GameManagerMakesEachManagerOnceWarmsThePoolsAndHoldsTheBootPauseUntilTheFirstRun()
    {
        using var world = new World();
        world.Seconds(1f);
        static void Once<T>() where T : Component =>
            Assert.Single(UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        Once<PauseManager>(); Once<MetaProgression>(); Once<BossPortal>(); Once<DeathRestartUI>(); Once<RunResultsUI>();
        Once<MainMenuUI>(); Once<SaveStateManager>(); Once<TouchJoystick>(); Once<PoolManager>(); Once<HitEffectManager>();
        Once<SFXManager>(); Once<InventoryManager>(); Once<GameInputManager>(); Once<DropCombiner>();
        Once<CharacterSkinManager>(); Once<PetSystem>(); Once<PetLevelUpUI>(); Once<RunLedger>();
        Once<LocalRandomDropAuthority>(); Once<RunSaveManager>(); Once<PauseMenuUI>(); Once<MainThreadDispatcher>();
        Once<WalletManager>();
        Assert.Equal(250, UnityEngine.Object.FindObjectsByType<XPOrb>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length);
        Assert.Equal(300, UnityEngine.Object.FindObjectsByType<MonsterCore>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length);

        // The world stands still under the title and in the hub; the first run sets it going.
        Assert.Equal(0f, Time.timeScale);
        float t = Time.time;
        world.ToHub();
        Assert.Equal(t, Time.time);
        world.Click("FRESH RUN");
        world.Seconds(1f);
        Assert.False(PauseManager.Instance.IsPaused);
        Assert.True(Time.time > t + 0.5f);
    }

    // J03
    [Fact]
    public void TheFirstLaunchAsksForTheDisclosureThenPlayOfflineFadesFromTheTitleIntoTheHub()
    {
        using (var declined = new World())
        {
            Assert.True(declined.Shows("SECURITY DISCLOSURE"));
            Assert.False(declined.Shows("S U R V I V E"));
            declined.Click("DECLINE");
            Assert.True(Engine.QuitRequested);
        }

        using var world = new World();
        world.Click("ACCEPT");
        Assert.True(world.Shows("S U R V I V E") && world.Shows("THE WORLD OF ECON"));
        Assert.Null(world.Button("PLAY OFFLINE"));
        world.Until(() => world.Button("PLAY OFFLINE") != null, 4f, "the buttons");
        Assert.False(world.Button("PLAY OFFLINE").IsInteractable());
        world.Click("PLAY OFFLINE");
        Assert.True(WalletManager.Instance.IsLocalMode);
        Assert.True(world.Shows("PLAYING OFFLINE"));
        Assert.False(world.Shows("FRESH RUN"));
        world.Until(() => world.Shows("FRESH RUN"), 3f, "the hub after the fade");
        Assert.Null(TitleScreen.Instance);

        // Once accepted, the disclosure is not asked again.
        world.Boot();
        world.Seconds(0.5f);
        Assert.False(world.Shows("SECURITY DISCLOSURE"));
        Assert.True(world.Shows("S U R V I V E"));
    }

    // J04, and the rule that navigation forward and back returns to the screen it came from.
    [Fact]
    public void HubScreensGoBackToWhereTheyCameFromAndTheArrowFollowsTheKeys()
    {
        using var world = new World();
        world.ToHub();
        foreach (var label in new[] { "FRESH RUN", "STORE", "CHARACTER", "LOADOUT", "HOW TO PLAY", "ADVENTURER'S GUILD", "SETTINGS" })
        {
            Assert.NotNull(world.Button(label));
        }
        Assert.Null(world.Button("CONTINUE"));
        Assert.Null(world.Button("DISCONNECT"));

        world.Click("ADVENTURER'S GUILD");
        world.Click("SHOP");
        Assert.True(world.Shows("Item Shop"));
        world.Click("BACK");
        Assert.True(world.Shows("Pick a service"));
        world.Click("BACK");
        Assert.True(world.Shows("RECENT ACTIVITY"));

        world.Click("LOADOUT");
        world.Click("CARDS");
        Assert.False(world.Shows("Build your run"));
        world.Hold(Key.Escape, 0.05f);
        Assert.True(world.Shows("Build your run"));
        world.Hold(Key.Escape, 0.05f);
        Assert.True(world.Shows("RECENT ACTIVITY"));

        // The arrow starts on FRESH RUN; down steps over the hidden CONTINUE to STORE, which Enter opens.
        world.Hold(Key.S, 0.05f);
        world.Hold(Key.Enter, 0.05f);
        Assert.True(world.Shows("PETS & SKINS"));
        world.Hold(Key.Escape, 0.05f);
        world.Hold(Key.W, 0.05f);
        world.Hold(Key.Enter, 0.05f);
        Assert.True(world.Shows("SOUND EFFECTS"));
    }

    // J05, and the rule that the fresh-run warning's YES stays locked for its countdown.
    [Fact]
    public void FreshRunWarnsOfLootOnTheGroundAndItsYesStaysLockedForTheCountdown()
    {
        using var world = new World();
        PlayerPrefs.SetInt("meta_checkpointWave", 10); // as a wave-10 extraction left it
        PlayerPrefs.Save();
        world.Boot();
        world.ToHub();
        // XP that run left on the ground, dropped as the game drops it. A boss wave's kills are out of a test's reach.
        for (int i = 0; i < 3; i++)
        {
            var orb = PoolManager.Instance.GetXPOrb();
            orb.GetComponent<XPOrb>().ReinitFromPool(new Vector3(12f + i, 0f, 12f), 10);
            orb.SetActive(true);
        }

        world.Click("FRESH RUN");
        Assert.True(world.Shows("loot will be lost"));
        Assert.False(world.Button("YES").IsInteractable());
        world.Seconds(3.5f);
        Assert.True(world.Shows("YES (1)"));
        Assert.False(world.Button("YES").IsInteractable());
        world.Seconds(0.5f);
        Assert.True(world.Button("YES").IsInteractable());
        world.Click("YES");
        Assert.False(PoolManager.Instance.AnyLootActive);
        world.Until(() => WaveManager.Instance.CurrentWave == 1, 40f, "wave 1");
    }

    // J15
    [Fact]
    public void HowToPlayTabsAndSettingsThatOutlastARestart()
    {
        using var world = new World();
        world.ToHub();
        world.Click("HOW TO PLAY");
        Assert.True(world.Shows("WASD"));
        world.Click("COMBAT");
        Assert.True(world.Shows("auto-fire") && !world.Shows("WASD"));
        world.Click("BACK");

        world.Click("SETTINGS");
        Slider("SfxSlider").value = 0.3f; // dragged
        Slider("MusicSlider").value = 0.8f;
        Assert.True(world.Shows("30%") && world.Shows("80%"));
        Assert.False(world.Shows("FPS"));
        ClickNamed(world, "FpsToggleBox");
        ClickNamed(world, "AutoLevelToggleBox");
        world.Click("NEXT");
        // The cap paces the frame loop, and the readout in the corner shows it.
        Assert.Equal(120, Application.targetFrameRate);
        world.Seconds(1f);
        Assert.True(world.Shows("120 FPS"), "the frame-rate readout");
        world.Click("BACK");

        world.Boot();
        Assert.Equal(120, Application.targetFrameRate);
        world.ToHub();
        world.Click("SETTINGS");
        Assert.Equal(0.3f, Slider("SfxSlider").value, 3);
        Assert.Equal(0.8f, Slider("MusicSlider").value, 3);
        Assert.Equal(0.8f, SettingsAudio.MusicVolume, 3);
        Assert.True(world.Shows("120"));
        Assert.Equal(2, world.Texts().Count(t => t == "X"));
        Assert.True(SettingsPlay.AutoLevelUp && SettingsDisplay.ShowFps);

        world.Click("REPLAY TUTORIAL");
        Assert.True(world.Shows("Replay the starting tutorial?"));
        world.Click("YES");
        Assert.True(world.Shows("RECENT ACTIVITY"));
        Assert.True(TutorialManager.Instance.IsRunning);
        // The replay can be skipped, which counts as done.
        world.Click("SKIP TOUR");
        Assert.False(TutorialManager.Instance.IsRunning);
        Assert.True(UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents, "keys and pads drive the menus again");
        Assert.True(TutorialState.IsComplete);
    }

    static Slider Slider(string name) =>
        UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).Single(s => s.name == name && UiQuery.IsVisible(s));

    // The tick boxes have no label; a player finds them beside their captions.
    static void ClickNamed(World world, string name)
    {
        var box = UiQuery.VisibleButtons().Single(b => b.name == name || b.transform.parent.name == name);
        Assert.True(UiQuery.Click(box));
        world.Seconds(0.1f);
    }

    // J36
    [Fact]
    public void ResetAllDeletesEveryProgressionKeyAndTheParkedRunAndCountsThem()
    {
        using var world = new World();
        world.FreshRun();
        world.Until(() => WaveManager.Instance.CurrentWave == 1, 40f, "wave 1"); // its start saves the run snapshot
        // An update lands: its first launch parks the open run for upload and wipes the rest.
        PlayerPrefs.SetString("edge_local_data_version", "0.9.0");
        PlayerPrefs.Save();
        world.Boot();
        string parked = Path.Combine(world.DataDir, "parked_run_snapshot.json");
        world.FreshRun();
        world.Until(() => WaveManager.Instance.CurrentWave == 1, 40f, "wave 1");

        PlayerPrefs.SetInt("ybot_owned_local", 1); // as a YBOT purchase leaves it
        var keys = new[] { "EdgeRunSnapshot", "EdgeRunSnapshotSig", "tutorial_offer_count", "pSTR", "pAtkSlots", "ybot_owned_local" };
        Assert.All(keys, key => Assert.True(PlayerPrefs.HasKey(key), key));
        Assert.True(LocalAccountReset.ResetAll() >= keys.Length);
        Assert.False(File.Exists(parked));
        Assert.All(keys, key => Assert.False(PlayerPrefs.HasKey(key), key));
        Assert.Equal(0, LocalAccountReset.ResetAll());
    }
}
