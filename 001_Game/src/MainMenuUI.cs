/*
 * Holds the main menu's references to its generated UI objects and the state behind each
 * sub-window, and builds the character screen. BuildCharacterScreen creates the character panel
 * under a given parent. It fills the panel with a full-size background, a left column of eight
 * stat rows with an apply button, a center guardian preview shown through a RawImage, and a right
 * column of attack, perk and item slot grids, then adds the tab strip. The reference fields it
 * assigns have no initializers and start as null, so any code reading them relies on the screen
 * having been built first. Its apply and back buttons are appended to characterButtons.
 */
using UnityEngine;
using UnityEngine.UI;
using Solana.Unity.SDK;
using Solana.Unity.Wallet;
using Game.Shell.Backend;
using Game.View.Audio;
using System.Collections.Generic;
using Game.View;

// ============================================================
// MAIN MENU UI - hierarchical menu with sub-windows
// ============================================================
[DisallowMultipleComponent]
public partial class MainMenuUI : MonoBehaviour
{
    // Character screen colors

    private UnityEngine.Coroutine invMessageCoroutine;

    // ---- Transient toast ----
    private GameObject menuToastRoot;
    private Text menuToastText;

    /// <summary>
    /// As a multiplier, 1.5 turns a 20-point font size into 30.
    /// </summary>
    private const float MOBILE_FONT_SCALE = 1.5f;

    // ---- Unlocks tab ----
    private GameObject unlocksLicenseBadge;
    private Text unlocksLicenseText;
    private GameObject unlocksBossGrid;
    private GameObject unlocksSkinsRow;
    private Text unlocksBossSummary;


    // ---- Panel references ----
    private GameObject hubPanel;
    /// <summary>
    /// characterPanel is created by BuildCharacterScreen, and every element that method adds is
    /// parented under it, so toggling this one object shows or hides the whole screen.
    /// </summary>
    private GameObject characterPanel;
    private GameObject guildPanel;
    private GameObject guildHistoryPanel;
    private GameObject guildBankPanel;
    private GameObject guildQuestsPanel;
    private GameObject guildPayoutsContainer;
    private Text guildEmptyText;

    // ---- Sync-in-progress overlay ----
    private GameObject syncOverlay;
    private Text syncOverlayText;
    private Coroutine syncPollCoroutine;
    private float syncLastPollAt;
    private const float SYNC_POLL_INTERVAL = 30f;

    // ---- Bank screen ----
    private Text bankBalanceText;
    private Text bankPendingText;
    private Text bankDailyCapText;
    private Text bankCcDailyCapText;
    private Text bankAmountText;
    private Text bankPreviewText;
    private Text bankStatusText;
    private Button bankConvertButton;
    private Text bankConvertButtonLabel;

    private SolanaTxBar txBar;

    private long bankSelectedMcAmount;
    private bool bankConvertInProgress;
    private bool shopPurchaseInProgress;


    // ---- Stat Gem Reset overlay ----
    private GameObject statGemOverlay;
    private Text statGemBodyText;
    private GameObject statGemHoldButton;
    private Text statGemHoldButtonLabel;
    private Image statGemHoldFill;
    private GameObject statGemCancelButton;


    private GameObject statGemActivationRow;
    private Image statGemActivationFill;
    private Text statGemActivationLabel;

    // ---- Session-superseded overlay ----
    private GameObject sessionSupersededOverlay;

    // Stat-gem reset state machine.
    private StatGemResetPhase statGemPhase = StatGemResetPhase.Idle;
    /// <summary>
    /// Holds the pending server call for a stat reset so its ResetStatsResult can be read once the
    /// task finishes; it starts null until a reset is started.
    /// </summary>
    private System.Threading.Tasks.Task<SupabaseClient.ResetStatsResult> statGemServerTask;

