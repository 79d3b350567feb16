using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Torn-style damage numbers.
/// - World-space Canvas, created in code (survives scene rebuilds)
/// - GameObject pool (avoids Instantiate overhead)
/// - Color/size scale by damage
/// - Text labels also used for dodge/miss/stat-up/collect toasts
/// - Same-target damage stacks collapse into one number and tick it up in place
/// - Labels are pulled ~2m toward the camera so ones spawned behind an actor
///   (tree center, depleted stone) don't vanish depth-tested behind its model
/// - Per-target clear radius so big stacked numbers
///   (tree combos) don't sit on top of the gather-action buttons
/// </summary>
public class DamageNumbers : MonoBehaviour
{
    public static DamageNumbers Instance { get; private set; }

    private Canvas worldCanvas;
    private List<GameObject> pool = new List<GameObject>();
    private int poolSize = 30;

    // Per-target stack tracking (keyed by targetId)
    // Heal stacks live in their own dictionaries so a player hit and a heal tick can't blend colours.
    private Dictionary<int, StackEntry> activeStacks = new Dictionary<int, StackEntry>();
    /// <summary>
    /// Reused every frame so the prune allocates nothing; keys are collected first and removed
    /// after the loop.
    /// </summary>
    private List<int> staleKeys = new List<int>(8); // scratch buffer, per-frame prune
    private Dictionary<int, HealStackEntry> activeHealStacks = new Dictionary<int, HealStackEntry>();
    private List<int> staleHealKeys = new List<int>(8);

    private struct HealStackEntry
    {
        public float totalHeal;
        public bool isTree;
        public float lastTickTime;
        public GameObject numberObj;
        public Text text;
        public Vector3 basePos;
    }

    private struct StackEntry
    {
        public float totalDamage;
        public bool isCritical;
        public bool isTree;
        public float lastTickTime;
        public GameObject numberObj;
        public Text text;
        public Vector3 basePos;
    }

    private const float DAMAGE_NUMBER_HEIGHT = 1.8f;
    private const float HealStackWindow = 2.0f;   // heals tick on their own cadence
    private const float CameraPull = 2.0f;        // world units toward the camera
    private static Camera cachedCam;

    // Number crowding: HUD density only — nothing feeds back into combat.
    private const int SoftCrowd = 24;             // up to this many live: full-size numbers
    private const int HardCrowd = 64;             // live cap: beyond this new numbers are skipped
    private const float CrowdedAlpha = 0.22f;     // faint at hard cap (never one-glyph-thin)

    public static Camera Cam
    {
        get
        {
            // Re-queries Camera.main while the cached value is null, so a camera that appears
            // later or is destroyed gets picked up.
            if (cachedCam == null) cachedCam = Camera.main;
            return cachedCam;
        }
    }

    // Drift/fade lerps reference the previous Time.deltaTime, which is zero while the
    // game is paused — floating numbers froze mid-air. Fall back to unscaled time then.
    private static float PausedAwareDelta =>
        Time.deltaTime > 0f ? Time.deltaTime : Time.unscaledDeltaTime;

