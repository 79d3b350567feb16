using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// J18-J22, the run: the player, waves, enemies, attacks, XP and level-ups; and the rules of an
// equipped attack and the tree. Later waves and bosses are reached the way
// CONTINUE reaches them, through GameManager.StartRun(fromWave).
[Collection("Engine")]
public class RunJobTests
{
    [Fact]
    public void PlayerWalksDodgesLearnsSpeedStaysInTheArenaAndIsShockedByACharge()
    {
        using var world = new World();
        world.FreshRun();
        var cfg = GameBalanceConfig.Instance;
        var player = PlayerController3D.Instance.transform;

        // SPD 0 is the walk tier: a held key walks at the walk speed.
        Vector3 from = player.position;
        world.Hold(Key.D, 1f);
        Assert.InRange((player.position - from).magnitude, cfg.walkSpeedMin * 0.9f, cfg.walkSpeedMax);

        // A hunter closing in opens the dodge window; moving away from it bursts clear.
        world.Click("NEXT WAVE");
        world.Until(() => Live<PlayerHunterAI>().Any(e => Flat(e.transform.position - player.position) < 2.8f), 60f, "a hunter closes in");
        Steer(player.position - Nearest<PlayerHunterAI>().transform.position);
        world.Until(() => world.Shows("DODGE"), 2f, "the dodge");

        // Then south to the arena's edge: moving earns SPD, and the edge holds.
        Steer(Vector3.back);
        world.Until(() => world.Shows("SPD UP"), 20f, "SPD from moving");
        world.Until(() => player.position.z < -cfg.arenaRadius + 2f, 30f, "the southern edge");
        world.Seconds(2f);
        Steer(null);
        Assert.True(Flat(player.position) <= cfg.arenaRadius + 0.01f, $"held inside the arena, not at {player.position}");
        Assert.True(PlayerStats.Instance.TotalSPD >= 1);

        // Wave 7's blockers charge: the player is shocked (keys do nothing) and shoved along.
        GameManager.Instance.StartRun(7);
        world.Click("NEXT WAVE");
        world.Until(() => { Steer(Nearest<BlockerAI>(), 3f); return PlayerController3D.Instance.IsShocked; }, 60f, "a blocker's charge");
        Steer(Vector3.right);
        Vector3 struck = player.position;
        world.Seconds(0.2f);
        Assert.True(PlayerController3D.Instance.IsShocked);
        Assert.False(PlayerController3D.Instance.IsMoving(), "keys do nothing while shocked");
        Assert.True(Flat(player.position - struck) > 0.5f, "shoved");
        Steer(null);
    }

    [Fact]
    public void EnemiesOfEveryKindComeAndBite()
    {
        using var world = new World();
        world.ToHub();
        GameManager.Instance.StartRun(31);
        world.Click("NEXT WAVE");
        world.Until(() => Live<PlayerHunterAI>().Any() && Live<TreeAttackerAI>().Any() && Live<SporekinAI>().Any()
            && Live<SplitterAI>().Any() && Live<BlockerAI>().Any(), 30f, "hunters, attackers, sporekin, splitters and blockers");
        // A king splitter killed splits into two mediums.
        var king = Live<SplitterAI>().First();
        king.TakeDamage(king.MaxHealth);
        world.Until(() => Live<SplitterAI>().Count(e => e.name.StartsWith("Splitter_Medium")) == 2, 5f, "the split");

        // The attackers bite the tree; the hunters bite the player who meets them.
        var player = PlayerHealth.Local;
        world.Until(() => { Steer(Nearest<PlayerHunterAI>()); return player.GetCurrentHealth() < player.GetMaxHealth(); }, 30f, "a bite on the player");
        // With evasion, a bite held in reach rolls it only when the bite could land, not every frame.
        PlayerStats.Instance.RestoreFromSaveData(0, 100, 0, 0, 0, 0, 0, 100, 0, 0);
        int dodges = 0;
        float evaXp = 0f, until = Time.time + 2f;
        world.Until(() =>
        {
            Steer(Nearest<PlayerHunterAI>(), 0.3f);
            PlayerStats.Instance.SnapshotStatXP(out var xp, out _);
            if (xp[(int)StatType.EVA] != evaXp) dodges++;
            evaXp = xp[(int)StatType.EVA];
            return Time.time > until;
        }, 3f, "two seconds in reach");
        Assert.InRange(dodges, 0, 10);
        Steer(null);
        world.Until(() => TreeHealth.Instance.GetCurrentHealth() < TreeHealth.Instance.GetMaxHealth(), 30f, "a bite on the tree");
    }

