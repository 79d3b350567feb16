using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Sequencer for the Sprout-led tours. Steps run in order. A step is either an explanation, which
/// advances when its dialogue closes, or an action, which advances when its completion check passes.
/// </summary>
public class TutorialManager : MonoBehaviour
{
    private List<TutorialStep> steps;
    private int index = -1;
    private bool allowSkip;
    private TutorialOverlay overlay;
    private TreeSpeechBubble bubble;
    private Camera cam;

    private TutorialStep step;
    private bool holeOpened;
    // Edge latch for the offscreen-arrow swap: set once the target drifts onto a screen edge band, cleared
    // only after it settles back inside a tighter band, so the swap doesn't flicker.
    private bool arrowEdgeLatch;
    private bool menuConfirmFired;
    private float escapeTimer;
    private bool stepPaused;
    private bool navBlocked;
    private bool savedSendNav;

    public static TutorialManager Instance { get; private set; }

    private TutorialGuidePet guidePet;
    private TutorialGuideOrb guideOrb;
    /// <summary>True while the orb carries the bubble's tail (orb movement owns Tick); reset in BeginStep/Finish.</summary>
    private bool orbActive;
    private bool waitingForPet;
    private float petWaitTimer;
    private string[] pendingLines;
    private bool pendingHoldLast;
    private const float PetWaitCap = 1.3f;        // bubble waits on the pet's travel, but never stalls this long
    private const int BubbleTourSortOrder = 1010;
    private const int BubbleDefaultSortOrder = 100;
    private const float EscapeHoldSeconds = 2f; // hold Escape to bail a tour that's in a bad state
    private const int EscapeFingerCount = 3;
    private const string StepPauseReason = "tutorial_beat";
    private const float PetHalf = 70f;                // half the pet's on-screen footprint
    private const float PetMargin = 14f;
    private const float DockGap = 70f;
    private const float InRunBeatGap = 1.6f;               // breathing room between in-run beats
    private const float ArrowEdgeBandOn = 0.9f;
    private const float ArrowEdgeBandOff = 0.84f;



    /// <summary>
    /// This lazily creates a host object. AddComponent runs Awake at once, and Awake sets Instance
    /// too.
    /// </summary>
    public static TutorialManager Get()
    {
        if (Instance == null)
        {
            GameObject go = new("TutorialManager");
            Instance = go.AddComponent<TutorialManager>();
        }
        return Instance;
    }

    public bool IsRunning { get; private set; }

    public bool LineHeld => bubble != null && bubble.IsWaitingOnHeldLine();

    // True while the tour is polling this step and the menu must NOT take B / confirm / cancel /
    // tab / focus input.
    public bool MenuInputBlocked => IsRunning && step != null && step.blockInput;