    // Sources that stack for ticks — gathering, combat
    private static float StackWindow
    {
        get
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            // Falls back to 0.6 s when no balance config exists.
            return cfg != null ? cfg.damageNumberStackWindow : 0.6f;
        }
    }

    void Awake()
    {
        // First instance wins. Later copies destroy themselves before touching the canvas or pool.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        cachedCam = Cam;
        CreateWorldCanvas();
        PrewarmPool();
    }

    void CreateWorldCanvas()
    {
        GameObject canvasObj = new GameObject("DamageNumberCanvas");
        canvasObj.transform.SetParent(transform);
        worldCanvas = canvasObj.AddComponent<Canvas>();
        worldCanvas.renderMode = RenderMode.WorldSpace;
        // Sort order 90 sits above the dust layer at 80.
        worldCanvas.sortingOrder = 90; // Above dust (80) so floating numbers always draw on top

        RectTransform rt = canvasObj.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(100, 100);
        // At 0.02 scale, a 200×50 label spans 4×1 world units.
        rt.localScale = Vector3.one * 0.02f;
    }

    void PrewarmPool()
    {
        for (int i = 0; i < poolSize; i++)
        {
            GameObject obj = CreateDamageText();
            obj.SetActive(false);
            pool.Add(obj);
        }
    }

    GameObject CreateDamageText()
    {
        GameObject obj = new GameObject("DmgNum");
        obj.transform.SetParent(worldCanvas.transform, false);

        Text txt = obj.AddComponent<Text>();
        txt.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        txt.fontSize = 37;
        txt.alignment = TextAnchor.MiddleCenter;
        // Overflow on both axes keeps large combo or crit sizes from being clipped or wrapped by
        // the 200×50 rect.
        txt.horizontalOverflow = HorizontalWrapMode.Overflow;
        txt.verticalOverflow = VerticalWrapMode.Overflow;
        txt.color = Color.white;
        txt.fontStyle = FontStyle.Bold;

        RectTransform rt = obj.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(200, 50);

        // Add dark outline for readability
        Outline outline = obj.AddComponent<Outline>();
        outline.effectColor = Color.black;
        outline.effectDistance = new Vector2(1.5f, -1.5f);

        return obj;
    }

    // Per-frame: expire stacks whose window closed or whose number object died
    void LateUpdate()
    {
        if (activeStacks.Count > 0)
        {
            staleKeys.Clear();
            float now = Time.time;
            foreach (KeyValuePair<int, StackEntry> kv in activeStacks)
            {
                // A stack expires when no hit arrived within StackWindow, or when its number was
                // destroyed or returned to the pool. After that the next hit on the target starts
                // a fresh number.
                if (now - kv.Value.lastTickTime >= StackWindow
                    || kv.Value.numberObj == null || !kv.Value.numberObj.activeInHierarchy)
                {
                    staleKeys.Add(kv.Key);
                }
            }
            // Removal waits until enumeration ends, because changing a Dictionary inside its own
            // foreach throws InvalidOperationException.
            for (int i = 0; i < staleKeys.Count; i++) activeStacks.Remove(staleKeys[i]);
        }

        if (activeHealStacks.Count > 0)
        {
            staleHealKeys.Clear();
            float now = Time.time;
            foreach (KeyValuePair<int, HealStackEntry> kv in activeHealStacks)
            {
                // Heals use the fixed 2 s HealStackWindow, not the configurable damage window.
                if (now - kv.Value.lastTickTime >= HealStackWindow
                    || kv.Value.numberObj == null || !kv.Value.numberObj.activeInHierarchy)
                {
                    staleHealKeys.Add(kv.Key);
                }
            }
            for (int i = 0; i < staleHealKeys.Count; i++) activeHealStacks.Remove(staleHealKeys[i]);
        }
    }

    // Call this to spawn a floating number
    // Optional targetId: hits on the same target stack previous numbers into one bigger number
    // minWorldY: clamp floor for the number's y
    // clearRadius: extra pull toward the camera on top of the base pull, keeping the
    // number clear of UI stacked over the spawn spot
    public static void Spawn(Vector3 worldPos, float damage, bool isCritical = false)
    {
        if (Instance == null) return;
        Instance.SpawnNumber(worldPos, damage, isCritical);
    }

    public static void Spawn(Vector3 worldPos, float damage, bool isCritical, int targetId,
        float minWorldY = float.NegativeInfinity, float clearRadius = 0f)
    {
        if (Instance == null) return;
        Instance.SpawnOrStack(worldPos, damage, isCritical, targetId, false, minWorldY, clearRadius);
    }

    // Tree damage uses a larger font; low hits read orange (gathering material)
    public static void SpawnTreeDamage(Vector3 worldPos, float damage, int targetId)
    {
        if (Instance == null) return;
        Instance.SpawnOrStack(worldPos, damage, false, targetId, true, float.NegativeInfinity);
    }

    // Heal number (green)
    public static void SpawnHeal(Vector3 worldPos, float amount)
    {
        if (Instance == null) return;
        Instance.SpawnHealNumber(worldPos, amount, false);
    }

    // Same-target heal stacking for active-heal ticks
    public static void SpawnTreeHeal(Vector3 worldPos, float amount, int targetId)
    {
        if (Instance == null) return;
        Instance.SpawnHealOrStack(worldPos, amount, targetId, true);
    }

    // Dodge / miss label (teal)
    public static void SpawnDodge(Vector3 worldPos)
    {
        Instance?.SpawnLabel(worldPos + Vector3.up * 2.5f, 0.3f, "DODGE",
            new Color(0.5f, 0.85f, 1f, 0.9f), 29, 0.6f, false);
    }

    // Player got hit for X damage (red; bigger when severe)
    public static void SpawnPlayerDamage(Vector3 worldPos, float damage)
    {
        if (Instance == null) return;
        // Rounded for display only, so 0.4 shows as "0".
        int d = Mathf.RoundToInt(damage);
        float threshold = GameBalanceConfig.Instance != null
            ? GameBalanceConfig.Instance.damageNumberCriticalThreshold
            : 20f;
        // Uses the balance threshold, or 20 if there is no config: hits at or above it draw at
        // size 46, below it at 39.
        int size = damage >= threshold ? 46 : 39;
        Instance.SpawnLabel(worldPos + Vector3.up * 2.5f, 0.3f, d.ToString(),
            new Color(1f, 0.4f, 0.4f), size, 0.8f, false);
    }

    // Standalone toasts (stat levelled up, gathered sample, stash pickup)
    public static void SpawnStatUp(Vector3 worldPos, string label)
    {
        Instance?.SpawnLabel(worldPos, 0.2f, label,
            new Color(1f, 0.95f, 0.4f), 48, 1.2f, true);
    }

    public static void SpawnSampleCollect(Vector3 worldPos, string label, Color color)
    {
        Instance?.SpawnLabel(worldPos + Vector3.up * 0.4f, 0.3f, label, color, 52, 1.3f, true);
    }

    // Island core pickup toast (gold) — drifts off the object it collects from
    public static void SpawnCorePickup(Vector3 worldPos, int amount)
    {
        Instance?.SpawnLabel(worldPos + Vector3.up * 2.5f, 0.3f, $"◆ +{amount}",
            new Color(1f, 0.85f, 0.15f), 44, 1f, true);
    }

    // Camera pull: shift a label spawn a few units toward the camera so it is never
    // parented *behind* the model it describes (tree center, depleted stone).
    // clearRadius (per target) adds on top of the base pull — the drift positions
    // lerp off this final point, so big stacked numbers stop clear of the gather-action buttons.
    private static Vector3 PullTowardCamera(Vector3 pos, float clearRadius = 0f)
    {
        // With no camera the point is used as given.
        if (Cam == null) return pos;
        // Moves the point against the camera's forward axis. clearRadius is clamped to 0 or more
        // so it can only add distance. Example: clearRadius 1.5 gives a 3.5-unit pull.
        return pos - Cam.transform.forward * (CameraPull + Mathf.Max(0f, clearRadius));
    }

    // Face the number toward the camera at spawn, so a fresh label doesn't show
    // whatever rotation the pooled object had before its animation updates it.
    private static Quaternion FaceCamera()
    {
        // Without a camera this falls back to identity rotation.
        return Cam != null ? Cam.transform.rotation : Quaternion.identity;
    }

    // --- Core spawn paths ---

    void SpawnLabel(Vector3 worldPos, float jitter, string text, Color color, int fontSize, float duration, bool isHeal)
    {
        GameObject obj = GetFromPool();
        if (obj == null) return;

        obj.transform.position = PullTowardCamera(worldPos + Random.insideUnitSphere * jitter);
        obj.transform.rotation = FaceCamera();

        Text txt = obj.GetComponent<Text>();
        txt.text = text;
        txt.color = color;
        txt.fontSize = fontSize;

        obj.SetActive(true);
        StartCoroutine(AnimateNumber(obj, duration, isHeal));
    }

    void SpawnNumber(Vector3 worldPos, float damage, bool isCritical)
    {
        GameObject obj = GetFromPool();
        if (obj == null) return;

        obj.transform.position = PullTowardCamera(worldPos + Vector3.up * DAMAGE_NUMBER_HEIGHT
            + Random.insideUnitSphere * 0.3f);
        obj.transform.rotation = FaceCamera();

        Text txt = obj.GetComponent<Text>();
        UpdateNumberAppearance(txt, damage, isCritical, false);

        obj.SetActive(true);
        StartCoroutine(AnimateNumber(obj, 1.25f, false));
    }

    void SpawnOrStack(Vector3 worldPos, float damage, bool isCritical, int targetId, bool isTree,
        float minWorldY = float.NegativeInfinity, float clearRadius = 0f)
    {
        StackEntry stack;
        // Merge only into a stack whose number is still live and whose last hit falls inside the
        // window. Otherwise a fresh pooled number is spawned below.
        if (activeStacks.TryGetValue(targetId, out stack) &&
            stack.numberObj != null &&
            stack.numberObj.activeInHierarchy &&
            Time.time - stack.lastTickTime < StackWindow)
        {
            stack.totalDamage += damage;
            stack.isCritical = stack.isCritical || isCritical;
            stack.lastTickTime = Time.time;
            // Jitter is skipped here, and the minWorldY floor is applied before the camera pull,
            // matching the fresh-spawn path.
            Vector3 basePos = worldPos + Vector3.up * DAMAGE_NUMBER_HEIGHT;
            if (basePos.y < minWorldY) basePos.y = minWorldY;
            // Eases 35% of the way toward the new hit's point instead of jumping, so a moving
            // target drags the number smoothly. basePos already includes the camera pull.
            stack.basePos = Vector3.Lerp(stack.basePos, PullTowardCamera(basePos, clearRadius), 0.35f);
            UpdateNumberAppearance(stack.text, stack.totalDamage, stack.isCritical, stack.isTree);
            // Bigger scale for stronger combos
            Vector3 newScale = stack.numberObj.transform.localScale * 1.28f;
            if (newScale.x > 2f) newScale = Vector3.one * 2f;
            stack.numberObj.transform.localScale = newScale;
            activeStacks[targetId] = stack;
            return;
        }

        // New stack for this target
        GameObject obj = GetFromPool();
        if (obj == null) return;

        Vector3 pos = worldPos + Vector3.up * DAMAGE_NUMBER_HEIGHT + Random.insideUnitSphere * 0.3f;
        if (pos.y < minWorldY) pos.y = minWorldY;
        obj.transform.position = PullTowardCamera(pos, clearRadius);
        obj.transform.rotation = FaceCamera();

        Text txt = obj.GetComponent<Text>();
        UpdateNumberAppearance(txt, damage, isCritical, isTree);

        // Crowding fade: translucent while many numbers are live, so a fight
        // doesn't bury the HUD. Scales alpha at spawn only — the fade-out later owns alpha.
        if (txt != null)
        {
            Color crowdedTint = txt.color;
            // Example: with 44 numbers live, t = (44−24)/(64−24) = 0.5, giving alpha ≈ 0.61. At 64
            // live the alpha is 0.22.
            crowdedTint.a *= CrowdAlpha();
            txt.color = crowdedTint;
        }

        obj.SetActive(true);

        // The key is overwritten, so any older number for this target stops drifting and fades,
        // because its object no longer matches.
        activeStacks[targetId] = new StackEntry
        {
            totalDamage = damage,
            isCritical = isCritical,
            isTree = isTree,
            lastTickTime = Time.time,
            numberObj = obj,
            text = txt,
            basePos = obj.transform.position
        };

        // Start this only after the entry is stored at targetId. The coroutine reads isCritical
        // from that entry to pick its pop size.
        StartCoroutine(AnimateDamageStackNumber(obj, targetId));
    }

    IEnumerator AnimateDamageStackNumber(GameObject obj, int targetId)
    {
        Text txt = obj.GetComponent<Text>();
        Color startColor = txt.color;
        Vector3 baseScale = obj.transform.localScale;

        // Critical stacks pop bigger
        bool crit = activeStacks.TryGetValue(targetId, out StackEntry popEntry) && popEntry.isCritical;
        // Reads the entry written just before this coroutine started, so a critical opening hit
        // pops to 2.4x and any other to 1.5x.
        float popPeak = crit ? 2.4f : 1.5f;
        float popElapsed = 0f;
        while (popElapsed < 0.12f)
        {
            popElapsed += PausedAwareDelta;
            float popT = popElapsed / 0.12f;
            obj.transform.localScale = baseScale * Mathf.Lerp(1f, popPeak, popT);
            if (Cam != null) obj.transform.rotation = Cam.transform.rotation;
            yield return null;
        }

        // Drift up while hits keep stacking
        float driftStart = Time.time;
        // Runs while this object is still the stack for targetId and hits keep landing. The loop
        // ends when LateUpdate prunes the entry, when a newer number replaces it, or when the
        // window lapses.
        while (activeStacks.TryGetValue(targetId, out StackEntry stack)
            && stack.numberObj == obj
            && Time.time - stack.lastTickTime < StackWindow)
        {
            // Rises 0.6 units per second and stops at 1.5 units, which it reaches after 2.5 s.
            float drift = Mathf.Min((Time.time - driftStart) * 0.6f, 1.5f);
            // basePos already carries the minWorldY floor, so the number tracks it.
            obj.transform.position = stack.basePos + Vector3.up * drift;
            if (Cam != null) obj.transform.rotation = Cam.transform.rotation;

            // Settle scale in while we wait
            Vector3 cur = obj.transform.localScale;
            obj.transform.localScale = Vector3.Lerp(cur, baseScale, 5f * PausedAwareDelta);
            yield return null;
        }

        // Fade after window closes
        float duration = 0.35f;
        float fadeElapsed = 0f;
        Color c = txt.color;
        while (fadeElapsed < duration)
        {
            fadeElapsed += PausedAwareDelta;
            float fadeT = fadeElapsed / duration;
            c.a = Mathf.Lerp(1f, 0f, fadeT);
            txt.color = c;
            if (Cam != null) obj.transform.rotation = Cam.transform.rotation;
            yield return null;
        }

        obj.SetActive(false);
        obj.transform.localScale = baseScale;
        // The fade left alpha at 0 and stacking changed the scale, so both are reset before the
        // object goes back to the pool.
        txt.color = startColor;

        // Remove the entry only if it still points at this object. By now a newer number for the
        // same target may own the key.
        if (activeStacks.TryGetValue(targetId, out StackEntry last) && last.numberObj == obj)
            activeStacks.Remove(targetId);
    }

    void UpdateNumberAppearance(Text txt, float damage, bool isCritical, bool isTree = false)
    {
        int d = Mathf.RoundToInt(damage);

        // Trees get a larger base size so the action is felt
        float sizeMult = isTree ? 1.6f : 1f;

        // Zero or negative damage shows "MISS" in place of a number.
        if (damage <= 0)
        {
            txt.text = "MISS";
            txt.color = new Color(0.7f, 0.7f, 0.7f, 0.8f);
            txt.fontSize = Mathf.RoundToInt(32 * sizeMult);
            return;
        }

        Color c = GetDamageColor(damage);
        // The "!" marks crits and also any hit of 30 or more, so the tier-three size always comes
        // with a bang.
        bool showBang = isCritical || damage >= 30f;
        txt.text = showBang ? d.ToString() + "!" : d.ToString();

        if (isTree)
        {
            // Low tree hits read orange
            if (damage < 15f) c = new Color(1f, 0.75f, 0.4f);
        }

        // Critical hits are gold and much bigger
        if (isCritical) c = new Color(1f, 0.9f, 0.25f);

        txt.color = c;
        // Example: a 30-damage critical is 62 × 1.55 ≈ 96. On a tree that becomes 96 × 1.6 ≈ 154.
        int baseSize = damage >= 30 ? 62 : (damage >= 15 ? 54 : 46);
        if (isCritical) baseSize = Mathf.RoundToInt(baseSize * 1.55f);
        txt.fontSize = Mathf.RoundToInt(baseSize * sizeMult);
    }

    // 8-stop damage scale — 1 to 15,000+:
    // white → yellow → orange → red-orange → red → pink → violet → cyan.
    static Color GetDamageColor(float d)
    {
        Color c1  = Color.white;
        Color c2  = new Color(1f, 0.95f, 0.30f);
        Color c3  = new Color(1f, 0.65f, 0.15f);
        Color c4  = new Color(1f, 0.35f, 0.10f);
        Color c5  = new Color(1f, 0.10f, 0.10f);
        Color c6  = new Color(1f, 0.20f, 0.75f);
        Color c7  = new Color(0.70f, 0.25f, 1f);
        Color c8  = new Color(0.25f, 0.95f, 1f);

        // Each band lerps between neighbouring stops. Example: 200 damage gives t = (200−100)/200
        // = 0.5, halfway from yellow to orange. Zero or negative values never reach here because
        // the MISS branch returns first.
        if (d <= 100)    return Color.Lerp(c1, c2, d / 100f);
        if (d <= 300)    return Color.Lerp(c2, c3, (d - 100f) / 200f);
        if (d <= 700)    return Color.Lerp(c3, c4, (d - 300f) / 400f);
        if (d <= 1500)   return Color.Lerp(c4, c5, (d - 700f) / 800f);
        if (d <= 3000)   return Color.Lerp(c5, c6, (d - 1500f) / 1500f);
        if (d <= 7000)   return Color.Lerp(c6, c7, (d - 3000f) / 4000f);
        if (d <= 15000)  return Color.Lerp(c7, c8, (d - 7000f) / 8000f);
        return c8;
    }

    // --- Heal numbers (green floaters above friendly player) ---

    void SpawnHealNumber(Vector3 worldPos, float amount, bool isTree)
    {
        GameObject obj = GetFromPool();
        if (obj == null) return;

        // Heal floaters apply their own 2-unit pull after the jitter, the same distance as
        // CameraPull.
        obj.transform.position = worldPos + Random.insideUnitSphere * 0.2f;
        if (Cam != null)
            obj.transform.position += Cam.transform.forward * -CameraPull;
        obj.transform.rotation = Cam != null ? Cam.transform.rotation : Quaternion.identity;

        Text txt = obj.GetComponent<Text>();
        ApplyHealAppearance(txt, amount, isTree);

        obj.SetActive(true);
        StartCoroutine(AnimateNumber(obj, 1.6f, true));
    }

    // Green floaters escalate with amount; trees read larger.
    void ApplyHealAppearance(Text txt, float amount, bool isTree)
    {
        int healAmt = Mathf.RoundToInt(amount);
        txt.text = "+" + healAmt;

        float sizeMult = isTree ? 1.6f : 1f;

        if (amount >= 15)
        {
            txt.color = new Color(0.10f, 1f, 0.20f);
            txt.fontSize = Mathf.RoundToInt(66 * sizeMult);
        }
        else if (amount >= 5)
        {
            txt.color = new Color(0.20f, 0.90f, 0.30f);
            txt.fontSize = Mathf.RoundToInt(56 * sizeMult);
        }
        else
        {
            txt.color = new Color(0.30f, 0.75f, 0.40f);
            txt.fontSize = Mathf.RoundToInt(48 * sizeMult);
        }
    }

    // Same-target heals fold into one stacking green number (its own 2s cadence)
    void SpawnHealOrStack(Vector3 worldPos, float amount, int targetId, bool isTree)
    {
        // Zero or negative heals are dropped, so they never open a stack or show "+0".
        if (amount <= 0f) return;

        HealStackEntry stack;
        if (activeHealStacks.TryGetValue(targetId, out stack) &&
            stack.numberObj != null &&
            stack.numberObj.activeInHierarchy &&
            Time.time - stack.lastTickTime < HealStackWindow)
        {
            stack.totalHeal += amount;
            stack.lastTickTime = Time.time;
            ApplyHealAppearance(stack.text, stack.totalHeal, stack.isTree);
            // Each merged heal grows the number 1.18x, capped at 1.5. The third tick from scale 1
            // reaches the cap (1.18³ ≈ 1.64).
            Vector3 newScale = stack.numberObj.transform.localScale * 1.18f;
            if (newScale.x > 1.5f) newScale = Vector3.one * 1.5f;
            stack.numberObj.transform.localScale = newScale;
            // Same 2-unit camera pull as a fresh heal, with no jitter, eased 35% toward the new
            // point.
            Vector3 rest = worldPos;
            if (Cam != null) rest += Cam.transform.forward * -CameraPull;
            stack.basePos = Vector3.Lerp(stack.basePos, rest, 0.35f);
            activeHealStacks[targetId] = stack;
            return;
        }

        GameObject obj = GetFromPool();
        if (obj == null) return;

        obj.transform.position = worldPos + Random.insideUnitSphere * 0.2f;
        if (Cam != null)
            obj.transform.position += Cam.transform.forward * -CameraPull;
        obj.transform.rotation = Cam != null ? Cam.transform.rotation : Quaternion.identity;

        Text txt = obj.GetComponent<Text>();
        ApplyHealAppearance(txt, amount, isTree);

        obj.SetActive(true);

        activeHealStacks[targetId] = new HealStackEntry
        {
            totalHeal = amount,
            isTree = isTree,
            lastTickTime = Time.time,
            numberObj = obj,
            text = txt,
            basePos = obj.transform.position
        };

        StartCoroutine(AnimateHealStackNumber(obj, targetId));
    }

    IEnumerator AnimateHealStackNumber(GameObject obj, int targetId)
    {
        // Scale and colour are captured once here so the reset after the fade restores the pooled
        // object's state.
        Text txt = obj.GetComponent<Text>();
        Color startColor = txt.color;
        Vector3 baseScale = obj.transform.localScale;

        float popElapsed = 0f;
        while (popElapsed < 0.15f)
        {
            popElapsed += PausedAwareDelta;
            float popT = popElapsed / 0.15f;
            obj.transform.localScale = baseScale * Mathf.Lerp(1f, 1.2f, popT);
            if (Cam != null) obj.transform.rotation = Cam.transform.rotation;
            yield return null;
        }

        float driftStart = Time.time;
        while (activeHealStacks.TryGetValue(targetId, out HealStackEntry stack)
            && stack.numberObj == obj
            && Time.time - stack.lastTickTime < HealStackWindow)
        {
            // Heals rise more slowly than damage, at 0.5 units per second, and cap at 1.5 units
            // after 3 s.
            float drift = Mathf.Min((Time.time - driftStart) * 0.5f, 1.5f);
            obj.transform.position = stack.basePos + Vector3.up * drift;
            if (Cam != null) obj.transform.rotation = Cam.transform.rotation;
            Vector3 cur = obj.transform.localScale;
            obj.transform.localScale = Vector3.Lerp(cur, baseScale, 4f * PausedAwareDelta);
            yield return null;
        }

        float fadeElapsed = 0f;
        Color c = txt.color;
        while (fadeElapsed < 0.4f)
        {
            fadeElapsed += PausedAwareDelta;
            float fadeT = fadeElapsed / 0.4f;
            c.a = Mathf.Lerp(1f, 0f, fadeT);
            txt.color = c;
            if (Cam != null) obj.transform.rotation = Cam.transform.rotation;
            yield return null;
        }

        obj.SetActive(false);
        obj.transform.localScale = baseScale;
        txt.color = startColor;

        if (activeHealStacks.TryGetValue(targetId, out HealStackEntry last) && last.numberObj == obj)
            activeHealStacks.Remove(targetId);
    }

    // --- Crowding ---

    // How many pooled numbers are live right now (linear scan; the pool is small).
    int LiveNumbers()
    {
        int n = 0;
        for (int i = 0; i < pool.Count; i++)
        {
            GameObject go = pool[i];
            if (go != null && go.activeInHierarchy) n++;
        }
        return n;
    }

    // Alpha tint to apply to a number spawned right now: 1.0 while calm, fading toward
    // CrowdedAlpha as the live count climbs from SoftCrowd to HardCrowd.
    float CrowdAlpha()
    {
        // Counts active pool objects, which include stacks, labels and heals alike.
        int live = LiveNumbers();
        if (live <= SoftCrowd) return 1f;
        float t = Mathf.InverseLerp(SoftCrowd, HardCrowd, live);
        return Mathf.Lerp(1f, CrowdedAlpha, t);
    }

    // --- Pool ---

    GameObject GetFromPool()
    {
        // Inactive numbers are always reusable; once the cap is hit only an
        // inactive number may be reused — never grow the pool past the hard ceiling.
        int live = 0;
        GameObject reusable = null;
        for (int i = 0; i < pool.Count; i++)
        {
            GameObject go = pool[i];
            if (go == null) continue;
            if (go.activeInHierarchy) { live++; continue; }
            if (reusable == null) reusable = go;
        }
        if (reusable != null) return reusable;
        // At 64 live numbers this returns null, and every spawn path then returns without showing
        // anything. Below that the pool grows past its prewarmed 30.
        if (live >= HardCrowd) return null; // crowded: drop the number, combat keeps going

        GameObject fresh = CreateDamageText();
        pool.Add(fresh);
        return fresh;
    }

    IEnumerator AnimateNumber(GameObject obj, float duration, bool isHeal)
    {
        Text txt = obj.GetComponent<Text>();
        Vector3 startPos = obj.transform.position;
        Color startColor = txt.color;
        Vector3 baseScale = obj.transform.localScale;

        // Smaller pop for heals
        float popScale = isHeal ? 1.2f : 1.5f;

        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += PausedAwareDelta;
            float t = elapsed / duration;

            // Move up
            float yOffset = t * 1.5f;
            obj.transform.position = startPos + Vector3.up * yOffset;

            // Face camera
            if (Cam != null)
                obj.transform.rotation = Cam.transform.rotation;

            // Scale: pop, then shrink
            float scaleMult = t < 0.15f
                ? Mathf.Lerp(1f, popScale, t / 0.15f)
                : Mathf.Lerp(popScale, 0.6f, (t - 0.15f) / 0.85f);
            obj.transform.localScale = baseScale * scaleMult;

            // Fade out in last 25%
            if (t > 0.75f)
            {
                Color c = startColor;
                // The fade starts from full alpha, not from startColor's alpha.
                c.a = Mathf.Lerp(1f, 0f, (t - 0.75f) / 0.25f);
                txt.color = c;
            }

            yield return null;
        }

        // Deactivate (return to pool)
        obj.SetActive(false);
        // Colour is left as faded; every spawn path sets text colour again before reusing the
        // object.
        obj.transform.localScale = baseScale;
    }
}
