/*
 * Handles the store's Y-Bot preview and purchase feedback, and the first-run tutorial that is
 * offered from the main menu. A Y-Bot purchase awaits a backend status code and turns it into a
 * short-lived toast on the store panel; a coroutine destroys each toast after 2.5 seconds of real
 * time. The tutorial half builds one ordered list of steps: guild and contract steps, the steps
 * from TutorialRunController, then the town and Guild steps. Each step pairs a completion
 * predicate over live menu and game state with optional enter and complete hooks. The offer modal
 * starts the tour with a freshly built list. The tutorialWantsSignUp and tutorialOfferNeverTicked
 * fields are shared state that these hooks and buttons set.
 */
using Solana.Unity.SDK;
using Solana.Unity.Wallet;
using System.Collections;
using System.Collections.Generic;
using Solana.Unity.Rpc.Builders;
using Game.Shell.Backend;
using Game.View.Audio;
using UnityEngine;
using UnityEngine.EventSystems;
using Game.Platform;
using UnityEngine.UI;

public partial class MainMenuUI : MonoBehaviour
{
        /// <summary>
        /// Makes sure the preview render texture and camera exist, then places a RawImage showing
        /// that texture inside the card. The anchors stretch it over 30–92% of the card's width and
        /// 30–66% of its height. It returns without adding anything if there is no texture or no
        /// card.
        /// </summary>
        private void AttachStoreSkinPreview(GameObject card)
    {
        EnsureStoreSkinPreview();
        if (storeSkinRT == null || card == null) return;
        GameObject previewGo = new GameObject("YBotPreview", typeof(RectTransform), typeof(RawImage));
        previewGo.transform.SetParent(card.transform, false);
        RectTransform itr = previewGo.GetComponent<RectTransform>();
        itr.anchorMin = new Vector2(0.30f, 0.30f);
        itr.anchorMax = new Vector2(0.92f, 0.66f);
        itr.offsetMin = Vector2.zero;
        itr.offsetMax = Vector2.zero;
        RawImage ri = previewGo.GetComponent<RawImage>();
        ri.texture = storeSkinRT;
        // The preview is not a raycast target, so pointer events pass to the card beneath it.
        ri.raycastTarget = false;
        // The preview camera is switched on only while the store panel is active in the hierarchy.
        if (storeSkinCam != null && storePanel != null && storePanel.activeInHierarchy) storeSkinCam.enabled = true;
    }
    /// <summary>
    /// Awaits a nullable status code. A null result and any code other than 200, 402 or 409 get the
    /// generic failure toast, because comparing a null int? with a number is false.
    /// </summary>
    private async void OnYbotPurchaseClicked()
    {
        int? resp = await BackendClient.YBotPurchase();
        if (resp == 200)
        {
            // The owned flag is set and saved before the refresh calls, so the home preview and
            // the store button read the new unlocked state.
            BackendClient.yBotOwnedLocal = true;
            BackendClient.SaveUnlocks();
            RefreshHomePreview();
            RefreshStoreYBotButton();
            ShowStoreToast("Y-BOT UNLOCKED!");
            return;
        }
        if (resp == 402) ShowStoreToast("NOT ENOUGH CRYSTAL CORES");
        else if (resp == 409) ShowStoreToast("ALREADY UNLOCKED");
        else ShowStoreToast("PURCHASE FAILED, TRY AGAIN");
    }
    /// <summary>
    /// Builds a dark toast in the lower middle of the store panel, over 34–66% of its width and
    /// 8–17% of its height. Nothing happens if there is no store panel. Each call adds a new toast
    /// and leaves earlier ones in place, so quick repeated purchases stack toasts at the same spot
    /// until each one's timer runs out.
    /// </summary>
    private void ShowStoreToast(string text)
    {
        if (storePanel == null) return;
        GameObject toastGo = new GameObject("StorePurchaseToast", typeof(RectTransform), typeof(Image));
        toastGo.transform.SetParent(storePanel.transform, false);
        RectTransform ar = toastGo.GetComponent<RectTransform>();
        ar.anchorMin = new Vector2(0.34f, 0.08f); ar.anchorMax = new Vector2(0.66f, 0.17f);
        ar.offsetMin = Vector2.zero; ar.offsetMax = Vector2.zero;
        Image ai = toastGo.GetComponent<Image>(); ai.color = new Color(0.08f, 0.10f, 0.14f, 0.92f);
        ai.raycastTarget = false;
        GameObject br = new GameObject("Border", typeof(RectTransform), typeof(Image));
        // Moving the border to sibling index 0 puts it first among the toast's children, so the
        // label is drawn over it.
        br.transform.SetParent(toastGo.transform, false); br.transform.SetSiblingIndex(0);
        RectTransform brt = br.GetComponent<RectTransform>();
        brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
        // Offsets of 2 units past every edge make the border reach just beyond the toast's
        // rectangle.
        brt.offsetMin = new Vector2(-2f, -2f); brt.offsetMax = new Vector2(2f, 2f);
        Image brb = br.GetComponent<Image>(); brb.color = new Color(0.45f, 0.85f, 1f, 0.95f);
        brb.raycastTarget = false;
        Text t = MakeText("Label", toastGo.transform, 0.04f, 0.10f, 0.96f, 0.90f, text, 30, TextAnchor.MiddleCenter, new Color(0.85f, 0.95f, 1f));    
        // MakeText can give null here, so the bold style is only set when a label came back.
        if (t != null) t.fontStyle = FontStyle.Bold;
        StartCoroutine(DismissStoreToast(toastGo, 2.5f));
    }
    private IEnumerator DismissStoreToast(GameObject go, float seconds)
    {
        // Real-time waiting ignores Time.timeScale, so a paused game still clears the toast.
        yield return new WaitForSecondsRealtime(seconds);
        // The null check covers a toast that was already destroyed along with the store panel,
        // which Unity reports as null.
        if (go != null) Destroy(go);
    }
    /// <summary>
    /// Both pass buttons only show a toast and make no purchase.
    /// </summary>
    private void OnLifetimePassClicked() { ShowStoreToast("LIFETIME PASS COMING SOON"); }
    private void OnSeasonalPassClicked() { ShowStoreToast("SEASONAL PASS COMING SOON"); }
    /// <summary>
    /// Resets tutorialWantsSignUp each time it builds the list. Steps are appended in play order.
    /// </summary>
    private List<TutorialStep> BuildTutorialSteps()
    {
        List<TutorialStep> s = new List<TutorialStep>();
        tutorialWantsSignUp = false;

        // ACT 1+2, free play and learn to fight. These steps are real gameplay
        // (open the Guild, take the free contract in Slime Culling, start a run) that
        // completes by detecting the player actually doing it, no forced navigation.
        s.Add(TutorialStep.TapButton("act1_open_guild", "GuildBtn",
            () => guildPanel != null && guildPanel.activeSelf,
            "Hi there! I'm Sprout, I look after the Great Tree.",
            "I'll show you how to survive out here in the grove.",
            "First thing, work. Tap the Adventurer's Guild."));
        s.Add(TutorialStep.TapButton("act1_open_quests", "GuildQuestsTile",
            () => guildQuestsPanel != null && guildQuestsPanel.activeSelf,
            "The Guild posts its jobs here. Open the Quests board."));
        // Also completes if the contract is already active, so a player who already holds it is
        // not stuck on this step.
        s.Add(TutorialStep.TapButton("act1_open_quest_card", TutorialAnchors.QuestCardKey(TutorialQuestKey),
            () => (questDetailModal != null && questDetailModal.activeSelf) || (QuestSystem.Instance != null && QuestSystem.Instance.HasActiveContract(TutorialQuestKey)),
            "Here's a good one, a slime cull. Tap the contract to read it."));
        // The contract detail's Accept button gets a fixed rest position for the hand.
        s.Add(TutorialStep.TapButton("act1_accept_quest", "QuestDetailAccept",
            () => (QuestSystem.Instance != null && QuestSystem.Instance.HasActiveContract(TutorialQuestKey)) || TutorialManager.ReplayPractice,
            "Take the contract. Your first one's free, go on.").RestAt(0.74f, 0.30f));
        // Completes once IsShowing() returns false. Its enter hook first navigates home, where the
        // DefendBtn target is.
        TutorialStep sEnter = TutorialStep.TapButton("act1_start_run", "DefendBtn",
            () => !IsShowing(),
            "Now let's head out into the grove.",
            "Tap Fresh Run to go.");
        sEnter.onEnter = () => NavGoHome();
        s.Add(sEnter);

        // Fight + level up + pick a power.
        s.AddRange(TutorialRunController.BuildSteps());

        // Acts 3 and 4: the reward beats back at the Inn, the bag test (buy a
        // potion, equip it), the Crystal Core convert, then the
        // Proving Quest into the Guild.
        s.AddRange(BuildTownSteps());

        return s;
    }
    /// <summary>
    /// The results-screen beats come first, then the turn-in, the stat point, the potion buy and
    /// equip, a convert tip, and the Proving Quest steps that end the tour.
    /// </summary>
    private List<TutorialStep> BuildTownSteps()
    {
        List<TutorialStep> s = new List<TutorialStep>();

        // ACT 3, the reward beats back at the results screen, one per reward card.
        TutorialStep homeA = TutorialStep.Say("act3_home_a",
            "You made it back through the portal, and your cores and your cull came with you.");
        // The first results beat turns on the tutorial hold on RunResultsUI, and the pivot step
        // turns it off. The four beats between them run with the hold on.
        homeA.onEnter = () => { if (RunResultsUI.Instance != null) RunResultsUI.Instance.SetTutorialHold(true); };
        homeA.target = TutorialStep.TargetKind.Anchor; homeA.anchorKey = "ResultsHero";
        s.Add(homeA.RestAt(0.5f, 0.16f).RestPetAt(0.22f, 0.17f));
        // Beats A, B and C each call TutorialOpenGate with their own value when they complete.
        // Beat D opens nothing.
        homeA.onComplete = () => RunResultsUI.Instance?.TutorialOpenGate(3);
        TutorialStep homeB = TutorialStep.Say("act3_home_b",
            "Every core is fuel for what's next. The Guild saw your five slimes fall,",
            "and it pays out for a finished cull.").RestAt(0.5f, 0.16f).RestPetAt(0.22f, 0.17f);
        homeB.target = TutorialStep.TargetKind.Anchor; homeB.anchorKey = "ResultsLeft"; homeB.onComplete = () => RunResultsUI.Instance?.TutorialOpenGate(5);
        s.Add(homeB);
        TutorialStep homeC = TutorialStep.Say("act3_home_c",
            "And you leveled up, the level you reached sticks for good,",
            "and new powers unlock as you climb.",
            "Some runs bring more: NFTs, pets, characters, upgrade cards. They land here too.").RestAt(0.5f, 0.16f).RestPetAt(0.22f, 0.17f);
        homeC.target = TutorialStep.TargetKind.Anchor; homeC.anchorKey = "ResultsRight"; homeC.onComplete = () => RunResultsUI.Instance?.TutorialOpenGate(6);
        s.Add(homeC);
        TutorialStep homeD = TutorialStep.Say("act3_home_d",
            "And the fight toughened you up, your strength grew, and that's yours to keep.").RestAt(0.5f, 0.16f).RestPetAt(0.22f, 0.17f);
        homeD.target = TutorialStep.TargetKind.Anchor; homeD.anchorKey = "ResultsStats";
        s.Add(homeD);
        // The reverse of the earlier start-run step: it completes when IsShowing() returns true.
        TutorialStep homePivot = TutorialStep.DoAction("act3_home",
            () => IsShowing(),
            "Now hold to head back, and I'll walk you to the Guild to grab your pay.");
        homePivot.onEnter = () => { if (RunResultsUI.Instance != null) RunResultsUI.Instance.SetTutorialHold(false); };
        s.Add(homePivot.PlayBeat());

        // Act 3 proper: turn in the contract and collect the core reward.
        TutorialStep turnIn = TutorialStep.TapButton("act3_turn_in", TutorialAnchors.TurnInKey(TutorialQuestKey),
            () => QuestSystem.Instance != null && !QuestSystem.Instance.HasActiveContract(TutorialQuestKey),
            "The Guild pays for finished jobs, and your cull's already on its books.",
            "Turn in Slime Culling and collect your Monster Cores.").SimulateOnReplay();
        turnIn.onEnter = () => Navigate(MenuScreen.GuildQuests);
        s.Add(turnIn);

        // The spending half: a stat point, then the bag test with a free first potion.
        TutorialStep addPoint = TutorialStep.TapButton("act3_add_point", "CharStatPlus",
            () => PlayerStats.Instance != null && PlayerStats.Instance.pendingPointsUsed > 0,
            "Cores you spend, but the strength you earn is yours for good. That run left you a",
            "point. Add it to your Strength, tap the +.");
        // Lend a practice point when needed (see PlayerStats.LendSandboxPoint).
        addPoint.onEnter = () => {
            PlayerStats ps = PlayerStats.Instance;
            // grantPending is true only while real grants are allowed and no "point" grant has
            // been noted yet.
            bool grantPending = TutorialState.RealGrantsAllowed && TutorialState.GrantCount("point") < 1;
            // A practice point is lent when no grant is pending, or when no free point is left.
            // With grants allowed, a count of 0, 1 unspent and 0 pending, 1 − 0 = 1 > 0, so the
            // player's real point is used. With a count of 1, or with 0 unspent, a point is lent.
            if (ps != null && (!grantPending || (ps.unspentStatPoints - ps.pendingPointsUsed) <= 0))
                ps.LendSandboxPoint();
            Navigate(MenuScreen.Character);
        };
        s.Add(addPoint);
        TutorialStep applyPoint = TutorialStep.TapButton("act3_apply_point", "CharApply",
            () => PlayerStats.Instance != null && PlayerStats.Instance.pendingPointsUsed == 0,
            "Now lock it in, tap Apply.");
        // Noting the grant makes GrantCount("point") at least 1, so a later pass through this step
        // lends a point instead.
        applyPoint.onComplete = () => TutorialState.NoteGrant("point");
        s.Add(applyPoint);

        TutorialStep tourMcBalance = TutorialStep.PointButton("act3_shop_cores", "ShopMcBalance",
            "These are your Monster Cores, the Guild's pay for your cull.",
            "Cores are for spending, too.");
        tourMcBalance.onEnter = () => Navigate(MenuScreen.Shop);
        s.Add(tourMcBalance);
        // Shared by the closures below. The enter hook records the potion count, and the step
        // completes only when the count goes above it. Entering with 2 potions means it completes
        // at 3.
        int buyBaseline = 0;
        TutorialStep tourBuy = TutorialStep.TapButton("act3_buy", TutorialAnchors.ShopBuyKey((int)ShopItemType.HealthPotion),
            () => InventoryManager.Instance != null && InventoryManager.Instance.GetInventoryCount(ShopItemType.HealthPotion) > buyBaseline,
            "A Health Potion keeps you standing out there. Your FIRST one's on the Guild, free.",
            "After this, potions cost cores. Grab it.");
        tourBuy.onEnter = () => { Navigate(MenuScreen.Shop); buyBaseline = InventoryManager.Instance != null ? InventoryManager.Instance.GetInventoryCount(ShopItemType.HealthPotion) : 0; };
        s.Add(tourBuy);
        // Also completes when there is no inventory manager or no potion at all, so a missing
        // potion cannot block the tour.
        TutorialStep tourEquipSelect = TutorialStep.TapButton("act3_equip_select", TutorialAnchors.EquipKey(ShopItemType.HealthPotion.ToString()),
            () => invSelType == ShopItemType.HealthPotion || InventoryManager.Instance == null || InventoryManager.Instance.GetInventoryCount(ShopItemType.HealthPotion) == 0,
            "No use leaving it behind. First, tap the POTION in your storage to select it.");
        // Clearing the selection on entry keeps a potion that was already selected from completing
        // this step at once.
        tourEquipSelect.onEnter = () => { Navigate(MenuScreen.Inventory); TutorialClearInvSelection(); };
        s.Add(tourEquipSelect);
        // Completes when the bag slots hold at least one potion in total.
        TutorialStep tourEquip = TutorialStep.TapButton("act3_equip", "InvEquip",
            () => TutorialBagCount(ShopItemType.HealthPotion) >= 1,
            "Now tap LOAD IT to put the potion in your run bag.",
            "Next time you can also drag an item straight onto a bag slot, too.");
        tourEquip.onEnter = () => Navigate(MenuScreen.Inventory);
        s.Add(tourEquip);
        // No completion handler: the core convert is a slow on-chain job,
        // so this is a read-through tip and the tour moves on.
        TutorialStep tourConvert = TutorialStep.Say("act3_convert",
            "Cores can also become Crystal Core, real on-chain value that's truly yours,",
            "right here at the Guild Bank. It's slow and optional, so just keep it in mind for later.");
        tourConvert.onEnter = () => Navigate(MenuScreen.GuildBank);
        s.Add(tourConvert);

        // ACT 4, walk back to the Guild for the Proving Quest. It only counts as done
        // once the player really has the quest.
        TutorialStep goGuild = TutorialStep.TapButton("act4_go_guild", "GuildBtn",
            () => (guildPanel != null && guildPanel.activeSelf) || (QuestSystem.Instance != null && QuestSystem.Instance.HasGLicense),
            "One more test and the Guild will call you a real Adventurer.",
            "Head back to the Adventurer's Guild, your G License is waiting.");
        // Act 4 steps set tutorialWantsSignUp to true, and the final step sets it back to false.
        goGuild.onEnter = () => { tutorialWantsSignUp = true; NavGoHome(); };
        s.Add(goGuild);

        TutorialStep openQuests = TutorialStep.TapButton("act4_open_quests", "GuildQuestsTile",
            () => (guildQuestsPanel != null && guildQuestsPanel.activeSelf) || (QuestSystem.Instance != null && QuestSystem.Instance.HasGLicense),
            "Open the Quests board.");
        openQuests.onEnter = () => { tutorialWantsSignUp = true; };
        s.Add(openQuests);

        TutorialStep acceptLicense = TutorialStep.TapButton("act4_accept_license", "ProvingAcceptBtn",
            () => { var q = QuestSystem.Ensure(); return !q.ProvingNotAccepted || q.HasGLicense; },
            "The PROVING QUEST: four trials in one run. Clear them and the G License is yours.",
            "Accept it.");
        acceptLicense.onEnter = () => { tutorialWantsSignUp = true; RefreshQuestsPanel(); };
        s.Add(acceptLicense);

        TutorialStep tourGetLicense = TutorialStep.Say("act4_get_license",
            "You're ready now, armed and a lot tougher than when you started.",
            "Go earn your G License, that's when the real hunt begins. You've got this.");
        tourGetLicense.onEnter = () => { tutorialWantsSignUp = false; NavGoHome(); };
        s.Add(tourGetLicense);

        return s;
    }

