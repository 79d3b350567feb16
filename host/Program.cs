// The start: boots the engine stand-in, builds the scene and plays the game from typed commands, one a line, read
// from standard input or from the file named as the argument. `--fast` drops the real-time pacing.
using System;
using System.Collections.Generic;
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
    static double secondsRun;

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
                // A chord (shift+s) holds its keys together.
                var keys = (w.Length > 1 ? w[1] : "").Split('+').Select(n => TryKey(n, out var k) ? k : Key.None).ToArray();
                if (keys.Contains(Key.None))
                {
                    Console.WriteLine("no key '" + (w.Length > 1 ? w[1] : "") + "'");
                    return true;
                }
                foreach (var key in keys) InputState.Press(key);
                Run(Math.Max(Seconds(w, 2), Time.unscaledDeltaTime));
                foreach (var key in keys) InputState.Release(key);
                Run(Time.unscaledDeltaTime);
                return true;
            case "click":
                Click(string.Join(' ', w.Skip(1)));
                return true;
            case "tap":
                Tap(w);
                return true;
            case "drag":
                Drag(w.Length > 1 ? w[1] : "", Seconds(w, 2), Seconds(w, 3));
                return true;
            case "slider":
                SetSlider(w.Length > 1 ? w[1] : "", Seconds(w, 2));
                return true;
            case "screen":
                Screen();
                return true;
            case "quit":
                Application.Quit();
                return false;
            default:
                Console.WriteLine("commands: wait S | key NAME[+NAME] S | click TEXT | tap NAME | tap X Y | drag NAME DX DY | slider NAME VALUE | screen | quit");
                return true;
        }
    }

    static float Seconds(string[] w, int i) =>
        w.Length > i && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0f;

    // Runs the frame loop for some seconds at the frame rate (Application.targetFrameRate), paced to real time unless
    // --fast, so server answers arrive as they would.
    static void Run(float seconds)
    {
        int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.unscaledDeltaTime));
        for (int i = 0; i < frames && !Engine.QuitRequested; i++)
        {
            Engine.Step();
            secondsRun += Time.unscaledDeltaTime;
            if (fast) continue;
            long ahead = (long)(secondsRun * 1000) - clock.ElapsedMilliseconds;
            if (ahead > 0) System.Threading.Thread.Sleep((int)ahead);
        }
    }

    static bool TryKey(string name, out Key key)
    {
        if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
        name = name switch { "up" => "UpArrow", "down" => "DownArrow", "left" => "LeftArrow", "right" => "RightArrow", "shift" => "LeftShift", _ => name };
        return Enum.TryParse(name, true, out key) && key != Key.None;
    }

    // A button whose label (any text in it) or name is the whole TEXT comes before one that only contains it.
    static void Click(string text)
    {
        var buttons = UiQuery.VisibleButtons().Where(b => b.IsInteractable()).ToList();
        var button = buttons.FirstOrDefault(b => Texts(b).Append(b.name).Any(s => Squeeze(s).Equals(Squeeze(text), StringComparison.OrdinalIgnoreCase)))
            ?? buttons.FirstOrDefault(b => Texts(b).Any(s => Matches(s, text)))
            ?? buttons.FirstOrDefault(b => Matches(NameOf(b), text));
        if (button == null || !UiQuery.Click(button))
        {
            Console.WriteLine($"no clickable button '{text}'");
            return;
        }
        Run(Time.unscaledDeltaTime);
    }

    // Presses and releases the left mouse button for a frame on a screen point, or where the main camera shows the
    // world object named NAME (the first whose name is it, else contains it).
    static void Tap(string[] w)
    {
        Vector2 point;
        if (w.Length > 2) point = new Vector2(Seconds(w, 1), Seconds(w, 2));
        else
        {
            var objects = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID).Where(t => !(t is RectTransform)).ToList();
            string name = w.Length > 1 ? w[1] : "";
            var target = objects.FirstOrDefault(t => t.name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? objects.FirstOrDefault(t => Matches(t.name, name));
            if (target == null || Camera.main == null)
            {
                Console.WriteLine($"nothing to tap named '{name}'");
                return;
            }
            point = Camera.main.WorldToScreenPoint(target.position);
        }
        InputState.SetMousePosition(point);
        InputState.PressMouse(0);
        Run(Time.unscaledDeltaTime);
        InputState.ReleaseMouse(0);
        Run(Time.unscaledDeltaTime);
    }

    static void SetSlider(string name, float value)
    {
        var slider = UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).FirstOrDefault(s => UiQuery.IsVisible(s) && s.IsInteractable() && Matches(s.name, name));
        if (slider == null)
        {
            Console.WriteLine($"no slider '{name}'");
            return;
        }
        slider.value = value;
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
        // A button's texts, and its name where they say too little to tell it (an empty box, a tick, a + or -) or say
        // what another's say (each shop card's BUY MC).
        var buttons = UiQuery.VisibleButtons().Select(b => (b, label: string.Join(" | ", Texts(b).Select(Flat)))).ToList();
        foreach (var (b, label) in buttons)
        {
            bool plain = label.Length < 2 || buttons.Count(o => o.label == label) > 1;
            Console.WriteLine($"  button  [{label}]{(plain ? " " + NameOf(b) : "")}{(b.IsInteractable() ? "" : " (locked)")}");
        }
        foreach (var s in UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None))
        {
            if (UiQuery.IsVisible(s)) Console.WriteLine($"  slider  {s.name} = {s.value:0.##}");
        }
        World<PlayerController3D>("player");
        World<OrbyAI>("pet");
        World<SproutPetAI>("pet");
        World<TreeHealth>("tree");
        World<BaseEnemyAI>("enemy");
        World<WaveSpawnPortal>("portal");
        World<PortalTrigger>("portal");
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

    // Rich-text tags (<color=…>, <size=…>, <b>, <i>) are styling, not words a player reads.
    static string Flat(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"</?(b|i|size|color)(=[^>]*)?>", "").Replace("\n", " / ").Trim();

    // A button's name after its parent's, which names the control the button is part of (ShopBuyMc_3/Body).
    static string NameOf(Button b) => b.transform.parent != null ? b.transform.parent.name + "/" + b.name : b.name;

    // A text belongs to the innermost button that holds it (SKIP TOUR in Sprout's speech bubble, itself a button).
    static IEnumerable<string> Texts(Button b) => b.GetComponentsInChildren<Text>()
        .Where(t => t.GetComponentInParent<Button>() == b && UiQuery.IsVisible(t) && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text);
}
