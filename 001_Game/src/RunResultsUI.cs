using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The end-of-run screen. Its parts come in one after another (the hero block, the rewards card,
/// the server payout, the progress card, the stats, then the way out); holding the return button
/// goes back to the hub with this run's result. The tutorial can hold the reveal at a gate and
/// open it one reward beat at a time. Everything runs on unscaled time, because the run-ended
/// pause has stopped the clock.
/// </summary>
public class RunResultsUI : MonoBehaviour
{
    public static RunResultsUI Instance { get; private set; }

    /// <summary>
    /// Stage indices are both the reveal order and the slots in stages; ApplyStages shows every
    /// index up to revealed, so a new stage must fit into this order and StageCount must stay one
    /// past the last.
    /// </summary>
    private const int StageTitle = 0;
    private const int StageSummary = 1;
    private const int StageCores = 2;
    private const int StageLeft = 3;
    private const int StagePayout = 4;
    private const int StageRight = 5;
    private const int StageStats = 6;
    private const int StageReturn = 7;
    private const int StageCount = 8;
    // A tutorial hold starts by showing the hero block only; the beats open the rest.
    private const int HeldGate = StageCores;
    private const float RevealStep = 0.35f;
    // The balance notes give the results screen a 1.5 s hold to leave.
    private const float ReturnHoldSeconds = 1.5f;

    private static readonly Color SuccessColor = new Color(0.45f, 0.9f, 0.55f);
    private static readonly Color PendingColor = new Color(0.9f, 0.8f, 0.5f);
    private static readonly Color CardColor = new Color(0.07f, 0.1f, 0.18f, 0.95f);

    private Font uiFont;
    private GameObject panel;
    private readonly GameObject[] stages = new GameObject[StageCount];
    private Text titleText;
    private Text summaryText;
    private Text coresText;
    private Text rewardsText;
    private Text segmentsText;
    private Text statusText;
    private Text promoText;
    private GameObject linkButton;
    private Text progressText;
    private Text statsText;
    private RectTransform returnRect;
    private Image returnFill;

    private RunEndResult result;
    private bool showing;
    /// <summary>
    /// -1 means nothing is shown; the first reveal step brings in StageTitle.
    /// </summary>
    private int revealed = -1;
    private float nextRevealTime;
    private bool tutorialHold;
    /// <summary>
    /// int.MaxValue leaves the reveal uncapped; only a tutorial hold lowers it.
    /// </summary>
    private int gate = int.MaxValue;
    private float returnHeldFor;
    private string linkUrl;

    private void Awake()
    {
        // A second copy destroys itself before building a panel, so only one canvas exists.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        // Falls back to the other built-in font name when the first one is not found.
        if (uiFont == null) uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        BuildPanel();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void Show(RunEndResult runResult, int wave, int kills, float timeAlive, int level)
    {
        result = runResult;

        if (runResult.wasExtraction) SetTitle("EXTRACTED", new Color(0.5f, 0.9f, 1f));
        else if (runResult.wasAbandoned) SetTitle("RUN ABORTED", new Color(0.85f, 0.85f, 0.9f));
        else if (runResult.wasTreeDeath) SetTitle("THE GREAT TREE HAS FALLEN", new Color(1f, 0.55f, 0.45f));
        else SetTitle("YOU HAVE FALLEN", new Color(1f, 0.55f, 0.45f));

        // Negative time shows as 0:00. For example, 125.7 s floors to 125 and reads 2:05.
        int seconds = Mathf.Max(0, Mathf.FloorToInt(timeAlive));
        summaryText.text = $"WAVE {wave}   ·   {kills} KILLS   ·   {seconds / 60}:{seconds % 60:00}   ·   LEVEL {level}";
        coresText.text = runResult.coresLost > 0
            ? $"+{runResult.coresKept:N0} CORES   ({runResult.coresLost:N0} lost)"
            : $"+{runResult.coresKept:N0} CORES";

        rewardsText.text = BuildRewards(runResult);
        segmentsText.text = BuildSegments(runResult);
        progressText.text = BuildProgress(runResult, level);
        statsText.text = BuildStats();
        // Clears the previous run's payout line and hides VIEW until the server reports.
        UpdatePayoutStatus("", false, null, null);

        showing = true;
        panel.SetActive(true);
        revealed = -1;
        // Setting this to now lets the next Update reveal the title without waiting.
        nextRevealTime = Time.unscaledTime;
        returnHeldFor = 0f;
        returnFill.fillAmount = 0f;
        // With revealed at -1, this hides every stage left open by an earlier Show.
        ApplyStages();
    }

    public void Hide()
    {
        showing = false;
        returnHeldFor = 0f;
        if (panel != null) panel.SetActive(false);
    }

    /// <summary>
    /// The server's payout line. The status reads green once the payout is settled; the promo,
    /// when given, sits under it, and a link, when given, opens from a VIEW button.
    /// </summary>
    public void UpdatePayoutStatus(string text, bool success, string url, string promo)
    {
        // Returns without doing anything if called before BuildPanel has created the texts.
        if (statusText == null) return;
        statusText.text = text ?? "";
        statusText.color = success ? SuccessColor : PendingColor;
        promoText.text = promo ?? "";
        linkUrl = url;
        linkButton.SetActive(!string.IsNullOrEmpty(url));
    }

    /// <summary>The server's MC split arrives after Show; it replaces the kept result too, so the hub gets it.</summary>
    public void ApplyServerSegments(RunEndResult runResult)
    {
        // Replacing the kept result means ReturnToHub hands the hub these server figures rather
        // than the ones given to Show.
        result = runResult;
        if (segmentsText != null) segmentsText.text = BuildSegments(runResult);
    }

    /// <summary>
    /// While held, the reveal stops at the tutorial's gate and the way out stays shut; releasing
    /// lets the rest come in.
    /// </summary>
    public void SetTutorialHold(bool hold)
    {
        tutorialHold = hold;
        returnHeldFor = 0f;
        if (hold)
        {
            // The reward beats start from the hero block even if the reveal had run ahead.
            gate = HeldGate;
            // Stages past the gate are hidden again by the ApplyStages call below.
            if (revealed > gate) revealed = gate;
            ApplyStages();
        }
        else
        {
            gate = int.MaxValue;
        }
    }

    public void TutorialOpenGate(int stage)
    {
        // The gate only moves forward, so a lower stage number never closes a stage that is
        // already open. Calls are ignored when there is no hold.
        if (tutorialHold) gate = Mathf.Max(gate, stage);
    }

    private void Update()
    {
        if (!showing) return;

        // An aborted tour must not leave the screen shut, the same rule TutorialRunController
        // applies to its own locks.
        if (tutorialHold && !TutorialManager.IsTourActive) SetTutorialHold(false);

        // The cap never goes past StageReturn, even with the gate at int.MaxValue. Under a hold
        // the return button can appear, but the check below still keeps it inert.
        int limit = tutorialHold ? Mathf.Min(gate, StageReturn) : StageReturn;
        // One stage every RevealStep. The first comes at once, so StageReturn appears after 7 ×
        // 0.35 = 2.45 s.
        if (revealed < limit && Time.unscaledTime >= nextRevealTime)
        {
            revealed++;
            nextRevealTime = Time.unscaledTime + RevealStep;
            ApplyStages();
        }

        // The hold only counts once the return button is visible and no tutorial hold is active.
        if (revealed < StageReturn || tutorialHold) return;
        // Letting go resets the hold to zero; it does not build up across several presses.
        returnHeldFor = IsReturnHeld() ? returnHeldFor + Time.unscaledDeltaTime : 0f;
        // For example, 0.75 s held fills half the bar.
        returnFill.fillAmount = Mathf.Clamp01(returnHeldFor / ReturnHoldSeconds);
        if (returnHeldFor >= ReturnHoldSeconds) ReturnToHub();
    }

    private bool IsReturnHeld()
    {
        GameInputManager input = GameInputManager.Instance;
        if (input == null) return false;
        // Keyboard submit and the pad's A hold from anywhere; the mouse has to be on the button.
        if (input.SubmitHeld || input.GamepadAHeld) return true;
        // A null camera is what RectangleContainsScreenPoint expects for a screen-space overlay
        // canvas.
        return input.MouseHeld && RectTransformUtility.RectangleContainsScreenPoint(returnRect, input.MousePosition, null);
    }

    private void ReturnToHub()
    {
        // Hide runs first so that showing is false and Update stops counting the hold.
        Hide();
        Game.View.Audio.MusicPlayer.Instance?.PlayTitle();
        if (MainMenuUI.Instance != null) MainMenuUI.Instance.ShowHub(result);
    }

    private void ApplyStages()
    {
        // BuildPanel fills all StageCount slots; an empty slot would throw here.
        for (int i = 0; i < StageCount; i++)
            stages[i].SetActive(i <= revealed);
    }

    private void SetTitle(string title, Color color)
    {
        titleText.text = title;
        titleText.color = color;
    }

    private void OpenLink()
    {
        if (!string.IsNullOrEmpty(linkUrl)) Application.OpenURL(linkUrl);
    }

    // ---------- Card text ----------

    private static string BuildRewards(RunEndResult r)
    {
        string text = $"Cores earned   {r.coresEarned:N0}\nCores kept   {r.coresKept:N0}";
        if (r.coresLost > 0)
        {
            // A tree death is named ahead of an abort when both flags are set.
            string why = r.wasTreeDeath ? "the tree fell" : r.wasAbandoned ? "run aborted" : "death penalty";
            text += $"\nCores lost   {r.coresLost:N0}  ({why})";
        }
        if (r.itemsExtractedDelta != null && r.itemsExtractedDelta.Count > 0)
        {
            text += "\nBrought home:";
            foreach (var kv in r.itemsExtractedDelta)
                text += $"\n   {ItemName(kv.Key)} x{kv.Value}";
        }
        return text;
    }

    private static string BuildSegments(RunEndResult r)
    {
        // Stays empty until the server's split arrives through ApplyServerSegments.
        if (!r.serverSegmentsPresent) return "";
        string text = $"+{r.mcDirect:N0} MC banked";
        if (r.mcPending > 0) text += $"\n{r.mcPending:N0} MC queued to the Guild Vault";
        if (r.mcPenaltyKept > 0) text += $"\n{r.mcPenaltyKept:N0} MC kept through the death penalty";
        if (r.mcToTreasury > 0) text += $"\n{r.mcToTreasury:N0} MC to the treasury";
        // The daily line appears only when there is a positive cap.
        if (r.dailyCap > 0) text += $"\nToday {r.creditedToday:N0} / {r.dailyCap:N0} MC";
        return text;
    }

    private static string BuildProgress(RunEndResult r, int level)
    {
        string text = $"Reached level {level}";
        text += $"\n+{r.newLevelsReached} levels, {r.levelsCredited} credited";
        if (r.levelsLost > 0) text += $", {r.levelsLost} lost";
        text += $"\nAdventurer level {r.preRunCreditedLevel} -> {r.newCreditedLevel}";
        if (r.pointsAwarded > 0) text += $"\n+{r.pointsAwarded} stat point{(r.pointsAwarded == 1 ? "" : "s")}";
        // The pet's name comes from the pet equipped now, not from the result.
        if (r.petEquipped && PetSystem.Instance != null)
        {
            string pet = PetSystem.PetDisplayName(PetSystem.Instance.EquippedPetType);
            text += $"\n{pet} level {r.petPreRunLevel} -> {r.petPostRunLevel}  (+{r.petXPGained} XP)";
        }
        return text;
    }

    private static string BuildStats()
    {
        PlayerStats ps = PlayerStats.Instance;
        if (ps == null) return "";
        string text = "";
        for (int i = 0; i < PlayerStats.StatNames.Length; i++)
        {
            // The index order of StatNames is the StatType order.
            int before = ps.GetPreRunPermanentLevel(i);
            int now = ps.GetPermanentStat((StatType)i);
            // Index 4 starts a second row, so the first four stats share the top line.
            if (i > 0) text += i == 4 ? "\n" : "      ";
            // The gain shows only when the permanent level went up during the run.
            text += now > before ? $"{PlayerStats.StatNames[i]} {now} (+{now - before})" : $"{PlayerStats.StatNames[i]} {now}";
        }
        return text;
    }

    private static string ItemName(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.HealthPotion: return "Health Potion";
            case ShopItemType.HiPotion: return "Hi-Potion";
            case ShopItemType.SuperPotion: return "Super Potion";
            case ShopItemType.StatGem: return "Stat Gem";
            case ShopItemType.ManasMagnet: return "Mana's Magnet";
            case ShopItemType.PureWater: return "Pure Water";
            // Item types without a label here show their enum name.
            default: return type.ToString();
        }
    }

    // ---------- Build ----------

    private void BuildPanel()
    {
        GameObject canvasObj = new GameObject("RunResultsCanvas");
        canvasObj.transform.SetParent(transform, false);
        // Above the HUD and the level-up screen, below the pet popup, pause menu and title.
        UIHelper.AddOverlayCanvas(canvasObj, 180, 0f);
        // Needed for the VIEW button to receive clicks. The hold button is checked by position
        // instead.
        canvasObj.AddComponent<GraphicRaycaster>();

        Image back = UIHelper.MakeImage("RunResultsPanel", canvasObj.transform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Color(0.02f, 0.03f, 0.06f, 0.92f));
        panel = back.gameObject;
        Transform root = panel.transform;

        RectTransform hero = UIHelper.MakeRect("ResultsHero", root, new Vector2(0.1f, 0.67f), new Vector2(0.9f, 0.93f));
        titleText = MakeText("Title", hero, new Vector2(0f, 0.55f), new Vector2(1f, 1f), 64, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
        stages[StageTitle] = titleText.gameObject;
        summaryText = MakeText("Summary", hero, new Vector2(0f, 0.3f), new Vector2(1f, 0.55f), 26, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.8f, 0.85f, 0.95f));
        stages[StageSummary] = summaryText.gameObject;
        coresText = MakeText("Cores", hero, new Vector2(0f, 0f), new Vector2(1f, 0.3f), 34, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.35f));
        stages[StageCores] = coresText.gameObject;
        TutorialAnchors.Register("ResultsHero", hero);

        RectTransform left = MakeCard("ResultsLeft", root, new Vector2(0.06f, 0.25f), new Vector2(0.485f, 0.64f), "RUN REWARDS");
        rewardsText = MakeText("Rewards", left, new Vector2(0.05f, 0.45f), new Vector2(0.95f, 0.86f), 22, FontStyle.Normal, TextAnchor.UpperLeft, Color.white);
        stages[StageLeft] = left.gameObject;
        RectTransform payout = UIHelper.MakeRect("Payout", left, new Vector2(0.05f, 0.03f), new Vector2(0.95f, 0.45f));
        segmentsText = MakeText("Segments", payout, new Vector2(0f, 0.4f), new Vector2(1f, 1f), 20, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.85f, 0.9f, 1f));
        statusText = MakeText("PayoutStatus", payout, new Vector2(0f, 0.18f), new Vector2(0.8f, 0.4f), 20, FontStyle.Bold, TextAnchor.MiddleLeft, PendingColor);
        promoText = MakeText("Promo", payout, new Vector2(0f, 0f), new Vector2(1f, 0.18f), 16, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.8f));
        linkButton = MakeButton("ViewLink", payout, new Vector2(0.8f, 0.18f), new Vector2(1f, 0.4f), "VIEW", OpenLink);
        // Stays hidden until UpdatePayoutStatus is given a URL.
        linkButton.SetActive(false);
        // Payout is a child of the left card, so it can only show once StageLeft is open;
        // StageLeft comes before it in the stage order for that reason.
        stages[StagePayout] = payout.gameObject;
        TutorialAnchors.Register("ResultsLeft", left);

        RectTransform right = MakeCard("ResultsRight", root, new Vector2(0.515f, 0.25f), new Vector2(0.94f, 0.64f), "PROGRESS");
        progressText = MakeText("Progress", right, new Vector2(0.05f, 0.05f), new Vector2(0.95f, 0.86f), 22, FontStyle.Normal, TextAnchor.UpperLeft, Color.white);
        stages[StageRight] = right.gameObject;
        TutorialAnchors.Register("ResultsRight", right);

        RectTransform stats = MakeCard("ResultsStats", root, new Vector2(0.06f, 0.12f), new Vector2(0.94f, 0.235f), null);
        statsText = MakeText("Stats", stats, new Vector2(0.03f, 0.05f), new Vector2(0.97f, 0.95f), 22, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.8f, 0.25f));
        stages[StageStats] = stats.gameObject;
        TutorialAnchors.Register("ResultsStats", stats);

        Image returnBack = UIHelper.MakeImage("ReturnHold", root, new Vector2(0.36f, 0.025f), new Vector2(0.64f, 0.1f), new Color(0.2f, 0.45f, 0.55f, 1f));
        returnRect = returnBack.rectTransform;
        returnFill = UIHelper.MakeImage("Fill", returnRect, Vector2.zero, Vector2.one, new Color(1f, 1f, 1f, 0.3f));
        returnFill.type = Image.Type.Filled;
        returnFill.fillMethod = Image.FillMethod.Horizontal;
        returnFill.fillOrigin = (int)Image.OriginHorizontal.Left;
        returnFill.fillAmount = 0f;
        returnFill.raycastTarget = false;
        MakeText("Label", returnRect, Vector2.zero, Vector2.one, 26, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white).text = "HOLD TO RETURN";
        stages[StageReturn] = returnBack.gameObject;

        // Stays hidden until Show.
        panel.SetActive(false);
    }

    private RectTransform MakeCard(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, string heading)
    {
        Image card = UIHelper.MakeImage(name, parent, anchorMin, anchorMax, CardColor);
        Outline outline = card.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(0.45f, 0.7f, 1f, 0.5f);
        outline.effectDistance = new Vector2(2f, 2f);
        if (heading != null)
            MakeText("Heading", card.rectTransform, new Vector2(0.05f, 0.87f), new Vector2(0.95f, 0.98f), 24, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.6f, 0.8f, 1f)).text = heading;
        return card.rectTransform;
    }

    private Text MakeText(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, int size, FontStyle style, TextAnchor align, Color color)
    {
        Text t = UIHelper.MakeRect(name, parent, anchorMin, anchorMax).gameObject.AddComponent<Text>();
        t.font = uiFont;
        t.fontSize = size;
        t.fontStyle = style;
        t.alignment = align;
        t.color = color;
        // Texts never catch clicks, so labels laid over VIEW do not swallow its presses.
        t.raycastTarget = false;
        return t;
    }

    private GameObject MakeButton(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, string label, UnityEngine.Events.UnityAction onClick)
    {
        Image img = UIHelper.MakeImage(name, parent, anchorMin, anchorMax, new Color(0.2f, 0.45f, 0.55f, 1f));
        Button btn = img.gameObject.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(onClick);
        MakeText("Label", img.rectTransform, Vector2.zero, Vector2.one, 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white).text = label;
        return img.gameObject;
    }
}
