/*
 * Moves the player each frame from stick, keyboard or touch input: it turns toward the input,
 * moves a CharacterController at a speed chosen by SPD-stat tiers, adds any active shove, then
 * clamps the position into the arena and pins its height. Update runs HandleInput, which sets
 * moveDirection and isMoving, before UpdateMovement consumes them, and applies the arena clamp
 * last so neither input nor shove can leave the arena. Once per second, if the flat position moved
 * more than 0.5 units, SPD XP is awarded. Other code can stun (Shock), push (Shove), trigger a
 * dodge burst, clear input or reset the player for a new run. The controller also drives the
 * Animator's Speed parameter and a flat facing arrow.
 */
using UnityEngine;

public class PlayerController3D : MonoBehaviour
{
    public static PlayerController3D Instance { get; private set; }
    
    private Vector3 moveDirection;
    private Vector3 lastMoveDirection;
    private CharacterController characterController;
    /// <summary>
    /// Used only when no GameBalanceConfig exists; Awake overwrites it from the config.
    /// </summary>
    private float arenaHalfSize = 49f;
    /// <summary>
    /// Starts far in the past so the dodge check in UpdateMovement begins false.
    /// </summary>
    private float dodgeBurstEndTime = -999f;
    private bool isMoving = false;
    private float spdXPTimer = 0f;
    private Vector3 lastSPDPosition;

    /// <summary>
    /// Set together with lastMoveDirection while moving, but only this one is cleared by a shock.
    /// </summary>
    private Vector3 lastInputDirection;

    private float dodgeBurstSpeed;

    // Input is ignored until this unscaled time, set by ClearInput.
    private float inputResumeTime;
    
    /// <summary>
    /// Serves both as the stick dead zone and as the seconds of ignored input after ClearInput.
    /// </summary>
    private const float INPUT_GRACE_PERIOD = 0.15f;
    private float stickMagnitude;
    
    /// <summary>
    /// Degrees per second; Awake may replace it from the config.
    /// </summary>
    private float rotationSpeed = 720f;
    private float speedMultiplier = 1f;

    private static readonly int AnimSpeed = Animator.StringToHash("Speed");

    private GameObject directionArrow;
    private Animator characterAnimator;

    public System.Action<Vector3> OnMove;
    public System.Action<bool> OnMovementStateChanged;

