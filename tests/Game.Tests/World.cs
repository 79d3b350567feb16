using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// The game as the start (host/) joins it: a fresh data folder, the engine booted with the host's scene, and the
// player's means (frames, keys, clicks) to drive it.
public sealed class World : IDisposable
{
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
    public readonly List<string> Log = new List<string>();

    public World(bool boot = true)
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
        Engine.Log = Log.Add;
        if (boot) Boot();
    }

    public void Boot() => Engine.Boot(typeof(GameManager).Assembly, GameScene.Build);

    // Starts the game again on the data this session left, with these values saved as an earlier session would have
    // left them (the PlayerPrefs keys the game writes; LocalAccountReset.cs lists them). Ints stay ints, others strings.
    public void Relaunch(params (string key, object value)[] saved)
    {
        foreach (var (key, value) in saved)
        {
            if (value is int i) PlayerPrefs.SetInt(key, i);
            else PlayerPrefs.SetString(key, value.ToString());
        }
        PlayerPrefs.Save();
        Boot();
    }

    public void Seconds(float s) => Engine.RunSeconds(s);

    public void Until(Func<bool> condition, float maxSeconds = 30f, string what = "condition") =>
        Assert.True(Engine.RunUntil(condition, maxSeconds), $"{what} not reached in {maxSeconds} s");

    public IEnumerable<string> Texts() => UiQuery.VisibleTexts().Select(t => t.text);

    public bool Shows(string text) => Texts().Any(t => t != null && t.Contains(text, StringComparison.OrdinalIgnoreCase))
        || UiQuery.VisibleButtons().Any(b => Label(b).Contains(text, StringComparison.OrdinalIgnoreCase));

    // By label, else by object name (as the host's click finds them).
    public Button Button(string label) => UiQuery.VisibleButtons().FirstOrDefault(b => Label(b).Contains(label, StringComparison.OrdinalIgnoreCase))
        ?? UiQuery.VisibleButtons().FirstOrDefault(b => b.name.Contains(label, StringComparison.OrdinalIgnoreCase));

    static string Label(Button b) => System.Text.RegularExpressions.Regex.Replace(UiQuery.LabelOf(b).Replace("\u200A", ""), @"\s+", " ");

    public void Click(string label)
    {
        Until(() => Button(label) != null && Button(label).IsInteractable(), 10f, $"button '{label}'");
        Assert.True(UiQuery.Click(Button(label)), $"click on '{label}'");
        Seconds(0.1f);
    }

    public void Hold(Key key, float seconds)
    {
        InputState.Press(key);
        Seconds(seconds);
        InputState.Release(key);
        Seconds(0.05f);
    }

    // Title: accept the disclosure (shown until it has been accepted once), PLAY OFFLINE, skip the tour offer.
    public void ToHub()
    {
        Seconds(0.1f);
        if (Button("ACCEPT") != null) Click("ACCEPT");
        Click("PLAY OFFLINE");
        Until(() => Shows("FRESH RUN"), 10f, "hub");
        if (Button("SKIP FOR NOW") != null) Click("SKIP FOR NOW");
    }

    public void FreshRun()
    {
        ToHub();
        Click("FRESH RUN");
        Until(() => Shows("CORES"), 10f, "the run HUD");
    }

    public void Dispose()
    {
        InputState.ReleaseAll();
        Engine.Reset();
        Engine.Log = Console.WriteLine;
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