    // ---- Bank constants ----
    private const long BANK_BATCH_MC = 1250;     // 1000 / (1 - 0.20)
    /// <summary>
    /// A full batch of 1250 MC less the 20 percent tax leaves 1250 × 0.8 = 1000, the figure
    /// BANK_BATCH_MC is derived from.
    /// </summary>
    private const int BANK_TAX_PCT = 20;

    // Checkpoint intermission panel
    private GameObject checkpointPanel;

    // Shop sub-window panel
    private GameObject shopPanel;

    private GameObject howToPlayPanel;
    /// <summary>
    /// With seven tabs and the index starting at 0, the valid how-to-play tab indices run from 0 to
    /// 6.
    /// </summary>
    private int htpActiveTab = 0;
    private const int HTP_TAB_COUNT = 7;


    // ---- Character screen ----
    private Text hubTitleText;
    private Text hubResultText;
    private Text hubCoresText;
    private Text charPendingText;
    private Button charApplyButton;
    private Button charBackButton;
    private RawImage charModelDisplay;
    private RenderTexture charPreviewRT;
    private Camera previewCamera;
    private GameObject previewModel;
    private GameObject previewRoot;
    private float pendingPreviewDragX = 0f;
    private float previewCamFOV = 3.5f;
    private Image charGlow;

    private Text charPointsText;
    private Text charPointsCountText;
    private Text charIdentityText;

    // ---- Character tab state ----
    public const int CHARACTER_TAB_STATS = 0;
    public const int CHARACTER_TAB_INVENTORY = 1;
    public const int CHARACTER_TAB_UNLOCKS = 2;
    /// <summary>
    /// The three tab constants are consecutive from 0, and the screen opens on the stats tab.
    /// </summary>
    private int characterActiveTab = CHARACTER_TAB_STATS;
    private GameObject statsViewContainer;
    private GameObject inventoryViewContainer;
    private GameObject unlocksViewContainer;
    private Image statsTabBg;
    private Image inventoryTabBg;
    private Image unlocksTabBg;
    private Text statsTabText;
    private Text inventoryTabText;
    private Text unlocksTabText;
    private bool inventoryTabActive = false;

    private UnityEngine.GameObject invItemListContainer;
    private UnityEngine.GameObject invBagSlotsContainer;
    private UnityEngine.UI.Text invBagTitleText;
    private UnityEngine.UI.Text invEmptyText;

    // Quantity selector
    private GameObject quantitySelectorOverlay;
    private Text quantityNumberText;
    /// <summary>
    /// Selection and both bounds all start at 1, so before any setup the selector can hold only a
    /// quantity of one.
    /// </summary>
    private int selectedQuantity = 1;
    private int minQuantity = 1;
    private int maxQuantity = 1;
    private ShopItemType pendingEquipType;
    private int pendingEquipSlot;
    private UnityEngine.UI.Button quantityMinusBtn;
    private UnityEngine.UI.Button quantityPlusBtn;

    // ---- Panel switching ----
    private GameObject continueBtnObj;
    private GameObject logoutBtnObj;
    private GameObject resumeTutorialBtnObj;

    // ---- Warning panel ----
    private GameObject warningPanel;
    private Text warningText;
    private Button warningYesButton;
    private Text warningYesText;
    private const float WARNING_COUNTDOWN = 4f;
    private System.Action pendingWarningAction;
    private bool warningInstant;

    // ---- Tutorial boss prompt popup ----
    private GameObject bossPromptPanel;
    private Text bossPromptTitle;
    private int pendingCheckpointWave = 0;

    // ---- Shop ----
    private GameObject shopkeeperImage;
    private Text shopCcText;
    private Text shopCoresText;
    private Text shopRestockText;
    /// <summary>
    /// This is static and not readonly, so it is shared by every instance and can be replaced at
    /// run time. The fallbacks below apply when no live value is available.
    /// </summary>
    /// <summary>
    /// This equals 1 / 1250. A rate of 1000 raised by the 20% discount gives 1000 / (1 − 0.20) =
    /// 1250 MC per CC, matching BANK_BATCH_MC.
    /// </summary>
    private const float CC_PER_MC_FALLBACK = 0.0008f;
    private const int CC_RATE_FALLBACK = 1000;
    private const int CC_DISCOUNT_PCT_FALLBACK = 20;
    private Font uiFont;