    // A new Adventurer gets offered the guided first hunt over the menu.
    // Counted in its own PlayerPrefs key.
    private void ShowTutorialOfferIfDue()
    {
        if (!TutorialManager.ShouldOfferFirstRun()) return;
        // Never offer the tour while a saved tour step is waiting to be resumed.
        if (TutorialState.HasSavedStep) return;
        if (TutorialManager.Instance != null && TutorialManager.Instance.IsRunning) return;
        // A player who ticked "Don't ask me again" is never offered the tour again.
        if (PlayerPrefs.GetInt(TutorialOfferNeverKey, 0) == 1) return;
        if (tutorialOfferModal != null && tutorialOfferModal.activeSelf) return;
        int seen = PlayerPrefs.GetInt(TutorialOfferCountKey, 0);
        // The count is saved before the modal is built, so an attempt counts even if menuCanvas is
        // missing and no modal appears.
        PlayerPrefs.SetInt(TutorialOfferCountKey, seen + 1);
        PlayerPrefs.Save();
        // The first offer has seen = 0 and shows no opt-out box. From the second offer on, seen >=
        // 1 adds the "Don't ask me again" box.
        BuildTutorialOfferModal(seen >= 1);
    }

    /// <summary>
    /// Replaces any existing modal and clears the opt-out tick. It returns early without a canvas.
    /// </summary>
    private void BuildTutorialOfferModal(bool showNeverBox)
    {
        if (tutorialOfferModal != null) Destroy(tutorialOfferModal);
        tutorialOfferNeverTicked = false;
        if (menuCanvas == null) return;
        tutorialOfferModal = new GameObject("TutorialOfferModal");
        tutorialOfferModal.transform.SetParent(menuCanvas.transform, false);
        RectTransform root = tutorialOfferModal.AddComponent<RectTransform>();
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
        root.offsetMin = Vector2.zero; root.offsetMax = Vector2.zero;
        // The full-screen dimmer is an Image with default raycasting, so it catches clicks meant
        // for the menu behind it.
        tutorialOfferModal.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
        tutorialOfferModal.transform.SetAsLastSibling();

        Image card = MakeRoundedPanel("OfferCard", tutorialOfferModal.transform, new Vector2(0.30f, 0.30f), new Vector2(0.70f, 0.72f),
            new Color(0.98f, 0.99f, 1f, 0.98f), 20);
        MakeText("OfferTitle", card.transform, 0.05f, 0.80f, 0.95f, 0.97f, "WELCOME TO THE EDGE", 30, TextAnchor.MiddleCenter, new Color(0.10f, 0.50f, 0.28f)).fontStyle = FontStyle.Bold;
        // The body text ends higher (0.40) when the opt-out row is shown, which leaves room for
        // the checkbox at 0.24–0.35.
        MakeText("OfferBody", card.transform, 0.07f, showNeverBox ? 0.40f : 0.32f, 0.93f, 0.78f,
            "Take the guided first hunt? Sprout walks you through your first cull, and the Guild PAYS for the work: 25,000 Monster Cores on turn-in.\n\nYou can replay it anytime from Settings.",
            21, TextAnchor.MiddleCenter, new Color(0.15f, 0.20f, 0.28f)).horizontalOverflow = HorizontalWrapMode.Wrap;
        if (showNeverBox)
        {
            GameObject box = MakeButton("OfferNeverBox", card.transform, 0.30f, 0.24f, 0.36f, 0.35f, "", new Color(0.92f, 0.94f, 0.97f),
                () => { tutorialOfferNeverTicked = !tutorialOfferNeverTicked; if (tutorialOfferCheckMark != null) tutorialOfferCheckMark.text = tutorialOfferNeverTicked ? "X" : ""; }, 20);
            tutorialOfferCheckMark = MakeText("OfferNeverMark", box.transform, 0f, 0f, 1f, 1f, "", 22, TextAnchor.MiddleCenter, new Color(0.10f, 0.50f, 0.28f));
            tutorialOfferCheckMark.fontStyle = FontStyle.Bold;
            // The mark ignores raycasts so clicks reach the box button under it.
            tutorialOfferCheckMark.raycastTarget = false;
            MakeText("OfferNeverLabel", card.transform, 0.38f, 0.24f, 0.90f, 0.35f, "Don't ask me again", 19, TextAnchor.MiddleLeft, new Color(0.35f, 0.40f, 0.48f));
        }
        MakeButton("OfferTakeBtn", card.transform, 0.08f, 0.05f, 0.54f, 0.20f, "TAKE THE TOUR", new Color(0.13f, 0.62f, 0.32f), () =>
        {
            CloseTutorialOffer();
            // The offer is closed before the tour starts, and the tour gets a freshly built step
            // list.
            TutorialManager.Get().StartTour(BuildTutorialSteps(), false,false);
        }, 20);
        MakeButton("OfferSkipBtn", card.transform, 0.58f, 0.05f, 0.92f, 0.20f, "SKIP FOR NOW", new Color(0.55f, 0.58f, 0.64f), () =>
        {
            // Only Skip stores the opt-out. Taking the tour ignores the tick.
            if (tutorialOfferNeverTicked) { PlayerPrefs.SetInt(TutorialOfferNeverKey, 1); PlayerPrefs.Save(); }
            CloseTutorialOffer();
        }, 20);
    }
    private void CloseTutorialOffer()
    {
        // Destroy takes effect later in the frame, so the field is set to null here so that
        // ShowTutorialOfferIfDue no longer sees an open modal.
        if (tutorialOfferModal != null) { Destroy(tutorialOfferModal); tutorialOfferModal = null; }
        tutorialOfferCheckMark = null;
    }
    // Tutorial acts 3-4 query the real inventory, an equip loads bag slots.
    private int TutorialBagCount(ShopItemType type)
    {
        var inv = InventoryManager.Instance;
        if (inv == null) return 0;
        int slots = inv.GetMaxBagSlots(), total = 0;
        for (int i = 0; i < slots; i++)
            if (inv.GetBagSlotType(i) == type) total += inv.GetBagSlotCount(i);
        return total;
    }
    /// <summary>
    /// Returns true at the first bag slot of the given type, whatever that slot's count is, and
    /// false when there is no inventory manager.
    /// </summary>
    private bool TutorialBagHolds(ShopItemType type)
    {
        var inv = InventoryManager.Instance;
        if (inv == null) return false;
        int slots = inv.GetMaxBagSlots();
        for (int i = 0; i < slots; i++)
            if (inv.GetBagSlotType(i) == type) return true;
        return false;
    }
}