    // J19: the run waits in its break until NEXT WAVE; wave 1's plan opens one portal and its enemies come through.
    // With the portal and its enemies struck down the wave is complete and pays ExperienceSystem's 50 XP a wave number.
    // Wave 20 is the first rush wave: its banner plays as the plan opens all eight portals.
    [Fact]
    public void WavesOpenThePlansPortalsPayTheirXpAndARushOpensEveryPortalUnderItsBanner()
    {
        using var world = new World();
        world.FreshRun();
        world.Seconds(3f);
        Assert.Empty(Object.FindObjectsByType<WaveSpawnPortal>(FindObjectsSortMode.None));
        world.Click("NEXT WAVE");
        world.Until(() => Live<BaseEnemyAI>().Any(e => !(e is WaveSpawnPortal)), 20f, "enemies through the portal");
        Assert.Equal(1, WaveManager.Instance.CurrentWave);
        Assert.Single(Live<WaveSpawnPortal>());
        Assert.False(world.Shows("RUSH WAVE!"));

        var gains = new List<int>();
        ExperienceSystem.Instance.OnXPGained += gains.Add;
        world.Until(() =>
        {
            foreach (var e in Live<BaseEnemyAI>().ToList()) ((IDamageable)e).TakeDamage(1e6f);
            return !WaveManager.Instance.IsWaveActive;
        }, 60f, "wave 1's end");
        Assert.Contains(50, gains);

        GameManager.Instance.StartRun(20);
        world.Click("NEXT WAVE");
        world.Until(() => world.Shows("RUSH WAVE!"), 5f, "the rush banner");
        Assert.Equal(20, WaveManager.Instance.CurrentWave);
        Assert.Equal(8, Live<WaveSpawnPortal>().Count());
    }

    [Theory]
    [InlineData(5, typeof(BossBehavior))]          // ManaBlight
    [InlineData(10, typeof(BlockerKingAI))]
    [InlineData(15, typeof(SporeKingBehavior))]
    public void BossWavesBringTheirBossWithAHealthBar(int wave, System.Type boss)
    {
        using var world = new World();
        world.ToHub();
        GameManager.Instance.StartRun(wave);
        world.Click("NEXT WAVE");
        world.Until(() => Live<BaseEnemyAI>().Any(e => e.GetComponent(boss) != null), 30f, "the boss");
        var it = Live<BaseEnemyAI>().First(e => e.GetComponent(boss) != null);
        Assert.True(it.IsBoss);
        world.Until(() => Object.FindObjectsByType<WorldSpaceHealthBar>(FindObjectsSortMode.None).Length > 0, 10f, "the boss bar");
    }

