using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns Time.timeScale for pausing. Each pause source holds its own key, and the game stays frozen
/// while any key is held, so one source lifting its pause never unfreezes another's.
/// </summary>
public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance { get; private set; }

    /// <summary>
    /// Fires true when the first key is pushed and false when the last one is released.
    /// </summary>
    public event Action<bool> OnPauseChanged;

    public bool IsPaused => heldKeys.Count > 0;

    private readonly HashSet<string> heldKeys = new HashSet<string>();
    // The scale in force when the pause began, put back when the last key is released.
    private float resumeTimeScale = 1f;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Pushing a key that is already held does nothing; a key is held once.
    /// </summary>
    public void PushPause(string key)
    {
        if (!heldKeys.Add(key)) return;
        if (heldKeys.Count == 1)
        {
            resumeTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            OnPauseChanged?.Invoke(true);
        }
    }

    /// <summary>
    /// Popping a key that is not held does nothing, so callers may pop unconditionally.
    /// </summary>
    public void PopPause(string key)
    {
        if (!heldKeys.Remove(key)) return;
        if (heldKeys.Count == 0) Resume();
    }

    /// <summary>
    /// Drops every held key at once, whoever pushed it.
    /// </summary>
    public void ForceUnpause()
    {
        if (heldKeys.Count == 0) return;
        heldKeys.Clear();
        Resume();
    }

    private void Resume()
    {
        Time.timeScale = resumeTimeScale;
        OnPauseChanged?.Invoke(false);
    }

    private void OnDestroy()
    {
        // A manager destroyed while paused (a scene reload) must not leave time frozen for the
        // next scene's manager, which would take 0 as the scale to return to.
        if (heldKeys.Count > 0) Time.timeScale = resumeTimeScale;
        if (Instance == this) Instance = null;
    }
}
