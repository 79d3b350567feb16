using UnityEngine;
using Game.Platform;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using Solana.Unity;
using Solana.Unity.SDK;
using Solana.Unity.Wallet;
using Solana.Unity.Rpc;
using System.Threading.Tasks;
using EdgeSurvive;
using Game.Shell.Bridge.Wallet;
using Game.Shell.Backend;
using Game.View.Audio;
using MusicPlayer = Game.View.Audio.MusicPlayer;

/// <summary>
/// Runs this Awake before default-order scripts, so every system created below exists before their
/// Awake or Start looks for it.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }
    
    [Header("Game State")]
    [SerializeField] private bool isPaused = false;
    private float gameStartTime;
    private int enemiesKilled;
    private int coresEarnedThisRun;
    
    private PlayerHealth playerHealth;
    private TreeHealth treeHealth;
    private WaveManager waveManager;
    
    private RunEndResult lastRunResult;
    private int waveReached = 1;
    private int lastExtractedWave = -1; // wave of the last extraction
    private bool waitingForTitleScreen;
    private bool isSubmitting = false; // prevent duplicate submissions
    private int carriedLeftoverCores = 0; // ground cores carried into the next run after a boss-wave extract

    /// <summary>
    /// Keeps one instance only. A second copy destroys itself and returns before creating any
    /// systems, so no duplicate managers are spawned.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // Set here as a baseline. StartRunCoroutine resets it when each run actually begins.
            gameStartTime = Time.time;
        }
        else
        {
            Destroy(gameObject);
            return;
        }
        
        if (FindFirstObjectByType<PauseManager>() == null)
        {
            GameObject pauseGO = new GameObject("PauseManager");
            pauseGO.AddComponent<PauseManager>();
        }
        
        // Boot pause: held until the first run starts. Pushed through
        // PauseManager so other pause sources stack with it instead of
        // overwriting it.
        PauseManager.Instance.PushPause("boot");
        // Mirrors the stacked pause state into isPaused. The death, tree and extraction handlers
        // use that flag as their guard.
        PauseManager.Instance.OnPauseChanged += (paused) => isPaused = paused;
        // Set by hand because the handler above only fires on later changes, and the boot pause
        // was pushed before it was subscribed.
        isPaused = true;
        // Apply saved volume settings.
        SettingsAudio.Apply();
        
        if (FindFirstObjectByType<MetaProgression>() == null)
        {
            GameObject mpGO = new GameObject("MetaProgression");
            mpGO.AddComponent<MetaProgression>();
        }
        
        if (FindFirstObjectByType<BossPortal>() == null)
        {
            GameObject bpGO = new GameObject("BossPortal");
            bpGO.AddComponent<BossPortal>();
        }
        
        if (FindFirstObjectByType<DeathRestartUI>() == null)
        {
            GameObject deathUI = new GameObject("DeathRestartUI");
            deathUI.AddComponent<DeathRestartUI>();
        }

        if (FindFirstObjectByType<RunResultsUI>() == null)
        {
            GameObject runResUI = new GameObject("RunResultsUI");
            runResUI.AddComponent<RunResultsUI>();
        }
        
        // Wallet session manager, before MainMenuUI: its panels subscribe to the wallet's events.
        if (FindFirstObjectByType<WalletManager>() == null)
        {
            GameObject walletGO = new GameObject("WalletManager");
            walletGO.AddComponent<WalletManager>();
        }

        if (FindFirstObjectByType<MainMenuUI>() == null)
        {
            GameObject menuUI = new GameObject("MainMenuUI");
            menuUI.AddComponent<MainMenuUI>();
        }
        // SaveStateManager and TouchJoystick are created here, during Awake,
        // so they exist before the other systems' Start runs.
        if (FindFirstObjectByType<SaveStateManager>() == null)
        {
            GameObject saveGO = new GameObject("SaveStateManager");
            saveGO.AddComponent<SaveStateManager>();
        }
        if (FindFirstObjectByType<TouchJoystick>() == null)
        {
            GameObject joyGO = new GameObject("TouchJoystick");
            joyGO.AddComponent<TouchJoystick>();
        }
        
        if (FindFirstObjectByType<PoolManager>() == null)
        {
            GameObject poolGO = new GameObject("PoolManager");
            poolGO.AddComponent<PoolManager>();
        }

        if (FindFirstObjectByType<HitEffectManager>() == null)
        {
            GameObject vfxGO = new GameObject("HitEffectManager");
            vfxGO.AddComponent<HitEffectManager>();
        }

        if (FindFirstObjectByType<SFXManager>() == null)
        {
            GameObject sfxGO = new GameObject("SFXManager");
            sfxGO.AddComponent<SFXManager>();
        }

        if (FindFirstObjectByType<InventoryManager>() == null)
        {
            GameObject invGO = new GameObject("InventoryManager");
            invGO.AddComponent<InventoryManager>();
        }

        if (FindFirstObjectByType<GameInputManager>() == null)
        {
            GameObject inputGO = new GameObject("GameInputManager");
            inputGO.AddComponent<GameInputManager>();
        }

        if (FindFirstObjectByType<DropCombiner>() == null)
        {
            GameObject dcGO = new GameObject("DropCombiner");
            dcGO.AddComponent<DropCombiner>();
        }

        if (FindFirstObjectByType<CharacterSkinManager>() == null)
        {
            GameObject skinGO = new GameObject("CharacterSkinManager");
            skinGO.AddComponent<CharacterSkinManager>();
        }

        if (FindFirstObjectByType<PetSystem>() == null)
        {
            GameObject petGO = new GameObject("PetSystem");
            petGO.AddComponent<PetSystem>();
        }

        if (FindFirstObjectByType<PetLevelUpUI>() == null)
        {
            GameObject petHudGO = new GameObject("PetLevelUpUI");
            petHudGO.AddComponent<PetLevelUpUI>();
        }

        if (FindFirstObjectByType<RunLedger>() == null)
        {
            GameObject ledgerGO = new GameObject("RunLedger");
            ledgerGO.AddComponent<RunLedger>();
        }

        // Local drop authority: loot is rolled client-side.
        if (FindFirstObjectByType<LocalRandomDropAuthority>() == null)
        {
            GameObject dropAuthorityGO = new GameObject("LocalRandomDropAuthority");
            DropAuthority.SetInstance(dropAuthorityGO.AddComponent<LocalRandomDropAuthority>());
        }

        if (FindFirstObjectByType<RunSaveManager>() == null)
        {
            GameObject saveGO = new GameObject("RunSaveManager");
            saveGO.AddComponent<RunSaveManager>();
        }

        if (FindFirstObjectByType<PauseMenuUI>() == null)
        {
            GameObject pauseUIGO = new GameObject("PauseMenuUI");
            pauseUIGO.AddComponent<PauseMenuUI>();
        }

        if (FindFirstObjectByType<MainThreadDispatcher>() == null)
        {
            GameObject dispatcherGO = new GameObject("MainThreadDispatcher");
            dispatcherGO.AddComponent<MainThreadDispatcher>();
        }

        if (PoolManager.Instance != null)
        {
            // Pool sizes are warmed once at boot. Each Init call takes counts for that pool;
            // InitPickupPools takes three.
            PoolManager.Instance.InitDeathShardPool(200);
            PoolManager.Instance.InitSporePool(40);
            PoolManager.Instance.InitPickupPools(250, 300, 50);
            PoolManager.Instance.InitBiteVFXPool(20);
            PoolManager.Instance.InitArrowPool(20);
            PoolManager.Instance.InitRockPool(10);
            PoolManager.Instance.InitBoomerangPool(5);
            PoolManager.Instance.InitOrbyProjectilePool(8);
        }
    }
    
    private void Start()
    {
        // Cached once. A PlayerHealth, TreeHealth or WaveManager that appears after this Start is
        // never subscribed to or reset by this manager.
        playerHealth = PlayerHealth.Local;
        treeHealth = TreeHealth.Instance;
        waveManager = WaveManager.Instance;
        
        if (playerHealth != null)
        {
            playerHealth.OnPlayerDeath += HandlePlayerDeath;
        }
        
        if (treeHealth != null)
        {
            treeHealth.OnTreeDeath += HandleTreeDeath;
        }
        
        if (BossPortal.Instance != null)
        {
            BossPortal.Instance.OnPlayerExtract += HandleExtraction;
        }
        
        if (ResourceManager.Instance != null)
        {
            ResourceManager.Instance.OnCoresChanged += TrackCores;
        }

        if (WalletManager.Instance != null)
        {
            WalletManager.Instance.OnAuthenticated += OnWalletAuthenticated;
        }

        // Retry loop for any parked submissions that failed earlier in the
        // app's lifetime.
        StartCoroutine(BackgroundPendingSubmitLoop());

        TitleScreen title = FindFirstObjectByType<TitleScreen>();
        if (title != null)
        {
            // Blocks the hub until the title screen is dismissed. OnTitleScreenDismissed only acts
            // while this flag is set.
            waitingForTitleScreen = true;

            // Hide HUD canvas until title dismissed
            GameObject hudCanvas = GameObject.Find("UICanvas");
            if (hudCanvas != null) hudCanvas.SetActive(false);

            // Add notifier component to title screen object
            title.gameObject.AddComponent<TitleScreenNotifier>();
        }
        else if (MainMenuUI.Instance != null)
        {
            MainMenuUI.Instance.ShowHub(null);
        }
    }
    
    /// <summary>
    /// Called by TitleScreenNotifier when Start is pressed.
    /// </summary>
    public void OnTitleScreenDismissed()
    {
        // The flag makes dismissal a one-shot call, so repeated presses never reopen the hub.
        if (!waitingForTitleScreen) return;
        waitingForTitleScreen = false;
        
        if (MainMenuUI.Instance != null)
        {
            MainMenuUI.Instance.ShowHub(null);
        }
    }
    
    private void OnDestroy()
    {
        // Unsubscribes from the same instances cached in Start, so a destroyed manager no longer
        // receives events.
        if (playerHealth != null)
        {
            playerHealth.OnPlayerDeath -= HandlePlayerDeath;
        }
        
        if (treeHealth != null)
        {
            treeHealth.OnTreeDeath -= HandleTreeDeath;
        }
        
        if (BossPortal.Instance != null)
        {
            BossPortal.Instance.OnPlayerExtract -= HandleExtraction;
        }
        
        if (ResourceManager.Instance != null)
        {
            ResourceManager.Instance.OnCoresChanged -= TrackCores;
        }

        if (WalletManager.Instance != null)
        {
            WalletManager.Instance.OnAuthenticated -= OnWalletAuthenticated;
        }
        
        // Clears the static only if it still points here. A duplicate destroyed in Awake must not
        // wipe the live instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }
    
    private void HandlePlayerDeath()
    {
        // EndRun pushes a pause, so this guard makes a death that follows another run end do
        // nothing. It also ignores deaths during the boot pause.
        if (isPaused) return;
        EndRun(false, "Player Died", "The guardian has fallen!");
    }
    
    private void HandleTreeDeath()
    {
        // Same guard as player death, so a tree death after the run has already ended cannot start
        // a second EndRun.
        if (isPaused) return;
        EndRun(false, "Tree Destroyed", "The Great Tree has been destroyed!");
    }


    /// <summary>
    /// async void event handler, so exceptions are swallowed below. ownsSubmit records whether this
    /// call set isSubmitting, and only then does it release it.
    /// </summary>
    private async void OnWalletAuthenticated(string jwt)
    {
        bool ownsSubmit = false;
        try
        {
            // Push any parked run snapshot before the login fetch.
            await RunSaveManager.FlushParkedSnapshotAsync();

            // Fetch server progression to override local state
            var result = await SupabaseClient.GetProgressionAsync();
            if (result != null)
            {
                if (MetaProgression.Instance != null)
                {
                    MetaProgression.Instance.OverrideFromServer(result);
                }
                if (InventoryManager.Instance != null)
                {
                    InventoryManager.Instance.SyncFromServerRows(result.inventory);
                }
                if (PlayerStats.Instance != null)
                {
                    PlayerStats.Instance.RestoreFromSaveData(
                        result.permanent_str,
                        result.permanent_vit,
                        result.permanent_spd,
                        result.permanent_dex,
                        result.permanent_int,
                        result.permanent_per,
                        result.permanent_def,
                        result.permanent_eva,
                        result.permanent_favor,
                        result.unspent_points);
                }

                Debug.Log($"[GameManager] Login sync: server tier={result.license_rank} core={result.total_mc_balance} reset={result.reset_generation}");

                ApplyServerOwnedClientState(result);
            }

            // Retry a submission that was parked on disk by an earlier
            // failed attempt.
            if (isSubmitting || !RunLedger.HasPending) return;

            string pending = RunLedger.LoadPending();
            if (string.IsNullOrEmpty(pending)) return;

            // Set synchronously before the first await of the submit, so the background loop and
            // RetryPendingSubmitNow see it and back off.
            isSubmitting = true;
            ownsSubmit = true;
            var submitResult = await SupabaseClient.SubmitExtractAsync(pending);
            HandleSubmitResult(submitResult, pending);
        }
        catch (System.Exception)
        {
            // Login sync is best effort.
        }
        finally
        {
            // Released only by the call that claimed it. An early return must not clear a flag
            // owned by another submit.
            if (ownsSubmit)
                isSubmitting = false;
        }
    }

    // Slow-retry loop for submissions parked via RunLedger.SavePending when
    // the first attempt failed. Runs for the whole play session and only
    // retries once the wallet is authenticated.
    private IEnumerator BackgroundPendingSubmitLoop()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Falls back to 12 s of grace and a 30 s interval when no balance config exists. Realtime
        // waits keep the loop running while timeScale is 0.
        float initialGrace = cfg != null ? cfg.offlineSubmitInitialGraceSeconds : 12f;
        float interval = cfg != null ? cfg.offlineSubmitRetryIntervalSeconds : 30f;

        yield return new WaitForSecondsRealtime(initialGrace);

        while (true)
        {
            yield return new WaitForSecondsRealtime(interval);

            if (isSubmitting) continue;
            if (!RunLedger.HasPending) continue;
            if (WalletManager.Instance == null) continue;
            // Pending payloads are only sent once login is complete. OnWalletAuthenticated handles
            // the first retry itself.
            if (!WalletManager.Instance.IsAuthenticated) continue; // wait for login to settle

            string pending = RunLedger.LoadPending();
            if (string.IsNullOrEmpty(pending)) continue;

            // Not awaited. RetryPendingAsync sets isSubmitting before its first await, so the next
            // tick of this loop skips while the call is in flight.
            RetryPendingAsync(pending);
        }
    }

    // One-shot player-driven retry of a parked submission.
    // No-op while a submit is already in flight so spam-clicking is safe.
    public void RetryPendingSubmitNow()
    {
        if (isSubmitting) return;
        if (!RunLedger.HasPending) return;
        string pending = RunLedger.LoadPending();
        if (string.IsNullOrEmpty(pending)) return;
        // Same overlap rule as the background loop: the isSubmitting flag is what keeps repeated
        // clicks from sending duplicates.
        RetryPendingAsync(pending);
    }

    private async System.Threading.Tasks.Task RetryPendingAsync(string pendingJson)
    {
        try
        {
            // Claimed unconditionally. Callers must check isSubmitting first, because this method
            // clears the flag in finally whoever had set it.
            isSubmitting = true;
            var r = await SupabaseClient.SubmitExtractAsync(pendingJson);
            HandleSubmitResult(r, pendingJson);
        }
        catch (System.Exception)
        {
        }
        finally
        {
            isSubmitting = false;
        }
    }

    private async void SubmitExtractionAsync()
    {
        bool ownsSubmit = false;
        try
        {
            if (isSubmitting)
            {
                Debug.LogWarning("[GameManager] Submission already in progress, skipping duplicate");
                return;
            }

            if (RunLedger.Instance == null || WalletManager.Instance == null)
            {
                Debug.LogWarning("[GameManager] RunLedger or walletManager null, skipping submission");
                return;
            }

            // The wallet address is added here, not at snapshot time in EndRun. An empty payload
            // means there is nothing to submit.
            string submitJson = RunLedger.Instance.BuildSubmitJson(WalletManager.Instance.WalletAddress);
            if (string.IsNullOrEmpty(submitJson))
            {
                Debug.LogWarning("[GameManager] BuildSubmitJson returned empty, skipping submission");
                return;
            }

            isSubmitting = true;
            ownsSubmit = true;

            // Disk-first — the submission survives a kill/crash before the
            // network completes. Cleared on a terminal response inside
            // HandleSubmitResult below.
            RunLedger.Instance.SavePending(submitJson);

            // UI update — non-blocking, just shows the player what's happening
            if (RunResultsUI.Instance != null)
            {
                RunResultsUI.Instance.UpdatePayoutStatus("Submitting...", false, null, null);
            }

            // Server-authoritative submission.
            var result = await SupabaseClient.SubmitExtractAsync(submitJson);
            // Any status other than valid, flagged or rejected leaves the parked payload on disk
            // for a later retry.
            HandleSubmitResult(result, submitJson);
        }
        catch (System.Exception)
        {
        }
        finally
        {
            if (ownsSubmit)
                isSubmitting = false;
        }
    }

    private async void FireClaimBossRewards(string runId, int waveReachedLocal)
    {
        try
        {
            // Claim every fifth wave up to the reached wave, capped at wave 200.
            const int maxTickWave = 200;
            // Rounds down to a multiple of 5. Wave 23 gives maxTick 20 and waves [5,10,15,20];
            // wave 4 claims nothing; wave 237 is capped at 200, which gives 40 entries.
            int maxTick = (waveReachedLocal / 5) * 5;
            if (maxTick < 5) return;
            if (maxTick > maxTickWave) maxTick = maxTickWave;
            int tickCount = maxTick / 5;
            int[] waves = new int[tickCount];
            for (int i = 0; i < tickCount; i++) waves[i] = (i + 1) * 5;
            Debug.Log($"[GameManager] FireClaimBossRewards START waveReached={waveReachedLocal} maxTick={maxTick} runId={runId}");
            var r = await SupabaseClient.ClaimBossRewardsAsync(runId, waves);
            // A null result or ok=false is only logged. There is no retry of the boss claim here.
            if (r != null && r.ok)
            {
                int paid = r.summary?.paid_count ?? 0;
                int skipped = r.summary?.skipped_count ?? 0;
                int failed = r.summary?.failed_count ?? 0;
                Debug.Log($"[GameManager] ClaimBossRewards OK paid={paid} skipped={skipped} failed={failed}");
                if (failed > 0)
                    Debug.LogError($"[GameManager] ClaimBossRewards had {failed} failed grants");
            }
            else
            {
                Debug.LogError($"[GameManager] ClaimBossRewards FAILED err={r?.error} reason={r?.reason_code}");
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Pulls authoritative permanent totals from Supabase and stamps them onto MetaProgression.
    /// Called after a successful submit_extract so the progression shown to the player
    /// reflects the server's verified reward instead of the optimistic client-side values.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshProgressionFromServerAsync()
    {
        try
        {
            var p = await SupabaseClient.GetProgressionAsync();
            if (p == null || MetaProgression.Instance == null) return;
            MetaProgression.Instance.OverrideFromServer(p);
            if (PlayerStats.Instance != null)
            {
                PlayerStats.Instance.RestoreFromSaveData(
                    p.permanent_str, p.permanent_vit,
                    p.permanent_spd, p.permanent_dex,
                    p.permanent_int, p.permanent_per,
                    p.permanent_def, p.permanent_eva, p.permanent_favor,
                    p.unspent_points);
            }
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.SyncFromServerRows(p.inventory);
            }
            ApplyServerOwnedClientState(p);
            // Refresh quest state from the server after the extract, without
            // activating quest state and without forcing past the throttle.
            if (QuestSystem.Instance != null)
                QuestSystem.Instance.RefreshFromServerAsync(includeTutorial: false, force: false);
        }
        catch (System.Exception)
        {
        }
    }

    // Applies server-owned state (pet, skin, run save, reset generation,
    // tutorial flags) to the local systems.
    private void ApplyServerOwnedClientState(SupabaseClient.ProgressionResult p)
    {
        if (p == null)
            return;

        if (PetSystem.Instance != null)
        {
            PetSystem.Instance.RestoreFromServer(p.pet_slot_item, p.equipped_pet_level, p.equipped_pet_xp);
        }

        if (InventoryManager.Instance != null)
        {
            InventoryManager.Instance.SetPetSlotFromServer(InventoryKeys.FromServerKey(p.pet_slot_item));
        }

        if (CharacterSkinManager.Instance != null)
        {
            CharacterSkinManager.Instance.SetEquippedSkinFromServer(p.equipped_skin);
        }

        if (RunSaveManager.Instance != null)
        {
            RunSaveManager.Instance.RestoreFromServer(p.run_save);
        }

        if (RunLedger.Instance != null)
        {
            RunLedger.Instance.SetResetGeneration(p.reset_generation);
        }

        TutorialState.ApplyServerFlags(p.tutorial_done, p.tut_potion_claimed);
    }

    private void HandleSubmitResult(SupabaseClient.SubmitExtractResult result, string submitJson)
    {
        // The results screen and lastRunResult belong to the current run. A parked earlier run
        // settles without touching them.
        bool currentRun = RunLedger.Instance != null && RunLedger.RunIdOf(submitJson) == RunLedger.Instance.CurrentRunId;
        // Null means no server answer, so the pending payload is deliberately left on disk for the
        // retry paths.
        if (result == null)
        {
            // Network failed mid-submit. The pending submission stays on disk
            // and is retried by the background loop and on the next login.
            Debug.LogWarning("[GameManager] Submit returned null with hardening layer in place - " +
                "falling back to standard offline-first retry");
            if (currentRun && RunResultsUI.Instance != null)
                RunResultsUI.Instance.UpdatePayoutStatus(RemoteStrings.Get("ui_str_payout_offline_retry", "No internet detected - retrying in background"), false, null, null);
            return;
        }

        // Both valid and flagged are accepted as terminal and settle the payout the same way. Only
        // the parked entry for this run is removed when a run id comes back.
        if (result.status == "valid" || result.status == "flagged")
        {
            if (!string.IsNullOrEmpty(result.run_id))
                RunLedger.RemovePendingByRunId(result.run_id);
            else
                RunLedger.ClearPending();

            // Boss reward claim — runs after the extract has been accepted,
            // for every fifth wave up to the wave the submitted run reached.
            int submittedWave = RunLedger.WaveOf(submitJson);
            if (!string.IsNullOrEmpty(result.run_id) && submittedWave >= 5)
                FireClaimBossRewards(result.run_id, submittedWave);

            long kept = result.mc_total_kept;
            long pending = result.mc_pending;
            // The note is chosen from the last local run result, which is always set in EndRun
            // before a submit starts.
            string penaltyNote = lastRunResult.wasExtraction ? "" : " (50% death penalty)";
            string statusLine;
            // Example: 120 kept and 80 pending reads "+120 MC banked - 80 queued to Guild Vault".
            // 0 kept with 80 pending takes the daily-cap wording instead.
            if (pending > 0 && kept > 0)
                statusLine = $"+{kept:N0} MC banked - {pending:N0} queued to Guild Vault{penaltyNote}";
            else if (pending > 0)
                statusLine = $"Daily cap hit - {pending:N0} MC queued to Guild Vault{penaltyNote}";
            else
                statusLine = $"+{kept:N0} MC banked{penaltyNote}";

            const string promoLine = "Devnet alpha. Convert MC to CCORE at the Guild Bank.";

            if (currentRun && RunResultsUI.Instance != null)
                RunResultsUI.Instance.UpdatePayoutStatus(statusLine, true, null, promoLine);

            // Stamp server-authoritative totals before the results segments are rebound.
            if (MetaProgression.Instance != null)
                MetaProgression.Instance.ApplyExtractResult(result);

            // Server payout fields are copied into the cached result before ApplyServerSegments,
            // which reads them together with serverSegmentsPresent.
            if (currentRun)
            {
                lastRunResult.mcDirect = result.mc_direct;
                lastRunResult.mcPending = result.mc_pending;
                lastRunResult.mcPenaltyKept = result.mc_penalty_kept;
                lastRunResult.mcToTreasury = result.mc_to_treasury;
                lastRunResult.dailyCap = result.daily_cap;
                lastRunResult.vaultCap = result.vault_cap;
                lastRunResult.creditedToday = result.credited_today;
                lastRunResult.serverSegmentsPresent = true;

                if (RunResultsUI.Instance != null)
                    RunResultsUI.Instance.ApplyServerSegments(lastRunResult);
            }

            // Pull fresh progression from Supabase so the displayed totals
            // reflect the server's verified reward. The updates above give
            // instant feedback; this reconciles if anything drifted.
            _ = RefreshProgressionFromServerAsync();
            return;
        }

        // Rejection is terminal too, so the payload is dropped instead of retried. Without this, a
        // bad run would be resent forever.
        if (result.status == "rejected")
        {
            if (!string.IsNullOrEmpty(result.run_id))
                RunLedger.RemovePendingByRunId(result.run_id);
            else
                RunLedger.ClearPending();
            // Map the server's reason codes to player-readable text.
            string failMsg;
            // Keys must match the server's reason_code strings exactly. Unknown codes fall through
            // to the generic message.
            switch (result.reason_code)
            {
                case "clock_skew":               failMsg = "Submission failed: device clock out of sync"; break;
                case "submission_stale":         failMsg = "Submission failed: session expired"; break;
                case "end_time_future":          failMsg = "Submission failed: device clock is ahead of the server"; break;
                case "time_order_invalid":       failMsg = "Submission failed: run times are inconsistent"; break;
                case "duplicate_run":            failMsg = "Already submitted"; break;
                case "impossible_kill_count":    failMsg = "Submission rejected: kill count flagged"; break;
                case "kill_count_array_mismatch": failMsg = "Submission rejected: kill log inconsistent"; break;
                case "cores_claimed_array_mismatch": failMsg = "Submission rejected: core log inconsistent"; break;
                case "impossible_stat_points":   failMsg = "Submission rejected: stat allocation flagged"; break;
                case "account_banned":           failMsg = "Account is banned. Contact support."; break;
                case "reset_generation_mismatch": failMsg = "Account was reset - this run no longer applies"; break;
                case "run_owner_mismatch":       failMsg = "Submission rejected: this run belongs to another account"; break;
                case "wave_seed_mismatch":       failMsg = "Submission rejected: the run does not match the one the server started"; break;
                case "cores_above_refuse_multiple": failMsg = "Submission rejected: core count flagged"; break;
                case "impossible_wave_reached":     failMsg = "Submission rejected: the run is too short for the waves it reports"; break;
                default:                         failMsg = "Submission rejected"; break;
            }
            if (currentRun && RunResultsUI.Instance != null)
                RunResultsUI.Instance.UpdatePayoutStatus(failMsg, false, null, null);
        }
    }

    private void HandleExtraction()
    {
        // Ignored once a run has ended (the pause is pushed), so extracting twice yields one
        // EndRun.
        if (isPaused) return;
        int extractWave = WaveManager.Instance != null ? WaveManager.Instance.CurrentWave : 1;
        // Kept until ClearLastExtractedWave is called. Starting a run does not reset it.
        lastExtractedWave = extractWave; // exposed via GetLastExtractedWave
        EndRun(true, "Extraction", $"Safely extracted at wave {extractWave}!");
    }

    // Abandoning a run counts as a death: a non-extraction EndRun applies the
    // death penalty and runs the death cleanup.
    public void AbandonRunAsDeath()
    {
        if (isPaused) return;
        // Logging only; the wave recorded for the run is read again inside EndRun.
        int abandonWave = WaveManager.Instance != null ? WaveManager.Instance.CurrentWave : 0;
        Debug.Log($"[GameManager] Run abandoned at wave {abandonWave}");
        // The reason string is matched in EndRun to set wasAbandoned, so it must stay in step with
        // that comparison.
        EndRun(false, "Run Aborted", "You stopped this run early.");
    }

    /// <summary>
    /// Called by ResourceManager.OnCoresChanged; tracks the run's core total.
    /// </summary>
    private void TrackCores(int newTotal)
    {
        // Stores the total reported by ResourceManager, not a sum, so the last event before EndRun
        // sets the value.
        coresEarnedThisRun = newTotal;
    }
    
    private void EndRun(bool wasExtraction, string reason, string description)
    {
        CrashContextFeed.NowInResults();
        // Cancel any in-progress tutorial tour when the run ends in a death.
        if (!wasExtraction && TutorialManager.IsTourActive)
        {
            TutorialManager.Instance?.StopTour(markComplete: false);
            TutorialRunController.Instance?.End();
        }

        // Outcome cue for extraction or death.
        SFXManager.Instance?.Play(
            wasExtraction ? SFXType.RoundWhammy : SFXType.RoundDip, 0.8f);

        // Stop gameplay immediately, before any cleanup/world-destruction work.
        PauseManager.Instance.PushPause("runEnded");

        if (waveManager != null)
        {
            waveManager.StopWaves();
        }

        if (BossPortal.Instance != null)
        {
            BossPortal.Instance.HidePortals();
        }

        // Clear checkpoint prompt before lockdown
        RunHUD earlyHud = FindFirstObjectByType<RunHUD>();
        if (earlyHud != null) earlyHud.HideCheckpointHint();

        // Despawn pet orbies at end of run
        if (PetSystem.Instance != null)
        {
            PetSystem.Instance.DespawnOrby();
        }

        // Overflow drains before the ledger snapshot below.
        if (wasExtraction && InventoryManager.Instance != null)
        {
            InventoryManager.Instance.DrainOverflowAtExtract();
        }

        // Capture the RunLedger snapshot BEFORE ResetForNewRun clears it.
        // The wallet address is added by SubmitExtractionAsync.
        if (RunLedger.Instance != null)
        {
            int rlWave = waveManager != null ? waveManager.CurrentWave : 0;
            int rlCores = ResourceManager.Instance != null ? ResourceManager.Instance.CurrentCores : 0;
            int rlLevel = PlayerStats.Instance != null ? PlayerStats.Instance.runLevel : 0;
            // With no local PlayerHealth, an extraction counts as alive and a death as not.
            bool aliveForLedger = PlayerHealth.Local != null ? PlayerHealth.Local.IsAlive() : wasExtraction;
            RunLedger.Instance.SnapshotForExtract(
                rlWave, enemiesKilled, rlCores, wasExtraction, rlLevel,
                aliveForLedger, carriedLeftoverCores
            );
        }

        // Cleanup of spawned objects.
        // On extraction at a boss wave (every 10th) only combat debris is cleared
        // and the cores left on the ground carry into the next run; otherwise the
        // world is fully cleared. On death, everything clears.
        if (wasExtraction)
        {
            int curWaveAtExtract = waveManager != null ? waveManager.CurrentWave : 0;
            // Boss waves are positive multiples of 10: wave 20 qualifies, wave 25 and wave 0 do
            // not.
            bool isBossWaveExtract = curWaveAtExtract > 0 && (curWaveAtExtract % 10 == 0);
            // Measured before cleanup, because CleanupWorldFull destroys the MonsterCore objects
            // this total is read from.
            int activeGroundValue = MonsterCore.TotalActiveGroundValue();

            if (isBossWaveExtract)
            {
                // Boss extract — drops stay where they are; only attack debris is cleared.
                CleanupCombatDebris();
            }
            else
            {
                CleanupWorldFull();
            }

            // Carry leftovers forward into the next run.
            carriedLeftoverCores = isBossWaveExtract ? activeGroundValue : 0;
        }
        else
        {
            CleanupWorldFull();
            carriedLeftoverCores = 0;

            // Death path: the pending overflow is lost with the fallen run, so the
            // next run starts with no carried-over modifiers.
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.ClearPendingOverflow();
            }
        }
        
        // Capture stats
        waveReached = waveManager != null ? waveManager.CurrentWave : 1;
        int level = PlayerStats.Instance != null ? PlayerStats.Instance.runLevel : 1;
        int cores = coresEarnedThisRun;
        // Pre-run values are taken before ProcessExtraction or ProcessDeath changes
        // MetaProgression, so the results bar can animate from them.
        int preRunCreditedLevel = MetaProgression.Instance != null ? MetaProgression.Instance.creditedLevel : 0;
        long preRunBanked = MetaProgression.Instance != null ? MetaProgression.Instance.permanentCores : 0;

        // Process run end
        if (MetaProgression.Instance != null)
        {
            // If MetaProgression is missing, lastRunResult keeps the previous run's values and
            // only the flags below are updated.
            if (wasExtraction)
            {
                lastRunResult = MetaProgression.Instance.ProcessExtraction(cores, level);
            }
            else
            {
                lastRunResult = MetaProgression.Instance.ProcessDeath(cores, level);
            }
        }

        // Tell the player *why* no cores banked when they died without extracting.
        lastRunResult.wasTreeDeath = !wasExtraction && reason == "Tree Destroyed";
        lastRunResult.wasAbandoned = !wasExtraction && reason == "Run Aborted";

        // Snapshot for results screen progress bar
        lastRunResult.preRunCreditedLevel = preRunCreditedLevel;
        lastRunResult.preRunBankedMC = preRunBanked;

        // Scrapper's Receipt - Pets: snapshot pet state for the results screen.
        if (PetSystem.Instance != null)
        {
            lastRunResult.petEquipped = PetSystem.Instance.IsAnyPetEquipped;
            lastRunResult.petPreRunLevel = PetSystem.Instance.PreRunOrbyLevel;
            lastRunResult.petPreRunXP = PetSystem.Instance.PreRunOrbyXP;
            lastRunResult.petPostRunLevel = PetSystem.Instance.EquippedPetLevel;
            lastRunResult.petPostRunXP = PetSystem.Instance.EquippedPetXP;
            lastRunResult.petXPGained = PetSystem.Instance.RunXPGained;
        }

        // Scrapper's Receipt - Loot: snapshot pre-run and post-run inventory
        // totals, then compute the delta.
        if (InventoryManager.Instance != null && RunLedger.Instance != null)
        {
            var postSnapshot = InventoryManager.Instance.GetOwnedSnapshot();
            var preSnapshot = RunLedger.Instance.GetPreRunInventory();
            lastRunResult.postRunInventorySnapshot = postSnapshot;
            lastRunResult.preRunInventorySnapshot = preSnapshot;
            // Only positive gains are listed; items used up or lost during the run do not appear.
            lastRunResult.itemsExtractedDelta = ComputeInventoryDelta(preSnapshot, postSnapshot);

            // Full inventory rows (type + tier) go to the ledger for the server.
            RunLedger.Instance.SetPostRunRows(InventoryManager.Instance.GetOwnedRows());
        }

        if (MetaProgression.Instance != null)
        {
            MetaProgression.Instance.RecordRunEnd(enemiesKilled, waveReached);
        }
        
        if (PlayerStats.Instance != null)
        {
            // Awarded after processing, because pointsAwarded is filled in by ProcessExtraction or
            // ProcessDeath.
            PlayerStats.Instance.AwardStatPoints(lastRunResult.pointsAwarded);
        }
        
        // Results music.
        MusicPlayer.Instance?.PlayResults(wasExtraction);

        // Show results screen.
        if (RunResultsUI.Instance != null)
        {
            float timeAlive = Time.time - gameStartTime;
            RunResultsUI.Instance.Show(lastRunResult, waveReached, enemiesKilled, timeAlive, level);
        }

        // Submit extraction to the server (fire-and-forget, updates UI when done).
        // Only submit if the player is authenticated with a wallet.
        if (WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated)
        {
            // Called after Show, so the "Submitting..." status and the later payout text land on a
            // visible results screen.
            SubmitExtractionAsync();
        }

        // Without a results screen the player would have no way to leave; the hub gets the result
        // directly, or a restart follows after 3 s.
        if (RunResultsUI.Instance == null)
        {
            // Failsafe: if RunResultsUI failed to initialize, go straight to
            // hub rather than stranding the player on a gameover scene.
            if (MainMenuUI.Instance != null)
            {
                // Back to title music.
                MusicPlayer.Instance?.PlayTitle();
                MainMenuUI.Instance.ShowHub(lastRunResult);
            }
            else
            {
                StartCoroutine(FallbackRestart());
            }
        }

        if (SaveStateManager.Instance != null)
        {
            // Saved last so the state reflects the processed run end.
            SaveStateManager.Instance.SaveState();
        }
    }

    private IEnumerator FallbackRestart()
    {
        // Realtime wait, because the run-ended pause may have stopped scaled time.
        yield return new WaitForSecondsRealtime(3f);
        ResetAndStartNewRun();
    }

    /// <summary>
    /// Full cleanup - destroys ALL spawned objects.
    /// </summary>
    private void CleanupWorldFull()
    {
        int destroyedCount = 0;

        // Build set of persistent objects to protect
        HashSet<GameObject> persistentObjects = new HashSet<GameObject>();
        // Anything carrying PersistTag is skipped by every destroy pass below.
        PersistTag[] persistentTags = FindObjectsByType<PersistTag>(FindObjectsSortMode.None);
        foreach (PersistTag tag in persistentTags)
        {
            persistentObjects.Add(tag.gameObject);
        }

        Debug.Log($"[GameManager] Protecting {persistentObjects.Count} persistent objects from cleanup");

        // Enemies come from the active-instance list rather than a scene search.

        // Clean up enemies via pooling (iterate backward: OnDestroy mutates the static list)
        System.Collections.Generic.IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        // Iterated from the end because returning an enemy removes it from the live ActiveEnemies
        // list; a forward loop would skip entries.
        for (int i = enemies.Count - 1; i >= 0; i--)
        {
            BaseEnemyAI enemy = enemies[i];
            if (enemy != null && !persistentObjects.Contains(enemy.gameObject))
            {
                enemy.ReturnToPool();
                destroyedCount++;
            }
        }

        // Clean up pooled packages (deaths, bites)
        if (PoolManager.Instance != null)
        {
            PoolManager.Instance.ReturnAllPickups();
            PoolManager.Instance.ReturnAllHitEffects();
            PoolManager.Instance.ReturnAllDeathShards();
            PoolManager.Instance.ReturnAllSpores();
        }

        // Loose XP orbs are destroyed rather than pooled.
        XPOrb[] orbs = FindObjectsByType<XPOrb>(FindObjectsSortMode.None);
        foreach (XPOrb orb in orbs)
        {
            if (orb != null && !persistentObjects.Contains(orb.gameObject))
            {
                UnityEngine.Object.Destroy(orb.gameObject);
                destroyedCount++;
            }
        }

        // Clean up core pickups
        MonsterCore[] extractCores = FindObjectsByType<MonsterCore>(FindObjectsSortMode.None);
        foreach (MonsterCore core in extractCores)
        {
            if (core != null && !persistentObjects.Contains(core.gameObject))
            {
                UnityEngine.Object.Destroy(core.gameObject);
                destroyedCount++;
            }
        }

        // Clean up health potions
        PotionPickup[] potions = FindObjectsByType<PotionPickup>(FindObjectsSortMode.None);
        foreach (PotionPickup potion in potions)
        {
            if (potion != null && !persistentObjects.Contains(potion.gameObject))
            {
                Destroy(potion.gameObject);
                destroyedCount++;
            }
        }

        // Clean up enemy sample pickups
        EnemySamplePickup[] samples = FindObjectsByType<EnemySamplePickup>(FindObjectsSortMode.None);
        foreach (EnemySamplePickup sample in samples)
        {
            if (sample != null && !persistentObjects.Contains(sample.gameObject))
            {
                Destroy(sample.gameObject);
                destroyedCount++;
            }
        }

        // Clean up destructible objects (destroy instead of pooling to prevent null references)
        DestructibleObject[] destructibles = FindObjectsByType<DestructibleObject>(FindObjectsSortMode.None);
        foreach (DestructibleObject obj in destructibles)
        {
            if (obj != null && !persistentObjects.Contains(obj.gameObject))
            {
                Destroy(obj.gameObject);
                destroyedCount++;
            }
        }
        
        // Clean up projectiles and tagged combat VFX, including wipe-only tags
        destroyedCount += CleanupProjectilesAndVFX(persistentObjects, includeWipeOnly: true);

        Debug.Log($"[GameManager] Full cleanup complete - destroyed {destroyedCount} objects");
    }

    /// <summary>
    /// Clears transient combat debris: pooled projectiles, dissolve meshes and objects
    /// tagged with CombatCleanupTag. With includeWipeOnly, objects tagged with
    /// PersistentCombatCleanupTag are destroyed too. Returns the number of destroyed objects.
    /// </summary>
    private int CleanupProjectilesAndVFX(HashSet<GameObject> persistentObjects, bool includeWipeOnly)
    {
        int destroyed = 0;

        // Return in-flight enemy projectiles to pool
        if (PoolManager.Instance != null)
        {
            PoolManager.Instance.ReturnAllProjectiles();
        }

        // Tear down any active dissolve meshes.
        BlockerDisintegration.ClearAll();

        CombatCleanupTag[] combatFx = FindObjectsByType<CombatCleanupTag>(FindObjectsSortMode.None);
        foreach (CombatCleanupTag tag in combatFx)
        {
            if (tag == null) continue;
            GameObject go = tag.gameObject;
            // A null set protects nothing; CleanupCombatDebris passes null on purpose.
            if (persistentObjects != null && persistentObjects.Contains(go)) continue;
            Destroy(go);
            destroyed++;
        }

        if (includeWipeOnly)
        {
            PersistentCombatCleanupTag[] persistentFx =
                FindObjectsByType<PersistentCombatCleanupTag>(FindObjectsSortMode.None);
            foreach (PersistentCombatCleanupTag tag in persistentFx)
            {
                if (tag == null) continue;
                GameObject go = tag.gameObject;
                if (persistentObjects != null && persistentObjects.Contains(go)) continue;
                Destroy(go);
                destroyed++;
            }
        }

        return destroyed;
    }

    /// <summary>Boss-extract cleanup. Clears attack debris only — drops + XP stay in place.</summary>
    private void CleanupCombatDebris()
    {
        // Drops, XP orbs and cores are untouched here, which is what lets boss-extract leftovers
        // carry into a continue.
        CleanupProjectilesAndVFX(null, includeWipeOnly: false);
    }

    /// <summary>True while the title screen is blocking the game from starting.</summary>
    public bool IsTitleScreenActive()
    {
        return waitingForTitleScreen;
    }

    public void StartRun(int fromWave, bool isContinue = false, bool skipBossAtEntry = false)
    {
        // Runs as a coroutine because setup waits a frame and may wait up to 10 s for the server
        // seed.
        StartCoroutine(StartRunCoroutine(fromWave, isContinue, skipBossAtEntry));
    }

    private IEnumerator StartRunCoroutine(int fromWave, bool isContinue, bool skipBossAtEntry)
    {
        // Reset per-run quest UI state so it doesn't leak across runs.
        if (QuestSystem.Instance != null)
            QuestSystem.Instance.ResetCurrentRunProgress();

        // Wrap the synchronous setup in try/finally so a thrown exception here
        // can never leave the game permanently paused.
        try
        {
            // For a continue, only remove combat debris; ground drops stay put.
            if (isContinue)
                CleanupCombatDebris();
            else
                CleanupWorldFull();

            if (waveManager != null)
            {
                waveManager.StopWaves();
                waveManager.ClearAllEnemies();
            }
            // Lift both pause sources: the boot pause and the run-ended pause.
            PauseManager.Instance.PopPause("boot");
            PauseManager.Instance.PopPause("runEnded");

            gameStartTime = Time.time;
            enemiesKilled = 0;
            waveReached = 1;
            coresEarnedThisRun = 0;
            // Fresh run (not a continue) starts with no carried leftovers. Continue
            // preserves the extract's carry.
            if (!isContinue)
                carriedLeftoverCores = 0;

            PlayerController3D player = FindFirstObjectByType<PlayerController3D>();
            if (player != null)
            {
                player.ResetForNewRun();
            }

            if (PlayerStats.Instance != null)
            {
                PlayerStats.Instance.StartNewRun();
            }

            if (playerHealth != null)
            {
                playerHealth.ResetHealth();
            }

            if (treeHealth != null)
            {
                // A run from a checkpoint or a tutorial tour fully resets the tree;
                // otherwise the tree goes back to its starting health.
                if (fromWave > 0 || TutorialManager.IsTourActive)
                    treeHealth.ResetHealth();
                else
                    treeHealth.ResetToStartingHealth();
            }

            if (ExperienceSystem.Instance != null)
            {
                ExperienceSystem.Instance.ResetProgression();
            }

            if (ResourceManager.Instance != null)
            {
                ResourceManager.Instance.ResetForNewRun();
            }

            if (InventoryManager.Instance != null)
            {
                // Clear any pending-overflow scratch from the previous run so it
                // doesn't leak into this one.
                InventoryManager.Instance.ClearPendingOverflow();
            }

            if (AttackSlotManager.Instance != null)
            {
                AttackSlotManager.Instance.ClearForNewRun();
            }
            
            RunHUD hud = FindFirstObjectByType<RunHUD>();
            if (hud != null)
            {
                StartCoroutine(hud.ResubscribeAll());
            }

            if (RunResultsUI.Instance != null)
            {
                RunResultsUI.Instance.Hide();
            }
            
            if (MainMenuUI.Instance != null)
            {
                MainMenuUI.Instance.Hide();
            }
            
            if (DeathRestartUI.Instance != null)
            {
                DeathRestartUI.Instance.Hide();
            }

            // Run music.
            if (MusicPlayer.Instance != null)
            {
                MusicPlayer.Instance.PlayRun();
            }

            // Destructibles spawn only on a fresh, non-tutorial run.
            if (!isContinue && !TutorialManager.IsTourActive)
            {
                // Skipped on continue, so a second set of crates is not stacked on the kept world.
                SpawnDestructibleObjects();
            }
        }
        catch (System.Exception)
        {
            // The finally block guarantees the unpause either way.
        }
        finally
        {
            // This restores timeScale=1 if anything above threw.
            if (PauseManager.Instance.IsPaused)
            {
                // Clears whatever pause is still active, including pauses pushed by other sources,
                // so the run never starts frozen.
                PauseManager.Instance.ForceUnpause();
                isPaused = false;
            }
        }

        // Wait a frame so the other systems finish their setup before the
        // waves start.
        yield return WaitCache.One;

        // Test mode: pre-stock bags each new run (after init + wave clear); not continue/checkpoint restore.
        GameBalanceConfig tsmCfg = GameBalanceConfig.Instance;
        if (tsmCfg != null && tsmCfg.bagSlotTestMode && InventoryManager.Instance != null)
            InventoryManager.Instance.FillBagsForTesting();

        // Scrapper's Receipt: reset RunLedger for the new run.
        if (RunLedger.Instance != null)
        {
            // Reset after the frame wait; CurrentRunId is read right after this for crash context
            // and for run_start.
            RunLedger.Instance.ResetForNewRun();
        }

        // Open the new run's scope for crash reports, keyed by the ledger's run id.
        CrashContextFeed.NowInRun();
        Game.Shell.Backend.CrashReporter.Context.RunStarted(
            RunLedger.Instance != null ? RunLedger.Instance.CurrentRunId : "");

        // The wave seed is fetched from the server at run start for
        // authenticated, non-tutorial runs; otherwise the canonical fallback
        // seed (0) is used.
        bool tutorialRun = TutorialManager.IsTourActive;
        ulong runSeed = 0UL;
        if (!tutorialRun && RunLedger.Instance != null && WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated)
        {
            string runId = RunLedger.Instance.CurrentRunId;
            var runStartTask = SupabaseClient.RunStartAsync(runId);
            float waitElapsed = 0f;
            const float runStartHardCap = 10f;
            // Waits up to 10 s of unscaled time, which still advances if timeScale is 0. The task
            // is not cancelled on timeout and simply goes unused.
            while (!runStartTask.IsCompleted && waitElapsed < runStartHardCap)
            {
                waitElapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            // False on both timeout and fault, so either case falls back to seed 0 without reading
            // Result.
            if (runStartTask.IsCompletedSuccessfully)
            {
                var result = runStartTask.Result;
                // The seed hex is stored in the ledger only when the server supplied one;
                // otherwise the ledger has no seed for this run.
                if (result != null && result.ok && !string.IsNullOrEmpty(result.run_seed_hex))
                {
                    runSeed = SplitMix64.ParseHex(result.run_seed_hex);
                    RunLedger.Instance.SetRunSeedHex(result.run_seed_hex);
                    Debug.Log($"[GameManager] run_start OK run_id={runId} seed={result.run_seed_hex}");
                }
                else
                {
                    Debug.LogWarning($"[GameManager] run_start returned no seed; canonical fallback. reason={result?.reason_code}");
                }
            }
            else
            {
                Debug.LogWarning($"[GameManager] run_start failed/timeout; canonical fallback for run={runId}");
            }
        }

        // The wave manager receives the run seed BEFORE the first wave fires.
        if (waveManager != null)
        {
            // Must be set before StartNewRun or BeginTutorialRun, so the first wave already uses
            // the server seed.
            waveManager.SetRunSeed(runSeed);
        }

        if (waveManager != null)
        {
            // Tour runs go through the tutorial path instead of the live wave loop.
            if (tutorialRun)
            {
                waveManager.BeginTutorialRun();
            }
            else
            {
                waveManager.StartNewRun(fromWave, skipBossAtEntry);
            }
        }

        // Tutorial controller takes over wave-spawn flow for tour runs.
        if (tutorialRun)
        {
            TutorialRunController.Begin(waveManager);
        }

        // Spawn equipped pet orby (Pets v2)
        if (PetSystem.Instance != null)
        {
            PlayerController3D playerForOrby = FindFirstObjectByType<PlayerController3D>();
            if (playerForOrby != null)
            {
                // The pet is spawned before its pre-run snapshot is taken below.
                PetSystem.Instance.SpawnEquippedPet(playerForOrby.transform);
            }
        }

        // Scrapper's Receipt - Pets: snapshot pet level/XP at run start.
        if (PetSystem.Instance != null)
        {
            PetSystem.Instance.CapturePreRunSnapshot();
        }

        // Scrapper's Receipt - Loot: capture inventory totals at run start.
        if (InventoryManager.Instance != null && RunLedger.Instance != null)
        {
            // Taken after the wave starts; EndRun compares the end-of-run inventory against this
            // snapshot.
            RunLedger.Instance.CapturePreRunInventory(InventoryManager.Instance.GetOwnedSnapshot());
        }
    }

    private static Dictionary<ShopItemType, int> ComputeInventoryDelta(
        Dictionary<ShopItemType, int> pre, Dictionary<ShopItemType, int> post)
    {
        var delta = new Dictionary<ShopItemType, int>();
        if (post == null) return delta;
        foreach (var kvp in post)
        {
            // Keys missing from pre count as 0. Example: pre {A:3}, post {A:5, B:2} gives {A:2,
            // B:2}; an item dropping from 3 to 1 is left out.
            int preQty = (pre != null && pre.TryGetValue(kvp.Key, out int q)) ? q : 0;
            int d = kvp.Value - preQty;
            if (d > 0) delta[kvp.Key] = d;
        }
        return delta;
    }
    
    public void ResetAndStartNewRun()
    {
        int startWave = 0;
        // Restart from the highest checkpoint wave reached.
        if (MetaProgression.Instance != null)
        {
            // Always a fresh run, starting from the highest checkpoint; 0 when MetaProgression is
            // missing.
            startWave = MetaProgression.Instance.highestCheckpointWave;
        }
        StartRun(startWave, false);
    }
    
    private void SpawnDestructibleObjects()
    {
        Vector3 treePos = Vector3.zero;
        TreeHealth tree = TreeHealth.Instance;
        if (tree != null)
        {
            treePos = tree.transform.position;
        }
        
        // Offsets are relative to the tree position, or to the origin when there is no tree: two
        // rows, 18 and 22 units toward -z.
        Vector3[] cratePositions = new Vector3[]
        {
            new Vector3(treePos.x - 6, 0, treePos.z - 18),
            new Vector3(treePos.x,     0, treePos.z - 18),
            new Vector3(treePos.x + 6, 0, treePos.z - 18),
            new Vector3(treePos.x - 4, 0, treePos.z - 22),
            new Vector3(treePos.x + 2, 0, treePos.z - 22),
            new Vector3(treePos.x + 8, 0, treePos.z - 22)
        };
        
        for (int i = 0; i < cratePositions.Length; i++)
        {
            GameObject obj = UIHelper.CreatePrimitive(PrimitiveType.Cube);
            obj.name = "DestructibleObject";
            // Raised by 0.5 so a unit cube rests on y = 0 instead of sinking halfway.
            obj.transform.position = cratePositions[i] + Vector3.up * 0.5f;
            obj.transform.localScale = new Vector3(1f, 1f, 1f);
            obj.AddComponent<DestructibleObject>();
        }

        // Training chest near the tree.
        TrainingChest.SpawnAt(new Vector3(treePos.x + 2, 0, treePos.z - 26));
    }
    
    public void AddEnemyKilled()
    {
        enemiesKilled++;
    }
    
    public void SetWaveReached(int wave)
    {
        // Never lowers the recorded wave; a smaller value is ignored until StartRunCoroutine
        // resets it to 1.
        waveReached = Mathf.Max(waveReached, wave);
    }
    
    public bool IsPaused()
    {
        return isPaused;
    }
    
    public float GetTimeAlive()
    {
        // Uses scaled Time.time, measured from the start of the current run.
        return Time.time - gameStartTime;
    }
    
    public int GetEnemiesKilled()
    {
        return enemiesKilled;
    }
    
    public int GetWaveReached()
    {
        return waveReached;
    }
    
    public RunEndResult GetLastRunResult()
    {
        return lastRunResult;
    }
    
    /// <summary>
    /// Returns the wave of the last extraction, or -1 if none is recorded.
    /// </summary>
    public int GetLastExtractedWave()
    {
        return lastExtractedWave;
    }
    
    /// <summary>
    /// Clears the last extracted wave tracker (call after using it).
    /// </summary>
    public void ClearLastExtractedWave()
    {
        lastExtractedWave = -1;
    }
}