    // J20: the wave-5 boss circles the tree unhurt by any hit until the player stands on its orbit ahead of it; then it
    // charges, slams and lies dizzy, and hits land. Its death ends the wave, and the boss wave's portals open.
    [Fact]
    public void TheWave5BossInterceptedOnItsOrbitIsHurtWhileDizzyAndItsDeathEndsTheWave()
    {
        using var world = new World();
        world.ToHub();
        GameManager.Instance.StartRun(5);
        world.Click("NEXT WAVE");
        world.Until(() => Live<BaseEnemyAI>().Any(e => e.GetComponent<BossBehavior>() != null), 30f, "the boss");
        var boss = Live<BaseEnemyAI>().First(e => e.GetComponent<BossBehavior>() != null);
        ((IDamageable)boss).TakeDamage(1e6f);
        Assert.Equal(boss.MaxHealth, boss.CurrentHealth);

        var player = PlayerController3D.Instance.transform;
        Vector3 onOrbit = new Vector3(0f, 0f, -21.5f);
        world.Until(() =>
        {
            Steer(Flat(onOrbit - player.position) > 0.5f ? onOrbit - player.position : Vector3.zero);
            return boss.CurrentStatus == BaseEnemyAI.EnemyStatus.Vulnerable;
        }, 60f, "the boss dizzy after its charge and slam");
        Steer(Vector3.zero);
        float health = boss.CurrentHealth;
        InputState.Press(Key.Space);
        world.Until(() => boss.CurrentHealth < health, 1f, "a punch landing");
        InputState.Release(Key.Space);
        ((IDamageable)boss).TakeDamage(boss.MaxHealth);
        Assert.False(boss.IsAlive());

        // The boss dead, the wave waits for its portal and thralls; with them struck down it ends.
        Assert.True(WaveManager.Instance.IsWaveActive);
        world.Until(() =>
        {
            if (world.Button("AUTO PICK") != null) world.Click("AUTO PICK");
            foreach (var e in Live<BaseEnemyAI>().ToList()) ((IDamageable)e).TakeDamage(1e6f);
            return !WaveManager.Instance.IsWaveActive && BossPortal.Instance.IsActive();
        }, 30f, "the wave's end and its portals");
        Assert.Equal(5, WaveManager.Instance.CurrentWave);
    }

    [Fact]
    public void PunchIsOnTheAttackKeyAndAttacksFireOnEnemiesInRange()
    {
        using var world = new World();
        world.FreshRun();
        var punch = AttackSlotManager.Instance.GetAttackInSlot(0);
        Assert.IsType<PunchAttack>(punch);

        // The attack key swings slot 0 at whatever is ahead: here the training chest.
        WalkToChest(world);
        world.Hold(Key.Space, 0.05f);
        world.Until(() => ShownDamage().Any(), 1f, "a damage number on the chest");

        // A hunter in reach is punched without a key: damage, a health bar, knockback and a stun.
        world.Click("NEXT WAVE");
        int fired = 0;
        punch.OnAttackFired += _ => fired++;
        BaseEnemyAI hit = null;
        world.Until(() =>
        {
            Steer(Nearest<PlayerHunterAI>());
            hit = Live<PlayerHunterAI>().FirstOrDefault(e => e.CurrentHealth < e.MaxHealth);
            return hit != null;
        }, 60f, "a punched hunter");
        Steer(null);
        Assert.True(fired > 0);
        Assert.True(hit.IsStunned, "stunned");
        Assert.True(MobDamageBarRenderer.TryGetBarTopY(hit, out _), "its health bar");
        Assert.Contains(ShownDamage(), t => t == Mathf.RoundToInt(hit.MaxHealth - hit.CurrentHealth).ToString());
        float gap = Flat(hit.transform.position - PlayerController3D.Instance.transform.position);
        world.Seconds(0.2f);
        Assert.True(Flat(hit.transform.position - PlayerController3D.Instance.transform.position) > gap, "knocked back");
    }

    // Three orbs in a row merge where they lie; the middle one, in reach of both ends, is counted once.
    [Fact]
    public void OrbsInARowMergeAndTheOneInReachOfBothEndsCountsOnce()
    {
        using var world = new World();
        world.FreshRun();
        foreach (float x in new[] { 20f, 30f, 25f })   // the middle one last, so each end roots a cluster around it
        {
            var orb = PoolManager.Instance.GetXPOrb();
            orb.GetComponent<XPOrb>().ReinitFromPool(new Vector3(x, 0f, 20f), 10);
            orb.SetActive(true);
        }
        world.Until(() => XPOrb.ActiveOrbs.Count(o => o.isActiveAndEnabled) < 3, 20f, "a merge");
        world.Seconds(8f);
        Assert.Equal(30, XPOrb.ActiveOrbs.Where(o => o.isActiveAndEnabled).Sum(o => o.GetXPValue()));
    }

