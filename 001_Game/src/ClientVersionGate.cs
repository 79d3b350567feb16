using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The server's version gate: when an edge function answers 426, this build is too old to play.
/// A blocking modal on top of every other canvas tells the player so and offers the download the
/// server named. It has no close button and survives scene loads; only an update gets past it.
/// </summary>
public static class ClientVersionGate
{
    // Above the title (200), the main menu (999) and the disclosure modal (1500).
    const int SortingOrder = 2000;

    static GameObject modalRoot;
    static Text messageText;
    static Button downloadButton;
    static string currentDownloadUrl;

    public static bool IsModalShown => modalRoot != null;

    /// <summary>
    /// Shows the force-update modal, or refreshes the one already up with the latest answer.
    /// Either value may be null; the modal still blocks play.
    /// </summary>
    public static void TriggerForceUpdate(string minVersion, string downloadUrl)
    {
        currentDownloadUrl = downloadUrl;
        if (modalRoot == null)
        {
            Debug.LogWarning($"[ClientVersionGate] Server rejected client {Application.version}; minimum is {minVersion ?? "unknown"}.");
            BuildModal();
        }
        messageText.text = BuildMessage(minVersion);
        // Without an address there is nothing to open; the modal still blocks.
        downloadButton.interactable = !string.IsNullOrEmpty(currentDownloadUrl);
    }

    static string BuildMessage(string minVersion)
    {
        string running = "You are running version " + Application.version + ".";
        if (string.IsNullOrEmpty(minVersion))
            return "This version of the game is no longer supported.\n" + running
                   + "\nInstall the latest version to keep playing.";
        return "This version of the game is no longer supported.\n" + running
               + "\nInstall version " + minVersion + " or newer to keep playing.";
    }

    static void OnDownloadClicked()
    {
        if (string.IsNullOrEmpty(currentDownloadUrl)) return;
        Application.OpenURL(currentDownloadUrl);
    }

    static void BuildModal()
    {
        // Clicks need an EventSystem, and the gate can fire before any menu has made one.
        UIHelper.EnsureEventSystem();

        modalRoot = new GameObject("ClientVersionGateCanvas");
        Object.DontDestroyOnLoad(modalRoot);
        UIHelper.AddOverlayCanvas(modalRoot, SortingOrder, 0.5f);
        modalRoot.AddComponent<GraphicRaycaster>();

        // Full-screen dim that swallows every click meant for the game underneath.
        Image dim = UIHelper.MakeImage("Dim", modalRoot.transform, Vector2.zero, Vector2.one, new Color(0.04f, 0.07f, 0.14f, 0.8f));
        dim.raycastTarget = true;

        RectTransform anchorRt = UIHelper.MakeRect("CardAnchor", modalRoot.transform,
            new Vector2(0.3f, 0.3f), new Vector2(0.7f, 0.7f));
        GameObject card = UITheme.MakeCard(anchorRt, "Card", UITheme.BgPanel, 24, UITheme.AccentPrimary, true);
        RectTransform cardRt = card.GetComponent<RectTransform>();

        Text title = UITheme.MakeText(cardRt, "Title", "UPDATE REQUIRED", 40, TextAnchor.MiddleCenter,
            UITheme.TextPrimary, true);
        title.font = UITheme.GetDisplayFont();
        RectTransform titleRt = title.rectTransform;
        titleRt.anchorMin = new Vector2(0.05f, 0.74f);
        titleRt.anchorMax = new Vector2(0.95f, 0.94f);

        messageText = UITheme.MakeText(cardRt, "Message", "", 22, TextAnchor.MiddleCenter, UITheme.TextSecondary);
        RectTransform msgRt = messageText.rectTransform;
        msgRt.anchorMin = new Vector2(0.08f, 0.32f);
        msgRt.anchorMax = new Vector2(0.92f, 0.72f);

        GameObject btnGo = UITheme.MakeButton("DownloadUpdateButton", cardRt,
            new Vector2(0.25f, 0.07f), new Vector2(0.75f, 0.25f),
            "DOWNLOAD UPDATE", UITheme.AccentPrimary, OnDownloadClicked, UITheme.GetFont(), 26);
        downloadButton = btnGo.GetComponent<Button>();
    }
}
