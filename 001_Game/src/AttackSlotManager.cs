/*
 * Keeps a fixed array of attack components indexed by slot and drives the run's level-up offers
 * from it. When ExperienceSystem raises OnLevelUp, candidate pools are gathered (unowned mana
 * attacks, upgradable slots, new and stackable perks, other physical weapons), up to three cards
 * are drawn from them, and the list goes out on OnLevelUpChoicesReady; the chosen card comes back
 * through ApplyChoice, which rechecks the current slots before acting. Attacks live as components
 * on child objects of the player, created by AddAttack and mapped back to their AttackType by
 * TypeOf. Cards for attacks not yet owned read their numbers from hidden preview instances kept
 * under an inactive root. ClearForNewRun empties every slot and puts a weapon in slot 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns the run's attack slots. Slot 0 holds the physical weapon (Punch at run start), the
/// slots after it hold mana attacks. Each run level-up is turned into up to three cards for
/// LevelUpUI, and the picked card is applied here: a new attack, a level on an owned one, a
/// stone (through PerkManager), a weapon swap, or nothing.
/// </summary>
public class AttackSlotManager : MonoBehaviour
{
    public static AttackSlotManager Instance { get; private set; }

    // PlayerStats clamps unlocked slots to 10, the same count AttackSlotUI draws.
    private const int SlotCapacity = 10;
    /// <summary>
    /// Upper bound on an offer; it has fewer cards when the pools run dry, and a single Skip card
    /// when nothing at all can be offered.
    /// </summary>
    private const int CardsPerOffer = 3;
    // Before this run level every card is an attack; dupes, stones and swaps start here.
    private const int CardRollMinLevel = 3;

    /// <summary>
    /// Pool for new-attack cards. These only ever land in slot 1 or above, because
    /// FirstFreeManaSlot starts its search at 1.
    /// </summary>
    private static readonly AttackType[] ManaAttacks =
    {
        AttackType.Fire, AttackType.Water, AttackType.Earth, AttackType.Wind, AttackType.Lightning,
        AttackType.Light, AttackType.Shadow, AttackType.Healing, AttackType.Gravity
    };

    // TwoHandedAxe has no attack class, so it is never offered.
    private static readonly AttackType[] PhysicalWeapons =
    {
        AttackType.Punch, AttackType.SwordShield, AttackType.Lance, AttackType.Hammer,
        AttackType.BowArrow, AttackType.Boomerang
    };

    /// <summary>
    /// Indexed by slot number; null means the slot is empty.
    /// </summary>
    private readonly BaseAttack[] slots = new BaseAttack[SlotCapacity];

    // One hidden, disabled instance per attack type, read for the name, colour and level-1
    // numbers printed on a card for an attack the player does not own yet.
    private readonly Dictionary<AttackType, BaseAttack> previews = new Dictionary<AttackType, BaseAttack>();
    /// <summary>
    /// Created on first use by GetPreview and kept inactive, so previews parked under it never
    /// update.
    /// </summary>
    private Transform previewRoot;

    /// <summary>
    /// Raised with the new attack and its slot index after Initialize has run.
    /// </summary>
    public event Action<BaseAttack, int> OnAttackEquipped;
    /// <summary>
    /// Raised once per level gained, including each step of a test-loadout level-up.
    /// </summary>
    public event Action<BaseAttack> OnAttackLeveled;
    /// <summary>
    /// Raised after a run reset and whenever PlayerStats unlocks an attack or perk slot.
    /// </summary>
    public event Action OnSlotsChanged;
    /// <summary>
    /// Carries the card list built for a level-up or for the tutorial.
    /// </summary>
    public event Action<List<LevelUpChoice>> OnLevelUpChoicesReady;

    /// <summary>
    /// The instances subscribed to in Start are kept so OnDestroy unsubscribes from those same
    /// objects even if their Instance has changed since.
    /// </summary>
    private ExperienceSystem subscribedXP;
    private PlayerStats subscribedStats;

    /// <summary>
    /// The first manager keeps Instance; any later one destroys its whole GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Subscriptions happen once, here; if a singleton has no Instance at this point, this manager
    /// never hears its events.
    /// </summary>
    private void Start()
    {
        subscribedXP = ExperienceSystem.Instance;
        if (subscribedXP != null) subscribedXP.OnLevelUp += HandleLevelUp;

        subscribedStats = PlayerStats.Instance;
        if (subscribedStats != null)
        {
            subscribedStats.OnAttackSlotUnlocked += HandleSlotUnlocked;
            subscribedStats.OnPerkSlotUnlocked += HandleSlotUnlocked;
        }
    }

    private void OnDestroy()
    {
        if (subscribedXP != null) subscribedXP.OnLevelUp -= HandleLevelUp;
        if (subscribedStats != null)
        {
            subscribedStats.OnAttackSlotUnlocked -= HandleSlotUnlocked;
            subscribedStats.OnPerkSlotUnlocked -= HandleSlotUnlocked;
        }
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Both unlock events forward to OnSlotsChanged; the slot count passed in is ignored.
    /// </summary>
    private void HandleSlotUnlocked(int count)
    {
        OnSlotsChanged?.Invoke();
    }

    // ── Queries ──

    public BaseAttack GetAttackInSlot(int slot)
    {
        // Out-of-range slots return null rather than throwing.
        if (slot < 0 || slot >= SlotCapacity) return null;
        return slots[slot];
    }

    public int GetActiveAttackSlots()
    {
        // Falls back to 3 attack slots when there is no PlayerStats.
        return PlayerStats.Instance != null ? PlayerStats.Instance.GetMaxAttackSlots() : 3;
    }

    public int GetActivePerkSlots()
    {
        // Falls back to 2 perk slots when there is no PlayerStats.
        return PlayerStats.Instance != null ? PlayerStats.Instance.GetMaxPerkSlots() : 2;
    }

    /// <summary>Stat points banked and not yet spent, shown on the level-up screen.</summary>
    public int GetPendingStatPoints()
    {
        return PlayerStats.Instance != null ? PlayerStats.Instance.unspentStatPoints : 0;
    }

    // ── Run start ──

    public void ClearForNewRun()
    {
        // Each occupied slot is unequipped and its GameObject destroyed before the new loadout
        // goes in.
        for (int i = 0; i < SlotCapacity; i++)
        {
            RemoveSlot(i);
        }

        // Stones are run-scoped like the attacks.
        if (PerkManager.Instance != null) PerkManager.Instance.ClearForNewRun();

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        bool testLoadout = cfg != null && cfg.testLoadoutEnabled;

        AttackType weapon = AttackType.Punch;
        // A test weapon that is not a physical weapon is ignored, and the run starts with Punch.
        if (testLoadout && IsPhysicalWeapon(cfg.testSlot0Weapon)) weapon = cfg.testSlot0Weapon;
        Equip(weapon, 0);

        if (testLoadout)
        {
            // Punch is never raised to the test level; only a substituted weapon is.
            if (weapon != AttackType.Punch) ApplyTestLevel(slots[0], cfg.testAttackLevel);
            EquipTestAttack(cfg.testSlot1Attack, 1, cfg.testAttackLevel);
            EquipTestAttack(cfg.testSlot2Attack, 2, cfg.testAttackLevel);
        }

        // Raised once, after every equip in the reset.
        OnSlotsChanged?.Invoke();
    }

    private void EquipTestAttack(AttackType type, int slot, int testLevel)
    {
        // None (or a type without a class) leaves the slot empty.
        if (!HasAttackClass(type) || IsEquipped(type)) return;
        // A test attack aimed past the unlocked slot count is dropped.
        if (slot >= GetActiveAttackSlots()) return;
        // Equip returns null when it builds no attack, and ApplyTestLevel skips a null attack.
        ApplyTestLevel(Equip(type, slot), testLevel);
    }

    private void ApplyTestLevel(BaseAttack attack, int testLevel)
    {
        if (attack == null) return;
        // For example, testLevel 0 clamps to 1, giving no level-ups, while testLevel 4 on a
        // level-1 attack calls LevelUpAttack three times. The loop only ends because LevelUpAttack
        // raises level.
        int target = Mathf.Clamp(testLevel, 1, BaseAttack.MAX_LEVEL);
        while (attack.level < target)
        {
            attack.LevelUpAttack();
            OnAttackLeveled?.Invoke(attack);
        }
    }

    // ── Level-up cards ──

    private void HandleLevelUp(int newLevel)
    {
        List<LevelUpChoice> choices = BuildChoices(newLevel);
        OnLevelUpChoicesReady?.Invoke(choices);
    }

    /// <summary>The tutorial's scripted level-up: one card per given attack.</summary>
    public void ShowTutorialAttackChoice(AttackType[] types)
    {
        if (types == null) return;
        var choices = new List<LevelUpChoice>();
        // Found once, so every new-attack card in this offer names the same slot. ApplyChoice
        // finds a free slot again when that one is taken.
        int freeSlot = FirstFreeManaSlot();
        foreach (AttackType type in types)
        {
            if (!HasAttackClass(type)) continue;
            int owned = SlotOf(type);
            if (owned >= 0)
            {
                // An owned attack that is already at max level gives no card.
                if (!slots[owned].IsMaxLevel()) choices.Add(MakeUpgradeCard(owned));
            }
            else if (freeSlot >= 0)
            {
                choices.Add(MakeNewAttackCard(type, freeSlot));
            }
        }
        // Unlike BuildChoices, this adds no Skip card: with no cards, nothing is raised.
        if (choices.Count > 0) OnLevelUpChoicesReady?.Invoke(choices);
    }

    private List<LevelUpChoice> BuildChoices(int runLevel)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        var choices = new List<LevelUpChoice>(CardsPerOffer);

        // Every pool is built once per offer, and each Take call removes its pick, so no card
        // repeats within an offer.
        List<AttackType> newAttacks = CandidateNewAttacks();
        List<int> upgrades = CandidateUpgrades();
        List<PerkType> newPerks = CandidateNewPerks();
        List<PerkType> perkStacks = CandidatePerkStacks();
        List<AttackType> swaps = CandidateSwaps();
        int freeSlot = FirstFreeManaSlot();

        // Below level 3 all three chances stay 0, and Random.value is never below 0, so every card
        // goes through TakeAttack without preferring upgrades and with no perk fallback. It is a
        // new attack whenever a mana slot is free, and an upgrade otherwise.
        bool rolls = runLevel >= CardRollMinLevel;
        float dupeChance = 0f;
        float perkChance = 0f;
        float swapChance = 0f;
        // With no config, all chances stay 0 even from level 3, but the perk fallback below is
        // still open.
        if (rolls && cfg != null)
        {
            float favor01 = 0f;
            if (PlayerStats.Instance != null && cfg.perStatBaseCap > 0)
                favor01 = Mathf.Clamp01((float)PlayerStats.Instance.TotalFAVOR / cfg.perStatBaseCap);
            dupeChance = cfg.cardDupeBaseChance + cfg.cardDupeFavorScale * favor01;
            perkChance = cfg.cardPerkRollChance;
            swapChance = cfg.cardPhysicalSwapChance;
        }
        bool swapOffered = false;

        for (int card = 0; card < CardsPerOffer; card++)
        {
            // The rolled kind is tried first; when its pool is empty the other kinds fill in, so
            // an offer only runs short once nothing at all is left to give.
            bool wantSwap = !swapOffered && swaps.Count > 0 && UnityEngine.Random.value < swapChance;
            bool wantPerk = !wantSwap && UnityEngine.Random.value < perkChance;
            // Rolled separately for each card. It does not pick a kind; it only tilts TakeAttack
            // toward upgrades and TakePerk toward stacks.
            bool wantDupe = UnityEngine.Random.value < dupeChance;

            LevelUpChoice choice;
            bool made;
            if (wantSwap)
            {
                made = TakeSwap(swaps, out choice);
                swapOffered = made;
            }
            else if (wantPerk)
            {
                made = TakePerk(newPerks, perkStacks, wantDupe, out choice)
                       || TakeAttack(newAttacks, upgrades, freeSlot, wantDupe, out choice);
            }
            else
            {
                // The perk fallback is only open from level 3.
                made = TakeAttack(newAttacks, upgrades, freeSlot, wantDupe, out choice)
                       || (rolls && TakePerk(newPerks, perkStacks, wantDupe, out choice));
            }

            // The offer ends at the first card that cannot be filled.
            if (!made) break;
            choices.Add(choice);
        }

        // The listener always gets at least one card.
        if (choices.Count == 0) choices.Add(MakeSkipCard());
        return choices;
    }

    /// <summary>
    /// Takes an upgrade when one exists and either the roll prefers upgrades or no new attack can
    /// be placed; otherwise takes a new attack. For example, with a free slot, both pools filled
    /// and preferUpgrade false, a new attack is chosen; with no free slot, an upgrade is chosen
    /// whatever the roll.
    /// </summary>
    private bool TakeAttack(List<AttackType> newAttacks, List<int> upgrades, int freeSlot, bool preferUpgrade, out LevelUpChoice choice)
    {
        bool canNew = freeSlot >= 0 && newAttacks.Count > 0;
        bool canUpgrade = upgrades.Count > 0;
        if (canUpgrade && (preferUpgrade || !canNew))
        {
            int pick = UnityEngine.Random.Range(0, upgrades.Count);
            choice = MakeUpgradeCard(upgrades[pick]);
            upgrades.RemoveAt(pick);
            return true;
        }
        if (canNew)
        {
            int pick = UnityEngine.Random.Range(0, newAttacks.Count);
            choice = MakeNewAttackCard(newAttacks[pick], freeSlot);
            newAttacks.RemoveAt(pick);
            return true;
        }
        choice = default;
        return false;
    }

    /// <summary>
    /// Works like TakeAttack: an owned perk gains a stack when preferred or when no new perk
    /// remains, and otherwise a new perk is taken.
    /// </summary>
    private bool TakePerk(List<PerkType> newPerks, List<PerkType> perkStacks, bool preferStack, out LevelUpChoice choice)
    {
        bool canNew = newPerks.Count > 0;
        bool canStack = perkStacks.Count > 0;
        if (canStack && (preferStack || !canNew))
        {
            int pick = UnityEngine.Random.Range(0, perkStacks.Count);
            choice = MakePerkCard(perkStacks[pick], LevelUpChoiceType.LevelUpExisting);
            perkStacks.RemoveAt(pick);
            return true;
        }
        if (canNew)
        {
            int pick = UnityEngine.Random.Range(0, newPerks.Count);
            choice = MakePerkCard(newPerks[pick], LevelUpChoiceType.EquipNew);
            newPerks.RemoveAt(pick);
            return true;
        }
        choice = default;
        return false;
    }

    private bool TakeSwap(List<AttackType> swaps, out LevelUpChoice choice)
    {
        if (swaps.Count == 0)
        {
            choice = default;
            return false;
        }
        int pick = UnityEngine.Random.Range(0, swaps.Count);
        choice = MakeSwapCard(swaps[pick]);
        swaps.RemoveAt(pick);
        return true;
    }

    private List<AttackType> CandidateNewAttacks()
    {
        var list = new List<AttackType>();
        foreach (AttackType type in ManaAttacks)
        {
            // Skips types already in any slot and types that AddAttack cannot build.
            if (HasAttackClass(type) && !IsEquipped(type)) list.Add(type);
        }
        return list;
    }

    private List<int> CandidateUpgrades()
    {
        var list = new List<int>();
        // Covers only unlocked slots, slot 0 included, so the physical weapon can be offered an
        // upgrade too.
        int active = Mathf.Min(GetActiveAttackSlots(), SlotCapacity);
        for (int i = 0; i < active; i++)
        {
            if (slots[i] != null && !slots[i].IsMaxLevel()) list.Add(i);
        }
        return list;
    }

    private List<PerkType> CandidateNewPerks()
    {
        var list = new List<PerkType>();
        PerkManager pm = PerkManager.Instance;
        if (pm == null) return list;
        // Every PerkType value is tried. PerkManager decides through CanAcquirePerk which ones
        // qualify.
        foreach (PerkType type in (PerkType[])Enum.GetValues(typeof(PerkType)))
        {
            if (!pm.HasPerk(type) && pm.CanAcquirePerk(type)) list.Add(type);
        }
        return list;
    }

    private List<PerkType> CandidatePerkStacks()
    {
        var list = new List<PerkType>();
        PerkManager pm = PerkManager.Instance;
        if (pm == null) return list;
        // Only perks already held; CanAcquirePerk filters out those that cannot take another
        // stack.
        foreach (PerkType type in pm.GetAllPerks().Keys)
        {
            if (pm.CanAcquirePerk(type)) list.Add(type);
        }
        return list;
    }

    private List<AttackType> CandidateSwaps()
    {
        var list = new List<AttackType>();
        BaseAttack current = slots[0];
        foreach (AttackType type in PhysicalWeapons)
        {
            // Every weapon except the one in slot 0; with slot 0 empty, all six are offered.
            if (current != null && TypeOf(current) == type) continue;
            list.Add(type);
        }
        return list;
    }

    // ── Card data ──

    private LevelUpChoice MakeNewAttackCard(AttackType type, int slot)
    {
        // The preview is read at its own starting level, so the card has no before numbers.
        BaseAttack preview = GetPreview(type);
        LevelUpChoice c = AttackCardBase(preview, type, slot);
        c.choiceType = LevelUpChoiceType.EquipNew;
        c.dmgAfter = preview.GetDamage();
        c.cooldown = preview.GetCooldown();
        c.range = preview.GetRange();
        c.statsPreview = preview.GetStatsText();
        c.mechanicsText = "NEW IN SLOT " + (slot + 1);
        return c;
    }

    private LevelUpChoice MakeSwapCard(AttackType type)
    {
        BaseAttack preview = GetPreview(type);
        // A swap always targets slot 0.
        LevelUpChoice c = AttackCardBase(preview, type, 0);
        c.choiceType = LevelUpChoiceType.SwapWeapon;
        c.isWeaponSwap = true;
        c.dmgAfter = preview.GetDamage();
        c.cooldown = preview.GetCooldown();
        c.range = preview.GetRange();
        c.statsPreview = preview.GetStatsText();
        BaseAttack current = slots[0];
        // Names the weapon the swap would remove, or reads as a plain new weapon when slot 0 is
        // empty.
        c.mechanicsText = current != null ? "REPLACES " + current.attackName.ToUpperInvariant() : "NEW WEAPON";
        return c;
    }

    private LevelUpChoice MakeUpgradeCard(int slot)
    {
        BaseAttack attack = slots[slot];
        AttackType type = TypeOf(attack);
        LevelUpChoice c = AttackCardBase(attack, type, slot);
        c.choiceType = LevelUpChoiceType.LevelUpExisting;
        c.dmgBefore = attack.GetDamage();
        c.cooldownBefore = attack.GetCooldown();
        c.rangeBefore = attack.GetRange();

        // The after numbers are read off the attack itself one level up, so every override of
        // the damage, cooldown and range maths is honoured.
        attack.level++;
        c.dmgAfter = attack.GetDamage();
        c.cooldown = attack.GetCooldown();
        c.range = attack.GetRange();
        c.statsPreview = attack.GetStatsText();
        // Restores the level, so building the card leaves the attack as it was. For example, a
        // level-2 attack shows its level-3 numbers as the after values.
        attack.level--;

        c.mechanicsText = "UPGRADES SLOT " + (slot + 1);
        return c;
    }

    /// <summary>
    /// Holds the fields shared by new, swap and upgrade cards. source supplies the name,
    /// description and colour.
    /// </summary>
    private static LevelUpChoice AttackCardBase(BaseAttack source, AttackType type, int slot)
    {
        var c = new LevelUpChoice();
        c.attackType = type;
        c.slotIndex = slot;
        c.isPerk = false;
        c.displayName = source.attackName;
        c.description = source.description;
        c.color = source.attackColor;
        c.statTag = StatTagFor(type);
        return c;
    }

    private static LevelUpChoice MakePerkCard(PerkType type, LevelUpChoiceType kind)
    {
        // The text describes the stack that taking the card would give: with 0 stacks owned it
        // describes stack 1.
        int stacks = PerkManager.Instance != null ? PerkManager.Instance.GetStacks(type) : 0;
        var c = new LevelUpChoice();
        c.choiceType = kind;
        c.isPerk = true;
        c.perkType = type;
        // Perk and Skip cards use slot -1.
        c.slotIndex = -1;
        c.displayName = PerkManager.GetPerkName(type);
        c.description = PerkManager.GetPerkDescription(type, stacks + 1);
        c.statsPreview = PerkManager.GetPerkStatsPreview(type, stacks + 1);
        c.color = PerkManager.GetPerkColor(type);
        c.statTag = "UTILITY";
        return c;
    }

    private static LevelUpChoice MakeSkipCard()
    {
        var c = new LevelUpChoice();
        c.choiceType = LevelUpChoiceType.Skip;
        c.slotIndex = -1;
        c.displayName = "Skip";
        c.description = "Every slot is full and maxed. Take nothing this level.";
        c.color = new Color(0.6f, 0.63f, 0.69f);
        return c;
    }

    /// <summary>
    /// RANGE, TICKS and UTILITY cover the listed types; every other type, Punch included, is tagged
    /// DAMAGE.
    /// </summary>
    private static string StatTagFor(AttackType type)
    {
        switch (type)
        {
            case AttackType.Gravity:
            case AttackType.Light:
                return "TICKS";
            case AttackType.Healing:
                return "UTILITY";
            case AttackType.Lance:
            case AttackType.BowArrow:
            case AttackType.Boomerang:
                return "RANGE";
            default:
                return "DAMAGE";
        }
    }

    // ── Applying a card ──

    public void ApplyChoice(LevelUpChoice choice)
    {
        // Each branch checks the slots again before acting, so a card that no longer fits does
        // nothing or is redirected.
        switch (choice.choiceType)
        {
            case LevelUpChoiceType.EquipNew:
                if (choice.isPerk)
                {
                    AcquirePerk(choice.perkType);
                    break;
                }
                // A new-attack card for a type that is already equipped is dropped.
                if (IsEquipped(choice.attackType)) break;
                int slot = choice.slotIndex;
                // Slot 0 is never used for a mana attack. A card slot that is out of range or
                // already filled is replaced by the first free mana slot; for example, a card for
                // slot 2 with slot 2 filled lands in slot 3 if that one is free.
                if (slot <= 0 || slot >= GetActiveAttackSlots() || slots[slot] != null) slot = FirstFreeManaSlot();
                if (slot < 0) break;
                Equip(choice.attackType, slot);
                break;

            case LevelUpChoiceType.LevelUpExisting:
                if (choice.isPerk)
                {
                    AcquirePerk(choice.perkType);
                    break;
                }
                // Found by type rather than slotIndex, so the upgrade follows the attack wherever
                // it sits.
                int owned = SlotOf(choice.attackType);
                if (owned < 0) break;
                BaseAttack attack = slots[owned];
                if (attack.IsMaxLevel()) break;
                attack.LevelUpAttack();
                OnAttackLeveled?.Invoke(attack);
                break;

            case LevelUpChoiceType.SwapWeapon:
                // A swap to a class-less weapon or to the one already held does nothing. The old
                // weapon is removed before the new one takes slot 0.
                if (!HasAttackClass(choice.attackType) || IsEquipped(choice.attackType)) break;
                RemoveSlot(0);
                Equip(choice.attackType, 0);
                break;

            case LevelUpChoiceType.Skip:
                // A skip card takes nothing; the level itself is already banked.
                break;
        }
    }

    private static void AcquirePerk(PerkType type)
    {
        if (PerkManager.Instance != null) PerkManager.Instance.AcquirePerk(type);
    }

    // ── Slots ──

    private BaseAttack Equip(AttackType type, int slot)
    {
        // Overwrites the array entry without removing what was there, so every caller empties or
        // checks the slot first. With no player found, the attack hangs under this manager
        // instead.
        Transform player = FindPlayer();
        GameObject holder = new GameObject("Attack_" + type);
        holder.transform.SetParent(player != null ? player : transform, false);
        BaseAttack attack = AddAttack(holder, type);
        if (attack == null)
        {
            // A type AddAttack cannot build leaves the slot unchanged and returns null.
            Destroy(holder);
            return null;
        }
        // Initialize runs before the attack is stored and announced, so listeners get an
        // initialised attack.
        attack.Initialize(player, slot);
        slots[slot] = attack;
        OnAttackEquipped?.Invoke(attack, slot);
        return attack;
    }

    private void RemoveSlot(int slot)
    {
        BaseAttack attack = slots[slot];
        slots[slot] = null;
        if (attack == null) return;
        attack.Unequip();
        Destroy(attack.gameObject);
    }

    private int FirstFreeManaSlot()
    {
        // Starts at 1 so the weapon slot is never handed out, and returns -1 when every unlocked
        // mana slot is full.
        int active = Mathf.Min(GetActiveAttackSlots(), SlotCapacity);
        for (int i = 1; i < active; i++)
        {
            if (slots[i] == null) return i;
        }
        return -1;
    }

    private int SlotOf(AttackType type)
    {
        // Scans the whole array, not only the unlocked slots.
        for (int i = 0; i < SlotCapacity; i++)
        {
            if (slots[i] != null && TypeOf(slots[i]) == type) return i;
        }
        return -1;
    }

    private bool IsEquipped(AttackType type)
    {
        return SlotOf(type) >= 0;
    }

    private static Transform FindPlayer()
    {
        // PlayerLocator is the fallback when there is no PlayerController3D.
        if (PlayerController3D.Instance != null) return PlayerController3D.Instance.transform;
        return PlayerLocator.Get();
    }

    private BaseAttack GetPreview(AttackType type)
    {
        // The null check also catches a cached preview that has been destroyed, and rebuilds it.
        if (previews.TryGetValue(type, out BaseAttack cached) && cached != null) return cached;

        if (previewRoot == null)
        {
            GameObject root = new GameObject("AttackPreviews");
            root.transform.SetParent(transform, false);
            root.SetActive(false);
            previewRoot = root.transform;
        }

        // Built active so the attack's Awake fills in its name and tuning, then parked under the
        // inactive root, where it never updates.
        GameObject holder = new GameObject("Preview_" + type);
        BaseAttack preview = AddAttack(holder, type);
        holder.transform.SetParent(previewRoot, false);
        previews[type] = preview;
        return preview;
    }

    private static bool IsPhysicalWeapon(AttackType type)
    {
        return Array.IndexOf(PhysicalWeapons, type) >= 0;
    }

    private static bool HasAttackClass(AttackType type)
    {
        // TwoHandedAxe and None are the only types without a class here; AddAttack returns null
        // for both.
        return type != AttackType.None && type != AttackType.TwoHandedAxe;
    }

    /// <summary>
    /// Kept in step with TypeOf: a class added here without a TypeOf case is stored fine but reads
    /// back as None, so it can never be found, upgraded or excluded from offers.
    /// </summary>
    private static BaseAttack AddAttack(GameObject holder, AttackType type)
    {
        switch (type)
        {
            case AttackType.Punch: return holder.AddComponent<PunchAttack>();
            case AttackType.Fire: return holder.AddComponent<FireBurstAttack>();
            case AttackType.Water: return holder.AddComponent<WaterWaveAttack>();
            case AttackType.Earth: return holder.AddComponent<RockShotAttack>();
            case AttackType.Wind: return holder.AddComponent<WindSlashAttack>();
            case AttackType.Lightning: return holder.AddComponent<LightningChainAttack>();
            case AttackType.Light: return holder.AddComponent<LightBeamAttack>();
            case AttackType.Shadow: return holder.AddComponent<ShadowStrikeAttack>();
            case AttackType.Healing: return holder.AddComponent<HealingPulseAttack>();
            case AttackType.Gravity: return holder.AddComponent<GravityWellAttack>();
            case AttackType.Boomerang: return holder.AddComponent<BoomerangAttack>();
            case AttackType.SwordShield: return holder.AddComponent<SwordShieldAttack>();
            case AttackType.Lance: return holder.AddComponent<LanceAttack>();
            case AttackType.Hammer: return holder.AddComponent<HammerAttack>();
            case AttackType.BowArrow: return holder.AddComponent<BowArrowAttack>();
            default: return null;
        }
    }

    private static AttackType TypeOf(BaseAttack attack)
    {
        switch (attack)
        {
            case PunchAttack _: return AttackType.Punch;
            case FireBurstAttack _: return AttackType.Fire;
            case WaterWaveAttack _: return AttackType.Water;
            case RockShotAttack _: return AttackType.Earth;
            case WindSlashAttack _: return AttackType.Wind;
            case LightningChainAttack _: return AttackType.Lightning;
            case LightBeamAttack _: return AttackType.Light;
            case ShadowStrikeAttack _: return AttackType.Shadow;
            case HealingPulseAttack _: return AttackType.Healing;
            case GravityWellAttack _: return AttackType.Gravity;
            case BoomerangAttack _: return AttackType.Boomerang;
            case SwordShieldAttack _: return AttackType.SwordShield;
            case LanceAttack _: return AttackType.Lance;
            case HammerAttack _: return AttackType.Hammer;
            case BowArrowAttack _: return AttackType.BowArrow;
            // Any component type not listed maps to None.
            default: return AttackType.None;
        }
    }
}