    [Fact]
    public void XpOrbsDropFlyToThePlayerAndALevelUpOffersCards()
    {
        using var world = new World();
        world.FreshRun();
        WalkToChest(world);

        // Training at the chest pays out XP orbs, which fly to the player (watched each frame) and are collected.
        var distance = new Dictionary<XPOrb, float>();
        bool drawn = false;
        bool Watch()
        {
            foreach (var o in Object.FindObjectsByType<XPOrb>(FindObjectsSortMode.None))
            {
                float d = Flat(o.transform.position - PlayerController3D.Instance.transform.position);
                if (distance.TryGetValue(o, out float before) && d < before - 0.05f) drawn = true;
                distance[o] = d;
            }
            return false;
        }
        world.Until(() =>
        {
            world.Hold(Key.Space, 0.05f);
            Engine.RunUntil(Watch, 0.45f);
            return distance.Count > 0;
        }, 20f, "XP orbs");
        world.Until(() => Watch() || ExperienceSystem.Instance.CurrentXP > 0 && Object.FindObjectsByType<XPOrb>(FindObjectsSortMode.None).Length == 0,
            5f, "the orbs taken up as XP");
        Assert.True(drawn, "the orbs are drawn to the player");

        // Enough of it is a level: three new attacks on cards, hold 1 for the first.
        List<LevelUpChoice> offer = null;
        AttackSlotManager.Instance.OnLevelUpChoicesReady += c => offer = c;
        world.Until(() =>
        {
            if (!world.Shows("LEVEL 2!")) { world.Hold(Key.Space, 0.05f); world.Seconds(0.45f); }
            return world.Shows("LEVEL 2!");
        }, 40f, "the level-up screen");
        Assert.True(PauseManager.Instance.IsPaused);
        Assert.Equal(3, world.Texts().Count(t => t != null && t.StartsWith("NEW IN SLOT")));
        Assert.All(offer, c => Assert.Equal(LevelUpChoiceType.EquipNew, c.choiceType));
        Assert.Equal(1, SlotLevels());
        world.Hold(Key.Digit1, 1.7f);
        Assert.False(world.Shows("LEVEL 2!"));
        Assert.False(PauseManager.Instance.IsPaused);
        var equipped = AttackSlotManager.Instance.GetAttackInSlot(1);
        Assert.Equal(offer[0].displayName, equipped.attackName);
        Assert.Equal(1, equipped.level);
        Assert.Equal(2, SlotLevels());   // the HUD row shows the new attack's level
    }

