using System;
using UnityEngine;

/// <summary>
/// Sprout out in the world: a glowing orb that hovers over the step's world subject (the bubble's tail rides
/// on it) and, in the tap lesson, darts out to a tapped spot and back. Moves on unscaled time, so it still
/// travels while a beat has the game paused.
/// </summary>
public class TutorialGuideOrb : MonoBehaviour
{
    private const float HoverAbove = 0.9f;               // metres over the subject's offset point
    private const float AppearRise = 2.5f;               // a fresh orb drops in from this far above
    private const float IndicateSmoothTime = 0.28f;
    private const float FetchSmoothTime = 0.12f;
    private const float MaxSpeed = 40f;                  // metres per second
    private const float ArriveDistance = 0.08f;
    private const float FetchReach = 0.35f;              // close enough to grab
    private const float OrbScale = 0.5f;
    private const float BobAmplitude = 0.12f;
    private const float BobSpeed = 2.2f;
    private static readonly Color OrbColor = new Color(0.55f, 1f, 0.55f, 1f);
    private static readonly Color OrbGlow = new Color(0.35f, 1.6f, 0.45f, 1f);

    public static TutorialGuideOrb Instance { get; private set; }

    private Transform glow;
    private Transform subject;
    private Vector3 subjectOffset;
    private bool fetching;
    private Vector3 fetchPoint;
    private Action onFetched;
    private Vector3 velocity;

    public static TutorialGuideOrb Get()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("TutorialGuideOrb");
            Instance = go.AddComponent<TutorialGuideOrb>();
            go.SetActive(false);
        }
        return Instance;
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // The orb is a guide, not a body: no collider to block movement or catch a tap meant for loot.
        glow = UIHelper.CreateGlowSphere("OrbGlow", transform, OrbScale, OrbColor, OrbGlow).transform;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>The orb's transform; the bubble's tail points just above it.</summary>
    public Transform OrbTransform => transform;

    /// <summary>True while out on a fetch, until it reaches the spot and grabs.</summary>
    public bool IsFetching => fetching;

    /// <summary>True while still travelling toward its hover spot or fetch spot.</summary>
    public bool IsMoving => gameObject.activeSelf && Vector3.Distance(transform.position, Goal()) > ArriveDistance;

    /// <summary>Hovers over a world subject (plus offset) and follows it as it moves.</summary>
    public void IndicateTransform(Transform target, Vector3 offset)
    {
        subject = target;
        subjectOffset = offset;
        if (!gameObject.activeSelf) Appear(Goal());
    }

    /// <summary>Darts to a world point; onArrive runs once it gets there, then it returns to its subject.</summary>
    public void FetchTo(Vector3 worldPos, Action onArrive)
    {
        fetching = true;
        fetchPoint = worldPos;
        onFetched = onArrive;
        if (!gameObject.activeSelf) Appear(worldPos);
    }

    /// <summary>Hides the orb; a fetch still in flight is dropped.</summary>
    public void Hide()
    {
        fetching = false;
        onFetched = null;
        subject = null;
        gameObject.SetActive(false);
    }

    private void Appear(Vector3 at)
    {
        transform.position = at + Vector3.up * AppearRise;
        velocity = Vector3.zero;
        gameObject.SetActive(true);
    }

    private Vector3 Goal()
    {
        if (fetching) return fetchPoint;
        if (subject != null) return subject.position + subjectOffset + Vector3.up * HoverAbove;
        return transform.position;
    }

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        Vector3 goal = Goal();
        transform.position = Vector3.SmoothDamp(transform.position, goal, ref velocity,
            fetching ? FetchSmoothTime : IndicateSmoothTime, MaxSpeed, dt);

        if (fetching && Vector3.Distance(transform.position, fetchPoint) <= FetchReach)
        {
            fetching = false;
            Action cb = onFetched;
            onFetched = null;
            cb?.Invoke();
        }

        glow.localPosition = Vector3.up * (Mathf.Sin(Time.unscaledTime * BobSpeed) * BobAmplitude);
    }
}
