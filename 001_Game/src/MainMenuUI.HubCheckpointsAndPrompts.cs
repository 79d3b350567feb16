using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;   // for InputSystemUIInputModule
using UnityEngine.EventSystems;      // for EventSystem, BaseInputModule
using Game.View.Audio;               // for MusicPlayer.StopShop()
using Game.View;

public partial class MainMenuUI : MonoBehaviour
{
    private void HideAll()
    {
        // Tear down all subscreen panels so we never have weird overlap.
        // Remember which panels were open first: closing the shop stops its
        // music, closing settings commits the audio settings.
        bool shopWasOpen = shopPanel != null && shopPanel.activeSelf;
        bool settingsWasOpen = settingsPanel != null && settingsPanel.activeSelf;
        if (hubPanel      != null) hubPanel.SetActive(false);
        if (characterPanel != null) characterPanel.SetActive(false);
        if (inventoryScreenPanel != null) inventoryScreenPanel.SetActive(false);   // Coliseum ▸ item catalog (InventoryMenuUI)
        if (loadoutScreenPanel != null) loadoutScreenPanel.SetActive(false);       // Coliseum ▸ run loadout builder
        if (cardsScreenPanel != null) cardsScreenPanel.SetActive(false);     // Hub ▸ Cards ▸ the Card Archive
        if (petsScreenPanel != null) petsScreenPanel.SetActive(false);       // Coliseum ▸ pool + slot manage (PetsMenuUI)
        if (equipmentScreenPanel != null) equipmentScreenPanel.SetActive(false);   // Hub ▸ equipment collection + filters
        if (checkpointPanel != null) checkpointPanel.SetActive(false);
        if (shopPanel     != null) shopPanel.SetActive(false);
        if (storePanel    != null) storePanel.SetActive(false);
        if (howToPlayPanel != null) howToPlayPanel.SetActive(false);
        if (warningPanel  != null) warningPanel.SetActive(false);
        if (bossPromptPanel != null) bossPromptPanel.SetActive(false);
        if (guildPanel    != null) guildPanel.SetActive(false);          // Guild Hub
        if (guildHistoryPanel != null) guildHistoryPanel.SetActive(false); // History screen
        if (guildBankPanel != null) guildBankPanel.SetActive(false);       // Bank (CC) screen
        if (guildQuestsPanel != null) guildQuestsPanel.SetActive(false);   // Quests screen
        if (settingsPanel != null) settingsPanel.SetActive(false);

        // Disable the character preview cameras so they stop rendering
        // while their panels are hidden.
        if (previewCamera  != null) previewCamera.enabled  = false;   // hub render target
        if (storeSkinCam  != null) storeSkinCam.enabled  = false;   // dedicated store render target

        // Hide the run-result overlays as well.
        if (RunResultsUI.Instance  != null) RunResultsUI.Instance.Hide();
        if (DeathRestartUI.Instance != null) DeathRestartUI.Instance.Hide();

        // Stop the shop music if the shop was open.
        if (shopWasOpen && Game.View.Audio.MusicPlayer.Instance != null)
            Game.View.Audio.MusicPlayer.Instance.StopShop();
        // The audio settings are committed on any exit from the settings panel, whatever screen
        // opens next.
        if (settingsWasOpen) SettingsAudio.Commit();
    }