    // ---- Menu state ----
    private RunEndResult? lastResult;
    private bool isShowing;
    private GameObject menuCanvas;
    private GameObject selectionArrow;
    private int currentButtonIndex;
    private float lastNavTime;
    private float lastStatNavTime;
    private int selectedStatIndex;
    private GameObject cachedUICanvas;

    // ---- How to play ----
    private Text htpContentText;
    private ScrollRect htpScrollRect;

    // ---- Guild ----
    private Text guildHubCCText;
    private Text guildHistoryCCText;
    private Text guildBankCCText;

    // ---- Boss retry banner ----
    private GameObject bossRetryBanner;
    private Text bossRetryBannerText;
    private Button bossRetryBannerButton;
    private bool bossRetryInFlight;

    // ---- Hub styling ----
    private const int HubBtnCorner = 22;
    /// <summary>
    /// Static, so the cached sprite reference is shared by every MainMenuUI instance instead of
    /// being held per menu.
    /// </summary>
    private static Sprite cachedHubSky;

    // ---- Inventory screen ----
    /// <summary>
    /// The storage grid is seven cells wide. Item index i lands in row i / 7 and column i % 7.
    /// </summary>
    private const int STORAGE_COLS = 7;
    private GameObject inventoryScreenPanel;
    private Transform invStorageContent;
    private Text invCountText;
    private Text invGoldText;
    private int invActiveFilter;
    private Image invDetailThumb;
    private Image invDetailThumbIcon;
    private Text invDetailName;
    private Text invDetailStackPill;
    private Text invDetailDesc;
    private GameObject invDetailEffectChip;
    private Text invDetailEffectChipText;
    private GameObject invLoadButton;
    private Text invLoadButtonLabel;
    private GameObject invSellSection;
    private Text invSellQtyText;
    private Text invSellButtonLabel;
    private Text invQuestNote;
    private Transform invRunBagSlots;
    private Text invRunBagCapLabel;
    private Image invRunBagCapFill;
    private QuestSampleType invSelQuest;

    // ---- Loadout / cards ----
    private List<LoadoutCard> loadoutCardMaster;
    private GameObject loadoutScreenPanel;
    private GameObject cardsScreenPanel;
    private Transform cardsGridContent;
    private Text cardsCountText;
    private int cardsActiveFilter;
    private int cardsSelIndex;
    private Image cardsDetailFrame;
    private Image cardsDetailGlyph;
    private Text cardsDetailName;
    private Text cardsDetailTier;
    private Image cardsDetailTierPill;
    private Text cardsDetailType;
    private Text cardsDetailDesc;
    private const int CARDS_COLS = 5;

    // ---- Pets ----
    private GameObject petsScreenPanel;
    private int petsActiveTab;
    private GameObject petsCardPanel;
    private Image petsIcon;
    private Text petsName;
    private GameObject petsOwnedBlock;
    private Text petsLevelText;
    private Image petsXpFill;
    private Text petsXpText;
    private Text petsStatsText;
    private GameObject petsEquipButton;
    private Text petsEquipLabel;
    private Text petsLockNote;
    private Text petsMessage;
    private int petsPageIndex;
    private GameObject petsNextButton;

    // ---- Equipment ----
    private GameObject equipmentScreenPanel;
    private Image equipHeroIcon;
    private Text equipHeroName;
    private Text equipHeroSlots;
    private Transform equipHeroPips;
    private Transform equipBagList;