    [Fact]
    public void ChainedLevelUpsCanBeSkippedWhenFullAndAutoPicked()
    {
        using var world = new World();
        world.ToHub();
        var offers = new List<List<LevelUpChoice>>();
        AttackSlotManager.Instance.OnLevelUpChoicesReady += c => offers.Add(c);

        // CONTINUE from checkpoint 90 skipping its boss: the boss wave's XP is eleven levels in one go,
        // offered one screen after another.
        var screen = Object.FindFirstObjectByType<LevelUpUI>();
        GameManager.Instance.StartRun(90, false, true);
        world.Until(() => screen.IsShowing, 10f, "the first of the chained level-ups");
        int levels = ExperienceSystem.Instance.CurrentLevel - 1;
        Assert.Equal(11, levels);
        Assert.True(world.Shows("LEVEL 12!"));

        // Each screen takes a new attack or stone while a slot is open; once all are full, the first such screen
        // levels an equipped attack up, and the later ones can be skipped.
        bool skipped = false, leveled = false;
        for (int n = 1; n < levels; n++)
        {
            world.Until(() => screen.IsShowing && offers.Count == n, 5f, $"screen {n}");
            int upgrade = offers[n - 1].FindIndex(c => c.choiceType == LevelUpChoiceType.LevelUpExisting && !c.isPerk);
            if (world.Shows("HOLD SKIP") && !leveled && upgrade >= 0)
            {
                var attack = AttackSlotManager.Instance.GetAttackInSlot(offers[n - 1][upgrade].slotIndex);
                int level = attack.level;
                world.Hold(Key.Digit1 + upgrade, 1.7f);
                Assert.Equal(level + 1, attack.level);
                leveled = true;
                continue;
            }
            if (world.Shows("HOLD SKIP"))
            {
                int xp = ExperienceSystem.Instance.CurrentXP;
                InputState.Press(Key.LeftShift);
                world.Hold(Key.S, 1.7f);
                InputState.Release(Key.LeftShift);
                // The first skip pays XP; the pay stops one short of the next level.
                Assert.True(skipped || ExperienceSystem.Instance.CurrentXP > xp, "skip pays XP");
                Assert.True(ExperienceSystem.Instance.CurrentXP < ExperienceSystem.Instance.XPRequiredForNextLevel);
                skipped = true;
                continue;
            }
            int pick = offers[n - 1].FindIndex(c => c.choiceType == LevelUpChoiceType.EquipNew);
            world.Hold(Key.Digit1 + System.Math.Max(0, pick), 1.7f);
        }
        Assert.True(leveled, "an equipped attack offered a level");
        Assert.True(skipped, "a full loadout is offered the skip: " + string.Join(" / ", offers.Select(o => string.Join(",", o.Select(c => c.choiceType + ":" + c.displayName)))) + " slots " + string.Join(",", Enumerable.Range(0, 4).Select(i => AttackSlotManager.Instance.GetAttackInSlot(i)?.attackName)) + " perks " + PerkManager.Instance.GetActivePerkCount() + "/" + AttackSlotManager.Instance.GetActivePerkSlots());

        // AUTO PICK takes the last screen's card at random.
        world.Until(() => screen.IsShowing && offers.Count == levels, 5f, "the last screen");
        world.Click("AUTO PICK");
        world.Seconds(0.5f);
        Assert.False(screen.IsShowing);
        Assert.Equal(0, ExperienceSystem.Instance.PendingLevelUps);
        Assert.False(PauseManager.Instance.IsPaused);
        Assert.Equal(levels, offers.Count);

        // The chain over, AUTO PICK is off: the next level-up shows its cards.
        ExperienceSystem.Instance.GainXP(ExperienceSystem.Instance.XPRequiredForNextLevel);
        world.Until(() => screen.IsShowing, 5f, "the next level-up's cards");
    }

    [Fact]
    public void AutoLevelUpSettingTakesACardWithoutTheScreen()
    {
        using var world = new World();
        world.ToHub();
        world.Click("SETTINGS");
        Assert.True(UiQuery.Click(UiQuery.VisibleButtons().First(b => b.name == "AutoLevelToggleBox")));
        Assert.True(SettingsPlay.AutoLevelUp);
        GameManager.Instance.StartRun(10, false, true);
        world.Until(() => ExperienceSystem.Instance.CurrentLevel == 4, 10f, "three levels from wave 10");
        world.Seconds(0.5f);
        Assert.False(Object.FindFirstObjectByType<LevelUpUI>().IsShowing, "no level-up screen");
        Assert.False(PauseManager.Instance.IsPaused);
        Assert.Equal(0, ExperienceSystem.Instance.PendingLevelUps);
        Assert.NotNull(AttackSlotManager.Instance.GetAttackInSlot(1));
    }

    // ── Rules of an equipped attack and the tree ──

    [Fact]
    public void AnEquippedAttackHitsAnEnemyInRangeOnItsCooldown()
    {
        using var world = new World();
        world.FreshRun();
        AttackSlotManager.Instance.ApplyChoice(new LevelUpChoice { choiceType = LevelUpChoiceType.EquipNew, attackType = AttackType.Fire, slotIndex = 1 });
        var fire = AttackSlotManager.Instance.GetAttackInSlot(1);
        Assert.IsType<FireBurstAttack>(fire);
        var shots = new List<float>();
        fire.OnAttackFired += _ => shots.Add(Time.time);

        // The player stands; the hunters walk into the burst's reach (outside the punch's).
        world.Click("NEXT WAVE");
        world.Until(() => shots.Count >= 2, 60f, "two bursts");
        Assert.True(shots[1] - shots[0] >= fire.GetCooldown() - 0.02f, "on its cooldown");
        Assert.Contains(Live<PlayerHunterAI>(), e => e.CurrentHealth < e.MaxHealth);
    }

