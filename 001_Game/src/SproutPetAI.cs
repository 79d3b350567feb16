/*
 * Drives a pet that each frame heals the player and either hovers near them or flies to a tapped
 * spot to pick up loot. A fetch starts only when a tap, projected onto a fixed ground plane, has
 * loot within the tap radius. Arrival then collects whatever is still there and awards XP. Healing
 * XP builds up as a fraction and is paid out in whole points. Initialize must run before Update
 * does anything.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Sprout, the support pet. Hovers beside the player and trickles healing into them at the rate
/// PetSystem gives for Sprout's level; a tap on loot sends it darting over to fetch it. Healing
/// and fetches earn pet XP. Spawned and destroyed by PetSystem.
/// </summary>
public class SproutPetAI : MonoBehaviour
{
    private static readonly Color BodyColor = new Color(0.45f, 0.85f, 0.45f);
    /// <summary>
    /// A fixed world-space offset that does not turn with the player.
    /// </summary>
    private static readonly Vector3 SideOffset = new Vector3(-1.6f, 0f, -0.8f);
    private const float DartSpeed = 18f;
    private const float ArriveDistance = 0.3f;
    /// <summary>
    /// Used in the exponential follow below. For example, at 60 fps, 1 - exp(-3/60) ≈ 0.049 of the
    /// remaining gap is closed each frame, whatever the frame rate.
    /// </summary>
    private const float FollowDamp = 3f;
    // Taps are projected onto the plane the pickups rest on.
    private const float TapPlaneY = 0.3f;
    /// <summary>
    /// A shared buffer, so a query reports at most 16 colliders.
    /// </summary>
    private static readonly Collider[] tapBuf = new Collider[16];

    private Transform player;
    private PlayerHealth playerHealth;
    /// <summary>
    /// Holds health healed but not yet paid as XP, so fractions carry over between frames.
    /// </summary>
    private float healedTowardXP;
    /// <summary>
    /// While true, following and tap checks stop but healing continues.
    /// </summary>
    private bool fetching;
    private Vector3 fetchPoint;

    public void Initialize(Transform playerTransform)
    {
        player = playerTransform;
        playerHealth = playerTransform.GetComponent<PlayerHealth>();
        // Touch.activeTouches, read for taps, reports touches only once EnhancedTouch is on.
        UnityEngine.InputSystem.EnhancedTouch.EnhancedTouchSupport.Enable();
        BuildBody();
    }

    private void BuildBody()
    {
        // The pet never blocks enemies or the player.
        UIHelper.CreateGlowSphere("SproutBody", transform, 0.55f, BodyColor, BodyColor * 0.6f);
    }

    private void Update()
    {
        if (player == null) return;
        TrickleHeal();
        // Following and starting a new fetch are skipped while a fetch is in progress.
        if (fetching) UpdateFetch();
        else
        {
            Follow();
            TryStartFetch();
        }
    }

    private void Follow()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float hoverHeight = cfg != null ? cfg.petSproutHoverHeight : 1.8f;
        Vector3 home = player.position + SideOffset;
        home.y = player.position.y + hoverHeight;
        // The hover height is added to the player's own height, not to the offset.
        transform.position = Vector3.Lerp(transform.position, home, 1f - Mathf.Exp(-FollowDamp * Time.deltaTime));
    }

    private void TrickleHeal()
    {
        if (playerHealth == null || !playerHealth.IsAlive() || PetSystem.Instance == null) return;
        float before = playerHealth.GetCurrentHealth();
        // Nothing is healed or credited at full health.
        if (before >= playerHealth.GetMaxHealth()) return;
        playerHealth.Heal(PetSystem.Instance.GetSproutHealPerSecond() * Time.deltaTime, false);
        // Only what actually landed counts toward pet XP.
        healedTowardXP += playerHealth.GetCurrentHealth() - before;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float hpPerXP = cfg != null ? Mathf.Max(1f, cfg.petSproutHealHpPerXp) : 60f;
        if (healedTowardXP >= hpPerXP)
        {
            int xp = Mathf.FloorToInt(healedTowardXP / hpPerXP);
            // For example, with 60 HP per XP and 130 healed, this pays 2 XP and keeps 10.
            healedTowardXP -= xp * hpPerXP;
            PetSystem.Instance.AddPetXP(xp);
        }
    }

    private void TryStartFetch()
    {
        // The tutorial's tap lesson sends its own guide; Sprout stays out of it.
        if (TutorialRunController.IsActive) return;
        if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;
        if (!TryGetTap(out Vector2 screenPos)) return;
        Camera cam = Camera.main;
        if (cam == null) return;
        Ray ray = cam.ScreenPointToRay(screenPos);
        Plane ground = new Plane(Vector3.up, new Vector3(0f, TapPlaneY, 0f));
        // Fails when the ray runs parallel to the plane or away from it.
        if (!ground.Raycast(ray, out float enter)) return;
        Vector3 hit = ray.GetPoint(enter);
        // Taps with no pickup nearby are ignored.
        if (CountLootNear(hit, false) == 0) return;
        fetchPoint = hit;
        fetching = true;
    }

    private void UpdateFetch()
    {
        transform.position = Vector3.MoveTowards(transform.position, fetchPoint, DartSpeed * Time.deltaTime);
        // The pet flies straight at DartSpeed and counts as arrived within ArriveDistance.
        if ((transform.position - fetchPoint).sqrMagnitude > ArriveDistance * ArriveDistance) return;
        fetching = false;
        // Loot is looked for at the tapped point, not at the pet. If it is already gone, the trip
        // earns nothing.
        if (CountLootNear(fetchPoint, true) > 0 && PetSystem.Instance != null)
        {
            GameBalanceConfig cfg = GameBalanceConfig.Instance;
            PetSystem.Instance.AddPetXP(cfg != null ? cfg.petSproutXpPerFetch : 10);
        }
    }

    /// <summary>
    /// Counts the pickups within the tap radius of a point, collecting them when asked.
    /// </summary>
    private int CountLootNear(Vector3 point, bool collect)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float radius = cfg != null ? cfg.petSproutTapRadius : 0.6f;
        // Uses only the Pickups layer and includes trigger colliders.
        int n = Physics.OverlapSphereNonAlloc(point, radius, tapBuf, LayerMask.GetMask("Pickups"), QueryTriggerInteraction.Collide);
        int found = 0;
        for (int i = 0; i < n; i++)
        {
            Collider c = tapBuf[i];
            if (c == null) continue;
            // Each collider counts once, checked in this order: core, then orb, then sample.
            MonsterCore core = c.GetComponentInParent<MonsterCore>();
            if (core != null)
            {
                found++;
                if (collect) core.CollectByTap();
                continue;
            }
            XPOrb orb = c.GetComponentInParent<XPOrb>();
            if (orb != null)
            {
                found++;
                if (collect) orb.CollectByTap();
                continue;
            }
            EnemySamplePickup sample = c.GetComponentInParent<EnemySamplePickup>();
            if (sample != null)
            {
                found++;
                if (collect) sample.CollectByTap();
            }
        }
        return found;
    }

    private static bool TryGetTap(out Vector2 pos)
    {
        pos = Vector2.zero;
        Mouse mouse = Mouse.current;
        // The mouse is checked first. Otherwise the first touch that began this frame is used.
        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            pos = mouse.position.ReadValue();
            return true;
        }
        var touches = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;
        for (int i = 0; i < touches.Count; i++)
        {
            if (touches[i].phase == UnityEngine.InputSystem.TouchPhase.Began)
            {
                pos = touches[i].screenPosition;
                return true;
            }
        }
        return false;
    }
}
