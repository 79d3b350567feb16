using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

// J23-J28 and J30 (offline parts): loot, perks and the omni burst, pets, the pause menu, the run's end by death
// or extraction, and the saves after a run; with the rules of issue 3 (stacked pauses, a parked submission).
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
    }

    // Issue 3: the pause menu and the level-up screen ("levelUp", as LevelUpUI pushes it) hold their own keys.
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

    [Fact]
    public void DeathPausesCleansUpCreditsOnlyAShareAndHeldConfirmReturnsToTheHub()
    {
        using var world = new World();
        world.FreshRun();
        // Train on the chest to level 2 and take the first card, then walk into wave 1 until it kills the player.
        var chest = UnityEngine.Object.FindFirstObjectByType<TrainingChest>().transform;
        PunchAt(world, () => chest.position + new Vector3(0f, 0f, 1.2f), () => world.Shows("LEVEL 2!"), 40f);
        world.Hold(Key.Digit1, 2f);
        world.Until(() =>
        {
            var enemy = BaseEnemyAI.ActiveEnemies.FirstOrDefault(e => e != null && e.IsAlive() && !(e is WaveSpawnPortal));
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
    }

    // CONTINUE's boss prompt SKIP starts the run at the boss wave as cleared, so both portals open.
    [Fact]
    public void BossWaveExtractPortalSavesTheCheckpointAndEndsTheRunWithFullCredit()
    {
        using var world = new World();
        world.ToHub();
        GameManager.Instance.StartRun(10, false, true);
        ClearLevelUps(world);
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
    }

    // J30: the run's end writes its save, and a snapshot taken at a wave start is parked by the next build.
    [Fact]
    public void RunEndSavesStateAndAnUpdateParksTheRunSnapshot()
    {
        using var world = new World();
        world.ToHub();
        GameManager.Instance.StartRun(10, false, true);
        ClearLevelUps(world);
        WalkTo(world, TreeHealth.Instance.transform.position + BossPortal.ExtractOffsetFromTree);
        world.Until(() => world.Shows("EXTRACTED"), 8f, "extraction");
        Assert.Contains("\"wave_reached\":10", PlayerPrefs.GetString("EdgeSaveState", ""));
        Assert.Contains("\"wave\":10", PlayerPrefs.GetString("EdgeRunSnapshot", ""));

        // An older build's data folder: the next boot parks the snapshot before its wipe.
        PlayerPrefs.SetString("edge_local_data_version", "0.9.0");
        PlayerPrefs.Save();
        Engine.Reset();
        world.Boot();
        string parked = Path.Combine(world.DataDir, "parked_run_snapshot.json");
        Assert.True(File.Exists(parked));
        Assert.Contains("\"wave\":10", File.ReadAllText(parked));
        Assert.Equal("", PlayerPrefs.GetString("EdgeSaveState", ""));
    }

    // J28 offline: signed in, the server gone at extraction: the submission stays parked on disk, survives a
    // restart with the same data folder, and is removed by its run id (issue 3).
    [Fact]
    public void ExtractionWithTheServerGoneParksTheSubmissionAcrossARestart()
    {
        string runId;
        using (var world = new World(boot: false))
        {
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

            Engine.Reset();
            world.Boot();
            world.Seconds(0.5f);
            Assert.True(RunLedger.HasPending);
            Assert.Contains(runId, RunLedger.LoadPending());
            RunLedger.RemovePendingByRunId(runId);
            Assert.False(RunLedger.HasPending);
        }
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

    // The boss wave's XP brings chained level-ups; AUTO PICK takes each card.
    static void ClearLevelUps(World world)
    {
        world.Until(() =>
        {
            if (world.Button("AUTO PICK") != null) world.Click("AUTO PICK");
            return BossPortal.Instance.IsActive() && !PauseManager.Instance.IsPaused;
        }, 20f, "the portals");
    }
}
