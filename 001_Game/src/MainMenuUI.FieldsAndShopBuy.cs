/*
 * Holds the main menu's state and runs a shop purchase. The state is cached UI handles for the
 * boss schedule, character, inventory, loadout, pets, quests and store screens; colour palettes;
 * and static catalogs for shop items, how-to-play text, loadout cards and pets. HandleClick
 * handles a shop card's buy button in three steps. First it checks locally: bounds, stock, the
 * stat gem, the ownership cap, MC balance and wallet login. Then it debits MC or CC on the server
 * under a reusable reference id. Only after the server accepts does it add the item to the
 * inventory and call FinalizeShopPurchase. The shopInventory indexes are shared with the nine-slot
 * card arrays below, and the shopPurchaseInProgress flag stops overlapping buys.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game.Progression;
using Solana.Unity.SDK;

/// Main menu + shop + wallet glue.
public partial class MainMenuUI : MonoBehaviour
{
    // Cached per-boss-cell UI handles for the Boss Schedule tab.
    private readonly Dictionary<int, Image> unlocksBossCells = new Dictionary<int, Image>();
    /// <summary>
    /// Keyed by the same boss integer as unlocksBossCells, so a cell's image and its label are
    /// looked up together.
    /// </summary>
    private readonly Dictionary<int, Text> unlocksBossLabels = new Dictionary<int, Text>();
    /// <summary>
    /// Boss-schedule colours: background, lit (green) and locked cells, plus a gold or dim border
    /// to set highlighted cells apart from the rest.
    /// </summary>
    private static readonly Color UNLOCKS_BG_COLOR = new Color(0.9f, 0.93f, 0.97f, 0.95f);
    private static readonly Color UNLOCKS_LIT_COLOR = new Color(0.22f, 0.72f, 0.42f, 0.97f);
    private static readonly Color UNLOCKS_LOCKED_COLOR = new Color(0.88f, 0.91f, 0.96f, 0.95f);
    private static readonly Color UNLOCKS_BORDER_GOLD = new Color(1f, 0.78f, 0.25f, 0.95f);
    private static readonly Color UNLOCKS_BORDER_DIM = new Color(0.62f, 0.68f, 0.78f, 0.9f);
    /// <summary>
    /// Button lists for each guild sub-screen, kept apart so each screen's buttons can be handled
    /// as one group.
    /// </summary>
    private List<Button> guildButtons = new List<Button>();
    private List<Button> guildHistoryButtons = new List<Button>();
    private List<Button> guildBankButtons = new List<Button>();
    private List<Button> guildQuestsButtons = new List<Button>();
    /// <summary>
    /// Payout rows are stored as GameObjects rather than buttons, so a whole row can be removed or
    /// rebuilt at once.
    /// </summary>
    private List<GameObject> guildPayoutRowObjects = new List<GameObject>();
    /// <summary>
    /// Both stat-gem timers start at -1 rather than 0.
    /// </summary>
    private float statGemHoldStart = -1f;
    private float statGemActivationStart = -1f;
    // Character Screen live-refresh tracking.
    private UnityEngine.UI.Text[] charStatNameTexts = new UnityEngine.UI.Text[8];
    /// <summary>
    /// All the charStat arrays hold eight slots, one per stat, in the same order as statBarColors
    /// (STR to MC). Index i in every array refers to the same stat row.
    /// </summary>
    private UnityEngine.UI.Text[] charStatLevelTexts = new UnityEngine.UI.Text[8];
    private UnityEngine.UI.Image[] charStatBarBgs = new UnityEngine.UI.Image[8];
    private UnityEngine.UI.Image[] charStatBarFills = new UnityEngine.UI.Image[8];
    /// <summary>
    /// A second fill image per stat, separate from charStatBarFills, so a pending amount can be
    /// drawn apart from the current level.
    /// </summary>
    private UnityEngine.UI.Image[] charStatPendingFills = new UnityEngine.UI.Image[8];
    /// <summary>
    /// The plus and minus buttons share the row index, so their handlers can use one index for the
    /// stat name, level text and bars.
    /// </summary>
    private UnityEngine.UI.Button[] charStatPlusButtons = new UnityEngine.UI.Button[8];
    private UnityEngine.UI.Button[] charStatMinusButtons = new UnityEngine.UI.Button[8];
    private static readonly Color CharPreviewStageColor = new Color(0.86f, 0.92f, 1f, 1f);
    private static readonly Color CharBarTrack = new Color(0.82f, 0.87f, 0.95f, 1f);
    /// <summary>
    /// The highlight colour for a selected stat has no alpha argument, so it is fully opaque.
    /// </summary>
    private static readonly Color CharStatSelected = new Color(0.8f, 0.42f, 0f);

    [Header("Character Preview Camera")]
    private Vector3 previewCamOffset = new Vector3(0f, 0f, -2.4f);
    private Vector3 previewCamRotation = Vector3.zero;
    private List<Button> inventoryButtons = new List<Button>();
    /// <summary>
    /// The checkpoint prompt holds three buttons (Continue, Restart, Back); the boss prompt below
    /// holds only Back.
    /// </summary>
    private List<Button> checkpointButtons = new List<Button>(); // Continue + Restart + Back
    /// <summary>
    /// Starts at -999 rather than 0.
    /// </summary>
    private float warningShowTime = -999f;
    private List<Button> bossPromptButtons = new List<Button>(); // Back only
    /// <summary>
    /// One shop listing. price is in MC and ccPrice in CC. A maxStock of zero or less skips the
    /// stock check in HandleClick. HandleClick does not read maxOwned; the ownership cap comes from
    /// RemoteStrings.
    /// </summary>
    private class ShopItem
    {
        public string name;
        public string description;
        public int price;
        /// <summary>
        /// Worked example: Health Potion has price 500, so its ccPrice is 500 × CC_PER_MC at the
        /// moment the instance is built.
        /// </summary>
        public float ccPrice;
        public int maxOwned;
        /// <summary>
        /// HandleClick branches on type: StatGem opens an overlay, Empty is ignored, and pet types
        /// count the equipped pet as owned.
        /// </summary>
        public ShopItemType type;
        public int maxStock;
    }

    /// <summary>
    /// Not readonly, so it can be changed at runtime. The ccPrice values in shopInventory are
    /// calculated once, when the field initializer runs, so a later assignment here does not change
    /// them.
    /// </summary>
    private static float CC_PER_MC = CC_PER_MC_FALLBACK;

    /// <summary>
    /// Nine slots, one per shopInventory entry. Card i on screen shows shopInventory[i], and
    /// HandleClick's index refers to the same position.
    /// </summary>
    private Button[] itemBuyButtons = new Button[9];
    /// <summary>
    /// Each card has separate MC and CC buy buttons. They call HandleClick with the same index and
    /// a different useCc flag.
    /// </summary>
    private Button[] itemBuyCcButtons = new Button[9];
    private Text[] itemNameTexts = new Text[9];
    private Text[] itemPriceTexts = new Text[9];
    private Text[] itemPriceCcTexts = new Text[9];
    private Text[] itemDescTexts = new Text[9];
    /// <summary>
    /// Icon backgrounds and the golden outlines below are also indexed by shop slot.
    /// </summary>
    private Image[] itemIconBackgrounds = new Image[9];
    // Per-card golden border.
    private Outline[] itemCardOutlines = new Outline[9];

    // Core Shop inventory.
    private ShopItem[] shopInventory = new ShopItem[]
    {
        new ShopItem { name = "Health Potion",  description = "Restores 50 HP during a run.",                       price = 500,     ccPrice = 500f  * CC_PER_MC, maxOwned = -1,  type = ShopItemType.HealthPotion,  maxStock = 2  },
        new ShopItem { name = "Hi-Potion",      description = "Restores 100 HP during a run.",                      price = 1500,    ccPrice = 1500f * CC_PER_MC, maxOwned = -1,  type = ShopItemType.HiPotion,      maxStock = 5  },
        new ShopItem { name = "Super Potion",   description = "Fully restores HP during a run.",                     price = 5000,    ccPrice = 5000f * CC_PER_MC, maxOwned = -1,  type = ShopItemType.SuperPotion,   maxStock = 5  },
        new ShopItem { name = "Stat Gem",       description = "Resets all spent stat points. 5 min cooldown.",        price = 0,       ccPrice = 0f,                maxOwned = -1,  type = ShopItemType.StatGem,       maxStock = -1 },
        new ShopItem { name = "Mana Magnet",    description = "Pulls all XP and Cores from the entire map instantly.", price = 5000,  ccPrice = 5000f * CC_PER_MC, maxOwned = -1, type = ShopItemType.ManasMagnet, maxStock = 3 },
        new ShopItem { name = "Pure Water",     description = "Restores 200 HP to the Great Tree.",                   price = 8000,    ccPrice = 8000f * CC_PER_MC, maxOwned = -1,  type = ShopItemType.PureWater,     maxStock = 2  },
        new ShopItem { name = "Pickaxe",        description = "Break open Mana Nodes to collect elemental stones.",  price = 1000,    ccPrice = 1000f * CC_PER_MC, maxOwned = -1,  type = ShopItemType.Pickaxe,       maxStock = 3  },
        // ── PETS CATEGORY: RARE PETS ──
        new ShopItem { name = "Orby",           description = "A loyal pet that fights for you. Scales with STR. VERY RARE.",                price = 6250000, ccPrice = 6250000f * CC_PER_MC, maxOwned = 1, type = ShopItemType.Orby,   maxStock = 1 },
        new ShopItem { name = "Sprout",         description = "A gentle grove-wisp that heals you during runs. Tap loot and he fetches it.", price = 200000,  ccPrice = 200000f  * CC_PER_MC, maxOwned = 1, type = ShopItemType.Sprout, maxStock = 1 },
    };

    // ── HOME HUB ──
    private List<Button> hubButtons = new List<Button>();
    /// <summary>
    /// Each menu screen keeps its own button list, so only the active screen's buttons need
    /// handling.
    /// </summary>
    private List<Button> characterButtons = new List<Button>();
    private List<Button> checkpointNavButtons = new List<Button>();
    private List<Button> shopNavButtons = new List<Button>();
    /// <summary>
    /// Buttons of the confirmation dialog, kept apart from the screen it overlays.
    /// </summary>
    private List<Button> confirmButtons = new List<Button>();
    // HOW TO PLAY — the home tile opens a tabbed reference screen.
    private List<Button> howToPlayButtons = new List<Button>();
    /// <summary>
    /// The stat order here (STR, VIT, WIS, DEX, LUK, DEF, SPD, MC) sets the index used by every
    /// charStat array.
    /// </summary>
    private Color[] statBarColors = new Color[8]
    {
        new Color(1f, 0.3f, 0.3f),    // STR
        new Color(0.3f, 1f, 0.4f),    // VIT
        new Color(0.3f, 0.8f, 1f),    // WIS
        new Color(1f, 0.8f, 0.2f),    // DEX
        new Color(0.6f, 0.4f, 1f),    // LUK
        new Color(0.7f, 0.5f, 0.3f),  // DEF
        new Color(0.5f, 0.5f, 0.5f),  // SPD
        new Color(1f, 0.85f, 0.1f),   // MC
    };

    // ── HOW TO PLAY ──
    // Seven tabs, each its own text panel instead of one long scroll:
    // Controls, The Guardian, Combat, Level Up, Bosses, Extract Smart,
    // Economy.
    private static readonly string[] htpTabNames = new string[]
    {
        "CONTROLS", "THE GUARDIAN", "COMBAT", "LEVEL UP",
        "BOSSES", "EXTRACT SMART", "ECONOMY"
    };
    /// <summary>
    /// One entry per tab, in the same order as htpTabNames. Both arrays have seven entries, so tab
    /// i shows htpTabContent[i].
    /// </summary>
    private static readonly string[] htpTabContent = new string[]
    {
        // 1 — CONTROLS
        "CONTROLLER\n" +
        "------------------------------\n" +
        "Left Stick         Move\n" +
        "X / Square         Manual Attack\n" +
        "Y / Triangle       Use Item (hold 1s)\n" +
        "LB / RB            Cycle Items\n" +
        "D-pad Left/Right   Cycle Items\n" +
        "D-pad Down         Use Item (hold 1s)\n" +
        "A / Cross          Advance Dialogue\n" +
        "\n" +
        "KEYBOARD\n" +
        "------------------------------\n" +
        "WASD               Move\n" +
        "Space              Manual Attack\n" +
        "F                  Use Item\n" +
        "Q / E              Cycle Items\n" +
        "\n" +
        "TOUCH / MOUSE\n" +
        "------------------------------\n" +
        "Left-half Touch    Move (joystick)\n" +
        "Right-half Tap     Manual Attack\n" +
        "Tap Item Slot      Cycle Items\n" +
        "Hold Item Slot     Use Item (1s)\n" +
        "Mouse Click        Manual Attack\n" +
        "\n" +
        "DURING DIALOGUE\n" +
        "------------------------------\n" +
        "Manual attacks are disabled.\n" +
        "Attack button advances text.\n" +
        "Auto-attacks stay active.",

        // 2 — THE GUARDIAN
        "You are the last Guardian of the Great Tree.\n" +
        "\n" +
        "Waves of corrupted creatures are attacking — " +
        "protect the tree and survive as long as you can.\n" +
        "\n" +
        "If you fall or the tree falls, the run ends.",

        // 3 — COMBAT
        "Your attacks auto-fire when enemies are in range.\n" +
        "\n" +
        "Slot 0 is your physical weapon — press Space " +
        "(keyboard) or X (controller) to fire it manually. " +
        "Use it to break boxes for bonus loot.\n" +
        "\n" +
        "Level up to unlock more attack slots. You can equip " +
        "up to 5 attacks at once.\n" +
        "\n" +
        "Potions drop from enemies and boxes. They go into " +
        "your bag slot automatically. Hold Y (controller) or " +
        "press F (keyboard) to use them.",

        // 4 — LEVEL UP
        "Defeat enemies to earn XP. Each level lets you pick " +
        "a new attack, perk, or weapon.\n" +
        "\n" +
        "Your run level resets to 1 every run. The first time " +
        "you reach a new level, you earn a permanent skill " +
        "point to spend on stats.\n" +
        "\n" +
        "Example: You reach level 8 on your first run — that's " +
        "8 permanent points. Next run you reach level 12 — you " +
        "only earn 4 new points (for levels 9-12).\n" +
        "\n" +
        "Your stats also grow permanently from actions — STR " +
        "from hitting, DEF from blocking, SPD from moving, and " +
        "more. Stat XP survives death.",

        // 5 — BOSSES
        "A boss appears every 5 waves.\n" +
        "\n" +
        "After defeating a boss, choose Extract or Continue.\n" +
        "\n" +
        "Checkpoints save every 10 waves (10, 20, 30...).\n" +
        "\n" +
        "Non-checkpoint bosses (5, 15, 25...) do NOT save your " +
        "wave — if you extract or die, you'll restart from your " +
        "last checkpoint.",

        // 6 — EXTRACT SMART
        "Extract to apply stat points, visit the Guild, and " +
        "bank your Monster Cores.\n" +
        "\n" +
        "Extract on a wave 5 boss if you need to apply skills " +
        "and get stronger before pushing forward. Extract on " +
        "wave 10 bosses to gain a checkpoint and lock in your " +
        "progress.\n" +
        "\n" +
        "XP orbs and cores stay on the ground when you extract " +
        "at a checkpoint. Collect them when you return to level " +
        "up and get new attacks and perks.\n" +
        "\n" +
        "Death keeps your permanent stat XP but you lose 80% of " +
        "new levels and half your cores. Extract when it counts.",

        // 7 — ECONOMY
        "MONSTER CORES (MC) are what you earn on a run. They're " +
        "banked server-side when you extract and spend at the " +
        "Shop.\n" +
        "\n" +
        "CRYSTAL CORES (CC) are on-chain Token-2022 coins. You " +
        "receive CC only by converting MC at the GUILD BANK " +
        "(1 CC = 1,250 MC after the 20% guild tax).\n" +
        "\n" +
        "DAILY CAP: Up to 250,000 MC per day is credited straight " +
        "to your balance. Anything over spills into the GUILD " +
        "VAULT, where up to 7 days of overflow is held and " +
        "released automatically. Overflow beyond that is mostly " +
        "taxed away — don't sit on huge runs.\n" +
        "\n" +
        "RESET: Daily counters reset at 05:00 UTC every day.\n" +
        "\n" +
        "WALLET: Devnet alpha uses Mobile Wallet Adapter (MWA) " +
        "on Android and browser wallet popups on PC. A disclosure " +
        "modal is shown before the first connect and on every " +
        "new signing session — accepting it confirms you've read " +
        "the devnet risk warning.",
    };
    /// <summary>
    /// The selected tab's background uses this violet and the others the slate below. htpTabBgs
    /// holds the images to recolour when the tab changes.
    /// </summary>
    private static readonly Color htpTabActiveColor = new Color(0.604f, 0.247f, 0.847f); // violet
    private static readonly Color htpTabInactiveColor = new Color(0.318f, 0.38f, 0.541f); // muted slate
    /// <summary>
    /// Sized by HTP_TAB_COUNT, which is separate from the length of htpTabNames.
    /// </summary>
    private Image[] htpTabBgs = new Image[HTP_TAB_COUNT];

    /// <summary>
    /// Accent colour for CC amounts on the guild screens.
    /// </summary>
    private static readonly Color GUILD_CC_COLOR = new Color(0.45f, 0.95f, 0.85f);

    // Hub home-screen palette.
    private static readonly Color HubSkyTop = new Color(0.42f, 0.72f, 1f);
    /// <summary>
    /// The two sky colours are the top and bottom of the hub's background gradient.
    /// </summary>
    private static readonly Color HubSkyBottom = new Color(0.9f, 0.97f, 1f);
    /// <summary>
    /// Each hub tile has its own fill colour, so the tiles can be told apart at a glance.
    /// </summary>
    private static readonly Color HubBtnFresh = new Color(0.3f, 0.8f, 0.46f);
    private static readonly Color HubBtnContinue = new Color(0.36f, 0.7f, 1f);
    private static readonly Color HubBtnStore = new Color(1f, 0.76f, 0.3f);
    private static readonly Color HubBtnChar = new Color(0.72f, 0.52f, 1f);
    private static readonly Color HubBtnLoadout = new Color(1f, 0.64f, 0.32f);
    private static readonly Color HubBtnHowTo = new Color(0.28f, 0.84f, 0.88f);
    private static readonly Color HubBtnGuild = new Color(1f, 0.56f, 0.82f);
    private static readonly Color HubBtnLogout = new Color(1f, 0.58f, 0.58f);
    private static readonly Color HubBtnSettings = new Color(0.72f, 0.8f, 0.94f);
    private static readonly Color HubTitleColor = new Color(1f, 1f, 1f);
    /// <summary>
    /// The title is white with a dark blue outline, which keeps it readable against the light sky
    /// gradient.
    /// </summary>
    private static readonly Color HubTitleOutline = new Color(0.08f, 0.18f, 0.42f, 0.95f);
    private static readonly Color HubBodyText = new Color(0.16f, 0.24f, 0.4f);

    // ── Inventory Screen redesign palette ──
    // InvMuted is brighter than CharMetaText — do not merge them.
    private static readonly Color InvInk = new Color(0.118f, 0.165f, 0.267f);      // pill text
    /// <summary>
    /// Grey-blue used for secondary text on inventory cards.
    /// </summary>
    private static readonly Color InvSubText = new Color(0.318f, 0.38f, 0.541f);   // meta text
    private static readonly Color InvMuted = new Color(0.541f, 0.592f, 0.698f);    // placeholders — NOT a CharMetaText dupe
    /// <summary>
    /// Each accent colour has a darker text colour to pair with it: InvGoldText on gold,
    /// InvGreenText on green.
    /// </summary>
    private static readonly Color InvGold = new Color(0.961f, 0.761f, 0.294f);      // MC accents
    private static readonly Color InvGoldText = new Color(0.353f, 0.227f, 0.055f);  // text on gold
    private static readonly Color InvGreen = new Color(0.176f, 0.725f, 0.416f);     // READY / CC / meta
    private static readonly Color InvGreenText = new Color(0.047f, 0.239f, 0.133f); // text on green
    private static readonly Color InvViolet = new Color(0.604f, 0.247f, 0.847f);    // skins chip only
    /// <summary>
    /// Near-white glass used for the title, hero and row cards, with slight transparency (alpha
    /// 0.93).
    /// </summary>
    private static readonly Color InvGlass = new Color(0.97f, 0.985f, 1f, 0.93f);   // title/hero/row card
    private static readonly Color InvSlotFill = new Color(0.96f, 0.98f, 1f, 1f);    // empty weapon slot
    /// <summary>
    /// Top colour of the bag card's gradient, with a matching semi-transparent gold border below.
    /// </summary>
    private static readonly Color InvBagTop = new Color(1f, 0.969f, 0.894f, 0.96f); // bag card gradient top
    private static readonly Color InvBagBorder = new Color(0.961f, 0.761f, 0.294f, 0.55f);
    /// <summary>
    /// Buttons on the inventory screen, as distinct from inventoryButtons above.
    /// </summary>
    private List<Button> inventoryScreenButtons = new List<Button>();
    // Filter chip backgrounds.
    private Image[] invFilterChipBgs = new Image[4];
    // sell-popup state
    private ShopItemType invSelType = ShopItemType.Empty;
    /// <summary>
    /// The sell quantity starts at one.
    /// </summary>
    private int invSellQty = 1;

    // Equip Loadout screen. Categories: 0 = Mana, 1 = Weapons, 2 = Perks.
    private List<Button> loadoutButtons = new List<Button>();
    /// <summary>
    /// One card in the loadout grid. category picks which of attack or perk is meaningful: perk
    /// cards use perk, and mana or weapon cards use attack.
    /// </summary>
    private struct LoadoutCard
    {
        /// <summary>
        /// Stored as an int. IsPerk casts LoadoutCardCategory.Perks to int to compare with it.
        /// </summary>
        public int category; // LoadoutCardCategory
        public AttackType attack;
        public PerkType perk;
        public bool IsPerk { get { return category == (int)LoadoutCardCategory.Perks; } }
    }
    // Manas, weapons and perks, kept in their own lists.
    private static readonly AttackType[] LoadoutManaCards = new AttackType[] { AttackType.Fire, AttackType.Water, AttackType.Earth, AttackType.Wind, AttackType.Lightning, AttackType.Light, AttackType.Shadow, AttackType.Healing, AttackType.Gravity };
    /// <summary>
    /// Weapon cards are AttackType values just like mana cards; only the array they sit in tells
    /// them apart.
    /// </summary>
    private static readonly AttackType[] LoadoutWeaponCards = new AttackType[] { AttackType.Punch, AttackType.SwordShield, AttackType.Lance, AttackType.TwoHandedAxe, AttackType.Hammer, AttackType.BowArrow, AttackType.Boomerang };
    /// <summary>
    /// Perk cards use PerkType, which is why LoadoutCard carries a perk field next to attack.
    /// </summary>
    private static readonly PerkType[] LoadoutPerkCards = new PerkType[] { PerkType.QuickStone, PerkType.GravityStone, PerkType.OmniStone, PerkType.EarthStone, PerkType.VitalityStone, PerkType.VacuumStone, PerkType.TheDove, PerkType.GoldenManaPouch, PerkType.ShadeStep, PerkType.StunStone, PerkType.SurgeStone };
    /// <summary>
    /// Grey used to draw loadout cards in the draft state.
    /// </summary>
    private static readonly Color LoadoutDraftColor = new Color(0.6f, 0.63f, 0.69f);
    private List<Button> cardsScreenButtons = new List<Button>();
    // signal-tile fills: index 0 = MANA, 1 = WEAPONS, 2 = PERKS.
    private Image[] cardsFilterChipBgs = new Image[4];
    /// <summary>
    /// Buttons on the pets screen; the two tab chips and labels below are index-aligned.
    /// </summary>
    private List<Button> petsScreenButtons = new List<Button>();
    // Tabs signal-fills by index, and the label text so the active state can
    // flip to ink.
    private Image[] petsTabChips = new Image[2];
    /// <summary>
    /// Each tab's label is kept next to its chip, so the active tab can change both its fill and
    /// its text colour.
    /// </summary>
    private Text[] petsTabLabels = new Text[2];
    /// <summary>
    /// Starts on Orby, the first PetCatalog entry, so the first tab is selected when the pets
    /// screen opens.
    /// </summary>
    private ShopItemType petsShownType = ShopItemType.Orby;
    /// <summary>
    /// Both catalog entries have isNft false, and their howToGet text points to the Store, where
    /// Orby and Sprout sit at shopInventory indexes 7 and 8.
    /// </summary>
    private static readonly List<PetEntry> PetCatalog = new List<PetEntry>
    {
        new PetEntry { type = ShopItemType.Orby,   name = "Orby",   isNft = false, howToGet = "Buy Orby in the Store to add it to your pets." },
        new PetEntry { type = ShopItemType.Sprout, name = "Sprout", isNft = false, howToGet = "Buy Sprout in the Store to add it to your pets." },
    };
    private List<Button> equipmentScreenButtons = new List<Button>();

    // Stack of previously-open screens for back-button behavior.
    private readonly List<MenuScreen> navStack = new List<MenuScreen>();
    // ── QUEST SCREEN REDESIGN STATE ──
    private readonly List<GameObject> questCardObjects = new List<GameObject>();
    /// <summary>
    /// Keyed by a quest string id. The take-bar image and label maps below use the same key, so one
    /// id finds all of a card's parts.
    /// </summary>
    private readonly Dictionary<string, Button> questCardButtons = new Dictionary<string, Button>();
    // Live %-drain for quests with timers. Map keeps parallel references to
    // the bar Image + label Text per card so we don't have to find them
    // through the hierarchy each refresh.
    private readonly Dictionary<string, Image> questCardTakeBars = new Dictionary<string, Image>();
    /// <summary>
    /// Paired with questCardTakeBars: the bar fill and its percentage text are updated together for
    /// a timed quest.
    /// </summary>
    private readonly Dictionary<string, Text> questCardTakeLabels = new Dictionary<string, Text>();
    /// <summary>
    /// Contract rows and recently completed rows are kept as GameObjects, so each list can be
    /// cleared and rebuilt.
    /// </summary>
    private readonly List<GameObject> contractRowObjects = new List<GameObject>();
    private readonly List<GameObject> recentCompletedRows = new List<GameObject>();
    private readonly List<Button> settingsButtons = new List<Button>();
    /// <summary>
    /// Black at 78% alpha, used to dim what is behind a quest modal.
    /// </summary>
    private static readonly Color QUEST_MODAL_DIM = new Color(0f, 0f, 0f, 0.78f);
    // Lighter panel for Guild/About/Settings.
    private static readonly Color QUEST_BG_COLOR = new Color(1f, 1f, 1f, 0.55f);
    private static readonly Color QUEST_GREEN = new Color(0.18f, 0.62f, 0.34f);
    private static readonly Color QUEST_BLUE = new Color(0.32f, 0.58f, 0.85f);
    private static readonly Color QUEST_LABEL_COLOR = new Color(0.118f, 0.165f, 0.267f);
    private static readonly Color QUEST_DIM_COLOR = new Color(0.24f, 0.29f, 0.4f);
    private static readonly Color QUEST_ACCENT_GOLD = new Color(0.42f, 0.27f, 0.62f);
    private static readonly Color QUEST_LORE_COLOR = new Color(0.42f, 0.32f, 0.58f);
    /// <summary>
    /// Progress-bar colours by quest state: take, active, locked, and can't afford.
    /// </summary>
    private static readonly Color QUEST_BAR_TAKE = new Color(0.2f, 0.4f, 0.55f);
    private static readonly Color QUEST_BAR_ACTIVE = new Color(0.2f, 0.55f, 0.3f);
    private static readonly Color QUEST_BAR_LOCKED = new Color(0.45f, 0.47f, 0.52f);
    private static readonly Color QUEST_BAR_UNAFFORD = new Color(0.65f, 0.3f, 0.3f);
    // Four bag tiers.
    private static readonly ShopItemType[] EquipBagTiers = new ShopItemType[]
    {
        ShopItemType.StarterBag, ShopItemType.BagTier2,
        ShopItemType.BagTier3,   ShopItemType.BagTier4,
    };

    // Store sections: 0 = Pets & Skins, 1 = Passes, 2 = Coin packs.
    private static readonly string[] StoreSectionLabels = { "PETS & SKINS", "PASSES", "COIN PACKS" };
    /// <summary>
    /// Three parallel arrays indexed like StoreSectionLabels: 0 pets and skins, 1 passes, 2 coin
    /// packs.
    /// </summary>
    private GameObject[] storeSectionContents = new GameObject[3];
    private Button[] storeSectionTabs = new Button[3];
    private GameObject[] storeSectionUnderlines = new GameObject[3];
    /// <summary>
    /// Starts at 1, so the store opens on PASSES.
    /// </summary>
    private int currentStoreSection = 1;
    /// <summary>
    /// async void, so the caller cannot await it. The flag and early returns stop the same or
    /// another item's button from starting a second purchase while this one waits on the server.
    /// </summary>
    private async void HandleClick(int index, bool useCc)
    {
        // Also keeps index inside the nine-slot card arrays.
        if (index < 0 || index >= shopInventory.Length) return;
        // This flag is set further down and cleared on cancel or in the finally block. A tap while
        // any purchase is waiting returns here.
        if (shopPurchaseInProgress) return;
        var item = shopInventory[index];
        if (item.type == ShopItemType.Empty) return;
        if (MetaProgression.Instance == null) return;

        // Used for the MC balance check, to decide whether ApplyMcSpend runs, and passed on to
        // FinalizeShopPurchase.
        int price = GetEffectivePrice(index);

        // Stock cap from the quest system, falling back to the item's max stock.
        if (item.maxStock > 0)
        {
            // Worked example: Health Potion has maxStock 2. If there is no QuestSystem, stock is 2
            // and the buy goes ahead. Only a quest-system value can take it to zero and block the
            // buy.
            string limitKey = MapShopItemToServerKey(item.type);
            int stock = QuestSystem.Instance != null
                ? QuestSystem.Instance.GetShopStockOrFallback(limitKey, item.maxStock)
                : item.maxStock;
            // Out of stock returns silently, with no error sound.
            if (stock <= 0) return;
        }

        // StatGem is a special case — not an MC economy item — skip the MC
        // afford check and economy RPC entirely.
        if (item.type == ShopItemType.StatGem)
        {
            // While the cooldown is running the tap does nothing; otherwise the overlay handles
            // the reset. Either way the ownership, balance and wallet checks below are skipped.
            if (GetStatGemCooldownRemaining() > 0f) return;
            OpenStatGemOverlay();
            return;
        }

        // Ownership cap from RemoteStrings; an equipped pet counts as owned.
        if (InventoryManager.Instance != null)
        {
            // An empty server key skips the cap check. If RemoteStrings has no entry for the key,
            // the cap defaults to 1.
            string capKey = MapShopItemToServerKey(item.type);
            if (!string.IsNullOrEmpty(capKey))
            {
                // This count covers only the inventory. For pets, the equipped slot is added next.
                int owned = InventoryManager.Instance.GetInventoryCount(item.type);
                int cap = RemoteStrings.GetInt("item_max_count_" + capKey, 1);
                // Worked example: Orby equipped with none in the bag gives owned 0 + 1 = 1. With
                // the default cap of 1, 1 >= 1 returns, so a second Orby can't be bought.
                if (IsPetItem(item.type) && InventoryManager.Instance.GetPetSlot() == item.type)
                    owned++;
                if (owned >= cap) return;
            }
        }

        // Early feedback for MC buys — the server is still the real cost
        // gate; this just skips the round trip when the client already knows
        // the balance is too low.
        if (!useCc && price > 0 && MetaProgression.Instance.permanentCores < price)
        {
            // Example: price 500 with permanentCores 300 plays the error sound and stops. CC buys
            // and free items (price 0) skip this check.
            SFXManager.Instance?.Play(SFXType.UIError);
            return;
        }

        // Not logged in returns silently, before any reference id is created.
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return;

        string itemKey = MapShopItemToServerKey(item.type);
        if (string.IsNullOrEmpty(itemKey)) return;

        // Set before the CC confirm dialog is awaited, so taps while the dialog is open are
        // ignored. From here on, every exit must clear it.
        shopPurchaseInProgress = true;
        string purchaseOp = "shop:" + item.name;
        // Created for the string "shop:" plus the item name, and retired with the same string.
        // Because of this, until it is resolved the next buy of this item reuses the same id.
        string purchaseRefId = SupabaseClient.GetOrCreateReferenceId(purchaseOp);

        // Confirmation is asked for only when a CC price is set. Cancelling clears the flag by
        // hand, because the try/finally has not been entered yet.
        if (useCc && item.ccPrice > 0 &&
            !await ConfirmCcPurchaseAsync(item))
        {
            shopPurchaseInProgress = false;
            return;
        }

        bool spendOk = false;
        // The finally block clears the flag on every path out of the try, including the early
        // returns after a failed spend.
        try
        {
            if (useCc)
            {
                // txBar shows CC progress. Begin is matched by Fail or Complete on every path
                // below.
                txBar?.Begin();
                SupabaseClient.SpendCcResult r;
                // A thrown call becomes null, which is treated like an unavailable server and also
                // keeps the reference id.
                try { r = await SupabaseClient.SpendCcAsync(itemKey, purchaseRefId); }
                catch (System.Exception) { r = null; }
                // The id is kept when the outcome may be unsettled (null, ambiguous pending
                // reconciliation, or in flight), so a retry reuses it. Any other answer retires
                // it.
                if (r != null && r.reason_code != "pull_ambiguous_pending_reconciliation"
                    && r.reason_code != "in_flight")
                {
                    SupabaseClient.ResolveReferenceId(purchaseOp);
                }
                if (r == null || !r.ok)
                {
                    // Null shows "server unavailable"; any other failure shows text mapped from
                    // reason_code.
                    string why = r == null ? "server unavailable" : SpendCcReasonToText(r.reason_code);
                    txBar?.Fail(why);
                    SFXManager.Instance?.Play(SFXType.UIError);
                    return;
                }
                // Not awaited, so the balance refresh runs in the background while the success
                // message appears.
                RefreshCcBalanceAfterSpendAsync();
                // Converts CC to millionths and negates it as a debit. Example: cc_debited
                // 1.2345678 becomes 1234567.8, rounds to 1234568, and is shown as -1234568.
                txBar?.Complete("Bought " + item.name, r.explorer_url, -(long)System.Math.Round(r.cc_debited * 1_000_000.0));
                spendOk = true;
            }
            else
            {
                // The MC path mirrors the CC one. Errors appear in the inventory message instead
                // of txBar, and there is no confirm step.
                SupabaseClient.SpendMcResult r;
                try { r = await SupabaseClient.SpendMcAsync(itemKey, purchaseRefId); }
                catch (System.Exception) { r = null; }
                // Kept for "in_flight" and when the call threw, as a CC buy's is, so a retry cannot be charged twice;
                // any other answer retires it, otherwise the next buy of this item replays this one.
                if (r != null && r.reason_code != "in_flight") SupabaseClient.ResolveReferenceId(purchaseOp);
                if (r == null || !r.ok)
                {
                    // The failure text shown in red through ShowInventoryMessage.
                    string why = r == null ? "server unavailable" : SpendMcReasonToText(r.reason_code);
                    ShowInventoryMessage(why, new Color(0.9f, 0.5f, 0.5f));
                    SFXManager.Instance?.Play(SFXType.UIError);
                    return;
                }
                // Only apply the spend when something was charged; free
                // claims don't echo the balance.
                if (price > 0)
                    MetaProgression.Instance.ApplyMcSpend(r.mc_debited, r.new_mc_balance);
                // A free claim counts toward tutorial progress, whatever the price.
                if (r.free_claim) TutorialState.NotePotionClaimed();
                spendOk = true;
            }
        }
        finally
        {
            // Runs before the inventory is updated, so the flag is already clear when
            // FinalizeShopPurchase runs.
            shopPurchaseInProgress = false;
        }

        // Reached only after a successful spend. Otherwise the local inventory stays unchanged.
        if (!spendOk) return;

        // Now that the server-side wallet debit (MC or CC) has succeeded,
        // add the item to inventory. No local wallet mutation needed — the
        // server has already updated the balance.
        if (InventoryManager.Instance != null)
        {
            // Adds exactly one unit per purchase, and only after the server debit, so a failed
            // spend never grants an item.
            InventoryManager.Instance.AddToInventory(item.type, 1);
        }
        // Receives the slot index and the price used for the checks above, not the amount the
        // server actually debited.
        FinalizeShopPurchase(index, price);
    }
}