    // ---------- BUILD ----------
    private void BuildAllPanels()
    {
        // Ensure EventSystem exists (new Input System module) for UI clicks.
        if (FindFirstObjectByType<EventSystem>() == null)
        {
            // UI clicks need an EventSystem; it is created only when the scene has none, because a
            // second one would fight over input.
            GameObject esGo = new GameObject("EventSystem");
            esGo.AddComponent<EventSystem>();
            // The new Input System module is used instead of StandaloneInputModule, which reads
            // the old input manager.
            esGo.AddComponent<InputSystemUIInputModule>();
        }

        // Canvas
        GameObject canvasObj = new GameObject("MainMenuCanvas");
        menuCanvas = canvasObj;
        Canvas canvas = canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sort order keeps the menu above any other screen-space canvas in the scene.
        canvas.sortingOrder = 999;
        var scaler = canvasObj.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Matching height fully keeps the vertical layout fixed on any aspect ratio; wider screens
        // only add width on the sides.
        scaler.matchWidthOrHeight = 1.0f;
        canvasObj.AddComponent<GraphicRaycaster>();

        // Panels
        BuildHubPanel(canvas.transform);
        BuildCharacterScreen(canvas.transform);
        BuildInventoryScreen(canvas.transform);    // Coliseum item catalog (mirrors character builder)
        BuildCheckpointPanel(canvas.transform);
        BuildShopPanel(canvas.transform);
        BuildStorePanel(canvas.transform);
        BuildHowToPlayPanel(canvas.transform);
        BuildWarningPanel(canvas.transform);
        BuildBossPromptPanel(canvas.transform);
        BuildGuildPanel(canvas.transform);         // Guild Hub
        BuildSettingsPanel(canvas.transform);
        BuildLoadoutScreen(canvas.transform);      // Loadout
        BuildCardCollectionScreen(canvas.transform); // Card Archive
        BuildPetsScreen(canvas.transform);         // Pets archive + slots
        BuildEquipmentScreen(canvas.transform);    // Equipment collection

        // Transaction progress bar, stretched across the whole canvas.
        txBar = SolanaTxBar.Create(canvas.transform,
            new Vector2(0f,0f), new Vector2(1f,1f), true);

        // Sync spinner overlay, layered on top of everything.
        BuildSyncOverlay(canvas.transform);

        // Stat-swap confirm overlay and the multi-device session banner.
        BuildStatGemOverlay(canvas.transform);
        BuildSessionSupersededOverlay(canvas.transform);

        // Listen for wallet session changes.
        if (WalletManager.Instance != null)
        {
            // Handlers are added once here; BuildAllPanels must run only once or each event would
            // fire them more than once.
            WalletManager.Instance.OnSessionSuperseded += ShowSessionSupersededOverlay;
            WalletManager.Instance.OnAuthenticated += OnWalletAuthenticatedRefreshGuild;
        }

        // Re-theme CC counts when the quest currency balance changes, and
        // fetch quest state from the server if already authenticated.
        QuestSystem qs = QuestSystem.Ensure();
        qs.OnLocalCCChanged += OnQuestCcChanged;
        qs.OnContractsChanged += OnQuestContractsChanged;
        // A quest refresh is fired without waiting only when already signed in; later sign-ins
        // refresh through OnAuthenticated.
        if (WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated)
            _ = qs.RefreshFromServerAsync(false, false);

        // Apply navigation to buttons
        SetupButtonNavigation(hubButtons);
        SetupButtonNavigation(characterButtons);
        SetupButtonNavigation(inventoryScreenButtons);
        SetupButtonNavigation(loadoutButtons);
        SetupButtonNavigation(cardsScreenButtons);
        SetupButtonNavigation(petsScreenButtons);
        SetupButtonNavigation(equipmentScreenButtons);
        SetupButtonNavigation(shopNavButtons);
        SetupButtonNavigation(confirmButtons);
        SetupButtonNavigation(howToPlayButtons);

        // Build selection arrow
        GameObject arrowObj = new GameObject("SelectionArrow");
        arrowObj.transform.SetParent(menuCanvas.transform, false);
        Text arrowText = arrowObj.AddComponent<Text>();
        arrowText.font = uiFont;
        arrowText.fontSize = 24;
        arrowText.text = "▶";
        arrowText.color = Color.yellow;
        arrowText.alignment = TextAnchor.MiddleCenter;
        RectTransform arrowRect = arrowObj.GetComponent<RectTransform>();
        arrowRect.sizeDelta = new Vector2(40, 40);
        selectionArrow = arrowObj;
        selectionArrow.SetActive(false);

        // The whole menu starts hidden; building it does not show it.
        canvasObj.SetActive(false);
    }

