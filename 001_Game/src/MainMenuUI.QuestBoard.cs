/*
 * Builds and refreshes the guild quest board inside the main menu: a loud event banner, a
 * sign-up/proving section, a row of quest cards from QuestSystem.QUEST_DEFS, an active-contracts
 * section and a recent-completed list. The Build methods create each piece hidden and keep
 * references in fields of the partial class; RefreshQuestsPanel later decides which pieces are
 * visible from the G license, the tutorial tour and the proving state, and rebuilds the dynamic
 * rows. The async handlers for refreshing, signing up, taking and turning in share the
 * questsServerBusy flag so only one server call runs at a time, reset it in finally, report
 * through toasts, txBar and the loud banner, and then refresh the panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class MainMenuUI : MonoBehaviour
{
    // ===================================================================
    //  GUILD QUEST BOARD
    // ===================================================================

    // --- Build ---

    void BuildLoudQuestEventPanel(Transform parent)
    {
        // Banner band in the upper right of the parent; zeroed offsets make the rect match its
        // anchor box exactly. The background Image is also kept in loudQuestEventBorder.
        loudQuestEventPanel = new GameObject("LoudQuestEvent");
        loudQuestEventPanel.transform.SetParent(parent, false);
        RectTransform leRt = loudQuestEventPanel.AddComponent<RectTransform>();
        leRt.anchorMin = new Vector2(0.63f, 0.78f);
        leRt.anchorMax = new Vector2(0.985f, 0.865f);
        leRt.offsetMin = Vector2.zero; leRt.offsetMax = Vector2.zero;
        Image leBg = loudQuestEventPanel.AddComponent<Image>();
        leBg.color = new Color(0.06f, 0.05f, 0.1f, 0.96f);
        loudQuestEventBorder = leBg;
        Outline leOutline = loudQuestEventPanel.AddComponent<Outline>();
        leOutline.effectColor = QUEST_GREEN;
        leOutline.effectDistance = new Vector2(3, -3);
        // Best-fit lets longer banner messages shrink from 20 down to 9 points instead of
        // overflowing the short band.
        loudQuestEventText = MakeText("LoudText", loudQuestEventPanel.transform, 0.05f, 0f, 0.95f, 1f, "", 20, TextAnchor.MiddleCenter, Color.white);
        loudQuestEventText.fontStyle = FontStyle.Bold;
        loudQuestEventText.resizeTextForBestFit = true;
        loudQuestEventText.resizeTextMinSize = 9;
        loudQuestEventText.resizeTextMaxSize = 20;
        // Starts hidden, like every section built here; visibility is decided later.
        loudQuestEventPanel.SetActive(false);
    }

    void BuildSignUpSection(Transform parent)
    {
        // Sign-up section shares the 0.55–0.82 vertical band with the quest board;
        // RefreshQuestsPanel activates exactly one of the two, so they never overlap on screen.
        signUpSection = new GameObject("SignUpSection");
        signUpSection.transform.SetParent(parent, false);
        RectTransform rt = signUpSection.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.1f, 0.55f);
        rt.anchorMax = new Vector2(0.9f, 0.82f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        Image signUpBg = signUpSection.AddComponent<Image>();
        signUpBg.sprite = UITheme.GetRoundedRect(16);
        signUpBg.type = Image.Type.Sliced;
        signUpBg.color = new Color(1f, 1f, 1f, 0.55f);
        signUpLoreText = MakeText("SignUpLore", signUpSection.transform,
            0.05f, 0.5f, 0.95f, 0.95f, "", 22, TextAnchor.MiddleCenter, QUEST_LORE_COLOR);
        signUpLoreText.fontStyle = FontStyle.Italic;
        GameObject btnGO = MakeButton("SignUpBtn", signUpSection.transform,
            0.3f, 0.1f, 0.7f, 0.4f,
            "SIGN UP AS ADVENTURER",
            new Color(0.45f, 0.3f, 0.6f),
            OnSignUpClicked, 20);
        // The label is looked up among the button's children, including inactive ones, and the
        // first Text wins; if none exists signUpButtonLabel is left unassigned and the refresh
        // code null-checks it before relabelling.
        signUpButton = btnGO.GetComponent<Button>();
        Text[] labels = btnGO.GetComponentsInChildren<Text>(true);
        if (labels != null && labels.Length > 0) signUpButtonLabel = labels[0];
        // The button rect is registered under the tutorial anchor key "ProvingAcceptBtn" so the
        // tutorial can point at it.
        TutorialAnchors.Register("ProvingAcceptBtn", btnGO.GetComponent<RectTransform>());
        signUpSection.SetActive(false);
    }

    void BuildQuestBoardSection(Transform parent)
    {
        // Slightly wider than the sign-up section but in the same vertical band; the header takes
        // the top 12% and the cards sit below it.
        questBoardSection = new GameObject("QuestBoardSection");
        questBoardSection.transform.SetParent(parent, false);
        RectTransform qbRt = questBoardSection.AddComponent<RectTransform>();
        qbRt.anchorMin = new Vector2(0.05f, 0.55f);
        qbRt.anchorMax = new Vector2(0.95f, 0.82f);
        qbRt.offsetMin = Vector2.zero; qbRt.offsetMax = Vector2.zero;
        MakeText("BoardHeader", questBoardSection.transform,
            0f, 0.88f, 1f, 1f, "AVAILABLE QUESTS", 20, TextAnchor.MiddleLeft, QUEST_ACCENT_GOLD);
        // Cards are built now, which needs questBoardSection assigned first, because
        // RebuildQuestBoardCards returns early when it is null.
        RebuildQuestBoardCards();
        questBoardSection.SetActive(false);
    }

    void RebuildQuestBoardCards()
    {
        // Old cards are destroyed and all four lookup collections cleared before the early return,
        // so an empty catalogue or missing section leaves an empty board with no stale entries.
        // Unity's Destroy is deferred, so old cards linger until the end of the frame.
        QuestDef[] defs = QuestSystem.QUEST_DEFS;
        int count = defs.Length;
        for (int i = 0; i < questCardObjects.Count; i++)
        {
            if (questCardObjects[i] != null) Destroy(questCardObjects[i]);
        }
        questCardObjects.Clear();
        questCardButtons.Clear();
        questCardTakeBars.Clear();
        questCardTakeLabels.Clear();
        if (count == 0 || questBoardSection == null) return;

        float gapPct = 0.012f;
        // Equal widths with a gap before, between and after the cards. With 3 defs: width = (1 -
        // 0.012*4)/3 ≈ 0.3173, giving xMin 0.012, 0.3413, 0.6707 and the last xMax 0.988, leaving
        // a 0.012 right margin.
        float cardWidth = (1f - gapPct * (count + 1)) / count;
        for (int i = 0; i < count; i++)
        {
            float xMin = gapPct + i * (cardWidth + gapPct);
            float xMax = xMin + cardWidth;
            BuildQuestCard(questBoardSection.transform, defs[i], xMin, xMax);
        }
    }

    void BuildQuestCard(Transform parent, QuestDef def, float xMin, float xMax)
    {
        // The card fills its x band and the bottom 85% of the section, leaving room for the header
        // above.
        GameObject card = new GameObject("Card_" + def.questId);
        card.transform.SetParent(parent, false);
        RectTransform cardRt = card.AddComponent<RectTransform>();
        cardRt.anchorMin = new Vector2(xMin, 0f);
        cardRt.anchorMax = new Vector2(xMax, 0.85f);
        cardRt.offsetMin = Vector2.zero; cardRt.offsetMax = Vector2.zero;

        Image bg = card.AddComponent<Image>();
        bg.color = QUEST_BG_COLOR;
        Outline cardOutline = card.AddComponent<Outline>();
        cardOutline.effectColor = QUEST_BLUE;
        cardOutline.effectDistance = new Vector2(2, -2);

        // Whole-card tap target.
        string capturedId = def.questId;
        // The whole card is the button, tinted through its background; the listener captures a
        // local copy of the questId. The button is stored in questCardButtons keyed by questId and
        // registered as a tutorial anchor under that quest's card key.
        Button cardBtn = card.AddComponent<Button>();
        cardBtn.targetGraphic = bg;
        cardBtn.onClick.AddListener(delegate { OnQuestCardClicked(capturedId); });
        card.AddComponent<UIButtonSound>();
        questCardButtons[def.questId] = cardBtn;
        TutorialAnchors.Register(TutorialAnchors.QuestCardKey(def.questId), cardRt);

        // --- ART --- (preserveAspect fits the sprite inside the band: no crop, no stretch).
        GameObject artGO = new GameObject("CardArt");
        artGO.transform.SetParent(card.transform, false);
        RectTransform artRt = artGO.AddComponent<RectTransform>();
        artRt.anchorMin = new Vector2(0.06f, 0.66f);
        artRt.anchorMax = new Vector2(0.94f, 0.96f);
        artRt.offsetMin = Vector2.zero; artRt.offsetMax = Vector2.zero;
        Image artImage = artGO.AddComponent<Image>();
        // preserveAspect keeps the sprite's proportions inside the top 30% band, and raycasts are
        // off so the art never becomes the hit graphic.
        artImage.preserveAspect = true;
        artImage.raycastTarget = false;
        Sprite artSprite = LoadContractSprite(def.subjectArtKey);
        if (artSprite != null)
        {
            artImage.sprite = artSprite;
            artImage.color = Color.white;
        }
        else
        {
            // Without a sprite the band becomes a plain block in the quest's displayColor.
            artImage.sprite = null;
            artImage.color = def.displayColor;
        }

        // --- TEXT STACK --- three full-width lines in the fixed strip between TAKE and art.
        Text nameText = MakeText("CardName", card.transform,
            0.05f, 0.5f, 0.95f, 0.64f, def.displayName, 20,
            TextAnchor.MiddleCenter, QUEST_LABEL_COLOR);
        nameText.fontStyle = FontStyle.Bold;
        // Kill quests read, for example, "Slay 5 <family noun>, then extract"; other quests use
        // the sample display name, for example "Collect 5 <sample name>".
        string reqText = def.killBased
            ? string.Format("Slay {0} {1}, then extract", def.requiredCount, QuestSystem.EnemyFamilyNoun(def.enemyFamily))
            : string.Format("Collect {0} {1}", def.requiredCount, InventoryKeys.ToQuestSampleDisplayName(def.sampleType));
        MakeText("CardReq", card.transform,
            0.05f, 0.36f, 0.95f, 0.48f, reqText, 15,
            TextAnchor.MiddleCenter, QUEST_DIM_COLOR);

        // The displayed gross includes the Guild tax on top of the base reward;
        // the player receives the base reward.
        int tax = QuestSystem.Ensure().ComputeGuildTaxCC(def.rewardCC);
        int displayReward = def.rewardCC + tax;
        string rewardText;
        if (def.paysMc)
        {
            rewardText = string.Format("Reward: {0:N0} MC", def.rewardMC);
        }
        else
        {
            rewardText = tax > 0
                ? string.Format("Reward: {0:N0} - {1:N0} Tax = {2:N0} CC", displayReward, tax, def.rewardCC)
                : string.Format("Reward: {0:N0} CC", def.rewardCC);
        }
        MakeText("CardReward", card.transform,
            0.05f, 0.2f, 0.95f, 0.36f, rewardText, 14,
            TextAnchor.MiddleCenter, QUEST_GREEN);

        // The TAKE bar sits at the bottom of the card. Its label shows the accept cost: costMC
        // with thousands separators for MC quests, otherwise costCC as a tax. The bar and label
        // ignore raycasts so taps reach the card button, and both are kept keyed by questId next
        // to the card button.
        GameObject takeGO = new GameObject("TakeBar_" + def.questId);
        takeGO.transform.SetParent(card.transform, false);
        RectTransform takeRt = takeGO.AddComponent<RectTransform>();
        takeRt.anchorMin = new Vector2(0.06f, 0.06f);
        takeRt.anchorMax = new Vector2(0.94f, 0.2f);
        takeRt.offsetMin = Vector2.zero; takeRt.offsetMax = Vector2.zero;
        Image takeBg = takeGO.AddComponent<Image>();
        takeBg.color = QUEST_BAR_TAKE;
        takeBg.raycastTarget = false;
        questCardTakeBars[def.questId] = takeBg;
        Text takeLabel = MakeText("TakeLabel", takeGO.transform,
            0f, 0f, 1f, 1f, def.paysMc ? string.Format("PAY {0:N0} MC", def.costMC) : string.Format("PAY {0} CC TAX", def.costCC), 18,
            TextAnchor.MiddleCenter, Color.white);
        takeLabel.fontStyle = FontStyle.Bold;
        takeLabel.raycastTarget = false;
        questCardTakeLabels[def.questId] = takeLabel;

        // Only the card root is tracked; destroying it also removes its art, texts and TAKE bar
        // children.
        questCardObjects.Add(card);
    }

    void BuildContractsSection(Transform parent)
    {
        // Left-hand band below the board. The container under the header holds the contract rows,
        // and the empty-state text inside it is shown by RefreshQuestsPanel when no contract is
        // active.
        contractsSection = new GameObject("ContractsSection");
        contractsSection.transform.SetParent(parent, false);
        RectTransform rt = contractsSection.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.05f, 0.3f);
        rt.anchorMax = new Vector2(0.66f, 0.5f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        contractsHeaderText = MakeText("ContractsHeader", contractsSection.transform,
            0f, 0.88f, 1f, 1f, "ACTIVE CONTRACTS", 20, TextAnchor.MiddleLeft, QUEST_ACCENT_GOLD);
        contractsContainer = new GameObject("ContractsContainer");
        contractsContainer.transform.SetParent(contractsSection.transform, false);
        RectTransform ctRt = contractsContainer.AddComponent<RectTransform>();
        ctRt.anchorMin = new Vector2(0f, 0f);
        ctRt.anchorMax = new Vector2(1f, 0.86f);
        ctRt.offsetMin = Vector2.zero; ctRt.offsetMax = Vector2.zero;
        contractsEmptyText = MakeText("ContractsEmpty", contractsContainer.transform,
            0f, 0f, 1f, 1f, "No active contracts. Take a quest above.", 18,
            TextAnchor.MiddleCenter, QUEST_DIM_COLOR);
        contractsEmptyText.fontStyle = FontStyle.Italic;

        contractsSection.SetActive(false);
    }

    void BuildRecentCompletedSection(Transform parent)
    {
        // Full-width band at the bottom; same header, container and empty-text layout as the
        // contracts section.
        recentCompletedSection = new GameObject("RecentCompletedSection");
        recentCompletedSection.transform.SetParent(parent, false);
        RectTransform rt = recentCompletedSection.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.05f, 0.04f);
        rt.anchorMax = new Vector2(0.95f, 0.28f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        MakeText("RecentCompletedHeader", recentCompletedSection.transform,
            0f, 0.85f, 1f, 1f, "RECENT COMPLETED", 20, TextAnchor.MiddleLeft, QUEST_ACCENT_GOLD);
        recentCompletedContainer = new GameObject("RecentCompletedContainer");
        recentCompletedContainer.transform.SetParent(recentCompletedSection.transform, false);
        RectTransform crt = recentCompletedContainer.AddComponent<RectTransform>();
        crt.anchorMin = new Vector2(0f, 0f);
        crt.anchorMax = new Vector2(1f, 0.84f);
        crt.offsetMin = Vector2.zero; crt.offsetMax = Vector2.zero;
        recentCompletedEmptyText = MakeText("RecentCompletedEmpty", recentCompletedContainer.transform,
            0f, 0f, 1f, 1f, "No completed contracts yet.", 16,
            TextAnchor.MiddleCenter, QUEST_DIM_COLOR);
        recentCompletedEmptyText.fontStyle = FontStyle.Italic;

        recentCompletedSection.SetActive(false);
    }

    void ClearRecentCompletedRows()
    {
        // The null test skips entries whose objects Unity has already destroyed, and the list is
        // emptied afterwards either way.
        for (int i = 0; i < recentCompletedRows.Count; i++)
        {
            if (recentCompletedRows[i] != null) Destroy(recentCompletedRows[i]);
        }
        recentCompletedRows.Clear();
    }

    void BuildRecentCompletedRows(QuestSystem qs)
    {
        var recent = qs.RecentCompleted;
        // At most RECENT_COMPLETED_VISIBLE rows are drawn. Rows are 0.20 of the container tall and
        // stacked from the top with 0.01 inset on each side: row 0 spans 0.81–0.99, row 1 spans
        // 0.61–0.79.
        int count = Mathf.Min(recent.Count, RECENT_COMPLETED_VISIBLE);
        if (count <= 0) return;
        float rowHeight = 0.20f;
        for (int i = 0; i < count; i++)
        {
            SupabaseClient.RecentCompletedContractRow entry = recent[i];
            float yMin = 1f - (i + 1) * rowHeight + 0.01f;
            float yMax = 1f - i * rowHeight - 0.01f;
            BuildRecentCompletedRow(entry, yMin, yMax);
        }
    }

    void BuildRecentCompletedRow(SupabaseClient.RecentCompletedContractRow row, float yMin, float yMax)
    {
        GameObject go = new GameObject(string.Format("Completed_{0}", row.id));
        go.transform.SetParent(recentCompletedContainer.transform, false);
        RectTransform goRt = go.AddComponent<RectTransform>();
        goRt.anchorMin = new Vector2(0f, yMin);
        goRt.anchorMax = new Vector2(1f, yMax);
        goRt.offsetMin = Vector2.zero; goRt.offsetMax = Vector2.zero;
        // A "refund_only" outcome is drawn in amber, and any other outcome in green.
        bool refundOnly = row.payout_outcome == "refund_only";
        Image bg = go.AddComponent<Image>();
        bg.color = refundOnly ? new Color(1f, 0.95f, 0.82f, 0.7f) : new Color(0.85f, 0.97f, 0.88f, 0.7f);
        Outline completedOutline = go.AddComponent<Outline>();
        completedOutline.effectColor = refundOnly ? new Color(1f, 0.65f, 0.3f) : QUEST_GREEN;
        completedOutline.effectDistance = new Vector2(1.5f, -1.5f);
        // Resolve the display name from the local catalogue by contract_key.
        QuestDef? def = QuestSystem.GetQuestDef(row.contract_key);
        // Rows whose contract_key is not in the local catalogue show the raw key instead of a
        // display name.
        string displayName = def.HasValue ? def.Value.displayName : row.contract_key;
        Text name = MakeText("Name", go.transform,
            0.02f, 0f, 0.5f, 1f, displayName, 16, TextAnchor.MiddleLeft, QUEST_LABEL_COLOR);
        name.fontStyle = FontStyle.Bold;
        string reward;
        if (refundOnly)
        {
            // Server amounts are in dust, 1,000,000 per CC; for example, payout_dust 2,500,000
            // with reserved_tax_dust 250,000 shows "+2.50 CC  (Tax 0.25)". Refund rows show the
            // returned accept fee instead.
            double refundCc = row.accept_fee_paid_dust / 1_000_000.0;
            reward = string.Format("DAILY CAP - REFUNDED {0:F2} CC", refundCc);
        }
        else
        {
            double paidCc = row.payout_dust / 1_000_000.0;
            double taxCc = row.reserved_tax_dust / 1_000_000.0;
            reward = string.Format("+{0:F2} CC  (Tax {1:F2})", paidCc, taxCc);
        }
        MakeText("Outcome", go.transform,
            0.5f, 0f, 0.98f, 1f, reward, 15, TextAnchor.MiddleLeft,
            refundOnly ? new Color(0.7f, 0.5f, 0.1f) : QUEST_GREEN);
        recentCompletedRows.Add(go);
    }

    // --- Refresh ---

    /// <summary>
    /// Pulls the live contract picture from the server. Safe to call without a wallet;
    /// it shows a sign-in prompt instead.
    /// </summary>
    public async void RefreshQuestsFromServerAsync()
    {
        // A call made while another server call is running is dropped without feedback.
        if (questsServerBusy)
        {
            return;
        }
        // Without an authenticated wallet the panel is still redrawn from local state after the
        // prompt.
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            ShowQuestsToast("Sign in with your wallet to view contracts.");
            RefreshQuestsPanel();
            return;
        }

        // The busy flag is cleared in finally, so a throwing server call cannot leave the quest
        // handlers locked out.
        questsServerBusy = true;
        ShowQuestsToast("Loading contracts...");
        bool ok;
        try
        {
            ok = await QuestSystem.Ensure().RefreshFromServerAsync(TutorialManager.IsTourActive, false);
        }
        finally
        {
            questsServerBusy = false;
        }

        if (ok)
        {
            // The loading toast is cleared only if it is still showing, so a message set by
            // something else in the meantime survives.
            if (questsToastText != null && questsToastText.text == "Loading contracts...")
            {
                questsToastText.text = "";
            }
        }
        else
        {
            ShowQuestsToast("Couldn't reach the Guild server.");
        }

        // Cards are rebuilt after every attempt, success or failure, so the board reflects
        // whatever catalogue QuestSystem now holds.
        RebuildQuestBoardCards();
        RefreshQuestsPanel();
    }

    async void OnSignUpClicked()
    {
        // Two-step button: the first press accepts the proving quest locally, and a later press
        // after the quest is complete signs up on the server.
        if (questsServerBusy) return;

        QuestSystem qs = QuestSystem.Ensure();

        // Phase 1: NotAccepted → accept the proving quest.
        if (qs.ProvingNotAccepted)
        {
            // Accepting the proving quest involves no await here, so the busy flag is not set for
            // this step.
            qs.AcceptProvingQuest();
            ShowQuestsToast("Proving Quest accepted. Four trials, one run.");
            RefreshQuestsPanel();
            return;
        }

        // Phase 2: Complete → submit the G-rank sign-up.
        if (!qs.IsSignUpEligible)
        {
            // The refusal names the G license if the player already has it, otherwise the
            // unfinished proving quest.
            string reason = qs.HasGLicense
                ? "You already have your G License."
                : "Complete the proving quest first.";
            ShowQuestsToast(reason);
            return;
        }

        questsServerBusy = true;
        ShowQuestsToast("Signing you up at the Guild...");
        if (txBar != null) txBar.Begin();
        long sig;
        try
        {
            sig = await qs.SignUpAsync();
        }
        finally
        {
            questsServerBusy = false;
        }

        // A non-negative result counts as success and is passed to txBar.Complete; any negative
        // value is treated as failure.
        bool ok = sig >= 0;
        if (ok)
        {
            if (txBar != null) txBar.Complete("G License claimed", null, sig);
        }
        else
        {
            if (txBar != null) txBar.Fail("Sign-up failed. Try again.");
        }
        ShowQuestsToast(ok
            ? "Welcome, Adventurer. You may now accept G-rank contracts."
            : "Sign-up failed. Try again.");
        RefreshQuestsPanel();
    }

    void OnQuestCardClicked(string questId)
    {
        // Only local checks run here: a contract already active, or the concurrent cap reached.
        // Either case blocks the detail modal with a toast. Example: with MAX_CONCURRENT 3 and 3
        // active, the toast reads "Max contracts (3/3)".
        QuestSystem qs = QuestSystem.Ensure();
        if (qs.HasActiveContract(questId))
        {
            ShowQuestsToast("Already active. See ACTIVE CONTRACTS below.");
            return;
        }
        if (qs.ActiveCount >= QuestSystem.MAX_CONCURRENT)
        {
            ShowQuestsToast(string.Format("Max contracts ({0}/{1}). Turn one in or abandon.",
                QuestSystem.MAX_CONCURRENT, QuestSystem.MAX_CONCURRENT));
            return;
        }
        OpenQuestDetailModal(questId);
    }

    async System.Threading.Tasks.Task RunTakeFlowAsync(string questId)
    {
        if (questsServerBusy) return;
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            ShowQuestsToast("Sign in with your wallet to take a contract.");
            return;
        }

        QuestDef? defBefore = QuestSystem.GetQuestDef(questId);
        // A quest counts as a free accept when it has no CC cost or pays in MC. An id missing from
        // the catalogue is treated as paid, so it goes through the txBar flow.
        bool freeAccept = defBefore.HasValue &&
            (defBefore.Value.costCC <= 0 || defBefore.Value.paysMc);

        questsServerBusy = true;
        ShowQuestsToast("Posting contract...");

        // Free accepts report only through toasts; paid accepts also drive the transaction bar.
        if (!freeAccept)
        {
            if (txBar != null) txBar.Begin();
        }

        QuestSystem.TakeOutcome outcome;
        try
        {
            outcome = await QuestSystem.Ensure().AcceptContractAsync(questId);
        }
        finally
        {
            questsServerBusy = false;
        }

        // A contract the server reports as already completed counts as a tutorial clearance, not
        // an error, and ends the flow early.
        if (!outcome.ok && outcome.alreadyCompleted)
        {
            TutorialManager.NoteTutorialQuestAlreadyCleared();
            if (SFXManager.Instance != null) SFXManager.Instance.Play(SFXType.QuestAccept, 0.7f);
            ShowQuestsToast("Already cleared - Completed. On we go.");
            RefreshQuestsPanel();
            return;
        }

        if (outcome.ok)
        {
            // Fresh acceptance only: a tutorial contract that is already on record never
            // counts as proof the player read the guild lesson.
            if (freeAccept && defBefore.HasValue && defBefore.Value.isTutorial)
            {
                TutorialManager.NoteTutorialQuestFreshlyAccepted();
            }
            if (SFXManager.Instance != null) SFXManager.Instance.Play(SFXType.QuestAccept, 0.7f);
            string okMsg = defBefore.HasValue ? ("Contract accepted: " + defBefore.Value.displayName) : "Contract accepted";
            if (defBefore.HasValue && defBefore.Value.paysMc && defBefore.Value.costMC > 0)
            {
                okMsg += string.Format("  ({0:N0} MC fee held)", defBefore.Value.costMC);
            }
            if (freeAccept)
            {
                ShowQuestsToast(okMsg);
            }
            else if (txBar != null)
            {
                txBar.Complete(okMsg, null, null);
            }
        }
        else
        {
            // Failure is reported once here through the toast or txBar, and the toast is set to
            // the reason again below, so it always ends on the server's reason.
            if (freeAccept) ShowQuestsToast(outcome.reason);
            else if (txBar != null) txBar.Fail(outcome.reason);
        }

        if (outcome.ok && defBefore.HasValue)
        {
            // After a paid accept the banner shows the CC cost as a negative amount and the toast
            // is cleared, because txBar already carries the message.
            if (!freeAccept)
            {
                ShowLoudQuestEvent(-defBefore.Value.costCC, defBefore.Value.displayName,
                    false, true, 0);
                if (questsToastText != null) questsToastText.text = "";
            }

            // An auto-completed acceptance replaces any cleared toast with the ready-to-turn-in
            // notice.
            if (outcome.autoCompleted)
            {
                ShowQuestsToast("Items already in your inventory. Quest ready to turn in!");
            }
        }
        else if (!outcome.ok)
        {
            ShowQuestsToast(outcome.reason);
        }

        RefreshQuestsPanel();
    }

    async void OnTurnInClicked(string questId)
    {
        // Turn-in always uses the transaction bar, unlike the free-accept path.
        if (questsServerBusy) return;
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            ShowQuestsToast("Sign in with your wallet to claim payment.");
            return;
        }

        QuestDef? defBefore = QuestSystem.GetQuestDef(questId);

        questsServerBusy = true;
        ShowQuestsToast("Claiming reward...");

        if (txBar != null) txBar.Begin();
        QuestSystem.TurnInOutcome outcome;
        try
        {
            outcome = await QuestSystem.Ensure().TurnInContractAsync(questId);
        }
        finally
        {
            questsServerBusy = false;
        }
        if (outcome.ok) {
            if (SFXManager.Instance != null) SFXManager.Instance.Play(SFXType.QuestTurnIn, 0.8f);
            // The unit label follows rewardIsMc; a zero or negative credited amount shows a plain
            // "Reward claimed". ccDeltaDust is handed to txBar.Complete alongside the label.
            string cc = outcome.rewardIsMc ? "MC" : "CC";
            string label = outcome.rewardCredited > 0
                ? string.Format("Reward claimed: {0:N0} {1}", outcome.rewardCredited, cc)
                : "Reward claimed";
            if (txBar != null) txBar.Complete(label, null, outcome.ccDeltaDust);
        } else {
            if (txBar != null) txBar.Fail(outcome.reason);
        }

        if (outcome.ok && defBefore.HasValue)
        {
            // Only CC rewards trigger the banner, with tax computed on the credited amount; MC
            // rewards skip it.
            if (!outcome.rewardIsMc)
            {
                int tax = QuestSystem.Ensure().ComputeGuildTaxCC(outcome.rewardCredited);
                ShowLoudQuestEvent(outcome.rewardCredited, defBefore.Value.displayName,
                    true, false, tax);
            }
            if (questsToastText != null) questsToastText.text = "";
        }
        else if (!outcome.ok)
        {
            ShowQuestsToast(outcome.reason);
        }

        // An MC reward refreshes the hub and the shop at once; a turn-in with no credited
        // reward re-fetches progression from the server.
        if (outcome.ok && outcome.rewardIsMc && outcome.rewardCredited > 0)
        {
            RefreshHub();
            RefreshShopDisplay();
        }
        else if (outcome.ok && outcome.rewardCredited <= 0)
        {
            await RefreshMcAfterTurnInAsync();
        }

        RefreshQuestsPanel();
    }

    async System.Threading.Tasks.Task RefreshMcAfterTurnInAsync()
    {
        // Without an authenticated wallet this does nothing. A null progression result leaves
        // local MetaProgression and the displays untouched.
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            return;
        }
        SupabaseClient.ProgressionResult p = await SupabaseClient.GetProgressionAsync();
        if (p != null && MetaProgression.Instance != null)
        {
            MetaProgression.Instance.OverrideFromServer(p);
            RefreshHub();
            RefreshShopDisplay();
        }
    }

    void RefreshQuestsPanel()
    {
        // Nothing is drawn until the guild panel exists; every section reference below is also
        // null-checked on its own.
        if (guildQuestsPanel == null) return;
        QuestSystem qs = QuestSystem.Ensure();

        LicenseRank rank = qs.CurrentRank;
        bool hasG = qs.HasGLicense;

        // During the guild tutorial the board shows regardless of proving state,
        // until the player asks to sign up.
        bool tourActive = TutorialManager.IsTourActive;
        bool tutorialPastDungeon = tutorialWantsSignUp;
        // showBoard and needsSignUp are exact opposites, so exactly one of the board and sign-up
        // sections is active. Example: no G license, tour active and tutorialWantsSignUp false
        // gives the board; once tutorialWantsSignUp is true, the sign-up section shows.
        bool showBoard = hasG || (tourActive && !tutorialPastDungeon);
        bool needsSignUp = !hasG && !(tourActive && !tutorialPastDungeon);

        if (questsHeaderText != null)
        {
            questsHeaderText.text = hasG
                ? string.Format("Adventurer Rank: {0}", rank)
                : "Adventurer Rank: -";
        }

        RefreshAllCcDisplays();

        if (signUpSection != null)
        {
            signUpSection.SetActive(needsSignUp);
            if (needsSignUp)
            {
                QuestSystem.ProvingProgress prog = qs.CurrentRunProgress;
                // The boss count is clamped only for the "(n/m)" text: 5 kills against 3 required
                // shows 3/3. The check mark tests the raw count.
                int boss = Mathf.Min(prog.bossKills, QuestSystem.PROVING_BOSS_KILLS_REQUIRED);
                const string unchecked_ = "[X]";
                // The button is enabled to accept or to sign up, and disabled while the proving
                // quest is in progress. Any other state leaves the lore text and button as they
                // were.
                switch (qs.ProvingState)
                {
                    case QuestSystem.ProvingQuestState.NotAccepted:
                        if (signUpLoreText != null)
                        {
                            signUpLoreText.text =
                                "You can join the Guild when you prove you have what it takes.\n\n"
                                + "Accept the proving quest to begin. You will need to complete\n"
                                + "all four trials in a single run to earn your G License.";
                        }
                        if (signUpButton != null) signUpButton.interactable = true;
                        if (signUpButtonLabel != null) signUpButtonLabel.text = "ACCEPT PROVING QUEST";
                        break;

                    case QuestSystem.ProvingQuestState.Active:
                        string treeLine = (prog.treeHealed ? "[v]" : unchecked_)
                            + string.Format("  Heal the Tree to {0:0} HP", QuestSystem.PROVING_TREE_HP_REQUIRED);
                        string bossLine = (prog.bossKills >= QuestSystem.PROVING_BOSS_KILLS_REQUIRED ? "[v]" : unchecked_)
                            + string.Format("  Defeat {0} Bosses  ({1}/{2})",
                                QuestSystem.PROVING_BOSS_KILLS_REQUIRED,
                                boss,
                                QuestSystem.PROVING_BOSS_KILLS_REQUIRED);
                        string levelLine = (prog.levelReached ? "[v]" : unchecked_)
                            + string.Format("  Reach Level {0}", QuestSystem.PROVING_LEVEL_REQUIRED);
                        string upgradeLine = (prog.cardUpgrades >= QuestSystem.PROVING_CARD_UPGRADES_REQUIRED ? "[v]" : unchecked_)
                            + "  Upgrade a Card";
                        if (signUpLoreText != null)
                        {
                            signUpLoreText.text =
                                "PROVING QUEST - all four in ONE RUN:\n\n"
                                + treeLine + "\n"
                                + bossLine + "\n"
                                + levelLine + "\n"
                                + upgradeLine
                                + "\n\nProgress resets each run until completed.";
                        }
                        if (signUpButton != null) signUpButton.interactable = false;
                        if (signUpButtonLabel != null) signUpButtonLabel.text = "QUEST IN PROGRESS";
                        break;

                    case QuestSystem.ProvingQuestState.Complete:
                        if (signUpLoreText != null)
                        {
                            signUpLoreText.text =
                                "Proving Quest cleared. The Guildmaster is ready to sign your G writ.\n\n"
                                + "Step forward to claim the Adventurer's mantle.";
                        }
                        if (signUpButton != null) signUpButton.interactable = true;
                        if (signUpButtonLabel != null) signUpButtonLabel.text = "SIGN UP AS ADVENTURER";
                        break;
                }
            }
        }

        if (questBoardSection != null)
            questBoardSection.SetActive(showBoard);

        // Card state is refreshed only when the board is visible.
        if (showBoard) RefreshQuestCards(qs);

        // Active contracts section.
        int active = qs.ActiveCount;
        if (contractsHeaderText != null)
            contractsHeaderText.text = string.Format("ACTIVE CONTRACTS   {0}/{1}",
                active, QuestSystem.MAX_CONCURRENT);
        if (contractsSection != null)
            contractsSection.SetActive(showBoard);
        if (contractsEmptyText != null)
            contractsEmptyText.gameObject.SetActive(active <= 0);
        // Contract rows are torn down on every refresh and rebuilt only when contracts are active;
        // the empty text covers the zero case.
        ClearContractRows();
        if (active > 0) BuildContractRows(qs);

        if (recentCompletedSection != null)
        {
            // The section is shown only with a G license, but its rows are rebuilt whenever the
            // section exists. A null RecentCompleted list counts as empty.
            recentCompletedSection.SetActive(hasG);
            ClearRecentCompletedRows();
            int completedCount = qs.RecentCompleted != null ? qs.RecentCompleted.Count : 0;
            if (recentCompletedEmptyText != null)
                recentCompletedEmptyText.gameObject.SetActive(completedCount == 0);
            if (completedCount > 0) BuildRecentCompletedRows(qs);
        }
    }
}
