/*
 * Runs the main menu's singleton setup, hub show/hide, character stat screen, 3D preview model and
 * unlocks view. Awake keeps the first instance, builds every panel and hides them. ShowHub
 * recomputes the CC-per-MC rate from remote config and then the shop CC prices, starts sync
 * polling and pushes a pause. Hide undoes each of these steps. Stat buttons change pending points
 * on PlayerStats and redraw; Apply commits them and starts a server sync. BuildUnlocksView stores
 * grid cells by wave number, and RefreshUnlocksView later recolours them by those same keys.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance only; any later instance destroys its own GameObject.
    /// </summary>
    public static MainMenuUI Instance { get; private set; }
    /// <summary>
    /// Adds to the stored value instead of replacing it, so several drag events that arrive before
    /// it is read are summed.
    /// </summary>
    public void AddPreviewDragRotation(float degrees) => pendingPreviewDragX += degrees;

    /// <summary>
    /// Sets CC_PER_MC to (1 / rate) × (1 − discount/100). For example, a rate of 100 and a discount
    /// of 20 give 0.01 × 0.8 = 0.008. A rate of zero or below uses CC_PER_MC_FALLBACK and ignores
    /// the discount. A discount outside 0–99 is replaced by its fallback percentage.
    /// </summary>
    void RecalculateCcPerMcFromConfig()
    {
        int rate = RemoteStrings.GetInt("core_to_ccore_rate", CC_RATE_FALLBACK);
        int discount = RemoteStrings.GetInt("cc_discount_vs_mc_pct", CC_DISCOUNT_PCT_FALLBACK);
        if (rate <= 0) { CC_PER_MC = CC_PER_MC_FALLBACK; return; }
        if (discount < 0 || discount >= 100) discount = CC_DISCOUNT_PCT_FALLBACK;
        // The 1f literals keep this in float math; integer division would turn 1/rate into 0 for
        // any rate above 1.
        CC_PER_MC = (1f / rate) * (1f - discount / 100f);
    }

    /// <summary>
    /// Reads CC_PER_MC, so it must run after RecalculateCcPerMcFromConfig, as ShowHub orders them.
    /// A price of 250 at a rate of 0.008 gives 2 CC. Items with a zero or negative price get 0, and
    /// null slots are skipped.
    /// </summary>
    void RecalculateShopCcPrices()
    {
        if (shopInventory == null) return;
        for (int i = 0; i < shopInventory.Length; i++)
        {
            var item = shopInventory[i];
            if (item == null) continue;
            item.ccPrice = item.price > 0 ? (item.price * CC_PER_MC) : 0f;
        }
    }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // Destroys the whole duplicate GameObject and returns early, so the duplicate never
            // builds panels or subscribes to PlayerStats.
            Destroy(gameObject);
            return;
        }

        // Uses the built-in legacy runtime font, and falls back to Arial if that lookup returns
        // null.
        uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (uiFont == null)
            uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");

        // Cached here; SetHUDVisible tries the lookup again if it was null at Awake time.
        cachedUICanvas = GameObject.Find("UICanvas");

        // Subscribes only if PlayerStats already exists when Awake runs; nothing here retries the
        // subscription later.
        if (PlayerStats.Instance != null)
            PlayerStats.Instance.OnAttackSlotUnlocked += OnAttackSlotUnlocked;

        // Panels are built once and then hidden, so the menu stays invisible until ShowHub is
        // called.
        BuildAllPanels();
        HideAll();
    }

    /// <summary>
    /// A null result means the hub was opened without a run ending; the value is stored in
    /// lastResult.
    /// </summary>
    public void ShowHub(RunEndResult? result = null)
    {
        lastResult = result;
        isShowing = true;
        EdgeSurvive.CrashContextFeed.NowInMenu();
        Game.Shell.Backend.CrashReporter.Context.RunEnded();
        // Order matters: the rate must be recomputed before the shop prices that are derived from
        // it.
        RecalculateCcPerMcFromConfig();
        RecalculateShopCcPrices();
        TriggerSync(true);
        // The null check stops repeated ShowHub calls from starting a second polling loop; Hide
        // clears the handle so the next show can start it again.
        if (syncPollCoroutine == null)
            syncPollCoroutine = StartCoroutine(SyncPollLoop());

        // Uses the same "mainMenu" key that Hide pops, so each show/hide pair balances on the
        // pause stack.
        if (PauseManager.Instance != null)
            PauseManager.Instance.PushPause("mainMenu");

        if (menuCanvas != null) menuCanvas.SetActive(true);
        SetHUDVisible(false);
        HideAll();
        hubPanel.SetActive(true);
        RefreshHub();

        // Frees and shows the cursor so the menu can be used with a mouse.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        SelectButton(hubButtons, 0);
        ResetNavToHub();
        ShowTutorialOfferIfDue();
    }

    public void Hide()
    {
        isShowing = false;
        // Stopping the coroutine and nulling its handle together lets ShowHub's null check restart
        // polling later.
        if (syncPollCoroutine != null)
        {
            StopCoroutine(syncPollCoroutine);
            syncPollCoroutine = null;
        }
        if (syncOverlay != null) syncOverlay.SetActive(false);
        HideAll();
        if (menuCanvas != null) menuCanvas.SetActive(false);
        SetHUDVisible(true);
        if (selectionArrow != null) selectionArrow.SetActive(false);

        if (PauseManager.Instance != null)
            PauseManager.Instance.PopPause("mainMenu");
    }

    /// <summary>
    /// Turns the gameplay UICanvas off while the menu is shown and back on when it hides; if the
    /// canvas cannot be found, nothing happens.
    /// </summary>
    void SetHUDVisible(bool visible)
    {
        if (cachedUICanvas == null)
            cachedUICanvas = GameObject.Find("UICanvas");
        if (cachedUICanvas != null)
            cachedUICanvas.SetActive(visible);
    }

    public bool IsShowing() => isShowing;

    /// <summary>
    /// Builds the preview in one of three ways, in this priority: the current skin's prefab, clones
    /// of the tagged Player's renderers, or a plain cylinder. The parent is yawed 180 degrees.
    /// </summary>
    void CreatePreviewModel()
    {
        previewModel = new GameObject("PreviewModel");
        previewModel.transform.SetParent(previewRoot.transform, false);
        previewModel.transform.localPosition = Vector3.zero;
        previewModel.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

        bool loaded = false;
        var activeSkin = CharacterSkinManager.Instance != null ? CharacterSkinManager.Instance.CurrentSkin : null;
        if (activeSkin != null && activeSkin.modelPrefab != null)
        {
            GameObject model = Object.Instantiate(activeSkin.modelPrefab, previewModel.transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // Physics components are removed so the preview cannot collide or be moved by the
            // physics engine.
            foreach (var col in model.GetComponentsInChildren<Collider>())
                Object.Destroy(col);
            foreach (var rb in model.GetComponentsInChildren<Rigidbody>())
                Object.Destroy(rb);

            foreach (var anim in model.GetComponentsInChildren<Animator>())
            {
                anim.applyRootMotion = false;
                if (activeSkin.controller != null)
                    anim.runtimeAnimatorController = activeSkin.controller;
                if (activeSkin.avatarOverride != null)
                    anim.avatar = activeSkin.avatarOverride;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Unscaled time keeps the animator running regardless of Time.timeScale.
                // AlwaysAnimate stops it freezing when culled.
                anim.updateMode = AnimatorUpdateMode.UnscaledTime;
                anim.enabled = true;
            }

            // Keeps skinned bounds recalculated every frame, so animated poses are not clipped by
            // stale bounds.
            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                smr.updateWhenOffscreen = true;

            loaded = true;
        }
        else if (GameObject.FindGameObjectWithTag("Player") != null)
        {
            GameObject realPlayer = GameObject.FindGameObjectWithTag("Player");
            Renderer[] renderers = realPlayer.GetComponentsInChildren<Renderer>();
            foreach (var r in renderers)
            {
                // Only non-skinned renderers are cloned. A player made up only of skinned meshes
                // leaves loaded false and falls through to the cylinder.
                if (r is SkinnedMeshRenderer) continue;

                GameObject clone = Instantiate(r.gameObject);
                clone.transform.SetParent(previewModel.transform, false);
                // Converts each renderer's world pose into the player's local space, so the clones
                // keep their layout relative to the preview root. The world (lossy) scale is
                // copied as the local scale.
                clone.transform.localPosition = realPlayer.transform.InverseTransformPoint(r.transform.position);
                clone.transform.localRotation = Quaternion.Inverse(realPlayer.transform.rotation) * r.transform.rotation;
                clone.transform.localScale = r.transform.lossyScale;

                foreach (var col in clone.GetComponentsInChildren<Collider>())
                    Destroy(col);
                // Strips every script from the clone so gameplay behaviours do not run on the
                // preview copy.
                foreach (var script in clone.GetComponentsInChildren<MonoBehaviour>())
                    Destroy(script);

                loaded = true;
            }
        }

        if (!loaded)
        {
            GameObject fallback = UIHelper.CreatePrimitive(PrimitiveType.Cylinder);
            fallback.name = "FallbackCylinder";
            fallback.transform.SetParent(previewModel.transform, false);
            fallback.transform.localPosition = Vector3.zero;
            Collider c = fallback.GetComponent<Collider>();
            if (c != null) Destroy(c);

            Renderer rend = fallback.GetComponent<Renderer>();
            if (rend != null)
            {
                // Tries the URP unlit shader first and then Unlit/Color. If neither is found, the
                // primitive's default material stays, but its base colour is still set.
                Shader fallbackShader = Shader.Find("Universal Render Pipeline/Unlit");
                if (fallbackShader == null) fallbackShader = Shader.Find("Unlit/Color");
                if (fallbackShader != null)
                    rend.material = new Material(fallbackShader);
                MaterialHelper.SetBaseColor(rend, new Color(0.85f, 0.85f, 0.90f));
            }
        }
    }

    /// <summary>
    /// Redraws all eight stats, indexed 0–7 and cast to StatType. Each bar fills to total/100. With
    /// a total of 40 and 15 pending, the solid bar ends at 0.4 and the pending segment spans
    /// 0.4–0.55.
    /// </summary>
    void RefreshCharacterScreen()
    {
        if (PlayerStats.Instance == null) return;

        int pending = PlayerStats.Instance.SpendablePoints;
        float totalProgress = 0f;

        for (int i = 0; i < 8; i++)
        {
            int total = GetCharStatTotal(PlayerStats.Instance, i);
            float norm = total / 100f;
            // Sums unclamped per-stat fractions; their average after the loop drives the body tint
            // and glow.
            totalProgress += norm;

            if (charStatBarFills[i] != null)
            {
                RectTransform barRT = charStatBarFills[i].GetComponent<RectTransform>();
                barRT.anchorMax = new Vector2(Mathf.Clamp01(norm), 1f);
            }

            StatType type = (StatType)i;
            int localPending = PlayerStats.Instance.GetPendingStat(type);
            if (charStatPendingFills[i] != null)
            {
                RectTransform pendRT = charStatPendingFills[i].GetComponent<RectTransform>();
                if (localPending > 0)
                {
                    float pendingMaxNorm = Mathf.Clamp01((total + localPending) / 100f);
                    pendRT.anchorMin = new Vector2(Mathf.Clamp01(norm), 0f);
                    pendRT.anchorMax = new Vector2(pendingMaxNorm, 1f);
                }
                else
                {
                    pendRT.anchorMin = Vector2.zero;
                    pendRT.anchorMax = new Vector2(0f, 1f);
                }
            }

            if (charStatLevelTexts[i] != null)
            {
                int totalWithPending = total + localPending;
                // Shows "MAX" once committed plus pending points reach
                // PlayerStats.MAX_STAT_POINTS.
                charStatLevelTexts[i].text = totalWithPending >= PlayerStats.MAX_STAT_POINTS ? "MAX" : totalWithPending.ToString();
                charStatLevelTexts[i].color = localPending > 0 ? InvGreen : InvInk;
            }
            if (charStatPlusButtons[i] != null)
            {
                // Plus stays visible while this stat has pending points, even after the pool runs
                // out, but it can only be clicked while spendable points remain.
                charStatPlusButtons[i].gameObject.SetActive(pending > 0 || localPending > 0);
                charStatPlusButtons[i].interactable = pending > 0;
            }
            if (charStatMinusButtons[i] != null)
            {
                charStatMinusButtons[i].gameObject.SetActive(localPending > 0);
                charStatMinusButtons[i].interactable = localPending > 0;
            }
        }
        totalProgress /= 8f;

        // pendingPointsUsed drives both the label and the Apply button. For example, 1 gives "+1
        // point pending" and 3 gives "+3 points pending".
        int selectedCount = PlayerStats.Instance.pendingPointsUsed;
        if (selectedCount > 0)
        {
            charPendingText.text = $"+{selectedCount} point{(selectedCount > 1 ? "s" : "")} pending";
            charPendingText.color = InvGoldText;
        }
        else
        {
            charPendingText.text = "";
        }
        if (charApplyButton != null)
        {
            charApplyButton.interactable = selectedCount > 0;
        }

        // Color.Lerp clamps its t value. An average progress of 0.5 gives a tint of (0.65, 0.575,
        // 0.3). The model image then moves only 20% from white toward that tint.
        Color bg = new Color(0.3f, 0.3f, 0.4f);
        Color glow = new Color(1.0f, 0.85f, 0.2f);
        Color bodyTint = Color.Lerp(bg, glow, totalProgress);
        if (charModelDisplay != null)
        {
            charModelDisplay.color = Color.Lerp(Color.white, bodyTint, 0.2f);
        }

        if (charGlow != null)
            charGlow.color = new Color(bodyTint.r, bodyTint.g, bodyTint.b, 0.2f + totalProgress * 0.3f);

        // The count label uses DisplayStatPoints, while the plus buttons above are gated by
        // SpendablePoints.
        int displayPoints = PlayerStats.Instance.DisplayStatPoints;
        if (charPointsText != null)
        {
            charPointsText.text = "STAT POINTS";
        }
        if (charPointsCountText != null)
        {
            charPointsCountText.text = displayPoints.ToString();
            charPointsCountText.color = displayPoints > 0 ? InvGreen : InvMuted;
        }
        if (charPointsText != null)
        {
            charPointsText.color = displayPoints > 0 ? InvGreen : InvMuted;
        }

        if (charIdentityText != null && MetaProgression.Instance != null)
        {
            int wave = MetaProgression.Instance.highestWaveReached;
            int kills = MetaProgression.Instance.lifetimeEnemiesKilled;
            int lvl = MetaProgression.Instance.creditedLevel;
            // The N0 format adds thousands separators to the kill count.
            charIdentityText.text = $"Highest Wave: {wave}   |   Enemies Defeated: {kills:N0}   |   Credited Lv: {lvl}";
        }

        RefreshStatHighlight();
    }

    /// <summary>
    /// Rejects indices outside the eight stats and redraws only when AddPendingPoint reports a
    /// change.
    /// </summary>
    void OnStatPlusClicked(int charIndex)
    {
        if (charIndex < 0 || charIndex >= 8) return;
        StatType target = (StatType)charIndex;

        if (PlayerStats.Instance != null)
        {
            if (PlayerStats.Instance.AddPendingPoint(target))
            {
                RefreshCharacterScreen();
            }
        }
    }

    void OnStatMinusClicked(int charIndex)
    {
        if (charIndex < 0 || charIndex >= 8) return;
        StatType target = (StatType)charIndex;

        if (PlayerStats.Instance != null)
        {
            if (PlayerStats.Instance.RemovePendingPoint(target))
            {
                RefreshCharacterScreen();
            }
        }
    }

    /// <summary>
    /// Commits pending points, redraws, then starts the server sync. The task is not awaited, so
    /// the UI does not wait on the network call.
    /// </summary>
    void OnApplyStatsClicked()
    {
        if (PlayerStats.Instance != null)
        {
            PlayerStats.Instance.ApplyPendingStats();
            RefreshCharacterScreen();
            SyncStatsToServerAsync();
        }
    }

    /// <summary>
    /// Sends nothing if points were spent in sandbox, if there is no WalletManager, or if the
    /// wallet is unauthenticated. Otherwise it sends all nine permanent stat totals plus the
    /// unspent points, with a new GUID string as the operation id on every call.
    /// </summary>
    private async Task SyncStatsToServerAsync()
    {
        var stats = PlayerStats.Instance;
        if (stats == null) return;
        if (stats.SandboxPointSpent) return;
        if (WalletManager.Instance == null) return;
        if (!WalletManager.Instance.IsAuthenticated) return;

        string opId = System.Guid.NewGuid().ToString();
        await SupabaseClient.SpendStatPointsAsync(
            stats.permanentSTR, stats.permanentVIT, stats.permanentSPD,
            stats.permanentDEX, stats.permanentINT, stats.permanentPER,
            stats.permanentDEF, stats.permanentEVA, stats.permanentFAVOR,
            stats.unspentStatPoints,
            opId);
    }

    /// <summary>
    /// Replaces the preview with a fresh model for the now-current skin and reframes the camera.
    /// </summary>
    void HandlePreviewSkinChanged(CharacterSkinDef skin)
    {
        if (previewModel != null) Destroy(previewModel);
        CreatePreviewModel();
        FramePreviewCamera();
    }

    /// <summary>
    /// All positions are anchor fractions of the container, so the layout scales with its size. The
    /// boss grid is 8 columns × 5 rows, giving 40 cells for waves 5 through 200.
    /// </summary>
    void BuildUnlocksView()
    {
        Transform v = unlocksViewContainer.transform;

        MakeTextClean("UnlocksTitle", v, 0.05f, 0.85f, 0.95f, 0.91f,
            "UNLOCKS", 32, TextAnchor.MiddleLeft, InvInk).fontStyle = FontStyle.Bold;
        MakeTextClean("UnlocksHint", v, 0.05f, 0.81f, 0.95f, 0.85f,
            "Everything you have earned across runs.", 16, TextAnchor.MiddleLeft, InvSubText).fontStyle = FontStyle.Italic;

        MakeTextClean("LicenseHeader", v, 0.05f, 0.74f, 0.95f, 0.79f,
            "ADVENTURER'S LICENSE", 20, TextAnchor.MiddleLeft, InvViolet).fontStyle = FontStyle.Bold;
        unlocksLicenseBadge = new GameObject("LicenseBadge");
        unlocksLicenseBadge.transform.SetParent(v, false);
        RectTransform licRT = unlocksLicenseBadge.AddComponent<RectTransform>();
        licRT.anchorMin = new Vector2(0.05f, 0.66f);
        licRT.anchorMax = new Vector2(0.95f, 0.74f);
        licRT.offsetMin = Vector2.zero; licRT.offsetMax = Vector2.zero;
        Image licImg = unlocksLicenseBadge.AddComponent<Image>();
        licImg.color = UNLOCKS_LOCKED_COLOR;
        Outline licOut = unlocksLicenseBadge.AddComponent<Outline>();
        licOut.effectColor = UNLOCKS_BORDER_DIM;
        licOut.effectDistance = new Vector2(2, -2);
        unlocksLicenseText = MakeTextClean("LicenseText", unlocksLicenseBadge.transform,
            0.02f, 0f, 0.98f, 1f,
            "G LICENSE - LOCKED", 22, TextAnchor.MiddleLeft, InvSubText);
        unlocksLicenseText.fontStyle = FontStyle.Bold;

        MakeTextClean("BossHeader", v, 0.05f, 0.59f, 0.65f, 0.64f,
            "BOSS WAVE MILESTONES", 20, TextAnchor.MiddleLeft, InvViolet).fontStyle = FontStyle.Bold;
        unlocksBossSummary = MakeTextClean("BossSummary", v, 0.65f, 0.59f, 0.95f, 0.64f,
            "0 / 40 cleared", 18, TextAnchor.MiddleRight, InvSubText);

        unlocksBossGrid = new GameObject("BossGrid");
        unlocksBossGrid.transform.SetParent(v, false);
        RectTransform gridRT = unlocksBossGrid.AddComponent<RectTransform>();
        gridRT.anchorMin = new Vector2(0.05f, 0.20f);
        gridRT.anchorMax = new Vector2(0.95f, 0.58f);
        gridRT.offsetMin = Vector2.zero; gridRT.offsetMax = Vector2.zero;
        const int cols = 8;
        const int rows = 5;
        for (int i = 0; i < cols * rows; i++)
        {
            int row = i / cols;
            int col = i % cols;
            // For example, i = 9 gives row 1, column 1 and wave 50. Its cell spans x 0.125–0.25
            // and y 0.6–0.8 before the small insets below.
            int wave = (i + 1) * 5;
            float xMin = col / (float)cols;
            float xMax = (col + 1) / (float)cols;
            float yMin = 1f - (row + 1) / (float)rows;
            float yMax = 1f - row / (float)rows;

            GameObject cell = new GameObject($"BossCell_{wave}");
            cell.transform.SetParent(unlocksBossGrid.transform, false);
            RectTransform cellRT = cell.AddComponent<RectTransform>();
            cellRT.anchorMin = new Vector2(xMin + 0.005f, yMin + 0.01f);
            cellRT.anchorMax = new Vector2(xMax - 0.005f, yMax - 0.01f);
            cellRT.offsetMin = Vector2.zero; cellRT.offsetMax = Vector2.zero;
            Image cellImg = cell.AddComponent<Image>();
            cellImg.color = UNLOCKS_LOCKED_COLOR;
            Outline cellOut = cell.AddComponent<Outline>();
            cellOut.effectColor = UNLOCKS_BORDER_DIM;
            cellOut.effectDistance = new Vector2(1.5f, -1.5f);

            Text label = MakeTextClean("Label", cell.transform,
                0f, 0f, 1f, 1f,
                $"W{wave}", 14, TextAnchor.MiddleCenter, InvMuted);
            label.fontStyle = FontStyle.Bold;
            label.raycastTarget = false;

            // Both dictionaries are keyed by wave number, and RefreshUnlocksView looks cells up by
            // these same keys.
            unlocksBossCells[wave] = cellImg;
            unlocksBossLabels[wave] = label;
        }

        MakeTextClean("SkinsHeader", v, 0.05f, 0.13f, 0.95f, 0.18f,
            "CHARACTER SKINS", 20, TextAnchor.MiddleLeft, InvViolet).fontStyle = FontStyle.Bold;
        unlocksSkinsRow = new GameObject("SkinsRow");
        unlocksSkinsRow.transform.SetParent(v, false);
        RectTransform skinsRT = unlocksSkinsRow.AddComponent<RectTransform>();
        skinsRT.anchorMin = new Vector2(0.05f, 0.04f);
        skinsRT.anchorMax = new Vector2(0.95f, 0.13f);
        skinsRT.offsetMin = Vector2.zero; skinsRT.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Clears the old buttons and makes one button per skin, dividing the row width evenly between
    /// them.
    /// </summary>
    void RebuildSkinsRow()
    {
        if (unlocksSkinsRow == null) return;

        // Iterates from the last child down; Destroy is deferred in Unity, so the old buttons are
        // removed at the end of the frame.
        for (int i = unlocksSkinsRow.transform.childCount - 1; i >= 0; i--)
            Object.Destroy(unlocksSkinsRow.transform.GetChild(i).gameObject);

        var mgr = CharacterSkinManager.Instance;
        // A missing manager gives an empty array, and the row then shows only the "No skins
        // loaded." text.
        var skins = mgr != null ? mgr.LoadAllSkins() : new CharacterSkinDef[0];
        if (skins == null || skins.Length == 0)
        {
            MakeTextClean("SkinsEmpty", unlocksSkinsRow.transform, 0f, 0f, 1f, 1f,
                "No skins loaded.", 16, TextAnchor.MiddleLeft, InvMuted);
            return;
        }

        string activeId = mgr.CurrentSkin != null ? mgr.CurrentSkin.id : "";

        int n = Mathf.Max(1, skins.Length);
        // For example, with four skins segW is 0.25, so skin 1 spans 0.255–0.495 after the 0.005
        // gaps.
        float segW = 1f / n;
        for (int i = 0; i < skins.Length; i++)
        {
            var skin = skins[i];
            bool isActive = skin.id == activeId;
            bool isOwned = skin.unlockedByDefault || IsSkinOwned(skin.id);
            float xMin = i * segW + 0.005f;
            float xMax = (i + 1) * segW - 0.005f;

            // Colour and caption follow the same priority: equipped first, then owned, then locked
            // with its CC cost.
            Color fill = isActive ? new Color(0.30f, 0.95f, 0.55f, 0.95f)
                       : isOwned ? new Color(0.25f, 0.55f, 0.85f, 0.95f)
                                 : new Color(0.45f, 0.30f, 0.55f, 0.95f);

            string caption = isActive ? skin.displayName.ToUpperInvariant() + "\n✓ EQUIPPED"
                              : isOwned  ? skin.displayName.ToUpperInvariant() + "\n✓ OWNED - TAP TO EQUIP"
                              : $"{skin.displayName.ToUpperInvariant()}\n{skin.unlockCost} CC";

            // Each button's lambda binds its own skin instance for the click handler.
            CharacterSkinDef captured = skin;
            MakeButton($"SkinBtn_{skin.id}", unlocksSkinsRow.transform,
                xMin, 0.05f, xMax, 0.95f, caption, fill,
                () => OnSkinButtonClicked(captured), 20);
        }
    }

    /// <summary>
    /// Returns false when MetaProgression is absent; skins marked unlockedByDefault are checked
    /// separately by the callers.
    /// </summary>
    bool IsSkinOwned(string skinId)
    {
        return MetaProgression.Instance != null && MetaProgression.Instance.IsSkinOwned(skinId);
    }

    public void MarkSkinOwnedLocally(string skinId)
    {
        if (MetaProgression.Instance != null) MetaProgression.Instance.ApplyLocalSkinUnlock(skinId);
    }

    /// <summary>
    /// An owned skin is equipped, and the preview and skins row are rebuilt to match. An unowned
    /// skin sends the player to the store's cosmetic section instead.
    /// </summary>
    void OnSkinButtonClicked(CharacterSkinDef skin)
    {
        if (skin == null) return;
        bool owned = skin.unlockedByDefault || IsSkinOwned(skin.id);
        if (owned)
        {
            if (CharacterSkinManager.Instance != null)
                CharacterSkinManager.Instance.EquipSkin(skin);
            if (previewModel != null) Destroy(previewModel);
            CreatePreviewModel();
            FramePreviewCamera();
            RebuildSkinsRow();
            return;
        }
        Navigate(MenuScreen.Store);
        SwitchStoreSection(StoreSec.Cosmetic);
    }

    void RefreshUnlocksView()
    {
        // Runs before the QuestSystem check, so skins still refresh if Ensure returns null.
        RebuildSkinsRow();

        QuestSystem q = QuestSystem.Ensure();
        if (q == null) return;

        if (unlocksLicenseBadge != null && unlocksLicenseText != null)
        {
            var img = unlocksLicenseBadge.GetComponent<Image>();
            var outline = unlocksLicenseBadge.GetComponent<Outline>();
            if (q.HasGLicense)
            {
                if (img != null) img.color = UNLOCKS_LIT_COLOR;
                if (outline != null) outline.effectColor = UNLOCKS_BORDER_GOLD;
                unlocksLicenseText.text = $"G LICENSE - UNLOCKED  (Rank {q.CurrentRank})";
                unlocksLicenseText.color = Color.white;
            }
            else
            {
                if (img != null) img.color = UNLOCKS_LOCKED_COLOR;
                if (outline != null) outline.effectColor = UNLOCKS_BORDER_DIM;
                unlocksLicenseText.text = "G LICENSE - LOCKED  (complete the Proving Quest)";
                unlocksLicenseText.color = InvSubText;
            }
        }

        var rewards = q.BossKillRewards;
        // Indexes reward rows by wave; if two rows share a wave, the later one wins.
        Dictionary<int, SupabaseClient.BossKillRewardRow> byWave = new Dictionary<int, SupabaseClient.BossKillRewardRow>();
        for (int i = 0; rewards != null && i < rewards.Count; i++)
        {
            byWave[rewards[i].wave] = rewards[i];
        }
        int clearedCount = 0;
        for (int i = 0; i < 40; i++)
        {
            int wave = (i + 1) * 5;
            // Skips waves whose cells were never built, for example before BuildUnlocksView has
            // run.
            if (!unlocksBossCells.TryGetValue(wave, out Image cellImg)) continue;
            if (!unlocksBossLabels.TryGetValue(wave, out Text label)) continue;

            // Only rows with status "completed" light a cell and count toward the summary.
            if (byWave.TryGetValue(wave, out var row) && row.status == "completed")
            {
                clearedCount++;
                cellImg.color = UNLOCKS_LIT_COLOR;
                var outline = cellImg.GetComponent<Outline>();
                if (outline != null) outline.effectColor = UNLOCKS_BORDER_GOLD;
                // Converts dust units to CC at one million per CC; for example, 2,500,000 dust
                // shows as "2.50".
                double cc = row.ccore_amount_dust / 1_000_000.0;
                label.text = $"W{wave}\n{cc:F2}";
                label.color = Color.white;
            }
            else
            {
                cellImg.color = UNLOCKS_LOCKED_COLOR;
                var outline = cellImg.GetComponent<Outline>();
                if (outline != null) outline.effectColor = UNLOCKS_BORDER_DIM;
                label.text = $"W{wave}";
                label.color = InvMuted;
            }
        }
        // Shows how many of the 40 wave cells were lit in the loop above.
        if (unlocksBossSummary != null)
            unlocksBossSummary.text = $"{clearedCount} / 40 cleared";
    }
}