    private void RefreshAllCcDisplays()
    {
        QuestSystem q = QuestSystem.Instance;
        // With no QuestSystem the guild and quest labels show a balance of 0 instead of being left
        // unchanged.
        int cc = q != null ? q.LocalCCBalance : 0;
        string line = $"CC Balance: {cc}";
        if (guildHubCCText != null)     guildHubCCText.text = line;
        if (guildHistoryCCText != null) guildHistoryCCText.text = line;
        if (guildBankCCText != null)    guildBankCCText.text = line;
        if (questsCCBalanceText != null) questsCCBalanceText.text = line;
        // Store balance reads the precise micro-CC ledger so sub-integer
        // rewards show instead of rounding to zero.
        float ccPrecise = q != null ? q.LocalCCBalanceDust / 1000000f : 0f;
        // Store amount formatting: a whole value of at least 1 gets thousands separators and no
        // decimals, anything else keeps up to three decimals. Example: 2500000000 dust is 2500 CC,
        // shown "2,500"; 1500000 dust is 1.5, shown "1.5"; 400000 dust is 0.4, shown "0.4" rather
        // than rounding to zero.
        string storeCc = (ccPrecise >= 1f && Mathf.Approximately(ccPrecise, Mathf.Round(ccPrecise)))
            ? Mathf.Round(ccPrecise).ToString("N0") : ccPrecise.ToString("0.###");
        if (shopCcText != null) shopCcText.text = "CC: " + storeCc;
        if (storeCcAmountText != null) storeCcAmountText.text = storeCc;
    }

    private void OnQuestCcChanged(int balance)
    {
        RefreshAllCcDisplays();
    }

    // A server refresh or contract change redraws the guild's RETRY banner, and the open quest board from the
    // catalogue the refresh brought, as the board's own sync does.
    private void OnQuestContractsChanged()
    {
        RefreshBossRetryBanner();
        if (guildQuestsPanel == null || !guildQuestsPanel.activeSelf) return;
        RebuildQuestBoardCards();
        RefreshQuestsPanel();
    }

    private void KickServerRefreshIfAuthed()
    {
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return;
        if (QuestSystem.Instance == null) return;
        // Fire-and-forget: the result reaches the UI through OnLocalCCChanged and
        // OnContractsChanged, not through this call.
        _ = QuestSystem.Instance.RefreshFromServerAsync(false, false);
    }


    /// <summary>Resume Tutorial: hide the button, refresh quest state from the
    /// server, correct the saved step if the contract state changed, then
    /// replay the saved step.</summary>
    private async void OnResumeTutorialClicked()
    {
        // The button is hidden at once so a second click cannot start a second tour while the
        // refresh is waiting.
        if (resumeTutorialBtnObj != null) resumeTutorialBtnObj.SetActive(false);

        // Refresh contract state first so the saved step can be checked
        // against it.
        if (QuestSystem.Instance != null)
        {
            // A failed refresh is ignored so the tutorial still resumes offline, using the saved
            // step as it is.
            try { await QuestSystem.Instance.RefreshFromServerAsync(true, false); }
            catch { /* offline/unauthed: proceed with the saved step */ }
        }

        // The saved step must be corrected before StartTour reads it.
        ReconcileTutorialResumePoint();
        TutorialManager.Get().StartTour(BuildTutorialSteps(), true, false);
    }

    /// <summary>Bring a saved pre-quest tutorial step in agreement with the
    /// contract state. If the tutorial contract is active, rewind to the
    /// Start Run step; otherwise rewind to the Guild button step.</summary>
    private void ReconcileTutorialResumePoint()
    {
        // With no saved step the tour starts from the beginning, so there is nothing to correct.
        if (!TutorialState.HasSavedStep) return;

        string saved = TutorialState.SavedStepId;

        // Only the pre-quest steps under the Guild panel are corrected.
        if (saved == "act1_open_guild" || saved == "act1_open_quests"
            || saved == "act1_open_quest_card" || saved == "act1_accept_quest")
        {
            if (QuestSystem.Instance != null && QuestSystem.Instance.HasActiveContract(TutorialQuestKey))
            {
                // Quest still mid-flight; back up to the run intro.
                TutorialState.SaveStep("act1_start_run");
            }
            else if (saved != "act1_open_guild")
            {
                // No active contract: the later pre-quest anchors may be
                // gone, so restart at the guild button.
                TutorialState.SaveStep("act1_open_guild");
            }
            return;
        }
    }

