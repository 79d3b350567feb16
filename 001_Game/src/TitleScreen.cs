/*
 * Builds and runs a title screen made entirely in code. Awake creates a screen-space overlay
 * canvas holding bobbing title letters, a pulsing divider, drifting particles and wallet buttons.
 * It also pushes a pause and, until the disclosure is accepted, shows a modal that either reveals
 * the title or quits. Update uses unscaled time to animate the screen, then reveals the buttons
 * and later enables them. The connect flow and the offline button lead to DismissTitle, which
 * flashes, fades to black, notifies GameManager and destroys the object. OnDestroy pops the pause
 * and notifies GameManager itself if that sequence never started.
 */
using System.Collections;
using EdgeSurvive;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A single live instance is exposed through Instance, and every visual element is created by
/// BuildUI rather than assigned in the inspector.
/// </summary>
public class TitleScreen : MonoBehaviour
{
    [Header("Timing")]
    [SerializeField] private float fadeOutDuration = 0.8f;
    [SerializeField] private float flashDuration = 0.15f;
    [SerializeField] private float delayBeforeUnpause = 0.3f;

    [Header("Colors - Mana Elements")]
    [SerializeField] private Color fireColor = new Color(0.91f, 0.35f, 0.23f);
    [SerializeField] private Color waterColor = new Color(0.23f, 0.54f, 0.91f);
    [SerializeField] private Color earthColor = new Color(0.23f, 0.91f, 0.49f);
    [SerializeField] private Color lightningColor = new Color(0.91f, 0.83f, 0.23f);

    private Canvas titleCanvas;
    private GameObject rootPanel;
    /// <summary>
    /// Both overlays cover the whole canvas, draw above the root panel and ignore raycasts, so they
    /// never block button clicks.
    /// </summary>
    private Image fadeOverlay;
    private Image flashOverlay;

    private Text statusText;
    private Image dividerImage;
    private Image dividerGlow;
    private Text surviveText;
    private Text worldText;

    /// <summary>
    /// The connect button is always built, but the offline button and its label stay null when a
    /// wallet is required, which is why every use of them is null-checked.
    /// </summary>
    private UnityEngine.UI.Button connectWalletButton;
    private UnityEngine.UI.Button playOfflineButton;
    private Text connectWalletButtonText;
    private Text playOfflineButtonText;

    /// <summary>
    /// Seconds counted down in Update. The buttons appear when promptShowTimer runs out (3 s) but
    /// stay locked until readyTimer runs out (4 s), so for about one second they are visible but
    /// not clickable.
    /// </summary>
    private float readyTimer = 4f;
    private float promptShowTimer = 3f;

    /// <summary>
    /// One slot per title letter, filled by BuildUI; Update skips any slot that is null.
    /// </summary>
    private Text[] edgeLetters = new Text[4];

    private Color[] manaColors;

    /// <summary>
    /// The six particle lists are parallel: index i in each one describes the same particle.
    /// SpawnParticles must therefore append to all six together, and AnimateParticles walks them by
    /// particles.Count.
    /// </summary>
    private System.Collections.Generic.List<RectTransform> particles = new System.Collections.Generic.List<RectTransform>();
    private System.Collections.Generic.List<Image> particleImages = new System.Collections.Generic.List<Image>();
    private System.Collections.Generic.List<float> particleSpeeds = new System.Collections.Generic.List<float>();
    private System.Collections.Generic.List<float> particleDrifts = new System.Collections.Generic.List<float>();
    private System.Collections.Generic.List<float> particleLifetimes = new System.Collections.Generic.List<float>();
    private System.Collections.Generic.List<float> particleTimers = new System.Collections.Generic.List<float>();

    /// <summary>
    /// isDismissed stops Update, click handling and repeat dismissal once the exit starts.
    /// walletFlowInProgress blocks new clicks while a connect attempt runs and is read when the
    /// buttons first become interactable.
    /// </summary>
    private bool isDismissed;
    private bool isReady;
    private bool firstFrameSeen;
    private bool promptVisible;
    private bool walletFlowInProgress;

    /// <summary>
    /// Unscaled seconds that only ever grow; they are the phase inputs for the letter bobbing and
    /// the divider pulse.
    /// </summary>
    private float letterTimer;
    private float dividerTimer;

    /// <summary>
    /// Set in Awake by the first instance and cleared in OnDestroy only by that same instance.
    /// </summary>
    public static TitleScreen Instance { get; private set; }

