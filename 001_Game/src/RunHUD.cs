using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The run HUD on the "UICanvas": health, run XP and level, wave, cores, the permanent stat bar,
/// the run bag and the checkpoint hint. The menu switches the whole canvas off, so this object is
/// only enabled while a run is on screen; it binds to the managers whenever it comes back on.
/// </summary>
public class RunHUD : MonoBehaviour
{
    private const float TopMargin = 14f;
    private const float LeftMargin = 14f;
    private const float BarWidth = 420f;
    private const float StatChipWidth = 48f;
    private const float StatChipGap = 4f;
    private const float BagSlotSize = 72f;
    private const float BagSlotGap = 10f;
    private const float BagBottomMargin = 28f;
    private const float BagRefreshInterval = 0.2f;
    // Press-and-hold drinks a slot, so a stray tap on a phone never spends a potion.
    private const float SlotHoldSeconds = 0.5f;
    private const int StatCount = 8;

    private static readonly Color StatGold = new Color(1f, 0.8f, 0.25f);
    private static readonly Color EmptySlotColor = new Color(0f, 0f, 0f, 0.6f);

    private Font uiFont;

    private Image healthFill;
    private Text healthText;
    private Image xpFill;
    private Text levelText;
    private Text waveText;
    private Text coresText;
    private GameObject checkpointHint;
    private Text checkpointText;

    private readonly Text[] statTexts = new Text[StatCount];
    private readonly Image[] statFills = new Image[StatCount];
    private readonly int[] shownStatLevels = new int[StatCount];

    private readonly GameObject[] bagSlots = new GameObject[InventoryManager.MaxBagSlotsEver];
    private readonly Image[] bagTints = new Image[InventoryManager.MaxBagSlotsEver];
    private readonly Image[] bagIcons = new Image[InventoryManager.MaxBagSlotsEver];
    private readonly Text[] bagLetters = new Text[InventoryManager.MaxBagSlotsEver];
    private readonly Text[] bagCounts = new Text[InventoryManager.MaxBagSlotsEver];
    private readonly Image[] bagHoldFills = new Image[InventoryManager.MaxBagSlotsEver];
    private readonly ShopItemType[] shownBagTypes = new ShopItemType[InventoryManager.MaxBagSlotsEver];
    private readonly int[] shownBagCounts = new int[InventoryManager.MaxBagSlotsEver];
    private Text bagKeyHint;
    private Text bagOverflowText;
    private int shownBagSlotCount = -1;
    private int shownWave = -1;
    private int potionSlot = -1;
    private RectTransform registeredPotionAnchor;
    private float nextBagRefresh;
    private float lastItemUseTime = -999f;
    private int holdSlot = -1;
    private float holdTime;
    private bool holdSpent;

    private PlayerHealth boundHealth;
    private ExperienceSystem boundXP;
    private ResourceManager boundResources;
    private InventoryManager boundInventory;

    private void Awake()
    {
        uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (uiFont == null) uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        BuildUI();
    }

