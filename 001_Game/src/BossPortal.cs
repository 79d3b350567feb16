/*
 * Shows the end-of-boss choice portals and runs the hold-to-choose flow. ShowPortals puts an
 * extract marker, and unless extractOnly is set a continue marker, at fixed offsets from the tree
 * base. Each marker is a trigger box with a PortalTrigger and a world-space card. When the player
 * holds inside long enough, PortalTrigger calls OnExtractTriggered or OnContinueTriggered. Both
 * clear isActive, try to save a checkpoint for the stored boss wave, tear the markers down and
 * raise an event. The isActive flag stops a second ShowPortals and a second trigger callback while
 * a choice is pending or being handled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BossPortal : MonoBehaviour
{
    /// <summary>
    /// The first BossPortal to run Awake claims this; any later instance destroys its own
    /// GameObject.
    /// </summary>
    public static BossPortal Instance { get; private set; }
    private RunHUD cachedHud;
    /// <summary>
    /// Tracks "already searched" apart from the cached value, so when no RunHUD exists the scene is
    /// searched once and null is cached, not searched again on every call.
    /// </summary>
    private bool cachedHudSearched;

    private RunHUD GetHud()
    {
        if (!cachedHudSearched)
        {
            cachedHud = FindFirstObjectByType<RunHUD>();
            cachedHudSearched = true;
        }
        return cachedHud;
    }

    /// <summary>Extract portal root transform, or null when no extract portal is shown.</summary>
    public Transform ExtractPortalTransform => extractMarker != null ? extractMarker.transform : null;

    /// <summary>Grass clear radius around portal markers (slightly wider than the trigger).</summary>
    public static float MarkerGrassClearRadius => TRIGGER_RADIUS + 1f;

    /// <summary>
    /// These are defaults that Awake overwrites from GameBalanceConfig. Because they are static,
    /// MarkerGrassClearRadius shows the configured trigger radius only after Awake has run (3.5
    /// with the default 2.5).
    /// </summary>
    static float MARKER_DISTANCE = 8f;
    static float TRIGGER_RADIUS = 2.5f;
    static float ACTIVATE_TIME = 5f;
    /// <summary>Extract (blue) portal offset from tree base.</summary>
    public static readonly Vector3 ExtractOffsetFromTree = new Vector3(-6f, 0f, -22f);
    /// <summary>Continue (gold) portal offset from tree base.</summary>
    public static readonly Vector3 ContinueOffsetFromTree = new Vector3(2f, 0f, -22f);
    const float GROUND_Y = 0.05f;
    const float BOUNCE_SPEED = 2.5f;

    GameObject extractMarker;
    GameObject continueMarker;
    bool isActive;
    /// <summary>
    /// Replaced by the wave passed to ShowPortals, and later used as the checkpoint wave on either
    /// choice.
    /// </summary>
    int bossWave = 10;

    /// <summary>
    /// Raised only after isActive is cleared and the checkpoint save has been tried; for extract,
    /// the markers are already destroyed.
    /// </summary>
    public System.Action OnPlayerExtract;
    public System.Action OnPlayerContinue;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg != null)
        {
            MARKER_DISTANCE = cfg.portalMarkerDistance;
            TRIGGER_RADIUS = cfg.portalTriggerRadius;
            ACTIVATE_TIME = cfg.portalActivateTime;
        }
    }

    public void ShowPortals(int wave)
    {
        ShowPortals(wave, false);
    }

    /// <summary>
    /// Returns at once while portals are active, so the wave from the first call stays until
    /// HidePortals or a trigger callback clears isActive.
    /// </summary>
    public void ShowPortals(int wave, bool extractOnly)
    {
        if (isActive) return;
        bossWave = wave;
        isActive = true;

        Vector3 treeBase = Vector3.zero;
        TreeHealth tree = TreeHealth.Instance;
        // With no TreeHealth, the offsets are measured from the world origin, putting extract at
        // (-6, 0, -22) and continue at (2, 0, -22).
        if (tree != null) treeBase = tree.transform.position;

        Vector3 extractPos = treeBase + ExtractOffsetFromTree;
        Vector3 continuePos = treeBase + ContinueOffsetFromTree;
        // Both markers sit at ground height whatever the tree's Y position is.
        extractPos.y = 0f;
        continuePos.y = 0f;

        extractMarker = CreateMarker("ExtractPortal", extractPos,
            new Color(0.2f, 0.8f, 1f), "EXTRACT", new Color(0.3f, 0.9f, 1f), true);
        // With extractOnly, no continue marker is built, so the player can only take the extract
        // portal.
        if (!extractOnly)
        {
            continueMarker = CreateMarker("ContinuePortal", continuePos,
                new Color(1f, 0.7f, 0.2f), "CONTINUE", new Color(1f, 0.8f, 0.3f), false);
        }
        bool isCheckpoint = MetaProgression.Instance != null &&
                            MetaProgression.Instance.IsCheckpointWave(wave);
        RunHUD hud = GetHud();
        if (hud != null) hud.ShowCheckpointHint(wave);
    }

    /// <summary>
    /// Destroys whichever markers exist and clears isActive. OnExtractTriggered also uses it for
    /// teardown.
    /// </summary>
    public void HidePortals()
    {
        if (extractMarker != null) Destroy(extractMarker);
        if (continueMarker != null) Destroy(continueMarker);
        isActive = false;

        RunHUD hud = GetHud();
        if (hud != null) hud.HideCheckpointHint();
    }

    /// <summary>
    /// Builds the marker: a root with a trigger box, a kinematic Rigidbody and a PortalTrigger,
    /// plus a LabelCanvas child holding the card, bouncing arrow, label, hint and hold-progress
    /// bar. The caller stores the returned root.
    /// </summary>
    GameObject CreateMarker(string name, Vector3 position, Color glowColor,
        string label, Color textColor, bool isExtract)
    {
        GameObject root = new GameObject(name);
        root.transform.position = position;

        WavePortalVFX vfx = null;
        // Only the extract marker gets a WavePortalVFX, so the continue portal's trigger has no
        // vibration target.
        if (isExtract) vfx = CreateExtractPortalVisual(root);
        else CreateContinueAuraVisual(root);
        BoxCollider col = root.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.center = new Vector3(0, 1.5f, 0);
        // The footprint is a square of side 2 × TRIGGER_RADIUS (5 × 5 with the default 2.5), 3
        // units tall, with its base at the root's ground level.
        col.size = new Vector3(TRIGGER_RADIUS * 2, 3f, TRIGGER_RADIUS * 2);

        // Unity sends trigger messages only when one of the two colliders has a Rigidbody. Making
        // it kinematic with gravity off keeps the marker fixed in place.
        Rigidbody rb = root.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;

        PortalTrigger trigger = root.AddComponent<PortalTrigger>();
        trigger.isExtract = isExtract;
        trigger.portal = this;
        // The hold time is copied when the marker is created, so config changes after that don't
        // affect an existing marker.
        trigger.activateTime = ACTIVATE_TIME;
        trigger.vibrateTarget = vfx;

        GameObject uiRoot = new GameObject("LabelCanvas");
        uiRoot.transform.SetParent(root.transform);
        // The extract card sits higher so it clears the portal visual.
        uiRoot.transform.localPosition = new Vector3(0, isExtract ? 6.9f : 4.25f, 0);
        Canvas uiCanvas = uiRoot.AddComponent<Canvas>();
        uiCanvas.renderMode = RenderMode.WorldSpace;
        uiCanvas.sortingOrder = 10;

        RectTransform uiRect = uiRoot.GetComponent<RectTransform>();
        uiRect.sizeDelta = new Vector2(300, 160);
        // 300 × 160 canvas units scaled by 0.018 make a card about 5.4 × 2.9 world units.
        uiRect.localScale = Vector3.one * 0.018f;
        uiRoot.AddComponent<BillboardUI>();

        // ── Calltoaction: a card with an accent strip plus a bouncing
        //    arrow + hint, so the marker reads as a prompt, not a sign.
        GameObject card = new GameObject("ChoiceCard");
        card.transform.SetParent(uiRoot.transform, false);
        RectTransform cardRt = card.AddComponent<RectTransform>();
        cardRt.anchorMin = new Vector2(0.5f, 0.5f);
        cardRt.anchorMax = new Vector2(0.5f, 0.5f);
        cardRt.sizeDelta = new Vector2(280, 112);
        cardRt.anchoredPosition = new Vector2(0, -8);

        Image cardBg = card.AddComponent<Image>();
        cardBg.color = new Color(0.025f, 0.04f, 0.06f, 0.88f);

        GameObject accent = new GameObject("Accent");
        accent.transform.SetParent(card.transform, false);
        RectTransform accentRt = accent.AddComponent<RectTransform>();
        accentRt.anchorMin = new Vector2(0f, 1f);
        accentRt.anchorMax = new Vector2(1f, 1f);
        accentRt.pivot = new Vector2(0.5f, 1f);
        accentRt.sizeDelta = new Vector2(0f, 6f);
        Image accentImg = accent.AddComponent<Image>();
        accentImg.color = textColor;

        GameObject arrowObj = new GameObject("Triangle");
        arrowObj.transform.SetParent(uiRoot.transform, false);
        RectTransform arrowRt = arrowObj.AddComponent<RectTransform>();
        arrowRt.anchoredPosition = new Vector2(0, 54);
        arrowRt.sizeDelta = new Vector2(40, 30);

        Text arrowText = arrowObj.AddComponent<Text>();
        arrowText.text = "▼";
        // If the built-in LegacyRuntime font can't be loaded, Arial.ttf is tried instead.
        arrowText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (arrowText.font == null)
            arrowText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        arrowText.fontSize = 36;
        arrowText.alignment = TextAnchor.MiddleCenter;
        arrowText.color = textColor;
        arrowText.fontStyle = FontStyle.Bold;

        Outline arrowOutline = arrowObj.AddComponent<Outline>();
        arrowOutline.effectColor = Color.black;
        arrowOutline.effectDistance = new Vector2(2, -2);

        BouncingUI arrowBounce = arrowObj.AddComponent<BouncingUI>();
        arrowBounce.speed = BOUNCE_SPEED;
        arrowBounce.height = 12f;

        GameObject labelObj = new GameObject("Label");
        labelObj.transform.SetParent(uiRoot.transform, false);
        RectTransform labelRt = labelObj.AddComponent<RectTransform>();
        labelRt.anchoredPosition = new Vector2(0, 7);
        labelRt.sizeDelta = new Vector2(250, 42);

        Text labelText = labelObj.AddComponent<Text>();
        labelText.text = label;
        labelText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (labelText.font == null)
            labelText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        labelText.fontSize = 32;
        labelText.alignment = TextAnchor.MiddleCenter;
        labelText.color = textColor;
        labelText.fontStyle = FontStyle.Bold;

        Outline labelOutline = labelObj.AddComponent<Outline>();
        labelOutline.effectColor = Color.black;
        labelOutline.effectDistance = new Vector2(2, -2);

        GameObject hintObj = new GameObject("Hint");
        hintObj.transform.SetParent(uiRoot.transform, false);
        RectTransform hintRt = hintObj.AddComponent<RectTransform>();
        hintRt.anchoredPosition = new Vector2(0, -22);
        hintRt.sizeDelta = new Vector2(250, 24);

        Text hintText = hintObj.AddComponent<Text>();
        hintText.text = isExtract ? "HOLD TO BANK & LEAVE" : "HOLD TO KEEP GOING";
        // Reuses the font already resolved for the label, so the fallback lookup isn't repeated.
        hintText.font = labelText.font;
        hintText.fontSize = 15;
        hintText.alignment = TextAnchor.MiddleCenter;
        hintText.color = new Color(0.9f, 0.94f, 0.98f, 0.95f);
        hintText.fontStyle = FontStyle.Bold;

        GameObject barBgObj = new GameObject("BarBg");
        barBgObj.transform.SetParent(uiRoot.transform, false);
        RectTransform barBgRt = barBgObj.AddComponent<RectTransform>();
        barBgRt.anchoredPosition = new Vector2(0, -50);
        barBgRt.sizeDelta = new Vector2(220, 14);

        Image barBgImg = barBgObj.AddComponent<Image>();
        barBgImg.color = new Color(0.1f, 0.1f, 0.1f, 0.7f);

        GameObject barFillObj = new GameObject("BarFill");
        barFillObj.transform.SetParent(barBgObj.transform, false);
        RectTransform barFillRt = barFillObj.AddComponent<RectTransform>();
        barFillRt.anchorMin = Vector2.zero;
        // Anchored to the left edge with anchorMax.x at 0, the fill starts with zero width.
        // PortalTrigger widens it by setting anchorMax.x to the hold ratio.
        barFillRt.anchorMax = new Vector2(0, 1);
        barFillRt.offsetMin = Vector2.zero;
        barFillRt.offsetMax = Vector2.zero;

        Image barFillImg = barFillObj.AddComponent<Image>();
        barFillImg.color = textColor;

        trigger.progressFillRect = barFillRt;

        return root;
    }

    /// <summary>
    /// Returns null when the prefab can't be loaded. That null becomes the trigger's vibrateTarget,
    /// and PortalTrigger checks for null before using it.
    /// </summary>
    WavePortalVFX CreateExtractPortalVisual(GameObject marker)
    {
        GameObject subpack = Resources.Load<GameObject>("VFX/SelectedPack/RainbowSpawnPortal");
        if (subpack == null) return null;

        GameObject vfx = Object.Instantiate(subpack, marker.transform);
        vfx.name = "ExtractPortalVisual";

        WavePortalVFX wavePortal = marker.AddComponent<WavePortalVFX>();
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Without config, the bubble speeds fall back to 0.38 inward and 1.15 orbital.
        float inward = cfg != null ? cfg.portalBubbleInwardSpeed : 0.38f;
        float orbital = cfg != null ? cfg.portalBubbleOrbitalSpeed : 1.15f;
        wavePortal.Initialize(vfx, Vector3.back, 2f, inward, orbital);
        return wavePortal;
    }

    void CreateContinueAuraVisual(GameObject marker)
    {
        GameObject prefab = Resources.Load<GameObject>("VFX/SelectedPack/ContinueGroundAura");
        if (prefab == null) return;
        GameObject aura = Object.Instantiate(prefab,
            marker.transform.position + Vector3.up * 0.1f,
            Quaternion.Euler(-90f, 0f, 0f),
            marker.transform);
        aura.name = "ContinueGroundAura";
        // Scales the aura with the trigger radius: 2.5 / 5.1 gives about 0.49.
        aura.transform.localScale = Vector3.one * (TRIGGER_RADIUS / 5.1f);

        ParticleSystem[] systems = aura.GetComponentsInChildren<ParticleSystem>(true);
        // Looping is forced on every particle system, including inactive children, so the aura
        // lasts as long as the marker.
        foreach (ParticleSystem ps in systems)
        {
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
        }
    }

    /// <summary>
    /// Checking and then clearing isActive turns repeat callbacks into no-ops. HidePortals then
    /// destroys both markers, including the one whose trigger called this, before OnPlayerExtract
    /// is raised.
    /// </summary>
    public void OnExtractTriggered()
    {
        if (!isActive) return;
        isActive = false;

        if (MetaProgression.Instance != null)
            MetaProgression.Instance.TrySaveCheckpoint(bossWave);

        HidePortals();
        OnPlayerExtract?.Invoke();
    }

    /// <summary>
    /// Uses the same guard, but the markers fade in a coroutine on this component. OnPlayerContinue
    /// is raised right away and doesn't wait for the fade.
    /// </summary>
    public void OnContinueTriggered()
    {
        if (!isActive) return;
        isActive = false;

        if (MetaProgression.Instance != null)
            MetaProgression.Instance.TrySaveCheckpoint(bossWave);

        StartCoroutine(TeardownAfterContinue());
        OnPlayerContinue?.Invoke();
    }

    /// <summary>
    /// Takes the markers into local variables and clears the fields first. A later HidePortals or
    /// ShowPortals then neither destroys nor reuses the fading objects, and this coroutine still
    /// destroys them at the end.
    /// </summary>
    System.Collections.IEnumerator TeardownAfterContinue()
    {
        GameObject cont = continueMarker;
        GameObject ext = extractMarker;
        continueMarker = null;
        extractMarker = null;

        RunHUD hud = GetHud();
        if (hud != null) hud.HideCheckpointHint();

        // Stop re-trigger while fading.
        if (cont != null)
            foreach (Collider c in cont.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        // The extract marker is disabled as well, so neither portal can start a new hold during
        // the fade.
        if (ext != null)
            foreach (Collider c in ext.GetComponentsInChildren<Collider>(true)) c.enabled = false;

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // The configured dissolve time is kept at 0.1 seconds or more. With no config, it is
        // BOUNCE_SPEED seconds (2.5).
        float dissolve = cfg != null
            ? Mathf.Max(0.1f, cfg.portalDissolveSeconds)
            : BOUNCE_SPEED;

        if (cont != null)
        {
            GrassRipple.Emit(cont.transform.position);
            if (HitEffectManager.Instance != null)
                HitEffectManager.Instance.SpawnPoof(cont.transform.position + Vector3.up * 0.4f, 2f);
            // The continue aura is stopped and cleared at once; the ripple and poof stand in for
            // it.
            foreach (ParticleSystem ps in cont.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        WavePortalVFX vfx = ext != null ? ext.GetComponent<WavePortalVFX>() : null;
        // Runs on this BossPortal, not on the marker that will be destroyed.
        if (vfx != null) StartCoroutine(vfx.DissolveOut(dissolve));

        Transform contCard = cont != null ? cont.transform.Find("LabelCanvas") : null;
        Transform extCard = ext != null ? ext.transform.Find("LabelCanvas") : null;
        Vector3 contCard0 = contCard != null ? contCard.localScale : Vector3.one;
        Vector3 extCard0 = extCard != null ? extCard.localScale : Vector3.one;

        // Shrinks both cards from full scale to zero over 0.3 seconds of unscaled time, so it
        // still completes when timeScale is 0. For example, at t = 0.15 the scale factor k is 0.5.
        const float cardShrink = 0.3f;
        float t = 0f;
        while (t < cardShrink)
        {
            t += UnityEngine.Time.unscaledDeltaTime;
            float k = 1f - Mathf.Clamp01(t / cardShrink);
            if (contCard != null) contCard.localScale = contCard0 * k;
            if (extCard != null) extCard.localScale = extCard0 * k;
            yield return null;
        }

        // Waits for the dissolve plus 0.2 seconds, but no less than 1.2 seconds. With a dissolve
        // of 2 that is 2.2 seconds, counted after the 0.3-second card shrink.
        float wait = Mathf.Max(dissolve + 0.2f, 1.2f);
        float w = 0f;
        while (w < wait)
        {
            w += UnityEngine.Time.unscaledDeltaTime;
            yield return null;
        }

        if (cont != null) Destroy(cont);
        if (ext != null) Destroy(ext);
    }

    public bool IsActive() { return isActive; }
    public int GetBossWave() { return bossWave; }
}

/// <summary>
/// Hold-to-activate logic for one marker. Time builds up while the player stays in the trigger; the
/// bar and vibration follow the ratio, and reaching activateTime calls the matching BossPortal
/// method once.
/// </summary>
public class PortalTrigger : MonoBehaviour
{
    public bool isExtract;
    public BossPortal portal;
    public float activateTime = 5f;
    public RectTransform progressFillRect;
    public WavePortalVFX vibrateTarget;

    float holdTimer;
    /// <summary>
    /// Set on enter and cleared on exit or on completion. After a completed hold, the player must
    /// leave and re-enter to start another one.
    /// </summary>
    bool playerInside;

    void OnTriggerStay(Collider other)
    {
        if (!playerInside) return;
        // Accepts a collider on the player object or on any child of it.
        if (other.GetComponent<PlayerController3D>() == null &&
            other.GetComponentInParent<PlayerController3D>() == null) return;

        // Uses scaled time, so progress stops while the game is paused.
        holdTimer += UnityEngine.Time.deltaTime;
        // For example, 2.5 seconds held out of 5 gives 0.5: a half-width bar and half vibration.
        float fillRatio = Mathf.Clamp01(holdTimer / activateTime);

        if (progressFillRect != null)
            progressFillRect.anchorMax = new UnityEngine.Vector2(fillRatio, 1);

        if (vibrateTarget != null)
            vibrateTarget.SetVibration(fillRatio);

        // The state is reset before the callback, because the extract callback destroys this
        // object.
        if (holdTimer >= activateTime)
        {
            playerInside = false;
            holdTimer = 0f;
            if (vibrateTarget != null) vibrateTarget.SetVibration(0f);
            if (isExtract) portal.OnExtractTriggered();
            else portal.OnContinueTriggered();
        }
    }

    void OnTriggerEnter(Collider other)
    {
        // Each entry restarts the hold from zero.
        if (other.GetComponent<PlayerController3D>() != null ||
            other.GetComponentInParent<PlayerController3D>() != null)
        {
            playerInside = true;
            holdTimer = 0f;
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (other.GetComponent<PlayerController3D>() != null ||
            other.GetComponentInParent<PlayerController3D>() != null)
        {
            playerInside = false;
            holdTimer = 0f;
            if (progressFillRect != null)
                progressFillRect.anchorMax = new UnityEngine.Vector2(0, 1);
            if (vibrateTarget != null) vibrateTarget.SetVibration(0f);
        }
    }
}

/// <summary>
/// Copies the camera's rotation each frame after movement, so the card stays parallel to the view
/// plane. The camera is cached once in Start.
/// </summary>
public class BillboardUI : MonoBehaviour
{
    Camera mainCam;

    void Start()
    {
        mainCam = Camera.main;
    }

    void LateUpdate()
    {
        if (mainCam == null) return;
        transform.rotation = mainCam.transform.rotation;
    }
}

/// <summary>
/// Bobs a UI element around the anchored position captured in Start, by ±height. The cycle lasts 2π
/// / speed seconds, about 2.5 seconds at the default speed.
/// </summary>
public class BouncingUI : MonoBehaviour
{
    public float speed = 2.5f;
    public float height = 12f;

    Vector2 startPos;
    RectTransform rt;

    void Start()
    {
        rt = GetComponent<RectTransform>();
        if (rt != null) startPos = rt.anchoredPosition;
    }

    void Update()
    {
        if (rt == null) return;
        float yOffset = Mathf.Sin(Time.time * speed) * height;
        rt.anchoredPosition = startPos + new Vector2(0, yOffset);
    }
}