    void Awake()
    {
        // Only one title screen is kept. A duplicate destroys itself before pushing a pause or
        // building UI, but its OnDestroy still runs. The Instance check there keeps it from
        // popping the live title's pause or clearing the live instance.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Marks the crash context as in-title before the boot disclosure runs.
        CrashContextFeed.NowInTitle();

        // The particle palette is the four inspector element colors followed by four fixed colors.
        // It must exist before BuildUI runs, because SpawnParticles picks from it.
        manaColors = new Color[]
        {
            fireColor,
            waterColor,
            earthColor,
            lightningColor,
            new Color(0.48f, 0.23f, 0.91f),
            new Color(0.91f, 0.58f, 0.23f),
            new Color(0.66f, 0.85f, 0.69f),
            new Color(0.29f, 0.19f, 0.38f),
        };

        // The UI is built before the disclosure check because ShowBootDisclosure runs up to its
        // first yield right away, and its SetTitleVisible(false) needs the canvas to exist.
        BuildUI();

        // Hold the game paused while the title + any modal is up.
        if (PauseManager.Instance != null)
            PauseManager.Instance.PushPause("titleScreen");

        // Show the persistent security disclosure modal on first run. Once it
        // has been accepted, we skip straight to the title presentation.
        if (!DisclosureModal.GetOrCreate().IsAcceptedPersistent())
            StartCoroutine(ShowBootDisclosure());
    }

    /// <summary>
    /// The modal's task is polled once per frame instead of awaited, so its result is handled
    /// inside Unity's main loop. A true result shows the title again, and a false result quits the
    /// application.
    /// </summary>
    private IEnumerator ShowBootDisclosure()
    {
        // Hide the title-screen UI while the modal is up, since the two
        // overlays would compete for the same screen real estate.
        SetTitleVisible(false);
        var dismissTask = DisclosureModal.Instance.ShowAsync();
        while (!dismissTask.IsCompleted) yield return null;

        if (dismissTask.Result)
        {
            SetTitleVisible(true);
        }
        else
        {
            // User declined the disclosure.
            Application.Quit();
        }
    }

    /// <summary>
    /// This looks for a direct child named "Canvas" and toggles only that. Otherwise it toggles
    /// every Canvas under this object, inactive ones included, and that is the path that reaches
    /// the TitleScreenCanvas made in BuildUI.
    /// </summary>
    private void SetTitleVisible(bool visible)
    {
        var canvasGO = transform.Find("Canvas");
        if (canvasGO != null)
        {
            canvasGO.gameObject.SetActive(visible);
            return;
        }
        // Fallback: toggle every child canvas.
        foreach (var c in GetComponentsInChildren<Canvas>(true))
            c.gameObject.SetActive(visible);
    }

    /// <summary>
    /// The order each frame is: animations first, then the reveal countdown, then the input-lock
    /// countdown. All of it runs on unscaled time, so nothing depends on Time.timeScale.
    /// </summary>
    void Update()
    {
        if (isDismissed)
            return;

        // The first Update only resets both countdowns and returns, so that frame's delta is never
        // counted toward revealing or enabling the buttons.
        if (!firstFrameSeen)
        {
            firstFrameSeen = true;
            readyTimer = 4f;
            promptShowTimer = 3f;
            return;
        }

        letterTimer += Time.unscaledDeltaTime;
        for (int i = 0; i < edgeLetters.Length; i++)
        {
            if (edgeLetters[i] == null) continue;
            // Each letter bobs ±6 units around the base Y of 140, and each index adds 0.4 rad of
            // phase. At letterTimer 0, letter 0 sits at 140 and letter 1 at about 142.3, because
            // sin 0.4 ≈ 0.389 and 0.389 × 6 ≈ 2.3.
            float floatOffset = Mathf.Sin((letterTimer + i * 0.4f) * 1f) * 6f;
            RectTransform rt = edgeLetters[i].GetComponent<RectTransform>();
            Vector2 pos = rt.anchoredPosition;
            pos.y = GetLetterBaseY() + floatOffset;
            rt.anchoredPosition = pos;
        }

        if (dividerGlow != null)
        {
            dividerTimer += Time.unscaledDeltaTime;
            // Alpha stays within 0.3..0.7. |sin(0.8t)| repeats every π/0.8 ≈ 3.9 s, so the glow
            // pulses about once every four seconds.
            float alpha = 0.3f + 0.4f * Mathf.Abs(Mathf.Sin(dividerTimer * 0.8f));
            Color c = dividerGlow.color;
            c.a = alpha;
            dividerGlow.color = c;
        }

        AnimateParticles();

        // Reveal the wallet buttons once the prompt timer expires.
        if (!promptVisible)
        {
            promptShowTimer -= Time.unscaledDeltaTime;
            if (promptShowTimer <= 0f)
            {
                // The reveal happens once. The offline button and the status line appear together
                // with the connect button.
                promptVisible = true;
                if (connectWalletButton != null) connectWalletButton.gameObject.SetActive(true);
                if (playOfflineButton != null) playOfflineButton.gameObject.SetActive(true);
                if (statusText != null) statusText.gameObject.SetActive(true);
            }
        }

        // After the initial input-lock delay, we're ready to interact
        if (!isReady)
        {
            readyTimer -= Time.unscaledDeltaTime;
            if (readyTimer <= 0f)
            {
                // Once ready, the buttons are enabled unless a connect flow already holds them
                // locked. Until then, they are forced off every frame, so nothing can be clicked
                // in the first four seconds.
                isReady = true;
                if (connectWalletButton != null)
                    connectWalletButton.interactable = !walletFlowInProgress;
                if (playOfflineButton != null)
                    playOfflineButton.interactable = !walletFlowInProgress;
            }
            else
            {
                if (connectWalletButton != null) connectWalletButton.interactable = false;
                if (playOfflineButton != null) playOfflineButton.interactable = false;
            }
        }
    }