    private void OnEnable()
    {
        Subscribe();
        RefreshAll();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    /// <summary>
    /// Called by GameManager at run start, after the run's resets. The frame wait lets the
    /// managers settle their reset values before the HUD reads them.
    /// </summary>
    public IEnumerator ResubscribeAll()
    {
        Unsubscribe();
        yield return null;
        Subscribe();
        RefreshAll();
    }

    public void ShowCheckpointHint(int wave)
    {
        if (checkpointHint == null) return;
        bool isCheckpoint = MetaProgression.Instance != null && MetaProgression.Instance.IsCheckpointWave(wave);
        checkpointText.text = isCheckpoint
            ? $"BOSS DOWN · WAVE {wave} CHECKPOINT\nEither portal saves wave {wave} as your checkpoint"
            : $"BOSS DOWN · WAVE {wave}\nStand in a portal to choose";
        checkpointHint.SetActive(true);
    }

    public void HideCheckpointHint()
    {
        if (checkpointHint != null) checkpointHint.SetActive(false);
    }

    /// <summary>
    /// The short glyph and tint an item is drawn with wherever there is no icon art: the bag
    /// slots here and the menu's storage cells and shop cards.
    /// </summary>
    public static (string abbrev, Color tint) GetItemIcon(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.HealthPotion: return ("P", new Color(0.9f, 0.25f, 0.3f));
            case ShopItemType.HiPotion: return ("P+", new Color(0.95f, 0.5f, 0.2f));
            case ShopItemType.SuperPotion: return ("P++", new Color(0.75f, 0.3f, 0.9f));
            case ShopItemType.StatGem: return ("G", new Color(0.3f, 0.85f, 0.95f));
            case ShopItemType.ManasMagnet: return ("M", new Color(0.35f, 0.55f, 1f));
            case ShopItemType.PureWater: return ("W", new Color(0.45f, 0.85f, 1f));
            case ShopItemType.Pickaxe: return ("PK", new Color(0.62f, 0.58f, 0.52f));
            case ShopItemType.Orby: return ("O", new Color(0.45f, 0.7f, 1f));
            case ShopItemType.Sprout: return ("S", new Color(0.45f, 0.85f, 0.45f));
            case ShopItemType.StarterBag: return ("BAG", new Color(0.55f, 0.4f, 0.2f));
            case ShopItemType.BagTier2: return ("BAG2", new Color(0.55f, 0.4f, 0.2f));
            case ShopItemType.BagTier3: return ("BAG3", new Color(0.55f, 0.4f, 0.2f));
            case ShopItemType.BagTier4: return ("BAG4", new Color(0.55f, 0.4f, 0.2f));
            default: return ("", new Color(0.25f, 0.25f, 0.25f));
        }
    }

