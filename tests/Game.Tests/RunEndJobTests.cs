using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

// J23-J28 and J30 (offline parts): loot, perks and the omni burst, pets, the pause menu, the run's end by death
// or extraction, and the saves after a run; with the rules of stacked pauses and a parked submission.
[Collection("Engine")]
public class RunEndJobTests
{
    [Fact]
    public void EscapeOpensThePauseMenuAndResumeCloses()
    {
        using var world = new World();
        world.FreshRun();
        world.Hold(Key.Escape, 0.1f);
        Assert.True(world.Shows("PAUSED"));
        Assert.Equal(0f, Time.timeScale);
        world.Click("RESUME");
        Assert.False(world.Shows("PAUSED"));
        Assert.Equal(1f, Time.timeScale);
        world.Hold(Key.Escape, 0.1f);
        world.Hold(Key.Escape, 0.1f);
        Assert.False(world.Shows("PAUSED"));
        Assert.False(PauseManager.Instance.IsPaused);

        // Leaving the run from the menu ends it as abandoned.
        world.Hold(Key.Escape, 0.1f);
        world.Click("ABANDON RUN");
        world.Until(() => world.Shows("RUN ABORTED"), 5f, "the results");
        Assert.True(GameManager.Instance.GetLastRunResult().wasAbandoned);
    }