    /// <summary>
    /// Because of the isDismissed guard, repeat calls from the wallet flow or the offline button
    /// start the exit sequence only once. Setting the flag also freezes Update's animations for the
    /// rest of the title's life.
    /// </summary>
    private void DismissTitle()
    {
        if (isDismissed)
            return;
        isDismissed = true;
        StartCoroutine(DismissSequence());
    }

    /// <summary>
    /// The steps are flash, fade, wait, notify, destroy. isDismissed is already true by now, so
    /// OnDestroy only pops the pause and does not notify GameManager a second time.
    /// </summary>
    private IEnumerator DismissSequence()
    {
        // Flash
        if (flashOverlay != null)
        {
            flashOverlay.gameObject.SetActive(true);
            // The flash is a 15% white veil held for flashDuration and then turned off before the
            // fade starts.
            flashOverlay.color = new Color(1f, 1f, 1f, 0.15f);
            yield return new WaitForSecondsRealtime(flashDuration);
            flashOverlay.gameObject.SetActive(false);
        }

        // Fade alpha rises linearly with elapsed time. For example, with fadeOutDuration 0.8, a
        // frame at 0.4 s gives alpha 0.5. Clamp01 caps overshoot at 1, and a zero duration skips
        // the loop, so the division never runs.
        float elapsed = 0f;
        while (elapsed < fadeOutDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / fadeOutDuration);
            if (fadeOverlay != null)
            {
                Color c = fadeOverlay.color;
                c.a = t;
                fadeOverlay.color = c;
            }
            yield return null;
        }

        // GameManager is told only after the screen is fully black and the extra delay has passed.
        yield return new WaitForSecondsRealtime(delayBeforeUnpause);
        if (GameManager.Instance != null)
            GameManager.Instance.OnTitleScreenDismissed();

