using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The security disclosure for the devnet alpha. The title shows it on first launch until it is
/// accepted once (remembered in PlayerPrefs); the wallet shows it again before the first signature
/// of every app session. ShowAsync resolves true on ACCEPT and false on DECLINE.
/// </summary>
public class DisclosureModal : MonoBehaviour
{
    private const string AcceptedPrefKey = "security_disclosure_accepted";
    // Above the title (200) and the main menu (999), below the version gate (2000).
    private const int SortingOrder = 1500;

    private const string DisclosureBody =
        "This is a devnet alpha. Please read before you continue.\n\n"
        + "- Connecting a wallet sends your wallet address and run telemetry (waves, kills, timestamps) "
        + "to the game's servers for anti-cheat validation and Crystal Core payouts.\n"
        + "- Signing in asks your wallet to sign a login message only.\n"
        + "- Crystal Cores are devnet tokens with no market value. Balances, items and progress may be "
        + "reset during the alpha.\n"
        + "- Use a wallet made for testing, never one that holds funds you cannot afford to lose.\n"
        + "- Sessions expire after 2 hours; you will be asked to sign in again.";

    public static DisclosureModal Instance { get; private set; }

    private bool acceptedThisSession;
    private GameObject canvasRoot;
    private TaskCompletionSource<bool> pending;

    public static DisclosureModal GetOrCreate()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("DisclosureModal");
            DontDestroyOnLoad(go);
            go.AddComponent<DisclosureModal>();
        }
        return Instance;
    }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public bool IsAcceptedPersistent()
    {
        return PlayerPrefs.GetInt(AcceptedPrefKey, 0) == 1;
    }

    public bool IsAcceptedForSession()
    {
        return acceptedThisSession;
    }

    /// <summary>
    /// Shows the modal and completes when the player answers. A second call while it is up joins
    /// the same answer instead of stacking another modal.
    /// </summary>
    public Task<bool> ShowAsync()
    {
        if (pending != null) return pending.Task;
        pending = new TaskCompletionSource<bool>();
        Build();
        return pending.Task;
    }

    private void OnAcceptClicked()
    {
        PlayerPrefs.SetInt(AcceptedPrefKey, 1);
        PlayerPrefs.Save();
        acceptedThisSession = true;
        Answer(true);
    }

    private void OnDeclineClicked()
    {
        Answer(false);
    }

    // The modal is gone and the state cleared before the awaiting code resumes, so it may ask again.
    private void Answer(bool accepted)
    {
        if (pending == null) return;
        TaskCompletionSource<bool> answered = pending;
        pending = null;
        Destroy(canvasRoot);
        canvasRoot = null;
        answered.SetResult(accepted);
    }

    private void Build()
    {
        // Clicks need an EventSystem, and on first launch no menu has made one yet.
        UIHelper.EnsureEventSystem();

        canvasRoot = new GameObject("DisclosureCanvas");
        canvasRoot.transform.SetParent(transform, false);
        UIHelper.AddOverlayCanvas(canvasRoot, SortingOrder, 0.5f);
        canvasRoot.AddComponent<GraphicRaycaster>();

        // The dim catches every click, so only the two answers can be pressed.
        Image dim = UIHelper.MakeImage("Dim", canvasRoot.transform, Vector2.zero, Vector2.one, new Color(0.04f, 0.07f, 0.14f, 0.85f));
        dim.raycastTarget = true;

        RectTransform anchorRt = UIHelper.MakeRect("CardAnchor", canvasRoot.transform,
            new Vector2(0.2f, 0.14f), new Vector2(0.8f, 0.86f));
        GameObject card = UITheme.MakeCard(anchorRt, "Card", UITheme.BgPanel, 24, UITheme.AccentRose, true);
        RectTransform cardRt = card.GetComponent<RectTransform>();

        Text title = UITheme.MakeText(cardRt, "Title", "SECURITY DISCLOSURE", 40, TextAnchor.MiddleCenter,
            UITheme.TextPrimary, true);
        title.font = UITheme.GetDisplayFont();
        RectTransform titleRt = title.rectTransform;
        titleRt.anchorMin = new Vector2(0.05f, 0.86f);
        titleRt.anchorMax = new Vector2(0.95f, 0.96f);

        Text body = UITheme.MakeText(cardRt, "Body", DisclosureBody, 22, TextAnchor.UpperLeft, UITheme.TextSecondary);
        body.lineSpacing = 1.1f;
        RectTransform bodyRt = body.rectTransform;
        bodyRt.anchorMin = new Vector2(0.07f, 0.22f);
        bodyRt.anchorMax = new Vector2(0.93f, 0.84f);

        UITheme.MakeButton("DeclineButton", cardRt, new Vector2(0.1f, 0.05f), new Vector2(0.45f, 0.17f),
            "DECLINE", UITheme.BgCardLocked, OnDeclineClicked, UITheme.GetFont(), 26);
        UITheme.MakeButton("AcceptButton", cardRt, new Vector2(0.55f, 0.05f), new Vector2(0.9f, 0.17f),
            "ACCEPT", UITheme.AccentEmerald, OnAcceptClicked, UITheme.GetFont(), 26);
    }
}
