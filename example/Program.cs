/*
 * Runs the game from the console. It reads option pairs, registers and loads the scene, steps one
 * frame and reports, then takes one command per line until input ends or a quit is requested. Each
 * command injects input through Host and steps frames of 1/60 s. Report prints only the texts and
 * images that appeared, changed or vanished since the last report, using the shown dictionary as
 * its memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Starts the game on the engine stand-in: loads the scene, runs frames of 1/60 s, takes one
/// command a line from standard input and prints what the screen shows.
/// </summary>
public static class Program
{
    const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// Holds the last reported screen, keyed by Label; a text's value is its parsed text and an
    /// image's value is "shown".
    /// </summary>
    static readonly Dictionary<string, string> shown = new Dictionary<string, string>();

    public static int Main(string[] args)
    {
        int stage = 0;
        // Options come as name-value pairs, and a trailing name with no value is skipped by the
        // bounds check, e.g. a lone --stage leaves stage at 0.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--platform": Host.SetPlatform(Enum.Parse<RuntimePlatform>(args[i + 1], true)); break;
                case "--stage": stage = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--seed": UnityEngine.Random.InitState(int.Parse(args[i + 1], CultureInfo.InvariantCulture)); break;
                // Exits with code 2 before anything is registered or loaded.
                default: Console.WriteLine($"Unknown option: {args[i]}"); return 2;
            }
        }

        GameScene.Register(stage);
        Host.LoadScene(GameScene.Name);
        // One frame is stepped before the first report, so that report shows the scene after its
        // first update.
        Host.Step(FrameSeconds);
        Report();

        string line;
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (!string.IsNullOrWhiteSpace(line))
                Execute(line.Trim());
        }

        // When input runs out, the game is quit here unless it already asked to quit.
        if (!Host.QuitRequested)
            Application.Quit();
        return 0;
    }

    static void Execute(string command)
    {
        Keyboard keyboard = Keyboard.current;
        string[] words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // The switch matches the whole trimmed command first, so a bare click is a mouse press,
        // while click with a name falls through to the button search.
        switch (command)
        {
            // A tap is a touch down and a touch up at the screen centre, over two frames.
            case "tap": Touch(new Vector2(960f, 540f), new Vector2(960f, 540f)); break;
            // Screen y grows upward here, so a swipe up runs from 400 to 640, a rise of 240
            // pixels.
            case "swipe up": Touch(new Vector2(960f, 400f), new Vector2(960f, 640f)); break;
            case "swipe down": Touch(new Vector2(960f, 640f), new Vector2(960f, 400f)); break;
            case "click": Frame(() => Host.Press(Mouse.current.leftButton)); break;
            case "space": Frame(() => Host.Press(keyboard.spaceKey)); break;
            case "enter": Frame(() => Host.Press(keyboard.enterKey)); break;
            case "escape": Frame(() => Host.Press(keyboard.escapeKey)); break;
            case "w": Frame(() => Host.Press(keyboard.wKey)); break;
            case "s": Frame(() => Host.Press(keyboard.sKey)); break;
            case "up": Frame(() => Host.Press(keyboard.upArrowKey)); break;
            case "down": Frame(() => Host.Press(keyboard.downArrowKey)); break;
            case "l": Frame(() => Host.Press(keyboard.lKey)); break;
            case "p": Frame(() => Host.Press(keyboard.pKey)); break;
            case "r": Frame(() => Host.Press(keyboard.rKey)); break;
            case "1": Frame(() => Host.Press(keyboard.digit1Key)); break;
            case "2": Frame(() => Host.Press(keyboard.digit2Key)); break;
            case "hold shift": Frame(() => Host.Hold(keyboard.leftShiftKey)); break;
            case "release shift": Frame(() => Host.Release(keyboard.leftShiftKey)); break;
            case "pause": Frame(() => Host.Pause(true)); break;
            case "resume": Frame(() => Host.Pause(false)); break;
            // Returns before Report, so printing the screen leaves shown unchanged for the next
            // diff.
            case "screen": PrintScreen(); return;
            case "quit": Application.Quit(); break;
            default:
                // Only wait and click take an argument; a found button is invoked and then one
                // empty frame is stepped.
                if (words[0] == "wait" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    Wait(seconds);
                else if (words[0] == "click" && words.Length == 2 && ClickButton(words[1]))
                    Frame(() => { });
                else
                    Console.WriteLine($"Unknown command: {command}");
                break;
        }
        Report();
    }

    static void Frame(Action input)
    {
        // The input is applied before the step, so the same frame sees it.
        input();
        Host.Step(FrameSeconds);
    }

    static void Touch(Vector2 from, Vector2 to)
    {
        Frame(() => Host.TouchDown(from));
        Frame(() => Host.TouchUp(to));
    }

    static bool ClickButton(string name)
    {
        // Takes the first active button with exactly that object name; FindObjectsOfType without
        // an argument skips inactive ones.
        Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name);
        if (button == null)
            return false;
        button.onClick.Invoke();
        return true;
    }

    /// <summary>
    /// Runs the frames, printing what changed every half second of them.
    /// </summary>
    static void Wait(float seconds)
    {
        // Time is rounded to whole frames, e.g. 1.5 s gives 90 frames with reports at frames 30,
        // 60 and 90, while 0.2 s gives 12 frames and leaves reporting to Execute.
        int frames = Mathf.RoundToInt(seconds / FrameSeconds);
        for (int i = 1; i <= frames && !Host.QuitRequested; i++)
        {
            Host.Step(FrameSeconds);
            if (i % 30 == 0)
                Report();
        }
    }

    /// <summary>
    /// Each visible text as it reads (tags left out, typed-out part only) and each visible image.
    /// </summary>
    static Dictionary<string, string> Visible()
    {
        var now = new Dictionary<string, string>();
        foreach (TMP_Text text in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.enabled))
        {
            string parsed = text.GetParsedText();
            // When maxVisibleCharacters hides part of the text, only the revealed prefix counts.
            if (text.maxVisibleCharacters < parsed.Length)
                parsed = parsed.Substring(0, text.maxVisibleCharacters);
            parsed = parsed.Replace("\n", " / ").Trim();
            // Empty texts are left out, so a cleared text shows up in Report as gone.
            if (parsed.Length > 0)
                now[Label(text.transform)] = parsed;
        }
        foreach (Image image in UnityEngine.Object.FindObjectsOfType<Image>().Where(i => i.enabled))
            now[Label(image.transform)] = "shown";
        return now;
    }

    static string Label(Transform t)
    {
        Transform parent = t.parent;
        // Adds the parent's name unless the parent holds the Canvas, e.g. TimerText under the
        // canvas stays TimerText, and a child Label of Retry becomes Retry/Label.
        return parent != null && parent.GetComponent<Canvas>() == null ? parent.name + "/" + t.name : t.name;
    }

    static void Report()
    {
        Dictionary<string, string> now = Visible();
        // Unscaled time keeps the stamp moving while the time scale is 0.
        string stamp = $"[{Time.unscaledTime,6:0.00}s]";
        foreach (var pair in now)
            if (!shown.TryGetValue(pair.Key, out string before) || before != pair.Value)
                Console.WriteLine($"{stamp} {pair.Key}: {pair.Value}");
        foreach (var pair in shown)
            if (!now.ContainsKey(pair.Key))
                Console.WriteLine($"{stamp} {pair.Key}: {(pair.Value == "shown" ? "hidden" : string.Empty)}");
        shown.Clear();
        foreach (var pair in now)
            shown[pair.Key] = pair.Value;
    }

    static void PrintScreen()
    {
        Console.WriteLine($"-- screen at {Time.unscaledTime:0.00}s --");
        foreach (var pair in Visible())
            Console.WriteLine($"{pair.Key}: {pair.Value}");
        // Lists world sprites only: enabled renderers with a sprite and no Canvas above them.
        foreach (SpriteRenderer sr in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>())
            if (sr.enabled && sr.sprite != null && sr.GetComponentInParent<Canvas>() == null)
                Console.WriteLine($"world {sr.name} at {sr.transform.position.x:0.00}, {sr.transform.position.y:0.00}");
        foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            if (source.isPlaying)
                Console.WriteLine($"playing {source.clip.name} on {source.name}{(source.loop ? ", looped" : string.Empty)}");
        Console.WriteLine("--");
    }
}