    private void Awake()
    {
        // A second manager destroys its own GameObject, so only the first instance survives.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // The camera is cached here and fetched again later if it is null.
        cam = Camera.main;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>True for a player who hasn't been through the first-login walkthrough.</summary>
    public static bool ShouldOfferFirstRun() => !TutorialState.IsComplete;

    /// <summary>True while a tour is running.</summary>
    public static bool IsTourActive
        => Instance != null && Instance.IsRunning;

    /// <summary>
    /// True when the tour replays beats the player has already earned; such beats are explained
    /// instead of being done again.
    /// </summary>
    public static bool ReplayPractice => TutorialState.ReplayPractice;

    /// <summary>Hub: the tutorial quest was already cleared, so this visit is a replay.</summary>
    public static void NoteTutorialQuestAlreadyCleared() => TutorialState.ReplayPractice = true;

    /// <summary>
    /// Hub: a walkthrough quest was accepted fresh — this visit's beats must be done for real.
    /// Clears any stale replay flag from a prior visit.
    /// </summary>
    public static void NoteTutorialQuestFreshlyAccepted() => TutorialState.ReplayPractice = false;

    /// <summary>
    /// Runs a tour. <paramref name="resume"/> continues from the saved step when one is recorded
    /// (a returning tour) — pass false to force a fresh start from the top of the list.
    /// <paramref name="canSkip"/> gates whether <see cref="RequestSkip"/> ends the tour.
    /// </summary>
    public void StartTour(IList<TutorialStep> tourSteps, bool resume = true, bool canSkip = false)
    {
        if (tourSteps == null || tourSteps.Count == 0) return;
        // The running tour is stopped uncompleted first, so its pause, navigation block and
        // sandbox are released before the new list takes over.
        if (IsRunning) StopTour(markComplete: false);

        // The steps are copied into a new list, so later changes to the caller's list can't shift
        // indices mid-tour.
        steps = new List<TutorialStep>(tourSteps);
        allowSkip   = canSkip;                    // set BEFORE the first BeginStep
        overlay     = TutorialOverlay.Get();
        bubble      = TreeSpeechBubble.Get();
        bubble.SetCanvasSortingOrder(BubbleTourSortOrder);
        bubble.SetSkip(canSkip ? RequestSkip : null);
        guidePet    = TutorialGuidePet.Get();
        guidePet.Show();
        guideOrb = TutorialGuideOrb.Get();
        int start = 0;
        // If the saved id isn't in this list, the tour starts at step 0.
        if (resume && TutorialState.HasSavedStep)
        {
            int found = IndexOfStepId(TutorialState.SavedStepId);
            if (found >= 0)
            {
                // A resume must never land mid-run: step back to the run's opening beat and let
                // the following beats re-target from there.
                while (found > 0 && steps[found].inRun) found--;
                // The loop lands on the nearest earlier step that is not inRun, or on step 0. If
                // steps 3 to 5 are inRun and step 5 was saved, the tour resumes at step 2.
                start = found;
            }
        }

        IsRunning = true;
        // This resets the escape hold so time held during an earlier tour doesn't carry over.
        escapeTimer = 0f;
        BeginStep(start);
    }

    /// <summary>Stops the tour. markComplete=true marks the tutorial as done.</summary>
    public void StopTour(bool markComplete)
    {
        ClearStepPause();           // don't leave a tutorial pause on the game when we bail
        SetNavigationBlocked(false);   // give keyboard/controller back, whatever the bail path
        IsRunning = false;
        step = null;
        index = -1;
        if (overlay != null) overlay.Hide();
        if (bubble != null)
        {
            bubble.DismissImmediate();
            bubble.SetCanvasSortingOrder(BubbleDefaultSortOrder);
        }
        if (guidePet != null) guidePet.Hide();
        if (guideOrb != null) guideOrb.Hide();
        TutorialObjectiveArrow.Instance?.Hide();
        orbActive = false;
        TutorialSandbox.TearDown();      // drop any sandbox dummy farm — pass complete or bailed
        if (markComplete) TutorialState.MarkComplete();
    }

    /// <summary>
    /// While an input-blocking beat is open, nothing outside it may be reachable by keyboard/controller.
    /// Disabling EventSystem.sendNavigationEvents makes the UI input module ignore navigation, submit
    /// and cancel; the previous setting is restored when the block is lifted.
    /// </summary>
    private void SetNavigationBlocked(bool block)
    {
        EventSystem es = EventSystem.current;
        if (es == null) return;
        // The navBlocked guard captures savedSendNav only on the first block. A second block call
        // can't overwrite the saved value with the already-disabled false.
        if (block && !navBlocked)
        {
            savedSendNav = es.sendNavigationEvents;
            es.sendNavigationEvents = false;
            // Drop any current selection too, so Enter can't confirm whatever was selected
            // before the beat opened.
            es.SetSelectedGameObject(null);
            navBlocked = true;
        }
        else if (!block && navBlocked)
        {
            es.sendNavigationEvents = savedSendNav;
            navBlocked = false;
        }
    }

    /// <summary>Called by the skip affordance.</summary>
    public void RequestSkip()
    {
        // Skipping goes through Finish, so a skipped tour counts as completed. The escape watchdog
        // stops without marking it.
        if (IsRunning && allowSkip) Finish();
    }

    private void BeginStep(int i)
    {
        index = i;
        step = steps[i];

        // Replay pass: a beat the player already earned is explained instead of done again.
        if (ReplayPractice && step.simulateOnReplay && step.requiresAction)
        {
            step.requiresAction = false;
            step.isComplete     = null;
            step.target         = TutorialStep.TargetKind.None;
            step.lines          = AppendAlreadyDoneLine(step.lines);
        }

        // Safeguard: a step that wants an action but has no completion check is merely
        // explained — otherwise it would stall in the do-it beat with no way to advance.
        if (step.requiresAction && step.isComplete == null)
        {
            Debug.LogWarning($"[TutorialManager] step '{step.id}' is do-it but has no completion check — treating as explain.");
            step.requiresAction = false;
        }

        // The step id is saved before onEnter and before any immediate advance, so the resume
        // point is always the step being entered.
        TutorialState.SaveStep(step.id);
        step.onEnter?.Invoke();

        // If the completion check is already satisfied once onEnter ran, skip the do-it beat
        // entirely and advance immediately — the player has nothing to do here.
        if (step.requiresAction && step.isComplete != null && step.isComplete())
        {
            Advance();
            return;
        }

        // The stepPaused guard pushes the pause only once. Advance pops it before the next step
        // begins, so each push is paired with a pop.
        if (step.pauseGame && !stepPaused)
        {
            PauseManager.Instance?.PushPause(StepPauseReason);
            stepPaused = true;
        }

        holeOpened = false;
        menuConfirmFired = false;   // arm synthetic-confirm lock so the next confirm fires the handler exactly once

        waitingForPet = false;

        if (bubble != null)
        {
            // Whenever the guide pet exists, the speaker name is fixed and step.speakerName is
            // ignored.
            bubble.SetSpeakerName(guidePet != null ? "Sprout" : step.speakerName);
            bubble.SetPreferredViewport(ResolveBubbleViewport());

              if (guidePet != null)
              {
                  Transform orbSubject = WorldSubject();
                  // The orb takes over only for a World target whose transform resolves, and only
                  // when an orb exists.
                  orbActive = orbSubject != null && guideOrb != null;
                  // hidePet: the companion sits this beat out — hide pet and orb.
                  if (step.hidePet)
                  {
                      guidePet.Hide();
                      if (guideOrb != null) guideOrb.Hide();
                      orbActive = false;
                  }
                  else if (orbActive)
                  {
                      // Orb indicates the world subject and carries the bubble's tail.
                      guidePet.Hide();
                      guideOrb.IndicateTransform(orbSubject, step.worldOffset);
                      bubble.SetWorldTailTarget(guideOrb.OrbTransform, 0.4f);
                  }
                  else
                  {
                      if (guideOrb != null) guideOrb.Hide();
                      guidePet.Show();
                      ApplyWispTail();                 // so the first reveal is already tail-first
                      guidePet.FlyTo(ComputePetTarget());
                  }

                pendingLines = step.lines;
                // Action steps hold their last line so the bubble stays up while the player acts.
                // The hole gate in Update waits for that held line.
                pendingHoldLast = step.requiresAction;
                // Lines are deferred until the pet or orb arrives, or PetWaitCap (1.3s) runs out.
                // With no lines there is no wait, and an explanation step advances on the next
                // Update.
                waitingForPet = step.lines != null && step.lines.Length > 0;
                petWaitTimer = PetWaitCap;
            }
            else
            {
                // Fallback: no guide pet instantiated → emerge from the tree as before.
                PointBubbleAtTarget();
                if (step.lines != null && step.lines.Length > 0) bubble.ShowMessages(step.lines, step.requiresAction, null);
            }
        }

        if (overlay != null)
        {
            if (!step.blockInput)
            {
                overlay.Hide(); // showcase-style step: free-fly around, no veil
            }
            else
            {
                overlay.Show();
                if (step.requiresAction)
                    // Pure dim while the player reads the lines; the hole opens only once the
                    // lines are exhausted — see Update.
                    overlay.DimAll();
                else
                    ApplyHighlight();
            }
        }

        // This comes after the overlay setup. A non-blocking step passes false here, which
        // restores navigation if the previous step had blocked it.
        SetNavigationBlocked(step.blockInput);

        UpdateObjectiveArrow();
    }

    private void Update()
    {
        if (!IsRunning) return;
        TickEscapeWatchdog();
        if (!IsRunning || step == null) return;   // the watchdog may have ended the tour this frame

          if (guidePet != null)
          {
              bool arrived;
              if (orbActive && guideOrb != null)
              {
                  Transform orbSubject = WorldSubject();
                  if (orbSubject != null && !guideOrb.IsFetching)
                      guideOrb.IndicateTransform(orbSubject, step.worldOffset);
                  if (bubble != null) bubble.SetWorldTailTarget(guideOrb.OrbTransform, 0.4f);
                  arrived = !guideOrb.IsMoving;
              }
              else
              {
                  if (!guidePet.IsFetching) guidePet.FlyTo(ComputePetTarget());
                  ApplyWispTail();
                  guidePet.SetTalking(bubble != null && bubble.IsTyping());
                  arrived = !guidePet.IsMoving;
              }
            if (waitingForPet)
            {
                // Unscaled time keeps this countdown running while a pauseGame step has the game
                // paused.
                petWaitTimer -= Time.unscaledDeltaTime;
                if (arrived || petWaitTimer <= 0f)
                {
                    waitingForPet = false;
                    if (bubble != null && pendingLines != null && pendingLines.Length > 0)
                    {
                        // The viewport is resolved again because the pet, orb or target may have
                        // moved during the wait.
                        bubble.SetPreferredViewport(ResolveBubbleViewport());
                        bubble.ShowMessages(pendingLines, pendingHoldLast, null);
                    }
                }
            }
        }
        else if (step.target == TutorialStep.TargetKind.World || step.target == TutorialStep.TargetKind.Anchor)
        {
            PointBubbleAtTarget();
        }

        UpdateObjectiveArrow();

        if (step.requiresAction)
        {
            bool liftNow = false;
            if (!holeOpened)
            {
                // await-lines gate — open the hole only once the step's lines are exhausted
                // (an empty/unset queue opens immediately) or the last line is being held.
                if (bubble == null || step.lines == null || step.lines.Length == 0 || bubble.IsWaitingOnHeldLine())
                {
                    if (step.blockInput) ApplyHighlight();   // hole opens now that the reader's done
                    if (bubble != null) bubble.SetPreferredViewport(ResolveBubbleViewport());
                    holeOpened = true;
                    // This marks the frame in which the hole opened. The synthetic confirm below
                    // skips that frame.
                    liftNow = true;
                }
            }

            // Synthetic menu confirm: once the hole is open (and we didn't just open it this frame),
            // a menu confirm press fires the anchored button's onClick once.
            if (holeOpened && !liftNow && !menuConfirmFired
                && step.blockInput
                && step.target == TutorialStep.TargetKind.Anchor
                && GameInputManager.Instance != null
                && GameInputManager.Instance.MenuConfirmPressed)
            {
                // If the anchor has no interactable Button on or under it, nothing fires and the
                // latch stays open, so a later confirm press can try again.
                if (TutorialAnchors.TryGetRect(step.anchorKey, out RectTransform anchorRect))
                {
                    Button anchorButton = anchorRect.GetComponentInChildren<Button>();
                    if (anchorButton != null && anchorButton.IsInteractable())
                    {
                        // The latch is set before Invoke, so the button fires once per step even
                        // if its handler leaves the step in place.
                        menuConfirmFired = true;
                        anchorButton.onClick.Invoke();
                    }
                }
            }

            // Completion is only checked once the hole is open. An action finished while the lines
            // are still being read advances on the first frame after they end.
            if (holeOpened && step.isComplete != null && step.isComplete())
                Advance();
        }
        else
        {
            // Explanation steps end when the dialogue closes (or when there is no bubble at all).
            if (!waitingForPet && (bubble == null || !bubble.IsDialogueActive()))
                Advance();
        }
    }

    private void Advance()
    {
        ClearStepPause();   // resume the game between steps, too
        TutorialStep finished = step;
        // onComplete runs before the bubble closes and before the next step starts.
        finished.onComplete?.Invoke();

        if (bubble != null && bubble.IsDialogueActive()) bubble.Close();

        int next = index + 1;
        // Running past the last step goes through Finish, which marks the tutorial complete.
        if (next >= steps.Count) { Finish(); return; }

        // In-run beats get a short gap between them. A following beat that pauses the game
        // starts immediately.
        if (finished.inRun && !steps[next].pauseGame)
        {
            // A null step makes Update return early and makes MenuInputBlocked false for the whole
            // gap.
            step = null;   // null = the pet only travels between spots
            TutorialObjectiveArrow.Instance?.Hide();
            StartCoroutine(BeginStepAfterGap(next));
        }
        else BeginStep(next);
    }

    private IEnumerator BeginStepAfterGap(int next)
    {
        float t = 0f;
        while (t < InRunBeatGap)
        {
            // IsRunning is checked every frame, so a tour stopped during the gap does not begin
            // the next step.
            if (!IsRunning) yield break;
            // Unscaled, so the 1.6s gap passes in real time regardless of time scale.
            t += Time.unscaledDeltaTime;
            yield return null;
        }
        if (IsRunning) BeginStep(next);
    }

    private void Finish()
    {
        ClearStepPause();
        SetNavigationBlocked(false);   // give keyboard/controller back when the tour ends
        if (overlay != null) overlay.Hide();
        if (bubble != null)
        {
            bubble.Close();
            bubble.SetCanvasSortingOrder(BubbleDefaultSortOrder);
        }
        if (guidePet != null) guidePet.Hide();
        if (guideOrb != null) guideOrb.Hide();
        TutorialObjectiveArrow.Instance?.Hide();
        orbActive = false;
        TutorialSandbox.TearDown();      // the dummy farm goes with the pass
        TutorialState.MarkComplete();
        SupabaseClient.SetTutorialDoneAsync();     // mirror "completed" server-side
        IsRunning = false;
        step = null;
        index = -1;
    }

    private void ClearStepPause()
    {
        // A second call is harmless because only a pushed pause is popped.
        if (!stepPaused) return;
        stepPaused = false;
        PauseManager.Instance?.PopPause(StepPauseReason);
    }

    private void ApplyHighlight()
    {
        if (overlay == null) return;
        switch (step.target)
        {
            case TutorialStep.TargetKind.Anchor:
                overlay.HighlightAnchor(step.anchorKey, step.padding);
                break;
            case TutorialStep.TargetKind.World:
                // A World target whose transform is missing falls back to a plain full-screen dim.
                Transform tr = step.worldTarget != null ? step.worldTarget() : null;
                if (tr != null) overlay.HighlightWorld(tr, step.worldOffset, step.worldScreenRadius, step.padding);
                else overlay.DimAll();
                break;
            case TutorialStep.TargetKind.ScreenRect:
                overlay.HighlightScreenRect(step.screenRect, step.padding);
                break;
            default: // TargetKind.None
                overlay.DimAll();
                break;
        }
    }

    private void PointBubbleAtTarget()
    {
        if (bubble == null) return;
        switch (step.target)
        {
            case TutorialStep.TargetKind.Anchor:
                if (TutorialAnchors.TryGetRect(step.anchorKey, out RectTransform rt))
                    bubble.SetScreenTailTarget(rt);
                else bubble.HideTail();
                break;
            case TutorialStep.TargetKind.World:
                Transform tr = step.worldTarget != null ? step.worldTarget() : null;
                if (tr != null) bubble.SetWorldTailTarget(tr, 4f);
                else bubble.HideTail();
                break;
            default:
                bubble.HideTail();
                break;
        }
    }

    /// <summary>
    /// This returns a normalized viewport point (0..1). The order is above, then the side nearer
    /// the screen centre, then the far side, then below. Each spot is clamped to the rest band and
    /// rejected if it overlaps the padded target or covers the player.
    /// </summary>
    private Vector2 ResolveBubbleViewport()
    {
        if (step.hasViewport) return step.bubbleViewport;

        float s = bubble != null ? bubble.ScaleFactor : 1f;
        bubble.GetRestBand(out float minX, out float maxX, out float minY, out float maxY);
        Rect bodyScreen = bubble.BodyScreenRect();
        float w = bodyScreen.width;
        // At least 160*s of height is reserved, even for a short bubble body.
        float h = Mathf.Max(bodyScreen.height, 160f * s);
        bool havePlayer = TryPlayerScreenPoint(out Vector2 playerSp);
        bool haveTarget = TryTargetScreenRect(out Rect tr);

        if (haveTarget)
        {
            // Example at s=1: a target with yMax 350 and a 160-high body puts the "above" centre
            // at 350+70+80 = 500. On 1920x1080 an x of 400 returns about (0.208, 0.463), before
            // clamping.
            float gap = DockGap * s;
            bool leftSide = tr.center.x <= Screen.width * 0.5f;
            Vector2 above = new Vector2(tr.center.x, tr.yMax + gap + h * 0.5f);
            Vector2 outerSide = new Vector2(tr.xMax + gap + w * 0.5f, tr.center.y);
            Vector2 innerSide = new Vector2(tr.xMin - gap - w * 0.5f, tr.center.y);
            Vector2 below = new Vector2(tr.center.x, tr.yMin - gap - h * 0.5f);
            Vector2[] cands = leftSide
                ? new[] { above, outerSide, innerSide, below }
                : new[] { above, innerSide, outerSide, below };
            Rect clearTarget = PadRect(tr, 12f * s);
            foreach (Vector2 cand in cands)
            {
                float bx = Mathf.Clamp(cand.x, minX, maxX);
                float by = Mathf.Clamp(cand.y, minY, maxY);
                Rect candRect = new Rect(bx - w * 0.5f, by - h * 0.5f, w, h);
                if (!candRect.Overlaps(clearTarget) && (!havePlayer || !candRect.Contains(playerSp)))
                    return new Vector2(bx / Screen.width, by / Screen.height);
            }
            // If every candidate collides, the clamped spot above the target is used anyway.
            float fx = Mathf.Clamp(above.x, minX, maxX);
            float fy = Mathf.Clamp(above.y, minY, maxY);
            return new Vector2(fx / Screen.width, fy / Screen.height);
        }

        if (havePlayer)
        {
            // When the player is in the top 38% of the screen, the bubble goes to the bottom of
            // the band; otherwise it goes to the top.
            float py = playerSp.y > Screen.height * 0.62f ? minY : maxY;
            return new Vector2(0.5f, py / Screen.height);
        }

        return new Vector2(0.5f, 0.62f);
    }

    private bool TryPlayerScreenPoint(out Vector2 sp)
    {
        sp = default;
        Transform player = null;
        if (PlayerController3D.Instance != null) player = PlayerController3D.Instance.transform;
        else if (PlayerHealth.Local != null) player = PlayerHealth.Local.transform;
        if (player == null) return false;
        if (cam == null) cam = Camera.main;
        if (cam == null) return false;
        Vector3 s = cam.WorldToScreenPoint(player.position + Vector3.up * 1f);
        // A negative z means the point is behind the camera.
        if (s.z < 0f) return false;
        sp = new Vector2(s.x, s.y);
        return true;
    }

    private Transform WorldSubject()
    {
        if (step == null || step.target != TutorialStep.TargetKind.World) return null;
        if (step.worldTarget == null) return null;
        return step.worldTarget();
    }

    // One spot where the tail gets pointed at the pet, so the first reveal after FlyTo
    // already grows from the pet and every frame after keeps retargeting.
    private void ApplyWispTail()
    {
        if (bubble == null || guidePet == null) return;
        bubble.SetScreenTailTarget(guidePet.Rect);
    }

      private void UpdateObjectiveArrow()
      {
            // The arrow stays hidden while lines are being read, on hidePet beats, and for targets
            // that are not Anchor or World.
            if (step == null || step.hidePet
                || (step.requiresAction && !holeOpened)
                || (step.target != TutorialStep.TargetKind.Anchor && step.target != TutorialStep.TargetKind.World)
                || !TryTargetScreenRect(out Rect objRect))
            {
                TutorialObjectiveArrow.Instance?.Hide();
                return;
            }
          Vector2 center = objRect.center;
          bool onscreen = center.x >= 0f && center.x <= Screen.width && center.y >= 0f && center.y <= Screen.height;
          // Hysteresis band on the offscreen swap: a target hovering right at the screen edge would otherwise
          // flicker between orb and arrow every frame. The latch sets beyond 0.9 of the half-screen and clears
          // only once the target is back within 0.84.
          float edgeX = Mathf.Abs(center.x - Screen.width * 0.5f) / (Screen.width * 0.5f);
          float edgeY = Mathf.Abs(center.y - Screen.height * 0.5f) / (Screen.height * 0.5f);
          float edgeFrac = Mathf.Max(edgeX, edgeY);
          float band = arrowEdgeLatch ? ArrowEdgeBandOff : ArrowEdgeBandOn;
          bool atEdge = edgeFrac > band;
          arrowEdgeLatch = atEdge;
          // The orb alone handles a target that is fully on-screen and away from the edges.
          // Otherwise the arrow points, told whether the target is on-screen.
          if (onscreen && !atEdge && orbActive)
          {
              // The orb owns the on-stage beckon — one motion layer.
              TutorialObjectiveArrow.Instance?.Hide();
              return;
          }
          TutorialObjectiveArrow.Get().PointAt(objRect, onscreen);
      }

    // Where the pet wants to be: just above the bubble's body, else beside it — always clamped
    // on-screen and clear of the objective.
    private Vector2 ComputePetTarget()
    {
        float s = bubble != null ? bubble.ScaleFactor : 1f;
        float half = PetHalf * s;
        float margin = PetMargin * s;
        // Example on 1920x1080 at s=1: x runs from 127.6 to 1792.4 and y from 156.4 to 880.4.
        float minX = Screen.width * 0.03f + half;
        float maxX = Screen.width * 0.97f - half;
        float minY = Screen.height * 0.08f + half;
        float maxY = Screen.height * 0.88f - half;

        // Without a bubble, the avoid rect is a zero-size rect at the origin.
        Rect bubbleRect = bubble != null ? bubble.BodyScreenRect() : default;
        Rect avoidBubble = PadRect(bubbleRect, 8f * s);

        // Authored pet position: only the screen clamps still apply.
        if (step.hasPetViewport)
        {
            return new Vector2(
                Mathf.Clamp(Screen.width * step.petViewport.x, minX, maxX),
                Mathf.Clamp(Screen.height * step.petViewport.y, minY, maxY));
        }

        bool haveTarget = TryTargetScreenRect(out Rect tr);
        Rect avoidTarget = haveTarget ? PadRect(tr, 12f * s) : default;

        // 1. just above the bubble's body.
        Vector2 above = new Vector2(Mathf.Clamp(avoidBubble.center.x, minX, maxX), avoidBubble.yMax + margin);
        // 2. beside the bubble's edge, outboard side first.
        bool leftSide = avoidBubble.center.x <= Screen.width * 0.5f;
        float bodyY = Mathf.Clamp(avoidBubble.center.y, minY, maxY);
        Vector2 besideOut = new Vector2(leftSide ? avoidBubble.xMax + margin : avoidBubble.xMin - margin, bodyY);
        Vector2 besideIn = new Vector2(leftSide ? avoidBubble.xMin - margin : avoidBubble.xMax + margin, bodyY);
        Vector2[] cands = { above, besideOut, besideIn };

        foreach (Vector2 c in cands)
        {
            // Out-of-bounds candidates are skipped rather than clamped. Only the final fallback is
            // clamped.
            if (c.x < minX || c.x > maxX || c.y < minY || c.y > maxY) continue;
            if (haveTarget)
            {
                Rect petRect = new Rect(c.x - half, c.y - half, half * 2f, half * 2f);
                if (petRect.Overlaps(avoidTarget)) continue;
            }
            return c;
        }

        return new Vector2(above.x, Mathf.Clamp(above.y, minY, maxY));
    }

    // The tutorial's on-screen subject this step, as a screen-space rect (UI anchors map directly;
    // world targets are projected through the main camera). False if there's nothing to target.
    private bool TryTargetScreenRect(out Rect r)
    {
        r = default;
        switch (step.target)
        {
            case TutorialStep.TargetKind.Anchor:
                if (TutorialAnchors.TryGetRect(step.anchorKey, out RectTransform rt)) { r = ScreenRectOf(rt); return true; }
                return false;
            case TutorialStep.TargetKind.World:
                Transform tr = step.worldTarget != null ? step.worldTarget() : null;
                if (tr == null) return false;
                if (cam == null) cam = Camera.main;
                if (cam == null) return false;
                Vector3 s = cam.WorldToScreenPoint(tr.position + step.worldOffset);
                if (s.z < 0f) return false;
                // worldScreenRadius is in screen pixels, and the target becomes a square of twice
                // that side.
                float wr = step.worldScreenRadius;
                r = new Rect(s.x - wr, s.y - wr, wr * 2f, wr * 2f);
                return true;
            case TutorialStep.TargetKind.ScreenRect:
                r = step.screenRect;   // used as-is, no projection
                return true;
            default:
                return false;
        }
    }

    private static Rect ScreenRectOf(RectTransform rt)
    {
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // Taking the min and max of corners 0 and 2 yields a positive-size rect even if the
        // transform is flipped.
        return Rect.MinMaxRect(
            Mathf.Min(corners[0].x, corners[2].x), Mathf.Min(corners[0].y, corners[2].y),
            Mathf.Max(corners[0].x, corners[2].x), Mathf.Max(corners[0].y, corners[2].y));
    }

    /// <summary>
    /// Example: (100,100,50,20) padded by 12 gives (88,88,74,44).
    /// </summary>
    private static Rect PadRect(Rect r, float p) => new Rect(r.xMin - p, r.yMin - p, r.width + 2f * p, r.height + 2f * p);

    // The "already earned" line rides along at the end of every beat the player already earned,
    // so the beat is never left empty.
    private static string[] AppendAlreadyDoneLine(string[] lines)
    {
        const string DoneLine = "You've already earned this one. I'll mark it Completed and we'll move on.";
        // A null or empty list gets just the done line. Three lines become four, with the done
        // line last.
        if (lines == null || lines.Length == 0) return new[] { DoneLine };
        var both = new string[lines.Length + 1];
        System.Array.Copy(lines, both, lines.Length);
        both[lines.Length] = DoneLine;
        return both;
    }

    private int IndexOfStepId(string id)
    {
        // A null or empty saved id, or no step list yet, gives -1, which means a fresh start.
        if (string.IsNullOrEmpty(id) || steps == null) return -1;
        for (int i = 0; i < steps.Count; i++)
            if (steps[i].id == id) return i;
        return -1;
    }

    private void TickEscapeWatchdog()
    {
        // Either three or more touches held at once or the Escape key counts as the hidden escape.
        bool escapeHeld = FingersDown() >= EscapeFingerCount
                          || (Keyboard.current != null && Keyboard.current.escapeKey.isPressed);
        if (escapeHeld)
        {
            // Unscaled, so the 2s hold still counts while the game is paused. Releasing resets the
            // timer to zero.
            escapeTimer += Time.unscaledDeltaTime;
            if (escapeTimer >= EscapeHoldSeconds)
            {
                Debug.LogWarning("[TutorialManager] hidden escape held — ending the tour (resume point kept).");
                // StopTour leaves the saved step untouched, so a later StartTour with resume
                // returns to this point.
                StopTour(markComplete: false);
            }
        }
        else escapeTimer = 0f;
    }

    private static int FingersDown()
    {
        Touchscreen ts = Touchscreen.current;
        if (ts == null) return 0;
        int down = 0;
        var touches = ts.touches;
        for (int i = 0; i < touches.Count; i++)
            if (touches[i].press.isPressed) down++;
        return down;
    }
}