    // ---- Quests ----
    private GameObject questDetailModal;
    private Image questDetailDimmer;
    private Image questDetailParchmentImg;
    private Text questDetailNameText;
    private Text questDetailLoreText;
    private Text questDetailCostText;
    private Text questDetailRewardText;
    private Text questDetailHintText;
    private Button questDetailAcceptButton;
    private Text questDetailAcceptLabel;
    private string questDetailQuestId;
    private Text questsHeaderText;
    private Text questsCCBalanceText;
    private GameObject signUpSection;
    private Text signUpLoreText;
    private Button signUpButton;
    private Text signUpButtonLabel;
    private bool tutorialWantsSignUp;
    private GameObject questBoardSection;
    private GameObject contractsSection;
    private GameObject contractsContainer;
    private Text contractsHeaderText;
    private Text contractsEmptyText;
    private GameObject recentCompletedSection;
    private GameObject recentCompletedContainer;
    private Text recentCompletedEmptyText;
    private const int RECENT_COMPLETED_VISIBLE = 5;
    private Text questsToastText;
    private float questsToastClearAt;
    private GameObject loudQuestEventPanel;
    private Image loudQuestEventBorder;
    private Text loudQuestEventText;
    private float loudQuestEventClearAt;
    private string pendingAbandonId;
    private float pendingAbandonExpireAt;
    private bool questsServerBusy;

    // ---- Settings ----
    private GameObject settingsPanel;
    private Slider sfxSlider;
    private Slider musicSlider;
    private Text sfxValueText;
    private Text musicValueText;
    private Text fpsCheckMark;
    private Text autoLevelCheckMark;
    private Text fpsCapValue;

    // ---- Store screen ----
    private GameObject storePanel;
    private Text storeMcAmountText;
    private Text storeCcAmountText;

    private bool _ybotPurchaseInFlight;

    private RenderTexture storeSkinRT;
    private Camera storeSkinCam;
    private GameObject storeSkinPreviewRoot;
    private bool storeSkinPreviewSetupTried;
    private const string StorePreviewSkinId = "ybot";

    // ---- Tutorial offer ----
    private const string TutorialQuestKey = "slime_culling_tutorial";
    private const ShopItemType TutorialShopItem = ShopItemType.HealthPotion;
    private GameObject tutorialOfferModal;
    private const string TutorialOfferCountKey = "tutorial_offer_count";
    private const string TutorialOfferNeverKey = "tutorial_offer_never";
    private bool tutorialOfferNeverTicked;
    private Text tutorialOfferCheckMark;

