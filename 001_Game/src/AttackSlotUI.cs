/*
 * Builds a HUD panel with two rows of square slots, attacks on top and perks below, under a canvas
 * that UIHelper finds. Awake keeps one instance and creates all ten slots in each row up front.
 * Start hooks handlers to AttackSlotManager and PerkManager events, or retries two frames later if
 * the slot manager isn't there yet. Each event re-runs RefreshAll, which recolours icons, level
 * text and borders, and UpdateSlotVisibility shows only as many slots as the manager reports
 * active. Every frame, Update redraws attack cooldown fills and animates the gold shine and
 * sparkle that TogglePulse adds to maxed slots.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// Shows equipped attack & perk icons on the HUD. 10 slots each.
/// Active slots show full color + cooldown overlay + level/MAX text.
/// Inactive slots are dim dark.
public class AttackSlotUI : MonoBehaviour
{
    /// <summary>
    /// Sizes every slot array and bounds every loop; all ten slots per row are built once and then
    /// hidden or shown, never created later.
    /// </summary>
    private const int MAX_SLOTS = 10;
    /// <summary>
    /// With SLOT_SIZE 64 and GAP 5, slot i starts at x = i * 69, so slot 9 spans 621 to 685 px from
    /// the row's left edge.
    /// </summary>
    private const float SLOT_SIZE = 64f;
    private const float GAP = 5f;
    private const float LEFT_MARGIN = 14f;
    /// <summary>
    /// Negative y moves the panel down, so its top edge sits 175 px below the canvas top.
    /// </summary>
    private const float TOP_OFFSET = -175f;

    private GameObject container;
    private GameObject attackRow;
    private GameObject perkRow;

    private Text atkLabel;
    private Text perkLabel;
    private Font uiFont;

    // ── Attack slots ──
    private Image[] atkIcons = new Image[MAX_SLOTS];
    private Image[] atkCooldowns = new Image[MAX_SLOTS];
    private Text[] atkLevels = new Text[MAX_SLOTS];
    private GameObject[] atkSlotObjs = new GameObject[MAX_SLOTS];

    // ── Perk slots ──
    private Image[] perkIcons = new Image[MAX_SLOTS];
    private Text[] perkLevels = new Text[MAX_SLOTS];
    private GameObject[] perkSlotObjs = new GameObject[MAX_SLOTS];

    /// <summary>
    /// Hold the counts from the latest UpdateSlotVisibility call and stay -1 until the first call.
    /// </summary>
    private int lastAtkCount = -1;
    private int lastPerkCount = -1;

    /// <summary>
    /// Set by the first AttackSlotUI to wake; any later copy destroys its own GameObject.
    /// </summary>
    public static AttackSlotUI Instance { get; private set; }

    private void Awake()
    {
        // A duplicate returns before BuildUI, so only the surviving instance creates slot objects.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        // The font must be loaded before BuildUI, because every level label and sparkle copies
        // uiFont. Arial.ttf is only tried if the first lookup returns null.
        uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (uiFont == null) uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        BuildUI();
    }

    private void Start()
    {
        // Handlers are kept in fields so OnDestroy can remove the same delegate instances. Event
        // arguments are ignored and every event triggers a full redraw.
        onEquippedHandler = (a, s) => RefreshAll();
        onLeveledHandler = (a) => RefreshAll();
        // Visibility is updated before the refresh so newly unlocked slots are active when they
        // get recoloured.
        onSlotsChangedHandler = () => { UpdateSlotVisibility(); RefreshAll(); };
        onPerksChangedHandler = () => RefreshAll();
        // If the manager singleton isn't set yet, subscription is deferred to LateSubscribe
        // instead of being skipped.
        if (AttackSlotManager.Instance != null)
            SubscribeToSlotManager();
        else
            StartCoroutine(LateSubscribe());

        if (PerkManager.Instance != null)
            PerkManager.Instance.OnPerksChanged += onPerksChangedHandler;

        // With no manager, visibility falls back to 3 attack and 2 perk slots, and RefreshAll
        // returns without drawing anything.
        UpdateSlotVisibility();
        RefreshAll();
    }

    private void SubscribeToSlotManager()
    {
        AttackSlotManager.Instance.OnAttackEquipped += onEquippedHandler;
        AttackSlotManager.Instance.OnAttackLeveled += onLeveledHandler;
        AttackSlotManager.Instance.OnSlotsChanged += onSlotsChangedHandler;
    }

    private IEnumerator LateSubscribe()
    {
        // Waits two frames so the managers have time to set their Instance; if the slot manager is
        // still null, no attack events are hooked.
        yield return null;
        yield return null;
        if (AttackSlotManager.Instance != null)
            SubscribeToSlotManager();
        if (PerkManager.Instance != null)
            PerkManager.Instance.OnPerksChanged += onPerksChangedHandler;
        UpdateSlotVisibility();
        RefreshAll();
    }

    private System.Action<BaseAttack, int> onEquippedHandler;
    private System.Action<BaseAttack> onLeveledHandler;
    private System.Action onSlotsChangedHandler;
    private System.Action onPerksChangedHandler;

    /// <summary>
    /// Each singleton is null-checked before unsubscribing. For a duplicate destroyed in Awake the
    /// handler fields are still null, and removing a null delegate does nothing.
    /// </summary>
    private void OnDestroy()
    {
        if (AttackSlotManager.Instance != null)
        {
            AttackSlotManager.Instance.OnAttackEquipped -= onEquippedHandler;
            AttackSlotManager.Instance.OnAttackLeveled -= onLeveledHandler;
            AttackSlotManager.Instance.OnSlotsChanged -= onSlotsChangedHandler;
        }
        if (PerkManager.Instance != null)
            PerkManager.Instance.OnPerksChanged -= onPerksChangedHandler;
    }

    // ── Build ──
    private void BuildUI()
    {
        // Reuse the existing HUD canvas instead of creating a separate one
        Canvas hudCanvas = UIHelper.FindUICanvas("AttackSlotUI");

        // The container is anchored and pivoted at the top-left, so (14, -175) puts its top-left
        // corner 14 px right of and 175 px below the canvas corner.
        container = MakeObj("SlotContainer", hudCanvas.transform);
        var ctr = container.GetComponent<RectTransform>();
        // Top-left of the canvas
        ctr.anchorMin = new Vector2(0f, 1f);
        ctr.anchorMax = new Vector2(0f, 1f);
        ctr.pivot = new Vector2(0f, 1f);
        ctr.anchoredPosition = new Vector2(LEFT_MARGIN, TOP_OFFSET);
        ctr.sizeDelta = new Vector2(300f, 140f);

        // Attack row (top)
        attackRow = MakeObj("AtkRow", container.transform);
        // MakeObj already gives rows a top-left anchor and pivot, so this row's top edge lines up
        // with the container's top.
        var atr = attackRow.GetComponent<RectTransform>();
        atr.anchoredPosition = new Vector2(0, 0);
        atr.sizeDelta = new Vector2(280f, SLOT_SIZE);

        for (int i = 0; i < MAX_SLOTS; i++)
        {
            BuildSlotBox(i, attackRow.transform, false);
        }

        // Perk row (bottom)
        perkRow = MakeObj("PerkRow", container.transform);
        var ppr = perkRow.GetComponent<RectTransform>();
        // -66 is SLOT_SIZE + 2, which leaves a 2 px gap under the attack row.
        ppr.anchoredPosition = new Vector2(0, -66f);
        ppr.sizeDelta = new Vector2(280f, SLOT_SIZE);

        for (int i = 0; i < MAX_SLOTS; i++)
        {
            BuildSlotBox(i, perkRow.transform, true);
        }
    }

    private void BuildSlotBox(int index, Transform parent, bool isPerk)
    {
        // Index 3 gives x = 3 * (64 + 5) = 207.
        float x = index * (SLOT_SIZE + GAP);

        var slot = MakeObj($"S{index}", parent);
        var sr = slot.GetComponent<RectTransform>();
        sr.anchoredPosition = new Vector2(x, 0);
        sr.sizeDelta = new Vector2(SLOT_SIZE, SLOT_SIZE);

        // Slot background
        var bg = slot.AddComponent<Image>();
        // Perk backgrounds are dark blue and attack backgrounds black; RefreshAll writes the same
        // values back for empty slots.
        bg.color = isPerk ? new Color(0.05f, 0.05f, 0.2f, 0.9f) : new Color(0f, 0f, 0f, 0.9f);

        // Slot border
        var border = slot.AddComponent<Outline>();
        // These border colours are also the ones RefreshAll restores for empty slots.
        border.effectColor = isPerk ? new Color(0.5f, 0.3f, 0.7f, 0.5f) : new Color(0.4f, 0.4f, 0.4f, 0.5f);
        border.effectDistance = new Vector2(1f, 1f);

        // Mask -- clips overflowing icon/cooldown visuals to the slot bounds
        slot.AddComponent<RectMask2D>();

        // Icon (full display area)
        var iconObj = MakeObj("Icon", slot.transform);
        var ir = iconObj.GetComponent<RectTransform>();
        // A 10% inset on each side makes the icon 51.2 px square inside the 64 px slot.
        ir.anchorMin = new Vector2(0.1f, 0.1f);
        ir.anchorMax = new Vector2(0.9f, 0.9f);
        ir.offsetMin = Vector2.zero; ir.offsetMax = Vector2.zero;
        var icon = iconObj.AddComponent<Image>();
        icon.color = new Color(0.2f, 0.2f, 0.2f, 0.3f); // dim placeholder

        // Only attack slots get a cooldown overlay; perk slots just get an icon and a level label.
        if (isPerk)
        {
            perkIcons[index] = icon;
            perkSlotObjs[index] = slot;

            // Level text
            var lvl = MakeObj("Lv", slot.transform);
            var lr = lvl.GetComponent<RectTransform>();
            lr.anchorMin = new Vector2(0f, 1f);
            lr.anchorMax = new Vector2(0f, 1f);
            lr.pivot = new Vector2(0f, 1f);
            lr.sizeDelta = new Vector2(36, 18);
            // An 18 px tall label placed 2 px in from the slot's top-left corner.
            lr.anchoredPosition = new Vector2(2, -2);
            var lt = lvl.AddComponent<Text>();
            lt.font = uiFont; lt.fontSize = LEVEL_FONT_DEFAULT;
            lt.alignment = TextAnchor.UpperLeft;
            lt.color = Color.white;
            lt.fontStyle = FontStyle.Bold;
            // The (1, -1) outline offset draws a black shadow down and to the right, so the text
            // stays readable on bright icons.
            var lo = lvl.AddComponent<Outline>();
            lo.effectColor = Color.black; lo.effectDistance = new Vector2(1f, -1f);
            perkLevels[index] = lt;
        }
        else
        {
            atkIcons[index] = icon;
            atkSlotObjs[index] = slot;

            // Cooldown overlay
            var cdObj = MakeObj("CD", slot.transform);
            var cdr = cdObj.GetComponent<RectTransform>();
            cdr.anchorMin = Vector2.zero; cdr.anchorMax = Vector2.one;
            cdr.offsetMin = Vector2.zero; cdr.offsetMax = Vector2.zero;
            var img = cdObj.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.55f);
            // As a filled image, fillAmount 0 draws nothing and 1 darkens the whole slot; Update
            // drives this value every frame.
            img.type = Image.Type.Filled;
            // Vertical wipe filled from the bottom.
            img.fillMethod = Image.FillMethod.Vertical;
            img.fillOrigin = (int)Image.OriginVertical.Bottom;
            img.fillAmount = 0f;
            atkCooldowns[index] = img;

            // A nested Canvas gets its own geometry batch, so per-frame fill changes rebuild only
            // this overlay.
            cdObj.AddComponent<Canvas>();

            // Level text
            var lvl = MakeObj("Lv", slot.transform);
            var lr = lvl.GetComponent<RectTransform>();
            lr.anchorMin = new Vector2(0f, 1f);
            lr.anchorMax = new Vector2(0f, 1f);
            lr.pivot = new Vector2(0f, 1f);
            lr.sizeDelta = new Vector2(36, 18);
            lr.anchoredPosition = new Vector2(2, -2);
            var lt = lvl.AddComponent<Text>();
            lt.font = uiFont; lt.fontSize = LEVEL_FONT_DEFAULT;
            lt.alignment = TextAnchor.UpperLeft;
            lt.color = Color.white;
            lt.fontStyle = FontStyle.Bold;
            var lo = lvl.AddComponent<Outline>();
            lo.effectColor = Color.black; lo.effectDistance = new Vector2(1f, -1f);
            atkLevels[index] = lt;
        }
    }

    // ── Update ──
    private void Update()
    {
        // Cooldowns and shines aren't animated until the slot manager exists.
        if (AttackSlotManager.Instance == null) return;

        // Update cooldown overlays
        int atkCount = AttackSlotManager.Instance.GetActiveAttackSlots();
        for (int i = 0; i < atkCount; i++)
        {
            var atk = AttackSlotManager.Instance.GetAttackInSlot(i);
            if (atk != null && atkCooldowns[i] != null)
            {
                // Fill remaining = 1 - elapsed, shrinks as the cooldown elapses.
                atkCooldowns[i].fillAmount = 1f - atk.GetCooldownProgress();
            }
            else if (atkCooldowns[i] != null) atkCooldowns[i].fillAmount = 0f;
        }

        AnimateMaxSlotShines();
    }

    // ── Visibility API ──
    private void UpdateSlotVisibility()
    {
        // Falls back to 3 attack and 2 perk slots when there is no manager.
        int atkSlots = AttackSlotManager.Instance != null ? AttackSlotManager.Instance.GetActiveAttackSlots() : 3;   // default to base slots
        int perkSlots = AttackSlotManager.Instance != null ? AttackSlotManager.Instance.GetActivePerkSlots() : 2;

        for (int i = 0; i < MAX_SLOTS; i++)
        {
            // With atkSlots = 3, slots 0 to 2 are shown and slots 3 to 9 are hidden.
            if (atkSlotObjs[i] != null) atkSlotObjs[i].SetActive(i < atkSlots);
            if (perkSlotObjs[i] != null) perkSlotObjs[i].SetActive(i < perkSlots);
        }

        lastAtkCount = atkSlots;
        lastPerkCount = perkSlots;
    }

    // ── Public refresh ──
    public void RefreshAll()
    {
        // Called from Start, LateSubscribe and every manager event; it does nothing until the slot
        // manager exists.
        if (AttackSlotManager.Instance == null) return;

        // Attacks
        int atkSlots = AttackSlotManager.Instance.GetActiveAttackSlots();
        // Slots at or past the active count are left alone because UpdateSlotVisibility hides
        // them.
        for (int i = 0; i < MAX_SLOTS; i++)
        {
            if (i < atkSlots)
            {
                var atk = AttackSlotManager.Instance.GetAttackInSlot(i);
                if (atk != null)
                {
                    // A maxed attack shows "MAX" in gold at font size 14 instead of 18, in the
                    // same 36 by 18 label.
                    bool maxed = atk.IsMaxLevel();
                    if (atkIcons[i] != null) atkIcons[i].color = atk.attackColor;
                    if (atkLevels[i] != null)
                    {
                        atkLevels[i].text = maxed ? "MAX" : atk.level.ToString();
                        atkLevels[i].fontSize = maxed ? LEVEL_FONT_MAX : LEVEL_FONT_DEFAULT;
                        atkLevels[i].color = maxed ? new Color(1f, 0.85f, 0.2f) : Color.white;
                    }
                    // The border takes the attack's colour at 0.7 alpha. That colour is also
                    // passed to TogglePulse, which replaces it with gold when maxed and restores
                    // it otherwise.
                    var outline = atkSlotObjs[i]?.GetComponent<Outline>();
                    Color activeBorder = new Color(atk.attackColor.r, atk.attackColor.g, atk.attackColor.b, 0.7f);
                    if (outline != null) outline.effectColor = activeBorder;
                    TogglePulse(atkSlotObjs, i, maxed, activeBorder);
                }
                else
                {
                    // An empty slot gets back the dim icon, black background and grey border set
                    // up in BuildSlotBox.
                    if (atkIcons[i] != null) atkIcons[i].color = new Color(0.2f, 0.2f, 0.2f, 0.3f);
                    if (atkLevels[i] != null) { atkLevels[i].text = ""; atkLevels[i].fontSize = LEVEL_FONT_DEFAULT; }
                    Color inactiveBorder = new Color(0.4f, 0.4f, 0.4f, 0.5f);
                    if (atkSlotObjs[i] != null)
                    {
                        var bg = atkSlotObjs[i].GetComponent<Image>();
                        if (bg != null) bg.color = new Color(0, 0, 0, 0.9f);
                        var outline = atkSlotObjs[i].GetComponent<Outline>();
                        if (outline != null) outline.effectColor = inactiveBorder;
                    }
                    TogglePulse(atkSlotObjs, i, false, inactiveBorder);
                }
            }
        }

        // Perks
        int perkSlots = AttackSlotManager.Instance.GetActivePerkSlots();
        // Without a PerkManager an empty dictionary is used, so every active perk slot gets a
        // placeholder.
        var allPerks = PerkManager.Instance != null ? PerkManager.Instance.GetAllPerks() : new System.Collections.Generic.Dictionary<PerkType, int>();

        // Perks are packed from slot 0 in dictionary enumeration order, not by perk type, so a
        // given perk's slot can shift as entries change.
        int displayIndex = 0;
        // Falls back to 10 stacks when there is no balance config.
        int maxStacks = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.maxPerkStacks : MAX_SLOTS;

        foreach (var kvp in allPerks)
        {
            // Perks beyond the tenth entry are not shown.
            if (displayIndex >= MAX_SLOTS) break;
            // With maxStacks 5, a value of 5 shows "MAX" and a value of 3 shows "3".
            bool perkMaxed = kvp.Value >= maxStacks;

            Color c = PerkManager.GetPerkColor(kvp.Key);
            Color activeBorder = new Color(c.r, c.g, c.b, 0.7f);

            if (perkIcons[displayIndex] != null)
            {
                var icon = PerkManager.GetPerkIcon(kvp.Key);
                // A sprite is drawn with a white tint so its own colours show. Without one, the
                // icon becomes a flat block of the perk colour.
                if (icon != null)
                {
                    perkIcons[displayIndex].sprite = icon;
                    perkIcons[displayIndex].color = Color.white;
                }
                else
                {
                    perkIcons[displayIndex].sprite = null;
                    perkIcons[displayIndex].color = c;
                }
            }
            if (perkSlotObjs[displayIndex] != null)
            {
                var outline = perkSlotObjs[displayIndex].GetComponent<Outline>();
                if (outline != null) outline.effectColor = activeBorder;
            }
            if (perkLevels[displayIndex] != null)
            {
                // Any value of 1 or below displays as "1".
                perkLevels[displayIndex].text = perkMaxed ? "MAX" : (kvp.Value > 1 ? kvp.Value.ToString() : "1");
                perkLevels[displayIndex].fontSize = perkMaxed ? LEVEL_FONT_MAX : LEVEL_FONT_DEFAULT;
                perkLevels[displayIndex].color = perkMaxed ? new Color(1f, 0.85f, 0.2f) : Color.white;
            }
            TogglePulse(perkSlotObjs, displayIndex, perkMaxed, activeBorder);
            displayIndex++;
        }

        // Fill remaining active slots with empty placeholders
        for (int i = displayIndex; i < MAX_SLOTS; i++)
        {
            if (i < perkSlots)
            {
                // Clears the sprite as well, since a slot that held a perk earlier may still have
                // one.
                if (perkIcons[i] != null) { perkIcons[i].sprite = null; perkIcons[i].color = new Color(0.25f, 0.15f, 0.35f, 0.4f); }
                if (perkLevels[i] != null) { perkLevels[i].text = ""; perkLevels[i].fontSize = LEVEL_FONT_DEFAULT; }
                Color placeholderBorder = new Color(0.5f, 0.3f, 0.7f, 0.5f);
                if (perkSlotObjs[i] != null)
                {
                    var bg = perkSlotObjs[i].GetComponent<Image>();
                    if (bg != null) bg.color = new Color(0.05f, 0.05f, 0.2f, 0.9f);
                    var outline = perkSlotObjs[i].GetComponent<Outline>();
                    if (outline != null) outline.effectColor = placeholderBorder;
                }
                TogglePulse(perkSlotObjs, i, false, placeholderBorder);
            }
        }
    }

    /// Metallic gold constant used for MAX-slot outlines and "✦" sparkles.
    private static readonly Color GOLD_COLOR = new Color(1f, 0.85f, 0.35f, 1f);
    /// <summary>
    /// The glow and core bands use these colours, but their alpha is overwritten every frame by
    /// AnimateSlotShine.
    /// </summary>
    private static readonly Color SHINE_GLOW_COLOR = new Color(1f, 0.92f, 0.46f, 1f);
    private static readonly Color SHINE_CORE_COLOR = new Color(1f, 1f, 0.96f, 1f);
    /// <summary>
    /// One cycle is 0.72 + 1.6 = 2.32 s: the sweep shows for the first 0.72 s and is hidden for the
    /// rest.
    /// </summary>
    private const float SHINE_SWEEP_DURATION = 0.72f;
    private const float SHINE_INTERVAL = 1.6f;
    /// <summary>
    /// Shared by every slot and instance, and generated once on first use by GetMaxShineSprite.
    /// </summary>
    private static Sprite maxShineSprite;
    private const int LEVEL_FONT_DEFAULT = 18;
    private const int LEVEL_FONT_MAX = 14;

    /// <summary>
    /// Safe to call repeatedly, because overlays are found by child name and created only if
    /// missing. The non-maxed path removes both overlays and puts back the border colour the caller
    /// passes.
    /// </summary>
    private void TogglePulse(GameObject[] slots, int idx, bool isMaxed, Color baseOutlineColor)
    {
        if (slots == null || idx < 0 || idx >= slots.Length) return;
        var slot = slots[idx];
        if (slot == null) return;

        if (isMaxed)
        {
            // Gold outline for MAX slots -- metallic sparkle visual indicates locked-in.
            var outline = slot.GetComponent<Outline>();
            if (outline != null)
            {
                outline.effectColor = GOLD_COLOR;
            }

            // Shine sweep plus a small gold sparkle in the corner.
            if (slot.transform.Find("MaxShine") == null)
                MakeMaxShineOverlay(slot);
            var sparkleT = slot.transform.Find("MaxSparkle");
            if (sparkleT == null)
                MakeMaxCornerSparkle(slot);
            else
                sparkleT.SetAsLastSibling();
        }
        else
        {
            // Restore normal border and remove the MAX visuals.
            var shineT = slot.transform.Find("MaxShine");
            var sparkleT = slot.transform.Find("MaxSparkle");
            if (shineT != null) Destroy(shineT.gameObject);
            if (sparkleT != null) Destroy(sparkleT.gameObject);
            var outline = slot.GetComponent<Outline>();
            if (outline != null) outline.effectColor = baseOutlineColor;
            // Returns the slot scale to 1 when it leaves the maxed state.
            slot.transform.localScale = Vector3.one;
        }
    }

    private void AnimateMaxSlotShines()
    {
        for (int i = 0; i < MAX_SLOTS; i++)
        {
            // Each slot is offset 0.17 s from its neighbour, and perks are shifted another 0.09 s,
            // so the sweeps ripple along each row instead of firing together.
            AnimateSlotShine(atkSlotObjs[i], i * 0.17f);
            AnimateSlotShine(perkSlotObjs[i], 0.09f + i * 0.17f);
        }
    }

    private void AnimateSlotShine(GameObject slot, float phaseOffset)
    {
        // Hidden slots are skipped, and so is anything not yet built.
        if (slot == null || !slot.activeInHierarchy) return;

        var sparkleT = slot.transform.Find("MaxSparkle");
        // The sparkle pulse is driven before the shine check, so it animates whether or not a
        // shine exists.
        AnimateCornerSparkle(sparkleT, phaseOffset);

        var shineT = slot.transform.Find("MaxShine");
        if (shineT == null) return;

        var shineRT = shineT.GetComponent<RectTransform>();
        var shineImg = shineT.GetComponent<Image>();
        var glowT = shineT.Find("MaxShineGlow");
        var coreT = shineT.Find("MaxShineCore");
        var glowImg = glowT != null ? glowT.GetComponent<Image>() : null;
        var coreImg = coreT != null ? coreT.GetComponent<Image>() : null;

        // The start and end points mirror each other about the slot centre, so the band travels
        // from lower-left to upper-right.
        Vector2 startPos = new Vector2(-58.88f, -37.12f);
        Vector2 endPos = new Vector2(58.88f, 37.12f);
        float cycle = SHINE_SWEEP_DURATION + SHINE_INTERVAL;
        // Unscaled time keeps the sweep moving even when Time.timeScale is 0.
        float t = Mathf.Repeat(Time.unscaledTime + phaseOffset, cycle);
        // For example, t = 1.0 is past 0.72, so all layers are hidden and the band is parked at
        // the start ready for the next cycle.
        if (t > SHINE_SWEEP_DURATION)
        {
            SetShineAlpha(shineImg, 0f);
            SetShineAlpha(glowImg, 0f);
            SetShineAlpha(coreImg, 0f);
            if (shineRT != null) shineRT.anchoredPosition = startPos;
            return;
        }

        // At t = 0.36, progress is 0.5 and eased is 0.5, so the band is centred. The arc is 1,
        // giving alphas of 0.42 for the root, 0.58 for the glow and 1.0 for the core.
        float progress = Mathf.Clamp01(t / SHINE_SWEEP_DURATION);
        float eased = Mathf.SmoothStep(0f, 1f, progress);
        float arc = Mathf.Sin(progress * Mathf.PI);

        if (shineRT != null)
            shineRT.anchoredPosition = Vector2.Lerp(startPos, endPos, eased);
        SetShineAlpha(shineImg, arc * 0.42f);
        SetShineAlpha(glowImg, arc * 0.58f);
        SetShineAlpha(coreImg, arc * 1.0f);
    }

    private void AnimateCornerSparkle(Transform sparkleT, float phaseOffset)
    {
        if (sparkleT == null) return;
        var txt = sparkleT.GetComponent<Text>();
        var rt = sparkleT.GetComponent<RectTransform>();
        // The sine runs at 1.7 cycles per second with a wave from -1 to 1, so alpha ranges from
        // 0.60 to 0.96 and scale from 0.9 to 1.1.
        float wave = Mathf.Sin((Time.unscaledTime + phaseOffset) * Mathf.PI * 2f * 1.7f);
        float alpha = 0.78f + wave * 0.18f;
        float scale = 1f + wave * 0.10f;
        if (txt != null)
        {
            Color c = GOLD_COLOR;
            c.a = alpha;
            txt.color = c;
        }
        if (rt != null)
            rt.localScale = new Vector3(scale, scale, 1f);
    }

    /// <summary>
    /// Builds a centred root of 119.04 by 32 px rotated by -34 degrees, with a glow band of the
    /// same size and a 94.72 by 8.96 px core inside it.
    /// </summary>
    private GameObject MakeMaxShineOverlay(GameObject slot)
    {
        if (slot == null) return null;

        var shine = new GameObject("MaxShine");
        shine.transform.SetParent(slot.transform, false);
        var shineRT = shine.AddComponent<RectTransform>();
        shineRT.anchorMin = new Vector2(0.5f, 0.5f);
        shineRT.anchorMax = new Vector2(0.5f, 0.5f);
        shineRT.pivot = new Vector2(0.5f, 0.5f);
        shineRT.sizeDelta = new Vector2(SLOT_SIZE * 1.86f, SLOT_SIZE * 0.5f);
        shineRT.localRotation = Quaternion.Euler(0f, 0f, -34f);
        shineRT.SetAsLastSibling();

        var shineImg = shine.AddComponent<Image>();
        // Compose the sweep out of two layered diagonal bands: a broad
        // colored glow behind a narrow bright core.
        shineImg.sprite = null;
        // Starts fully transparent, so nothing shows until AnimateSlotShine raises the alpha.
        shineImg.color = new Color(1f, 0.88f, 0.28f, 0f);
        shineImg.raycastTarget = false;

        MakeShineBand(shine.transform, "MaxShineGlow", SLOT_SIZE * 1.86f, SLOT_SIZE * 0.5f, SHINE_GLOW_COLOR, 0f, true);
        MakeShineBand(shine.transform, "MaxShineCore", SLOT_SIZE * 1.48f, SLOT_SIZE * 0.14f, SHINE_CORE_COLOR, 0f, false);

        var lvlT = slot.transform.Find("Lv");
        // Moves the level label back above the new shine so the sweep doesn't cover it.
        if (lvlT != null) lvlT.SetAsLastSibling();
        return shine;
    }

    private GameObject MakeMaxCornerSparkle(GameObject slot)
    {
        if (slot == null) return null;

        var sparkle = new GameObject("MaxSparkle");
        sparkle.transform.SetParent(slot.transform, false);
        var rt = sparkle.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(1f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        rt.sizeDelta = new Vector2(22, 22);
        rt.anchoredPosition = new Vector2(-1, -1);
        // A 22 px box pinned 1 px in from the slot's top-right corner.
        rt.SetAsLastSibling();

        var txt = sparkle.AddComponent<Text>();
        txt.text = "✦";
        txt.font = uiFont;
        txt.fontSize = 19;
        txt.alignment = TextAnchor.MiddleCenter;
        txt.fontStyle = FontStyle.Bold;
        txt.raycastTarget = false;
        Color gold = GOLD_COLOR;
        gold.a = 0.9f;
        txt.color = gold;
        return sparkle;
    }

    private void MakeShineBand(Transform parent, string name, float width, float height, Color color, float alpha, bool useSoftSprite)
    {
        var band = new GameObject(name);
        band.transform.SetParent(parent, false);
        var rt = band.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(width, height);

        var img = band.AddComponent<Image>();
        // Only the glow uses the generated soft sprite; the core has no sprite and draws as a
        // solid rectangle.
        img.sprite = useSoftSprite ? GetMaxShineSprite() : null;
        // Both calls here pass 0, so the bands start invisible until animated.
        color.a = alpha;
        img.color = color;
        img.raycastTarget = false;
    }

    private static void SetShineAlpha(Image img, float alpha)
    {
        // Missing layers are skipped, and alpha is clamped to 0 to 1 before being written.
        if (img == null) return;
        Color c = img.color;
        c.a = Mathf.Clamp01(alpha);
        img.color = c;
    }

    /// <summary>
    /// Builds a white texture that is opaque along the middle row and fades out vertically, with
    /// extra fading toward both ends. It is cached in a static field so it is built only once.
    /// </summary>
    private static Sprite GetMaxShineSprite()
    {
        if (maxShineSprite != null) return maxShineSprite;

        const int width = 96;
        const int height = 24;
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        tex.name = "GeneratedMaxSlotShine";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < height; y++)
        {
            float v = (y + 0.5f) / height;
            // across is 1 on the centre row and falls to near 0 at the top and bottom rows; for
            // example, y = 11 gives v of about 0.479 and across of about 0.958 before smoothing.
            float across = 1f - Mathf.Abs(v - 0.5f) * 2f;
            across = Mathf.SmoothStep(0f, 1f, across);
            for (int x = 0; x < width; x++)
            {
                float u = (x + 0.5f) / width;
                // Together, the left and right terms scale alpha down toward both ends of the
                // band, symmetric about the centre column.
                float endFade = Mathf.SmoothStep(0f, 0.24f, u);
                float endFadeRight = Mathf.SmoothStep(0f, 0.24f, 1f - u);
                float alpha = across * endFade * endFadeRight;
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        // Apply uploads the SetPixel changes; without it the sprite would show the texture's
        // uninitialised contents.
        tex.Apply();
        // The sprite uses a centre pivot; Image still stretches it to each band's sizeDelta, so
        // the 100 pixels-per-unit value doesn't set the drawn size.
        maxShineSprite = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f);
        maxShineSprite.name = "GeneratedMaxSlotShineSprite";
        return maxShineSprite;
    }

    // ── Helpers ──
    private GameObject MakeObj(string name, Transform parent)
    {
        // Every object gets a top-left anchor and pivot, so positions are measured from the
        // parent's top-left and y grows more negative downward. Callers override this only where
        // they need stretching, as for the icon and cooldown overlay.
        var obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        var rt = obj.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        return obj;
    }

}