    // ---------- HUB ----------
    private void BuildHubPanel(Transform parent)
    {
        hubPanel = MakePanel("HubPanel", parent);
        StyleHubBackground(hubPanel);

        hubTitleText = MakeText("Title", hubPanel.transform,
            0.15f, 0.82f, 0.85f, 0.95f, "EDGE: SURVIVE", 52, TextAnchor.MiddleCenter, HubTitleColor);
        hubTitleText.fontStyle = FontStyle.Bold;
        var titleOutline = hubTitleText.GetComponent<Outline>();
        if (titleOutline != null)
        {
            titleOutline.effectColor = HubTitleOutline;
            titleOutline.effectDistance = new Vector2(2.5f, -2.5f);
        }

        resumeTutorialBtnObj = MakeBrightHubButton("ResumeTutorialBtn", hubPanel.transform,
            0.03f, 0.62f, 0.21f, 0.685f,
            "RESUME TUTORIAL", HubBtnContinue, OnResumeTutorialClicked, 18);
        // Hidden until RefreshHub decides whether a tutorial can be resumed.
        resumeTutorialBtnObj.SetActive(false);

        // Left-side Recent Activity bulletin: ~25% width x 30% height,
        // left of the center-anchored buttons so it never overlaps.
        Image recentCard = MakeRoundedPanel("HubRecentActivity", hubPanel.transform,
            new Vector2(0.02f, 0.1f), new Vector2(0.27f, 0.4f),
            new Color(0.97f, 0.985f, 1f, 0.55f), HubBtnCorner);
        var recentTitle = MakeTextClean("RecentTitle", recentCard.transform, 0.1f, 0.91f, 0.9f, 0.975f,
            "RECENT ACTIVITY", 15, TextAnchor.MiddleCenter, InvSubText);
        recentTitle.fontStyle = FontStyle.Bold;
        MakeRoundedPanel("RecentDivider", recentCard.transform,
            new Vector2(0.1f, 0.895f), new Vector2(0.9f, 0.905f),
            new Color(InvInk.r, InvInk.g, InvInk.b, 0.12f), 3);
        hubResultText = MakeTextClean("Result", recentCard.transform, 0.1f, 0.06f, 0.92f, 0.87f,
            "", 16, TextAnchor.UpperLeft, HubBodyText);
        // Hub Buttons.
        // Order: FRESH RUN / CONTINUE / STORE / CHARACTER / LOADOUT /
        //        HOW TO PLAY / ADVENTURER'S GUILD / DISCONNECT WALLET
        float by = 0.51f;
        float bh = 0.056f;
        float gap = 0.010f;

        GameObject defendBtnObj = MakeBrightHubButton("DefendBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "FRESH RUN", HubBtnFresh, OnDefendClicked, 22);
        hubButtons.Add(defendBtnObj.GetComponentInChildren<Button>());
        // Registered by name so the tutorial can highlight this button; renaming it would break
        // the tutorial steps that use it.
        TutorialAnchors.Register("DefendBtn", defendBtnObj.GetComponent<RectTransform>());
        by -= (bh + gap);

        continueBtnObj = MakeBrightHubButton("ContinueBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "CONTINUE", HubBtnContinue,
            () => Navigate(MenuScreen.Continue), 22);
        hubButtons.Add(continueBtnObj.GetComponentInChildren<Button>());
        by -= (bh + gap);

        hubButtons.Add(MakeBrightHubButton("StoreBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "STORE", HubBtnStore,
            () => Navigate(MenuScreen.Store), 22).GetComponentInChildren<Button>());
        by -= (bh + gap);

        hubButtons.Add(MakeBrightHubButton("CharBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "CHARACTER", HubBtnChar,
            () => Navigate(MenuScreen.Character), 22).GetComponentInChildren<Button>());
        by -= (bh + gap);

        hubButtons.Add(MakeBrightHubButton("LoadoutBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "LOADOUT", HubBtnLoadout,
            () => Navigate(MenuScreen.Loadout), 22).GetComponentInChildren<Button>());
        by -= (bh + gap);

        hubButtons.Add(MakeBrightHubButton("HowToPlayBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "HOW TO PLAY", HubBtnHowTo,
            () => Navigate(MenuScreen.HowToPlay), 22).GetComponentInChildren<Button>());
        by -= (bh + gap);

        // Guild entry — the tutorial anchors onto this one.
        GameObject guildBtnObj = MakeBrightHubButton("GuildBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "ADVENTURER'S GUILD", HubBtnGuild,
            () => Navigate(MenuScreen.Guild), 22);
        hubButtons.Add(guildBtnObj.GetComponentInChildren<Button>());
        // Named tutorial anchor, like DefendBtn; the act1_open_guild step depends on it.
        TutorialAnchors.Register("GuildBtn", guildBtnObj.GetComponent<RectTransform>());
        by -= (bh + gap);

        logoutBtnObj = MakeBrightHubButton("LogoutBtn", hubPanel.transform,
            0.28f, by, 0.72f, by + bh, "DISCONNECT WALLET", HubBtnLogout, OnLogoutClicked, 22);
        hubButtons.Add(logoutBtnObj.GetComponentInChildren<Button>());

        // Settings — compact top-right corner button, last in the nav list.
        hubButtons.Add(MakeBrightHubButton("SettingsBtn", hubPanel.transform,
            0.805f, 0.900f, 0.985f, 0.965f,
            "SETTINGS", HubBtnSettings,
            () => Navigate(MenuScreen.Settings), 16).GetComponentInChildren<Button>());
    }

    private void RefreshHub()
    {
        // Continue is shown only once a checkpoint wave above 0 has been reached.
        bool hasCheckpoint = MetaProgression.Instance != null && MetaProgression.Instance.highestCheckpointWave > 0;
        if (continueBtnObj != null) continueBtnObj.SetActive(hasCheckpoint);

        // Resume Tutorial is visible only while a saved step exists and no
        // tour is currently running.
        bool resumeTutorial = TutorialManager.ShouldOfferFirstRun()
            && TutorialState.HasSavedStep
            && (TutorialManager.Instance == null || !TutorialManager.Instance.IsRunning);
        if (resumeTutorialBtnObj != null)
            resumeTutorialBtnObj.SetActive(resumeTutorial);

        // Logout button is only shown while a wallet is connected.
        if (logoutBtnObj != null)
        {
            logoutBtnObj.SetActive(
                WalletManager.Instance != null && WalletManager.Instance.IsConnected);
        }

        // With no last run the panel shows a placeholder message instead of old text.
        if (lastResult.HasValue)
        {
            RunEndResult r = lastResult.Value;
            if (r.wasExtraction)
            {
                hubResultText.text =
                    $"EXTRACTED\n" +
                    $"Monster Cores  +{r.coresKept:N0}\n" +
                    $"Levels Credited  {r.levelsCredited}\n" +
                    $"Stat Points  +{r.pointsAwarded}";
                hubResultText.color = new Color(0.1f, 0.55f, 0.3f);
            }
            else if (r.wasTreeDeath)
            {
                // Tree and player deaths show cores lost and levels credited out of levels
                // reached; an extraction shows neither.
                hubResultText.text =
                    $"THE GREAT TREE FELL\n" +
                    $"Monster Cores  +{r.coresKept:N0} (-{r.coresLost:N0})\n" +
                    $"Levels  {r.levelsCredited}/{r.newLevelsReached}\n" +
                    $"Stat Points  +{r.pointsAwarded}";
                hubResultText.color = new Color(0.62f, 0.42f, 0.08f);
            }
            else
            {
                hubResultText.text =
                    $"YOU FELL\n" +
                    $"Monster Cores  +{r.coresKept:N0} (-{r.coresLost:N0})\n" +
                    $"Levels  {r.levelsCredited}/{r.newLevelsReached}\n" +
                    $"Stat Points  +{r.pointsAwarded}";
                hubResultText.color = new Color(0.8f, 0.35f, 0.2f);
            }
        }
        else
        {
            hubResultText.text = "No recent runs yet.\n\nThe Great Tree calls\nfor a Guardian.";
            hubResultText.color = InvMuted;
        }
    }

    /// <summary>Live repaint for state that can change while the hub panel is
    /// showing — without forcing a navigation.</summary>
    public void RepaintHub()
    {
        // Does nothing while the menu is hidden, so outside callers can call this any time.
        if (!isShowing) return;
        RefreshHub();
    }

    // ---------- CHECKPOINTS ----------
    private void BuildCheckpointPanel(Transform parent)
    {
        checkpointPanel = MakePanel("CheckpointPanel", parent);
        // The default panel tint is cleared so only the hub background styling shows.
        checkpointPanel.GetComponent<Image>().color = new Color(0, 0, 0, 0);
        StyleHubBackground(checkpointPanel);

        var cpTitle = MakeTextClean("CPTitle", checkpointPanel.transform, 0.2f, 0.85f, 0.8f, 0.95f,
            "SELECT STARTING WAVE", 38, TextAnchor.MiddleCenter, InvInk);
        cpTitle.fontStyle = FontStyle.Bold;
        MakeTextClean("CPSub", checkpointPanel.transform, 0.2f, 0.79f, 0.8f, 0.85f,
            "Resume from a checkpoint you've reached.", 16, TextAnchor.MiddleCenter, InvSubText);

        MakeBrightHubButton("CPBackBtn", checkpointPanel.transform, 0.02f, 0.915f, 0.12f, 0.985f,
            "< BACK", InvGold, OnBackClicked, 20);
    }

    private void RefreshCheckpoints()
    {
        // Rebuild the checkpoint list from scratch.
        foreach (Button btn in checkpointButtons)
        {
            // Old buttons are destroyed before rebuilding, or each refresh would stack another
            // set.
            if (btn != null) Destroy(btn.gameObject);
        }
        checkpointButtons.Clear();
        checkpointNavButtons.Clear();

        int highest = MetaProgression.Instance != null ? MetaProgression.Instance.highestCheckpointWave : 0;
        // -1 when there is no GameManager, so no checkpoint is highlighted.
        int lastExtracted = GameManager.Instance != null ? GameManager.Instance.GetLastExtractedWave() : -1;

        float y = 0.72f;
        float h = 0.07f;
        float gap = 0.02f;

        // One button per 10-wave checkpoint; the last extracted wave is highlighted.
        for (int wave = 10; wave <= highest; wave += 10)
        {
            string label = $"Checkpoint - Wave {wave}";
            bool highlight = wave == lastExtracted;
            MakeCheckpointButton(wave, label, y, highlight);
            y -= (h + gap);
            // The list stops above the bottom margin once y drops below 0.16; higher checkpoints
            // past that are not shown.
            if (y < 0.16f) break;
        }

        SetupButtonNavigation(checkpointNavButtons);
    }

    private void MakeCheckpointButton(int wave, string label, float y, bool highlight = false)
    {
        float h = 0.07f;
        // Green marks the last extracted wave; other checkpoints are blue.
        Color color = highlight ? new Color(0.3f, 0.8f, 0.46f) : new Color(0.36f, 0.7f, 1f);
        Button btn = MakeBrightHubButton($"CP_{wave}", checkpointPanel.transform,
            0.3f, y, 0.7f, y + h, label, color,
            () => OnCheckpointSelected(wave), 22).GetComponentInChildren<Button>();
        checkpointButtons.Add(btn);
        checkpointNavButtons.Add(btn);
    }

    // ---------- WARNING / GATE ----------
    private void BuildWarningPanel(Transform parent)
    {
        warningPanel = MakePanel("WarningPanel", parent);
        var wbg = warningPanel.GetComponent<Image>();
        if (wbg != null) wbg.color = new Color(0, 0, 0, 0);
        StyleHubBackground(warningPanel);

        Image card = MakeRoundedPanel("WarnCard", warningPanel.transform,
            new Vector2(0.27f, 0.32f), new Vector2(0.73f, 0.68f),
            InvGlass, 24);
        var cardOut = card.gameObject.AddComponent<Outline>();
        cardOut.effectColor = new Color(0.96f, 0.55f, 0.40f, 0.85f);   // warning rose border
        cardOut.effectDistance = new Vector2(2, -2);

        warningText = MakeTextClean("WarnText", card.transform, 0.08f, 0.42f, 0.92f, 0.90f,
            "Starting a fresh run will abandon your checkpoint progress.\nAre you sure?",
            20, TextAnchor.MiddleCenter, InvInk);

        var yesObj = MakeBrightHubButton("WarnYes", card.transform, 0.10f, 0.10f, 0.49f, 0.34f,
            "YES (4)", InvGold, OnWarningYesClicked, 18);
        warningYesButton = yesObj.GetComponentInChildren<Button>();
        // Locked from the start; ShowWarning sets the real state.
        warningYesButton.interactable = false;
        warningYesText = yesObj.GetComponentInChildren<Text>();

        var noObj = MakeBrightHubButton("WarnNo", card.transform, 0.51f, 0.10f, 0.90f, 0.34f,
            "NO", new Color(0.72f, 0.76f, 0.84f), OnWarningNoClicked, 18);

        // Cleared before adding so the list holds exactly Yes at index 0 and No at index 1, which
        // ShowWarning's selection relies on.
        confirmButtons.Clear();
        confirmButtons.Add(warningYesButton);
        confirmButtons.Add(noObj.GetComponentInChildren<Button>());

        warningPanel.SetActive(false);
    }

    private void ShowWarning(string message, Action onConfirm, bool instant = false)
    {
        HideAll();
        // Only one confirm action is pending at a time; a new warning replaces any earlier one
        // that was never answered.
        pendingWarningAction = onConfirm;
        // Unscaled time is used so the countdown keeps running when gameplay time is paused or
        // slowed.
        warningShowTime = Time.unscaledTime;
        warningInstant = instant;
        if (warningText != null) warningText.text = message;
        // Yes starts locked unless instant; UpdateWarningCountdown unlocks it after four unscaled
        // seconds, so a paused timescale still runs the countdown.
        warningYesButton.interactable = instant;
        if (warningYesText != null) warningYesText.text = instant ? "YES" : "YES (4)";
        warningPanel.SetActive(true);
        // Focus starts on NO for a timed warning, because YES is still locked and selecting it
        // would leave the cursor on a dead button. An instant warning starts on YES.
        SelectButton(confirmButtons, instant ? 0 : 1);  // Default to NO after a lockout countdown
    }

    private void UpdateWarningCountdown()
    {
        if (warningPanel == null || !warningPanel.activeSelf) return;
        // Instant warnings unlock Yes as soon as they are shown, so the countdown must not lock it
        // again.
        if (warningInstant) return;
        float elapsed = Time.unscaledTime - warningShowTime;
        // Seconds left on the lockout, rounded up so the label never reads 0 while Yes is still
        // locked. Example: 0.3 s elapsed gives ceil(3.7) = 4; 3.2 s gives 1; at 4.0 s or later it
        // is 0 or less and Yes unlocks.
        int remaining = Mathf.CeilToInt(WARNING_COUNTDOWN - elapsed);
        if (remaining > 0)
        {
            warningYesButton.interactable = false;
            if (warningYesText != null) warningYesText.text = $"YES ({remaining})";
        }
        else
        {
            warningYesButton.interactable = true;
            if (warningYesText != null) warningYesText.text = "YES";
        }
    }

    private void OnWarningYesClicked()
    {
        // The panel is hidden before the action runs, so an action that opens another screen is
        // not covered by the warning.
        warningPanel.SetActive(false);
        pendingWarningAction?.Invoke();
        // Cleared after running so a second click cannot start the same action twice.
        pendingWarningAction = null;
    }

    private void OnWarningNoClicked()
    {
        warningPanel.SetActive(false);
        // Going back to the hub here directly, not through HideAll, because the warning was the
        // only panel open.
        hubPanel.SetActive(true);
        RefreshHub();
        SelectButton(hubButtons, 0);
        ResetNavToHub();
    }

    // ---------- BOSS PROMPT ----------
    private void BuildBossPromptPanel(Transform parent)
    {
        bossPromptPanel = MakePanel("BossPromptPanel", parent);
        var bpbg = bossPromptPanel.GetComponent<Image>();
        if (bpbg != null) bpbg.color = new Color(0, 0, 0, 0);
        StyleHubBackground(bossPromptPanel);

        Image card = MakeRoundedPanel("BPCard", bossPromptPanel.transform,
            new Vector2(0.24f, 0.26f), new Vector2(0.76f, 0.74f),
            InvGlass, 24);
        var cardOut = card.gameObject.AddComponent<Outline>();
        cardOut.effectColor = new Color(0.96f, 0.55f, 0.40f, 0.85f);   // warning rose border
        cardOut.effectDistance = new Vector2(2, -2);

        bossPromptTitle = MakeTextClean("BPTitle", card.transform, 0.06f, 0.80f, 0.94f, 0.95f,
            "Wave 10 Checkpoint", 30, TextAnchor.MiddleCenter, InvInk);
        bossPromptTitle.fontStyle = FontStyle.Bold;
        MakeTextClean("BPQuestion", card.transform, 0.06f, 0.66f, 0.94f, 0.79f,
            "Fight the boss?", 22, TextAnchor.MiddleCenter, InvSubText);

        var fightObj = MakeBrightHubButton("BPFight", card.transform, 0.08f, 0.36f, 0.48f, 0.58f,
            "FIGHT BOSS", new Color(0.93f, 0.42f, 0.40f), OnBossPromptFightClicked, 18);
        var skipObj = MakeBrightHubButton("BPSkip", card.transform, 0.52f, 0.36f, 0.92f, 0.58f,
            "SKIP", new Color(0.36f, 0.70f, 1.00f), OnBossPromptSkipClicked, 18);

        MakeTextClean("BPHintFight", card.transform, 0.08f, 0.18f, 0.48f, 0.34f,
            "Re-fight the boss to farm loot", 12, TextAnchor.MiddleCenter, InvMuted);
        MakeTextClean("BPHintSkip", card.transform, 0.52f, 0.18f, 0.92f, 0.34f,
            "Skip straight to extract or continue", 12, TextAnchor.MiddleCenter, InvMuted);

        // Index 0 is Fight and index 1 is Skip; ShowBossPrompt selects index 0.
        bossPromptButtons.Clear();
        bossPromptButtons.Add(fightObj.GetComponentInChildren<Button>());
        bossPromptButtons.Add(skipObj.GetComponentInChildren<Button>());

        bossPromptPanel.SetActive(false);
    }

    private void ShowBossPrompt(int wave)
    {
        HideAll();
        // The wave is stored so the Fight and Skip handlers start the run from the checkpoint this
        // prompt was shown for.
        pendingCheckpointWave = wave;
        if (bossPromptTitle != null) bossPromptTitle.text = $"Wave {wave} Checkpoint";
        bossPromptPanel.SetActive(true);
        SelectButton(bossPromptButtons, 0);  // FIGHT default selected
    }

    private void OnBossPromptFightClicked()
    {
        bossPromptPanel.SetActive(false);
        // The second argument tells StartCheckpointRun whether to skip the boss: false here, true
        // from Skip.
        StartCheckpointRun(pendingCheckpointWave, false);
    }

    private void OnBossPromptSkipClicked()
    {
        bossPromptPanel.SetActive(false);
        StartCheckpointRun(pendingCheckpointWave, true);
    }
}