    private void BuildCharacterScreen(Transform parent)
    {
        // Every later element in this method is parented to this panel, so it must be created
        // first.
        characterPanel = MakePanel("CharacterPanel", parent);

        // Anchors of 0 and 1 with zero offsets stretch the background over the whole panel. Unity
        // UI draws later siblings on top, so adding it before everything else keeps it behind the
        // columns.
        GameObject bgRoot = new GameObject("CharBgRoot", typeof(RectTransform));
        bgRoot.transform.SetParent(characterPanel.transform, false);
        RectTransform bgRect = bgRoot.GetComponent<RectTransform>();
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = Vector2.zero;
        bgRect.offsetMax = Vector2.zero;
        StyleHubBackground(bgRoot);

        // Left column: combat stats
        MakeTextClean("CombatTitle", characterPanel.transform, 0.13f, 0.88f, 0.3f, 0.94f, "COMBAT STATS", 22, TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;

        // Eight labels produce eight rows, and each row's index is passed along with its label to
        // BuildCharStatRow.
        string[] statLabels = { "STR", "VIT", "SPD", "DEX", "INT", "DEF", "EVA", "FAV" };
        float rowTop = 0.83f;
        float rowHeight = 0.068f;
        float rowGap = 0.008f;
        for (int row = 0; row < statLabels.Length; row++)
        {
            // Each row steps down by height plus gap, 0.068 + 0.008 = 0.076. Row 0 sits at 0.83,
            // row 1 at 0.754, and row 7 at 0.83 − 7 × 0.076 = 0.298. That stays above the pending
            // summary, which spans 0.16 to 0.22.
            float rowY = rowTop - row * (rowHeight + rowGap);
            BuildCharStatRow(row, characterPanel.transform, statLabels[row], rowY, rowHeight);
        }

        // Starts empty, sitting just under the stat rows and just above the apply button, which
        // spans 0.09 to 0.15.
        charPendingText = MakeTextClean("PendingSummary", characterPanel.transform, 0.01f, 0.16f, 0.28f, 0.22f, "", 16, TextAnchor.MiddleCenter, InvGoldText);
        // MakeBrightHubButton returns an object whose Button is taken from its children. The apply
        // button is added to characterButtons and registered under the anchor name "CharApply"
        // only when a Button was found.
        charApplyButton = MakeBrightHubButton("CharApplyBtn", characterPanel.transform, 0.01f, 0.09f, 0.28f, 0.15f, "APPLY", InvGreen, OnApplyStatsClicked, 22).GetComponentInChildren<Button>();
        characterButtons.Add(charApplyButton);
        if (charApplyButton != null)
            TutorialAnchors.Register("CharApply", charApplyButton.GetComponent<RectTransform>());

        // Center column: guardian preview
        MakeTextClean("GuardianTitle", characterPanel.transform, 0.31f, 0.88f, 0.67f, 0.94f, "YOUR GUARDIAN", 28, TextAnchor.MiddleCenter, InvViolet).fontStyle = FontStyle.Bold;

        // An outline is added to the rounded stage panel, in the gold color at half alpha. An
        // effect distance of (2, −2) shifts the outline two units right and two down.
        Outline stageOutline = MakeRoundedPanel("CharPreviewStage", characterPanel.transform, new Vector2(0.295f, 0.235f), new Vector2(0.685f, 0.835f), CharPreviewStageColor, 28).gameObject.AddComponent<Outline>();
        stageOutline.effectColor = new Color(InvGold.r, InvGold.g, InvGold.b, 0.5f);
        stageOutline.effectDistance = new Vector2(2f, -2f);

        // The glow is created before the model display, so it is drawn underneath it. Its anchors,
        // 0.4 to 0.58 across and 0.38 to 0.58 up, sit inside the model area of 0.31 to 0.67 by
        // 0.25 to 0.82, giving a tinted patch behind the guardian.
        GameObject glowObj = new GameObject("CharGlow");
        glowObj.transform.SetParent(characterPanel.transform, false);
        RectTransform glowRect = glowObj.AddComponent<RectTransform>();
        glowRect.anchorMin = new Vector2(0.4f, 0.38f);
        glowRect.anchorMax = new Vector2(0.58f, 0.58f);
        glowRect.offsetMin = Vector2.zero;
        glowRect.offsetMax = Vector2.zero;
        charGlow = glowObj.AddComponent<Image>();
        charGlow.color = new Color(0.5f, 0.5f, 0.3f, 0.25f);

        // The RawImage fills the stage interior, 0.31 to 0.67 by 0.25 to 0.82, just inside the
        // stage's 0.295 to 0.685 by 0.235 to 0.835.
        GameObject modelObj = new GameObject("CharModelDisplay");
        modelObj.transform.SetParent(characterPanel.transform, false);
        RectTransform modelRect = modelObj.AddComponent<RectTransform>();
        modelRect.anchorMin = new Vector2(0.31f, 0.25f);
        modelRect.anchorMax = new Vector2(0.67f, 0.82f);
        modelRect.offsetMin = Vector2.zero;
        modelRect.offsetMax = Vector2.zero;
        charModelDisplay = modelObj.AddComponent<RawImage>();
        // A white color leaves whatever texture is assigned untinted, because UI colors multiply
        // the texture.
        charModelDisplay.color = Color.white;
        // A CharacterPreviewDragHandler is attached to the same object as the RawImage, so it sits
        // on the visible preview area.
        modelObj.AddComponent<CharacterPreviewDragHandler>();
        Outline modelOutline = modelObj.AddComponent<Outline>();
        modelOutline.effectColor = new Color(0.5f, 0.8f, 1f, 0.4f);
        // This outline uses a light blue at 0.4 alpha with distance (2, 2), separate from the gold
        // stage outline.
        modelOutline.effectDistance = new Vector2(2f, 2f);

        // Runs only after charModelDisplay has been assigned, so the preview setup can use the
        // RawImage created just above.
        SetupCharacterPreview();
        // The handler is subscribed for later skin changes. When a skin is already current, it is
        // also applied at once, so the preview does not wait for the next change event. With no
        // skin manager instance, neither step happens.
        if (CharacterSkinManager.Instance != null)
        {
            CharacterSkinManager.Instance.OnSkinChanged += HandlePreviewSkinChanged;
            if (CharacterSkinManager.Instance.CurrentSkin != null)
                HandlePreviewSkinChanged(CharacterSkinManager.Instance.CurrentSkin);
        }

        // The label and the count overlap in height, 0.26 to 0.32 and 0.18 to 0.28, and both sit
        // over the lower part of the preview stage. The count starts as "0" until it is updated
        // elsewhere.
        charPointsText = MakeTextClean("PointsLabel", characterPanel.transform, 0.31f, 0.26f, 0.67f, 0.32f, "STAT POINTS", 20, TextAnchor.MiddleCenter, InvSubText);
        charPointsCountText = MakeTextClean("PointsCount", characterPanel.transform, 0.31f, 0.18f, 0.67f, 0.28f, "0", 36, TextAnchor.MiddleCenter, InvMuted);

        // The back button sits in the top-left corner, 0.02 to 0.12 across and 0.915 to 0.985 up.
        // It is added to characterButtons after the apply button, so their order in that list
        // follows this build order.
        charBackButton = MakeBrightHubButton("CharBackBtn", characterPanel.transform, 0.02f, 0.915f, 0.12f, 0.985f, "< BACK", InvGold, OnBackClicked, 22).GetComponentInChildren<Button>();
        characterButtons.Add(charBackButton);

        // Right column: slot grids
        MakeTextClean("AtkSlotsTitle", characterPanel.transform, 0.68f, 0.88f, 0.99f, 0.94f, "ATTACK SLOTS", 22, TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;
        // Each grid receives three callbacks that map a slot index to its unlocked state, label
        // and color. The attack and perk grids each have 10 slots, with their top anchors at 0.72
        // and 0.42, below their titles at 0.88 and 0.58.
        BuildSlotGrid(characterPanel.transform, "Atk", 0.69f, 0.72f, 10,
            idx => GetAttackSlotUnlocked(idx),
            idx => GetAttackSlotLabel(idx),
            idx => GetAttackSlotColor(idx));

        MakeTextClean("PerkSlotsTitle", characterPanel.transform, 0.68f, 0.58f, 0.99f, 0.64f, "PERK SLOTS", 22, TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;
        BuildSlotGrid(characterPanel.transform, "Perk", 0.69f, 0.42f, 10,
            idx => GetPerkSlotUnlocked(idx),
            idx => GetPerkSlotLabel(idx),
            idx => GetPerkSlotColor(idx));

        MakeTextClean("ItemSlotsTitle", characterPanel.transform, 0.68f, 0.28f, 0.99f, 0.34f, "ITEM SLOTS", 22, TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;
        // Item slots use a constant true for the unlocked callback, so all four are shown as
        // unlocked whatever the player's progress. Only their labels and colors vary by index.
        BuildSlotGrid(characterPanel.transform, "Item", 0.69f, 0.12f, 4,
            idx => true,
            idx => GetItemSlotLabel(idx),
            idx => GetItemSlotColor(idx));

        // The identity strip spans almost the full width along the bottom, from 0.02 to 0.07 up,
        // and starts empty.
        charIdentityText = MakeTextClean("IdentityStrip", characterPanel.transform, 0.05f, 0.02f, 0.95f, 0.07f, "", 20, TextAnchor.MiddleCenter, InvSubText);
        // Tabs are built last, after every column element exists.
        BuildCharacterTabs();
    }
}
