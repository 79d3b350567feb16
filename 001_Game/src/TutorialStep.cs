using System;
using UnityEngine;

/// <summary>
/// One beat of a tour. An explanation step (Say, PointButton) advances when its dialogue closes; an
/// action step (DoAction, TapButton) advances when isComplete passes. TutorialManager reads the fields
/// and may rewrite some of them on a replay pass, so each list is built fresh per tour.
/// </summary>
public class TutorialStep
{
    public enum TargetKind { None, Anchor, World, ScreenRect }

    public string id;
    public string[] lines;
    public string speakerName;

    public bool requiresAction;
    public Func<bool> isComplete;
    // A beat the player already earned is explained instead of done again on a replay pass.
    public bool simulateOnReplay;
    // Set on every beat of the scripted run; a resume never lands on one of these.
    public bool inRun;

    public Action onEnter;
    public Action onComplete;

    public bool pauseGame;
    // A menu beat: the veil is up and only the highlighted target takes input. Play beats clear it.
    public bool blockInput = true;
    public bool hidePet;

    public TargetKind target = TargetKind.None;
    public string anchorKey;
    public Func<Transform> worldTarget;
    public Vector3 worldOffset;
    // Half the side of the square a world target occupies on screen, in pixels.
    public float worldScreenRadius = 90f;
    public Rect screenRect;
    // Extra room around the highlighted target, in pixels.
    public float padding = 12f;

    public bool hasViewport;
    public Vector2 bubbleViewport;
    public bool hasPetViewport;
    public Vector2 petViewport;

    public static TutorialStep Say(string id, params string[] lines)
    {
        return new TutorialStep { id = id, lines = lines };
    }

    public static TutorialStep DoAction(string id, Func<bool> isComplete, params string[] lines)
    {
        return new TutorialStep { id = id, lines = lines, requiresAction = true, isComplete = isComplete };
    }

    /// <summary>An action step whose hole opens over a registered UI anchor once the lines are read.</summary>
    public static TutorialStep TapButton(string id, string anchorKey, Func<bool> isComplete, params string[] lines)
    {
        TutorialStep step = DoAction(id, isComplete, lines);
        step.target = TargetKind.Anchor;
        step.anchorKey = anchorKey;
        return step;
    }

    /// <summary>An explanation step that highlights a registered UI anchor while its lines play.</summary>
    public static TutorialStep PointButton(string id, string anchorKey, params string[] lines)
    {
        TutorialStep step = Say(id, lines);
        step.target = TargetKind.Anchor;
        step.anchorKey = anchorKey;
        return step;
    }

    /// <summary>A gameplay beat: no veil and no menu input block, the player keeps playing.</summary>
    public TutorialStep PlayBeat()
    {
        blockInput = false;
        return this;
    }

    public TutorialStep PauseGame()
    {
        pauseGame = true;
        return this;
    }

    /// <summary>Where the bubble's body rests, as a viewport point (0..1).</summary>
    public TutorialStep RestAt(float x, float y)
    {
        hasViewport = true;
        bubbleViewport = new Vector2(x, y);
        return this;
    }

    /// <summary>Where the guide pet rests, as a viewport point (0..1).</summary>
    public TutorialStep RestPetAt(float x, float y)
    {
        hasPetViewport = true;
        petViewport = new Vector2(x, y);
        return this;
    }

    public TutorialStep HidePet()
    {
        hidePet = true;
        return this;
    }

    public TutorialStep SimulateOnReplay()
    {
        simulateOnReplay = true;
        return this;
    }
}