    [Fact]
    public void TheTreeTakesBitesAndFallsAtZero()
    {
        using var world = new World();
        world.FreshRun();
        var tree = TreeHealth.Instance;
        int deaths = 0;
        tree.OnTreeDeath += () => deaths++;
        ((IDamageable)tree).TakeDamage(100f);
        Assert.Equal(tree.GetMaxHealth() - 100f, tree.GetCurrentHealth());
        ((IDamageable)tree).TakeDamage(100f);
        Assert.Equal(tree.GetMaxHealth() - 100f, tree.GetCurrentHealth());   // a bite right after is shrugged off
        for (int i = 0; i < 10 && tree.IsAlive(); i++)
        {
            world.Seconds(0.6f);
            ((IDamageable)tree).TakeDamage(100f);
        }
        Assert.Equal(0f, tree.GetCurrentHealth());
        Assert.Equal(1, deaths);
        world.Until(() => world.Shows("THE GREAT TREE HAS FALLEN"), 5f, "the run's end");
    }

    // ── The player's hands ──

    static IEnumerable<T> Live<T>() where T : BaseEnemyAI =>
        BaseEnemyAI.ActiveEnemies.OfType<T>().Where(e => e != null && e.IsAlive());

    static T Nearest<T>() where T : BaseEnemyAI =>
        Live<T>().OrderBy(e => Flat(e.transform.position - PlayerController3D.Instance.transform.position)).FirstOrDefault();

    static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    // Holds the keys that walk toward a target (nothing when it is null or within the given distance).
    static void Steer(Component target, float within = 0.8f)
    {
        Vector3 d = target != null ? target.transform.position - PlayerController3D.Instance.transform.position : Vector3.zero;
        Steer(Flat(d) > within ? d : Vector3.zero);
    }

    static void Steer(Vector3 d)
    {
        d.y = 0f;
        foreach (var key in new[] { Key.W, Key.A, Key.S, Key.D }) InputState.Release(key);
        if (d.magnitude < 0.01f) return;
        d.Normalize();
        if (d.x > 0.4f) InputState.Press(Key.D);
        if (d.x < -0.4f) InputState.Press(Key.A);
        if (d.z > 0.4f) InputState.Press(Key.W);
        if (d.z < -0.4f) InputState.Press(Key.S);
    }

    // Toward a point, bending away from the enemies on the way.
    static Vector3 Around(Vector3 goal)
    {
        Vector3 at = PlayerController3D.Instance.transform.position;
        Vector3 d = goal - at;
        d.y = 0f;
        d.Normalize();
        foreach (var e in Live<BaseEnemyAI>())
        {
            if (e is WaveSpawnPortal) continue;
            Vector3 away = at - e.transform.position;
            away.y = 0f;
            if (away.magnitude < 6f) d += away.normalized * (6f - away.magnitude) / 2f;
        }
        return d;
    }

    static void WalkToChest(World world)
    {
        Transform chest = GameObject.Find("TrainingChest").transform;
        world.Until(() => { Steer(chest, 1.2f); return Flat(chest.position - PlayerController3D.Instance.transform.position) <= 1.2f; }, 10f, "at the chest");
        Steer(Vector3.back);   // face it
        world.Seconds(0.02f);
        Steer(null);
    }

    static IEnumerable<string> ShownDamage() =>
        Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Where(t => t.name == "DmgNum" && t.gameObject.activeInHierarchy).Select(t => t.text);

    // Filled attack and stone slots on the HUD row: each shows its level.
    static int SlotLevels() =>
        UiQuery.VisibleTexts().Count(t => t.name == "Lv" && !string.IsNullOrEmpty(t.text));
}
