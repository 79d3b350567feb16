/*
 * Runs the shared life of one pooled enemy: it scales stats per wave, and each frame it handles
 * stun recovery, repairs cached references, runs the subclass AI, applies touch bites and clamps
 * to the arena. Every damage entry point sets the mana flag and calls TakeDamageInternal. That
 * method checks the fatality window, one-shot mode, spawn invulnerability, phase status and
 * subclass blocks, then applies multipliers, crit and feedback, and at zero health calls Die for
 * loot, events and the death sequence. A static list of living enemies is maintained by OnEnable,
 * OnDisable and Die. ReinitFromPool clears per-life state, including isBoss, so it must run before
 * InitializeAsBoss. Portal spawn and arrival coroutines hold off damage, AI and touch bites while
 * an enemy enters.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// One instance per GameObject. The explicit IDamageable.IsAlive stays true during the post-death
/// fatality window, so damage dealers keep targeting a body that can still take the perk strike.
/// </summary>
[DisallowMultipleComponent]
public class BaseEnemyAI : MonoBehaviour, IDamageable, IPoolable
{
    /// <summary>True while alive, and while the post-death fatality window is still open.</summary>
    bool IDamageable.IsAlive => IsAlive() || IsInFatalityWindow;

    [Header("Enemy Stats")]
    [SerializeField] protected float maxHealth = 50f;
    [SerializeField] protected float moveSpeed = 1f;
    [SerializeField] protected float attackDamage = 10f;
    /// <summary>
    /// Compared against surface distance (DistanceToSurface), not centre distance, when an attack
    /// lands; tripled for bosses.
    /// </summary>
    [SerializeField] protected float attackRange = 2f;
    /// <summary>
    /// CanAttack allows a new attack only once Time.time reaches lastAttackTime plus this value.
    /// </summary>
    [SerializeField] protected float attackCooldown = 1.5f;
    /// <summary>
    /// Serialized but reset from maxHealth in Awake, InitializeForWave and InitializeAsBoss;
    /// TakeDamageInternal never lets it drop below 0.
    /// </summary>
    [SerializeField] protected float currentHealth;

    [Header("Touch Damage")]
    [SerializeField] protected float touchDamage = 10f;
    /// <summary>
    /// Surface distance at which bites land on the player or the tree. It is also the inner edge of
    /// the dodge-warning band, whose outer edge is warningRange.
    /// </summary>
    [SerializeField] protected float touchRange = 1.8f;
    /// <summary>
    /// Minimum seconds between tree bites; replaced in Awake by the config value when a config
    /// exists.
    /// </summary>
    float treeTouchCooldown = 4f;

    [Header("Loot Settings")]
    [SerializeField] protected int experienceValue = 15;
    /// <summary>Multiplier applied to all damage this enemy takes.</summary>
    [System.NonSerialized] public float incomingDamageMult = 1f;

    /// <summary>
    /// These three delegates are set to null in OnPoolReturn, so handlers added during one pooled
    /// life do not fire in the next.
    /// </summary>
    public System.Action<BaseEnemyAI> OnEnemyDeath;
    public System.Action<BaseEnemyAI, float> OnEnemyDamaged;
    public System.Action<BaseEnemyAI, GameObject> OnEnemyAttack;

    /// <summary>
    /// Read-only view of the static list shared by every enemy instance; the HUD count and other
    /// systems read it without being able to change it.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BaseEnemyAI> ActiveEnemies => activeEnemies;
    static readonly System.Collections.Generic.List<BaseEnemyAI> activeEnemies = new System.Collections.Generic.List<BaseEnemyAI>();
    /// <summary>
    /// Lazily caches Camera.main and queries it again whenever the cached camera has been
    /// destroyed, because Unity's == null check is true for destroyed objects.
    /// </summary>
    static UnityEngine.Camera MainCam { get { if (cachedCam == null) cachedCam = UnityEngine.Camera.main; return cachedCam; } }
    static UnityEngine.Camera cachedCam;
    /// <summary>
    /// Starting at -999 means the cooldown check in CheckTouchDamage passes on the very first
    /// approach.
    /// </summary>
    float lastDodgeWarningTime = -999f;
    /// <summary>
    /// Recomputed in ShowDodgeWarning so the indicator's world size stays capped regardless of the
    /// enemy's scale.
    /// </summary>
    float dodgeWarningScale = 0.02f;
    float lastBiteVFXTime = -999f;
    protected int waveNumber = 1;

    /// <summary>Live active-enemy count (feeds the HUD alive-counter).</summary>
    public static int ActiveEnemyCount => activeEnemies.Count;
    /// <summary>
    /// The Contains check keeps at most one entry per enemy; it is a linear scan of the list.
    /// </summary>
    protected static void RegisterActiveEnemy(BaseEnemyAI e)
    {
        if (e != null && !activeEnemies.Contains(e)) activeEnemies.Add(e);
    }
    protected static void UnregisterActiveEnemy(BaseEnemyAI e) => activeEnemies.Remove(e);

    [Header("Visual Feedback")]
    [SerializeField] protected Renderer enemyRenderer;
    /// <summary>
    /// One block per enemy, reused by SetBaseColor so tinting never changes the shared material.
    /// </summary>
    protected MaterialPropertyBlock mpb;
    protected static readonly int BaseColorID = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Property IDs are looked up once for the class and used by the portal dissolve and the pool
    /// reset.
    /// </summary>
    static readonly int DissolveAmountID = Shader.PropertyToID("_DissolveAmount");
    static readonly int DissolveEdgeColorID = Shader.PropertyToID("_DissolveEdgeColor");
    static readonly int DissolveEdgeIntensityID = Shader.PropertyToID("_DissolveEdgeIntensity");
    static readonly int DissolveNoiseScaleID = Shader.PropertyToID("_DissolveNoiseScale");
    static readonly int DissolveEdgeWidthID = Shader.PropertyToID("_DissolveEdgeWidth");
    static readonly Vector3 STUN_STARS_SCALE = new Vector3(1.25f, 1f, 1.25f);
    const float STUN_STARS_HEIGHT = 1.7f;
    GameObject stunStarsInstance;
    /// <summary>
    /// Shared by all enemies. stunStarsLoadTried ensures Resources.Load runs only once, even when
    /// it returns null, so a missing prefab is not searched for on every stun.
    /// </summary>
    static GameObject stunStarsPrefab;
    static bool stunStarsLoadTried;

    /// <summary>True when this enemy is a boss and perks fully negate its stun.</summary>
    public virtual bool IsImmovable
    {
        get
        {
            // Non-bosses can always be pushed or pulled.
            if (!isBoss) return false;
            // With no PerkManager a boss counts as immovable, which matches CanHitStopOn returning
            // false in the same case.
            if (PerkManager.Instance == null) return true;
            return PerkManager.Instance.GetBossStunEffectiveness() <= 0f;
        }
    }
    public bool IsBoss => isBoss;

    /// <summary>Current <see cref="EnemyStatus"/> phase. Set via <see cref="SetStatus"/> so
    /// the big stun-stars prop attaches/detaches cleanly on Vulnerable entry/exit.</summary>
    public EnemyStatus CurrentStatus { get; private set; } = EnemyStatus.Normal;

    /// <summary>Transition helper: plays the phase sound on entry into
    /// Vulnerable (the "break" moment) and shows/hides the stun-stars prop alongside it.</summary>
    public void SetStatus(EnemyStatus status)
    {
        // Only an actual entry into Vulnerable plays the sound and spawns the stars; calling
        // SetStatus(Vulnerable) again while already Vulnerable does nothing extra.
        if (status == EnemyStatus.Vulnerable && CurrentStatus != EnemyStatus.Vulnerable)
        {
            SFXManager.Instance?.Play(SFXType.BossPhase);
            ShowStunStars(true);
        }
        else if (status != EnemyStatus.Vulnerable && CurrentStatus == EnemyStatus.Vulnerable)
        {
            ShowStunStars(false);
        }
        // Assigned last, so both comparisons above see the previous status.
        CurrentStatus = status;
    }

    /// <summary>
    /// Subclasses override these to fit the stars to larger or differently shaped bodies.
    /// </summary>
    protected virtual float StunStarsHeight => STUN_STARS_HEIGHT;
    protected virtual Vector3 StunStarsScale => STUN_STARS_SCALE;
    /// <summary>
    /// Null when no stars are shown; subclasses can use it to move the prop.
    /// </summary>
    protected Transform StunStars => stunStarsInstance != null ? stunStarsInstance.transform : null;

    void ShowStunStars(bool show)
    {
        if (show)
        {
            // Guards against a second prop on repeated show calls.
            if (stunStarsInstance != null) return;
            if (!stunStarsLoadTried)
            {
                stunStarsPrefab = Resources.Load<GameObject>("VFX/BossStunStars");
                stunStarsLoadTried = true;
            }
            // A missing prefab skips the visual silently; the status change still happens in
            // SetStatus.
            if (stunStarsPrefab == null) return;
            // Parented to the enemy, so the stars follow it and are destroyed along with it.
            stunStarsInstance = Object.Instantiate(stunStarsPrefab, transform);
            stunStarsInstance.transform.localPosition = new Vector3(0f, StunStarsHeight, 0f);
            stunStarsInstance.transform.localScale = StunStarsScale;
        }
        else
        {
            // Also called from Die, so the prop never outlives the enemy's death.
            if (stunStarsInstance != null) { Object.Destroy(stunStarsInstance); stunStarsInstance = null; }
        }
    }

    /// <summary>Plays the phase cue once, 1 s before a vulnerable window of the given
    /// length closes, if the enemy is still Vulnerable then.</summary>
    public void ScheduleVulnerableEndCue(float windowDuration)
    {
        StartCoroutine(VulnerableEndCueRoutine(windowDuration));
    }

    const float VULNERABLE_END_CUE_LEAD = 1f;
    /// <summary>
    /// Example: a 4 s window waits 3 s, then plays the cue only if the status is still Vulnerable.
    /// A window of 1 s or less does not yield, so the check and cue happen at once inside
    /// StartCoroutine.
    /// </summary>
    IEnumerator VulnerableEndCueRoutine(float windowDuration)
    {
        float fireAt = windowDuration - VULNERABLE_END_CUE_LEAD;
        // WaitForSeconds runs on scaled time, so hit-stop or slow motion delays the cue.
        if (fireAt > 0f) yield return new WaitForSeconds(fireAt);
        if (CurrentStatus == EnemyStatus.Vulnerable) SFXManager.Instance?.Play(SFXType.BossPhase);
    }

    protected Rigidbody rb;
    protected CapsuleCollider capsuleCollider;
    protected float lastAttackTime;
    protected Transform currentTarget;
    /// <summary>
    /// Set by every damage entry point just before TakeDamageInternal; Die reads it to award INT XP
    /// for mana kills.
    /// </summary>
    protected bool lastHitWasMana;
    /// <summary>
    /// Stored on each landed hit and passed to EnemyPhysics.TryStartDeathSmash in Die.
    /// </summary>
    float lastDamageAmount;

    /// <summary>Spawn invulnerability: while <c>Time.unscaledTime</c> is below this
    /// value, incoming damage is ignored.</summary>
    float ejectInvulnerableUntil;
    /// <summary>Active portal-spawn dissolve coroutine. Tracked so the spawn animation
    /// can be torn down cleanly when the enemy is returned to pool mid-animation.</summary>
    Coroutine portalSpawnCo;
    /// <summary>Arrival motion from the spawn point down to the landing position; AI and
    /// touch damage are held off while it runs.</summary>
    Coroutine portalArrivalCo;
    /// <summary>
    /// These flags hold the suppression state from before the arrival, restored when the arrival
    /// ends or restarts.
    /// </summary>
    bool portalArrivalActive;
    bool arrivalWasSuppressed;
    bool arrivalTouchWasDisabled;
    /// <summary>
    /// Uses unscaled time, so hit-stop and time-scale changes neither stretch nor shorten spawn
    /// protection.
    /// </summary>
    public bool IsEjectInvulnerable => Time.unscaledTime < ejectInvulnerableUntil;

    /// <summary>Marks this enemy as just-spawned. Incoming damage is
    /// discarded via <see cref="TakeDamageInternal"/> until the timer expires.</summary>
    public void SetEjectInvulnerability(float durationSeconds)
    {
        // Negative durations are clamped to 0, which ends protection immediately. A new call
        // replaces the previous end time rather than adding to it.
        ejectInvulnerableUntil = Time.unscaledTime + Mathf.Max(0f, durationSeconds);
    }

    /// <summary>True while the portal-arrival motion is in progress.</summary>
    public bool IsPortalArriving => portalArrivalActive;

    /// <summary>Starts the dissolve-in spawn effect: each Renderer under the enemy has its
    /// <c>_DissolveAmount</c> animated from 0 (invisible) to 1 (fully revealed), paired with
    /// an invulnerability window of the given length.</summary>
    public void BeginPortalSpawn(float dissolveDuration, float invulDuration)
    {
        // A restarted spawn replaces the running dissolve, so two coroutines never write
        // _DissolveAmount at once.
        if (portalSpawnCo != null) StopCoroutine(portalSpawnCo);
        SetEjectInvulnerability(invulDuration);
        portalSpawnCo = StartCoroutine(PortalSpawnDissolve(dissolveDuration));
    }

    /// <summary>Moves the enemy from its current position to <paramref name="landingPosition"/>,
    /// falling in with an accelerating drop; AI and touch damage stay off until it lands.</summary>
    public virtual void BeginPortalArrival(Vector3 landingPosition, float duration)
    {
        // Restarting an arrival stops the old coroutine before its tail can restore the
        // suppression flags, so the flags it captured are restored here before the new run
        // snapshots them.
        if (portalArrivalCo != null) { StopCoroutine(portalArrivalCo); aiSuppressedByExternal = arrivalWasSuppressed; touchDamageDisabled = arrivalTouchWasDisabled; }
        // Set before StartCoroutine because a zero-length arrival runs to its end inside that call
        // and clears this flag itself.
        portalArrivalActive = true;
        Coroutine arrival = StartCoroutine(PortalArrivalMotion(landingPosition, duration));
        // A zero-length arrival finishes inside StartCoroutine and has already cleared the handle.
        portalArrivalCo = portalArrivalActive ? arrival : null;
    }

    IEnumerator PortalArrivalMotion(Vector3 landingPosition, float duration)
    {
        // Snapshot taken before the flags are forced on, so external suppression set by another
        // system survives the arrival.
        arrivalWasSuppressed = aiSuppressedByExternal;
        arrivalTouchWasDisabled = touchDamageDisabled;
        aiSuppressedByExternal = true;
        touchDamageDisabled = true;
        Vector3 startPosition = transform.position;

        // A non-positive duration snaps straight to the landing point and still runs the restore
        // tail below.
        if (duration <= 0f)
        {
            transform.position = landingPosition;
        }
        else
        {
            float elapsed = 0f;
            // Stops early if the enemy dies mid-fall, leaving it where it was. Unscaled delta
            // keeps the arrival running through hit-stop.
            while (elapsed < duration && CurrentState != EnemyState.Dead)
            {
                elapsed += Time.unscaledDeltaTime;
                // Example: at progress 0.5 the enemy is halfway across horizontally but has
                // dropped only 0.25 of the height, because the vertical lerp uses progress
                // squared. This gives the accelerating fall.
                float progress = Mathf.Clamp01(elapsed / duration);
                float fall = progress * progress;
                Vector3 pos = Vector3.LerpUnclamped(startPosition, landingPosition, progress);
                pos.y = Mathf.LerpUnclamped(startPosition.y, landingPosition.y, fall);
                transform.position = pos;
                yield return null;
            }
            // Snaps to the exact landing point, because the last frame's progress can stop just
            // short of the target.
            if (CurrentState != EnemyState.Dead) transform.position = landingPosition;
        }

        // The slime animator, when present, is told to rebase its vertical motion once the arrival
        // has moved the body.
        SlimeAnimator slimeAnim = GetComponent<SlimeAnimator>();
        if (slimeAnim != null) slimeAnim.RebaseVerticalMotion();

        // Restores the snapshot rather than clearing the flags, so suppression owned by another
        // system is kept.
        aiSuppressedByExternal = arrivalWasSuppressed;
        touchDamageDisabled = arrivalTouchWasDisabled;
        portalArrivalActive = false;
        portalArrivalCo = null;
    }

    IEnumerator PortalSpawnDissolve(float duration)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Each spawn parameter falls back to a built-in value when no config exists.
        float noiseScale = cfg != null ? cfg.enemySpawnNoiseScale : 8f;
        float edgeWidth = cfg != null ? cfg.enemySpawnEdgeWidth : 0.12f;
        Color edgeColor = cfg != null ? cfg.enemySpawnEdgeColor : new Color(0.4f, 0.9f, 1.5f, 1f);
        float edgeIntensity = cfg != null ? cfg.enemySpawnEdgeIntensity : 4f;

        // Includes inactive renderers, so children enabled later also start hidden rather than
        // popping in fully visible.
        Renderer[] rends = GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in rends)
        {
            MaterialHelper.SetFloat(r, DissolveNoiseScaleID, noiseScale);
            MaterialHelper.SetFloat(r, DissolveEdgeWidthID, edgeWidth);
            MaterialHelper.SetColor(r, DissolveEdgeColorID, edgeColor);
            MaterialHelper.SetFloat(r, DissolveEdgeIntensityID, edgeIntensity);
            // Every renderer starts at 0 (invisible) before the first frame of the fade.
            MaterialHelper.SetFloat(r, DissolveAmountID, 0f);
        }

        if (duration > 0f)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                // Smoothstep easing: progress 0.25 gives 0.0625 × 2.5 = 0.15625, and 0.5 gives
                // exactly 0.5, so the reveal starts and ends slowly.
                float amount = progress * progress * (3f - 2f * progress);
                foreach (Renderer r in rends)
                    MaterialHelper.SetFloat(r, DissolveAmountID, amount);
                yield return null;
            }
        }

        // Forces full visibility even when duration is 0 or the last frame fell short of 1.
        foreach (Renderer r in rends)
            MaterialHelper.SetFloat(r, DissolveAmountID, 1f);
        portalSpawnCo = null;
    }

    /// <summary>
    /// Used during pool reuse so an enemy returned mid-dissolve comes back fully visible instead of
    /// partly transparent.
    /// </summary>
    void ResetDissolveToFullyVisible()
    {
        if (portalSpawnCo != null) { StopCoroutine(portalSpawnCo); portalSpawnCo = null; }
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            MaterialHelper.SetFloat(r, DissolveAmountID, 1f);
    }

    /// <summary>Shoves the enemy horizontally by <paramref name="offset"/>, kept outside the
    /// tree. Returns false for immovable enemies.</summary>
    public virtual bool TryPush(Vector3 offset)
    {
        // Bosses whose stun is fully negated reject pushes; the caller gets false and should not
        // assume the enemy moved.
        if (IsImmovable) return false;
        Vector3 pos = transform.position;
        pos.x += offset.x;
        pos.z += offset.z;
        // The world radius is the capsule radius times the X scale; 0.5 is used when there is no
        // capsule.
        float entityRadius = capsuleCollider != null ? capsuleCollider.radius * transform.lossyScale.x : 0.5f;
        // The push is changed only if it would put the enemy inside the tree's bark plus its own
        // radius.
        ClampOutsideTree(ref pos, entityRadius);
        transform.position = pos;
        return true;
    }

    /// <summary>False for bosses whose stun perks have no effect — hit-stop skips them.</summary>
    public bool CanHitStopOn
    {
        get
        {
            if (!isBoss) return true;
            // Returns false for a boss when there is no PerkManager, the same case that makes
            // IsImmovable true.
            return PerkManager.Instance != null && PerkManager.Instance.GetBossStunEffectiveness() > 0f;
        }
    }

    /// <summary>
    /// Checked at the top of CheckTouchDamage; it turns off both the dodge warning and the player
    /// and tree bites.
    /// </summary>
    public bool touchDamageDisabled;
    /// <summary>Set by code that drives this enemy itself; turns off this class's own AI update.</summary>
    [System.NonSerialized] public bool aiSuppressedByExternal;
    /// <summary>True for Loot Goblin (and other roaming-only enemies): drops only its XP orb on death.</summary>
    [System.NonSerialized] public bool isRoamer;

    protected Vector3 targetPosition;
    /// <summary>
    /// Cleared on stun recovery and pool reuse, and when UpdateMovement arrives within 0.5 of the
    /// target.
    /// </summary>
    protected bool hasDestination;

    /// <summary>
    /// Player and tree references are cached in Awake, on pool reuse and in RunSanityCheck, so
    /// per-frame touch checks avoid scene lookups.
    /// </summary>
    PlayerHealth cachedPlayerHealth;
    Transform cachedPlayerTransform;
    GameObject cachedPlayerGO;
    Collider cachedPlayerCollider;
    TreeHealth cachedTreeHealth;
    Transform cachedTreeTransform;
    /// <summary>
    /// Time of the last tree bite, compared with treeTouchCooldown.
    /// </summary>
    float lastBaseTouchTime;

    public enum EnemyState { Idle, Moving, Attacking, Dead }
    public enum EnemyStatus { Normal, Invulnerable, Vulnerable }

    public EnemyState CurrentState { get; protected set; }

    /// <summary>
    /// The array order sets the tier for each five-wave block in GetTierForWave, so reordering it
    /// changes the colours of existing waves.
    /// </summary>
    static readonly EnemyColorTier[] colorTiers = new EnemyColorTier[]
    {
        new EnemyColorTier { bright = new Color(0.15f, 0.85f, 0.25f), dark = new Color(0.05f, 0.25f, 0.08f), emission = new Color(0.03f, 0.12f, 0.04f), name = "Green" },
        new EnemyColorTier { bright = new Color(0.15f, 0.35f, 0.9f), dark = new Color(0.05f, 0.12f, 0.3f), emission = new Color(0.02f, 0.04f, 0.12f), name = "Blue" },
        new EnemyColorTier { bright = new Color(0.9f, 0.15f, 0.15f), dark = new Color(0.3f, 0.05f, 0.05f), emission = new Color(0.12f, 0.02f, 0.02f), name = "Red" },
        new EnemyColorTier { bright = new Color(0.95f, 0.55f, 0.1f), dark = new Color(0.35f, 0.18f, 0.05f), emission = new Color(0.12f, 0.06f, 0.01f), name = "Orange" },
    };

    /// <summary>Color tier for a wave: cycles every 5 waves through the four tiers, with the
    /// fifth block of each cycle picking one of them at random.</summary>
    public static EnemyColorTier GetTierForWave(int wave)
    {
        // Example: waves 1–5 give index 0 (Green), 6–10 give 1, 11–15 give 2, 16–20 give 3, 21–25
        // give 4 and take a random tier, and wave 26 starts again at 0.
        int index = (wave - 1) / 5 % 5;
        // Random.Range with integer bounds excludes the upper bound, so this picks one of the four
        // real tiers.
        if (index == 4) index = Random.Range(0, 4);
        return colorTiers[index];
    }

    public static Transform FindPlayer()
    {
        // Looks for the controller singleton first, then a "Player" tag, then the local
        // PlayerHealth. It returns null when none exists, and callers then keep their old cache.
        if (PlayerController3D.Instance != null) return PlayerController3D.Instance.transform;
        GameObject go = GameObject.FindGameObjectWithTag("Player");
        if (go != null) return go.transform;
        if (PlayerHealth.Local != null) return PlayerHealth.Local.transform;
        return null;
    }

    protected virtual void Awake()
    {
        // Config values for the stun cap, the tree cooldown and stun i-frames replace the field
        // defaults; without a config the defaults stand.
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg != null)
        {
            maxStunDuration = cfg.maxStunDuration;
            treeTouchCooldown = cfg.treeTouchCooldown;
            stunIframeDuration = cfg.stunIframeDuration;
        }

        currentHealth = maxHealth;
        CurrentState = EnemyState.Idle;

        rb = GetComponent<Rigidbody>();
        capsuleCollider = GetComponent<CapsuleCollider>();

        mpb = new MaterialPropertyBlock();

        // An enemy without a capsule gets a default 0.5-radius, 2-high capsule centred at waist
        // height, because radius and hit-effect math read it.
        if (capsuleCollider == null)
        {
            capsuleCollider = gameObject.AddComponent<CapsuleCollider>();
            capsuleCollider.radius = 0.5f;
            capsuleCollider.height = 2f;
            capsuleCollider.center = new Vector3(0f, 1f, 0f);
        }

        // Kinematic with no gravity, because position is written directly by movement, arrival and
        // clamping code rather than by physics.
        if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        // AI owns position; Unity's fixed-timestep interpolation double-applies these moves.
        rb.interpolation = RigidbodyInterpolation.None;
        // Guarantees EnemyPhysics exists, since pool reset and Die call into it.
        if (GetComponent<EnemyPhysics>() == null) gameObject.AddComponent<EnemyPhysics>();

        // Falls back to the first renderer found under the enemy when none is assigned.
        if (enemyRenderer == null)
            enemyRenderer = GetComponentInChildren<Renderer>();

        // The player or tree may not exist yet; Start and RunSanityCheck retry.
        CachePlayerRefs(FindPlayer());

        TreeHealth th = TreeHealth.Instance;
        if (th != null)
        {
            cachedTreeTransform = th.transform;
            cachedTreeHealth = th;
        }
    }

    protected virtual void Start()
    {
        UpdateVisualState();

        // NameToLayer returns -1 when the layer is not defined, and then layers are left
        // unchanged.
        int enemyLayer = LayerMask.NameToLayer("Hostiles");
        if (enemyLayer != -1)
        {
            Transform[] allChildren = GetComponentsInChildren<Transform>(true);
            // Includes inactive children, so every part of the enemy hierarchy is on the hostile
            // layer.
            foreach (var t in allChildren) t.gameObject.layer = enemyLayer;
        }

        MaterialHelper.MarkTelegraphOccluder(gameObject);

        // Runs an early repair pass only if Awake could not find the player or the tree.
        if (cachedPlayerTransform == null || cachedTreeTransform == null)
            RunSanityCheck();
    }

    protected virtual void OnEnable()
    {
        // A dead enemy re-enabled during its death sequence is not added back to the live list.
        if (CurrentState != EnemyState.Dead && !activeEnemies.Contains(this)) activeEnemies.Add(this);
    }

    protected virtual void OnDisable()
    {
        // Disabling, including a return to the pool, takes the enemy off the live list.
        activeEnemies.Remove(this);
    }

    protected virtual void Update()
    {
        // Dead enemies do nothing here; death visuals and return to the pool are driven by
        // coroutines and callbacks.
        if (CurrentState == EnemyState.Dead) return;

        // While stunned the whole update is skipped, including sanity checks, touch bites and
        // arena clamping.
        if (IsStunned) { wasStunned = true; return; }

        // Runs once on the first unstunned frame, so the enemy picks a fresh destination instead
        // of finishing a move or attack it had before the stun.
        if (wasStunned)
        {
            wasStunned = false;
            hasDestination = false;
            if (CurrentState == EnemyState.Attacking)
                CurrentState = EnemyState.Idle;
            
            // Velocity can only be cleared on a non-kinematic body; Awake makes it kinematic, but
            // other code may change that.
            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        // Throttled to once every SANITY_CHECK_INTERVAL seconds of scaled time.
        if (Time.time >= lastSanityCheck + SANITY_CHECK_INTERVAL)
        {
            lastSanityCheck = Time.time;
            RunSanityCheck();
        }

        // When another system drives the enemy, only the AI hook is skipped; touch damage and
        // arena clamping still run.
        if (!aiSuppressedByExternal)
            UpdateAI();

        CheckTouchDamage();
        ClampToArena();
    }

    /// <summary>Lets an external mover report whether it is moving, so the Idle/Moving state,
    /// tint and animator pose follow it while this class's own AI is suppressed.</summary>
    public void ReportExternalMovement(bool moving)
    {
        // Attacking and Dead are owned by this class, so external movers cannot override them.
        if (CurrentState == EnemyState.Dead || CurrentState == EnemyState.Attacking) return;
        EnemyState desired = moving ? EnemyState.Moving : EnemyState.Idle;
        // Exits when nothing changed, so the tint and animator are not updated every frame.
        if (CurrentState == desired) return;
        CurrentState = desired;
        UpdateVisualState();
        GetComponentInChildren<IEnemyAnimator>()?.SetMoving(moving);
    }

    // Safety net: enemy should never surpass the fence, but if it ever does, push it back in.
    void ClampToArena()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg == null) return;
        Vector3 pos = transform.position;
        // Leaves the enemy alone while inside, so clamping only runs when the check fails.
        if (!cfg.IsOutsideArena(pos)) return;
        transform.position = cfg.ClampToArena(pos);
    }

    const float SANITY_CHECK_INTERVAL = 2f;
    float lastSanityCheck;
    /// <summary>
    /// An attack normally returns to Idle through AttackCoroutine; this cap recovers one whose
    /// coroutine was stopped first.
    /// </summary>
    const float MAX_ATTACK_STATE_TIME = 3f;
    float attackStateStartTime;

    /// <summary>
    /// Repairs state that can go stale: it refetches the player and tree when their cached
    /// references were destroyed. It also leaves Attacking after 3 s and pulls any stun longer than
    /// the cap back to at most maxStunDuration from now.
    /// </summary>
    public void RunSanityCheck()
    {
        if (cachedPlayerTransform == null)
            CachePlayerRefs(FindPlayer());

        if (cachedTreeTransform == null)
        {
            TreeHealth th = TreeHealth.Instance;
            if (th != null)
            {
                cachedTreeTransform = th.transform;
                cachedTreeHealth = th;
            }
        }

        if (CurrentState == EnemyState.Attacking && Time.time > attackStateStartTime + MAX_ATTACK_STATE_TIME)
        {
            CurrentState = EnemyState.Idle;
        }

        // Example: with a cap of 5 s, a stun ending 8 s from now is shortened to end 5 s from now.
        if (IsStunned && stunEndTime > Time.time + maxStunDuration)
            stunEndTime = Time.time + maxStunDuration;
    }

    /// <summary>
    /// Needs a live GameBalanceConfig, because cfg is read without a null check; the config
    /// computes health, speed, damage and XP for the wave.
    /// </summary>
    public virtual void InitializeForWave(int wave)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        waveNumber = wave;
        maxHealth = cfg.ComputeEnemyHP(wave);
        currentHealth = maxHealth;
        moveSpeed = cfg.ComputeEnemySpeed(wave);
        attackDamage = cfg.ComputeEnemyDamage(wave);
        // Touch bites hit as hard as full attacks.
        touchDamage = attackDamage;
        experienceValue = cfg.ComputeEnemyXP(wave);
        // Example: touchRange 1.8 with a config bonus of 1 gives a warning band from 1.8 to 2.8
        // surface units, plus any perk bonus.
        warningRange = touchRange + cfg.dodgeWarningRangeBonus;
        if (PerkManager.Instance != null)
            warningRange += PerkManager.Instance.GetShadeStepWarningBonus();
    }

    public virtual void InitializeAsBoss(int wave)
    {
        // Normal wave stats are computed first, then boss multipliers are applied on top of them.
        InitializeForWave(wave);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        isBoss = true;
        stunIframeDuration = cfg.bossStunIframeDuration;
        maxHealth *= cfg.bossHPMultiplier;
        // Current health is reset after the multiply, so the boss spawns at full boosted health.
        currentHealth = maxHealth;
        moveSpeed *= cfg.bossSpeedMultiplier;
        experienceValue *= cfg.bossXPMultiplier;

        // Recomputed from the config rather than from attackDamage, so the multiplier applies to
        // the base wave damage exactly once.
        attackDamage = cfg.ComputeEnemyDamage(wave) * cfg.bossDamageMultiplier;
        touchDamage = attackDamage;
        // Both ranges are tripled, for example 1.8 to 5.4 and 2 to 6. Bosses are destroyed rather
        // than pooled in ReturnToPool, so the tripled values never carry into a later life.
        touchRange *= 3f;
        attackRange *= 3f;

        // Recomputed here because the touch range it is based on has just changed.
        warningRange = touchRange + cfg.dodgeWarningRangeBonus;
        if (PerkManager.Instance != null)
            warningRange += PerkManager.Instance.GetShadeStepWarningBonus();
    }

    public virtual void SetColorTier(EnemyColorTier tier) => colorTier = tier;

    public virtual void OnPoolSpawn() { }

    /// <summary>
    /// Stops every coroutine, including dissolve, arrival, attack and dodge. It only clears arrival
    /// bookkeeping; the portalSpawnCo handle is cleared later by ResetDissolveToFullyVisible in
    /// ReinitFromPool.
    /// </summary>
    public virtual void OnPoolReturn()
    {
        StopAllCoroutines();
        portalArrivalCo = null;
        portalArrivalActive = false;
        HideDodgeWarning();
        // Subscribers from this life are dropped so they do not receive events from the next one.
        OnEnemyDeath = null;
        OnEnemyDamaged = null;
        OnEnemyAttack = null;
    }

    /// <summary>
    /// Resets per-life state for a pooled instance; stats are set afterwards by InitializeForWave
    /// or InitializeAsBoss.
    /// </summary>
    public virtual void ReinitFromPool(Vector3 position, float scale)
    {
        // Stops a running arrival; the suppression flags it changed are overwritten to false
        // further down.
        if (portalArrivalCo != null) { StopCoroutine(portalArrivalCo); portalArrivalCo = null; }
        portalArrivalActive = false;
        transform.position = position;
        transform.localScale = Vector3.one * scale;
        transform.rotation = Quaternion.identity;

        CurrentState = EnemyState.Idle;
        hasDestination = false;
        targetPosition = Vector3.zero;
        lastAttackTime = 0f;
        currentTarget = null;
        lastHitWasMana = false;
        lastDamageAmount = 0f;
        // Zeroed timers mean the enemy starts with no stun, slow or stun i-frames.
        stunEndTime = 0f;
        wasStunned = false;
        slowEndTime = 0f;
        stunIframeEnd = 0f;
        lastBaseTouchTime = 0f;
        touchDamageDisabled = false;
        aiSuppressedByExternal = false;
        isRoamer = false;
        // Assigned directly rather than through SetStatus, so no phase sound plays on reset.
        CurrentStatus = EnemyStatus.Normal;
        incomingDamageMult = 1f;
        isBoss = false;
        ejectInvulnerableUntil = 0f;
        // Also stops any leftover dissolve coroutine and forces every renderer visible.
        ResetDissolveToFullyVisible();
        lastDodgeWarningTime = -999f;
        lastBiteVFXTime = -999f;
        // The indicator object was already destroyed by HideDodgeWarning in OnPoolReturn; only the
        // reference and window flag are reset here.
        dodgeWindowOpen = false;
        dodgeWarningIndicator = null;
        lastSanityCheck = 0f;
        attackStateStartTime = 0f;

        spawnPointIndex = -1;

        if (rb != null && !rb.isKinematic)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        // -1 is always in the past, so the fatality window starts closed.
        fatalityWindowEnd = -1f;
        // Undoes DisableColliderForDeath, which may have left the capsule as a disabled trigger.
        if (capsuleCollider != null) { capsuleCollider.isTrigger = false; capsuleCollider.enabled = true; }

        // Renderers are re-enabled in case death effects hid them.
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            r.enabled = true;

        IEnemyAnimator anim = GetComponentInChildren<IEnemyAnimator>();
        if (anim != null)
        {
            anim.SetMoving(false);
            // Only these two animator types have a pool reset; others only get SetMoving(false).
            if (anim is SlimeAnimator sa) sa.ResetForPool();
            if (anim is SporekinAnimator sk) sk.ResetForPool();
        }

        EnemyPhysics ep = GetComponent<EnemyPhysics>();
        if (ep != null) ep.ResetForPool();

        // Player and tree may have been replaced since the last life, so references are refreshed.
        CachePlayerRefs(FindPlayer());
        if (TreeHealth.Instance != null)
        {
            cachedTreeTransform = TreeHealth.Instance.transform;
            cachedTreeHealth = TreeHealth.Instance;
        }
    }

    /// <summary>
    /// Null means the instance did not come from a slot pool, and ReturnToPool destroys it instead.
    /// </summary>
    EnemySlotKind? poolKind;

    /// <summary>Remember which slot pool this instance was instantiated for, so the
    /// generic <see cref="ReturnToPool"/> can hand it back without the caller caring.</summary>
    public void SetPoolKind(EnemySlotKind kind) => poolKind = kind;

    /// <summary>True after the body dies, until the fatality-strike window closes. On a fatal
    /// hit <see cref="Die"/> opens this window; <see cref="TakeDamageInternal"/> lets damage
    /// through instead of discarding it at the death gate, so a perk-fired strike can
    /// land after lethal swings while the enemy is still standing.</summary>
    float fatalityWindowEnd = -1f;
    public bool IsInFatalityWindow => fatalityWindowEnd > Time.time;

    /// <summary>
    /// Also used as the death-animation callback in StartDeathSequence.
    /// </summary>
    public virtual void ReturnToPool()
    {
        // Bosses are not pooled: despawn for real.
        if (isBoss) { Destroy(gameObject); return; }
        // Without a pool kind or without a PoolManager the object is destroyed.
        if (poolKind.HasValue && PoolManager.Instance != null)
            PoolManager.Instance.ReturnEnemy(poolKind.Value, gameObject);
        else
            Destroy(gameObject);
    }

    protected void FindSlimeBodyRenderer()
    {
        SkinnedMeshRenderer[] smrs = GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer smr in smrs)
        {
            // Matching is case-insensitive; any name containing "body" already covers "slimebody".
            string objName = smr.gameObject.name.ToLower();
            if (objName.Contains("body") || objName.Contains("slimebody"))
            {
                enemyRenderer = smr;
                break;
            }
        }

        // If no body mesh was found and the current renderer is not skinned, the root's own
        // skinned renderer is used when present.
        if (enemyRenderer == null || !(enemyRenderer is SkinnedMeshRenderer))
        {
            SkinnedMeshRenderer mainSMR = GetComponent<SkinnedMeshRenderer>();
            if (mainSMR != null) enemyRenderer = mainSMR;
        }
    }

    protected void SetupSlimeMaterial(Color baseColor, Color emissionColor)
    {
        if (enemyRenderer == null) return;

        // Reading .material gives this renderer its own material copy; OnDestroy destroys that
        // copy through cachedMaterial.
        Material mat = enemyRenderer.material;  // cached for cleanup; per-instance clone is intentional
        cachedMaterial = mat;

        // Forces the material into opaque mode, with depth writes and the geometry queue, so the
        // body sorts and occludes as a solid object.
        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.SetFloat("_Surface", 0f);
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        mat.SetInt("_ZWrite", 1);
        mat.SetOverrideTag("RenderType", "Opaque");
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;

        // A cull value of 0 turns face culling off, so both sides of the mesh render.
        mat.SetFloat("_Cull", 0f);
        // Alpha is forced to 1 whatever alpha the caller passes.
        mat.SetColor("_BaseColor", new Color(baseColor.r, baseColor.g, baseColor.b, 1f));
        mat.SetFloat("_Smoothness", 0.92f);
        mat.SetFloat("_Metallic", 0.05f);
        mat.EnableKeyword("_EMISSION");
        mat.SetColor("_EmissionColor", emissionColor);

        SkinnedMeshRenderer smr = enemyRenderer as SkinnedMeshRenderer;
        // A skinned mesh with no root bone gets the enemy transform as its root.
        if (smr != null && smr.rootBone == null)
            smr.rootBone = transform;
    }

    protected void SetBaseColor(Color color)
    {
        if (enemyRenderer == null) return;
        if (mpb == null) mpb = new MaterialPropertyBlock();
        // Setting the colour through the property block tints only this renderer, with no material
        // copy.
        mpb.SetColor(BaseColorID, color);
        enemyRenderer.SetPropertyBlock(mpb);
    }

    protected virtual bool BitesOnTouch => true;

    void CheckTouchDamage()
    {
        // Subclasses that do not bite on contact set BitesOnTouch to false, which skips all three
        // checks below.
        if (touchDamageDisabled || !BitesOnTouch) return;

        if (cachedPlayerTransform != null)
        {
            // Opens a dodge window only when the player is inside the warning band but not yet in
            // bite range. The previous window must have closed and the cooldown since its last
            // start or end must have passed.
            float distToPlayer = DistanceToSurface(cachedPlayerTransform.gameObject);
            float dodgeCooldown = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.dodgeWarningCooldown : 2f;
            if (!dodgeWindowOpen && distToPlayer <= warningRange && distToPlayer > touchRange
                && Time.time > lastDodgeWarningTime + dodgeCooldown)
            {
                lastDodgeWarningTime = Time.time;
                StartCoroutine(DodgeWindowCheck());
            }
        }

        // The player bite has no cooldown of its own and tries every frame in range. Any gap
        // between bites comes from the receiver's i-frames, which also hold back the evasion roll,
        // and only the VFX is throttled.
        if (cachedPlayerTransform != null && cachedPlayerHealth != null && cachedPlayerHealth.IsAlive()
            && !cachedPlayerHealth.IsInvulnerable()
            && DistanceToSurface(cachedPlayerTransform.gameObject) <= touchRange)
        {
            // Evasion and flat reduction apply before the hit; a dodge returns 0 and deals
            // nothing.
            float finalDamage = ApplyPlayerDefenses(touchDamage);
            if (finalDamage > 0)
            {
                cachedPlayerHealth.TakeDamage(finalDamage, transform);

                // Only the bite effect is throttled by biteVFXCooldown; damage is not throttled
                // here.
                float biteVFXCooldown = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.biteVFXCooldown : 0.8f;
                if (Time.time > lastBiteVFXTime + biteVFXCooldown)
                {
                    lastBiteVFXTime = Time.time;
                    // The effect is placed toward the player at 0.85 of touch range and lifted by
                    // 0.6 of the enemy's height. The enemy's forward is used if the player is
                    // almost directly above.
                    Vector3 hitDir = (cachedPlayerTransform.position - transform.position).normalized;
                    hitDir.y = 0f;
                    if (hitDir.sqrMagnitude < 0.01f) hitDir = transform.forward;
                    BiteVFX.Spawn(transform.position + hitDir * (touchRange * 0.85f) + Vector3.up * transform.localScale.y * 0.6f,
                        hitDir, transform.localScale.x * 2.5f);
                }
            }
        }

        // Tree bites use their own cooldown and a distance to the bark rather than to the tree's
        // centre.
        if (cachedTreeHealth != null && Time.time >= lastBaseTouchTime + treeTouchCooldown
            && cachedTreeHealth.DistanceToBark(transform.position) <= touchRange)
        {
            cachedTreeHealth.TakeDamage(touchDamage);
            lastBaseTouchTime = Time.time;
        }
    }

    /// <summary>
    /// Set in InitializeForWave and InitializeAsBoss; until one runs it stays 0, so no warning can
    /// open.
    /// </summary>
    float warningRange;
    bool dodgeWindowOpen;
    GameObject dodgeWarningIndicator;
    float dodgeWarningLift;

    /// <summary>
    /// The window lasts up to 8 s of scaled time. It ends on death, on bite contact, when the
    /// player or controller is missing, or on a successful dodge.
    /// </summary>
    IEnumerator DodgeWindowCheck()
    {
        dodgeWindowOpen = true;
        ShowDodgeWarning();

        float windowLength = 8f;
        float elapsed = 0f;
        while (elapsed < windowLength)
        {
            elapsed += Time.deltaTime;
            UpdateDodgeWarningPosition();

            if (!IsAlive() || cachedPlayerTransform == null || PlayerController3D.Instance == null)
                break;

            float dist = DistanceToSurface(cachedPlayerTransform.gameObject);
            if (dist <= touchRange) break;

            Vector3 toPlayer = cachedPlayerTransform.position - transform.position;
            toPlayer.y = 0f;
            Vector3 playerMove = PlayerController3D.Instance.GetInputDirection();
            playerMove.y = 0f;
            // toPlayer points from the enemy to the player, so a positive dot product means the
            // player's input moves away from the enemy. 0.35 allows up to about 69° off the
            // straight-away line, and tiny inputs are ignored.
            bool movingAway = playerMove.sqrMagnitude > 0.02f
                              && toPlayer.sqrMagnitude > 0.0001f
                              && Vector3.Dot(playerMove.normalized, toPlayer.normalized) > 0.35f;

            // A dodge also counts when the player leaves the warning band by any route, not only
            // by pushing away.
            if (movingAway || dist > warningRange)
            {
                PlayerController3D.Instance.TriggerDodgeBurst(moveSpeed);
                TutorialRunController.Instance?.NotifyDodge();
                DamageNumbers.SpawnDodge(cachedPlayerTransform.position);

                float slowDur = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.activeDodgeSlowDuration : 1f;
                // Halves this enemy's movement speed in UpdateMovement until the slow expires.
                slowEndTime = Time.time + slowDur;

                if (PlayerStats.Instance != null)
                    PlayerStats.Instance.AddStatXP((int)StatType.EVA, GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.evaXPPerActiveDodge : 28f);
                break;
            }
            yield return null;
        }

        // The cooldown restarts at window close, so the next warning waits a full cooldown after
        // this one ends.
        HideDodgeWarning();
        lastDodgeWarningTime = Time.time;
        dodgeWindowOpen = false;
    }

    /// <summary>If true, the dodge warning is not bobbed vertically; the scale pulse
    /// still plays in full.</summary>
    protected virtual bool PinsDodgeWarning => false;

    protected void ShowDodgeWarning()
    {
        // Only one indicator exists at a time.
        if (dodgeWarningIndicator != null) return;

        dodgeWarningIndicator = new GameObject("DodgeWarning");
        dodgeWarningIndicator.transform.SetParent(transform);

        Canvas canvas = dodgeWarningIndicator.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 200;

        RectTransform rt = dodgeWarningIndicator.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(2f, 1.5f);

        float slimeHeight = transform.localScale.y;
        float warningOffset = slimeHeight * 2f + 1f;
        // Initial offset only; UpdateDodgeWarningPosition sets the world position while the dodge
        // window runs.
        dodgeWarningIndicator.transform.localPosition = new Vector3(0f, warningOffset, 0f);

        // Example: with an X scale of 4 and a max scale of 2, the local scale becomes 0.02 × 2/4 =
        // 0.01, a world scale of 0.04. A scale-1 enemy keeps 0.02, so large enemies cannot inflate
        // the mark.
        float worldScaleX = Mathf.Max(0.01f, transform.lossyScale.x);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Configured maxima below 0.5 are raised to 0.5; 2 is used without a config.
        float maxWorldScale = Mathf.Min(worldScaleX,
            cfg != null ? Mathf.Max(0.5f, cfg.dodgeWarningMaxScale) : 2f);
        dodgeWarningScale = 0.02f * (maxWorldScale / worldScaleX);

        dodgeWarningLift = 0f;
        dodgeWarningIndicator.transform.localScale = Vector3.one * dodgeWarningScale;

        GameObject textObj = new GameObject("WarningText");
        textObj.transform.SetParent(dodgeWarningIndicator.transform, false);
        UnityEngine.UI.Text text = textObj.AddComponent<UnityEngine.UI.Text>();
        text.text = "!";
        text.fontSize = 80;
        text.fontStyle = FontStyle.Bold;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = new Color(1f, 0.9f, 0f);
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        // Falls back to an OS font when the built-in font cannot be loaded.
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (text.font == null) text.font = Font.CreateDynamicFontFromOSFont("Arial", 80);
        RectTransform textRT = textObj.GetComponent<RectTransform>();
        textRT.sizeDelta = new Vector2(2f, 1.5f);
        UnityEngine.UI.Outline outline = textObj.AddComponent<UnityEngine.UI.Outline>();
        outline.effectColor = Color.black;
        outline.effectDistance = new Vector2(3f, 3f);

        // The bounce coroutine ends by itself once the indicator is destroyed.
        StartCoroutine(DodgeWarningBounce());
    }

    protected void UpdateDodgeWarningPosition()
    {
        if (dodgeWarningIndicator == null || MainCam == null) return;

        // Copying the camera rotation makes the canvas face the camera.
        dodgeWarningIndicator.transform.rotation = MainCam.transform.rotation;

        // Uses the renderer bounds top when there is a renderer, otherwise an estimate from
        // position plus Y scale. The bob lift from the bounce coroutine is added on top.
        float slimeTop = enemyRenderer != null ? enemyRenderer.bounds.max.y : transform.position.y + transform.localScale.y;
        Vector3 warningPos = new Vector3(transform.position.x, slimeTop + 0.9f + dodgeWarningLift, transform.position.z);
        // The indicator is pulled toward the camera by half a unit plus part of the body size, so
        // it draws in front of the body.
        float depthOffset = 0.5f + (enemyRenderer != null ? enemyRenderer.bounds.extents.magnitude * 0.8f : 1.5f);
        warningPos -= MainCam.transform.forward * depthOffset;
        dodgeWarningIndicator.transform.position = warningPos;
    }

    IEnumerator DodgeWarningBounce()
    {
        if (dodgeWarningIndicator == null) yield break;
        float baseY = dodgeWarningIndicator.transform.localPosition.y;

        float elapsed = 0f;
        while (dodgeWarningIndicator != null)
        {
            elapsed += Time.deltaTime;
            // The lift runs from 0 to 0.3 at 12 rad/s; the scale pulse runs from 0.85 to 1.15 of
            // the base scale at 10 rad/s.
            dodgeWarningLift = Mathf.Abs(Mathf.Sin(elapsed * 12f)) * 0.3f;

            if (!PinsDodgeWarning)
            {
                Vector3 lp = dodgeWarningIndicator.transform.localPosition;
                lp.y = baseY + dodgeWarningLift;
                dodgeWarningIndicator.transform.localPosition = lp;
            }

            float scale = 1f + Mathf.Sin(elapsed * 10f) * 0.15f;
            dodgeWarningIndicator.transform.localScale = Vector3.one * dodgeWarningScale * scale;

            yield return null;
        }
    }

    protected void HideDodgeWarning()
    {
        if (dodgeWarningIndicator != null)
        {
            Destroy(dodgeWarningIndicator);
            dodgeWarningIndicator = null;
        }
    }

    /// <summary>Applies EVA dodge + flat damage reduction to incoming player damage. Returns 0 on dodge. Floor: 1 per surviving hit.</summary>
    protected float ApplyPlayerDefenses(float rawDamage)
    {
        // Without player stats the raw damage passes through unchanged.
        if (PlayerStats.Instance == null) return rawDamage;

        // Evasion is a percentage and is compared with a 0–100 roll; the tutorial's sure-hit mode
        // forces it to 0.
        float dodgeChance = TutorialRunController.SureHitActive ? 0f : PlayerStats.Instance.GetEvasionChance();
        if (UnityEngine.Random.Range(0f, 100f) < dodgeChance)
        {
            DamageNumbers.SpawnDodge(cachedPlayerTransform.position);
            if (PlayerStats.Instance != null)
                PlayerStats.Instance.AddStatXP((int)StatType.EVA, GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.evaXPPerDodge : 14f);
            return 0f;
        }

        float flatReduction = PlayerStats.Instance.GetDamageReduction();
        float dmg = rawDamage - flatReduction;
        // Example: 10 raw damage with 12 reduction gives -2, which becomes 1, so a hit that is not
        // dodged always deals at least 1.
        return Mathf.Max(1f, dmg);
    }

    /// <summary>
    /// Subclass hook; it is not called while aiSuppressedByExternal is set.
    /// </summary>
    protected virtual void UpdateAI() { }

    /// <summary>
    /// Pushes pos horizontally outside the tree's bark radius (+ entityRadius).
    /// Directional: uses a raycast from the tree center along the pos→center
    /// direction to find the exact collider surface; falls back to plain
    /// <see cref="TreeHealth.BarkRadius"/> math if the ray misses.
    /// </summary>
    public static void ClampOutsideTree(ref Vector3 pos, float entityRadius)
    {
        TreeHealth th = TreeHealth.Instance;
        if (th == null || th.BarkCollider == null) return;

        Vector3 center = th.transform.position;
        // The tree centre is moved to the enemy's height, so every distance below is horizontal.
        center.y = pos.y;

        Vector3 toPos = pos - center;
        float dist = toPos.magnitude;
        // An enemy exactly at the centre has no direction, so it is placed along +X just outside
        // the bark radius.
        if (dist < 0.001f)
        {
            pos = center + Vector3.right * (th.BarkRadius + entityRadius);
            return;
        }

        float clampRadius = th.BarkRadius + entityRadius + 1f;
        // Enemies more than one unit beyond the bark plus their radius are left alone and skip the
        // raycast.
        if (dist > clampRadius) return;

        Vector3 dir = toPos.normalized;

        // Raycast inward from well outside the tree to find the exact collider surface
        Vector3 rayOrigin = center + dir * (th.BarkRadius + 10f);
        // The ray starts 10 units outside the bark radius and reaches 15 units inward, far enough
        // to hit the collider surface on that side.
        Ray ray = new Ray(rayOrigin, -dir);
        if (th.BarkCollider.Raycast(ray, out RaycastHit hit, th.BarkRadius + 15f))
        {
            // Example: a surface hit 3.2 from the centre with radius 0.5 gives a safe distance of
            // 3.8; an enemy at 3.5 moves out to 3.8. The enemy is only ever pushed outward.
            float safeDist = Vector3.Distance(center, hit.point) + entityRadius + 0.1f;
            if (dist < safeDist) pos = center + dir * safeDist;
        }
        else
        {
            float safeDist = th.BarkRadius + entityRadius + 0.1f;
            if (dist < safeDist) pos = center + dir * safeDist;
        }
    }

    // ========== CACHED PLAYER ACCESS ==========
    void CachePlayerRefs(Transform playerRef)
    {
        // A null player leaves the old cache in place, so a missed lookup does not wipe working
        // references.
        if (playerRef == null) return;
        cachedPlayerTransform = playerRef;
        cachedPlayerHealth = playerRef.GetComponent<PlayerHealth>();
        cachedPlayerGO = playerRef.gameObject;
        cachedPlayerCollider = playerRef.GetComponent<Collider>();
    }

    protected float DistanceToSurface(GameObject target)
    {
        // ClosestPoint returns the position itself when it lies inside the collider, so
        // overlapping the player reads as distance 0.
        if (target == cachedPlayerGO && cachedPlayerCollider != null)
            return Vector3.Distance(transform.position, cachedPlayerCollider.ClosestPoint(transform.position));

        if (cachedTreeHealth != null && cachedTreeTransform != null && target == cachedTreeTransform.gameObject)
            return cachedTreeHealth.DistanceToBark(transform.position);

        // Checks in this order: the cached player, the cached tree, any tree, any collider, and
        // finally the centre-to-centre distance.
        TreeHealth th = target.GetComponent<TreeHealth>();
        if (th != null) return th.DistanceToBark(transform.position);

        Collider col = target.GetComponent<Collider>();
        if (col != null)
        {
            Vector3 close = col.ClosestPoint(transform.position);
            return Vector3.Distance(transform.position, close);
        }

        return Vector3.Distance(transform.position, target.transform.position);
    }

    protected float DistanceToSurface(Transform target) => DistanceToSurface(target.gameObject);

    protected void MoveTo(Vector3 destination)
    {
        targetPosition = destination;
        hasDestination = true;
        // An attack in progress keeps its Attacking state; only the destination is updated.
        if (CurrentState != EnemyState.Attacking)
            CurrentState = EnemyState.Moving;
    }

    protected virtual void UpdateMovement()
    {
        if (!hasDestination || CurrentState == EnemyState.Dead) return;

        // The direction is normalised before Y is zeroed, so a height difference to the target
        // shortens the horizontal step.
        Vector3 direction = (targetPosition - transform.position).normalized;
        direction.y = 0;

        // An active dodge slow halves speed.
        float effectiveSpeed = Time.time < slowEndTime ? moveSpeed * 0.5f : moveSpeed;

        Vector3 move = transform.position + direction * effectiveSpeed * Time.deltaTime;
        move.y = transform.position.y;
        float entityRadius = capsuleCollider != null ? capsuleCollider.radius * transform.lossyScale.x : 0.5f;
        // Each step is kept outside the tree's bark, so movement slides around the trunk instead
        // of entering it.
        ClampOutsideTree(ref move, entityRadius);
        transform.position = move;

        if (direction.magnitude > 0.1f)
        {
            Quaternion targetRotation = Quaternion.LookRotation(direction);
            // Turns about 8 × deltaTime of the way toward the heading each frame, for a smooth
            // turn rather than a snap.
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, 8f * Time.deltaTime);
        }

        // Arrival uses 3D distance with a 0.5 threshold and then returns the enemy to Idle.
        if (Vector3.Distance(transform.position, targetPosition) < 0.5f)
        {
            hasDestination = false;
            CurrentState = EnemyState.Idle;
        }
    }

    protected bool CanAttack() => Time.time >= lastAttackTime + attackCooldown && CurrentState != EnemyState.Dead;

    protected virtual void Attack(GameObject target)
    {
        // Calls during cooldown or after death are ignored.
        if (!CanAttack() || target == null) return;

        lastAttackTime = Time.time;
        CurrentState = EnemyState.Attacking;
        // Recorded so RunSanityCheck can end an attack state that was never closed.
        attackStateStartTime = Time.time;

        Vector3 lookDir = (target.transform.position - transform.position).normalized;
        lookDir.y = 0;
        if (lookDir.magnitude > 0.1f) transform.rotation = Quaternion.LookRotation(lookDir);

        StartCoroutine(AttackCoroutine(target));
        OnEnemyAttack?.Invoke(this, target);
    }

    protected virtual IEnumerator AttackCoroutine(GameObject target)
    {
        // Range is checked again after the wind-up, so a target that stepped out of range is
        // missed.
        yield return WaitCache.ThreeTenths;

        // Exits if the enemy died or was deactivated during the wait, so a pooled or dead body
        // never lands a hit.
        if (CurrentState == EnemyState.Dead || !gameObject.activeInHierarchy) yield break;

        if (target != null && DistanceToSurface(target) <= attackRange)
        {
            DealDamageTo(target);
            TriggerAttackEffect(target);
        }

        yield return WaitCache.ThreeTenths;

        if (CurrentState == EnemyState.Dead || !gameObject.activeInHierarchy) yield break;
        // Only after the recovery wait does the enemy return to Idle and become free to move.
        CurrentState = EnemyState.Idle;
    }

    protected virtual void DealDamageTo(GameObject target)
    {
        PlayerHealth playerHealth = target.GetComponent<PlayerHealth>();
        if (playerHealth != null)
        {
            // Player hits go through evasion and reduction.
            float finalDamage = ApplyPlayerDefenses(attackDamage);
            if (finalDamage > 0) playerHealth.TakeDamage(finalDamage, transform);
            return;
        }

        TreeHealth treeHealth = target.GetComponent<TreeHealth>();
        if (treeHealth != null)
        {
            // Tree hits take raw attack damage.
            treeHealth.TakeDamage(attackDamage);
            return;
        }

    }

    protected virtual void TriggerAttackEffect(GameObject target)
    {
        if (enemyRenderer != null && gameObject.activeInHierarchy)
            StartCoroutine(AttackFlashEffect());

        if (target != null)
        {
            Vector3 hitDir = (target.transform.position - transform.position).normalized;
            hitDir.y = 0f;
            if (hitDir.sqrMagnitude < 0.01f) hitDir = transform.forward;
            // Offset out by the enemy's size, at least 0.5, so the effect appears at the bite
            // point.
            float size = Mathf.Max(0.5f, transform.localScale.x * 1.1f);
            BiteVFX.Spawn(transform.position + hitDir * size + Vector3.up * transform.localScale.y * 0.6f,
                hitDir, transform.localScale.x * 2.5f);
        }
    }

    /// <summary>
    /// Hook for turning this enemy onto the player. The base implementation is a no-op;
    /// subclasses that have an aggro concept override it.
    /// </summary>
    public virtual void AggroOnPlayer()
    {
    }

    /// <summary>
    /// Damage entrypoint for sources that must NOT force mob aggro on the player.
    /// Base implementation is a passthrough to <see cref="TakeDamage(float)"/>.
    /// </summary>
    public virtual void TakeDamageNoAggro(float damageAmount)
    {
        // With no aggro in the base class both entry points behave the same; subclasses that
        // override TakeDamage get their version here too.
        TakeDamage(damageAmount);
    }

    /// <summary>
    /// Instantly interrupts the enemy. <see cref="Update"/> holds both movement and attacks while
    /// <see cref="IsStunned"/> is true; on recovery the destination is cleared and velocity reset.
    /// </summary>
    public virtual void Stun(float duration)
    {
        // Example: with a 5 s cap, a 9 s stun becomes 5 s before any perk bonus is added.
        duration = Mathf.Min(duration, maxStunDuration);

        // Bosses are stunned only when a PerkManager exists and reports positive effectiveness.
        // Example: 2 s at effectiveness 0.5 plus a 0.3 bonus gives 1.3 s.
        if (isBoss && duration >= 0.1f)
        {
            if (PerkManager.Instance == null) return;
            float effectiveness = PerkManager.Instance.GetBossStunEffectiveness();
            if (effectiveness <= 0f) return;
            duration *= effectiveness;
            duration += PerkManager.Instance.GetStunStoneBonus();
        }
        else if (!isBoss && duration >= 0.1f)
        {
            // During stun i-frames a normal enemy ignores new stuns unless the perk reduction
            // reaches 1 or more.
            if (Time.time < stunIframeEnd)
            {
                float redux = PerkManager.Instance != null ? PerkManager.Instance.GetStunIframeReduction(false) : 0f;
                if (redux < 1f) return;
            }
            if (PerkManager.Instance != null)
                duration += PerkManager.Instance.GetStunStoneBonus();
        }

        // A new stun only extends the current one and never shortens it. Stuns under 0.1 s skip
        // the perk gates above and start no i-frames.
        float newEnd = Time.time + duration;
        if (newEnd > stunEndTime)
        {
            stunEndTime = newEnd;
            if (duration >= 0.1f)
            {
                float iframe = stunIframeDuration;
                if (PerkManager.Instance != null)
                    iframe *= (1f - PerkManager.Instance.GetStunIframeReduction(isBoss));
                // I-frames begin when the stun ends. Example: 0.5 s at a 40% reduction blocks
                // re-stuns for 0.3 s after recovery.
                stunIframeEnd = newEnd + iframe;
            }
        }

        if (rb != null && !rb.isKinematic)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    public bool IsStunned => Time.time < stunEndTime;

    public bool GetIsBoss() => isBoss;

    /// <summary>
    /// Exposes an armor/shield pool to the enemy bar (<see cref="MobDamageBarRenderer"/>).
    /// Returns <c>false</c> when this enemy has none (the default).
    /// </summary>
    public virtual bool TryGetShield(out float current, out float max, out Color color)
    {
        // Base enemies have no shield, so callers draw only health.
        current = 0f;
        max = 0f;
        color = Color.clear;
        return false;
    }

    /// <summary>Mana damage with the basic hit VFX; credits a kill to mana.</summary>
    public virtual void TakeDamageFromMana(float damageAmount)
    {
        // The mana flag is set before damage, so a killing blow credited to mana awards INT XP in
        // Die.
        lastHitWasMana = true;
        TakeDamageInternal(damageAmount, HitEffectType.Basic);
    }

    /// <summary>Mana damage with a specific hit VFX; credits a kill to mana.</summary>
    public virtual void TakeDamageFromMana(float damageAmount, HitEffectType hitEffect)
    {
        lastHitWasMana = true;
        TakeDamageInternal(damageAmount, hitEffect);
    }

    /// <summary>Non-mana damage with a specific hit VFX.</summary>
    public virtual void TakeDamage(float damageAmount, HitEffectType hitEffect)
    {
        lastHitWasMana = false;
        TakeDamageInternal(damageAmount, hitEffect);
    }

    /// <summary>Non-mana damage with the basic hit VFX.</summary>
    public virtual void TakeDamage(float damageAmount)
    {
        lastHitWasMana = false;
        TakeDamageInternal(damageAmount, HitEffectType.Basic);
    }

    /// <summary>Damage without hit VFX; the damage number still shows.</summary>
    public virtual void TakeDamageNoVFX(float damageAmount, bool isMana = false)
    {
        lastHitWasMana = isMana;
        // Skips hit effects but still spawns the damage number.
        TakeDamageInternal(damageAmount, HitEffectType.Basic, true);
    }

    /// <summary>Damage without hit VFX and without a damage number.</summary>
    public virtual void TakeDamageSilent(float damageAmount, bool isMana = false)
    {
        lastHitWasMana = isMana;
        // Skips both effects and the number; health, events and death still run.
        TakeDamageInternal(damageAmount, HitEffectType.Basic, true, true);
    }

    /// <summary>Optional pre-hit blocker. Subclasses can choose to ignore certain sources
    /// entirely while still revealing that they were hit. Base behavior: allow all damage.</summary>
    protected virtual bool ShouldBlockIncomingDamage(HitEffectType hitEffect, bool suppressVFX) => false;

    public virtual bool CastsSquareShadow => false;

    /// <summary>
    /// World-space XZ radius of this enemy's collider, used to anchor damage numbers to the
    /// target's actual visual edge rather than a constant radius — a boss's collider is
    /// wildly different in size from a normal slime's.
    /// </summary>
    public virtual float GetXZColliderRadius()
    {
        if (capsuleCollider != null)
        {
            // Bounds are world-space, so scale and rotation are already included; the wider
            // horizontal half-extent is used.
            Vector3 ext = capsuleCollider.bounds.extents;
            return Mathf.Max(ext.x, ext.z);
        }
        return 0.5f * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
    }

    /// <summary>
    /// World position for the 3D hit-effect bursts: the surface point on the enemy collider
    /// in the direction of the player, at the collider's center height.
    /// </summary>
    public Vector3 GetHitEffectSurfacePosition()
    {
        Vector3 center;
        float surfaceRadius;
        if (capsuleCollider != null)
        {
            Bounds b = capsuleCollider.bounds;
            // Without a capsule the centre and radius are estimated from the transform's scale.
            center = b.center;
            surfaceRadius = Mathf.Max(b.extents.x, b.extents.z);
        }
        else
        {
            float height = transform.localScale.y * 0.5f;
            center = transform.position + Vector3.up * height;
            surfaceRadius = 0.5f * transform.lossyScale.x;
        }

        if (cachedPlayerTransform != null)
        {
            Vector3 toPlayer = cachedPlayerTransform.position - center;
            toPlayer.y = 0f;
            // Pushes 0.3 past the surface toward the player; a player directly above falls back to
            // the centre.
            if (toPlayer.sqrMagnitude > 0.01f)
                return center + toPlayer.normalized * (surfaceRadius + 0.3f);
        }

        return center;
    }

    protected virtual void PlayBlockedFeedback()
    {
        if (HitEffectManager.Instance != null)
        {
            // The burst is at least 0.8 in size and grows with the enemy's scale.
            float size = Mathf.Max(0.8f, transform.localScale.x * 1.2f);
            HitEffectManager.Instance.SpawnHit(GetHitEffectSurfacePosition(), HitEffectType.Magic, size);
        }
        // Pitch-wobbled: a stream of blocked hits reads as texture instead of one identical tick per hit.
        SFXManager.Instance?.PlayPitched(SFXType.WindHit, 0.25f, 0.65f);
    }

    protected virtual void TakeDamageInternal(float damageAmount, HitEffectType hitEffect, bool suppressVFX = false, bool suppressNumber = false)
    {
        bool bypassDeath = false;

        // Hits on a dead enemy are discarded unless the fatality window is open. Hits in that
        // window skip health changes and Die, but still show feedback.
        if (CurrentState == EnemyState.Dead)
        {
            if (!IsInFatalityWindow) return;
            bypassDeath = true;
        }

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // One-shot mode kills at once on any positive damage, before spawn protection and status
        // checks.
        if (!bypassDeath && cfg != null && cfg.oneShotKills && damageAmount > 0f)
        {
            DamageLandedCounter++;
            currentHealth = 0f;
            Die();
            return;
        }

        // Spawn protection discards the hit with no feedback at all.
        if (IsEjectInvulnerable)
        {
            DamageBlockedCounter++;
            return;
        }

        // Structural invulnerability. Discarded before any damage
        // math or feedback — a phase that can't be hurt shows no damage number.
        if (CurrentStatus == EnemyStatus.Invulnerable)
        {
            DamageBlockedCounter++;
            if (!suppressVFX) PlayBlockedFeedback();
            return;
        }

        // Subclass blocks show the same blocked feedback as Invulnerable.
        if (ShouldBlockIncomingDamage(hitEffect, suppressVFX))
        {
            DamageBlockedCounter++;
            if (!suppressVFX) PlayBlockedFeedback();
            return;
        }

        // Example: 20 damage with a 1.5 taken multiplier and a global multiplier of 2 gives 60; a
        // crit at the default multiplier of 2 makes it 120.
        damageAmount *= incomingDamageMult;
        if (OmniDamageMultiplier != 1f)
            damageAmount *= OmniDamageMultiplier;

        bool isCrit = false;
        if (damageAmount > 0f && PlayerStats.Instance != null)
        {
            float critChance = PlayerStats.Instance.GetCritChance();
            // Crit chance is a 0–1 fraction compared with Random.value, unlike evasion, which is
            // rolled out of 100.
            if (critChance > 0f && UnityEngine.Random.value < critChance)
            {
                isCrit = true;
                damageAmount *= cfg != null ? cfg.critMultiplier : 2f;
            }
        }

        // Only positive hits count as landed; zero damage still shows a number below.
        if (damageAmount > 0f) DamageLandedCounter++;

        if (!bypassDeath)
        {
            // Health, flash, events, ledger and bar are updated only for a living enemy.
            lastDamageAmount = damageAmount;
            currentHealth = Mathf.Max(0f, currentHealth - damageAmount);
            StartCoroutine(DamageFlashEffect());
            OnEnemyDamaged?.Invoke(this, damageAmount);
            RunLedger.Instance?.NoteDamageDealt(damageAmount);
            MobDamageBarRenderer.NotifyDamaged(this, damageAmount);
        }

        // Anchor the damage number just above the enemy's own HP/shield bar.
        float numberAnchorY = float.NegativeInfinity;
        // Without a bar the anchor stays at negative infinity, which DamageNumbers receives as is.
        if (MobDamageBarRenderer.TryGetBarTopY(this, out float barTopY))
        {
            numberAnchorY = barTopY + (cfg != null ? cfg.mobBarNumberGap : 0.05f);
        }
        if (!suppressNumber) DamageNumbers.Spawn(transform.position, damageAmount, isCrit, GetInstanceID(), numberAnchorY, GetXZColliderRadius());

        if (!suppressVFX && HitEffectManager.Instance != null)
            HitEffectManager.Instance.SpawnHit(GetHitEffectSurfacePosition(), hitEffect);


        // Only meaningful hits shake the camera.
        if (damageAmount >= 15f)
            HitJuice.Shake(0.1f + damageAmount * 0.005f, 0.1f);
        // Hit-stop fires on crits or once StunStone has at least 10 stacks, throttled by the
        // config's minimum gap.
        if (damageAmount > 0f)
        {
            System.Boolean stunStoneFx = PerkManager.Instance != null
                                   && PerkManager.Instance.GetStacks(PerkType.StunStone) >= 10;
            
            if (isCrit || stunStoneFx)
            {
                HitJuice.HitStopThrottled(cfg != null ? cfg.critFreezeDuration : 0.05f,
                                          cfg != null ? cfg.critFreezeMinGap : 1f);
            }
        }

        // Die runs once per life, when health reaches 0; fatality-window hits cannot trigger it
        // again.
        if (!bypassDeath && currentHealth <= 0f) Die();
    }

    protected virtual void Die()
    {
        // Removed first, so any code reading the live list during death events no longer sees this
        // enemy.
        activeEnemies.Remove(this);
        CurrentState = EnemyState.Dead;
        hasDestination = false;
        HideDodgeWarning();
        ShowStunStars(false);

        if (isBoss)
            SFXManager.Instance?.Play(SFXType.BossDeath, 0.8f);
        else
            SFXManager.Instance?.Play(SFXType.EnemyDeath, 0.35f);

        if (isBoss) HitJuice.HitStop(GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.bossKillFreezeDuration : 0.1f);
        // Loot drops before the kill count, mana XP and the death event.
        DropLoot();

        if (GameManager.Instance != null)
            GameManager.Instance.AddEnemyKilled();

        if (lastHitWasMana && PlayerStats.Instance != null)
            PlayerStats.Instance.AddStatXP((int)StatType.INT, GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.intXPPerManaKill : 27f);

        OnEnemyDeath?.Invoke(this);

        if (isBoss && QuestSystem.Instance != null)
            QuestSystem.Instance.NotifyBossKilled();

        EnemyPhysics ep = GetComponent<EnemyPhysics>();
        // When EnemyPhysics starts a death smash it takes over, and the fatality window, death
        // effects and death sequence below are skipped.
        if (ep != null && ep.TryStartDeathSmash(lastDamageAmount)) return;

        // Must come before TriggerDeathEffects, because DisableColliderForDeath checks whether the
        // window is open.
        OpenFatalityWindow();
        TriggerDeathEffects();
        StartDeathSequence();
    }

    /// <summary>Opens the post-lethal window that lets a perk-fired strike land.
    /// Respects the <see cref="GameBalanceConfig.fatalityWindowEnabled"/> and
    /// <see cref="GameBalanceConfig.fatalityWindowDuration"/> tuning levers.</summary>
    protected void OpenFatalityWindow()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        // Without a config the window is 0.3 s; a disabled or zero-length window leaves it closed.
        if (cfg != null && !cfg.fatalityWindowEnabled) return;
        float windowLength = cfg != null ? cfg.fatalityWindowDuration : 0.3f;
        if (windowLength <= 0f) return;
        fatalityWindowEnd = Time.time + windowLength;
    }

    /// <summary>True when this enemy can be pulled; false for immovable ones.</summary>
    public virtual bool CanBePulled => !IsImmovable;

    /// <summary>True for enemies that stay out of soft crowd separation. Base: false.</summary>
    public virtual bool RefusesSoftSeparation => false;

    /// <summary>While the fatality window is open the collider becomes a trigger and is
    /// disabled once the window closes; otherwise it is disabled at once.</summary>
    protected void DisableColliderForDeath()
    {
        if (capsuleCollider == null) return;
        // A trigger collider still lets overlap-based strikes find the body while it no longer
        // blocks movement.
        if (IsInFatalityWindow)
        {
            capsuleCollider.isTrigger = true;
            StartCoroutine(CloseFatalityWindowRoutine());
            return;
        }
        capsuleCollider.enabled = false;
    }

    IEnumerator CloseFatalityWindowRoutine()
    {
        while (IsInFatalityWindow) yield return null;
        // The closing routine also clears the trigger flag so the next pooled life starts with a
        // solid collider.
        if (capsuleCollider != null) { capsuleCollider.isTrigger = false; capsuleCollider.enabled = false; }
    }

    Material cachedMaterial;

    protected virtual void OnDestroy()
    {
        // Destroys the material copy made by SetupSlimeMaterial.
        if (cachedMaterial != null)
        {
            Destroy(cachedMaterial);
            cachedMaterial = null;
        }
    }

    protected virtual void StartDeathSequence()
    {
        IEnemyAnimator anim = GetComponentInChildren<IEnemyAnimator>();
        if (anim != null)
        {
            anim.SetMoving(false);
            // The death animation or effect calls ReturnToPool when it finishes.
            anim.PlayDeath(() => ReturnToPool());
        }
        else
        {
            DeathEffectUtil.Play(gameObject, () => ReturnToPool());
        }
    }

    protected virtual void TriggerDeathEffects()
    {
        // Greys out the body through MaterialHelper, then disables the collider and spawns the
        // death burst half a unit up.
        if (enemyRenderer != null)
            MaterialHelper.SetBaseColor(enemyRenderer, new Color(0.5f, 0.5f, 0.5f, 1f));

        DisableColliderForDeath();
        HitEffectManager.Instance?.SpawnEnemyDeathBurst(transform.position + Vector3.up * 0.5f);
    }

    protected virtual void DropLoot()
    {
        Vector3 dropPos = transform.position;
        SpawnXPOrb(dropPos, experienceValue);
        // Roamers drop only the XP orb.
        if (isRoamer) return; // Roamers: XP orb only — no cores/potions/samples

        GameBalanceConfig cfg = GameBalanceConfig.Instance;

        // The integer Random.Range excludes its upper bound, so the +1 makes the maximum
        // reachable; the defaults give 3 to 8 cores.
        int coreDrop = Random.Range(cfg != null ? cfg.coreDropMin : 3, (cfg != null ? cfg.coreDropMax : 8) + 1);
        SpawnMonsterCore(dropPos, coreDrop);

        float magicPotionChance = GetPotionDropChance();
        // A base chance of 0 skips the roll entirely.
        if (magicPotionChance > 0f && Random.value < magicPotionChance)
            PotionPickup.SpawnAt(dropPos);

        TryDropQuestSample(dropPos);
    }

    /// <summary>Probability this enemy drops a Magic Potion on death. Base: 0.</summary>
    protected virtual float GetPotionDropChance() => 0f;

    /// <summary>Rolls a quest sample drop unless the tutorial suppresses it for this enemy.
    /// The per-source rates live in <see cref="ContractSystem.RollSampleDrop"/>.</summary>
    protected void TryDropQuestSample(Vector3 dropPos)
    {
        if (TutorialRunController.SampleSuppressedFor(this)) return;
        QuestSampleSource sampleSource = GetQuestSampleSource();
        if (sampleSource == QuestSampleSource.None) return;
        ContractSystem.RollSampleDrop(sampleSource, dropPos);
    }

    /// <summary>Which sample roll applies on this enemy's death: bosses, the slime
    /// families (PlayerHunterAI/TreeAttackerAI), or none.</summary>
    protected virtual QuestSampleSource GetQuestSampleSource()
    {
        // A BossBehavior component counts as a boss source even when isBoss is false.
        if (isBoss || GetComponent<BossBehavior>() != null) return QuestSampleSource.BossSlime;
        if (this is PlayerHunterAI || this is TreeAttackerAI) return QuestSampleSource.SlimeFamily;
        return QuestSampleSource.None;
    }

    void SpawnXPOrb(Vector3 position, int xpValue)
    {
        if (PoolManager.Instance != null)
        {
            // A pooled orb is reinitialised at the drop point; a new orb is created 0.5 above it
            // only when no pool or orb is available.
            GameObject orbObj = PoolManager.Instance.GetXPOrb();
            if (orbObj != null)
            {
                orbObj.GetComponent<XPOrb>().ReinitFromPool(position, xpValue);
                orbObj.SetActive(true);
                return;
            }
        }
        GameObject xpOrb = new GameObject("XPOrb");
        xpOrb.transform.position = position + Vector3.up * 0.5f;
        xpOrb.AddComponent<XPOrb>().SetXPValue(xpValue);
    }

    void SpawnMonsterCore(Vector3 position, int coreValue)
    {
        if (PoolManager.Instance != null)
        {
            // Same pool-first pattern as the XP orb.
            GameObject coreObj = PoolManager.Instance.GetMonsterCore();
            if (coreObj != null)
            {
                coreObj.GetComponent<MonsterCore>().ReinitFromPool(position, coreValue);
                coreObj.SetActive(true);
                return;
            }
        }
        GameObject core = new GameObject("MonsterCore");
        core.transform.position = position + Vector3.up * 0.5f;
        core.AddComponent<MonsterCore>().SetCoreValue(coreValue);
    }

    protected IEnumerator RemoveAfterDelay(float delay)
    {
        // Over 0.6 s of unscaled time the body widens and flattens. Example: at t = 0.5, X becomes
        // 1.25 × 0.75 ≈ 0.94 of the start and Y becomes 0.75² ≈ 0.56; the tint fades to
        // transparent white. It then destroys the object rather than pooling it.
        Vector3 startScale = transform.localScale;
        float elapsed = 0f;
        float duration = 0.6f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = elapsed / duration;

            float squashX = Mathf.Lerp(1f, 1.5f, t);
            float squashY = Mathf.Lerp(1f, 0f, t * t);
            float volumeScale = Mathf.Lerp(1f, 0f, t * t);
            transform.localScale = new Vector3(
                startScale.x * squashX * volumeScale,
                startScale.y * squashY * squashY,
                startScale.z * squashX * volumeScale
            );

            if (enemyRenderer != null)
                SetBaseColor(new Color(1f, 1f, 1f, Mathf.Lerp(1f, 0f, t)));

            yield return null;
        }

        Destroy(gameObject);
    }

    /// <summary>Re-applies the health-tier tint immediately (used by bosses which
    /// don't go through UpdateVisualState on every state change).</summary>
    public void RefreshVisualColor() => UpdateVisualState();

    protected virtual void UpdateVisualState()
    {
        if (enemyRenderer == null) return;
        // Example: at half health the colour is halfway from red to white, (1, 0.5, 0.5); Moving
        // adds 30% yellow on top.
        float hpPct = currentHealth / maxHealth;
        Color brightNow = Color.Lerp(new Color(1f, 0f, 0f, 1f), Color.white, hpPct);

        switch (CurrentState)
        {
            case EnemyState.Idle:
                SetBaseColor(brightNow);
                break;
            case EnemyState.Moving:
                SetBaseColor(Color.Lerp(brightNow, Color.yellow, 0.3f));
                break;
            case EnemyState.Attacking:
                SetBaseColor(Color.red);
                break;
            case EnemyState.Dead:
                SetBaseColor(Color.gray);
                break;
        }
    }

    protected IEnumerator DamageFlashEffect()
    {
        if (enemyRenderer == null) yield break;
        // A pale flash that UpdateVisualState replaces with the state colour after the wait.
        SetBaseColor(new Color(1f, 0.9f, 0.9f, 1f));
        yield return WaitCache.EightHundredths;
        UpdateVisualState();
    }

    protected IEnumerator AttackFlashEffect()
    {
        if (enemyRenderer == null) yield break;
        // An orange flash with the same restore pattern.
        SetBaseColor(new Color(1f, 0.8f, 0f, 1f));
        yield return WaitCache.Fifth;
        UpdateVisualState();
    }

    public float GetHealthPercentage() => currentHealth / maxHealth;
    public float CurrentHealth => currentHealth;
    public float MaxHealth => maxHealth;
    public float MoveSpeed => moveSpeed;
    /// <summary>
    /// Unlike IDamageable.IsAlive, this ignores the fatality window.
    /// </summary>
    public bool IsAlive() => CurrentState != EnemyState.Dead;
    public Vector3 GetPosition() => transform.position;
    public Transform GetCurrentTarget() => currentTarget;
    public float GetAttackRange() => attackRange;
    public float GetAttackDamage() => attackDamage;
    public int GetWaveNumber() => waveNumber;

    protected virtual void OnDrawGizmosSelected()
    {
        // Editor view of attack range in red and touch range in yellow; these are centre radii,
        // while gameplay measures to surfaces.
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, attackRange);
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, touchRange);
    }

    // ========== SLOW DEBUFF ==========
    float slowEndTime;

    // ========== STUN SYSTEM ==========
    protected EnemyColorTier colorTier;
    /// <summary>
    /// Stun end time on the scaled clock; IsStunned compares against it.
    /// </summary>
    float stunEndTime;
    bool wasStunned;
    protected bool isBoss;
    /// <summary>
    /// Cap on any single stun, replaced by the config value in Awake.
    /// </summary>
    float maxStunDuration = 5f;
    float stunIframeEnd;
    float stunIframeDuration = 0.5f;

    /// <summary>
    /// Static tallies shared by all enemies; only this class changes them.
    /// </summary>
    public static int DamageLandedCounter { get; private set; }
    public static int DamageBlockedCounter { get; private set; }
    /// <summary>
    /// Global multiplier applied to every hit after incomingDamageMult; 1 skips the multiply.
    /// </summary>
    public static float OmniDamageMultiplier = 1f;
    protected static void NoteLandedHit() => DamageLandedCounter++;

    /// <summary>
    /// -1 means no spawn point is assigned; it is reset to -1 on pool reuse.
    /// </summary>
    [System.NonSerialized] public int spawnPointIndex = -1;
}
