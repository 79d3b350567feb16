using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

// J31 the tutorial tour, J32 the tutorial run, and the tour's step rules, played as a player would.
[Collection("Engine")]
public class TutorialJobTests
{
    static string Step => TutorialState.SavedStepId;

    // Confirms (Enter) until the tour has entered the given step.
    static void ConfirmTo(World world, string step, int presses = 60)
    {
        for (int i = 0; i < presses && Step != step; i++)
        {
            world.Hold(Key.Enter, 0.02f);
            world.Seconds(0.3f);
        }
        Assert.Equal(step, Step);
    }

    // Confirms through an action step's lines until its last one stays up.
    static void Read(World world)
    {
        for (int i = 0; i < 20 && !TutorialManager.Instance.LineHeld; i++) world.Hold(Key.Enter, 0.3f);
        Assert.True(TutorialManager.Instance.LineHeld, "the step's lines read");
    }

    static Transform Player => PlayerController3D.Instance.transform;

    static BaseEnemyAI NearestEnemy() => BaseEnemyAI.ActiveEnemies.Where(e => e != null && e.IsAlive())
        .OrderBy(e => (e.transform.position - Player.position).sqrMagnitude).FirstOrDefault();

    // Holds the WASD keys that lead along a ground direction (none for a zero one), for one frame.
    static void Steer(World world, Vector3 dir)
    {
        foreach (var k in new[] { Key.W, Key.A, Key.S, Key.D }) InputState.Release(k);
        if (dir.x > 0.3f) InputState.Press(Key.D); else if (dir.x < -0.3f) InputState.Press(Key.A);
        if (dir.z > 0.3f) InputState.Press(Key.W); else if (dir.z < -0.3f) InputState.Press(Key.S);
        world.Seconds(1f / 60f);
    }

    // Walks to a point (or, with none, at the nearest enemy) until the step changes or time runs out.
    static void WalkTo(World world, System.Func<Vector3?> target, float near, float seconds)
    {
        string from = Step;
        for (int f = 0; f < seconds * 60 && Step == from; f++)
        {
            Vector3? t = target();
            Vector3 d = t.HasValue ? t.Value - Player.position : Vector3.zero;
            d.y = 0f;
            Steer(world, d.magnitude > near ? d : Vector3.zero);
        }
        Steer(world, Vector3.zero);
    }

    static void Fight(World world, float seconds) => WalkTo(world, () => NearestEnemy()?.transform.position, 1f, seconds);

    // The dodge drill: let the slime come, step away when it lunges, and keep clear while it recovers.
    static void Dodge(World world)
    {
        int keepClear = 0;
        string tally = "";
        for (int f = 0; f < 60 * 60 && Step == "act2_dodge_eva"; f++)
        {
            var slime = NearestEnemy();
            Vector3 away = slime != null ? Player.position - slime.transform.position : Vector3.zero;
            away.y = 0f;
            string now = world.Texts().FirstOrDefault(t => t != null && t.StartsWith("DODGES")) ?? "";
            if (now != tally || (slime != null && slime.transform.Find("DodgeWarning") != null)) keepClear = 200;
            tally = now;
            Vector3 flat = new Vector3(Player.position.x, 0f, Player.position.z);
            Vector3 dir = away.normalized;
            // Near the edge, slip sideways toward the middle rather than straight back.
            if (flat.magnitude > 12f)
            {
                Vector3 a = Quaternion.Euler(0f, 55f, 0f) * dir, b = Quaternion.Euler(0f, -55f, 0f) * dir;
                dir = Vector3.Dot(a, -flat) > Vector3.Dot(b, -flat) ? a : b;
            }
            Steer(world, keepClear-- > 0 && away.magnitude < 3f ? dir : Vector3.zero);
        }
        Steer(world, Vector3.zero);
    }