        // Destroying the object triggers OnDestroy, which releases the "titleScreen" pause pushed
        // in Awake.
        Destroy(gameObject);
    }

    /// <summary>
    /// Everything is parented under this object. Sibling order decides draw order: the root panel
    /// and all its children draw first, and the flash and fade overlays, added to the canvas later,
    /// cover them.
    /// </summary>
    private void BuildUI()
    {
        GameObject canvasGO = new GameObject("TitleScreenCanvas");
        canvasGO.transform.SetParent(transform, false);
        titleCanvas = canvasGO.AddComponent<Canvas>();
        titleCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 200 draws this overlay canvas above any overlay canvas with a lower
        // sorting order.
        titleCanvas.sortingOrder = 200;

        CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout units refer to a 1920x1080 reference resolution, and a match of 0.5 weighs width
        // and height scaling equally.
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        canvasGO.AddComponent<GraphicRaycaster>();

        rootPanel = CreateRect("RootPanel", canvasGO.transform, Vector2.zero, Vector2.one);
        Image bg = rootPanel.AddComponent<Image>();
        bg.color = new Color(0.03f, 0.03f, 0.07f, 1f);

        GameObject bgGlow = CreateRect("AmbientGlow", rootPanel.transform, Vector2.zero, Vector2.one);
        Image glowImg = bgGlow.AddComponent<Image>();
        glowImg.color = new Color(0.06f, 0.06f, 0.12f, 0.6f);

        // Four letters at 130-unit spacing span 390 units. Starting at -195 gives x = -195, -65,
        // 65 and 195, which centers the word.
        float letterSpacing = 130f;
        float totalWidth = letterSpacing * 3f;
        float startX = -totalWidth / 2f;

        string[] letters = { "E", "D", "G", "E" };
        Color[] letterColors = { fireColor, waterColor, earthColor, lightningColor };

        for (int i = 0; i < 4; i++)
        {
            GameObject letterGO = new GameObject("Letter_" + letters[i] + "_" + i);
            letterGO.transform.SetParent(rootPanel.transform, false);
            RectTransform rt = letterGO.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(140, 160);
            rt.anchoredPosition = new Vector2(startX + i * letterSpacing, GetLetterBaseY());

            Text t = letterGO.AddComponent<Text>();
            t.text = letters[i];
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.fontSize = 130;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = letterColors[i];

            Outline outline = letterGO.AddComponent<Outline>();
            // Multiplying a Color by a float scales all four channels, so the outline is the
            // letter color at 60% brightness and 60% alpha.
            outline.effectColor = letterColors[i] * 0.6f;
            outline.effectDistance = new Vector2(3f, -3f);

            // Inner shadow for depth
            Shadow innerShadow = letterGO.AddComponent<Shadow>();
            innerShadow.effectColor = new Color(letterColors[i].r, letterColors[i].g, letterColors[i].b, 0.4f);
            innerShadow.effectDistance = new Vector2(0f, -2f);

            // The Text is kept so Update can move its RectTransform every frame.
            edgeLetters[i] = t;
        }

        GameObject underlineGO = new GameObject("ManaDivider");
        underlineGO.transform.SetParent(rootPanel.transform, false);
        RectTransform underlineRT = underlineGO.AddComponent<RectTransform>();
        underlineRT.anchorMin = new Vector2(0.5f, 0.5f);
        underlineRT.anchorMax = new Vector2(0.5f, 0.5f);
        underlineRT.sizeDelta = new Vector2(460, 3);
        underlineRT.anchoredPosition = new Vector2(0, -20);
        dividerImage = underlineGO.AddComponent<Image>();
        dividerImage.color = new Color(0.5f, 0.7f, 0.9f, 0.8f);

        // The divider ends at y=80, the same place as its glow bar, so the thin line sits inside
        // the taller glow.
        underlineRT.anchoredPosition = new Vector2(0, 80);

        GameObject glowGO = new GameObject("DividerGlow");
        glowGO.transform.SetParent(rootPanel.transform, false);
        RectTransform glowRT = glowGO.AddComponent<RectTransform>();
        glowRT.anchorMin = new Vector2(0.5f, 0.5f);
        glowRT.anchorMax = new Vector2(0.5f, 0.5f);
        glowRT.sizeDelta = new Vector2(480, 20);
        glowRT.anchoredPosition = new Vector2(0, 80);
        dividerGlow = glowGO.AddComponent<Image>();
        // Update changes only the glow's alpha; its RGB stays this tint.
        dividerGlow.color = new Color(0.23f, 0.54f, 0.91f, 0.3f);

        GameObject surviveGO = new GameObject("SurviveText");
        surviveGO.transform.SetParent(rootPanel.transform, false);
        RectTransform surviveRT = surviveGO.AddComponent<RectTransform>();
        surviveRT.anchorMin = new Vector2(0.5f, 0.5f);
        surviveRT.anchorMax = new Vector2(0.5f, 0.5f);
        surviveRT.sizeDelta = new Vector2(500, 50);
        surviveRT.anchoredPosition = new Vector2(0, 45);
        surviveText = surviveGO.AddComponent<Text>();
        surviveText.text = "S U R V I V E";
        surviveText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        surviveText.fontSize = 28;
        surviveText.alignment = TextAnchor.MiddleCenter;
        surviveText.color = new Color(0.85f, 0.82f, 0.75f, 0.9f);

        GameObject worldGO = new GameObject("WorldText");
        worldGO.transform.SetParent(rootPanel.transform, false);
        RectTransform worldRT = worldGO.AddComponent<RectTransform>();
        worldRT.anchorMin = new Vector2(0.5f, 0.5f);
        worldRT.anchorMax = new Vector2(0.5f, 0.5f);
        worldRT.sizeDelta = new Vector2(400, 30);
        worldRT.anchoredPosition = new Vector2(0, 5);
        worldText = worldGO.AddComponent<Text>();
        worldText.text = "THE WORLD OF ECON";
        worldText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        worldText.fontSize = 14;
        worldText.alignment = TextAnchor.MiddleCenter;
        worldText.color = new Color(0.23f, 0.33f, 0.28f, 0.6f);

        // CONNECT WALLET — primary action. Larger and at the top so it's the
        // obvious action.
        connectWalletButton = BuildTitleButton("ConnectWalletButton", "CONNECT  WALLET", new Vector2(0f, 300f),
            new Color(0.23f, 0.54f, 0.91f), out connectWalletButtonText, isPrimary: true);
        // The handler ignores clicks during a running flow or after dismissal, so a double click
        // cannot start two connect attempts.
        connectWalletButton.onClick.AddListener(OnConnectWalletClicked);
        // The button stays hidden until Update's prompt countdown reveals it.
        connectWalletButton.gameObject.SetActive(false);

        // PLAY OFFLINE — secondary. Hidden when a wallet is required.
        if (!WalletManager.WalletIsRequired)
        {
            // When this branch is skipped, playOfflineButton and playOfflineButtonText stay null.
            playOfflineButton = BuildTitleButton("PlayOfflineButton", "PLAY  OFFLINE", new Vector2(0f, 210f),
                new Color(0.32f, 0.32f, 0.38f), out playOfflineButtonText, isPrimary: false);
            playOfflineButton.onClick.AddListener(OnPlayOfflineClicked);
            playOfflineButton.gameObject.SetActive(false);
        }

        // SECURITY DISCLOSURE — sits above the version tag and below the wallet
        // buttons so the reader sees it next to the action it describes.
        GameObject disclosureGO = new GameObject("SecurityDisclosure");
        disclosureGO.transform.SetParent(rootPanel.transform, false);
        RectTransform disclosureRT = disclosureGO.AddComponent<RectTransform>();
        disclosureRT.anchorMin = new Vector2(0.5f, 0f);
        disclosureRT.anchorMax = new Vector2(0.5f, 0f);
        disclosureRT.sizeDelta = new Vector2(740f, 110f);
        disclosureRT.anchoredPosition = new Vector2(0, 128);
        // The disclosure text is fixed at build time and nothing refers to it afterwards.
        Text disclosureText = disclosureGO.AddComponent<Text>();
        disclosureText.text =
            "By connecting, your wallet address and run telemetry (waves, kills, timestamps) are submitted\n"
            + "to ZalveVio' servers for anti-cheat validation and Crystal Core payout.\n"
            + "Devnet alpha - payouts are immediate; mainnet will use multi-stage review + multisig treasury.\n"
            + "Sessions expire after 2 hours. See syrimex.studio/privacy for details.";
        disclosureText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        disclosureText.fontSize = 12;
        disclosureText.alignment = TextAnchor.MiddleCenter;
        disclosureText.color = new Color(0.6f, 0.6f, 0.6f, 0.7f);

        // Status line between the buttons and the bottom edge; shows wallet
        // status messages (CONNECTING…, AUTHENTICATED, etc.).
        GameObject statusGO = new GameObject("WalletStatusText");
        statusGO.transform.SetParent(rootPanel.transform, false);
        RectTransform statusRT = statusGO.AddComponent<RectTransform>();
        statusRT.anchorMin = new Vector2(0.5f, 0f);
        statusRT.anchorMax = new Vector2(0.5f, 0f);
        statusRT.sizeDelta = new Vector2(900, 46);
        statusRT.anchoredPosition = new Vector2(0, 40);
        // SetStatusText writes to it, and Update reveals it together with the buttons.
        statusText = statusGO.AddComponent<Text>();
        statusText.text = ""; // start blank
        statusText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        statusText.fontSize = 28;
        statusText.fontStyle = FontStyle.Bold;
        statusText.alignment = TextAnchor.MiddleCenter;
        statusText.color = new Color(0.88f, 0.92f, 1f, 0.8f);
        statusGO.SetActive(false); // hidden until the prompt timer expires

        // The flash overlay starts inactive and is only switched on briefly during
        // DismissSequence.
        GameObject fGO = CreateRect("FlashOverlay", canvasGO.transform, Vector2.zero, Vector2.one);
        flashOverlay = fGO.AddComponent<Image>();
        flashOverlay.color = new Color(1, 1, 1, 0);
        flashOverlay.raycastTarget = false;
        fGO.SetActive(false);

        // The fade overlay stays active at alpha 0, so DismissSequence only has to raise its
        // alpha. Turning off raycastTarget keeps it from catching clicks meant for the buttons.
        GameObject fdGO = CreateRect("FadeOverlay", canvasGO.transform, Vector2.zero, Vector2.one);
        fadeOverlay = fdGO.AddComponent<Image>();
        fadeOverlay.color = new Color(0, 0, 0, 0);
        fadeOverlay.raycastTarget = false;

        // Particles are parented to rootPanel, so they draw beneath the flash and fade overlays
        // even though they are created after them.
        SpawnParticles(40);

        GameObject versionGO = new GameObject("VersionTag");
        versionGO.transform.SetParent(rootPanel.transform, false);
        RectTransform vtRT = versionGO.AddComponent<RectTransform>();
        vtRT.anchorMin = new Vector2(1f, 0f);
        vtRT.anchorMax = new Vector2(1f, 0f);
        vtRT.sizeDelta = new Vector2(200, 20);
        vtRT.anchoredPosition = new Vector2(-110, 16);
        Text versionText = versionGO.AddComponent<Text>();
        // Application.version is the version string from the player settings.
        versionText.text = Application.version + " ALPHA TEST";
        versionText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        versionText.fontSize = 12;
        versionText.alignment = TextAnchor.MiddleRight;
        versionText.color = new Color(0.15f, 0.15f, 0.15f, 0.8f);
    }

    /// <summary>
    /// Each particle is anchored bottom-center with a random size of 2..6 units. Its x is within
    /// ±900, close to the 1920 reference width, its y is within -20..100, and it starts fully
    /// transparent. A random starting timer of 0..8 s staggers the fade phases.
    /// </summary>
    private void SpawnParticles(int count)
    {
        for (int i = 0; i < count; i++)
        {
            GameObject pGO = new GameObject("Particle_" + i);
            pGO.transform.SetParent(rootPanel.transform, false);
            RectTransform rt = pGO.AddComponent<RectTransform>();
            float size = Random.Range(2f, 6f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);

            float xSpread = Random.Range(-900f, 900f);
            float yStart = Random.Range(-20f, 100f);
            rt.anchoredPosition = new Vector2(xSpread, yStart);

            Image img = pGO.AddComponent<Image>();
            // With int arguments Random.Range excludes the maximum, so the index is always a valid
            // palette slot.
            Color c = manaColors[Random.Range(0, manaColors.Length)];
            c.a = 0f;
            img.color = c;
            img.raycastTarget = false;

            particles.Add(rt);
            particleImages.Add(img);
            particleSpeeds.Add(Random.Range(40f, 120f));
            particleDrifts.Add(Random.Range(-30f, 30f));
            particleLifetimes.Add(Random.Range(5f, 12f));
            particleTimers.Add(Random.Range(0f, 8f));
        }
    }

    /// <summary>
    /// Moves every particle upward each frame and sets its alpha from its position in the current
    /// lifetime cycle.
    /// </summary>
    private void AnimateParticles()
    {
        float dt = Time.unscaledDeltaTime;
        for (int i = 0; i < particles.Count; i++)
        {
            if (particles[i] == null) continue;

            particleTimers[i] += dt;
            float lifetime = particleLifetimes[i];
            // progress is the position within the current lifetime cycle, from 0 to 1. The timer
            // wraps by modulo, so a slow particle can fade in and out several times before
            // leaving. For example, speed 40 and lifetime 5 cover only 200 units per cycle.
            float progress = (particleTimers[i] % lifetime) / lifetime;

            Vector2 pos = particles[i].anchoredPosition;
            pos.y += particleSpeeds[i] * dt;
            pos.x += particleDrifts[i] * dt * 0.3f;
            particles[i].anchoredPosition = pos;

            // Fade in/out
            float alpha;
            // The particle fades in over the first 15% of the cycle, holds, and fades out over the
            // last 30%. For example, lifetime 10 and timer 8.5 give progress 0.85 and alpha 1 −
            // 0.15/0.3 = 0.5, which becomes 0.35 after the 0.7 scale.
            if (progress < 0.15f)
                alpha = progress / 0.15f;
            else if (progress > 0.7f)
                alpha = 1f - (progress - 0.7f) / 0.3f;
            else
                alpha = 1f;

            alpha *= 0.7f;

            Color c = particleImages[i].color;
            c.a = alpha;
            particleImages[i].color = c;

            // Reset particle if off-screen
            if (pos.y > 1200f)
            {
                pos.y = Random.Range(-20f, 50f);
                pos.x = Random.Range(-900f, 900f);
                particles[i].anchoredPosition = pos;
                particleTimers[i] = 0f;
            }
        }
    }

    /// <summary>
    /// This is the single base height shared by the letter layout in BuildUI and the bobbing in
    /// Update, so changing it moves both.
    /// </summary>
    private float GetLetterBaseY()
    {
        return 140f;
    }

    /// <summary>
    /// Zero offsets make the rect exactly match its anchor box, so anchors (0,0)–(1,1) stretch it
    /// over the whole parent.
    /// </summary>
    private GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return go;
    }

    // ---- Wallet buttons ----

    UnityEngine.UI.Button BuildTitleButton(string objName, string label, Vector2 anchoredPos,
                                           Color accent, out Text labelText, bool isPrimary = false)
    {
        // Buttons are anchored bottom-center. Primary ones are 500x96 with 38-point labels;
        // secondary ones are 380x64 with 26-point labels. The label Text is handed back through
        // labelText.
        GameObject go = new GameObject(objName);
        go.transform.SetParent(rootPanel.transform, false);
        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0f);
        rt.anchorMax = new Vector2(0.5f, 0f);
        rt.sizeDelta = isPrimary ? new Vector2(500f, 96f) : new Vector2(380f, 64f);
        rt.anchoredPosition = anchoredPos;

        var bg = go.AddComponent<Image>();
        // The background is the accent at 35% brightness and 0.85 alpha, while the outline uses
        // the full accent.
        bg.color = new Color(accent.r * 0.35f, accent.g * 0.35f, accent.b * 0.35f, 0.85f);

        var outline = go.AddComponent<Outline>();
        outline.effectColor = accent;
        outline.effectDistance = new Vector2(2f, -2f);

        // The button's tint colors multiply the background image color. Highlighted at 1.15
        // brightens it, and disabled halves it and drops alpha to 0.6, so locked buttons look
        // inactive.
        var btn = go.AddComponent<UnityEngine.UI.Button>();
        var colors = btn.colors;
        colors.normalColor = new Color(1f, 1f, 1f, 1f);
        colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
        colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
        btn.colors = colors;
        btn.targetGraphic = bg;

        // Label child
        GameObject labelGo = new GameObject("Label");
        labelGo.transform.SetParent(go.transform, false);
        var lRt = labelGo.AddComponent<RectTransform>();
        lRt.anchorMin = Vector2.zero;
        lRt.anchorMax = Vector2.one;
        lRt.offsetMin = Vector2.zero;
        lRt.offsetMax = Vector2.zero;
        labelText = labelGo.AddComponent<Text>();
        labelText.text = label;
        labelText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        labelText.fontSize = isPrimary ? 38 : 26;
        labelText.fontStyle = FontStyle.Bold;
        labelText.alignment = TextAnchor.MiddleCenter;
        labelText.color = new Color(0.97f, 0.97f, 1f, 1f);
        // The label ignores raycasts, so clicks land on the background image, which is the
        // button's target graphic.
        labelText.raycastTarget = false;

        // Click sound for the button.
        go.AddComponent<UIButtonSound>();

        return btn;
    }

    void OnConnectWalletClicked()
    {
        if (walletFlowInProgress || isDismissed) return;
        StartCoroutine(ConnectWalletFlow());
    }

    /// <summary>
    /// The player enters local mode when WalletManager exists; if it is missing, the title still
    /// dismisses.
    /// </summary>
    void OnPlayOfflineClicked()
    {
        if (walletFlowInProgress || isDismissed) return;
        if (WalletManager.Instance != null)
            WalletManager.Instance.EnterLocalMode();
        SetStatusText("PLAYING OFFLINE");
        DismissTitle();
    }

    /// <summary>
    /// The flow locks the buttons, connects, authenticates and then dismisses. A missing manager, a
    /// failed connect or an open version-gate modal unlocks the buttons for a retry. Any other auth
    /// failure dismisses after 1.5 s and leaves the buttons locked.
    /// </summary>
    private IEnumerator ConnectWalletFlow()
    {
        walletFlowInProgress = true;
        SetButtonsInteractable(false);

        if (WalletManager.Instance == null)
        {
            SetStatusText("WALLET MANAGER NOT READY");
            SetButtonsInteractable(true);
            walletFlowInProgress = false;
            yield break;
        }

        SetStatusText("CONNECTING…");
        var connectTask = WalletManager.Instance.ConnectWalletAsync();
        while (!connectTask.IsCompleted) yield return null;

        // IsFaulted is checked first so Result is never read from a faulted task, which would
        // throw.
        if (connectTask.IsFaulted || !connectTask.Result)
        {
            // Failure surfaces and the buttons become available again, so the
            // player can retry (or play offline when that is allowed).
            SetStatusText(WalletManager.WalletIsRequired
                ? "CONNECT FAILED - TRY AGAIN"
                : "CONNECT FAILED - TRY AGAIN OR PLAY OFFLINE");
            SetButtonsInteractable(true);
            walletFlowInProgress = false;
            yield break;
        }

        // The address is read only after a successful connect, and ShortAddress copes with null or
        // short values.
        string addr = WalletManager.Instance.WalletAddress;
        SetStatusText("CONNECTED  " + ShortAddress(addr) + "  -  AUTHENTICATING…");

        var authTask = WalletManager.Instance.AuthenticateAsync();
        while (!authTask.IsCompleted) yield return null;

        if (authTask.IsFaulted || !authTask.Result)
        {
            // When the client version gate is showing its modal, point the
            // player to it instead of reporting an auth failure.
            if (ClientVersionGate.IsModalShown)
            {
                SetStatusText("UPDATE REQUIRED - SEE MODAL");
                walletFlowInProgress = false;
                SetButtonsInteractable(true);
                yield break;
            }

            // Any other auth failure still leaves the title; walletFlowInProgress stays true, so
            // no new click is accepted during the wait.
            SetStatusText("AUTH FAILED - PLAYING WITHOUT SERVER SYNC");
            yield return new WaitForSecondsRealtime(1.5f);
            DismissTitle();
            yield break;
        }

        SetStatusText("AUTHENTICATED  " + ShortAddress(addr));
        yield return new WaitForSecondsRealtime(0.6f);
        DismissTitle();
    }

    /// <summary>
    /// The offline button may be null, so only the buttons that exist are toggled.
    /// </summary>
    private void SetButtonsInteractable(bool on)
    {
        if (connectWalletButton != null) connectWalletButton.interactable = on;
        if (playOfflineButton != null)   playOfflineButton.interactable = on;
    }

    /// <summary>
    /// The status line may still be hidden, since Update reveals it with the buttons. Every write
    /// also raises its alpha from the initial 0.8 to 0.9.
    /// </summary>
    private void SetStatusText(string text)
    {
        if (statusText == null) return;
        statusText.text = text;
        var c = statusText.color;
        c.a = 0.9f;
        statusText.color = c;
    }

    /// <summary>
    /// Null becomes empty, values under 10 characters are returned unchanged, and longer ones keep
    /// their first and last four characters. For example, "ABCDEFGHIJKL" becomes "ABCD…IJKL".
    /// </summary>
    private static string ShortAddress(string pubkey)
    {
        if (string.IsNullOrEmpty(pubkey) || pubkey.Length < 10) return pubkey ?? "";
        return pubkey.Substring(0, 4) + "…" + pubkey.Substring(pubkey.Length - 4);
    }

    /// <summary>
    /// A destroyed duplicate returns immediately. The live instance pops the same "titleScreen" key
    /// that Awake pushed, then clears Instance.
    /// </summary>
    void OnDestroy()
    {
        if (Instance != this)
            return;
        if (PauseManager.Instance != null)
            PauseManager.Instance.PopPause("titleScreen");
        // Safety net: notify GameManager even if the title was destroyed
        // without going through DismissTitle's coroutine.
        if (!isDismissed && GameManager.Instance != null)
            GameManager.Instance.OnTitleScreenDismissed();
        Instance = null;
    }
}
