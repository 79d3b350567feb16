// The start: boots the engine stand-in, builds the scene and plays the game from typed commands, one a line, read
// from standard input or from the file named as the argument. `--fast` drops the real-time pacing.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

public static class Program
{
    static bool fast;
    static readonly Stopwatch clock = new Stopwatch();
    static long framesRun;

    public static int Main(string[] args)
    {
        fast = args.Contains("--fast");
        string file = args.FirstOrDefault(a => !a.StartsWith("--"));
        TextReader input = file != null ? new StreamReader(file) : Console.In;
        Engine.Boot(typeof(GameManager).Assembly, GameScene.Build);
        clock.Start();
        Run(0.1f);
        string line;
        while (!Engine.QuitRequested && (line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (!Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) break;
        }
        return Engine.ExitCode;
    }

    static bool Command(string[] w)
    {
        switch (w[0])
        {
            case "wait":
                Run(Seconds(w, 1));
                return true;
            case "key":
                if (!TryKey(w.Length > 1 ? w[1] : "", out var key))
                {
                    Console.WriteLine("no key '" + (w.Length > 1 ? w[1] : "") + "'");
                    return true;
                }
                InputState.Press(key);
                Run(Math.Max(Seconds(w, 2), Time.unscaledDeltaTime));
                InputState.Release(key);
                Run(Time.unscaledDeltaTime);
                return true;
            case "click":
                Click(string.Join(' ', w.Skip(1)));
                return true;
            case "drag":
                Drag(w.Length > 1 ? w[1] : "", Seconds(w, 2), Seconds(w, 3));
                return true;
            case "screen":
                Screen();
                return true;
            case "quit":
                Application.Quit();
                return false;
            default:
                Console.WriteLine("commands: wait S | key NAME S | click TEXT | drag NAME DX DY | screen | quit");
                return true;
        }
    }

    static float Seconds(string[] w, int i) =>
        w.Length > i && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0f;

    // Runs the frame loop for some seconds, paced to real time unless --fast, so server answers arrive as they would.
    static void Run(float seconds)
    {
        int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f));
        for (int i = 0; i < frames && !Engine.QuitRequested; i++)
        {
            Engine.Step();
            framesRun++;
            if (fast) continue;
            long ahead = framesRun * 1000 / 60 - clock.ElapsedMilliseconds;
            if (ahead > 0) System.Threading.Thread.Sleep((int)ahead);
        }
    }

    static bool TryKey(string name, out Key key)
    {
        if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
        name = name switch { "up" => "UpArrow", "down" => "DownArrow", "left" => "LeftArrow", "right" => "RightArrow", "shift" => "LeftShift", _ => name };
        return Enum.TryParse(name, true, out key) && key != Key.None;
    }

    static void Click(string text)
    {
        var buttons = UiQuery.VisibleButtons().ToList();
        var button = buttons.FirstOrDefault(b => b.IsInteractable() && Matches(UiQuery.LabelOf(b), text))
            ?? buttons.FirstOrDefault(b => b.IsInteractable() && Matches(b.name, text));
        if (button == null || !UiQuery.Click(button))
        {
            Console.WriteLine($"no clickable button '{text}'");
            return;
        }
        Run(Time.unscaledDeltaTime);
    }

    static void Drag(string name, float dx, float dy)
    {
        var target = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
            .FirstOrDefault(m => m is IDragHandler && Matches(m.name, name));
        if (target == null)
        {
            Console.WriteLine($"nothing to drag named '{name}'");
            return;
        }
        var data = new PointerEventData(EventSystem.current) { delta = new Vector2(dx, dy) };
        ((IDragHandler)target).OnDrag(data);
        Run(Time.unscaledDeltaTime);
    }

    // Labels may space their letters with hair spaces (U+200A) or words with runs of spaces; a typed label
    // matches without them.
    static bool Matches(string s, string text) => s != null && text.Length > 0 && Squeeze(s).IndexOf(Squeeze(text), StringComparison.OrdinalIgnoreCase) >= 0;

    static string Squeeze(string s) => System.Text.RegularExpressions.Regex.Replace(s.Replace("\u200A", ""), @"\s+", " ").Trim();

    static void Screen()
    {
        foreach (var t in UiQuery.VisibleTexts())
        {
            if (string.IsNullOrWhiteSpace(t.text) || t.GetComponentInParent<Button>() != null) continue;
            Console.WriteLine("  text    " + Flat(t.text));
        }
        foreach (var b in UiQuery.VisibleButtons())
        {
            Console.WriteLine($"  button  [{Flat(UiQuery.LabelOf(b))}]{(b.IsInteractable() ? "" : " (locked)")}");
        }
        foreach (var s in UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None))
        {
            if (UiQuery.IsVisible(s)) Console.WriteLine($"  slider  {s.name} = {s.value:0.##}");
        }
        World<PlayerController3D>("player");
        World<TreeHealth>("tree");
        World<BaseEnemyAI>("enemy");
        World<WaveSpawnPortal>("portal");
        World<DestructibleObject>("crate");
        World<TrainingChest>("chest");
        World<XPOrb>("xp orb");
        World<MonsterCore>("core");
        World<PotionPickup>("potion");
        World<EnemySamplePickup>("sample");
    }

    static void World<T>(string label) where T : Component
    {
        foreach (var c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID))
        {
            var p = c.transform.position;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,-7} {1} at ({2:0.0}, {3:0.0}, {4:0.0})", label, c.name, p.x, p.y, p.z));
        }
    }

    static string Flat(string s) => s.Replace("\n", " / ").Trim();
}
