/*
 * Drives a slime enemy's look procedurally through blendshape weights and its local height. Start
 * finds the four skinned renderers, caches blendshape indices and sizes one target array per face
 * renderer. Update then hops or breathes the body directly, and eases the eye and mouth weights
 * toward targets written by random expressions, gaze tracking, dizziness and hit reactions. The
 * isDead flag gates most entry points: PlayDeath runs a timed flash, burst and collapse before its
 * callback, and ResetForPool restores flags and visibility for reuse. DeathShard flies the burst
 * pieces under gravity, fades them and returns them to a pool or destroys them.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Full slime animator — blendshape eyes, mouth, body breathing, expressions.
/// Implements IEnemyAnimator for clean integration with EnemyController.
/// </summary>
public class SlimeAnimator : MonoBehaviour, IEnemyAnimator
{
    /// <summary>
    /// Any field left null is filled in Start by name matching; if any of the four is still missing
    /// afterwards, the component disables itself.
    /// </summary>
    [Header("Mesh References")]
    public SkinnedMeshRenderer bodyRenderer;
    public SkinnedMeshRenderer eyeLRenderer;
    public SkinnedMeshRenderer eyeRRenderer;
    public SkinnedMeshRenderer mouthRenderer;

    // Cached blendshape indices (populated once in Start)
    private int bodySquish, bodyStretch, bodyWobble, bodyLeanLeft, bodyLeanRight;
    /// <summary>
    /// Eye indices are read from the left eye mesh only and are used on the right eye renderer too,
    /// so both eye meshes need the same blendshape order. An index of -1 means the shape is absent,
    /// and SetBlendSafe and SetTarget then do nothing.
    /// </summary>
    private int eyeBlink, eyeHappy, eyeWide, eyeSquint, eyeLookLeft, eyeLookRight, eyeLookUp;
    private int mouthSmile, mouthFrown, mouthWide, mouthNarrow, mouthOpen, mouthSmirk, mouthWavy;

    /// <summary>
    /// breathSpeed scales the breathing timer; breathIntensity scales every body weight amplitude.
    /// </summary>
    [Header("Breathing")]
    public float breathSpeed = 1f;
    public float breathIntensity = 1f;

    [Header("Expressions")]
    public float expressionInterval = 4f;
    public float expressionVariance = 3f;
    /// <summary>
    /// Fraction per second used by LerpBlendShapes; at 3 and 60 fps each frame closes 5% of the
    /// remaining gap.
    /// </summary>
    public float expressionLerpSpeed = 3f;
    private float nextExpressionTime;

    // Blendshape value arrays for smooth lerping
    private float[] eyeLTargets;
    private float[] eyeRTargets;
    private float[] mouthTargets;

    // Cached state (no per-frame LINQ/reflection)
    private float breathTimer;
    private bool isMoving;
    private bool isDead;
    private float hopTimer;
    /// <summary>
    /// Resting local height taken in Start or RebaseVerticalMotion; hop offsets are added to it and
    /// SetMoving(false) snaps back to it.
    /// </summary>
    private float baseY;
    private Coroutine hitCoroutine;

    private float hopCycleDuration = 0.45f;
    private float hopHeight = 0.15f;
    /// <summary>
    /// Set in Start from world scale, it slows breathing and hopping for larger slimes.
    /// </summary>
    private float scaleTimeMult = 1f;

    // --- Dizzy Swirl ---
    private GameObject swirlL, swirlR;
    private LineRenderer swirlLineL, swirlLineR;
    private static Material _sharedSwirlMat;
    /// <summary>
    /// Created on first use and shared, being static, by the swirl lines of every slime.
    /// </summary>
    private static Material SharedSwirlMaterial
    {
        get
        {
            if (_sharedSwirlMat == null)
                _sharedSwirlMat = new Material(Shader.Find("Sprites/Default"));
            return _sharedSwirlMat;
        }
    }

    void Start()
    {
        // Auto-wire renderers if not manually assigned
        if (bodyRenderer == null || eyeLRenderer == null || eyeRRenderer == null || mouthRenderer == null)
        {
            AutoWireRenderers();
        }

        if (bodyRenderer == null || eyeLRenderer == null || eyeRRenderer == null || mouthRenderer == null)
        {
            // Disabling stops Update from touching null renderers; the target arrays stay null,
            // which SetEyeLookDirection checks for.
            enabled = false;
            return;
        }

        CacheBlendShapeIndices();

        eyeLTargets = new float[eyeLRenderer.sharedMesh.blendShapeCount];
        eyeRTargets = new float[eyeRRenderer.sharedMesh.blendShapeCount];
        mouthTargets = new float[mouthRenderer.sharedMesh.blendShapeCount];

        // The first expression comes 1 to 3 seconds after spawn rather than a full interval.
        nextExpressionTime = Time.time + Random.Range(1f, 3f);
        baseY = transform.localPosition.y;

        // Example: largest horizontal world scale 3 gives 2/(1+3) = 0.5, so breathing and hops run
        // at half speed; scales of 1 or less clamp to 1 and give a multiplier of 1.
        float maxAxis = Mathf.Max(1f, Mathf.Max(transform.lossyScale.x, transform.lossyScale.z));
        scaleTimeMult = 2f / (1f + maxAxis);
    }

    void AutoWireRenderers()
    {
        if (bodyRenderer == null)
        {
            var root = GetComponent<SkinnedMeshRenderer>();
            if (root != null) bodyRenderer = root;
        }

        // GetComponentsInChildren also returns the root's own renderer.
        var childRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (var smr in childRenderers)
        {
            // Names are lowercased and matched by substring; the else-if chain gives each renderer
            // at most one role, and the first match in hierarchy order wins each role.
            string n = smr.gameObject.name.ToLower();
            if ((n.Contains("body") || n.Contains("slimebody")) && bodyRenderer == null)
                bodyRenderer = smr;
            else if ((n.Contains("eyel") || n.Contains("eye_l") || n.Contains("eyeleft")) && eyeLRenderer == null)
                eyeLRenderer = smr;
            else if ((n.Contains("eyer") || n.Contains("eye_r") || n.Contains("eyeright")) && eyeRRenderer == null)
                eyeRRenderer = smr;
            else if (n.Contains("mouth") && mouthRenderer == null)
                mouthRenderer = smr;
        }
    }

    void CacheBlendShapeIndices()
    {
        // Body blendshapes
        var bodyMesh = bodyRenderer.sharedMesh;
        // Names must match the mesh's blendshape names exactly; an absent name yields -1.
        bodySquish = bodyMesh.GetBlendShapeIndex("Squish");
        bodyStretch = bodyMesh.GetBlendShapeIndex("Stretch");
        bodyWobble = bodyMesh.GetBlendShapeIndex("Wobble");
        bodyLeanLeft = bodyMesh.GetBlendShapeIndex("LeanLeft");
        bodyLeanRight = bodyMesh.GetBlendShapeIndex("LeanRight");

        // Eye blendshapes
        var eyeMesh = eyeLRenderer.sharedMesh;
        eyeBlink = eyeMesh.GetBlendShapeIndex("Blink");
        eyeHappy = eyeMesh.GetBlendShapeIndex("Happy");
        eyeWide = eyeMesh.GetBlendShapeIndex("Wide");
        eyeSquint = eyeMesh.GetBlendShapeIndex("Squint");
        eyeLookLeft = eyeMesh.GetBlendShapeIndex("LookLeft");
        eyeLookRight = eyeMesh.GetBlendShapeIndex("LookRight");
        eyeLookUp = eyeMesh.GetBlendShapeIndex("LookUp");

        // Mouth blendshapes
        var mouthMesh = mouthRenderer.sharedMesh;
        mouthSmile = mouthMesh.GetBlendShapeIndex("Smile");
        mouthFrown = mouthMesh.GetBlendShapeIndex("Frown");
        mouthWide = mouthMesh.GetBlendShapeIndex("Wide");
        mouthNarrow = mouthMesh.GetBlendShapeIndex("Narrow");
        mouthOpen = mouthMesh.GetBlendShapeIndex("Open");
        mouthSmirk = mouthMesh.GetBlendShapeIndex("Smirk");
        mouthWavy = mouthMesh.GetBlendShapeIndex("Wavy");
    }

    void Update()
    {
        // Once dead, nothing here runs, leaving the body weights and scale to the death coroutine.
        if (isDead) return;

        // Hopping and breathing both write squish, stretch and wobble, so only one runs per frame;
        // while hopping, the lean shapes keep their last breathing values.
        if (isMoving)
            UpdateHopping();
        else
            UpdateBreathing();

        UpdateExpressions();
    }

    void UpdateBreathing()
    {
        breathTimer += Time.deltaTime * breathSpeed * scaleTimeMult;
        // 0.58 cycles per timer second, so with both multipliers at 1 a breath takes about 1.72 s.
        // Example: at ph 0.25 squish peaks at 55, while stretch is sin(-0.05·2π) ≈ -0.31, clamped
        // to 0.
        float ph = breathTimer * 0.58f;

        float squish = Mathf.Max(0, Mathf.Sin(ph * Mathf.PI * 2)) * 55f * breathIntensity;
        float stretch = Mathf.Max(0, Mathf.Sin((ph - 0.3f) * Mathf.PI * 2)) * 40f * breathIntensity;
        // Wobble runs at twice the breath frequency and may go negative; lean repeats every 2/0.7
        // ≈ 2.86 phase units, about 4.9 s.
        float wobble = Mathf.Sin((ph + 0.5f) * Mathf.PI * 4) * 15f * breathIntensity;
        float lean = Mathf.Sin(ph * Mathf.PI * 0.7f) * 8f * breathIntensity;

        SetBlendSafe(bodyRenderer, bodySquish, squish);
        SetBlendSafe(bodyRenderer, bodyStretch, stretch);
        SetBlendSafe(bodyRenderer, bodyWobble, wobble);
        // Lean is split by sign, so only one of LeanLeft and LeanRight is non-zero at a time.
        SetBlendSafe(bodyRenderer, bodyLeanLeft, Mathf.Max(0, lean));
        SetBlendSafe(bodyRenderer, bodyLeanRight, Mathf.Max(0, -lean));
    }

    void UpdateExpressions()
    {
        // While dizzy, eye targets and blinks are not applied and the expression timer is not
        // checked, so an overdue expression change fires on the first frame after dizziness ends.
        if (isDizzy)
        {
            // Clear the eye look — the swirls replace the eyes
            SetBlendSafe(eyeLRenderer, eyeLookRight, 0f); SetBlendSafe(eyeLRenderer, eyeLookLeft, 0f);
            SetBlendSafe(eyeLRenderer, eyeLookUp, 0f);
            SetBlendSafe(eyeRRenderer, eyeLookRight, 0f); SetBlendSafe(eyeRRenderer, eyeLookLeft, 0f);
            SetBlendSafe(eyeRRenderer, eyeLookUp, 0f);

            // About 5 radians per second; the two spirals spin in opposite directions as mirror
            // images.
            float spinAngle = Time.time * 5f;
            UpdateSwirlPoints(swirlLineL, eyeLRenderer, spinAngle, clockwise: true);
            UpdateSwirlPoints(swirlLineR, eyeRRenderer, -spinAngle, clockwise: false);

            // Fully bunched mouth — squeezed shut
            SetTarget(mouthTargets, mouthWavy, 70f);
            LerpBlendShapes(mouthRenderer, mouthTargets);
            return;
        }

        // Lerp blendshapes toward targets
        LerpBlendShapes(eyeLRenderer, eyeLTargets);
        LerpBlendShapes(eyeRRenderer, eyeRTargets);
        LerpBlendShapes(mouthRenderer, mouthTargets);

        // Auto-blink
        if (Random.value < 0.003f)
            StartCoroutine(DoBlink());

        // Random expression changes
        if (Time.time >= nextExpressionTime)
        {
            PickRandomExpression();
            nextExpressionTime = Time.time + expressionInterval + Random.Range(-expressionVariance, expressionVariance);
        }
    }

    /// <summary>
    /// Every pick starts from all-zero targets, so an earlier gaze or hit squint is dropped, and
    /// LerpBlendShapes then eases toward the new set.
    /// </summary>
    void PickRandomExpression()
    {
        // Clear all targets first
        System.Array.Clear(eyeLTargets, 0, eyeLTargets.Length);
        System.Array.Clear(eyeRTargets, 0, eyeRTargets.Length);
        System.Array.Clear(mouthTargets, 0, mouthTargets.Length);

        // The integer overload excludes the upper bound, so picks 0 to 6 are equally likely.
        var pick = Random.Range(0, 7);

        switch (pick)
        {
            case 0: // Neutral — do nothing
                break;
            case 1: // Happy
                SetTarget(eyeLTargets, eyeHappy, Random.Range(60f, 100f));
                SetTarget(eyeRTargets, eyeHappy, Random.Range(60f, 100f));
                SetTarget(mouthTargets, mouthSmile, Random.Range(50f, 100f));
                break;
            case 2: // Surprised
                // One shared amount keeps both eyes equally wide; Happy and Squint draw a separate
                // value per eye.
                float surpriseAmt = Random.Range(40f, 80f);
                SetTarget(eyeLTargets, eyeWide, surpriseAmt);
                SetTarget(eyeRTargets, eyeWide, surpriseAmt);
                SetTarget(mouthTargets, mouthNarrow, Random.Range(20f, 50f));
                break;
            case 3: // Squint
                SetTarget(eyeLTargets, eyeSquint, Random.Range(70f, 100f));
                SetTarget(eyeRTargets, eyeSquint, Random.Range(70f, 100f));
                SetTarget(mouthTargets, mouthWavy, Random.Range(50f, 100f));
                break;
            case 4: // Mischief
                float lookAmt = Random.Range(50f, 100f);
                bool lookRight = Random.value > 0.5f;
                SetTarget(eyeLTargets, lookRight ? eyeLookRight : eyeLookLeft, lookAmt);
                SetTarget(eyeRTargets, lookRight ? eyeLookRight : eyeLookLeft, lookAmt);
                SetTarget(mouthTargets, mouthSmirk, Random.Range(30f, 70f));
                break;
            case 5: // Curious
                SetTarget(eyeLTargets, eyeLookUp, Random.Range(50f, 100f));
                SetTarget(eyeRTargets, eyeLookUp, Random.Range(50f, 100f));
                SetTarget(mouthTargets, mouthNarrow, Random.Range(20f, 40f));
                break;
            case 6: // Sheepish
                SetTarget(mouthTargets, mouthSmile, Random.Range(20f, 50f));
                break;
        }
    }

    /// <summary>
    /// At blinkSpeed 10 and 60 fps, t gains about 0.167 per frame, so closing takes about six
    /// frames; Mathf.Lerp clamps any overshoot of t past 1 to exactly 100 or 0.
    /// </summary>
    IEnumerator DoBlink()
    {
        float blinkSpeed = Random.Range(8f, 15f);
        float t = 0f;

        // Close eyes
        while (t < 1f)
        {
            t += Time.deltaTime * blinkSpeed;
            float val = Mathf.Lerp(0f, 100f, t);
            SetBlendSafe(eyeLRenderer, eyeBlink, val);
            SetBlendSafe(eyeRRenderer, eyeBlink, val);
            yield return null;
        }

        // Eyes stay shut for 30 to 80 ms of scaled time.
        yield return new WaitForSeconds(Random.Range(0.03f, 0.08f));

        // Open eyes
        t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime * blinkSpeed;
            float val = Mathf.Lerp(100f, 0f, t);
            SetBlendSafe(eyeLRenderer, eyeBlink, val);
            SetBlendSafe(eyeRRenderer, eyeBlink, val);
            yield return null;
        }

        SetBlendSafe(eyeLRenderer, eyeBlink, 0f);
        SetBlendSafe(eyeRRenderer, eyeBlink, 0f);
    }

    /// <summary>
    /// Exponential easing indexed by array position, so the array length must not exceed the
    /// renderer's blendshape count. Example: from 0 toward 100 at a step of 0.05 the weight goes 5,
    /// then 9.75, and so on. Gaps of 0.1 or less are left alone, which skips writes to settled
    /// shapes.
    /// </summary>
    void LerpBlendShapes(SkinnedMeshRenderer renderer, float[] targets)
    {
        for (int i = 0; i < targets.Length; i++)
        {
            float current = renderer.GetBlendShapeWeight(i);
            float target = targets[i];

            if (Mathf.Abs(current - target) > 0.1f)
            {
                renderer.SetBlendShapeWeight(
                    i,
                    Mathf.Lerp(current, target, Time.deltaTime * expressionLerpSpeed)
                );
            }
        }
    }

    /// <summary>
    /// Ignores -1 (missing shape) and indices past the array, so any cached index can be passed.
    /// </summary>
    void SetTarget(float[] targets, int index, float value)
    {
        if (index >= 0 && index < targets.Length)
        {
            targets[index] = value;
        }
    }

    /// <summary>
    /// Writes immediately with no easing; used for body shapes and blinks, which are driven every
    /// frame.
    /// </summary>
    void SetBlendSafe(SkinnedMeshRenderer renderer, int index, float value)
    {
        if (renderer != null && index >= 0)
        {
            renderer.SetBlendShapeWeight(index, value);
        }
    }

    /// <summary>
    /// Point the enemy's gaze at a world-space direction (e.g. toward the player), so
    /// the blendshape LookLeft/Right/Up eyes track instead of staring forward.
    /// </summary>
    public void SetEyeLookDirection(Vector3 worldDir)
    {
        // Only targets change here, and the eyes turn as Update eases toward them. Before Start
        // allocates the arrays, the call is ignored.
        if (isDead) return;
        if (eyeLTargets == null) return;

        // Vectors shorter than 0.1 reset the gaze to neutral.
        if (worldDir.sqrMagnitude < 0.01f)
        {
            // Return to neutral
            SetTarget(eyeLTargets, eyeLookLeft, 0f);
            SetTarget(eyeLTargets, eyeLookRight, 0f);
            SetTarget(eyeLTargets, eyeLookUp, 0f);
            SetTarget(eyeRTargets, eyeLookLeft, 0f);
            SetTarget(eyeRTargets, eyeLookRight, 0f);
            SetTarget(eyeRTargets, eyeLookUp, 0f);
            return;
        }

        // A purely vertical input becomes zero here, stays zero after Normalize and so yields no
        // look weights.
        worldDir.y = 0f;
        worldDir.Normalize();
        Vector3 local = transform.InverseTransformDirection(worldDir);
        // Sideways local x picks LookRight or LookLeft, and forward local z drives LookUp.
        // Example: 45° to the right gives local ≈ (0.71, 0, 0.71), so LookRight ≈ 57, LookLeft 0
        // and LookUp ≈ 28.
        float lr = Mathf.Clamp01(local.x) * 80f;
        float ll = Mathf.Clamp01(-local.x) * 80f;
        float up = Mathf.Clamp01(local.z) * 40f;

        SetTarget(eyeLTargets, eyeLookRight, lr);
        SetTarget(eyeRTargets, eyeLookRight, lr);
        SetTarget(eyeLTargets, eyeLookLeft, ll);
        SetTarget(eyeRTargets, eyeLookLeft, ll);
        SetTarget(eyeLTargets, eyeLookUp, up);
        SetTarget(eyeRTargets, eyeLookUp, up);
    }

    /// <summary>
    /// Read by UpdateExpressions every frame; cleared by ResetForPool as well as SetDizzy.
    /// </summary>
    bool isDizzy = false;

    public void SetDizzy(bool dizzy)
    {
        // Swirls are built on first use and only toggled after that. Turning dizziness off zeroes
        // the sideways look and the mouth Wavy targets, so the face eases back over the next
        // frames.
        isDizzy = dizzy;
        if (dizzy)
        {
            if (swirlL == null) BuildDizzySwirls();
            if (swirlL != null) swirlL.SetActive(true);
            if (swirlR != null) swirlR.SetActive(true);
            if (eyeLRenderer != null) eyeLRenderer.enabled = false;
            if (eyeRRenderer != null) eyeRRenderer.enabled = false;
        }
        else
        {
            if (swirlL != null) swirlL.SetActive(false);
            if (swirlR != null) swirlR.SetActive(false);
            if (eyeLRenderer != null) eyeLRenderer.enabled = true;
            if (eyeRRenderer != null) eyeRRenderer.enabled = true;
            // Restore real eye look + mouth expression now that the hit reaction is done.
            SetTarget(eyeLTargets, eyeLookLeft, 0f);
            SetTarget(eyeLTargets, eyeLookRight, 0f);
            SetTarget(eyeRTargets, eyeLookLeft, 0f);
            SetTarget(eyeRTargets, eyeLookRight, 0f);
            SetTarget(mouthTargets, mouthWavy, 0f);
        }
    }

    void BuildDizzySwirls()
    {
        swirlL = CreateSwirlObject(out swirlLineL);
        swirlR = CreateSwirlObject(out swirlLineR);
        // New swirls start inactive; the dizzy branch of SetDizzy activates them straight away.
        if (swirlL != null) swirlL.SetActive(false);
        if (swirlR != null) swirlR.SetActive(false);
    }

    GameObject CreateSwirlObject(out LineRenderer lrOut)
    {
        // As a child object, the swirl is destroyed along with the slime; its points are
        // world-space positions written by UpdateSwirlPoints.
        var go = new GameObject("DizzySwirl");
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.sharedMaterial = SharedSwirlMaterial;
        lr.startColor = Color.black; lr.endColor = Color.black;
        lr.startWidth = 0.022f; lr.endWidth = 0.022f;
        lr.numCapVertices = 2;
        lr.sortingOrder = 10;
        lr.positionCount = SWIRL_POINTS;
        lrOut = lr;
        return go;
    }

    // Parametric Archimedean spiral: points stay within the orbit disc, sweeping out
    // SWIRL_TURNS full revolutions from near the center to the eye's edge.
    const int SWIRL_POINTS = 64;
    /// <summary>
    /// Example: point 32 of 64 has t = 32/63 ≈ 0.51, radius ≈ 0.57 of outerR and angle ≈ 9.57 rad
    /// plus the spin.
    /// </summary>
    const float SWIRL_TURNS = 3f;
    const float SWIRL_INNER_GAP = 0.12f;  // fraction of outer radius kept clear in the center

    void UpdateSwirlPoints(LineRenderer lr, SkinnedMeshRenderer eye, float spinAngle, bool clockwise)
    {
        if (lr == null || eye == null) return;
        // Centre and radius come from the hidden eye's world bounds: 85% of the smaller of its x
        // and y half-extents.
        Vector3 eyeCenter = eye.bounds.center;
        float outerR = Mathf.Min(eye.bounds.extents.x, eye.bounds.extents.y) * 0.85f;
        // The spiral lies in the camera's right/up plane so it faces the viewer; without a camera
        // it falls back to world X and Y.
        Camera cam = DamageNumbers.Cam;
        Vector3 right = cam != null ? cam.transform.right : Vector3.right;
        Vector3 up = cam != null ? cam.transform.up : Vector3.up;
        Vector3 toCam = cam != null ? -cam.transform.forward : Vector3.back;

        // Moved 0.02 units toward the camera so the line draws in front of the body.
        eyeCenter += toCam * 0.02f;

        float dir = clockwise ? 1f : -1f;

        for (int i = 0; i < SWIRL_POINTS; i++)
        {
            float t = i / (float)(SWIRL_POINTS - 1);
            float r = Mathf.Lerp(SWIRL_INNER_GAP * outerR, outerR, t);
            float angle = t * SWIRL_TURNS * 2f * Mathf.PI * dir + spinAngle;
            Vector3 offset = right * (r * Mathf.Cos(angle)) + up * (r * Mathf.Sin(angle));
            lr.SetPosition(i, eyeCenter + offset);
        }
    }

    /// <summary>
    /// Keep the current visible height but treat it as the new baseline,
    /// so the next hop cycle doesn't visibly snap from where the previous one stopped.
    /// </summary>
    public void RebaseVerticalMotion()
    {
        baseY = transform.localPosition.y;
    }

    // Movement states
    public void SetMoving(bool moving)
    {
        if (isDead) return;
        // Repeated calls with the same value are ignored, so the hop is not restarted every frame.
        if (isMoving == moving) return;
        isMoving = moving;
        if (!moving)
        {
            // Stopping makes the next hop start at cycle 0 and puts the slime back at baseY,
            // undoing any mid-hop offset.
            hopTimer = 0f;
            Vector3 p = transform.localPosition;
            p.y = baseY;
            transform.localPosition = p;
        }
    }

    void UpdateHopping()
    {
        hopTimer += Time.deltaTime * scaleTimeMult;
        // Example: hopTimer 0.6 gives 0.15/0.45 ≈ 0.33, which falls in the launch phase.
        float cycle = (hopTimer % hopCycleDuration) / hopCycleDuration;

        // Procedural hopping animation — 4 phases
        float squish = 0, stretch = 0, wobble = 0, yOffset = 0;

        // Phases split the cycle at 0.3, 0.6 and 0.85, and each rescales its slice to p from 0 to
        // 1.
        if (cycle < 0.3f)
        {
            // Telegraph — squish down
            float p = cycle / 0.3f;
            squish = Mathf.Sin(p * Mathf.PI) * 70f;
            yOffset = -hopHeight * 0.3f * p;
        }
        else if (cycle < 0.6f)
        {
            // Launch — stretch up
            float p = (cycle - 0.3f) / 0.3f;
            stretch = Mathf.Sin(p * Mathf.PI) * 60f;
            // Height rises on a quarter sine to the full hopHeight by the end of launch.
            yOffset = Mathf.Sin(p * Mathf.PI * 0.5f) * hopHeight;
        }
        else if (cycle < 0.85f)
        {
            // Airborne wobble
            float p = (cycle - 0.6f) / 0.25f;
            stretch = (1f - p) * 30f;
            // The sine continues from its peak at 0.5π to 0 at π, so height falls back to baseY by
            // landing.
            yOffset = Mathf.Sin((0.5f + p * 0.5f) * Mathf.PI) * hopHeight;
            wobble = Mathf.Sin(p * Mathf.PI * 2) * 15f;
        }
        else
        {
            // Landing — squish down with rebound
            float p = (cycle - 0.85f) / 0.15f;
            squish = Mathf.Sin(p * Mathf.PI * 0.5f) * 80f;
            // Starts 0.2·hopHeight below base and eases back to baseY by the cycle's end.
            yOffset = -hopHeight * 0.2f * (1f - p);

            // Hop landing thump — gated to once per ~0.25s and only when the player is nearby.
            bool edgeCrossed = !wasLanding;
            // The timestamp is static, so the 0.25 s gap is shared by every slime, and all slimes
            // together play at most four thumps per second.
            if (edgeCrossed && Time.time >= lastGlobalHopSoundTime + HOP_SOUND_MIN_INTERVAL)
            {
                var player = PlayerController3D.Instance != null ? PlayerController3D.Instance.transform : null;
                // World-space distance to the player, at most 12 units.
                bool inRange = player != null && Vector3.Distance(transform.position, player.position) <= HOP_SOUND_MAX_DISTANCE;
                if (inRange)
                {
                    SFXManager.Instance?.Play(SFXType.SlimeHop, HOP_SOUND_VOLUME);
                    lastGlobalHopSoundTime = Time.time;
                }
            }
        }

        wasLanding = cycle >= 0.85f;

        SetBlendSafe(bodyRenderer, bodySquish, squish);
        SetBlendSafe(bodyRenderer, bodyStretch, stretch);
        SetBlendSafe(bodyRenderer, bodyWobble, wobble);

        // Only local y is overwritten; x and z are left to other movement code.
        Vector3 pos = transform.localPosition;
        pos.y = baseY + yOffset;
        transform.localPosition = pos;
    }

    static float lastGlobalHopSoundTime;
    const float HOP_SOUND_MIN_INTERVAL = 0.25f;
    const float HOP_SOUND_MAX_DISTANCE = 12f;
    const float HOP_SOUND_VOLUME = 0.15f;
    bool wasLanding;

    // === Health Reaction ===

    public void PlayHitReaction()
    {
        if (isDead) return;
        // The equality check uses Unity's destroyed-object comparison, and the active check is
        // there because coroutines cannot start on an inactive object.
        if (this == null || !gameObject.activeInHierarchy) return;
        // Stopping the running reaction first means only one reaction writes the body shapes at a
        // time.
        if (hitCoroutine != null) StopCoroutine(hitCoroutine);
        hitCoroutine = StartCoroutine(HitReactionRoutine());
    }

    IEnumerator HitReactionRoutine()
    {
        // Hit reaction: eyes squeeze shut, mouth squirms, body squeezes in then pops out.
        SetTarget(eyeLTargets, eyeSquint, 100f);
        SetTarget(eyeRTargets, eyeSquint, 100f);
        SetTarget(mouthTargets, mouthWavy, 80f);

        // Phase 1 (0 — 0.12s): Squash + eyes squint shut
        float t = 0f;
        while (t < 0.12f)
        {
            t += Time.deltaTime;
            // Squish traces a half sine that peaks at 90 near 0.06 s, with stretch held at 0. Both
            // loops run on scaled time.
            float p = Mathf.Sin(t / 0.12f * Mathf.PI) * 90f;
            SetBlendSafe(bodyRenderer, bodySquish, p);
            SetBlendSafe(bodyRenderer, bodyStretch, 0f);
            yield return null;
        }

        // Phase 2 (0.12 — 0.30s): Stretch up + recover
        t = 0f;
        while (t < 0.18f)
        {
            t += Time.deltaTime;
            // Stretch then peaks at 40 about 0.09 s into this phase, with squish held at 0.
            float p = Mathf.Sin(t / 0.18f * Mathf.PI) * 40f;
            SetBlendSafe(bodyRenderer, bodyStretch, p);
            SetBlendSafe(bodyRenderer, bodySquish, 0f);
            yield return null;
        }

        hitCoroutine = null;
    }

    public void ResetForPool()
    {
        // Clearing the flags lets Update and the public setters work again on a reused instance.
        // All coroutines stop, the four renderers the death routine may have hidden are shown
        // again, and the swirls are hidden.
        isDead = false;
        isMoving = false;
        isDizzy = false;
        StopAllCoroutines();
        hitCoroutine = null;

        if (bodyRenderer != null) bodyRenderer.enabled = true;
        if (eyeLRenderer != null) eyeLRenderer.enabled = true;
        if (eyeRRenderer != null) eyeRRenderer.enabled = true;
        if (mouthRenderer != null) mouthRenderer.enabled = true;

        if (swirlL != null) swirlL.SetActive(false);
        if (swirlR != null) swirlR.SetActive(false);
    }

    // === Death Effect ===

    public void PlayDeath(System.Action onComplete)
    {
        // With isDead set first, Update, SetMoving, SetEyeLookDirection and PlayHitReaction ignore
        // later calls, and StopAllCoroutines cancels blinks and hit reactions.
        isDead = true;
        StopAllCoroutines();
        StartCoroutine(DeathEffectRoutine(onComplete));
    }

    IEnumerator DeathEffectRoutine(System.Action onComplete)
    {
        // All waits in this routine use real time and unscaled delta, so it keeps running when the
        // time scale is lowered.
        HitJuice.Shake(0.25f, 0.18f);
        HitJuice.HitStop(0.07f);

        // Slime color — read from body renderer if available, else fallback green
        Color slimeColor = new Color(0.2f, 0.9f, 0.3f, 1f);
        if (bodyRenderer != null && bodyRenderer.sharedMaterial != null)
            slimeColor = bodyRenderer.sharedMaterial.GetColor("_BaseColor");

        // White flash
        SetAllRendererColor(Color.white);
        yield return new WaitForSecondsRealtime(0.10f);

        // Mint-bright flash
        var mint = new Color(
            Mathf.Min(1f, slimeColor.r + 0.5f),
            Mathf.Min(1f, slimeColor.g + 0.5f),
            Mathf.Min(1f, slimeColor.b + 0.5f),
            1f);
        SetAllRendererColor(mint);

        // Hide eyes/mouth before burst so only the slimy body flash remains visible
        foreach (var r in GetComponentsInChildren<Renderer>())
            if (r != bodyRenderer) r.enabled = false;

        // Distinctive low slimy burst
        DeathEffectUtil.SpawnShardBurst(transform.position, slimeColor, 22);
        yield return new WaitForSecondsRealtime(0.06f);

        // Slow collapse — spread wide and flat, then shrink away while fading out.
        Vector3 startScale = transform.localScale;
        float elapsed = 0f;
        float shrinkDur = 0.45f;
        while (elapsed < shrinkDur)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = elapsed / shrinkDur;
            float e = t * t;
            transform.localScale = new Vector3(
                startScale.x * Mathf.Lerp(1.4f, 0f, e),
                startScale.y * Mathf.Lerp(0.4f, 0f, e * e),
                startScale.z * Mathf.Lerp(1.4f, 0f, e));
            if (bodyRenderer != null)
            {
                var c = slimeColor; c.a = Mathf.Lerp(1f, 0f, e);
                MaterialHelper.SetBaseColor(bodyRenderer, c);
            }
            yield return null;
        }

        // Brief beat after full collapse before pooling
        yield return new WaitForSecondsRealtime(0.30f);
        // Runs about 0.91 s of real time after PlayDeath, unless StopAllCoroutines or deactivating
        // the object stops the routine first.
        onComplete?.Invoke();
    }

    /// <summary>
    /// Only the body is tinted, through MaterialHelper.
    /// </summary>
    void SetAllRendererColor(Color color)
    {
        if (bodyRenderer != null)
            MaterialHelper.SetBaseColor(bodyRenderer, color);
    }
}

/// <summary>
/// Individual bouncing shard physics component.
/// </summary>
public class DeathShard : MonoBehaviour, IPoolable
{
    /// <summary>
    /// World velocity in units per second, gaining 9 units per second downward from gravity.
    /// </summary>
    private Vector3 velocity;
    private Vector3 rotSpeed;
    private float lifetime;
    private float elapsed;
    private Vector3 startScale;
    private Renderer rend;
    private Color startColor;

    /// <summary>
    /// Resets the age, takes the current local scale as full size and sets the colour with emission
    /// doubled. Spin is a random vector up to 720 degrees per second long.
    /// </summary>
    public void Init(Vector3 vel, float life, Color color)
    {
        elapsed = 0f;
        velocity = vel;
        lifetime = life;
        rotSpeed = Random.insideUnitSphere * 720f;
        startScale = transform.localScale;
        if (rend == null) rend = GetComponent<Renderer>();
        startColor = color;
        if (rend != null)
        {
            MaterialHelper.SetBaseAndEmission(rend, startColor, startColor * 2f);
        }
    }

    void Update()
    {
        // Unscaled time keeps shards moving while the time scale is reduced.
        float dt = Time.unscaledDeltaTime;
        elapsed += dt;
        float t = elapsed / lifetime;

        if (t >= 1f)
        {
            // Returned to the pool when one exists, otherwise destroyed.
            if (PoolManager.Instance != null)
                PoolManager.Instance.ReturnDeathShard(gameObject);
            else
                Destroy(gameObject);
            return;
        }

        // Gravity + move
        velocity += Vector3.down * 9f * dt;
        transform.position += velocity * dt;
        transform.Rotate(rotSpeed * dt);

        // Shards shrink toward the end of their life
        transform.localScale = startScale * Mathf.Lerp(1f, 0f, t * t);

        if (rend != null)
        {
            Color c = startColor;
            c.a = Mathf.Lerp(1f, 0f, t);
            MaterialHelper.SetBaseAndEmission(rend, c, startColor * Mathf.Lerp(2f, 0f, t));
        }
    }

    public void OnPoolSpawn() { }

    public void OnPoolReturn()
    {
        // Clears age and velocity, so a returned shard holds no motion.
        elapsed = 0f;
        velocity = Vector3.zero;
    }
}