    /// <summary>
    /// What using the item in a run does, for the menu's effect chip. Only the items
    /// InventoryManager.UseBagItem can apply have one; the amounts follow its numbers.
    /// </summary>
    public static string GetItemEffect(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.HealthPotion:
                GameBalanceConfig cfg = GameBalanceConfig.Instance;
                float heal = cfg != null ? cfg.potionHealAmount : 50f;
                return $"+{heal:0} HP";
            case ShopItemType.PureWater:
                return "+200 TREE HP";
            default:
                return "";
        }
    }

    // ---------- Binding ----------

    private void Subscribe()
    {
        // Dropping the old bindings first keeps a repeated call from subscribing twice.
        Unsubscribe();

        boundHealth = PlayerHealth.Local;
        if (boundHealth != null) boundHealth.OnHealthChanged += HandleHealthChanged;

        boundXP = ExperienceSystem.Instance;
        if (boundXP != null)
        {
            boundXP.OnXPChanged += HandleXPChanged;
            boundXP.OnLevelChanged += HandleLevelChanged;
        }

        boundResources = ResourceManager.Instance;
        if (boundResources != null) boundResources.OnCoresChanged += HandleCoresChanged;

        boundInventory = InventoryManager.Instance;
        if (boundInventory != null) boundInventory.OnPendingOverflowChanged += RefreshOverflow;
    }

    private void Unsubscribe()
    {
        if (boundHealth != null) boundHealth.OnHealthChanged -= HandleHealthChanged;
        if (boundXP != null)
        {
            boundXP.OnXPChanged -= HandleXPChanged;
            boundXP.OnLevelChanged -= HandleLevelChanged;
        }
        if (boundResources != null) boundResources.OnCoresChanged -= HandleCoresChanged;
        if (boundInventory != null) boundInventory.OnPendingOverflowChanged -= RefreshOverflow;
        boundHealth = null;
        boundXP = null;
        boundResources = null;
        boundInventory = null;
    }

    private void RefreshAll()
    {
        if (boundHealth != null) HandleHealthChanged(boundHealth.GetCurrentHealth(), boundHealth.GetMaxHealth());
        if (boundXP != null)
        {
            HandleXPChanged(boundXP.CurrentXP, boundXP.XPRequiredForNextLevel);
            HandleLevelChanged(boundXP.CurrentLevel, boundXP.TotalLevelsGained);
        }
        shownWave = -1;
        RefreshWave();
        HandleCoresChanged(boundResources != null ? boundResources.CurrentCores : 0);
        // Forces every stat chip and bag slot to redraw.
        for (int i = 0; i < StatCount; i++) shownStatLevels[i] = -1;
        for (int i = 0; i < shownBagCounts.Length; i++) shownBagCounts[i] = -1;
        shownBagSlotCount = -1;
        RefreshStats();
        RefreshBag();
        RefreshOverflow();
    }

    private void HandleHealthChanged(float current, float max)
    {
        if (healthFill == null) return;
        healthFill.fillAmount = max > 0f ? current / max : 0f;
        healthText.text = $"{Mathf.CeilToInt(current)} / {Mathf.CeilToInt(max)}";
    }

    private void HandleXPChanged(int current, int required)
    {
        if (xpFill == null) return;
        xpFill.fillAmount = required > 0 ? (float)current / required : 0f;
    }

    private void HandleLevelChanged(int level, int levelsGained)
    {
        if (levelText != null) levelText.text = $"LV {level}";
    }

    private void RefreshWave()
    {
        int wave = WaveManager.Instance != null ? WaveManager.Instance.CurrentWave : 0;
        if (wave == shownWave || waveText == null) return;
        shownWave = wave;
        waveText.text = wave > 0 ? $"WAVE {wave}" : "GET READY";
    }

    private void HandleCoresChanged(int cores)
    {
        if (coresText != null) coresText.text = $"{cores:N0} CORES";
    }

    // ---------- Per frame ----------

    private void Update()
    {
        // Stat XP grows without an event, so the chips are read every frame; text is only
        // rebuilt when a level changes.
        RefreshStats();
        // The bag changes on pickups, which raise no event.
        if (Time.unscaledTime >= nextBagRefresh)
        {
            nextBagRefresh = Time.unscaledTime + BagRefreshInterval;
            RefreshBag();
        }
        // StartNewRun and the tutorial set the wave without raising OnWaveStart, so it is read.
        RefreshWave();
        HandleBagInput();
        PulsePotionSlot();
    }

    private void RefreshStats()
    {
        PlayerStats ps = PlayerStats.Instance;
        if (ps == null) return;
        for (int i = 0; i < StatCount; i++)
        {
            // The tutorial's display-only levels read on the chip as if they were earned.
            int level = ps.statXPLevel[i] + ps.GetTutorialDisplayLevel(i);
            if (level != shownStatLevels[i])
            {
                shownStatLevels[i] = level;
                statTexts[i].text = $"{PlayerStats.StatNames[i]}\n{level}";
            }
            statFills[i].fillAmount = ps.GetStatXPPercent(i);
        }
    }

    private void RefreshBag()
    {
        InventoryManager inv = InventoryManager.Instance;
        int slotCount = inv != null ? inv.GetMaxBagSlots() : 0;
        if (slotCount != shownBagSlotCount)
        {
            shownBagSlotCount = slotCount;
            LayoutBagSlots(slotCount);
        }

        potionSlot = -1;
        for (int i = 0; i < bagSlots.Length; i++)
        {
            if (i >= slotCount) continue;
            ShopItemType type = inv.GetBagSlotType(i);
            int count = inv.GetBagSlotCount(i);
            if (potionSlot < 0 && type == ShopItemType.HealthPotion) potionSlot = i;
            if (type == shownBagTypes[i] && count == shownBagCounts[i]) continue;
            shownBagTypes[i] = type;
            shownBagCounts[i] = count;
            DrawBagSlot(i, type, count);
        }
        if (bagKeyHint != null) bagKeyHint.gameObject.SetActive(slotCount > 0);

        // The tutorial points at the potion's slot, or at the first slot while the bag holds none.
        if (slotCount > 0)
        {
            RectTransform anchor = bagSlots[potionSlot >= 0 ? potionSlot : 0].GetComponent<RectTransform>();
            if (anchor != registeredPotionAnchor)
            {
                registeredPotionAnchor = anchor;
                TutorialAnchors.Register("RunBagPotionSlot", anchor);
            }
        }
    }

    private void RefreshOverflow()
    {
        if (bagOverflowText == null) return;
        int overflow = InventoryManager.Instance != null ? InventoryManager.Instance.GetPendingOverflowTotal() : 0;
        bagOverflowText.gameObject.SetActive(overflow > 0);
        if (overflow > 0) bagOverflowText.text = $"+{overflow} sold at extraction";
    }

    private void LayoutBagSlots(int slotCount)
    {
        // Open slots are centred as a group, so a one-slot bag sits in the middle of the screen.
        float rowWidth = slotCount * BagSlotSize + Mathf.Max(0, slotCount - 1) * BagSlotGap;
        for (int i = 0; i < bagSlots.Length; i++)
        {
            bool open = i < slotCount;
            bagSlots[i].SetActive(open);
            if (!open) continue;
            RectTransform rt = bagSlots[i].GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(-rowWidth * 0.5f + i * (BagSlotSize + BagSlotGap) + BagSlotSize * 0.5f, BagBottomMargin + BagSlotSize * 0.5f);
        }
        if (bagKeyHint != null)
            bagKeyHint.rectTransform.anchoredPosition = new Vector2(rowWidth * 0.5f + 34f, BagBottomMargin + BagSlotSize * 0.5f);
    }

    private void DrawBagSlot(int i, ShopItemType type, int count)
    {
        bool filled = type != ShopItemType.Empty && count > 0;
        (string abbrev, Color tint) = GetItemIcon(type);
        bagTints[i].color = filled ? new Color(tint.r, tint.g, tint.b, 0.55f) : EmptySlotColor;
        Sprite icon = filled ? ItemIconStudio.GetShop(type) : null;
        bagIcons[i].sprite = icon;
        bagIcons[i].gameObject.SetActive(icon != null);
        bagLetters[i].text = filled && icon == null ? abbrev : "";
        bagCounts[i].text = filled && count > 1 ? $"x{count}" : "";
    }

    private void HandleBagInput()
    {
        InventoryManager inv = InventoryManager.Instance;
        if (inv == null) return;

        Keyboard kb = Keyboard.current;
        if (kb != null && kb.fKey.wasPressedThisFrame)
        {
            int slot = PreferredUseSlot(inv);
            if (slot >= 0) UseSlot(inv, slot);
        }

        int pressed = SlotUnderHeldPointer();
        if (pressed != holdSlot)
        {
            if (holdSlot >= 0) bagHoldFills[holdSlot].fillAmount = 0f;
            holdSlot = pressed;
            holdTime = 0f;
            holdSpent = false;
        }
        if (holdSlot < 0 || holdSpent) return;
        holdTime += Time.unscaledDeltaTime;
        bagHoldFills[holdSlot].fillAmount = holdTime / SlotHoldSeconds;
        if (holdTime >= SlotHoldSeconds)
        {
            // One use per press; the slot has to be released before it drinks again.
            holdSpent = true;
            bagHoldFills[holdSlot].fillAmount = 0f;
            UseSlot(inv, holdSlot);
        }
    }

    /// <summary>
    /// The use key drinks the potion first, as the tutorial teaches, and otherwise the first
    /// filled slot.
    /// </summary>
    private int PreferredUseSlot(InventoryManager inv)
    {
        int slots = inv.GetMaxBagSlots();
        int firstFilled = -1;
        for (int i = 0; i < slots; i++)
        {
            ShopItemType type = inv.GetBagSlotType(i);
            if (type == ShopItemType.HealthPotion) return i;
            if (firstFilled < 0 && type != ShopItemType.Empty) firstFilled = i;
        }
        return firstFilled;
    }

    private int SlotUnderHeldPointer()
    {
        GameInputManager input = GameInputManager.Instance;
        if (input == null || !input.MouseHeld) return -1;
        for (int i = 0; i < bagSlots.Length; i++)
        {
            if (!bagSlots[i].activeSelf) continue;
            // A null camera suits the overlay canvas the HUD lives on.
            if (RectTransformUtility.RectangleContainsScreenPoint(bagSlots[i].GetComponent<RectTransform>(), input.MousePosition, null))
                return i;
        }
        return -1;
    }

    private void UseSlot(InventoryManager inv, int slot)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float cooldown = cfg != null ? cfg.itemUseCooldown : 1f;
        // Unscaled, because the tutorial's drink beat pauses the game and still wants the potion.
        if (Time.unscaledTime - lastItemUseTime < cooldown) return;
        if (!inv.UseBagItem(slot)) return;
        lastItemUseTime = Time.unscaledTime;
        RefreshBag();
    }

    private void PulsePotionSlot()
    {
        int slot = potionSlot >= 0 ? potionSlot : 0;
        bool pulse = TutorialRunController.PotionPulseActive && shownBagSlotCount > 0;
        for (int i = 0; i < bagSlots.Length; i++)
        {
            float scale = pulse && i == slot ? 1f + 0.12f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f)) : 1f;
            bagSlots[i].transform.localScale = new Vector3(scale, scale, 1f);
        }
    }

    // ---------- Build ----------

    private void BuildUI()
    {
        Canvas canvas = UIHelper.FindUICanvas("RunHUD");
        Transform root = canvas.transform;

        // Health bar, top left.
        RectTransform healthBack = MakeImage("RunHealthBar", root, new Color(0f, 0f, 0f, 0.7f)).rectTransform;
        PlaceTopLeft(healthBack, LeftMargin, TopMargin, BarWidth, 30f);
        healthFill = MakeFill("Fill", healthBack, new Color(0.85f, 0.2f, 0.25f));
        healthText = MakeText("Value", healthBack, "", 18, TextAnchor.MiddleCenter, Color.white);
        Stretch(healthText.rectTransform);

        // Run XP bar and level, under the health bar.
        RectTransform xpBack = MakeImage("RunXPBar", root, new Color(0f, 0f, 0f, 0.7f)).rectTransform;
        PlaceTopLeft(xpBack, LeftMargin + 64f, TopMargin + 36f, BarWidth - 64f, 18f);
        xpFill = MakeFill("Fill", xpBack, new Color(0.35f, 0.75f, 1f));
        levelText = MakeText("RunLevel", root, "LV 1", 20, TextAnchor.MiddleLeft, Color.white);
        levelText.fontStyle = FontStyle.Bold;
        PlaceTopLeft(levelText.rectTransform, LeftMargin, TopMargin + 32f, 64f, 26f);

        // Permanent stat levels: the golden chips the tutorial points at.
        RectTransform statsBar = MakeRect("RunStatsBar", root);
        PlaceTopLeft(statsBar, LeftMargin, TopMargin + 64f, StatCount * (StatChipWidth + StatChipGap) - StatChipGap, 48f);
        for (int i = 0; i < StatCount; i++)
        {
            RectTransform chip = MakeImage("Stat_" + PlayerStats.StatNames[i], statsBar, new Color(0f, 0f, 0f, 0.65f)).rectTransform;
            PlaceTopLeft(chip, i * (StatChipWidth + StatChipGap), 0f, StatChipWidth, 48f);
            statTexts[i] = MakeText("Level", chip, PlayerStats.StatNames[i], 14, TextAnchor.MiddleCenter, StatGold);
            statTexts[i].fontStyle = FontStyle.Bold;
            Stretch(statTexts[i].rectTransform);
            RectTransform fillBack = MakeImage("XP", chip, new Color(0.2f, 0.2f, 0.2f, 0.9f)).rectTransform;
            fillBack.anchorMin = new Vector2(0f, 0f);
            fillBack.anchorMax = new Vector2(1f, 0f);
            fillBack.pivot = new Vector2(0.5f, 0f);
            fillBack.offsetMin = new Vector2(3f, 3f);
            fillBack.offsetMax = new Vector2(-3f, 7f);
            statFills[i] = MakeFill("Fill", fillBack, StatGold);
        }
        TutorialAnchors.Register("RunStatsBar", statsBar);

        // Wave, top centre.
        waveText = MakeText("RunWave", root, "GET READY", 34, TextAnchor.MiddleCenter, Color.white);
        waveText.fontStyle = FontStyle.Bold;
        RectTransform waveRt = waveText.rectTransform;
        waveRt.anchorMin = new Vector2(0.5f, 1f);
        waveRt.anchorMax = new Vector2(0.5f, 1f);
        waveRt.pivot = new Vector2(0.5f, 1f);
        waveRt.sizeDelta = new Vector2(400f, 48f);
        waveRt.anchoredPosition = new Vector2(0f, -TopMargin);
        waveText.gameObject.AddComponent<Outline>().effectColor = Color.black;

        // Cores, top right.
        coresText = MakeText("RunCores", root, "0 CORES", 28, TextAnchor.MiddleRight, new Color(1f, 0.85f, 0.35f));
        coresText.fontStyle = FontStyle.Bold;
        RectTransform coresRt = coresText.rectTransform;
        coresRt.anchorMin = new Vector2(1f, 1f);
        coresRt.anchorMax = new Vector2(1f, 1f);
        coresRt.pivot = new Vector2(1f, 1f);
        coresRt.sizeDelta = new Vector2(360f, 40f);
        coresRt.anchoredPosition = new Vector2(-LeftMargin, -TopMargin);
        coresText.gameObject.AddComponent<Outline>().effectColor = Color.black;

        // Checkpoint hint, under the wave.
        Image hintBack = MakeImage("CheckpointHint", root, new Color(0.05f, 0.1f, 0.2f, 0.85f));
        RectTransform hintRt = hintBack.rectTransform;
        hintRt.anchorMin = new Vector2(0.5f, 1f);
        hintRt.anchorMax = new Vector2(0.5f, 1f);
        hintRt.pivot = new Vector2(0.5f, 1f);
        hintRt.sizeDelta = new Vector2(720f, 70f);
        hintRt.anchoredPosition = new Vector2(0f, -TopMargin - 56f);
        hintBack.raycastTarget = false;
        checkpointText = MakeText("Text", hintRt, "", 20, TextAnchor.MiddleCenter, new Color(0.85f, 0.95f, 1f));
        Stretch(checkpointText.rectTransform);
        checkpointHint = hintBack.gameObject;
        checkpointHint.SetActive(false);

        // Run bag, bottom centre.
        for (int i = 0; i < bagSlots.Length; i++)
        {
            Image slotBack = MakeImage("RunBagSlot_" + i, root, EmptySlotColor);
            RectTransform srt = slotBack.rectTransform;
            srt.anchorMin = new Vector2(0.5f, 0f);
            srt.anchorMax = new Vector2(0.5f, 0f);
            srt.pivot = new Vector2(0.5f, 0.5f);
            srt.sizeDelta = new Vector2(BagSlotSize, BagSlotSize);
            Outline border = slotBack.gameObject.AddComponent<Outline>();
            border.effectColor = new Color(0.79f, 0.66f, 0.42f, 0.8f);
            border.effectDistance = new Vector2(2f, -2f);
            bagTints[i] = slotBack;

            bagIcons[i] = MakeImage("Icon", srt, Color.white);
            bagIcons[i].preserveAspect = true;
            bagIcons[i].raycastTarget = false;
            RectTransform irt = bagIcons[i].rectTransform;
            irt.anchorMin = new Vector2(0.12f, 0.12f);
            irt.anchorMax = new Vector2(0.88f, 0.88f);
            irt.offsetMin = Vector2.zero;
            irt.offsetMax = Vector2.zero;
            bagIcons[i].gameObject.SetActive(false);

            bagLetters[i] = MakeText("Glyph", srt, "", 26, TextAnchor.MiddleCenter, Color.white);
            bagLetters[i].fontStyle = FontStyle.Bold;
            Stretch(bagLetters[i].rectTransform);

            bagCounts[i] = MakeText("Count", srt, "", 16, TextAnchor.LowerRight, Color.white);
            RectTransform crt = bagCounts[i].rectTransform;
            Stretch(crt);
            crt.offsetMax = new Vector2(-4f, 0f);
            crt.offsetMin = new Vector2(0f, 2f);
            bagCounts[i].gameObject.AddComponent<Outline>().effectColor = Color.black;

            bagHoldFills[i] = MakeFill("Hold", srt, new Color(1f, 1f, 1f, 0.3f));
            bagHoldFills[i].fillMethod = Image.FillMethod.Vertical;
            bagHoldFills[i].fillOrigin = (int)Image.OriginVertical.Bottom;

            shownBagTypes[i] = ShopItemType.Empty;
            bagSlots[i] = slotBack.gameObject;
            bagSlots[i].SetActive(false);
        }

        bagKeyHint = MakeText("RunBagKey", root, "[F]", 18, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.8f));
        RectTransform keyRt = bagKeyHint.rectTransform;
        keyRt.anchorMin = new Vector2(0.5f, 0f);
        keyRt.anchorMax = new Vector2(0.5f, 0f);
        keyRt.sizeDelta = new Vector2(48f, 30f);
        bagKeyHint.gameObject.SetActive(false);

        bagOverflowText = MakeText("RunBagOverflow", root, "", 16, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.35f));
        RectTransform ovRt = bagOverflowText.rectTransform;
        ovRt.anchorMin = new Vector2(0.5f, 0f);
        ovRt.anchorMax = new Vector2(0.5f, 0f);
        ovRt.sizeDelta = new Vector2(360f, 24f);
        ovRt.anchoredPosition = new Vector2(0f, BagBottomMargin + BagSlotSize + 16f);
        bagOverflowText.gameObject.SetActive(false);

        // Slot 0 stands in as the potion anchor until the bag is first read.
        registeredPotionAnchor = bagSlots[0].GetComponent<RectTransform>();
        TutorialAnchors.Register("RunBagPotionSlot", registeredPotionAnchor);
    }

    private RectTransform MakeRect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }

    private Image MakeImage(string name, Transform parent, Color color)
    {
        Image img = MakeRect(name, parent).gameObject.AddComponent<Image>();
        img.color = color;
        return img;
    }

    private Image MakeFill(string name, RectTransform parent, Color color)
    {
        Image fill = MakeImage(name, parent, color);
        Stretch(fill.rectTransform);
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Horizontal;
        fill.fillOrigin = (int)Image.OriginHorizontal.Left;
        fill.fillAmount = 0f;
        fill.raycastTarget = false;
        return fill;
    }

    private Text MakeText(string name, Transform parent, string content, int size, TextAnchor align, Color color)
    {
        Text t = MakeRect(name, parent).gameObject.AddComponent<Text>();
        t.font = uiFont;
        t.fontSize = size;
        t.alignment = align;
        t.color = color;
        t.text = content;
        t.raycastTarget = false;
        return t;
    }

    private static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    private static void PlaceTopLeft(RectTransform rt, float x, float y, float width, float height)
    {
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = new Vector2(x, -y);
    }
}