    // The pause menu and the level-up screen ("levelUp", as LevelUpUI pushes it) hold their own keys.
    [Fact]
    public void PausesFromTwoSourcesStackAndReleaseInAnyOrder()
    {
        using var world = new World();
        world.FreshRun();
        var pause = PauseManager.Instance;
        foreach (bool menuFirst in new[] { true, false })
        {
            world.Hold(Key.Escape, 0.1f);
            pause.PushPause("levelUp");
            if (menuFirst) world.Click("RESUME"); else pause.PopPause("levelUp");
            Assert.True(pause.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            if (menuFirst) pause.PopPause("levelUp"); else world.Hold(Key.Escape, 0.1f);
            Assert.False(pause.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(world.Shows("PAUSED"));
        }
    }

    // J17 and J27: FRESH RUN sets the run up; the player trains to level 2 and walks into wave 1 until it falls; the
    // next FRESH RUN starts clean.
    [Fact]
    public void DeathPausesCleansUpCreditsOnlyAShareAndHeldConfirmReturnsToTheHub()
    {
        using var world = new World();
        world.FreshRun();
        AssertRunStarted(world);
        string firstRunId = RunLedger.Instance.CurrentRunId;
        // Train on the chest to level 2 and take the first card, then walk into wave 1 until it kills the player.
        var chest = UnityEngine.Object.FindFirstObjectByType<TrainingChest>().transform;
        PunchAt(world, () => chest.position + new Vector3(0f, 0f, 1.2f), () => world.Shows("LEVEL 2!"), 40f);
        world.Hold(Key.Digit1, 2f);
        world.Until(() =>
        {
            TakeCards(world);
            var enemy = BaseEnemyAI.ActiveEnemies.FirstOrDefault(e => e != null && e.IsAlive() && !(e is WaveSpawnPortal));
            if (enemy == null && world.Button("NEXT WAVE") != null) world.Click("NEXT WAVE");
            Steer(enemy != null ? enemy.transform.position - PlayerController3D.Instance.transform.position : Vector3.zero);
            return world.Shows("YOU HAVE FALLEN");
        }, 120f, "the results screen");
        Steer(Vector3.zero);
        Assert.True(PauseManager.Instance.IsPaused);
        Assert.DoesNotContain(BaseEnemyAI.ActiveEnemies, e => e != null && e.IsAlive());
        var result = GameManager.Instance.GetLastRunResult();
        Assert.False(result.wasExtraction);
        Assert.True(result.newLevelsReached >= 1);
        Assert.Equal(Mathf.FloorToInt(result.newLevelsReached * GameBalanceConfig.Instance.deathPointPercent), result.levelsCredited);
        Assert.True(result.levelsCredited < result.newLevelsReached);
        world.Until(() => world.Shows($"+{result.newLevelsReached} levels, {result.levelsCredited} credited") && world.Shows("HOLD TO RETURN"), 8f, "the penalty and the way out");
        world.Hold(Key.Enter, 2f);
        world.Until(() => world.Shows("FRESH RUN"), 5f, "the hub");
        Assert.True(world.Shows("YOU FELL"));

        world.Click("FRESH RUN");
        world.Until(() => world.Shows("CORES"), 10f, "the second run's HUD");
        AssertRunStarted(world);
        Assert.NotEqual(firstRunId, RunLedger.Instance.CurrentRunId);
        Assert.DoesNotContain(BaseEnemyAI.ActiveEnemies, e => e != null && e.IsAlive());
    }

    static void AssertRunStarted(World world)
    {
        world.Until(() => world.Shows("NEXT WAVE") && world.Shows("GET READY") && world.Shows("LV 1"), 5f, "the run HUD in the break before wave 1");
        Assert.Contains("[MusicPlayer] playing Run at 50% volume", world.Log);
        Assert.Equal(6, UnityEngine.Object.FindObjectsByType<DestructibleObject>(FindObjectsSortMode.None).Length);
        Assert.NotNull(GameObject.Find("TrainingChest"));
        Assert.Equal(new Vector3(0f, 1f, -15f), PlayerController3D.Instance.transform.position);
        Assert.Equal(PlayerHealth.Local.GetMaxHealth(), PlayerHealth.Local.GetCurrentHealth());
        Assert.Equal(TreeHealth.Instance.GetMaxHealth(), TreeHealth.Instance.GetCurrentHealth());
        Assert.Equal(1, ExperienceSystem.Instance.CurrentLevel);
        Assert.IsType<PunchAttack>(AttackSlotManager.Instance.GetAttackInSlot(0));
        Assert.Null(AttackSlotManager.Instance.GetAttackInSlot(1));
        Assert.False(string.IsNullOrEmpty(RunLedger.Instance.CurrentRunId));
        Assert.Equal(0UL, WaveManager.Instance.CurrentRunSeed);   // offline: the canonical local seed
        Assert.False(PauseManager.Instance.IsPaused);
    }

    // J28, J30 and J06: a run started as CONTINUE's boss prompt SKIP starts it (at the boss wave as cleared, so both
    // portals open); holding the EXTRACT portal saves the checkpoint and ends the run with full credit, and the run's
    // end writes its save. Back in the hub the recent-activity card shows the extraction, and CONTINUE lists the new
    // checkpoint, whose boss prompt FIGHT BOSS brings the wave's boss.
    [Fact]
    public void BossWaveExtractSavesTheCheckpointThatContinueThenOffersWithItsBoss()
    {
        using var world = new World();
        world.ToHub();
        Assert.Null(world.Button("CONTINUE"));
        GameManager.Instance.StartRun(10, false, true);
        ClearLevelUps(world);
        Assert.Equal(10, WaveManager.Instance.CurrentWave);
        Assert.True(world.Shows("HOLD TO BANK & LEAVE") && world.Shows("HOLD TO KEEP GOING"));
        WalkTo(world, TreeHealth.Instance.transform.position + BossPortal.ExtractOffsetFromTree);
        world.Seconds(3f);
        Assert.False(world.Shows("EXTRACTED"));
        world.Until(() => world.Shows("EXTRACTED"), 4f, "extraction");
        Assert.Equal(10, MetaProgression.Instance.highestCheckpointWave);
        var result = GameManager.Instance.GetLastRunResult();
        Assert.True(result.wasExtraction);
        Assert.Equal(result.newLevelsReached, result.levelsCredited);
        Assert.False(RunLedger.HasPending);
        Assert.Contains("\"wave_reached\":10", PlayerPrefs.GetString("EdgeSaveState", ""));
        Assert.Contains("\"wave\":10", PlayerPrefs.GetString("EdgeRunSnapshot", ""));

        world.Until(() => world.Shows("HOLD TO RETURN"), 15f, "the results");
        world.Hold(Key.Enter, 2f);
        world.Until(() => world.Shows("RECENT ACTIVITY"), 5f, "the hub");
        Assert.True(world.Shows("EXTRACTED"));
        if (world.Button("SKIP FOR NOW") != null) world.Click("SKIP FOR NOW");
        world.Click("CONTINUE");
        Assert.True(world.Shows("Checkpoint - Wave 10"));
        world.Click("Wave 10");
        Assert.True(world.Shows("SKIP"));
        world.Click("FIGHT BOSS");
        world.Until(() => WaveManager.Instance.IsBossActive(), 40f, "the wave-10 boss");
        Assert.Equal(10, WaveManager.Instance.CurrentWave);
    }

    // J28: holding the CONTINUE portal saves the checkpoint too and the run goes on to wave 11.
    [Fact]
    public void BossWaveContinuePortalSavesTheCheckpointAndTheWavesGoOn()
    {
        using var world = new World();
        world.ToHub();
        GameManager.Instance.StartRun(10, false, true);
        ClearLevelUps(world);
        WalkTo(world, TreeHealth.Instance.transform.position + BossPortal.ContinueOffsetFromTree);
        world.Until(() => !BossPortal.Instance.IsActive(), 8f, "the continue portal");
        Assert.Equal(10, MetaProgression.Instance.highestCheckpointWave);
        Assert.False(world.Shows("EXTRACTED"));
        world.Click("NEXT WAVE");
        world.Until(() => WaveManager.Instance.CurrentWave == 11 && world.Shows("WAVE 11"), 10f, "wave 11");
    }

    // J28 offline: signed in, the server gone at extraction: the submission is parked on disk, and once a server is
    // back the background loop signs in again and sends it, the oldest first. (A restart's sign-in sending it: ServerRunTests.)
    [Fact]
    public void ExtractionWithTheServerGoneIsParkedAndSentByTheBackgroundLoopOnceItIsBack()
    {
        using var world = new World(boot: false);
        string runId;
        using (var server = new Server())
        {
            world.Boot();
            world.Click("ACCEPT");
            world.Click("CONNECT WALLET");
            world.Until(() => world.Shows("FRESH RUN"), 20f, "hub");
            if (world.Button("SKIP FOR NOW") != null) world.Click("SKIP FOR NOW");
            GameManager.Instance.StartRun(10, false, true);
            ClearLevelUps(world);
            runId = RunLedger.Instance.CurrentRunId;
        }
        WalkTo(world, TreeHealth.Instance.transform.position + BossPortal.ExtractOffsetFromTree);
        world.Until(() => world.Shows("EXTRACTED"), 8f, "extraction");
        world.Until(() => world.Shows("retrying in background"), 30f, "the payout status");
        Assert.Contains(runId, RunLedger.LoadPending());
        // A second run is parked behind it, and the first run's payout, sent first, stays off the second run's results.
        GameManager.Instance.StartRun(10, false, true);
        ClearLevelUps(world);
        WalkTo(world, TreeHealth.Instance.transform.position + BossPortal.ExtractOffsetFromTree);
        world.Until(() => world.Shows("retrying in background"), 30f, "the second payout status");

        using var back = new Server();
        world.Until(() => !RunLedger.LoadPending().Contains(runId), 90f, "the first parked submission sent");
        Assert.False(world.Shows("MC banked"));
        world.Until(() => !RunLedger.HasPending, 90f, "the parked submission sent");
        Assert.True(world.Shows("MC banked"));
    }

    // J23: with a bought Orby equipped and a bought Health Potion loaded into the run bag (the calls the EQUIP and
    // LOAD INTO RUN BAG buttons make), wave 1 is shot down; its cores merge where they fell (DropCombiner) and are
    // picked up into the run's cores, and F drinks the potion after a bite.
    [Fact]
    public void KillsDropCoresThatMergeAndAreCollectedAndTheBagPotionHeals()
    {
        using var world = new World();
        world.ToHub();
        var inv = InventoryManager.Instance;
        inv.AddToInventory(ShopItemType.Orby, 1);
        inv.EquipPet(ShopItemType.Orby);
        inv.AddToInventory(ShopItemType.HealthPotion, 1);
        Assert.True(inv.EquipToBag(0, ShopItemType.HealthPotion, 1));
        world.Click("FRESH RUN");
        world.Until(() => world.Shows("CORES"), 10f, "the run HUD");

        bool merged = false;
        world.Until(() =>
        {
            TakeCards(world);
            merged |= MonsterCore.ActiveCoins.Any(c => c != null && c.isActiveAndEnabled && c.GetConcentrationLevel() > 0);
            return merged;
        }, 90f, "merged cores");
        Assert.True(GameManager.Instance.GetEnemiesKilled() >= 2);
        Assert.Empty(UnityEngine.Object.FindObjectsByType<EnemySamplePickup>(FindObjectsSortMode.None));   // no sample contract taken

        var health = PlayerHealth.Local;
        world.Until(() =>
        {
            var enemy = BaseEnemyAI.ActiveEnemies.FirstOrDefault(e => e != null && e.IsAlive() && !(e is WaveSpawnPortal));
            TakeCards(world);
            if (enemy == null && world.Button("NEXT WAVE") != null) world.Click("NEXT WAVE");
            Steer(enemy != null ? enemy.transform.position - PlayerController3D.Instance.transform.position : Vector3.zero);
            return health.GetCurrentHealth() < health.GetMaxHealth();
        }, 90f, "a bite");
        Steer(Vector3.zero);
        float bitten = health.GetCurrentHealth();
        world.Hold(Key.F, 0.1f);
        Assert.True(health.GetCurrentHealth() > bitten, "the potion heals");
        Assert.Equal(ShopItemType.Empty, inv.GetBagSlotType(0));

        world.Until(() =>
        {
            TakeCards(world);
            var me = PlayerController3D.Instance.transform.position;
            var core = MonsterCore.ActiveCoins.Where(c => c != null && c.isActiveAndEnabled).OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault();
            Steer(core != null ? core.transform.position - me : Vector3.zero);
            return core == null;
        }, 60f, "the cores picked up");
        Steer(Vector3.zero);
        int cores = ResourceManager.Instance.CurrentCores;
        Assert.True(cores >= GameManager.Instance.GetEnemiesKilled() * GameBalanceConfig.Instance.coreDropMin);
        Assert.True(world.Shows(cores + " CORES"));
    }

    // J24: a level-up card takes the Surge Stone perk (runs from the boss checkpoint are replayed until one is
    // offered); holding attack then charges the omni burst and the release fires every equipped slot at once.
    [Fact]
    public void SurgeStoneCardEnablesTheOmniBurstThatFiresEverySlot()
    {
        using var world = new World();
        world.ToHub();
        for (int attempt = 0; attempt < 25 && PerkManager.Instance.GetStacks(PerkType.SurgeStone) == 0; attempt++)
        {
            GameManager.Instance.StartRun(10, false, true);
            world.Until(() => world.Button("AUTO PICK") != null, 10f, "a level-up");
            while (world.Button("AUTO PICK") != null)
            {
                var surge = UiQuery.VisibleTexts().FirstOrDefault(t => t.text == "Surge Stone");
                Transform card = surge != null ? surge.transform : null;
                while (card != null && !card.name.StartsWith("Card_")) card = card.parent;
                // AUTO PICK would stay on for the session, so each card is taken by its key.
                world.Hold(card != null ? Key.Digit1 + int.Parse(card.name.Substring(5)) : Key.Digit1, 2f);
                world.Seconds(0.3f);
            }
        }
        Assert.True(PerkManager.Instance.GetStacks(PerkType.SurgeStone) > 0, "a Surge Stone card was taken");
        world.Until(() => !PauseManager.Instance.IsPaused, 5f, "the run");

        var slots = AttackSlotManager.Instance;
        var equipped = Enumerable.Range(0, slots.GetActiveAttackSlots()).Select(slots.GetAttackInSlot).Where(a => a != null).ToList();
        Assert.True(equipped.Count >= 2, "the cards equipped attacks beside the punch");
        var fired = new System.Collections.Generic.HashSet<BaseAttack>();
        foreach (var attack in equipped) attack.OnAttackFired += a => fired.Add(a);

        var omni = GameBalanceConfig.Instance;
        InputState.Press(Key.Space);
        world.Seconds(omni.omniMinHold + 0.1f);
        Assert.True(BaseAttack.OmniCharging, "holding attack charges");
        world.Seconds(omni.omniChargeTime);
        fired.Clear();
        InputState.Release(Key.Space);
        world.Seconds(2f / 60f);
        Assert.False(BaseAttack.OmniCharging);
        Assert.Equal(equipped.Count, fired.Count);
        Assert.Equal(omni.omniMaxMultiplier, BaseEnemyAI.OmniDamageMultiplier);
        world.Seconds(omni.omniWindowSeconds + 0.2f);
        Assert.Equal(1f, BaseEnemyAI.OmniDamageMultiplier);
    }

    // J25: an owned Orby (a store purchase, restored at one kill short of level 2 as the sign-in sync restores
    // it) is equipped on the pets screen, spawns with the player, shoots wave 1 and levels up with a popup.
    [Fact]
    public void EquippedOrbySpawnsWithThePlayerFightsAndLevelsUpWithAPopup()
    {
        using var world = new World();
        world.ToHub();
        var pets = PetSystem.Instance;
        InventoryManager.Instance.AddToInventory(ShopItemType.Orby, 1);
        pets.RestoreFromServer("orby", 1, pets.GetXPRequiredForNextLevel(ShopItemType.Orby) - 1);
        world.Click("LOADOUT");
        world.Click("PETS");
        world.Click("EQUIP");
        Assert.True(pets.IsOrbyEquipped);
        Assert.True(world.Shows("Lv 1 · EQUIPPED"));
        world.Click("BACK");
        world.Click("BACK");
        world.Click("FRESH RUN");
        world.Until(() => pets.IsOrbyAlive, 10f, "Orby beside the player");
        var orby = UnityEngine.Object.FindFirstObjectByType<OrbyAI>().transform;
        Assert.True(Vector3.Distance(orby.position, PlayerController3D.Instance.transform.position) < 4f);
        world.Until(() => world.Shows("Orby reached Level 2!"), 90f, "Orby's level-up");
        Assert.True(GameManager.Instance.GetEnemiesKilled() > 0);
        Assert.True(PauseManager.Instance.IsPaused);
        Assert.Equal(2, pets.OrbyLevel);
        world.Click("ACCEPT");
        Assert.False(world.Shows("Orby reached Level 2!"));
        Assert.False(PauseManager.Instance.IsPaused);
    }

    // ---- the player's hands ----

    static readonly Key[] moveKeys = { Key.W, Key.A, Key.S, Key.D };

    static void Steer(Vector3 d)
    {
        foreach (var k in moveKeys) InputState.Release(k);
        d.y = 0f;
        if (d.sqrMagnitude < 0.01f) return;
        d.Normalize();
        if (d.x > 0.38f) InputState.Press(Key.D);
        if (d.x < -0.38f) InputState.Press(Key.A);
        if (d.z > 0.38f) InputState.Press(Key.W);
        if (d.z < -0.38f) InputState.Press(Key.S);
    }

    static void WalkTo(World world, Vector3 p)
    {
        world.Until(() =>
        {
            var d = p - PlayerController3D.Instance.transform.position;
            d.y = 0f;
            Steer(d);
            return d.magnitude < 0.4f;
        }, 20f, "walk");
        Steer(Vector3.zero);
    }

    // Walks to a spot and punches from it (Space) until done.
    static void PunchAt(World world, Func<Vector3> spot, Func<bool> done, float maxSeconds)
    {
        float end = Time.unscaledTime + maxSeconds;
        while (!done() && Time.unscaledTime < end)
        {
            var d = spot() - PlayerController3D.Instance.transform.position;
            d.y = 0f;
            Steer(d);
            if (d.magnitude < 1.3f)
            {
                InputState.Press(Key.Space);
                world.Seconds(1f / 60f);
                InputState.Release(Key.Space);
                Steer(Vector3.zero);
                world.Seconds(0.1f);
            }
            else world.Seconds(0.05f);
        }
        Steer(Vector3.zero);
        Assert.True(done(), "punching reached its goal");
    }

    // Takes the first card of each level-up screen.
    static void TakeCards(World world)
    {
        while (world.Button("AUTO PICK") != null) world.Hold(Key.Digit1, 2f);
    }

    // The boss wave's XP brings chained level-ups; AUTO PICK takes each card until the portals wait.
    static void ClearLevelUps(World world)
    {
        world.Until(() =>
        {
            if (world.Button("AUTO PICK") != null) world.Click("AUTO PICK");
            return BossPortal.Instance.IsActive() && !PauseManager.Instance.IsPaused;
        }, 20f, "the portals");
    }
}
