/*
 * Builds and runs three parts of the main menu: a confirmation overlay for resetting allocated
 * stats, a "signed in elsewhere" overlay with a reconnect action, and the guild hub panel with its
 * banner for retrying failed boss rewards. Each Build method creates its hierarchy once and leaves
 * it hidden, and the Open or Show methods reset state and bring it to the front. The stat reset
 * moves through Confirming, Activating and Done each time TickStatGemOverlay is called, sharing
 * the phase, the two start times and the pending server task through fields. The server reset
 * starts when activation begins and is read, waiting at most two more seconds, when the activation
 * bar fills.
 */
using System;
using System.Collections.Generic;
using Solana.Unity.Rpc.Core.Http;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Solana.Unity.Rpc.Models;
using Random = UnityEngine.Random;

public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Idle means the overlay is closed, Confirming waits for a full hold, Activating fills the
    /// sync bar, and Done is set when finalizing starts, so TickStatGemOverlay, which only acts on
    /// Confirming and Activating, cannot finalize twice.
    /// </summary>
    enum StatGemResetPhase { Idle, Confirming, Activating, Done }

    /// <summary>
    /// Creates the hierarchy once, with a full-screen dimmer, a panel, body text that
    /// OpenStatGemOverlay fills, a cancel button, a hold button, and an activation row placed over
    /// the same strip as the two buttons. The row and the whole overlay start hidden.
    /// </summary>
    void BuildStatGemOverlay(Transform parent)
    {
        statGemOverlay = new GameObject("StatGemOverlay");
        statGemOverlay.transform.SetParent(parent, false);
        var overlayRt = statGemOverlay.AddComponent<RectTransform>();
        overlayRt.anchorMin = Vector2.zero;
        overlayRt.anchorMax = Vector2.one;
        overlayRt.offsetMin = Vector2.zero;
        overlayRt.offsetMax = Vector2.zero;
        var dim = statGemOverlay.AddComponent<Image>();
        dim.color = new Color(0f, 0f, 0f, 0.75f);
        // The dimmer takes raycasts, so clicks cannot reach menu elements behind the overlay.
        dim.raycastTarget = true;

        var panel = new GameObject("Panel");
        panel.transform.SetParent(statGemOverlay.transform, false);
        var prt = panel.AddComponent<RectTransform>();
        prt.anchorMin = new Vector2(0.22f, 0.30f);
        prt.anchorMax = new Vector2(0.78f, 0.70f);
        prt.offsetMin = Vector2.zero;
        prt.offsetMax = Vector2.zero;
        var pImg = panel.AddComponent<Image>();
        pImg.sprite = UITheme.GetRoundedRect(24);
        pImg.type = Image.Type.Sliced;
        pImg.color = InvGlass;
        var pOutline = panel.AddComponent<Outline>();
        pOutline.effectColor = new Color(0.96f, 0.55f, 0.40f, 0.85f);
        pOutline.effectDistance = new Vector2(2f, -2f);

        var title = MakeTextClean("Title", panel.transform, 0.05f, 0.78f, 0.95f, 0.95f,
            "RESET ALL STATS?", 30, TextAnchor.MiddleCenter, new Color(0.80f, 0.40f, 0.10f));
        title.fontStyle = FontStyle.Bold;

        statGemBodyText = MakeTextClean("Body", panel.transform, 0.06f, 0.48f, 0.94f, 0.76f,
            "", 18, TextAnchor.MiddleCenter, InvSubText);

        statGemCancelButton = MakeBrightHubButton("Cancel", panel.transform,
            0.08f, 0.10f, 0.42f, 0.30f, "CANCEL", new Color(0.72f, 0.76f, 0.84f),
            OnStatGemCancelClicked, 18);

        // Built by hand with no Button component. A press is found by polling input in
        // IsStatGemHoldButtonPressed, not by click events.
        statGemHoldButton = new GameObject("HoldResetBtn");
        statGemHoldButton.transform.SetParent(panel.transform, false);
        var holdRt = statGemHoldButton.AddComponent<RectTransform>();
        holdRt.anchorMin = new Vector2(0.50f, 0.10f);
        holdRt.anchorMax = new Vector2(0.92f, 0.30f);
        holdRt.offsetMin = Vector2.zero;
        holdRt.offsetMax = Vector2.zero;
        var holdImg = statGemHoldButton.AddComponent<Image>();
        holdImg.color = new Color(0.45f, 0.12f, 0.12f);
        var holdOutline = statGemHoldButton.AddComponent<Outline>();
        holdOutline.effectColor = new Color(1f, 0.40f, 0.30f, 0.50f);
        holdOutline.effectDistance = new Vector2(1f, 1f);

        var fillWrap = new GameObject("FillWrap");
        fillWrap.transform.SetParent(statGemHoldButton.transform, false);
        var fillRt = fillWrap.AddComponent<RectTransform>();
        fillRt.anchorMin = Vector2.zero;
        fillRt.anchorMax = Vector2.one;
        fillRt.offsetMin = Vector2.zero;
        fillRt.offsetMax = Vector2.zero;
        statGemHoldFill = fillWrap.AddComponent<Image>();
        statGemHoldFill.color = new Color(0.95f, 0.25f, 0.20f, 0.85f);
        // A horizontal fill from the left, so fillAmount 0 to 1 shows how far the hold has gone.
        statGemHoldFill.type = Image.Type.Filled;
        statGemHoldFill.fillMethod = Image.FillMethod.Horizontal;
        statGemHoldFill.fillOrigin = (int)Image.OriginHorizontal.Left;
        statGemHoldFill.fillAmount = 0f;
        statGemHoldFill.raycastTarget = false;

        statGemHoldButtonLabel = MakeText("HoldLabel", statGemHoldButton.transform,
            Vector2.zero, Vector2.one, "HOLD TO RESET", 22, TextAnchor.MiddleCenter,
            new Color(1f, 0.95f, 0.85f));
        statGemHoldButtonLabel.fontStyle = FontStyle.Bold;
        statGemHoldButtonLabel.raycastTarget = false;

        // Uses the anchors 0.08 to 0.92 by 0.10 to 0.30, which cover the cancel and hold buttons
        // together. BeginStatGemActivation hides both buttons and shows this row in their place.
        statGemActivationRow = new GameObject("ActivationRow");
        statGemActivationRow.transform.SetParent(panel.transform, false);
        var actRt = statGemActivationRow.AddComponent<RectTransform>();
        actRt.anchorMin = new Vector2(0.08f, 0.10f);
        actRt.anchorMax = new Vector2(0.92f, 0.30f);
        actRt.offsetMin = Vector2.zero;
        actRt.offsetMax = Vector2.zero;
        var actBg = new GameObject("Bg");
        actBg.transform.SetParent(statGemActivationRow.transform, false);
        var actBgRt = actBg.AddComponent<RectTransform>();
        actBgRt.anchorMin = Vector2.zero; actBgRt.anchorMax = Vector2.one;
        actBgRt.offsetMin = Vector2.zero; actBgRt.offsetMax = Vector2.zero;
        var actBgImg = actBg.AddComponent<Image>();
        actBgImg.color = new Color(0.10f, 0.20f, 0.22f, 0.85f);
        var actFillWrap = new GameObject("Fill");
        actFillWrap.transform.SetParent(statGemActivationRow.transform, false);
        var actFillRt = actFillWrap.AddComponent<RectTransform>();
        actFillRt.anchorMin = Vector2.zero; actFillRt.anchorMax = Vector2.one;
        actFillRt.offsetMin = Vector2.zero; actFillRt.offsetMax = Vector2.zero;
        statGemActivationFill = actFillWrap.AddComponent<Image>();
        statGemActivationFill.color = new Color(0.35f, 0.95f, 0.55f, 0.9f);
        statGemActivationFill.type = Image.Type.Filled;
        statGemActivationFill.fillMethod = Image.FillMethod.Horizontal;
        statGemActivationFill.fillOrigin = (int)Image.OriginHorizontal.Left;
        statGemActivationFill.fillAmount = 0f;
        statGemActivationFill.raycastTarget = false;
        statGemActivationLabel = MakeText("ActLabel", statGemActivationRow.transform,
            Vector2.zero, Vector2.one, "SYNCING WITH GUILD…", 22, TextAnchor.MiddleCenter,
            new Color(0.95f, 1f, 0.95f));
        statGemActivationLabel.fontStyle = FontStyle.Bold;
        statGemActivationLabel.raycastTarget = false;
        statGemActivationRow.SetActive(false);

        statGemOverlay.SetActive(false);
    }

    void OpenStatGemOverlay()
    {
        if (statGemOverlay == null) return;
        // Moves the overlay to the last sibling so it draws above the other children of its
        // parent.
        statGemOverlay.transform.SetAsLastSibling();

        // Sums the eight permanent stat fields. The total stays 0 when PlayerStats is missing,
        // which hides the hold button further down.
        int allocTotal = 0;
        if (PlayerStats.Instance != null)
        {
            var ps = PlayerStats.Instance;
            allocTotal = ps.permanentSTR + ps.permanentVIT + ps.permanentSPD + ps.permanentDEX
                       + ps.permanentINT + ps.permanentDEF + ps.permanentEVA + ps.permanentFAVOR;
        }
        long mcBalance = MetaProgression.Instance != null
            ? MetaProgression.Instance.permanentCores : 0L;
        int freeRemaining = MetaProgression.Instance != null
            ? MetaProgression.Instance.statGemFreeResetsRemaining : 0;
        long nextCost = MetaProgression.Instance != null
            ? MetaProgression.Instance.statGemNextCostMc : 0L;

        // Picks the cost text. With 100 or more free resets and no cost it shows a bare FREE
        // RESET. With 2 free resets it shows "2 free resets left". With 0 free resets and a cost
        // of 500 it shows the cost. With no free resets and no cost it falls back to FREE RESET.
        string costLine;
        if (freeRemaining >= 100 && nextCost == 0)
            costLine = "<b>FREE RESET</b>\n";
        else if (freeRemaining > 0)
            costLine = $"<b>FREE RESET</b> - {freeRemaining} free reset{(freeRemaining == 1 ? "" : "s")} left.\n";
        else if (nextCost > 0)
        {
            // Gold when the balance covers the cost, red otherwise. For example, a cost of 500
            // with 300 MC shows red.
            string color = mcBalance >= nextCost ? "#FFD166" : "#FF6B6B";
            costLine = $"<color={color}><b>COST: {nextCost:N0} MC</b></color> " +
                       $"(you have {mcBalance:N0} MC).\n";
        }
        else
            costLine = "<b>FREE RESET</b>\n";

        if (statGemBodyText != null)
        {
            string freeLine = allocTotal > 0
                ? $"Your {allocTotal} allocated stat point{(allocTotal == 1 ? "" : "s")} will return to unspent.\n" +
                  "All 9 stats reset to zero.\nPER is untouched."
                : "Nothing to reset - no points allocated yet.\nCancel to close.";
            statGemBodyText.text = costLine + freeLine;
        }

        // Blocked only when no free reset remains, a positive cost applies, and the balance is
        // short. For example, 0 free, cost 500 and balance 300 is blocked. Any free reset left is
        // never blocked.
        bool blocked = freeRemaining == 0 && nextCost > 0 && mcBalance < nextCost;
        // When nothing is allocated or the reset is blocked, the hold button is hidden and only
        // Cancel remains.
        bool holdAllowed = allocTotal > 0 && !blocked;

        statGemPhase = StatGemResetPhase.Confirming;
        // -1 marks a timer that has not started. A task left from an earlier opening is dropped,
        // so it is never read as this reset's result.
        statGemHoldStart = -1f;
        statGemActivationStart = -1f;
        statGemServerTask = null;

        if (statGemHoldFill != null) statGemHoldFill.fillAmount = 0f;
        if (statGemHoldButton != null) statGemHoldButton.SetActive(holdAllowed);
        if (statGemCancelButton != null) statGemCancelButton.SetActive(true);
        if (statGemActivationRow != null) statGemActivationRow.SetActive(false);
        if (statGemHoldButtonLabel != null) statGemHoldButtonLabel.text = "HOLD TO RESET";

        statGemOverlay.SetActive(true);
    }

    void CloseStatGemOverlay()
    {
        if (statGemOverlay != null) statGemOverlay.SetActive(false);
        // Returns to Idle and clears both timers and the task reference, so TickStatGemOverlay
        // does nothing until the overlay is opened again.
        statGemPhase = StatGemResetPhase.Idle;
        statGemHoldStart = -1f;
        statGemActivationStart = -1f;
        statGemServerTask = null;
    }

    void OnStatGemCancelClicked()
    {
        // Cancel is ignored while activating. The cancel button is also hidden in that phase, so
        // this guards any other caller.
        if (statGemPhase == StatGemResetPhase.Activating) return;
        CloseStatGemOverlay();
    }

    void TickStatGemOverlay()
    {
        // Returns at once while the overlay is hidden, so the per-call cost is small when it is
        // not in use.
        if (statGemOverlay == null || !statGemOverlay.activeSelf) return;

        var cfg = GameBalanceConfig.Instance;
        // Falls back to 3 seconds of holding and 4 seconds of activation when GameBalanceConfig is
        // missing.
        float holdDuration = cfg != null ? cfg.statGemResetHoldDuration : 3.0f;
        float activationDuration = cfg != null ? cfg.statGemResetActivationDuration : 4.0f;
        // Uses unscaled time so the hold and the activation bar still advance when Time.timeScale
        // is 0.
        float now = Time.unscaledTime;

        if (statGemPhase == StatGemResetPhase.Confirming)
        {
            bool pressed = IsStatGemHoldButtonPressed();
            if (pressed)
            {
                // The hold start is taken on the first call that sees the press and is kept while
                // the press lasts.
                if (statGemHoldStart < 0f) statGemHoldStart = now;
                // Progress is elapsed time over the hold duration, clamped to 0 to 1. For example,
                // after holding 1.5 s of a 3 s duration it is 0.5. At 1 the activation phase
                // begins.
                float frac = Mathf.Clamp01((now - statGemHoldStart) / holdDuration);
                if (statGemHoldFill != null) statGemHoldFill.fillAmount = frac;
                if (frac >= 1f) BeginStatGemActivation();
            }
            else
            {
                // Letting go resets progress to zero, so a hold must be one unbroken press.
                statGemHoldStart = -1f;
                if (statGemHoldFill != null) statGemHoldFill.fillAmount = 0f;
            }
        }
        else if (statGemPhase == StatGemResetPhase.Activating)
        {
            // Measured from the moment activation began. At 1, FinalizeStatGemReset runs once,
            // because it sets the phase to Done before awaiting.
            float frac = Mathf.Clamp01((now - statGemActivationStart) / activationDuration);
            if (statGemActivationFill != null) statGemActivationFill.fillAmount = frac;
            if (frac >= 1f) FinalizeStatGemReset();
        }
    }

    bool IsStatGemHoldButtonPressed()
    {
        // Returns false while the button is hidden, so a blocked or empty reset can never start
        // from a held key.
        if (statGemHoldButton == null || !statGemHoldButton.activeInHierarchy) return false;
        var input = GameInputManager.Instance;
        if (input == null) return false;
        // Submit or gamepad A counts as a press wherever the pointer is.
        if (input.SubmitHeld || input.GamepadAHeld) return true;
        if (input.MouseHeld)
        {
            var rt = statGemHoldButton.GetComponent<RectTransform>();
            // A mouse press counts only while the cursor is inside the button's rect. The null
            // camera is the form used for a screen-space overlay canvas.
            if (rt != null && RectTransformUtility.RectangleContainsScreenPoint(
                rt, input.MousePosition, null))
                return true;
        }
        return false;
    }

    void BeginStatGemActivation()
    {
        // Hides both buttons and shows the sync row, so the reset cannot be cancelled from here
        // on.
        statGemPhase = StatGemResetPhase.Activating;
        statGemActivationStart = Time.unscaledTime;
        if (statGemHoldButton != null) statGemHoldButton.SetActive(false);
        if (statGemCancelButton != null) statGemCancelButton.SetActive(false);
        if (statGemActivationRow != null) statGemActivationRow.SetActive(true);
        if (statGemActivationFill != null) statGemActivationFill.fillAmount = 0f;

        // The server request starts now and runs while the activation bar fills. Each activation
        // sends a new GUID as its operation id.
        if (WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated)
        {
            string opId = System.Guid.NewGuid().ToString();
            statGemServerTask = SupabaseClient.ResetStatsAsync(opId);
        }
        else
        {
            // With no authenticated wallet there is no request, and FinalizeStatGemReset takes its
            // local-reset branch.
            statGemServerTask = null;
        }
    }

    async void FinalizeStatGemReset()
    {
        // Set before any await, so later ticks do nothing while this method waits on the server.
        statGemPhase = StatGemResetPhase.Done;

        SupabaseClient.ResetStatsResult result = null;
        if (statGemServerTask != null)
        {
            try
            {
                // If the request has not finished when the bar fills, waits at most 2 more
                // seconds. WhenAny does not throw when the request faults.
                if (!statGemServerTask.IsCompleted)
                {
                    var timeout = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2.0));
                    await System.Threading.Tasks.Task.WhenAny(statGemServerTask, timeout);
                }
                // A result is read only from a task that completed successfully. A fault,
                // cancellation or timeout leaves it null.
                if (statGemServerTask.IsCompletedSuccessfully)
                    result = statGemServerTask.Result;
            }
            catch (System.Exception) { }
        }

        // On server success, the per and unspent values the server returned are applied, and the
        // current UTC ticks are stored in PlayerPrefs.
        if (result != null && result.ok)
        {
            if (PlayerStats.Instance != null)
                PlayerStats.Instance.ApplyStatGemReset(result.permanent_per, result.unspent_points);
            PlayerPrefs.SetString("statGemLastUseUtcTicks", System.DateTime.UtcNow.Ticks.ToString());
            PlayerPrefs.Save();
        }
        else if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            if (PlayerStats.Instance != null)
                PlayerStats.Instance.ResetAllocatedStats();
            PlayerPrefs.SetString("statGemLastUseUtcTicks", System.DateTime.UtcNow.Ticks.ToString());
            PlayerPrefs.Save();
        }

        // Refreshes the shop in every outcome so any change to balances or costs is shown before
        // closing.
        RefreshShopDisplay();
        CloseStatGemOverlay();
    }

    // ==================== SESSION SUPERSEDED OVERLAY ====================

    void BuildSessionSupersededOverlay(Transform parent)
    {
        // Creates a full-screen dimmer that takes raycasts, a panel explaining the disconnect, and
        // a Reconnect button. It starts hidden until ShowSessionSupersededOverlay is called.
        sessionSupersededOverlay = new GameObject("SessionSupersededOverlay");
        sessionSupersededOverlay.transform.SetParent(parent, false);
        var overlayRt = sessionSupersededOverlay.AddComponent<RectTransform>();
        overlayRt.anchorMin = Vector2.zero;
        overlayRt.anchorMax = Vector2.one;
        overlayRt.offsetMin = Vector2.zero;
        overlayRt.offsetMax = Vector2.zero;
        var dim = sessionSupersededOverlay.AddComponent<Image>();
        dim.color = new Color(0.06f, 0.10f, 0.20f, 0.55f);
        dim.raycastTarget = true;

        var panel = MakeRoundedPanel("Panel", sessionSupersededOverlay.transform,
            new Vector2(0.20f, 0.32f), new Vector2(0.80f, 0.68f), InvGlass, 24);
        var pOutline = panel.gameObject.AddComponent<Outline>();
        pOutline.effectColor = new Color(0.95f, 0.55f, 0.30f, 0.85f);
        pOutline.effectDistance = new Vector2(2f, -2f);

        var title = MakeTextClean("Title", panel.transform, 0.05f, 0.78f, 0.95f, 0.95f,
            "SIGNED IN ELSEWHERE", 30, TextAnchor.MiddleCenter, new Color(0.80f, 0.42f, 0.10f));
        title.fontStyle = FontStyle.Bold;

        MakeTextClean("Body", panel.transform, 0.06f, 0.34f, 0.94f, 0.76f,
            "Your wallet just signed in on another device.\n" +
            "This session has been disconnected.\n\n" +
            "Tap RECONNECT to take the session back here.",
            18, TextAnchor.MiddleCenter, InvSubText);

        MakeBrightHubButton("Reconnect", panel.transform,
            0.30f, 0.10f, 0.70f, 0.30f, "RECONNECT", InvGreen,
            OnSessionSupersededReconnectClicked, 18);

        sessionSupersededOverlay.SetActive(false);
    }

    /// <summary>
    /// Brings the overlay to the front and shows it. It does nothing if the overlay was never
    /// built.
    /// </summary>
    void ShowSessionSupersededOverlay()
    {
        if (sessionSupersededOverlay == null) return;
        sessionSupersededOverlay.transform.SetAsLastSibling();
        sessionSupersededOverlay.SetActive(true);
    }

    /// <summary>
    /// Hides the overlay, then awaits wallet authentication. If that fails the overlay is shown
    /// again so the player can retry. With no WalletManager it stays hidden.
    /// </summary>
    async void OnSessionSupersededReconnectClicked()
    {
        if (sessionSupersededOverlay != null) sessionSupersededOverlay.SetActive(false);
        if (WalletManager.Instance == null) return;
        bool ok = await WalletManager.Instance.AuthenticateAsync();
        if (!ok) ShowSessionSupersededOverlay();
    }

    void OnDestroy()
    {
        // Clears the static Instance only when it still points at this object, so a newer menu's
        // reference is kept.
        if (Instance == this) Instance = null;
        // Detaches this menu's handlers from the other singletons, so their events no longer call
        // into a destroyed menu.
        if (PlayerStats.Instance != null)
            PlayerStats.Instance.OnAttackSlotUnlocked -= OnAttackSlotUnlocked;
        if (WalletManager.Instance != null)
        {
            WalletManager.Instance.OnSessionSuperseded -= ShowSessionSupersededOverlay;
            WalletManager.Instance.OnAuthenticated -= OnWalletAuthenticatedRefreshGuild;
        }
        if (CharacterSkinManager.Instance != null)
            CharacterSkinManager.Instance.OnSkinChanged -= HandlePreviewSkinChanged;
        if (QuestSystem.Instance != null)
        {
            QuestSystem.Instance.OnLocalCCChanged -= OnQuestCcChanged;
            QuestSystem.Instance.OnContractsChanged -= OnQuestContractsChanged;
        }
        if (charPreviewRT != null)
        {
            // Releases the preview render texture before destroying it, then removes the preview
            // object tree.
            charPreviewRT.Release();
            Destroy(charPreviewRT);
        }
        if (previewRoot != null) Destroy(previewRoot);
    }

    // ==================== GUILD PANEL ====================

    void RefreshGuildBalances()
    {
        // Updates the CC balance displays and the failed-boss-reward banner together.
        RefreshAllCcDisplays();
        RefreshBossRetryBanner();
    }

    /// <summary>
    /// Shows the banner only when QuestSystem lists at least one boss reward with status "failed".
    /// It counts those rows and, separately, their distinct run ids.
    /// </summary>
    void RefreshBossRetryBanner()
    {
        if (bossRetryBanner == null) return;

        var rewards = QuestSystem.Instance != null
            ? QuestSystem.Instance.BossKillRewards
            : null;

        int failedCount = 0;
        var failedRunIds = new HashSet<string>();
        if (rewards != null)
        {
            // For example, failed rows from runs A, A and B give "3 pending boss rewards from 2
            // runs". A failed row with an empty run id is counted as a reward but not as a run.
            for (int i = 0; i < rewards.Count; i++)
            {
                var r = rewards[i];
                if (r == null || r.status != "failed") continue;
                failedCount++;
                if (!string.IsNullOrEmpty(r.run_id)) failedRunIds.Add(r.run_id);
            }
        }

        if (failedCount == 0)
        {
            bossRetryBanner.SetActive(false);
            return;
        }

        bossRetryBanner.SetActive(true);
        if (bossRetryBannerText != null)
        {
            string runWord = failedRunIds.Count == 1 ? "run" : "runs";
            bossRetryBannerText.text = bossRetryInFlight
                ? $"Retrying {failedCount} pending boss rewards…"
                : $"{failedCount} pending boss rewards from {failedRunIds.Count} {runWord}";
        }
        // The retry button is disabled while a retry is in flight. The text also changes to the
        // retrying message.
        if (bossRetryBannerButton != null)
            bossRetryBannerButton.interactable = !bossRetryInFlight;
    }

    async void OnRetryFailedBossRewards()
    {
        // The in-flight flag stops a second retry from starting while one is still awaiting.
        if (bossRetryInFlight) return;
        if (QuestSystem.Instance == null) return;

        bossRetryInFlight = true;
        RefreshBossRetryBanner();

        txBar?.Begin();

        // Groups failed waves by run id, so each run needs only one claim call. Rows without a run
        // id are skipped and stay failed.
        var byRun = new Dictionary<string, List<int>>();
        var rewards = QuestSystem.Instance.BossKillRewards;
        for (int i = 0; i < rewards.Count; i++)
        {
            var r = rewards[i];
            if (r == null || r.status != "failed") continue;
            if (string.IsNullOrEmpty(r.run_id)) continue;
            if (!byRun.TryGetValue(r.run_id, out var waves))
            {
                waves = new List<int>();
                byRun[r.run_id] = waves;
            }
            waves.Add(r.wave);
        }

        int paidGroups = 0;
        long totalPaidDust = 0;
        // Claims one run at a time. A run counts as paid only when the call succeeds with a
        // summary whose paid_count is above zero, and only those runs add to the dust total.
        foreach (var kv in byRun)
        {
            var result = await SupabaseClient.ClaimBossRewardsAsync(kv.Key, kv.Value.ToArray());
            if (result == null || !result.ok || result.summary == null) continue;
            var sum = result.summary;
            if (sum.paid_count > 0)
            {
                paidGroups++;
                totalPaidDust += sum.total_paid_dust;
            }
        }

        // Forces a server refresh so the banner counts reflect the claims. A failed refresh is
        // ignored and the last known rewards stay.
        try { await QuestSystem.Instance.RefreshFromServerAsync(includeTutorial: false, force: true); }
        catch (System.Exception) { }

        // Reports success if any run paid, even when others failed. It reports failure only when
        // nothing was paid.
        if (paidGroups > 0)
        {
            txBar?.Complete(
                $"Claimed {paidGroups} reward group{(paidGroups == 1 ? "" : "s")}",
                url: null,
                ccDeltaDust: totalPaidDust);
        }
        else
        {
            txBar?.Fail("No boss rewards could be claimed. Try again.");
        }

        // Clears the flag before redrawing, so the banner re-enables its button and shows the
        // updated count.
        bossRetryInFlight = false;
        RefreshBossRetryBanner();
    }

    void BuildGuildPanel(Transform parent)
    {
        // The panel's own image is made fully transparent, and StyleHubBackground then supplies
        // the look.
        guildPanel = MakePanel("GuildPanel", parent);
        var guildBg = guildPanel.GetComponent<Image>();
        if (guildBg != null) guildBg.color = new Color(0f, 0f, 0f, 0f);
        StyleHubBackground(guildPanel);

        var guildTitle = MakeTextClean("GuildTitle", guildPanel.transform, 0.10f, 0.85f, 0.90f, 0.96f,
            "ADVENTURER'S GUILD", 44, TextAnchor.MiddleCenter, new Color(0.42f, 0.27f, 0.62f));
        guildTitle.fontStyle = FontStyle.Bold;

        MakeTextClean("GuildSubtitle", guildPanel.transform, 0.10f, 0.79f, 0.90f, 0.85f,
            "Pick a service", 18, TextAnchor.MiddleCenter, InvSubText);

        guildHubCCText = MakeTextClean("GuildHubCC", guildPanel.transform, 0.60f, 0.85f, 0.92f, 0.90f,
            "CC Balance: 0", 18, TextAnchor.MiddleRight, new Color(0.10f, 0.45f, 0.40f));

        // Persistent retry banner sitting above the tiles. Hidden until QuestSystem
        // reports any failed boss reward rows.
        bossRetryBanner = new GameObject("BossRetryBanner");
        bossRetryBanner.transform.SetParent(guildPanel.transform, false);
        var bannerRt = bossRetryBanner.AddComponent<RectTransform>();
        bannerRt.anchorMin = new Vector2(0.08f, 0.735f);
        bannerRt.anchorMax = new Vector2(0.92f, 0.785f);
        bannerRt.offsetMin = Vector2.zero;
        bannerRt.offsetMax = Vector2.zero;
        var bannerBg = bossRetryBanner.AddComponent<Image>();
        bannerBg.sprite = UITheme.GetRoundedRect(12);
        bannerBg.type = Image.Type.Sliced;
        bannerBg.color = new Color(1f, 0.86f, 0.55f, 0.96f);

        bossRetryBannerText = MakeTextClean("BossRetryText", bossRetryBanner.transform, 0.03f, 0f, 0.70f, 1f,
            "", 18, TextAnchor.MiddleLeft, new Color(0.45f, 0.30f, 0.05f));
        var bannerBtnObj = MakeButton("BossRetryBtn", bossRetryBanner.transform,
            0.72f, 0.10f, 0.98f, 0.90f, "RETRY",
            new Color(0.85f, 0.55f, 0.30f), OnRetryFailedBossRewards, 20);
        bossRetryBannerButton = bannerBtnObj.GetComponent<Button>();
        bossRetryBanner.SetActive(false);

        // Clears the list first, so building the panel again does not keep stale button
        // references.
        guildButtons.Clear();
        guildButtons.Add(BuildGuildTile(guildPanel.transform, 0.08f, 0.44f, 0.48f, 0.72f,
            "SHOP", "Spend MC/CC on potions, gear, and pets.", new Color(1f, 0.76f, 0.30f),
            () => Navigate(MainMenuUI.MenuScreen.Shop)));
        var questsBtn = BuildGuildTile(guildPanel.transform, 0.52f, 0.44f, 0.92f, 0.72f,
            "QUESTS", "Daily bounties and weekly milestones - Coming Soon.", new Color(0.72f, 0.52f, 1f),
            () => Navigate(MenuScreen.GuildQuests));
        guildButtons.Add(questsBtn);
        // Registers the quests tile's RectTransform under "GuildQuestsTile" so tutorial code can
        // find it by that key.
        TutorialAnchors.Register("GuildQuestsTile", questsBtn.GetComponent<RectTransform>());
        guildButtons.Add(BuildGuildTile(guildPanel.transform, 0.08f, 0.16f, 0.48f, 0.44f,
            "HISTORY", "Recent bounties and CCORE payouts.", new Color(0.36f, 0.70f, 1f),
            () => Navigate(MainMenuUI.MenuScreen.GuildHistory)));
        guildButtons.Add(BuildGuildTile(guildPanel.transform, 0.52f, 0.16f, 0.92f, 0.44f,
            "GUILD BANK", "Convert banked MC into on-chain CCORE.", new Color(0.30f, 0.80f, 0.55f),
            () => Navigate(MainMenuUI.MenuScreen.GuildBank)));

        var guildBack = MakeBrightHubButton("GuildBack", guildPanel.transform,
            0.02f, 0.915f, 0.12f, 0.985f, "< BACK", InvGold,
            OnGuildBackClicked, 20);
        // The back button is added to the same list as the tiles.
        guildButtons.Add(guildBack.GetComponentInChildren<Button>());

        guildPanel.SetActive(false);
        // The history, bank and quests sub-panels are built under the same parent as the guild
        // panel, not inside it.
        BuildGuildHistoryPanel(parent);
        BuildGuildBankPanel(parent);
        BuildGuildQuestsPanel(parent);
    }
}