    void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
        {
            // Unlike PetSystem, a duplicate controller destroys its whole GameObject.
            Destroy(gameObject);
            return;
        }

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg != null)
        {
            arenaHalfSize = cfg.arenaHalfSize;
            rotationSpeed = cfg.playerRotationSpeed;
        }
        characterController = GetComponent<CharacterController>();
        lastSPDPosition = transform.position;

        CreateDirectionArrow();
        characterAnimator = GetComponentInChildren<Animator>();
    }

    void Start()
    {
        // Without a CharacterController the shadow is registered with radius 0.
        BlobShadowRenderer.Register(transform, characterController != null ? characterController.radius : 0f);
        if (CharacterSkinManager.Instance != null)
        {
            // Subscribes so the animator follows skin swaps; OnDestroy removes the handler.
            CharacterSkinManager.Instance.OnSkinChanged += HandleSkinChanged;
            if (CharacterSkinManager.Instance.CurrentAnimator != null)
                characterAnimator = CharacterSkinManager.Instance.CurrentAnimator;
        }
    }

    void OnDestroy()
    {
        if (CharacterSkinManager.Instance != null)
            CharacterSkinManager.Instance.OnSkinChanged -= HandleSkinChanged;
    }

    private void HandleSkinChanged(CharacterSkinDef skin)
    {
        // Falls back to any child Animator when the skin manager is gone.
        characterAnimator = CharacterSkinManager.Instance != null
            ? CharacterSkinManager.Instance.CurrentAnimator
            : GetComponentInChildren<Animator>();
    }

    void Update()
    {
        HandleInput();
        UpdateMovement();
        ApplyShove();
        ApplyArenaConstraints();
        
        // Uses scaled time, so no SPD XP accrues while the game is paused by timeScale.
        spdXPTimer += Time.deltaTime;
        if (spdXPTimer >= 1f)
        {
            // Subtracting keeps the remainder, so long frames do not drift the one-second
            // sampling.
            spdXPTimer -= 1f;
            Vector3 currentPos = transform.position;
            Vector3 currentFlat = new Vector3(currentPos.x, 0, currentPos.z);
            Vector3 lastFlat = new Vector3(lastSPDPosition.x, 0, lastSPDPosition.z);

            // Measures net flat distance over the whole last second, so shoves and dodge bursts
            // count as movement too.
            if (Vector3.Distance(currentFlat, lastFlat) > 0.5f)
            {
                if (PlayerStats.Instance != null)
                {
                    // config.spdXPPerSecond SPD XP for each second spent moving.
                    GameBalanceConfig cfg = GameBalanceConfig.Instance;
                    PlayerStats.Instance.AddStatXP((int)StatType.SPD, cfg != null ? cfg.spdXPPerSecond : 4.7f);
                }
            }
            // The sample point is refreshed every second whether or not XP was given.
            lastSPDPosition = currentPos;
        }
    }
    
    private void HandleInput()
    {
        // Grace window after ClearInput.
        if (Time.unscaledTime < inputResumeTime)
        {
            // Clears movement without firing OnMovementStateChanged, unlike the normal path below.
            moveDirection = Vector3.zero;
            isMoving = false;
            return;
        }
        // Shocked: input is off until the stun lifts.
        if (IsShocked)
        {
            moveDirection = Vector3.zero;
            // A shock also clears lastInputDirection, which the other early exits keep.
            lastInputDirection = Vector3.zero;
            isMoving = false;
            return;
        }
        
        // Tutorial movement lock.
        if (TutorialRunController.MovementLocked)
        {
            moveDirection = Vector3.zero;
            isMoving = false;
            return;
        }
        
        Vector2 inputVector;
        if (GameInputManager.Instance != null)
        {
            inputVector = GameInputManager.Instance.MoveInput;
        }
        else
        {
            inputVector = Vector2.zero;
        }

        // Stick readings under 0.15 count as zero, so drift does not move the player.
        if (inputVector.magnitude < INPUT_GRACE_PERIOD)
        {
            inputVector = Vector2.zero;
        }

        float h = inputVector.x;
        float v = inputVector.y;

        Vector3 keyboardDirection = new Vector3(h, 0, v);
        
        Vector3 dir;
        if (TouchJoystick.Instance != null && TouchJoystick.Instance.IsActive())
        {
            Vector2 touchInput = TouchJoystick.Instance.GetInput();
            Vector3 touchDir = new Vector3(touchInput.x, 0, touchInput.y);
            
            // Whichever of device input or touch joystick has the larger magnitude wins outright;
            // the two are never added.
            if (keyboardDirection.magnitude > touchDir.magnitude)
            {
                dir = keyboardDirection;
            }
            else
            {
                dir = touchDir;
            }
        }
        else
        {
            dir = keyboardDirection;
        }
        
        // Clamped to 1 so a diagonal keyboard vector (about 1.41) runs no faster than a full
        // stick. GetTieredSpeed reads this value.
        stickMagnitude = Mathf.Clamp01(dir.magnitude);
        
        if (stickMagnitude > 0.1f)
        {
            moveDirection = dir.normalized;
        }
        else
        {
            moveDirection = Vector3.zero;
        }
        
        bool wasMoving = isMoving;
        // moveDirection is either normalized or zero, so this is effectively a nonzero check.
        isMoving = moveDirection.magnitude > 0.1f;
        if (wasMoving != isMoving)
        {
            OnMovementStateChanged?.Invoke(isMoving);
        }
        
        if (isMoving)
        {
            // Kept after stopping, so GetMoveDirection still reports the last heading while idle.
            lastMoveDirection = moveDirection;
            lastInputDirection = moveDirection;
        }
    }
    
    private void UpdateMovement()
    {
        if (!isMoving)
        {
            if (characterController != null)
            {
                // A small downward move each idle frame keeps the controller pressed to the
                // ground.
                characterController.Move(new Vector3(0, -0.1f, 0));
            }
            UpdateAnimator(0f);
            return;
        }
        
        Quaternion targetRotation = Quaternion.LookRotation(moveDirection, Vector3.up);
        // At 720°/s a half turn takes 0.25 s. Movement follows the input at once, while the body
        // catches up.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, rotationSpeed * Time.deltaTime);
        
        float speed;
        float animNorm;
        // An active dodge burst replaces tiered speed entirely and shows the full run animation.
        if (Time.time < dodgeBurstEndTime)
        {
            speed = dodgeBurstSpeed;
            animNorm = 1f;
        }
        else
        {
            speed = GetTieredSpeed(out animNorm);
        }
        
        Vector3 velocity = moveDirection * speed * Time.deltaTime;
        // Fixed vertical step per frame, not scaled by deltaTime.
        velocity.y = -0.1f;
        
        if (characterController != null)
        {
            characterController.Move(velocity);
        }

        OnMove?.Invoke(moveDirection);
        UpdateAnimator(animNorm);
    }

    private void UpdateAnimator(float animNorm)
    {
        if (characterAnimator == null) return;
        // Damping of 0.1 s smooths the Speed parameter between tiers.
        characterAnimator.SetFloat(AnimSpeed, animNorm, 0.1f, Time.deltaTime);
    }

    /// <summary>Scales run speed, clamped to 0.1–2.</summary>
    public void SetSpeedMultiplier(float mult) => speedMultiplier = Mathf.Clamp(mult, 0.1f, 2f);

    // Shove: a forced slide along a world direction for `seconds`
    // (distance / seconds); input still steers on top of it.
    private Vector3 shoveVelocity;
    private float shoveUntil = -999f;
    /// <summary>
    /// Both start in the past, so no shove or shock is active at spawn.
    /// </summary>
    private float shockedUntil = -999f;

    /// <summary>While shocked the player can't move or take input.</summary>
    public bool IsShocked => Time.time < shockedUntil;

    public void Shock(float seconds)
    {
        if (seconds <= 0f) return;
        // Max means a new shock can only lengthen an existing stun, never shorten it.
        shockedUntil = Mathf.Max(shockedUntil, Time.time + seconds);
    }

    public void Shove(Vector3 direction, float distance, float seconds)
    {
        direction.y = 0f;
        // The vertical part is dropped first, and a zero direction, distance or duration is
        // ignored.
        if (direction.sqrMagnitude < 0.0001f || distance <= 0f || seconds <= 0f) return;
        // For example, 3 units over 0.5 s gives 6 units per second.
        shoveVelocity = direction.normalized * (distance / seconds);
        // A new shove replaces any running one instead of stacking.
        shoveUntil = Time.time + seconds;
    }

    private void ApplyShove()
    {
        if (characterController == null || Time.time >= shoveUntil) return;
        // A separate Move call, so the shove adds to input movement rather than replacing it.
        characterController.Move(shoveVelocity * Time.deltaTime);
    }
    
    private float GetTieredSpeed(out float animNorm)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int spd = PlayerStats.Instance != null ? PlayerStats.Instance.TotalSPD : 0;
        
        float levelBonus = PlayerStats.Instance != null ? PlayerStats.Instance.GetLevelSpeedBonus() : 0f;
        
        float stickInput = stickMagnitude;
        
        int tier;
        // The SPD stat sets the highest tier reachable. The stick magnitude then picks a band
        // within those tiers, and tierBlend is the position inside that band.
        if (spd >= cfg.runSPDThreshold)
            tier = 2;
        else if (spd >= cfg.jogSPDThreshold)
            tier = 1;
        else
            tier = 0;
        
        int actualTier;
        float tierBlend;
        if (tier == 0)
        {
            actualTier = 0;
            tierBlend = stickInput;
        }
        else if (tier == 1)
        {
            if (stickInput < 0.5f)
            {
                actualTier = 0;
                tierBlend = stickInput / 0.5f;
            }
            else
            {
                actualTier = 1;
                tierBlend = (stickInput - 0.5f) / 0.5f;
            }
        }
        else
        {
            // At run tier the stick splits into thirds. A stick of 0.5 lands in jog with blend
            // (0.5 − 0.33) / 0.33 ≈ 0.52.
            if (stickInput < 0.33f)
            {
                actualTier = 0;
                tierBlend = stickInput / 0.33f;
            }
            else if (stickInput < 0.66f)
            {
                actualTier = 1;
                tierBlend = (stickInput - 0.33f) / 0.33f;
            }
            else
            {
                actualTier = 2;
                tierBlend = (stickInput - 0.66f) / 0.34f;
            }
        }

        tierBlend = Mathf.Clamp01(tierBlend);

        float baseSpeed;
        switch (actualTier)
        {
            case 0:
                // Walk top speed rises from walkSpeedMin toward walkSpeedMax as SPD approaches the
                // jog threshold.
                float walkT = Mathf.Clamp01((float)spd / cfg.jogSPDThreshold);
                float walkTopSpeed = Mathf.Lerp(cfg.walkSpeedMin, cfg.walkSpeedMax, walkT);
                baseSpeed = Mathf.Lerp(0f, walkTopSpeed, tierBlend);

                // Animation: 0.0-0.49 based on stick magnitude within walk
                animNorm = Mathf.Lerp(0f, 0.49f, tierBlend);
                break;
                
            case 1:
                float jogT = Mathf.Clamp01((float)(spd - cfg.jogSPDThreshold) / (cfg.runSPDThreshold - cfg.jogSPDThreshold));
                float jogTopSpeed = Mathf.Lerp(cfg.jogSpeedMin, cfg.jogSpeedMax, jogT);
                // The jog band starts at 70% of jogSpeedMin instead of 0, so crossing into it does
                // not drop to a crawl.
                baseSpeed = Mathf.Lerp(cfg.jogSpeedMin * 0.7f, jogTopSpeed, tierBlend);
                
                // Animation: 0.5-0.79 based on stick magnitude within jog
                animNorm = Mathf.Lerp(0.5f, 0.79f, tierBlend);
                break;

            case 2:
            default:
                // Run top speed keeps growing until SPD reaches maxStatPoints.
                float runT = Mathf.Clamp01((float)(spd - cfg.runSPDThreshold) / (cfg.maxStatPoints - cfg.runSPDThreshold));
                float runTopSpeed = Mathf.Lerp(cfg.runSpeedMin, cfg.runSpeedMax, runT);
                baseSpeed = Mathf.Lerp(cfg.runSpeedMin * 0.7f, runTopSpeed, tierBlend);
                
                // Animation: 0.8-1.0 based on stick magnitude within run
                animNorm = Mathf.Lerp(0.8f, 1f, tierBlend);
                break;
        }

        // The speed multiplier scales both the base speed and the level bonus.
        return (baseSpeed + levelBonus) * speedMultiplier;
    }
    
    private float GetSpeed()
    {
        // Discards the animation value and keeps only the speed.
        float dummy;
        return GetTieredSpeed(out dummy);
    }
    
    private void ApplyArenaConstraints()
    {
        Vector3 pos = transform.position;

        // Clamp to the arena; falls back to legacy half-size.
        if (GameBalanceConfig.Instance != null)
            pos = GameBalanceConfig.Instance.ClampToArena(pos);
        else
        {
            // A square arena of ±arenaHalfSize on x and z is used without a config.
            pos.x = Mathf.Clamp(pos.x, -arenaHalfSize, arenaHalfSize);
            pos.z = Mathf.Clamp(pos.z, -arenaHalfSize, arenaHalfSize);
        }
        
        // Height is forced to 1 every frame, overriding the small downward moves above.
        pos.y = 1f;
        
        transform.position = pos;
    }
    
    public bool IsMoving()
    {
        return isMoving;
    }
    
    public Vector3 GetMoveDirection()
    {
        return lastMoveDirection;
    }
    
    public float GetMoveSpeed()
    {
        return GetSpeed();
    }
    
    public Vector3 GetInputDirection()
    {
        return lastInputDirection;
    }
    
    public void TriggerDodgeBurst(float enemyMoveSpeed)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float mult = cfg != null ? cfg.dodgeBurstMultiplier : 1.5f;
        float dur = cfg != null ? cfg.dodgeDuration : 0.5f;
        // Uses the current stick magnitude, so a light stick gives a smaller burst base.
        float baseSpeed = GetSpeed();
        // The burst is the larger of 1.5× own speed (default) or 1.3× the enemy's speed. A base of
        // 6 against an enemy at 8 gives max(9, 10.4) = 10.4.
        dodgeBurstSpeed = Mathf.Max(baseSpeed * mult, enemyMoveSpeed * 1.3f);
        dodgeBurstEndTime = Time.time + dur;
    }
    
    public void ClearInput()
    {
        moveDirection = Vector3.zero;
        lastMoveDirection = Vector3.zero;
        lastInputDirection = Vector3.zero;
        isMoving = false;
        // Uses unscaled time so the grace window expires even while timeScale is 0.
        inputResumeTime = Time.unscaledTime + INPUT_GRACE_PERIOD;
    }

    public void ResetForNewRun()
    {
        moveDirection = Vector3.zero;
        lastMoveDirection = Vector3.zero;
        isMoving = false;
        spdXPTimer = 0f;
        // Matches the spawn point below, so the first SPD sample measures from the start position.
        lastSPDPosition = new Vector3(0f, 1f, -15f);
        speedMultiplier = 1f;
        // Clear any stale shove/stun from a previous room's abilities — a leftover shockedUntil would freeze the new player.
        shoveUntil = -999f;
        shockedUntil = -999f;
        
        // The controller is disabled around the teleport so the direct position write is not
        // overridden.
        if (characterController != null) characterController.enabled = false;
        transform.position = new Vector3(0f, 1f, -15f);
        if (characterController != null) characterController.enabled = true;
    }
    
    private void CreateDirectionArrow()
    {
        directionArrow = new GameObject("DirectionArrow");
        // Parented without keeping the world pose, so the arrow turns with the player.
        directionArrow.transform.SetParent(transform, false);
        directionArrow.transform.localPosition = new Vector3(0, 1.05f, 0);
        directionArrow.transform.localRotation = Quaternion.identity;

        MeshFilter meshFilter = directionArrow.AddComponent<MeshFilter>();
        MeshRenderer meshRenderer = directionArrow.AddComponent<MeshRenderer>();

        meshFilter.mesh = BuildSmallArrowMesh();

        // A URP Lit material with emission turned on, so the arrow's colour reads as glowing.
        Material mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mat.EnableKeyword("_EMISSION");
        meshRenderer.material = mat;

        MaterialHelper.SetBaseAndEmission(meshRenderer,
            new Color(0.2f, 1f, 1f, 1f),
            new Color(0.2f, 1f, 1f) * 1.2f);

        // The arrow neither casts nor receives shadows.
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
    }

    /// <summary>
    /// Flat stem-and-head arrow pointing along +Z, shown above the player as a
    /// facing indicator; it turns with the player.
    /// </summary>
    private Mesh BuildSmallArrowMesh()
    {
        float total = 0.3f;
        float stemHalf = 0.08f;
        float stemLen = 0.2f;
        float headHalf = 0.18f;
        float thickness = 0.0f; // completely flat

        // The stem spans z −0.15 to 0.15, and the tip sits at 0.35, ahead of the player's centre.
        float tip = total * 0.5f + stemLen;

        Vector3[] verts = new Vector3[]
        {
            new Vector3(-stemHalf, thickness, -total * 0.5f),
            new Vector3( stemHalf, thickness, -total * 0.5f),
            new Vector3( stemHalf, thickness,  total * 0.5f),
            new Vector3(-stemHalf, thickness,  total * 0.5f),
            new Vector3(-headHalf, thickness,  total * 0.5f),
            new Vector3( headHalf, thickness,  total * 0.5f),
            new Vector3( 0,        thickness,  tip),
        };

        // The first two triangles form the stem rectangle and the third forms the head.
        int[] tris = new int[]
        {
            0, 2, 1,
            0, 3, 2,
            4, 6, 5
        };

        Mesh m = new Mesh();
        m.vertices = verts;
        m.triangles = tris;
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
