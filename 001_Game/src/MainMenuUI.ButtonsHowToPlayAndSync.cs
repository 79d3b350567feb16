/*
 * Handles the main menu's button actions (starting fresh or checkpoint runs, opening the shop,
 * character, checkpoint and How To Play panels, logging out), builds the tabbed How To Play
 * reader, and drives all per-frame menu input from Update. Update picks the button list for the
 * topmost visible panel through GetActiveButtonList and walks it with currentButtonIndex, which
 * SelectButton sets whenever a panel opens. The character screen instead uses selectedStatIndex
 * (rows 0–7 for stats, 8 for Apply, 9 for Back) and moves the shared selection arrow itself. While
 * the menu is shown, a realtime coroutine also polls the server progression through TriggerSync
 * and overwrites local meta progression with it.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Game.View.Audio;

public partial class MainMenuUI : MonoBehaviour
{
    private void StartCheckpointRun(int wave, bool skipBoss)
    {
        // The menu is hidden before the run starts. wasExtraction is false when lastResult has no
        // value.
        Hide();
        if (GameManager.Instance != null)
        {
            bool wasExtraction = lastResult.HasValue && lastResult.Value.wasExtraction;
            GameManager.Instance.StartRun(wave, wasExtraction, skipBoss);
            // The last extracted wave is cleared only after StartRun, so a later OnDefendClicked
            // check reads the cleared value instead of this run's.
            GameManager.Instance.ClearLastExtractedWave();
        }
    }

    private void OnLogoutClicked()
    {
        if (WalletManager.Instance != null) WalletManager.Instance.Disconnect();
        // Reloads the current scene by its build index, which rebuilds the menu from scratch after
        // the wallet disconnect.
        UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
    }

    /// <summary>Defend Farm Run: start a fresh wave-1 survival run. Warns first if the previous run's
    /// extraction loot is still on the ground, or if a checkpoint exists while loot is active.</summary>
    private void OnDefendClicked()
    {
        bool hasLoot = PoolManager.Instance != null && PoolManager.Instance.AnyLootActive;
        // prevWave falls back to -1 without a GameManager, so the first warning below needs both
        // active loot and a wave above zero.
        int prevWave = GameManager.Instance != null ? GameManager.Instance.GetLastExtractedWave() : -1;

        // The lost-loot warning takes precedence over the checkpoint warning. For example, with
        // loot active, a last extracted wave of 0 and a checkpoint at wave 5, the first branch is
        // skipped and the second is shown. Both confirm callbacks do the same as the plain path at
        // the end.
        if (hasLoot && prevWave > 0)
        {
            ShowWarning($"You have XP and Cores on the ground from Wave {prevWave}.\n\nStarting a Fresh Run will destroy it all!", () =>
            {
                Hide();
                if (GameManager.Instance != null) GameManager.Instance.StartRun(0);
            });
            return;
        }

        if (MetaProgression.Instance != null && MetaProgression.Instance.highestCheckpointWave > 0 && hasLoot)
        {
            ShowWarning("Starting a FRESH RUN will reset all run progress.\nYour checkpoint is safe but loot will be lost.\n\nAre you sure?", () =>
            {
                Hide();
                if (GameManager.Instance != null) GameManager.Instance.StartRun(0);
            });
            return;
        }

        // With no loot on the ground, a fresh run starts at wave 0 without any prompt.
        Hide();
        if (GameManager.Instance != null) GameManager.Instance.StartRun(0);
    }

    private void OnContinueClicked()
    {
        HideAll();
        checkpointPanel.SetActive(true);
        // Checkpoints are refreshed before SelectButton, because SelectButton skips buttons that
        // are not activeSelf and needs their current state.
        RefreshCheckpoints();
        SelectButton(checkpointNavButtons);
    }

    private void OnShopClicked()
    {
        HideAll();
        shopPanel.SetActive(true);
        if (MusicPlayer.Instance != null) MusicPlayer.Instance.PlayShop();
        // Re-pull quest state from the server on shop open.
        if (QuestSystem.Instance != null) QuestSystem.Instance.RefreshFromServerAsync();
        RefreshShopDisplay();
        SelectButton(shopNavButtons);
    }

    private void OnCharacterClicked()
    {
        // Unapplied stat points are discarded first, so reopening the screen always starts from
        // committed stats.
        if (PlayerStats.Instance != null) PlayerStats.Instance.ResetPending();
        HideAll();
        characterPanel.SetActive(true);
        SwitchCharacterTab(false);
        RebuildSlotGrids();
        // The old preview model is destroyed before a new one is created, so only one preview
        // exists at a time.
        if (previewModel != null) Destroy(previewModel);
        CreatePreviewModel();
        FramePreviewCamera();
        KickServerRefreshIfAuthed();
        if (previewCamera != null) previewCamera.enabled = true;
        // selectedStatIndex is reset to 0 and the arrow is placed on the first stat row. Update
        // drives this screen from selectedStatIndex and ignores currentButtonIndex.
        RefreshCharacterScreen(); selectedStatIndex = 0; RefreshStatHighlight();
        if (charStatNameTexts[0] != null) MoveArrowTo(charStatNameTexts[0].GetComponent<RectTransform>());
    }

    private void OnHowToPlayClicked()
    {
        HideAll();
        howToPlayPanel.SetActive(true);
        // The panel always opens on the first tab, with the arrow on its Back button.
        SelectHowToPlayTab(0);
        SelectButton(howToPlayButtons);
    }

    private void OnBackClicked() { NavBack(); }
    /// <summary>
    /// Picking a checkpoint opens the boss prompt rather than starting a run directly.
    /// </summary>
    private void OnCheckpointSelected(int wave) { ShowBossPrompt(wave); }

    // ── How To Play Panel ────────────────────────────────────────────
    private void BuildHowToPlayPanel(Transform parent)
    {
        // Builds the title, a centred row of tab buttons, a rounded backing panel and a ScrollRect
        // whose masked viewport holds content that grows with the text.
        howToPlayPanel = MakePanel("HowToPlayPanel", parent);
        StyleHubBackground(howToPlayPanel);
        MakeTextClean("HTPTitle", howToPlayPanel.transform, 0.20f, 0.90f, 0.80f, 0.97f, "HOW TO PLAY", 40,
            TextAnchor.MiddleCenter, InvInk).fontStyle = FontStyle.Bold;

        float tabY = 0.84f, tabH = 0.05f;
        float tabW = 0.115f, tabGap = 0.01f;
        // Centres the tab row by subtracting half its total width from 0.5. With 6 tabs, the width
        // is 6 × 0.115 + 5 × 0.01 = 0.74, so startX = 0.13 and the last tab ends at 0.87.
        float startX = 0.5f - (HTP_TAB_COUNT * tabW + (HTP_TAB_COUNT - 1) * tabGap) * 0.5f;
        for (int i = 0; i < HTP_TAB_COUNT; i++)
        {
            // The index is copied into tabIndex because a for-loop variable is shared across
            // iterations. A lambda capturing i would see its final value.
            int tabIndex = i; float tabX = startX + i * (tabW + tabGap);
            GameObject tabGO = MakeButton($"HTPTab_{i}", howToPlayPanel.transform, tabX, tabY, tabX + tabW, tabY + tabH,
                htpTabNames[i], htpTabInactiveColor, () => SelectHowToPlayTab(tabIndex), 20);
            htpTabBgs[i] = tabGO.GetComponent<Image>();
            // This overrides the label size that MakeButton set through ScaledFont with a fixed
            // 14.
            Text tabLabel = tabGO.GetComponentInChildren<Text>(); if (tabLabel != null) tabLabel.fontSize = 14;
        }

        // The backing panel uses the same anchors as the scroll view and is created first, so it
        // renders behind the scrolling text.
        MakeRoundedPanel("HTPReadPanel", howToPlayPanel.transform, new Vector2(0.05f, 0.13f), new Vector2(0.95f, 0.82f), InvGlass, HubBtnCorner);

        GameObject scrollGO = new GameObject("HTPScrollView", typeof(RectTransform));
        scrollGO.transform.SetParent(howToPlayPanel.transform, false);
        RectTransform scrollRT = scrollGO.GetComponent<RectTransform>();
        scrollRT.anchorMin = new Vector2(0.05f, 0.13f); scrollRT.anchorMax = new Vector2(0.95f, 0.82f);
        scrollRT.offsetMin = Vector2.zero; scrollRT.offsetMax = Vector2.zero;

        GameObject viewportGO = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
        viewportGO.transform.SetParent(scrollGO.transform, false);
        RectTransform vpRT = viewportGO.GetComponent<RectTransform>();
        vpRT.anchorMin = Vector2.zero; vpRT.anchorMax = Vector2.one; vpRT.offsetMin = Vector2.zero; vpRT.offsetMax = Vector2.zero;
        viewportGO.GetComponent<Image>().color = new Color(0, 0, 0, 0.01f);
        // The Image gives the Mask its clip shape, and showMaskGraphic false keeps that Image from
        // being drawn.
        viewportGO.GetComponent<Mask>().showMaskGraphic = false;

        GameObject contentGO = new GameObject("Content", typeof(RectTransform));
        contentGO.transform.SetParent(viewportGO.transform, false);
        RectTransform contentRT = contentGO.GetComponent<RectTransform>();
        // The content is anchored to the top edge and stretched horizontally, with its pivot at
        // the top. As the ContentSizeFitter raises its height to the layout's preferred size, it
        // grows downward from the top of the viewport.
        contentRT.anchorMin = new Vector2(0f, 1f); contentRT.anchorMax = new Vector2(1f, 1f);
        contentRT.pivot = new Vector2(0.5f, 1f); contentRT.sizeDelta = new Vector2(0f, 0f);
        VerticalLayoutGroup vlg = contentGO.AddComponent<VerticalLayoutGroup>();
        vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false; vlg.childControlWidth = true; vlg.childControlHeight = true;
        vlg.padding = new RectOffset(20, 20, 10, 10);
        ContentSizeFitter csf = contentGO.AddComponent<ContentSizeFitter>();
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize; csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        GameObject textGO = new GameObject("HTPText", typeof(RectTransform), typeof(Text), typeof(ContentSizeFitter));
        textGO.transform.SetParent(contentGO.transform, false);
        RectTransform textRT = textGO.GetComponent<RectTransform>();
        textRT.anchorMin = new Vector2(0f, 1f); textRT.anchorMax = new Vector2(1f, 1f); textRT.pivot = new Vector2(0.5f, 1f);
        htpContentText = textGO.GetComponent<Text>();
        htpContentText.text = ""; htpContentText.font = uiFont; htpContentText.fontSize = 26;
        htpContentText.alignment = TextAnchor.UpperLeft; htpContentText.color = InvInk;
        // Overflow lets the text report its full height instead of clipping. raycastTarget false
        // lets pointer events reach the viewport image beneath it.
        htpContentText.lineSpacing = 1.25f; htpContentText.horizontalOverflow = HorizontalWrapMode.Wrap; htpContentText.verticalOverflow = VerticalWrapMode.Overflow; htpContentText.raycastTarget = false;
        ContentSizeFitter textCSF = textGO.GetComponent<ContentSizeFitter>();
        textCSF.horizontalFit = ContentSizeFitter.FitMode.Unconstrained; textCSF.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The ScrollRect is added only after the viewport and content exist, since both are
        // assigned to it immediately. Clamped movement stops scrolling at either end with no
        // elastic bounce.
        htpScrollRect = scrollGO.AddComponent<ScrollRect>();
        htpScrollRect.viewport = vpRT; htpScrollRect.content = contentRT;
        htpScrollRect.horizontal = false; htpScrollRect.vertical = true; htpScrollRect.movementType = ScrollRect.MovementType.Clamped;
        htpScrollRect.scrollSensitivity = 20f;

        // The Button found inside the bright hub button becomes the only entry in
        // howToPlayButtons, the list GetActiveButtonList returns for this panel.
        howToPlayButtons.Add(MakeBrightHubButton("HTPBackBtn", howToPlayPanel.transform, 0.02f, 0.915f, 0.12f, 0.985f, "< BACK", InvGold, OnBackClicked, 22).GetComponentInChildren<Button>());

        // Selecting tab 0 here fills the text and tints the tabs before the panel is first shown.
        SelectHowToPlayTab(0);
    }

    private void SelectHowToPlayTab(int index)
    {
        // Out-of-range indices are clamped, so -1 selects tab 0. Setting
        // verticalNormalizedPosition to 1 scrolls back to the top on every tab change.
        htpActiveTab = Mathf.Clamp(index, 0, HTP_TAB_COUNT - 1);
        if (htpContentText != null) htpContentText.text = htpTabContent[htpActiveTab];
        if (htpScrollRect != null) htpScrollRect.verticalNormalizedPosition = 1f;
        for (int i = 0; i < HTP_TAB_COUNT; i++) if (htpTabBgs[i] != null) htpTabBgs[i].color = (i == htpActiveTab) ? htpTabActiveColor : htpTabInactiveColor;
    }

    private void Update()
    {
        // Nothing runs while the menu is hidden. The toasts, overlay and countdown ticks below
        // still run when a tutorial blocks menu input, because that check comes after them.
        if (!isShowing) return;

        TickQuestsToast();
        TickStatGemOverlay();
        UpdateWarningCountdown();

        if (shopPanel != null && shopPanel.activeSelf)
            UpdateRestockDisplay();

        // --- VISUALS: The "Infinite Edge" Rainbow Cycle ---
        // This will handle the shimmering gradient effect on the Orby card
        if (shopPanel != null && shopPanel.activeSelf && itemCardOutlines[7] != null)
        {
            // The outline is tinted only when slot 7 holds an Orby item.
            if (shopInventory[7].type == ShopItemType.Orby)
            {
                // Subtle HSV Cycling for the Orby border instead of jarring RGB
                float t = Mathf.Repeat(Time.unscaledTime * 0.4f, 1f);
                // Hue cycles through 0–1 every 2.5 seconds of unscaled time; for example, at 1.25
                // s the hue is 0.5.
                itemCardOutlines[7].effectColor = Color.HSVToRGB(t, 0.8f, 1f);
            }
        }
        // --- MOUSE: hide arrow once the pointer is actually moving (or clicking). Gated on a real
        // delta so a mouse that's merely present/idle never fights the gamepad arrow. ---
        Mouse mouse = Mouse.current;
        if (mouse != null && selectionArrow != null && selectionArrow.activeSelf)
        {
            // A squared delta above 4 means the pointer moved more than 2 units this frame.
            if (mouse.delta.ReadValue().sqrMagnitude > 4f || mouse.leftButton.wasPressedThisFrame)
                selectionArrow.SetActive(false);
        }

        // --- Tutorial blocks menu input ---
        if (TutorialManager.Instance != null && TutorialManager.Instance.MenuInputBlocked)
            return;

        // --- GAMEPAD: Vertical Navigation ---
        float navY = GameInputManager.Instance != null ? GameInputManager.Instance.NavigateVertical : 0f;
        // Skipped on the character screen, which has its own navigation below. The 0.5 deadzone
        // and 0.2 s repeat delay use unscaled time, so navigation works at a time scale of zero.
        if (!characterPanel.activeSelf && Mathf.Abs(navY) > 0.5f && Time.unscaledTime > lastNavTime + 0.2f)
        {
            lastNavTime = Time.unscaledTime;
            var buttons = GetActiveButtonList();
            if (buttons != null && buttons.Count > 0)
            {
                // The added buttons.Count keeps the index from going negative when wrapping
                // upward. With 4 buttons, moving up from 0 gives (0 - 1 + 4) % 4 = 3.
                // A button whose row is hidden (CONTINUE with no checkpoint, DISCONNECT offline) is
                // stepped over; the button itself stays active, so its activeSelf would not tell.
                for (int n = 0; n < buttons.Count; n++)
                {
                    // The loop runs at most buttons.Count steps. If no button is active in the
                    // hierarchy, the index ends where it started, because Count steps of one wrap
                    // all the way round.
                    currentButtonIndex = (navY > 0) ? (currentButtonIndex - 1 + buttons.Count) % buttons.Count : (currentButtonIndex + 1) % buttons.Count;
                    if (buttons[currentButtonIndex] != null && buttons[currentButtonIndex].gameObject.activeInHierarchy) break;
                }
                MoveArrowTo(buttons[currentButtonIndex]);
                SFXManager.Instance?.Play(SFXType.UIDecline, 0.4f);
            }
        }

        // --- GAMEPAD: submit (A) — clicks the highlighted control ---
        // Character screen uses MoveArrowTo() to track raw RectTransform positions.
        // GetActiveButtonList/currentButtonIndex never update for the character screen.
        // Map arrow-position → action so the arrow actually does something here.
        if (GameInputManager.Instance != null && GameInputManager.Instance.GamepadSubmitPressed)
        {
            if (characterPanel.activeSelf)
            {
                // On the character screen, submit acts only on Apply (index 8, and only with
                // pending points) and Back (index 9). On stat rows it does nothing.
                if (selectedStatIndex == 8 && PlayerStats.Instance != null && PlayerStats.Instance.pendingPointsUsed > 0)
                    OnApplyStatsClicked();
                else if (selectedStatIndex == 9)
                    OnBackClicked();
            }
            else
            {
                var buttons = GetActiveButtonList();
                // The bounds check matters because currentButtonIndex can be left over from a
                // longer list, or equal Count after SelectButton found no active button.
                if (buttons != null && currentButtonIndex < buttons.Count && buttons[currentButtonIndex] != null)
                {
                    SFXManager.Instance?.Play(SFXType.UIHover, 0.5f);
                    buttons[currentButtonIndex].onClick.Invoke();
                }
            }
        }

        // --- GAMEPAD: cancel (B) — back out of the current screen, like mouse Back ---
        if (GameInputManager.Instance != null && GameInputManager.Instance.GamepadCancelPressed)
            NavBack();

        // --- CHARACTER SCREEN: vertical arrow navigation (10 items) + L1/R1 stat adjust ---
        if (characterPanel.activeSelf)
        {
            float statNavY = GameInputManager.Instance != null ? GameInputManager.Instance.NavigateVertical : 0f;
            // Uses its own timer, lastStatNavTime. The general navigation above is skipped on this
            // screen, so the same stick input is not applied twice.
            if (Mathf.Abs(statNavY) > 0.5f && Time.unscaledTime > lastStatNavTime + 0.2f)
            {
                lastStatNavTime = Time.unscaledTime;
                // Ten items in all, so the wrap uses lastItemIndex + 1. Indices 0 to 7 are stat
                // rows, 8 is Apply and 9 is Back. For example, moving up from 0 gives (0 - 1 + 10)
                // % 10 = 9.
                int lastItemIndex = 9; // indices 0–9
                selectedStatIndex = (statNavY > 0)
                    ? (selectedStatIndex - 1 + lastItemIndex + 1) % (lastItemIndex + 1)
                    : (selectedStatIndex + 1) % (lastItemIndex + 1);
                RefreshStatHighlight();
                // Move arrow to the new item position
                if (selectedStatIndex <= 7)
                    MoveArrowTo(charStatNameTexts[selectedStatIndex].GetComponent<RectTransform>());
                else if (selectedStatIndex == 8)
                    MoveArrowTo(charApplyButton.GetComponent<RectTransform>());
                else
                    MoveArrowTo(charBackButton);
            }

            // L1/R1 adjust the highlighted stat (0–7)
            if (selectedStatIndex <= 7)
            {
                // Tab buttons are read here and again in the tab block below. That block requires
                // selectedStatIndex above 7, so one press never both adjusts a stat and switches
                // tabs.
                if (GameInputManager.Instance != null && GameInputManager.Instance.TabRightPressed)
                    OnStatPlusClicked(selectedStatIndex);  // R1 = plus
                if (GameInputManager.Instance != null && GameInputManager.Instance.TabLeftPressed)
                    OnStatMinusClicked(selectedStatIndex); // L1 = minus
            }
        }

        // --- GAMEPAD: L1/R1 tab navigation ---
        if (GameInputManager.Instance != null)
        {
            bool tl = GameInputManager.Instance.TabLeftPressed;
            bool tr = GameInputManager.Instance.TabRightPressed;
            if (tl || tr)
            {
                bool forward = tr;
                if (howToPlayPanel != null && howToPlayPanel.activeSelf)
                {
                    // Going backward adds HTP_TAB_COUNT - 1 to avoid a negative index. With 6
                    // tabs, going back from 0 gives (0 + 5) % 6 = 5.
                    int newTab = forward
                        ? (htpActiveTab + 1) % HTP_TAB_COUNT
                        : (htpActiveTab + HTP_TAB_COUNT - 1) % HTP_TAB_COUNT;
                    SelectHowToPlayTab(newTab);
                }
                else if (characterPanel.activeSelf && selectedStatIndex > 7)
                {
                    // Only switch character ↔ inventory tab when arrow is not on a stat row
                    // (L1/R1 on a stat row adjusts that stat, consumed above)
                    SwitchCharacterTab(characterActiveTab == 0 ? 2 : 0);
                }
            }
        }

        // --- INPUT: Preview Controls (always on character screen) ---
        if (previewModel != null && characterPanel != null && characterPanel.activeSelf)
        {
            // Right Stick Spin — works regardless of which tile is focused
            if (GameInputManager.Instance != null)
            {
                float rx = GameInputManager.Instance.GamepadRightStick.x;
                // 0.15 is the stick deadzone. Full deflection turns the model 160 degrees per
                // unscaled second, so holding 0.5 for one second turns it 80 degrees.
                if (Mathf.Abs(rx) > 0.15f) previewModel.transform.Rotate(Vector3.up, -rx * 160f * Time.unscaledDeltaTime, Space.World);
            }
            // Mouse Rotate — apply the accumulated drag amount
            if (pendingPreviewDragX != 0f)
            {
                // The drag amount is applied once and then zeroed, so each accumulated drag
                // rotates the model only once.
                previewModel.transform.Rotate(Vector3.up, pendingPreviewDragX, Space.World);
                pendingPreviewDragX = 0f;
            }
        }
    }

    private void MoveArrowTo(RectTransform targetRT)
    {
        // A null target hides the arrow instead of leaving it at a stale position.
        if (targetRT == null) { selectionArrow.SetActive(false); return; }
        selectionArrow.SetActive(true);
        RectTransform arrowRT = selectionArrow.GetComponent<RectTransform>();

        // Position arrow to the left of the target
        arrowRT.position = targetRT.TransformPoint(new Vector3(-targetRT.rect.width * 0.5f - 20f, 0, 0));
    }

    private void MoveArrowTo(Button btn)
    {
        if (btn == null) { selectionArrow.SetActive(false); return; }
        // A null button hides the arrow; otherwise it points at the button's RectTransform.
        MoveArrowTo(btn.GetComponent<RectTransform>());
    }

    private void SetupButtonNavigation(System.Collections.Generic.List<Button> buttons)
    {
        // Sets explicit Unity navigation that wraps: up from the first button selects the last,
        // and down from the last selects the first. A one-button list points to itself both ways.
        // Null entries get no navigation but can still be chosen as neighbours.
        for (int i = 0; i < buttons.Count; i++)
        {
            if (buttons[i] == null) continue;

            Navigation nav = new Navigation();
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = buttons[(i > 0) ? i - 1 : buttons.Count - 1];
            nav.selectOnDown = buttons[(i < buttons.Count - 1) ? i + 1 : 0];

            buttons[i].navigation = nav;
        }
    }

    private void SelectButton(System.Collections.Generic.List<Button> buttons, int index = 0)
    {
        if (buttons == null || buttons.Count == 0) { selectionArrow.SetActive(false); return; }
        // Unlike the wrap in Update, this scan only moves forward and tests activeSelf. If no
        // later button is active, it hides the arrow and leaves currentButtonIndex equal to Count.
        currentButtonIndex = Mathf.Clamp(index, 0, buttons.Count - 1);

        // Safety: skip null/inactive buttons
        while (currentButtonIndex < buttons.Count && (buttons[currentButtonIndex] == null || !buttons[currentButtonIndex].gameObject.activeSelf))
            currentButtonIndex++;

        if (currentButtonIndex >= buttons.Count) { selectionArrow.SetActive(false); return; }
        MoveArrowTo(buttons[currentButtonIndex]);
    }

    private System.Collections.Generic.List<Button> GetActiveButtonList()
    {
        // Order is priority: the warning and boss prompt are checked first, so they take input
        // even while the panel beneath them is still active. A null result makes navigation and
        // submit do nothing.
        if (warningPanel != null && warningPanel.activeSelf) return confirmButtons;
        if (bossPromptPanel != null && bossPromptPanel.activeSelf) return bossPromptButtons;
        if (guildPanel != null && guildPanel.activeSelf) return guildButtons;
        if (inventoryScreenPanel != null && inventoryScreenPanel.activeSelf) return inventoryScreenButtons;
        if (loadoutScreenPanel != null && loadoutScreenPanel.activeSelf) return loadoutButtons;
        if (cardsScreenPanel != null && cardsScreenPanel.activeSelf) return cardsScreenButtons;
        if (petsScreenPanel != null && petsScreenPanel.activeSelf) return petsScreenButtons;
        if (equipmentScreenPanel != null && equipmentScreenPanel.activeSelf) return equipmentScreenButtons;
        if (hubPanel.activeSelf) return hubButtons;
        if (characterPanel.activeSelf) { return inventoryTabActive ? inventoryButtons : characterButtons; }
        if (checkpointPanel.activeSelf) return checkpointNavButtons;
        if (shopPanel.activeSelf) return shopNavButtons;
        if (howToPlayPanel != null && howToPlayPanel.activeSelf) return howToPlayButtons;
        if (settingsPanel != null && settingsPanel.activeSelf) return settingsButtons;
        return null;
    }

    private void RefreshStatHighlight()
    {
        // Only the eight stat rows are tinted. When Apply or Back is selected, every row reverts
        // to InvInk.
        for (int i = 0; i < 8; i++)
            if (charStatNameTexts[i] != null)
                charStatNameTexts[i].color = (i == selectedStatIndex) ? CharStatSelected : InvInk;
    }

    private GameObject MakePanel(string name, Transform parent)
    {
        // A full-screen, stretched panel with an opaque black Image, which also hides and catches
        // pointer input for anything behind it.
        GameObject p = new GameObject(name);
        p.transform.SetParent(parent, false);
        RectTransform rt = p.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        // Solid black background
        Image bg = p.AddComponent<Image>();
        bg.color = new Color(0, 0, 0, 1f);
        return p;
    }

    private Text MakeText(string name, Transform parent,
        float xMin, float yMin, float xMax, float yMax,
        string text, int fontSize, TextAnchor align, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(xMin, yMin);
        rt.anchorMax = new Vector2(xMax, yMax);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        Text t = go.AddComponent<Text>();
        t.font = uiFont;
        // The font size passes through ScaledFont. A one-unit black outline offset down and right
        // is added to every label.
        t.fontSize = ScaledFont(fontSize);
        t.text = text;
        t.color = color;
        t.alignment = align;
        Outline ol = go.AddComponent<Outline>();
        ol.effectColor = Color.black;
        ol.effectDistance = new Vector2(1, -1);
        return t;
    }

    private GameObject MakeButton(string name, Transform parent,
        float xMin, float yMin, float xMax, float yMax,
        string label, Color bgColor, UnityEngine.Events.UnityAction onClick, int fontSize = 20)
    {
        // Converts the four anchor floats into min and max vectors and scales the font before
        // delegating to UITheme.MakeButton.
        return UITheme.MakeButton(name, parent,
            new Vector2(xMin, yMin), new Vector2(xMax, yMax),
            label, bgColor, onClick, uiFont, ScaledFont(fontSize));
    }

    // ── Guild-sync poll (menu resumed) ───────────────────────────────────
    // While the menu is showing, pull the authoritative tally so the hub
    // reflects contributions/extractions done elsewhere or offline. Server-wins.
    private void BuildSyncOverlay(Transform parent)
    {
        // A full-screen tinted Image with raycastTarget on blocks clicks to the menu while the
        // overlay is visible. It is built inactive.
        syncOverlay = new GameObject("GuildSyncOverlay");
        syncOverlay.transform.SetParent(parent, false);
        RectTransform orRT = syncOverlay.AddComponent<RectTransform>();
        orRT.anchorMin = Vector2.zero; orRT.anchorMax = Vector2.one;
        orRT.offsetMin = Vector2.zero; orRT.offsetMax = Vector2.zero;
        Image dim = syncOverlay.AddComponent<Image>();
        dim.color = new Color(0.06f, 0.10f, 0.20f, 0.42f);
        dim.raycastTarget = true;

        Image card = MakeRoundedPanel("SyncCard", syncOverlay.transform,
            new Vector2(0.30f, 0.43f), new Vector2(0.70f, 0.57f), InvGlass, 20);
        Outline ring = card.gameObject.AddComponent<Outline>();
        ring.effectColor = new Color(InvViolet.r, InvViolet.g, InvViolet.b, 0.8f);
        ring.effectDistance = new Vector2(2, -2);
        syncOverlayText = MakeTextClean("SyncLabel", card.transform,
            0.06f, 0f, 0.94f, 1f, "SYNCING WITH GUILD…", 26, TextAnchor.MiddleCenter, InvInk);
        syncOverlayText.fontStyle = FontStyle.Bold;
        syncOverlay.SetActive(false);
    }

    private System.Collections.IEnumerator SyncPollLoop()
    {
        while (isShowing)
        {
            // The wait comes first, so the first poll runs one SYNC_POLL_INTERVAL after the loop
            // starts. isShowing is checked again after the wait, so hiding the menu mid-wait skips
            // the poll.
            yield return new WaitForSecondsRealtime(SYNC_POLL_INTERVAL);
            if (!isShowing) break;
            TriggerSync(false);
        }
        // The field is cleared when the loop ends, so a null value means no poll loop is running.
        syncPollCoroutine = null;
    }

    // showOverlay only matters on the real on-show pull (login): the in-app poll is silent
    // unless the server corrected the local balance downwards.
    private async void TriggerSync(bool showOverlay)
    {
        // Does nothing unless the wallet is authenticated. The local balance is read before the
        // await, so the comparison uses the value from before the server override.
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return;

        long localMc = MetaProgression.Instance != null ? MetaProgression.Instance.permanentCores : 0;

        if (showOverlay && syncOverlay != null) syncOverlay.SetActive(true);
        syncLastPollAt = Time.unscaledTime;

        SupabaseClient.ProgressionResult prog = null;
        // Any exception leaves prog null, which skips the override and only hides the overlay.
        try { prog = await SupabaseClient.GetProgressionAsync(); } catch (System.Exception) { }

        if (prog != null && MetaProgression.Instance != null)
        {
            // Reconciled means the server balance is below the local one. Local 500 against server
            // 450 shows "GUILD RECONCILED" for 0.9 s even on a silent poll. Server 600 just hides
            // the overlay. The override happens in both cases.
            bool reconciled = prog.total_mc_balance < localMc;
            MetaProgression.Instance.OverrideFromServer(prog);
            RefreshHub();

            if (reconciled && syncOverlay != null)
            {
                syncOverlay.SetActive(true);
                if (syncOverlayText != null) syncOverlayText.text = "GUILD RECONCILED";
                StartCoroutine(HideSyncOverlayAfter(0.9f));
                return;
            }
        }

        // Reached on failure or when nothing was reconciled, which also hides the overlay shown
        // for the login pull.
        if (syncOverlay != null) syncOverlay.SetActive(false);
    }

    private System.Collections.IEnumerator HideSyncOverlayAfter(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        if (syncOverlay != null) syncOverlay.SetActive(false);
        // Restores the default label so the next login sync shows the syncing text again.
        if (syncOverlayText != null) syncOverlayText.text = "SYNCING WITH GUILD…";
    }
}
