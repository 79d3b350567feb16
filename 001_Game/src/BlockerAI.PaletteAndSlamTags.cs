/*
 * Holds BlockerAI's shared static state (colour tables, shader property IDs, and cage, trap, leap
 * and beam bookkeeping) plus a nested SlamTags that shows the slam order as numbers over the four
 * corner blockers. SlamTags.Tick reads the cage phase and slamTurn, builds one world-space canvas
 * with four labels on first use, and turns it to face the camera. Each call shows, hides,
 * recolours and moves the labels. While the announce window is open it shows random numbers that
 * reroll on a slowing beat. After that it shows each corner's real number and hides the ones
 * already spent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class BlockerAI : BaseEnemyAI
{
    static readonly Color[] BodyPalette =
    {
        new Color(0.24f, 0.42f, 0.72f), // steel
        new Color(0.18f, 0.56f, 0.6f), // teal
        new Color(0.44f, 0.53f, 0.8f), // periwinkle
        new Color(0.16f, 0.33f, 0.5f), // navy
        new Color(0.4f, 0.31f, 0.68f), // slate violet
        new Color(0.32f, 0.63f, 0.72f) // seafoam
    };

    /// <summary>
    /// Same orange as TelegraphColor at under half its alpha: 0.14 against 0.30.
    /// </summary>
    protected static readonly Color TelegraphColor = new Color(1f, 0.35f, 0.15f, 0.30f);
    protected static readonly Color TelegraphShoulderColor = new Color(1f, 0.35f, 0.15f, 0.14f);
    /// <summary>
    /// Property IDs are hashed once here, so later material sets can pass an int instead of a
    /// string name.
    /// </summary>
    static readonly int FlowDirId = Shader.PropertyToID("_FlowDir");
    static readonly int FlowSpeedId = Shader.PropertyToID("_FlowSpeed");
    static readonly int FlowSpacingId = Shader.PropertyToID("_FlowSpacing");
    static readonly int FlowStrengthId = Shader.PropertyToID("_FlowStrength");
    static readonly int FlowRadialId = Shader.PropertyToID("_FlowRadial");

    static readonly Color[] DebugFaceColours =
    {
        Color.white, // idle
        new Color(0.15f, 0.35f, 1f), // set
        new Color(1f, 0.15f, 0.15f), // hurt
        new Color(1f, 0.9f, 0.1f), // angry
        new Color(0.1f, 0.8f, 0.25f), // plus
        new Color(0.05f, 0.05f, 0.07f) // minus
    };
    static readonly Color ShieldTint = new Color(0.62f, 0.86f, 1f, 0.16f);

    static readonly int ShieldHexColorId = Shader.PropertyToID("_HexColor");
    static readonly int ShieldBorderColorId = Shader.PropertyToID("_BorderColor");
    static readonly int ShieldContactColorId = Shader.PropertyToID("_IntersectionColor");

    protected enum Job { Box, Drain, Aggro }

    protected enum FaceMood { Calm, Set, Angry, Hurt }

    enum CagePhase { None, Escort, Shrink, Set }

    /// <summary>
    /// Cage state is static, so all blockers share one cage phase and one scale rather than each
    /// keeping its own.
    /// </summary>
    static CagePhase cagePhase = CagePhase.None;
    static float cageScale = 1f;
    static Vector2[] slotOffsets = System.Array.Empty<Vector2>();
    static int slotGridSize = -1;
    /// <summary>
    /// Listed in order around the square, so neighbouring entries are adjacent corners and the last
    /// one wraps back to the first.
    /// </summary>
    static readonly Vector2[] RingCorners =
    {
        new Vector2(-1f, -1f),
        new Vector2(1f, -1f),
        new Vector2(1f, 1f),
        new Vector2(-1f, 1f)
    };
    static readonly List<int> cageSlotScratch = new List<int>(20);

    /// <summary>
    /// Frame stamps start at -1, which no frame count equals.
    /// </summary>
    static int trapFrame = -1;
    static readonly Dictionary<int, BlockerAI> TrapSlots = new Dictionary<int, BlockerAI>(16);

    static BlockerAI[] headers = System.Array.Empty<BlockerAI>();
    static int unclaimedFrame = -1;
    protected static readonly List<BlockerAI> LiveBlockers = new List<BlockerAI>(64);
    static BlockerAI[] fenceHeaders = System.Array.Empty<BlockerAI>();
    static int fencePollFrame = -1;
    static int fenceCrowdFrame = -1;
    static int cageCandidateFrame = -1;
    static Color shieldBarColorCached = Color.clear;

    protected enum FlipState { Settling, Flipping, Bouncing, Leaping }

    enum LeapPhase { Idle, Airborne, Gap, Highlight }
    enum LeapStep { Rise, Hang, Fall }

    static LeapPhase leapPhase = LeapPhase.Idle;
    static int leapCycleFrame = -1;

    /// <summary>
    /// In Tick, numbers 1 through slamTurn count as spent and number slamTurn+1 is next.
    /// </summary>
    static readonly int[] slamOrder = { 0, 1, 2, 3 };
    // Starts spent, so no slam numbers show until a new order is dealt.
    static int slamTurn = 4;

    static readonly Dictionary<int, BlockerBeam> LiveBeams = new Dictionary<int, BlockerBeam>(8);
    static int beamFrame = -1;
    static float playerHalfWidth = 0.5f;
    static readonly GameObject[] previewStrips = new GameObject[32];
    static readonly float[] previewBornAt = new float[16];
    static int previewGeneration = -1;
    static readonly Color PreviewColor = new Color(0.62f, 0.32f, 0.95f, 0.4f);

    static class SlamTags
    {
        /// <summary>
        /// One label per corner place, indexed 0 to 3; rolling holds each label's random number
        /// during the announce.
        /// </summary>
        static readonly Text[] labels = new Text[4];
        static Canvas canvas;
        static readonly int[] rolling = new int[4];
        /// <summary>
        /// Only ever compared against the clock, so a stale value from an earlier announce just
        /// makes the first roll of a new one immediate.
        /// </summary>
        static float nextRollAt;

        public static void Tick()
        {
            // Nothing shows unless there is a trap anchor, the cage is set and a number is still
            // left to slam; slamTurn of 4 means all four are spent.
            if (!hasTrapAnchor || cagePhase != CagePhase.Set || slamTurn >= 4)
            {
                HideAll();
                return;
            }
            var cam = DamageNumbers.Cam;
            if (cam == null)
            {
                HideAll();
                return;
            }
            // Build returns at once after its first run, so the canvas and its labels are made
            // once and then kept.
            Build();
            if (canvas == null)
            {
                return;
            }
            // All four labels are children of this one canvas, so copying the camera's rotation
            // keeps every label facing the screen.
            canvas.transform.rotation = cam.transform.rotation;

            bool rollingNumbers = Time.time < slamAnnounceUntil;
            if (rollingNumbers && Time.time >= nextRollAt)
            {
                // Fast at first, slowing toward the end, so it is seen rolling rather than blurred.
                float t = Mathf.Clamp01((slamAnnounceUntil - Time.time) / Mathf.Max(
                    0.01f, SlamAnnounceSeconds()));
                // t is the fraction of the announce still left. At the start t is 1, so the next
                // roll comes in 0.04s. As t falls toward 0 the wait grows toward 0.22s.
                nextRollAt = Time.time + Mathf.Lerp(0.22f, 0.04f, t);
                for (int i = 0; i < rolling.Length; i++)
                {
                    // The int overload of Random.Range excludes its upper bound, so each roll is 1
                    // to 4.
                    rolling[i] = Random.Range(1, 5);
                }
            }
            for (int c = 0; c < 4; c++)
            {
                // By dealt place, so a standin inherits the corner of the one it replaced.
                Text label = labels[c];
                if (label == null)
                {
                    continue;
                }
                BlockerAI b = CornerHolder(c);
                if (b == null)
                {
                    Show(label, false);
                    continue;
                }
                // During the announce the random roll is shown instead of the real number; a real
                // number of zero or less hides the label.
                int number = rollingNumbers ? rolling[c] : SlamNumberFor(c);
                if (number <= 0)
                {
                    Show(label, false);
                    continue;
                }
                // Numbers already spent are hidden, unless it is the pending leaper.
                if (!rollingNumbers && number - 1 < slamTurn && b != pendingLeaper)
                {
                    Show(label, false);
                    continue;
                }
                Show(label, true);
                label.text = number.ToString();
                // The pending leaper, if there is one, is the one marked as next.
                bool isNext = pendingLeaper != null
                    ? b == pendingLeaper
                    : (!rollingNumbers && number - 1 == slamTurn && !AnyCornerAway());
                label.color = isNext ? Next : Waiting;
                // The height scales with the blocker's edge length, so a blocker of edge 2 gets
                // its number 3.1 units above its position.
                float lift = b.edgeLength * 1.55f;
                label.rectTransform.position = b.transform.position + Vector3.up * lift;
            }
        }

        public static void HideAll()
        {
            for (int i = 0; i < labels.Length; i++)
            {
                Show(labels[i], false);
            }
        }

        static void Show(Text label, bool on)
        {
            // Skipping SetActive when the state already matches avoids a call per label per frame;
            // null labels are ignored.
            if (label == null || label.gameObject.activeSelf == on)
            {
                return;
            }
            label.gameObject.SetActive(on);
        }

        static void Build()
        {
            if (canvas != null)
            {
                return;
            }
            // The root is a 100 by 100 canvas at scale 0.02, so it spans 2 world units, and font
            // size 78 comes to about 1.56 world units.
            GameObject root = new GameObject("BlockerSlamOrder");
            root.AddComponent<CombatCleanupTag>();
            canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 110;
            RectTransform canvasRt = root.GetComponent<RectTransform>();
            canvasRt.sizeDelta = new Vector2(100f, 100f);
            canvasRt.localScale = Vector3.one * 0.02f;
            for (int i = 0; i < labels.Length; i++)
            {
                GameObject go = new GameObject("SlamNumber");
                go.transform.SetParent(root.transform, false);
                Text t = go.AddComponent<Text>();
                // Uses Unity's built-in legacy font, so no font asset has to be assigned.
                t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                t.fontSize = 78;
                t.fontStyle = FontStyle.Bold;
                t.alignment = TextAnchor.MiddleCenter;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                Outline o = go.AddComponent<Outline>();
                o.effectColor = new Color(0f, 0f, 0f, 0.9f);
                o.effectDistance = new Vector2(3f, -3f);
                go.GetComponent<RectTransform>().sizeDelta = new Vector2(120f, 120f);
                // Labels start hidden; Tick turns each one on only when its corner has a number to
                // show.
                go.SetActive(false);
                labels[i] = t;
            }
        }

        // Orange for the next to slam.
        static readonly Color Next = new Color(1f, 0.62f, 0.16f);
        /// <summary>
        /// Near-white with a faint blue cast, for numbers that are not next.
        /// </summary>
        static readonly Color Waiting = new Color(0.92f, 0.94f, 1f);
    }
}
