/*
 * Builds and drives the guild hub's screens: accent-capped hub tiles, the bounty history list, and
 * the guild bank that converts Monster Cores (MC) into CC through a server call. Each Build*
 * method creates its panel's widgets, saves them in class fields, fills a button list whose
 * indices SelectButton uses, and leaves the panel hidden. Tile and back handlers swap which panel
 * is active, then call the Refresh* methods, which read MetaProgression and server data and write
 * them into the saved widgets. The bank keeps its state in bankSelectedMcAmount and
 * bankConvertInProgress. RefreshBankPanel recomputes the labels and the CONVERT button's enabled
 * state from these two fields every time they change.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections.Generic;

    public partial class MainMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Glassy guild hub tile: soft rounded card with an accent-colored cap on top.
        /// `accent` sets this tile's cap and outline color.
        /// </summary>
        private Button BuildGuildTile(Transform parent, float xMin, float yMin, float xMax, float yMax,
            string label, string sublabel, Color accent, System.Action onClick)
        {
            // The card is the button's target graphic and click surface. Its outline uses the
            // accent color at 60% alpha, offset two pixels down and right.
            Image card = MakeRoundedPanel("Tile_" + label, parent,
                new Vector2(xMin, yMin), new Vector2(xMax, yMax), InvGlass, HubBtnCorner);
            var glow = card.gameObject.AddComponent<Outline>();
            glow.effectColor = new Color(accent.r, accent.g, accent.b, 0.6f);
            glow.effectDistance = new Vector2(2, -2);
            // The cap spans 8%–92% of the card's width and 80%–93% of its height. Raycasts are off
            // so clicks on the cap reach the card's Button underneath.
            Image cap = MakeRoundedPanel("TileCap_" + label, card.transform,
                new Vector2(0.08f, 0.8f), new Vector2(0.92f, 0.93f), accent, 12);
            cap.raycastTarget = false;

            Button btn = card.gameObject.AddComponent<Button>();
            btn.targetGraphic = card;
            card.gameObject.AddComponent<UIButtonSound>();
            var colors = btn.colors;
            colors.highlightedColor = new Color(1.06f, 1.06f, 1.06f);
            colors.pressedColor = new Color(0.9f, 0.9f, 0.9f);
            // Selected uses the hover tint, so a tile focused by keyboard or gamepad looks the
            // same as a hovered one.
            colors.selectedColor = colors.highlightedColor;
            btn.colors = colors;

            // The null-conditional call means a tile built with no callback still clicks without
            // throwing.
            btn.onClick.AddListener(() => { onClick?.Invoke(); });

            var labelText = MakeTextClean("TileLabel", card.transform, 0.05f, 0.55f, 0.95f, 0.78f, label, 34, TextAnchor.MiddleCenter, InvInk);
            labelText.fontStyle = FontStyle.Bold;
            MakeTextClean("TileSub", card.transform, 0.08f, 0.10f, 0.92f, 0.52f, sublabel, 16, TextAnchor.UpperCenter, InvSubText);
            return btn;
        }

        private void BuildGuildHistoryPanel(Transform parent)
        {
            // The panel's own Image is made fully transparent so only the hub background drawn by
            // StyleHubBackground shows.
            guildHistoryPanel = MakePanel("GuildHistoryPanel", parent);
            var hImg = guildHistoryPanel.GetComponent<Image>();
            if (hImg != null) hImg.color = new Color(0, 0, 0, 0f);
            StyleHubBackground(guildHistoryPanel);

            var title = MakeTextClean("HistTitle", guildHistoryPanel.transform, 0.10f, 0.86f, 0.90f, 0.96f, "BOUNTY HISTORY", 40, TextAnchor.MiddleCenter, new Color(0.42f, 0.27f, 0.62f));
            title.fontStyle = FontStyle.Bold;
            MakeTextClean("HistSubtitle", guildHistoryPanel.transform, 0.10f, 0.79f, 0.90f, 0.85f, "Recent runs & CCORE conversions (scroll for more)", 16, TextAnchor.MiddleCenter, InvSubText);

            // CC Balance display
            guildHistoryCCText = MakeTextClean("HistCC", guildHistoryPanel.transform, 0.60f, 0.86f, 0.92f, 0.91f, "CC Balance: 0", 18, TextAnchor.MiddleRight, new Color(0.1f, 0.45f, 0.4f));

            MakeTextClean("HistHeaderRow", guildHistoryPanel.transform, 0.10f, 0.74f, 0.90f, 0.78f, "WAVE / TYPE          AMOUNT                       STATUS", 14, TextAnchor.MiddleLeft, InvMuted);

            // The viewport covers 6%–94% of the width and 21%–74% of the height. RectMask2D clips
            // rows that scroll outside it.
            GameObject historyVp = new GameObject("GuildHistoryViewport");
            historyVp.transform.SetParent(guildHistoryPanel.transform, false);
            var historyVpRt = historyVp.AddComponent<RectTransform>();
            historyVpRt.anchorMin = new Vector2(0.06f, 0.21f);
            historyVpRt.anchorMax = new Vector2(0.94f, 0.74f);
            historyVpRt.offsetMin = Vector2.zero;
            historyVpRt.offsetMax = Vector2.zero;
            historyVp.AddComponent<RectMask2D>();

            // Content is anchored and pivoted at the top with zero height.
            // RefreshGuildPayoutsAsync later sets its height to rows × 60 px so the ScrollRect
            // knows how far it can scroll.
            guildPayoutsContainer = new GameObject("GuildPayoutsContent");
            guildPayoutsContainer.transform.SetParent(historyVp.transform, false);
            var guildPayoutsRt = guildPayoutsContainer.AddComponent<RectTransform>();
            guildPayoutsRt.anchorMin = new Vector2(0f, 1f);
            guildPayoutsRt.anchorMax = new Vector2(1f, 1f);
            guildPayoutsRt.pivot = new Vector2(0.5f, 1f);
            guildPayoutsRt.anchoredPosition = new Vector2(0f, 0f);
            guildPayoutsRt.sizeDelta = new Vector2(0f, 0f);

            var guildScroll = guildHistoryPanel.AddComponent<ScrollRect>();
            guildScroll.viewport = historyVpRt;
            guildScroll.content = guildPayoutsRt;
            guildScroll.horizontal = false;
            guildScroll.vertical = true;
            // Clamped movement stops scrolling at the content edges with no elastic overshoot.
            guildScroll.movementType = ScrollRect.MovementType.Clamped;
            guildScroll.scrollSensitivity = 24f;

            // The empty/status message is a child of the viewport, not the content. It fills the
            // visible area whatever the content height is, and ClearGuildPayoutRows never destroys
            // it.
            guildEmptyText = MakeTextClean("GuildEmpty", historyVp.transform, 0f, 0f, 1f, 1f, "No bounties collected yet. Survive and extract.", 18, TextAnchor.MiddleCenter, InvMuted);
            guildEmptyText.fontStyle = FontStyle.Italic;

            // BACK button
            var backBtn = MakeBrightHubButton("HistBack", guildHistoryPanel.transform, 0.02f, 0.915f, 0.12f, 0.985f, "< BACK", InvGold, OnGuildHistoryBackClicked, 20);
            // The list holds only the back button, so index 0 is the only valid choice for
            // SelectButton on this panel.
            guildHistoryButtons.Clear();
            guildHistoryButtons.Add(backBtn.GetComponentInChildren<Button>());

            guildHistoryPanel.SetActive(false);
        }

        private void BuildGuildBankPanel(Transform parent)
        {
            guildBankPanel = MakePanel("GuildBankPanel", parent);
            var bImg = guildBankPanel.GetComponent<Image>();
            if (bImg != null) bImg.color = new Color(0, 0, 0, 0f);
            StyleHubBackground(guildBankPanel);

            var title = MakeTextClean("BankTitle", guildBankPanel.transform, 0.10f, 0.86f, 0.90f, 0.96f, "GUILD BANK", 40, TextAnchor.MiddleCenter, new Color(0.1f, 0.45f, 0.4f));
            title.fontStyle = FontStyle.Bold;
            MakeTextClean("BankSubtitle", guildBankPanel.transform, 0.10f, 0.79f, 0.90f, 0.85f, "Convert Monster Cores into CCORE · 20% guild tax · 1 CC = 1,250 MC net", 16, TextAnchor.MiddleCenter, InvSubText);

            // CC Balance display
            guildBankCCText = MakeTextClean("BankCC", guildBankPanel.transform, 0.60f, 0.86f, 0.92f, 0.91f, "CC Balance: 0", 18, TextAnchor.MiddleRight, new Color(0.1f, 0.45f, 0.4f));

            // Balance display
            bankBalanceText = MakeTextClean("BankBalance", guildBankPanel.transform, 0.08f, 0.68f, 0.92f, 0.76f, "Balance: 0 MC", 28, TextAnchor.MiddleCenter, new Color(0.55f, 0.40f, 0.05f));
            bankBalanceText.fontStyle = FontStyle.Bold;

            bankPendingText = MakeTextClean("BankPending", guildBankPanel.transform, 0.08f, 0.63f, 0.92f, 0.68f, "Guild Vault: 0 MC queued", 16, TextAnchor.MiddleCenter, new Color(0.45f, 0.30f, 0.70f));
            bankDailyCapText = MakeTextClean("BankDailyCap", guildBankPanel.transform, 0.08f, 0.58f, 0.92f, 0.63f, "Daily Cap: 0 / 250,000 MC", 14, TextAnchor.MiddleCenter, InvSubText);
            bankCcDailyCapText = MakeTextClean("BankCcDailyCap", guildBankPanel.transform, 0.08f, 0.535f, 0.92f, 0.575f, "Today's CC: 0 / 250 CC", 14, TextAnchor.MiddleCenter, new Color(0.1f, 0.45f, 0.4f));

            MakeTextClean("BankAmountLabel", guildBankPanel.transform, 0.08f, 0.46f, 0.92f, 0.52f, "Convert Amount", 18, TextAnchor.MiddleCenter, InvInk);

            // Minus and plus move the selection by one BANK_BATCH_MC batch. AdjustBankAmount
            // clamps the result between zero and the largest whole-batch amount the balance
            // covers.
            MakeBrightHubButton("BankMinusBtn", guildBankPanel.transform, 0.22f, 0.38f, 0.32f, 0.46f, "-", new Color(0.62f, 0.68f, 0.82f), () => { AdjustBankAmount(-BANK_BATCH_MC); }, 24);

            bankAmountText = MakeTextClean("BankAmount", guildBankPanel.transform, 0.32f, 0.38f, 0.68f, 0.46f, "0 MC", 32, TextAnchor.MiddleCenter, InvInk);
            bankAmountText.fontStyle = FontStyle.Bold;

            MakeBrightHubButton("BankPlusBtn", guildBankPanel.transform, 0.68f, 0.38f, 0.78f, 0.46f, "+", InvGreen, () => { AdjustBankAmount(BANK_BATCH_MC); }, 24);
            MakeBrightHubButton("BankMaxBtn", guildBankPanel.transform, 0.78f, 0.38f, 0.88f, 0.46f, "MAX", new Color(0.36f, 0.7f, 1f), () => { SetBankAmountMax(); }, 16);

            bankPreviewText = MakeTextClean("BankPreview", guildBankPanel.transform, 0.08f, 0.30f, 0.92f, 0.37f, "You receive 0 CC  ·  Guild takes 0 MC", 16, TextAnchor.MiddleCenter, new Color(0.1f, 0.45f, 0.4f));

            // CONVERT button is registered as a tutorial anchor
            var btnGo = MakeBrightHubButton("BankConvertBtn", guildBankPanel.transform, 0.30f, 0.17f, 0.70f, 0.28f, "CONVERT", new Color(0.2f, 0.72f, 0.56f), OnBankConvertClicked, 22);
            bankConvertButton = btnGo.GetComponentInChildren<Button>();
            bankConvertButtonLabel = btnGo.GetComponentInChildren<Text>();
            TutorialAnchors.Register("BankConvert", btnGo.GetComponent<RectTransform>());

            bankStatusText = MakeTextClean("BankStatus", guildBankPanel.transform, 0.08f, 0.12f, 0.92f, 0.17f, "", 14, TextAnchor.MiddleCenter, new Color(0.2f, 0.45f, 0.65f));
            bankStatusText.fontStyle = FontStyle.Italic;

            // BACK button
            var backBtn = MakeBrightHubButton("BankBack", guildBankPanel.transform, 0.02f, 0.915f, 0.12f, 0.985f, "< BACK", InvGold, OnGuildBankBackClicked, 20);
            // Order matters: back is index 0 and convert is index 1. OnGuildBankTileClicked
            // focuses index 1.
            guildBankButtons.Clear();
            guildBankButtons.Add(backBtn.GetComponentInChildren<Button>());
            guildBankButtons.Add(bankConvertButton);

            guildBankPanel.SetActive(false);
        }

        /// <summary>
        /// Cached quests are drawn at once, then the server refresh starts without being awaited.
        /// </summary>
        private void OnGuildQuestsTileClicked()
        {
            guildPanel.SetActive(false);
            guildQuestsPanel.SetActive(true);
            RefreshQuestsPanel();
            RefreshQuestsFromServerAsync();
            SelectButton(guildQuestsButtons, 0);
        }

        private void OnGuildQuestsBackClicked()
        {
            NavBack();
        }

        /// <summary>
        /// The list and the balances refresh each time the panel opens. The payout fetch runs
        /// asynchronously and reports progress through the empty-message text.
        /// </summary>
        private void OnGuildHistoryTileClicked()
        {
            guildPanel.SetActive(false);
            guildHistoryPanel.SetActive(true);
            SelectButton(guildHistoryButtons, 0);
            RefreshGuildPayoutsAsync();
            RefreshGuildBalances();
            KickServerRefreshIfAuthed();
        }

        private void OnGuildHistoryBackClicked()
        {
            NavBack();
        }

        /// <summary>
        /// Each visit clears any leftover in-progress flag and preselects the largest amount the
        /// balance allows. SetBankAmountMax already refreshes the panel, and RefreshBankPanel runs
        /// again after it.
        /// </summary>
        private void OnGuildBankTileClicked()
        {
            guildPanel.SetActive(false);
            guildBankPanel.SetActive(true);
            bankConvertInProgress = false;
            bankSelectedMcAmount = 0;
            SetBankAmountMax();
            RefreshBankPanel();
            RefreshGuildBalances();
            SelectButton(guildBankButtons, 1);
            KickServerRefreshIfAuthed();
        }

        private void OnGuildBankBackClicked()
        {
            NavBack();
        }

        /// <summary>
        /// Returns 0 when MetaProgression has no instance, so every bank calculation then treats
        /// the player as having no MC.
        /// </summary>
        private long GetMcBalance()
        {
            return MetaProgression.Instance != null ? MetaProgression.Instance.permanentCores : 0;
        }

        /// <summary>
        /// Integer division drops any partial batch. A balance smaller than one batch gives 0
        /// batches.
        /// </summary>
        private long MaxBankBatches()
        {
            return GetMcBalance() / BANK_BATCH_MC;
        }

        private void SetBankAmountMax()
        {
            bankSelectedMcAmount = MaxBankBatches() * BANK_BATCH_MC;
            RefreshBankPanel();
        }

        /// <summary>
        /// Both the requested amount and the maximum are first clamped into 0..int.MaxValue, then
        /// the amount is clamped between them. Pressing minus at 0 stays at 0, and pressing plus at
        /// the maximum stays at the maximum.
        /// </summary>
        private void AdjustBankAmount(long delta)
        {
            long next = bankSelectedMcAmount + delta;
            long maxSel = MaxBankBatches() * BANK_BATCH_MC;
            bankSelectedMcAmount = Mathf.Clamp((int)System.Math.Clamp(next, 0L, int.MaxValue),
                0, (int)System.Math.Clamp(maxSel, 0L, int.MaxValue));
            RefreshBankPanel();
        }

        /// <summary>
        /// Rebuilds every bank label from MetaProgression and the current selection, then decides
        /// whether CONVERT is clickable. It runs after each change to the selection or the
        /// in-progress flag.
        /// </summary>
        private void RefreshBankPanel()
        {
            var mp = MetaProgression.Instance;
            long balance = GetMcBalance();
            long pending = mp != null ? mp.mcPendingBalance : 0L;
            long credited = mp != null ? mp.mcCreditedToday : 0L;
            long defaultDailyCap = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.mcDailyCapFallback : 250000L;
            // A daily cap of 0 or less from MetaProgression counts as unset. The value then comes
            // from GameBalanceConfig, or 250,000 when that has no instance.
            long dailyCap = (mp != null && mp.mcDailyCap > 0) ? mp.mcDailyCap : defaultDailyCap;

            if (bankBalanceText != null)
                bankBalanceText.text = $"Balance: {balance:N0} MC";

            if (bankPendingText != null)
                bankPendingText.text = pending > 0
                    ? $"Guild Vault: {pending:N0} MC queued (releases daily)"
                    : "Guild Vault: empty";

            if (bankDailyCapText != null)
                bankDailyCapText.text = $"Daily Cap: {credited:N0} / {dailyCap:N0} MC";

            // The CC line is updated only when MetaProgression exists. Otherwise it keeps its
            // previous text.
            if (bankCcDailyCapText != null && mp != null)
            {
                // CC amounts are stored as integer dust, 1,000,000 dust per CC. For example
                // 12,500,000 dust shows as 12.50.
                double ccCreditedToday = mp.ccCreditedTodayDust / 1_000_000.0;
                double ccDailyCap = mp.ccDailyCapDust / 1_000_000.0;
                bankCcDailyCapText.text = $"Today's CC: {ccCreditedToday:F2} / {ccDailyCap:F0} CC";
            }

            if (bankAmountText != null)
                bankAmountText.text = $"{bankSelectedMcAmount:N0} MC";

            // These local constants apply only to this preview. The server's result decides the
            // amount actually credited.
            const long taxBps = 2000;
            const double rate = 1000.0;
            // Tax is in basis points, and integer division rounds it down. 1,250 MC gives 1,250 ×
            // 2000 / 10000 = 250 MC tax, leaving 1,000 MC, which divided by 1,000 is 1.000 CC.
            long estimatedTax = (bankSelectedMcAmount * taxBps) / 10000L;
            float estimatedCc = (float)(bankSelectedMcAmount - estimatedTax) / (float)rate;

            if (bankPreviewText != null)
                bankPreviewText.text = bankSelectedMcAmount > 0
                    ? $"You receive {estimatedCc:F3} CC  ·  Guild takes {estimatedTax:N0} MC tax"
                    : "Select an amount (batches of 1,250 MC)";

            // CONVERT is clickable only when no conversion is running, the amount is positive,
            // within the balance, and an exact multiple of the batch size.
            bool canConvert = !bankConvertInProgress &&
                             bankSelectedMcAmount > 0 &&
                             bankSelectedMcAmount <= balance &&
                             bankSelectedMcAmount % BANK_BATCH_MC == 0;

            if (bankConvertButton != null)
                bankConvertButton.interactable = canConvert;

            if (bankConvertButtonLabel != null)
                bankConvertButtonLabel.text = bankConvertInProgress ? "CONVERTING…" : "CONVERT";
        }

        /// <summary>
        /// Being async void, callers cannot await it, and every outcome has to be handled inside.
        /// The in-progress flag is the only guard against a second click while the request is
        /// pending.
        /// </summary>
        private async void OnBankConvertClicked()
        {
            // Returns early on a repeat click during a pending conversion, or on an empty
            // selection.
            if (bankConvertInProgress || bankSelectedMcAmount <= 0) return;

            if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
            {
                if (bankStatusText != null)
                    bankStatusText.text = "Connect a wallet to convert MC.";
                return;
            }

            // The flag is set before any await. The refresh that follows disables the button and
            // shows "CONVERTING…".
            bankConvertInProgress = true;
            if (bankStatusText != null) bankStatusText.text = "";
            txBar?.Begin();
            RefreshBankPanel();

            SupabaseClient.ConvertMcResult result = null;
            try
            {
                // The intent key is built from the amount alone. Every attempt at the same amount
                // passes the same key to GetOrCreateReferenceId.
                string convertIntentKey = $"convert:{bankSelectedMcAmount}";
                string refId = SupabaseClient.GetOrCreateReferenceId(convertIntentKey);

                result = await SupabaseClient.ConvertMcToCcAsync(bankSelectedMcAmount, refId);

                // The reference is resolved only when the server gave a definite answer. After an
                // ambiguous mint or an in-flight reply it stays unresolved.
                if (result != null && result.reason_code != "mint_ambiguous_pending_reconciliation" && result.reason_code != "in_flight")
                {
                    SupabaseClient.ResolveReferenceId(convertIntentKey);
                }
            }
            catch (System.Exception) { }

            // The panel may have closed during the await. The progress bar is then hidden and the
            // flag cleared, with no message and no refresh of a hidden panel.
            if (guildBankPanel == null || !guildBankPanel.activeInHierarchy)
            {
                txBar?.HideImmediate();
                bankConvertInProgress = false;
                return;
            }

            // A null result means the call threw (the catch left it null) or returned nothing.
            // Both cases show the same retry message.
            if (result == null)
            {
                txBar?.Fail("Server unavailable. Try again.");
                bankConvertInProgress = false;
                RefreshBankPanel();
                return;
            }

            // The server's reason code is turned into readable text. The selection is kept so the
            // player can retry.
            if (!result.ok)
            {
                string failMsg = ConvertMcReasonToText(result.reason_code);
                txBar?.Fail($"Conversion failed: {failMsg}");
                bankConvertInProgress = false;
                RefreshBankPanel();
                return;
            }

            if (MetaProgression.Instance != null)
            {
                // The local balances are updated from the server's debited amount, credited CC and
                // new MC balance, not from the preview estimate.
                MetaProgression.Instance.ApplyConversion(result.mc_debited, result.cc_amount, result.new_mc_balance);
            }

            SFXManager.Instance?.Play(SFXType.CrystalCoreConvert, 0.9f);

            // The CC amount is rounded to whole dust for the progress bar. For example 1.5 CC
            // becomes 1,500,000 dust.
            long ccDust = (long)System.Math.Round(result.cc_amount * 1_000_000.0);
            txBar?.Complete($"Converted {result.cc_amount:F3} CC", result.explorer_url, ccDust);

            // After success the selection resets to 0 rather than back to the maximum. The player
            // must pick an amount again.
            bankSelectedMcAmount = 0;
            bankConvertInProgress = false;
            RefreshBankPanel();
            RefreshHub();
        }

        /// <summary>
        /// Destroys every row object built for the history list and empties the tracking list. The
        /// null check skips entries Unity has already destroyed.
        /// </summary>
        private void ClearGuildPayoutRows()
        {
            for (int i = 0; i < guildPayoutRowObjects.Count; i++)
            {
                if (guildPayoutRowObjects[i] != null)
                    Destroy(guildPayoutRowObjects[i]);
            }
            guildPayoutRowObjects.Clear();
        }

        /// <summary>
        /// Shows the centered message. Callers hide it again only when there are rows to show.
        /// </summary>
        private void SetGuildEmptyMessage(string msg)
        {
            if (guildEmptyText == null) return;
            guildEmptyText.text = msg;
            guildEmptyText.gameObject.SetActive(true);
        }

        /// <summary>
        /// After a wallet connects, only the guild panels currently on screen refresh. The quest
        /// system is asked to refresh whether or not a panel is visible.
        /// </summary>
        private void OnWalletAuthenticatedRefreshGuild(string jwt)
        {
            if (guildHistoryPanel != null && guildHistoryPanel.activeInHierarchy)
                RefreshGuildPayoutsAsync();

            if (guildBankPanel != null && guildBankPanel.activeInHierarchy)
                RefreshBankPanel();

            if (guildQuestsPanel != null && guildQuestsPanel.activeInHierarchy)
                RefreshQuestsFromServerAsync();

            if (QuestSystem.Instance != null)
                QuestSystem.Instance.RefreshFromServerAsync(false, false);
        }

        /// <summary>
        /// Fetches the merged run + conversion history and renders a single list sorted by time desc.
        /// </summary>
        private async void RefreshGuildPayoutsAsync()
        {
            // Old rows are removed first so a refresh never stacks new rows on top of stale ones.
            ClearGuildPayoutRows();

            // If the message text has ended up inside the scroll content, it is moved back to the
            // viewport and stretched to fill it. It then stays visible and centered while the
            // content is empty.
            if (guildEmptyText != null && guildEmptyText.transform.parent != null)
            {
                Transform ep = guildEmptyText.transform.parent;
                if (ep.gameObject == guildPayoutsContainer)
                {
                    Transform vp = ep.parent;
                    if (vp != null)
                    {
                        guildEmptyText.transform.SetParent(vp, false);
                        var mrt = guildEmptyText.GetComponent<RectTransform>();
                        if (mrt != null)
                        {
                            mrt.anchorMin = new Vector2(0f, 0f);
                            mrt.anchorMax = new Vector2(1f, 1f);
                            mrt.offsetMin = Vector2.zero;
                            mrt.offsetMax = Vector2.zero;
                        }
                    }
                }
            }

            SetGuildEmptyMessage("Loading...");

            if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
            {
                SetGuildEmptyMessage("Connect a wallet to view your run history.");
                return;
            }

            SupabaseClient.RunHistoryResponse resp = null;
            // Any exception leaves resp null, and the player then sees the "Server unavailable"
            // message.
            try { resp = await SupabaseClient.GetRunHistoryAsync(); }
            catch (System.Exception) { }

            // Stops without touching the UI if the player left the history panel during the
            // request.
            if (guildHistoryPanel == null || !guildHistoryPanel.activeInHierarchy) return;

            if (resp == null)
            {
                SetGuildEmptyMessage("Server unavailable. Try again later.");
                return;
            }

            int runCount = resp.runs != null ? resp.runs.Length : 0;
            int convCount = resp.conversions != null ? resp.conversions.Length : 0;

            if (runCount == 0 && convCount == 0)
            {
                SetGuildEmptyMessage("No runs yet. Survive and extract.");
                return;
            }

            guildEmptyText.gameObject.SetActive(false);

            // Merge into a single combined list with a comparable timestamp key.
            List<HistoryRowData> mixed = new List<HistoryRowData>(runCount + convCount);
            for (int i = 0; i < runCount; i++)
            {
                mixed.Add(new HistoryRowData
                {
                    isRun = true,
                    run = resp.runs[i],
                    sortKey = ParseUtcMillis(resp.runs[i].utc_end_time)
                });
            }
            for (int i = 0; i < convCount; i++)
            {
                mixed.Add(new HistoryRowData
                {
                    isRun = false,
                    conv = resp.conversions[i],
                    sortKey = ParseUtcMillis(resp.conversions[i].utc_time)
                });
            }
            // Newest first. A missing or unparseable timestamp becomes 0 and sorts to the bottom.
            // List.Sort is not stable, so entries with equal times may appear in any order.
            mixed.Sort((a, b) => b.sortKey.CompareTo(a.sortKey));

            RectTransform prt = guildPayoutsContainer.GetComponent<RectTransform>();
            const float rowHeight = 60f;
            // Content height is rows × 60 px, for example 5 rows give 300 px. Each row starts at
            // −i × 60 and is 56 px tall, leaving a 4 px gap.
            float totalH = mixed.Count * rowHeight;
            prt.sizeDelta = new Vector2(0f, totalH);

            for (int i = 0; i < mixed.Count; i++)
            {
                float top = -i * rowHeight;
                if (mixed[i].isRun)
                    BuildGuildRunRowPx(mixed[i].run, top, rowHeight - 4f);
                else
                    BuildGuildConversionRowPx(mixed[i].conv, top, rowHeight - 4f);
            }
        }

        /// <summary>
        /// Converts an ISO timestamp to Unix milliseconds for sorting. Null, empty or unparseable
        /// input gives 0.
        /// </summary>
        private static long ParseUtcMillis(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return 0;
            // API already returns explicit offsets (+00:00 / -07:00); make it culture-safe + no local-tz reparse.
            if (System.DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out System.DateTime t))
                return new System.DateTimeOffset(t, System.TimeSpan.Zero).ToUnixTimeMilliseconds();
            return 0;
        }

        /// <summary>
        /// Builds one run row pinned to the content's top edge at the given pixel offset. Its four
        /// text columns use fixed horizontal fractions that line up with the header row.
        /// </summary>
        private void BuildGuildRunRowPx(SupabaseClient.RunHistoryRow run, float topPx, float heightPx)
        {
            GameObject row = new GameObject($"RunRow_{run.run_id}");
            row.transform.SetParent(guildPayoutsContainer.transform, false);
            var rrt = row.AddComponent<RectTransform>();
            rrt.anchorMin = new Vector2(0f, 1f);
            rrt.anchorMax = new Vector2(1f, 1f);
            rrt.pivot = new Vector2(0.5f, 1f);
            rrt.anchoredPosition = new Vector2(0f, topPx);
            rrt.sizeDelta = new Vector2(0f, heightPx);

            Image bg = row.AddComponent<Image>();
            bg.sprite = UITheme.GetRoundedRect(10);
            bg.type = Image.Type.Sliced;
            bg.color = new Color(1f, 1f, 1f, 0.55f);

            // Wave
            MakeTextClean("Wave", row.transform, 0.03f, 0f, 0.18f, 1f,
                $"Wave {run.wave_reached}", 16, TextAnchor.MiddleLeft, InvInk);

            // Cores
            string coreDisplay = run.extracted ? $"{run.cores_awarded:N0} MC" : $"{run.cores_awarded:N0} MC · DIED";
            Color coreColor = run.extracted ? new Color(0.18f, 0.55f, 0.3f) : InvSubText;
            MakeTextClean("Cores", row.transform, 0.20f, 0f, 0.54f, 1f,
                coreDisplay, 16, TextAnchor.MiddleLeft, coreColor);

            // Status
            string validDisplay = string.IsNullOrEmpty(run.validation_status) ? "-" : run.validation_status;
            // Only "valid", "flagged" and "rejected" get their own colors. Any other status, null
            // included, uses the muted color.
            Color validColor = run.validation_status switch
            {
                "valid" => new Color(0.2f, 0.62f, 0.32f),
                "flagged" => new Color(0.78f, 0.52f, 0.1f),
                "rejected" => new Color(0.8f, 0.25f, 0.25f),
                _ => InvMuted
            };
            MakeTextClean("Status", row.transform, 0.56f, 0f, 0.78f, 1f,
                validDisplay, 16, TextAnchor.MiddleLeft, validColor);

            // Date
            string dateStr = TimeUtil.ToLocalDisplay(run.utc_end_time, "MMM d h:mmtt");
            MakeTextClean("Date", row.transform, 0.80f, 0f, 0.97f, 1f,
                dateStr, 14, TextAnchor.MiddleRight, InvMuted);

            // Each row is recorded so the next ClearGuildPayoutRows can destroy it.
            guildPayoutRowObjects.Add(row);
        }

        private void BuildGuildConversionRowPx(SupabaseClient.ConversionRow conv, float topPx, float heightPx)
        {
            // Uses the same top-anchored layout as run rows. A tinted background and a fixed
            // "CONVERT" tag in the first column set it apart.
            GameObject row = new GameObject($"ConvRow_{conv.id}");
            row.transform.SetParent(guildPayoutsContainer.transform, false);
            var rrt = row.AddComponent<RectTransform>();
            rrt.anchorMin = new Vector2(0f, 1f);
            rrt.anchorMax = new Vector2(1f, 1f);
            rrt.pivot = new Vector2(0.5f, 1f);
            rrt.anchoredPosition = new Vector2(0f, topPx);
            rrt.sizeDelta = new Vector2(0f, heightPx);

            Image bg = row.AddComponent<Image>();
            bg.sprite = UITheme.GetRoundedRect(10);
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.95f, 0.92f, 1f, 0.62f);

            // tiny accent tag in place of wave numeral
            MakeTextClean("Type", row.transform, 0.03f, 0f, 0.18f, 1f,
                "CONVERT", 14, TextAnchor.MiddleLeft, new Color(0.45f, 0.3f, 0.7f));

            // CC shows up to six decimals with trailing zeros dropped, so 1.5 displays as "1.5".
            string amt = $"{conv.mc_amount:N0} MC → {conv.cc_amount:0.######} CC";
            MakeTextClean("Amount", row.transform, 0.20f, 0f, 0.62f, 1f,
                amt, 16, TextAnchor.MiddleLeft, new Color(0.1f, 0.45f, 0.4f));

            string st = string.IsNullOrEmpty(conv.status) ? "-" : conv.status;
            // Only a "complete" status is drawn green. Any other value, or a missing one, is
            // muted.
            Color stColor = conv.status == "complete" ? new Color(0.2f, 0.62f, 0.32f) : InvMuted;
            MakeTextClean("Status", row.transform, 0.64f, 0f, 0.78f, 1f,
                st, 16, TextAnchor.MiddleLeft, stColor);

            string dateStr = TimeUtil.ToLocalDisplay(conv.utc_time, "MMM d h:mmtt");
            MakeTextClean("Date", row.transform, 0.80f, 0f, 0.97f, 1f,
                dateStr, 14, TextAnchor.MiddleRight, InvMuted);

            guildPayoutRowObjects.Add(row);
        }

        /// <summary>
        /// All other panels are hidden before the guild hub appears. The first hub button then gets
        /// focus.
        /// </summary>
        private void OnGuildClicked()
        {
            HideAll();
            guildPanel.SetActive(true);
            SelectButton(guildButtons, 0);
            RefreshGuildBalances();
            KickServerRefreshIfAuthed();
        }

        private void OnGuildBackClicked()
        {
            NavBack();
        }
    }
