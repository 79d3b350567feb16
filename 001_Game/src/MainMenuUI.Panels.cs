/*
 * Builds and refreshes the guild-quest, settings and shop parts of the main menu. Quest cards get
 * a status label and bar color, and active contracts become rows with a turn-in button or status
 * badge plus an abandon button. Abandoning takes two clicks: OnAbandonClicked arms
 * pendingAbandonId with a 5-second deadline, BuildContractRow reads it to show "OK?", and
 * TickQuestsToast expires it. Toast, banner and confirm deadlines all use Time.unscaledTime and
 * are cleared by TickQuestsToast. Settings handlers write straight to SettingsAudio,
 * SettingsDisplay or SettingsPlay and patch their own labels, while RefreshSettingsDisplay
 * re-reads every value.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Game.Shell.Backend;

/// <summary>
/// Additional MainMenuUI panels (kept separate for maintainability).
/// </summary>
public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Sets every quest card's take label and bar color from the QuestSystem state. Cards whose
    /// label or bar is missing from the lookup dictionaries are skipped, so a card can exist in
    /// QUEST_DEFS without any UI.
    /// </summary>
    private void RefreshQuestCards(QuestSystem qs)
    {
        var defs = QuestSystem.QUEST_DEFS;
        // Computed once for all cards: with ActiveCount at or above MAX_CONCURRENT, any card not
        // already caught by an earlier check reads as full.
        bool full = qs.ActiveCount >= QuestSystem.MAX_CONCURRENT;
        for (int i = 0; i < defs.Length; i++)
        {
            var def = defs[i];
            bool accepted = qs.HasActiveContract(def.questId);
            // Rank gating applies only to CC contracts; an MC contract is never rank-locked here,
            // whatever its requiredRank.
            bool rankLocked = !def.paysMc && (int)def.requiredRank > (int)qs.CurrentRank;
            // MC contracts cost MC; CC contracts cost CC.
            bool afford = def.paysMc
                ? (MetaProgression.Instance != null && MetaProgression.Instance.permanentCores >= def.costMC)
                : qs.LocalCCBalance >= def.costCC;

            string label;
            Color barColor;
            // The checks run in priority order and the first match wins. For example, an accepted
            // contract shows ACCEPTED even when the list is full, and a CC contract above the
            // player's rank shows the license message before affordability is tested. The
            // G-license check is waived while the tutorial tour is active.
            if (accepted) { label = "ACCEPTED"; barColor = QUEST_BAR_ACTIVE; }
            else if (def.isLocked) { label = $"LOCKED - {def.requiredRank} RANK"; barColor = QUEST_BAR_LOCKED; }
            else if (rankLocked) { label = $"REQUIRES {def.requiredRank} LICENSE"; barColor = QUEST_BAR_LOCKED; }
            else if (!def.paysMc && !qs.HasGLicense && !TutorialManager.IsTourActive) { label = "G LICENSE REQUIRED"; barColor = QUEST_BAR_LOCKED; }
            else if (full) { label = "MAX 5/5"; barColor = QUEST_BAR_LOCKED; }
            else if (!afford) { label = def.paysMc ? $"NEED {def.costMC:N0} MC" : $"NEED {def.costCC} CC"; barColor = QUEST_BAR_UNAFFORD; }
            else { label = def.paysMc ? $"PAY {def.costMC:N0} MC" : $"PAY {def.costCC} CC TAX"; barColor = QUEST_BAR_TAKE; }

            // The explicit null test also catches Text components that Unity has destroyed but
            // that are still in the dictionary.
            if (questCardTakeLabels.TryGetValue(def.questId, out var txt) && txt != null)
                txt.text = label;
            if (questCardTakeBars.TryGetValue(def.questId, out var bar) && bar != null)
                bar.color = barColor;
        }
    }

    /// <summary>
    /// Destroys every tracked row and empties the list. BuildContractRow appends to this list, so
    /// calling this before rebuilding keeps old rows from stacking up.
    /// </summary>
    private void ClearContractRows()
    {
        for (int i = 0; i < contractRowObjects.Count; i++)
            if (contractRowObjects[i] != null) Destroy(contractRowObjects[i]);
        contractRowObjects.Clear();
    }

    /// <summary>
    /// Lays out one row per active contract, top to bottom, in contractsContainer.
    /// </summary>
    private void BuildContractRows(QuestSystem qs)
    {
        var active = qs.ActiveContracts;
        for (int i = 0; i < active.Count; i++)
        {
            var ac = active[i];
            var def = QuestSystem.GetQuestDef(ac.questId);
            // A contract with no definition is skipped, but its index still advances, so its slot
            // stays empty.
            if (def == null) continue;
            var progress = qs.GetProgress(ac.questId);
            // Each row is 0.16 of the container high and starts 0.19 below the previous one,
            // leaving a 0.03 gap. Row 0 spans 0.84 to 1.0 and row 1 spans 0.65 to 0.81; a fifth
            // row (i = 4) spans 0.08 to 0.24.
            float rowTop = 1f - i * 0.19f;   // 1.0 for the top row, then 0.81, 0.62
            BuildContractRow(def.Value, progress, rowTop - 0.16f, rowTop);
        }
    }

    /// <summary>
    /// Builds one contract row anchored between yMin and yMax of the container and records it in
    /// contractRowObjects. Its background, outline and progress text turn green once
    /// progress.isComplete is true.
    /// </summary>
    private void BuildContractRow(QuestDef def, (int count, int required, bool isComplete) progress, float yMin, float yMax)
    {
        var rowGo = new GameObject("Contract_" + def.questId);
        rowGo.transform.SetParent(contractsContainer.transform, false);
        var rowRt = rowGo.AddComponent<RectTransform>();
        rowRt.anchorMin = new Vector2(0f, yMin);
        rowRt.anchorMax = new Vector2(1f, yMax);
        rowRt.offsetMin = Vector2.zero;
        rowRt.offsetMax = Vector2.zero;
        var rowImg = rowGo.AddComponent<Image>();
        rowImg.color = progress.isComplete ? new Color(0.85f, 0.97f, 0.88f, 0.7f) : QUEST_BG_COLOR;
        var rowOutline = rowGo.AddComponent<Outline>();
        rowOutline.effectColor = progress.isComplete ? QUEST_GREEN : QUEST_BLUE;
        rowOutline.effectDistance = new Vector2(1.5f, -1.5f);

        // Horizontal split as fractions of row width: name 0.03 to 0.42, progress 0.42 to 0.63,
        // turn-in or status 0.64 to 0.86, abandon 0.87 to 0.98.
        float colName = 0.03f, colProg = 0.42f, colBtn = 0.64f, colAbandon = 0.87f;

        var nameTxt = MakeText("RowName", rowGo.transform, colName, 0f, colProg, 1f, def.displayName, 15, TextAnchor.MiddleLeft, QUEST_LABEL_COLOR);
        nameTxt.fontStyle = FontStyle.Bold;

        string completeSuffix = progress.isComplete ? "  COMPLETE" : "";
        MakeText("RowProgress", rowGo.transform, colProg, 0f, 0.63f, 1f,
            $"{progress.count} / {progress.required}{completeSuffix}", 15, TextAnchor.MiddleLeft,
            progress.isComplete ? QUEST_GREEN : QUEST_LABEL_COLOR);

        // The button callbacks close over this id string alone, and both handlers look the quest
        // up again by id.
        string capturedId = def.questId;
        if (progress.isComplete)
        {
            // The turn-in button exists only for complete contracts; incomplete ones get a
            // non-clickable status badge in the same slot.
            GameObject turnInGo = MakeButton("TurnIn_" + def.questId, rowGo.transform,
                colBtn, 0.18f, 0.86f, 0.82f, "TURN IN", new Color(0.30f, 0.75f, 0.40f),
                () => OnTurnInClicked(capturedId), 20);
            // Tutorial can glow this exact button when the guide's green sample is in hand.
            TutorialAnchors.Register(TutorialAnchors.TurnInKey(def.questId), turnInGo.GetComponent<RectTransform>());
            var turnOutline = turnInGo.AddComponent<Outline>();
            turnOutline.effectColor = new Color(1f, 1f, 0.6f, 0.95f);
            turnOutline.effectDistance = new Vector2(2f, -2f);
            // Overrides the font size on every Text under the button, including inactive ones,
            // after MakeButton has created it.
            foreach (var t in turnInGo.GetComponentsInChildren<Text>(true))
                t.fontSize = 13;
        }
        else
        {
            // The badge image and its label both have raycastTarget off, so clicks on it reach
            // nothing in the row.
            var statusGo = new GameObject("Status_" + def.questId);
            statusGo.transform.SetParent(rowGo.transform, false);
            var statusRt = statusGo.AddComponent<RectTransform>();
            statusRt.anchorMin = new Vector2(colBtn, 0.28f);
            statusRt.anchorMax = new Vector2(0.86f, 0.72f);
            statusRt.offsetMin = Vector2.zero;
            statusRt.offsetMax = Vector2.zero;
            var statusImg = statusGo.AddComponent<Image>();
            statusImg.color = new Color(0.32f, 0.40f, 0.55f, 0.55f);
            statusImg.raycastTarget = false;
            var statusTxt = MakeText("StatusLabel", statusGo.transform, 0f, 0f, 1f, 1f,
                "IN PROGRESS", 12, TextAnchor.MiddleCenter, new Color(0.9f, 0.93f, 1f, 0.9f));
            statusTxt.raycastTarget = false;
            // Both branches register the same TurnInKey anchor, so the tutorial points at the
            // badge while the contract is in progress and at the real button once it completes.
            TutorialAnchors.Register(TutorialAnchors.TurnInKey(def.questId), statusRt);
        }

        // The row shows the armed "OK?" state only while this quest is the pending one and the
        // 5-second window has not passed. Unscaled time keeps the window running even when game
        // time is paused or slowed.
        bool awaitingAbandonConfirm = pendingAbandonId == def.questId && Time.unscaledTime <= pendingAbandonExpireAt;
        GameObject abandonGo = MakeButton("Abandon_" + def.questId, rowGo.transform,
            colAbandon, 0.18f, 0.98f, 0.82f, awaitingAbandonConfirm ? "OK?" : "X",
            awaitingAbandonConfirm ? new Color(0.85f, 0.30f, 0.20f) : new Color(0.55f, 0.22f, 0.22f),
            () => OnAbandonClicked(capturedId), 20);
        foreach (var t in abandonGo.GetComponentsInChildren<Text>(true))
            t.fontSize = 13;

        // Tracked so ClearContractRows can destroy it on the next rebuild.
        contractRowObjects.Add(rowGo);
    }

    /// <summary>
    /// Two-step abandon. The first click, or a click on a different quest, or a click after the
    /// window lapsed, only arms a confirmation and explains the penalty. A second click on the same
    /// quest within 5 seconds sends the request. Example: a click at t=10 arms until t=15, a click
    /// at t=14 abandons, and a click at t=16 re-arms instead.
    /// </summary>
    private async void OnAbandonClicked(string questId)
    {
        // Ignores all clicks while an earlier abandon request is still in flight.
        if (questsServerBusy) return;

        // Checked before arming, so an unauthenticated player never reaches the confirm step.
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            ShowQuestsToast("Sign in with your wallet to abandon a contract.");
            return;
        }

        if (pendingAbandonId != questId || Time.unscaledTime > pendingAbandonExpireAt)
        {
            pendingAbandonId = questId;
            pendingAbandonExpireAt = Time.unscaledTime + 5f;
            var def = QuestSystem.GetQuestDef(questId);
            string qName = def != null ? def.Value.displayName : questId;
            string penalty;
            // Kill-based contracts forfeit only their fee. Sample-based ones also forfeit the
            // samples already banked on the server toward this contract.
            if (def != null && def.Value.killBased)
                penalty = def.Value.paysMc ? "MC fee (no refund)" : "fee (no refund)";
            else
            {
                // Banked samples are capped at requiredCount. For example, 7 samples on the server
                // against a requirement of 5 shows 5. Without a definition or a QuestSystem
                // instance the count falls back to 0.
                int banked = def != null && QuestSystem.Instance != null
                    ? Mathf.Min(QuestSystem.Instance.GetServerSampleCount(def.Value.sampleType), def.Value.requiredCount)
                    : 0;
                penalty = $"{banked} samples + CC cost (no refund)";
            }
            ShowQuestsToast($"Click X again to abandon {qName}. Forfeits {penalty}.");
            // Re-renders so this row's abandon button switches from "X" to "OK?".
            RefreshQuestsPanel();
            return;
        }

        // The pending id is cleared before the await, so a refresh during the request draws the
        // plain "X" again.
        pendingAbandonId = null;
        questsServerBusy = true;
        ShowQuestsToast("Abandoning contract...");
        QuestSystem.AbandonOutcome outcome;
        try
        {
            outcome = await QuestSystem.Ensure().AbandonContractAsync(questId);
        }
        finally
        {
            // The busy flag is reset in finally, so a failed request does not lock out further
            // clicks.
            questsServerBusy = false;
        }

        if (outcome.ok)
        {
            var def = QuestSystem.GetQuestDef(questId);
            string qName = def != null ? def.Value.displayName : questId;
            ShowQuestsToast($"Abandoned: {qName}. Items forfeited.");
        }
        else
        {
            // The server's reason text is shown as is when the abandon fails.
            ShowQuestsToast(outcome.reason);
        }
        // Refreshes after either outcome so the rows match the contract list as it now stands.
        RefreshQuestsPanel();
    }

    /// <summary>
    /// Shows a quest-panel message for 4 seconds; TickQuestsToast blanks it afterwards. Does
    /// nothing if the toast Text was never built.
    /// </summary>
    private void ShowQuestsToast(string message)
    {
        if (questsToastText == null) return;
        questsToastText.text = message;
        questsToastClearAt = Time.unscaledTime + 4f;
    }

    /// <summary>
    /// Shows the large CC banner for 3.5 seconds, green when positive and red otherwise, with the
    /// panel outline tinted to match.
    /// </summary>
    private void ShowLoudQuestEvent(int amount, string contractName, bool positive, bool isTax, int taxAmount)
    {
        if (loudQuestEventPanel == null || loudQuestEventText == null) return;
        Color col = positive
            ? new Color(0.4f, 1f, 0.55f, 0.95f)
            : new Color(1f, 0.45f, 0.4f, 0.95f);

        // Only non-negative amounts get an explicit "+", because a negative number already formats
        // with its minus. For example, -50 gives "-50 CC" and 0 gives "+0 CC".
        string sign = amount >= 0 ? "+" : "";
        string msg;
        // A tax event reads as a payment; a payout names the guild tax only when taxAmount is
        // above zero.
        if (isTax)
            msg = $"{sign}{amount} CC  Tax paid to Guild for  {contractName}";
        else if (taxAmount > 0)
            msg = $"{sign}{amount} CC  received from  {contractName}  (Guild Tax: {taxAmount} CC)";
        else
            msg = $"{sign}{amount} CC  received from  {contractName}";

        loudQuestEventText.text = msg;
        loudQuestEventText.color = col;

        var panelOutline = loudQuestEventPanel.GetComponent<Outline>();
        if (panelOutline != null)
            panelOutline.effectColor = col;

        loudQuestEventPanel.SetActive(true);
        loudQuestEventClearAt = Time.unscaledTime + 3.5f;
    }

    /// <summary>
    /// Expires the timed UI state each time it is called: the toast text, the loud banner and the
    /// abandon confirmation.
    /// </summary>
    private void TickQuestsToast()
    {
        if (questsToastText != null && !string.IsNullOrEmpty(questsToastText.text)
            && Time.unscaledTime >= questsToastClearAt)
            questsToastText.text = "";
        if (loudQuestEventPanel != null && loudQuestEventPanel.activeSelf
            && Time.unscaledTime >= loudQuestEventClearAt)
            loudQuestEventPanel.SetActive(false);
        // When an armed abandon lapses, the panel is redrawn only if it is visible, so the "OK?"
        // label returns to "X".
        if (pendingAbandonId != null && Time.unscaledTime > pendingAbandonExpireAt)
        {
            pendingAbandonId = null;
            if (guildQuestsPanel != null && guildQuestsPanel.activeInHierarchy)
                RefreshQuestsPanel();
        }
    }

    /// <summary>
    /// Builds the settings panel once and leaves it hidden. The placeholder texts such as "100%"
    /// and "60" are replaced by the RefreshSettingsDisplay call at the end.
    /// </summary>
    private void BuildSettingsPanel(Transform parent)
    {
        settingsPanel = MakePanel("SettingsPanel", parent);
        // The panel's own image is made fully transparent, and StyleHubBackground then supplies
        // the visible backdrop.
        settingsPanel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        StyleHubBackground(settingsPanel);

        var title = MakeTextClean("SettingsTitle", settingsPanel.transform, 0.2f, 0.84f, 0.8f, 0.93f,
            "SETTINGS", 40, TextAnchor.MiddleCenter, new Color(0.12f, 0.52f, 0.62f));
        title.fontStyle = FontStyle.Bold;

        MakeTextClean("SfxLabel", settingsPanel.transform, 0.2f, 0.69f, 0.62f, 0.75f, "SOUND EFFECTS", 22, TextAnchor.MiddleLeft, InvInk);
        sfxValueText = MakeTextClean("SfxValue", settingsPanel.transform, 0.62f, 0.69f, 0.8f, 0.75f, "100%", 22, TextAnchor.MiddleRight, new Color(0.1f, 0.55f, 0.3f));
        sfxSlider = MakeVolumeSlider("SfxSlider", settingsPanel.transform, 0.2f, 0.62f, 0.8f, 0.68f,
            SettingsAudio.SfxVolume, OnSfxVolumeChanged);

        MakeTextClean("MusicLabel", settingsPanel.transform, 0.2f, 0.53f, 0.62f, 0.59f, "MUSIC", 22, TextAnchor.MiddleLeft, InvInk);
        musicValueText = MakeTextClean("MusicValue", settingsPanel.transform, 0.62f, 0.53f, 0.8f, 0.59f, "50%", 22, TextAnchor.MiddleRight, new Color(0.1f, 0.55f, 0.3f));
        musicSlider = MakeVolumeSlider("MusicSlider", settingsPanel.transform, 0.2f, 0.46f, 0.8f, 0.52f,
            SettingsAudio.MusicVolume, OnMusicVolumeChanged);

        MakeTextClean("FpsLabel", settingsPanel.transform, 0.2f, 0.37f, 0.62f, 0.43f, "SHOW FRAME RATE", 22, TextAnchor.MiddleLeft, InvInk);
        // Each toggle is an empty button with a child Text that shows "X" when the setting is on.
        // The mark ignores raycasts so clicks land on the button.
        var fpsToggle = MakeButton("FpsToggleBox", settingsPanel.transform, 0.62f, 0.37f, 0.68f, 0.43f,
            "", new Color(0.92f, 0.94f, 0.97f), OnShowFpsToggled, 20);
        fpsCheckMark = MakeText("FpsToggleMark", fpsToggle.transform, 0f, 0f, 1f, 1f, "", 22, TextAnchor.MiddleCenter, new Color(0.1f, 0.5f, 0.28f));
        fpsCheckMark.fontStyle = FontStyle.Bold;
        fpsCheckMark.raycastTarget = false;

        MakeTextClean("AutoLevelLabel", settingsPanel.transform, 0.2f, 0.10f, 0.62f, 0.16f, "AUTO LEVEL UP", 22, TextAnchor.MiddleLeft, InvInk);
        var autoLevelToggle = MakeButton("AutoLevelToggleBox", settingsPanel.transform, 0.62f, 0.10f, 0.68f, 0.16f,
            "", new Color(0.92f, 0.94f, 0.97f), OnAutoLevelUpToggled, 20);
        autoLevelCheckMark = MakeText("AutoLevelToggleMark", autoLevelToggle.transform, 0f, 0f, 1f, 1f, "", 22, TextAnchor.MiddleCenter, new Color(0.1f, 0.5f, 0.28f));
        autoLevelCheckMark.fontStyle = FontStyle.Bold;
        autoLevelCheckMark.raycastTarget = false;

        MakeTextClean("FpsCapLabel", settingsPanel.transform, 0.2f, 0.19f, 0.62f, 0.25f, "FRAME RATE", 22, TextAnchor.MiddleLeft, InvInk);
        fpsCapValue = MakeTextClean("FpsCapValue", settingsPanel.transform, 0.62f, 0.19f, 0.71f, 0.25f, "60", 22, TextAnchor.MiddleRight, new Color(0.1f, 0.55f, 0.3f));
        // The frame-rate cap is a single NEXT button that cycles through values (see
        // OnFrameRateStepped) rather than a slider.
        var fpsCapBtn = MakeButton("FpsCapBtn", settingsPanel.transform, 0.73f, 0.19f, 0.80f, 0.25f,
            "NEXT", new Color(0.92f, 0.94f, 0.97f), OnFrameRateStepped, 20);

        var redoTutorialBtn = MakeBrightHubButton("RedoTutorialBtn", settingsPanel.transform, 0.30f, 0.28f, 0.70f, 0.35f,
            "REPLAY TUTORIAL", HubBtnHowTo, OnRedoTutorialClicked);

        // Back = same rounded bright style as REPLAY TUTORIAL; top-left.
        var backBtn = MakeBrightHubButton("SettingsBackBtn", settingsPanel.transform, 0.02f, 0.915f, 0.12f, 0.985f,
            "< BACK", InvGold, OnBackClicked);

        // The list is rebuilt from scratch and sets navigation order. Index 0, the frame-rate
        // toggle, is what OnSettingsClicked selects. The two volume sliders are not in this list.
        settingsButtons.Clear();
        settingsButtons.Add(fpsToggle.GetComponentInChildren<Button>());
        settingsButtons.Add(autoLevelToggle.GetComponentInChildren<Button>());
        settingsButtons.Add(fpsCapBtn.GetComponentInChildren<Button>());
        settingsButtons.Add(redoTutorialBtn.GetComponentInChildren<Button>());
        settingsButtons.Add(backBtn.GetComponentInChildren<Button>());
        SetupButtonNavigation(settingsButtons);

        RefreshSettingsDisplay();
        settingsPanel.SetActive(false);
    }

    /// <summary>
    /// Hides the other panels, shows settings and re-reads the stored values, so changes made
    /// elsewhere show up.
    /// </summary>
    private void OnSettingsClicked()
    {
        HideAll();
        settingsPanel.SetActive(true);
        RefreshSettingsDisplay();
        SelectButton(settingsButtons, 0);
    }

    /// <summary>
    /// SetValueWithoutNotify moves the sliders without firing OnSfxVolumeChanged or
    /// OnMusicVolumeChanged, which would write the same value back.
    /// </summary>
    private void RefreshSettingsDisplay()
    {
        if (sfxSlider != null)
            sfxSlider.SetValueWithoutNotify(SettingsAudio.SfxVolume);
        if (musicSlider != null)
            musicSlider.SetValueWithoutNotify(SettingsAudio.MusicVolume);
        UpdateVolumeLabel(sfxValueText, SettingsAudio.SfxVolume);
        UpdateVolumeLabel(musicValueText, SettingsAudio.MusicVolume);

        if (fpsCheckMark != null)
            fpsCheckMark.text = SettingsDisplay.ShowFps ? "X" : "";
        if (autoLevelCheckMark != null)
            autoLevelCheckMark.text = SettingsPlay.AutoLevelUp ? "X" : "";
        if (fpsCapValue != null)
            fpsCapValue.text = SettingsDisplay.TargetFps.ToString();
    }

    /// <summary>
    /// Steps the manual frame-rate cap through the available options, wrapping around.
    /// </summary>
    private void OnFrameRateStepped()
    {
        // An empty option list leaves the cap unchanged.
        var options = SettingsDisplay.AvailableFrameRates();
        if (options.Length == 0) return;
        int current = SettingsDisplay.TargetFps;
        // If the current cap is not in the list, IndexOf returns -1 and the next value is the
        // first option. Example with options {30, 60, 120}: a cap of 120 has index 2, and (2 + 1 +
        // 3) % 3 = 0 gives 30.
        int idx = System.Array.IndexOf(options, current);
        int next = options[(idx + 1 + options.Length) % options.Length];
        SettingsDisplay.SetTargetFps(next);
        // Each handler calls Commit right after its setter, then updates only its own label
        // instead of refreshing the whole panel.
        SettingsDisplay.Commit();
        if (fpsCapValue != null)
            fpsCapValue.text = next.ToString();
    }

    private void OnShowFpsToggled()
    {
        // The new value is taken from the stored setting, not from the mark text, so the label
        // cannot drift from the setting.
        bool next = !SettingsDisplay.ShowFps;
        SettingsDisplay.SetShowFps(next);
        SettingsDisplay.Commit();
        if (fpsCheckMark != null)
            fpsCheckMark.text = next ? "X" : "";
    }

    private void OnAutoLevelUpToggled()
    {
        bool next = !SettingsPlay.AutoLevelUp;
        SettingsPlay.SetAutoLevelUp(next);
        SettingsPlay.Commit();
        if (autoLevelCheckMark != null)
            autoLevelCheckMark.text = next ? "X" : "";
    }

    /// <summary>
    /// Slider callbacks store the volume and update the percentage label from the same value.
    /// </summary>
    private void OnSfxVolumeChanged(float v)
    {
        SettingsAudio.SetSfxVolume(v);
        UpdateVolumeLabel(sfxValueText, v);
    }

    private void OnMusicVolumeChanged(float v)
    {
        SettingsAudio.SetMusicVolume(v);
        UpdateVolumeLabel(musicValueText, v);
    }

    /// <summary>
    /// The value is clamped to 0..1 and rounded to a whole percent; 0.456 shows "46%" and 1.3 shows
    /// "100%".
    /// </summary>
    private static void UpdateVolumeLabel(Text label, float v)
    {
        if (label != null)
            label.text = Mathf.RoundToInt(Mathf.Clamp01(v) * 100f) + "%";
    }

    private void OnRedoTutorialClicked()
    {
        // The replay only starts after the player accepts the warning.
        ShowWarning("Replay the starting tutorial?", () =>
        {
            LaunchTutorialTour(replay: true);
        }, instant: true);
    }

    /// <summary>
    /// Starts the guided tour. A replay resets the tutorial state first; the menu then returns
    /// to the hub and the tour begins.
    /// </summary>
    public void LaunchTutorialTour(bool replay)
    {
        // A replay resets the tutorial state before going home. The tour then starts from its first
        // step rather than a saved one, and only a replay may be skipped.
        if (replay)
            TutorialState.ResetForReplay();

        NavGoHome();
        // The step list is built fresh on every launch; a replay starts unsaved and skippable,
        // while a normal launch resumes without a skip.
        TutorialManager.Get().StartTour(BuildTutorialSteps(), resume: !replay, canSkip: replay);
    }

    /// <summary>
    /// Wraps UIHelper.MakeVolumeSlider with the menu's fixed slider colors, so both volume sliders
    /// match.
    /// </summary>
    private Slider MakeVolumeSlider(string name, Transform parent, float xMin, float yMin, float xMax, float yMax,
        float value, UnityEngine.Events.UnityAction<float> onChanged)
    {
        return UIHelper.MakeVolumeSlider(name, parent, xMin, yMin, xMax, yMax, value, onChanged,
            new Color(0.78f, 0.84f, 0.94f, 0.95f), UITheme.AccentEmerald, Color.white);
    }

    /// <summary>
    /// Builds the shop: a top bar with back button, title and MC/CC balances, a shopkeeper stall
    /// with restock timer on the left, and a 3x3 item grid on the right.
    /// </summary>
    private void BuildShopPanel(Transform parent)
    {
        shopPanel = MakePanel("ShopPanel", parent);
        shopPanel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        StyleHubBackground(shopPanel);

        // Top bar: BACK (left) | title (center) | currency pills (right).
        var backBtn = MakeBrightHubButton("ShopBack", shopPanel.transform, 0.02f, 0.915f, 0.125f, 0.985f,
            "< BACK", InvGold, OnBackClicked);
        // Only the back button is added to shopNavButtons here, and this list is not cleared
        // first.
        var shopBackButton = backBtn.GetComponentInChildren<Button>();
        if (shopBackButton != null) shopNavButtons.Add(shopBackButton);

        var shopTitle = MakeTextClean("ShopTitle", shopPanel.transform, 0.30f, 0.915f, 0.70f, 0.99f,
            "Item Shop", 34, TextAnchor.MiddleCenter, InvInk);
        shopTitle.fontStyle = FontStyle.Bold;

        MakeRoundedPanel("ShopMcPill", shopPanel.transform, new Vector2(0.66f, 0.925f), new Vector2(0.815f, 0.985f),
            new Color(1f, 1f, 1f, 0.78f), 14);
        shopCoresText = MakeTextClean("ShopMc", shopPanel.transform, 0.665f, 0.925f, 0.81f, 0.985f,
            "MC: 0", 18, TextAnchor.MiddleCenter, new Color(0.1f, 0.45f, 0.27f));
        shopCoresText.fontStyle = FontStyle.Bold;
        TutorialAnchors.Register("ShopMcBalance", shopCoresText.rectTransform);

        MakeRoundedPanel("ShopCcPill", shopPanel.transform, new Vector2(0.825f, 0.925f), new Vector2(0.985f, 0.985f),
            new Color(1f, 1f, 1f, 0.78f), 14);
        shopCcText = MakeTextClean("ShopCc", shopPanel.transform, 0.83f, 0.925f, 0.98f, 0.985f,
            "CC: 0", 18, TextAnchor.MiddleCenter, InvViolet);
        shopCcText.fontStyle = FontStyle.Bold;

        // Left column: tall storefront panel wrapping the shopkeeper, who stands inside it.
        MakeRoundedPanel("ShopStall", shopPanel.transform, new Vector2(0.02f, 0.05f), new Vector2(0.285f, 0.87f),
            new Color(0.9f, 0.95f, 1f, 0.42f), 26);
        var keeperColumn = new GameObject("ShopkeeperColumn");
        keeperColumn.transform.SetParent(shopPanel.transform, false);
        var columnRt = keeperColumn.AddComponent<RectTransform>();
        columnRt.anchorMin = new Vector2(0.035f, 0.14f);
        columnRt.anchorMax = new Vector2(0.275f, 0.86f);
        columnRt.offsetMin = Vector2.zero;
        columnRt.offsetMax = Vector2.zero;

        var keeperImageGo = new GameObject("Shopkeeper");
        keeperImageGo.transform.SetParent(keeperColumn.transform, false);
        var imgRt = keeperImageGo.AddComponent<RectTransform>();
        imgRt.anchorMin = Vector2.zero;
        imgRt.anchorMax = Vector2.one;
        imgRt.offsetMin = Vector2.zero;
        imgRt.offsetMax = Vector2.zero;
        var keeperRaw = keeperImageGo.AddComponent<RawImage>();
        // Resources.Load returns null when the texture is missing, and the image then shows as a
        // translucent grey placeholder instead of white.
        keeperRaw.texture = Resources.Load<Texture2D>("Shop/Shopkeeper");
        keeperRaw.color = keeperRaw.texture != null ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.5f);
        keeperRaw.raycastTarget = false;
        // Only the middle third of the texture's width is drawn (u from 0.333 to 0.667), over its
        // full height.
        keeperRaw.uvRect = new Rect(0.333f, 0f, 0.334f, 1f);
        shopkeeperImage = keeperImageGo;
        // An aspect ratio of 0.5 keeps the shopkeeper twice as tall as wide, as large as fits
        // inside the column.
        var fitter = keeperImageGo.AddComponent<AspectRatioFitter>();
        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        fitter.aspectRatio = 0.5f;

        MakeRoundedPanel("ShopRestockPill", shopPanel.transform, new Vector2(0.035f, 0.055f), new Vector2(0.27f, 0.125f),
            new Color(1f, 1f, 1f, 0.8f), 12);
        shopRestockText = MakeTextClean("RestockTimer", shopPanel.transform, 0.04f, 0.055f, 0.265f, 0.125f,
            "Restock: 00:00", 14, TextAnchor.MiddleCenter, InvSubText);
        shopRestockText.fontStyle = FontStyle.Bold;

        // 3x3 grid panel + item cards.
        var bg = MakeRoundedPanel("ItemGrid", shopPanel.transform, new Vector2(0.305f, 0.05f), new Vector2(0.98f, 0.87f),
            InvGlass, 26);

        // Sizes and gaps are fractions of the grid panel. Columns start at x = 0.025, 0.35 and
        // 0.675, and the last column ends at 0.975. The top value steps down by 0.325 per row:
        // 0.675, 0.35, then 0.025.
        float cardW = 0.30f;
        float cardH = 0.30f;
        float gapX = 0.025f;
        float gapY = 0.025f;
        float firstX = 0.025f;
        float firstTop = 0.675f;

        // Card index i maps to column i % 3 and row i / 3; for example, i = 4 is the centre card
        // at x 0.35, top 0.35.
        for (int i = 0; i < 9; i++)
        {
            int col = i % 3;
            int row = i / 3;
            float x = firstX + col * (cardW + gapX);
            float top = firstTop - row * (cardH + gapY);
            BuildShopCard(i, bg.transform, x, top, cardW, cardH);
        }
    }

    /// <summary>
    /// Maps an item type to its card border color. The three healing potions share one green, and
    /// any type not listed gets dark grey.
    /// </summary>
    private Color GetItemBorderColor(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.HealthPotion:
            case ShopItemType.HiPotion:      // same heal band as vitality potions
            case ShopItemType.SuperPotion:   // healing band - bigger heal, same color
                return new Color(0.2f, 0.9f, 0.3f); // Green
            case ShopItemType.StatGem:
                return new Color(0.3f, 0.5f, 1f);   // Blue
            case ShopItemType.ManasMagnet:
                return new Color(1f, 0.9f, 0.2f);   // Yellow
            case ShopItemType.PureWater:
                return new Color(0.2f, 0.9f, 0.9f); // Cyan
            case ShopItemType.Pickaxe:
                return new Color(0.6f, 0.4f, 0.2f); // Brown
            case ShopItemType.Orby:
                return new Color(1f, 0.5f, 1f);    // Pink
            case ShopItemType.Sprout:
                return new Color(0.45f, 0.9f, 0.45f); // Soft green — field item
            default:
                return new Color(0.3f, 0.3f, 0.3f);
        }
    }
}