    // Clicks the ground where a core or orb lies.
    static void TapLoot(World world)
    {
        Component loot = (Component)MonsterCore.ActiveCoins.FirstOrDefault() ?? XPOrb.ActiveOrbs.FirstOrDefault();
        if (loot == null) return;
        Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(loot.transform.position.x, 0.3f, loot.transform.position.z));
        InputState.SetMousePosition(new Vector2(p.x, p.y));
        InputState.PressMouse(0);
        world.Seconds(1f / 60f);
        InputState.ReleaseMouse(0);
        world.Seconds(1.5f);
    }

    [Fact]
    public void TheTourOfferStartsAGuideThroughTheMenuThatEscapeEndsAndTheHubResumes()
    {
        using var world = new World();
        world.Click("ACCEPT");
        world.Click("PLAY OFFLINE");
        world.Until(() => world.Shows("TAKE THE TOUR"), 10f, "the tour offer");
        Assert.True(world.Shows("SKIP FOR NOW"));
        Assert.False(world.Shows("Don't ask me again"), "the first offer has no opt-out");

        world.Click("TAKE THE TOUR");
        world.Until(() => world.Shows("Hi there! I'm Sprout"), 10f, "the guide's first line");
        Assert.False(world.Shows("SKIP TOUR"), "only a replay can be skipped");
        Assert.NotNull(GameObject.Find("TutorialOverlayCanvas"));
        Assert.NotNull(GameObject.Find("TutorialGuidePetCanvas"));
        Assert.Equal("act1_open_guild", Step);

        // Confirming reads the lines; once the last is read the hole opens over the Guild button with an arrow
        // on it, and a confirm presses it.
        for (int i = 0; i < 20 && !world.Shows("Tap the Adventurer's Guild"); i++) world.Hold(Key.Enter, 0.3f);
        world.Until(() => GameObject.Find("TutorialObjectiveArrowCanvas") != null, 5f, "the objective arrow");
        world.Hold(Key.Enter, 0.05f);
        world.Until(() => world.Shows("Pick a service"), 5f, "the Guild");
        world.Until(() => Step == "act1_open_quests", 5f, "the next menu step");

        // Holding Escape ends the tour and keeps its place; the hub offers to resume it.
        world.Hold(Key.Escape, 2.2f);
        Assert.False(TutorialManager.IsTourActive);
        Assert.False(world.Shows("Sprout"));
        Assert.False(TutorialState.IsComplete);
        world.Click("< BACK");
        world.Click("RESUME TUTORIAL");
        world.Until(() => TutorialManager.IsTourActive, 60f, "the resumed tour");
        // Offline the contract is not taken, so the tour resumes at the Guild button.
        Assert.Equal("act1_open_guild", Step);
        world.Until(() => world.Shows("Hi there! I'm Sprout"), 10f, "the guide again");
    }

    [Fact]
    public void ALaterOfferCanBeToldNotToAskAgain()
    {
        using var world = new World();
        world.ToHub();
        // The game started again: the second offer has the opt-out box.
        world.Boot();
        world.Click("PLAY OFFLINE");
        world.Until(() => world.Shows("Don't ask me again"), 10f, "the opt-out on a later offer");
        Assert.True(UiQuery.Click(GameObject.Find("OfferNeverBox").GetComponent<UnityEngine.UI.Button>()));
        world.Click("SKIP FOR NOW");
        world.Boot();
        world.Click("PLAY OFFLINE");
        world.Until(() => world.Shows("FRESH RUN"), 10f, "hub");
        world.Seconds(2f);
        Assert.False(world.Shows("TAKE THE TOUR"));
    }

    [Fact]
    public void ATourAdvancesSayOnConfirmAndDoActionOnItsConditionAndResumesWhereItStopped()
    {
        using var world = new World();
        world.ToHub();
        bool done = false;
        List<TutorialStep> Steps() => new List<TutorialStep>
        {
            TutorialStep.Say("rule_say", "First, a word."),
            TutorialStep.DoAction("rule_do", () => done, "Now do the thing."),
            TutorialStep.Say("rule_last", "That's all."),
        };

        TutorialManager.Get().StartTour(Steps(), false, false);
        world.Until(() => world.Shows("First, a word."), 5f, "the Say line");
        world.Seconds(3f);
        Assert.Equal("rule_say", Step);
        ConfirmTo(world, "rule_do");

        for (int i = 0; i < 10; i++) world.Hold(Key.Enter, 0.2f);
        Assert.Equal("rule_do", Step);
        done = true;
        world.Until(() => Step == "rule_last", 5f, "the step after the action");

        TutorialManager.Instance.StopTour(markComplete: false);
        Assert.Equal("rule_last", Step);
        TutorialManager.Get().StartTour(Steps(), true, false);
        world.Until(() => world.Shows("That's all."), 5f, "the resumed step");
        Assert.False(world.Shows("First, a word."));

        ConfirmTo(world, "");
        Assert.True(TutorialState.IsComplete);
        Assert.False(TutorialManager.IsTourActive);
    }

    [Fact]
    public void TheTourPlaysTheTutorialRunToTheExtractAndTheTownBeatsToItsEnd()
    {
        using var server = new Server();
        using var world = new World();
        world.Click("ACCEPT");
        world.Click("CONNECT WALLET");
        world.Until(() => world.Shows("TAKE THE TOUR"), 20f, "the tour offer");
        world.Click("TAKE THE TOUR");
        // The Guild, its quest board, the slime contract (from the server), then Fresh Run.
        ConfirmTo(world, "act1_open_quest_card");
        world.Until(() => world.Shows("Slime Culling"), 10f, "the contracts");
        ConfirmTo(world, "act2_intro");
        world.Until(() => TutorialRunController.IsActive, 10f, "the tutorial run");

        ConfirmTo(world, "act2_move_down");
        world.Until(() => GameObject.Find("TutorialMoveArrowsCanvas") != null && GameObject.Find("TutorialSwipeHintCanvas") != null, 5f, "the move arrow and swipe hint");
        foreach (var (key, next) in new[] { (Key.S, "act2_move_left"), (Key.A, "act2_move_right"), (Key.D, "act2_move_up"), (Key.W, "act2_spd_bar") })
        {
            world.Hold(key, 2f);
            world.Until(() => Step == next, 10f, next);
        }
        ConfirmTo(world, "act2_crate");
        Read(world);
        WalkTo(world, () => TutorialRunController.Instance?.NearestBoxTransform?.position, 1.3f, 5f);
        world.Hold(Key.Space, 0.05f);
        world.Until(() => Step == "act2_crate_grab", 10f, "the potion drop");
        WalkTo(world, () => TutorialRunController.Instance?.NearestPotionTransform?.position, 0.3f, 5f);
        ConfirmTo(world, "act2_slime_hit");
        world.Until(() => Step == "act2_shove", 15f, "the hit");
        ConfirmTo(world, "act2_drink");
        Assert.False(world.Shows("50 / 50"));
        world.Hold(Key.F, 0.2f);
        world.Until(() => Step == "act2_arm", 10f, "the drink");
        Assert.True(world.Shows("50 / 50"));

        ConfirmTo(world, "act2_slime_fight");
        Fight(world, 20f);
        ConfirmTo(world, "act2_merge_demo");
        Read(world);
        world.Until(() => Step == "act2_collect", 15f, "the merge");
        for (int i = 0; i < 5 && Step == "act2_collect"; i++) TapLoot(world);
        ConfirmTo(world, "act2_defend_watch");
        Fight(world, 15f);
        ConfirmTo(world, "act2_defend_fight");
        Fight(world, 20f);
        ConfirmTo(world, "act2_dodge_eva");
        Assert.True(world.Shows("DODGES 0 / 3"));
        Dodge(world);
        ConfirmTo(world, "act2_dodge_kill");
        Fight(world, 20f);
        ConfirmTo(world, "act2_clear");
        Fight(world, 60f);
        ConfirmTo(world, "act2_levelup_pick");
        world.Until(() => world.Shows("Hold to select"), 5f, "the power choice");
        world.Hold(Key.Digit1, 2f);
        Assert.NotNull(AttackSlotManager.Instance.GetAttackInSlot(1));
        ConfirmTo(world, "act2_final_fight");
        Fight(world, 60f);
        ConfirmTo(world, "act2_extract");
        WalkTo(world, () => BossPortal.Instance?.ExtractPortalTransform?.position, 0.2f, 20f);

        world.Until(() => world.Shows("EXTRACTED"), 10f, "the extract");
        Assert.False(TutorialRunController.IsActive);
        world.Until(() => Step == "act3_home_a", 10f, "the tour back at the results");

        // Acts 3 and 4 in town (the cull paid, a stat point, the free potion into the bag, the proving quest), then
        // the tour's end, which the server records. Some beats pass at once when already done, so confirm to the end.
        ConfirmTo(world, "act3_home");
        world.Hold(Key.Enter, 2.5f);
        // The cull turned in, the board is redrawn from the refresh: its card no longer reads ACCEPTED.
        ConfirmTo(world, "act3_turn_in", 200);
        world.Click("TURN IN");
        world.Until(() => world.Shows("Reward claimed: 25,000 MC"), 20f, "the cull's pay");
        Assert.False(world.Shows("ACCEPTED"));
        ConfirmTo(world, "", 200);
        Assert.True(TutorialState.IsComplete);
        Assert.False(QuestSystem.Instance.ProvingNotAccepted);
        Assert.Equal(ShopItemType.HealthPotion, InventoryManager.Instance.GetBagSlotType(0));
        world.Seconds(1f);
        var account = ServerAccountTests.Account(server);
        Assert.True(account.GetProperty("tutorial_done").GetBoolean());
        Assert.True(account.GetProperty("total_mc_balance").GetInt64() > 5000 + 25000, "the cull's pay");
    }
}
