// Plays the host game's part, and no more: registers the game's scenes, loads "MainMenuScene",
// starts the mod as the host game does, runs frames in real time and takes typed commands, one a
// line, for the user's input and for the host game's own events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Valrara.Multiplayer;

/// <summary>
/// Drives the game for a person at a console: Main reads lines on a background thread and runs at
/// most one a frame, while Start, Wait and Command are public and do not depend on Main's thread or
/// its real-time pacing.
/// </summary>
public static class Host
{
    /// <summary>
    /// One frame's step in seconds, about 0.0167; Wait counts time in these steps, so waiting 0.5
    /// runs about 30 frames, and Main paces its loop to 60 frames a second with it.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    /// <summary>
    /// Printed line by line by the help command; it is only text, so a command added to the switch
    /// below or to World.Command needs its line here by hand.
    /// </summary>
    private static readonly string[] s_help =
    {
        "gui                      show what the screen drew last",
        "click TEXT               click the button or toggle with this text",
        "clickn N TEXT            click the Nth button or toggle with this text",
        "field N TEXT             type TEXT into the Nth text or password field (from 0)",
        "slider N VALUE           move the Nth slider (from 0)",
        "key NAME                 press a key (Return, Escape, F10, E, Q, ...)",
        "hold NAME on|off         hold or release a key",
        "focus NAME               focus the named control",
        "axis NAME VALUE          set an input axis (Horizontal, Vertical, Mouse X, Mouse Y)",
        "button NAME              press an input button (UseButton)",
        "wait SECONDS             let the game run",
        "-- in the game (the host game's part; it reports to the mod where the game does) --",
        "move X Y Z               put the player at this point on the raft",
        "turn DEGREES             turn the player round",
        "look PITCH               tilt the player's view",
        "lookat NAME              look at the named object",
        "walk|sprint|swim on|off  the player's movement state",
        "throw X Y Z              throw the hook to this point",
        "reel DISTANCE            reel the hook in by this much",
        "place TYPE X Y Z         place a block (Foundation, Floor, Wall, Storage_Small, Net, ...)",
        "destroy NAME             destroy a block",
        "bite NAME DAMAGE         the shark bites a block",
        "drop ITEM AMOUNT         drop an item (number or name) from the inventory",
        "timeout NAME             a dropped item times out",
        "collect NAME             collect a net's catch",
        "die                      the player dies",
        "esc on|off               open or close the escape menu",
        "scene                    list the scene's objects",
        "inventory                list the inventory",
        "quit                     leave the game",
    };

    /// <summary>The host game's start: its scenes, its main menu, then the mod's start.</summary>
    public static void Start()
    {
        // Runs first so the shipped valrara/ files sit in the working folder before anything opens
        // them by a path relative to it, as LogsCollector does with valrara/logs.txt.
        LayFiles(AppContext.BaseDirectory, Directory.GetCurrentDirectory());
        // The scenes must be registered before LoadScene can build one by name.
        GameScenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenuScene");
        // One frame runs so the loaded main menu is up before the mod starts, which is when
        // ValraraInitialize expects to be called.
        Engine.Frame(FrameTime);
        ValraraInitialize.Initialize();
    }

    /// <summary>Lays the shipped valrara/ files (resources.txt, the placeholder bundle) into the working folder where missing.</summary>
    private static void LayFiles(string from, string to)
    {
        string source = Path.Combine(from, "valrara");
        // Nothing is laid when the program's folder has no valrara/ folder, or when it is itself
        // the working folder, where the files already are.
        if (!Directory.Exists(source) || Path.GetFullPath(from) == Path.GetFullPath(to)) return;
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // The path stays relative to the program's folder with the valrara/ prefix kept, so
            // from/valrara/resources.txt goes to to/valrara/resources.txt.
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            // A file already in the working folder is kept as it is, so changes made there survive
            // a restart.
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>Runs frames for this long.</summary>
    public static void Wait(float seconds)
    {
        // Time is added in whole frames, so 0 or less runs no frame; the loop also ends early once
        // the engine stops running, as after quit.
        for (float t = 0; t < seconds && Engine.Running; t += FrameTime)
        {
            Engine.Frame(FrameTime);
            // With RealTime off, the frames run back to back without waiting.
            if (RealTime) Thread.Sleep(TimeSpan.FromSeconds(FrameTime));
        }
    }

    /// <summary>Whether a wait takes real time, as it does when a person plays.</summary>
    public static bool RealTime = false;

    /// <summary>Carries out one typed command; the frames around it are the caller's.</summary>
    public static void Command(string line)
    {
        // Words are split on spaces with empty entries dropped, so '  click   Join  ' gives click
        // and Join; a blank line does nothing.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // rest keeps everything after the first word as typed, inner spaces included; tail joins
        // the words from the third on with single spaces, so 'clickn 2 New  Game' gives words[1] 2
        // and tail 'New Game'.
        string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : string.Empty;
        string tail = words.Length > 2 ? string.Join(" ", words.Skip(2)) : string.Empty;
        switch (words[0])
        {
            case "help": foreach (string h in s_help) Console.WriteLine(h); break;
            case "gui": foreach (string d in GUI.Drawn) Console.WriteLine("  " + d); break;
            case "click": GUI.Click(rest); break;
            case "clickn": GUI.Click(tail, int.Parse(words[1])); break;
            case "field": GUI.SetField(int.Parse(words[1]), tail); break;
            case "slider": GUI.SetSlider(int.Parse(words[1]), Number(words[2])); break;
            // The same key is handed both to Input and to GUI, so each sees the one press.
            case "key": KeyCode key = Key(words[1]); Input.PressKey(key); GUI.SendKey(key); break;
            // Any word but on releases the key.
            case "hold": Input.HoldKey(Key(words[1]), words[2] == "on"); break;
            case "focus": GUI.FocusControl(rest); break;
            // An axis name may hold a space, so the value is the last word and the name is every
            // word between: 'axis Mouse X 0.5' sets 'Mouse X' to 0.5.
            case "axis": Input.SetAxis(string.Join(" ", words.Skip(1).Take(words.Length - 2)), Number(words[words.Length - 1])); break;
            case "button": Input.PressButton(rest); break;
            case "wait": Wait(Number(words[1])); break;
            case "quit": Application.Quit(); break;
            // Every other first word, unknown ones included, goes on to World.Command, which needs
            // the game scene.
            default: World.Command(words); break;
        }
    }

    /// <summary>
    /// Parsed with the invariant culture, so 0.5 reads the same whatever the machine's locale; a
    /// bad number throws FormatException, which Main prints as a bad command.
    /// </summary>
    private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Key names match KeyCode members without regard to case, so return gives KeyCode.Return; an
    /// unknown name throws.
    /// </summary>
    private static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

    public static void Main()
    {
        // Console.ReadLine blocks, so a separate thread feeds lines into this queue while the main
        // thread keeps running frames.
        BlockingCollection<string> lines = new BlockingCollection<string>();
        // As a background thread it does not keep the process alive once the main loop ends.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            // The end of input marks the queue complete, which lets the loop below quit once the
            // queue is empty.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        // Set before Start, so every wait command typed from here on passes in real time.
        RealTime = true;
        Start();
        // next is when the next frame is due; it moves on one fixed step each frame, keeping an
        // even 60 frames a second.
        DateTime next = DateTime.UtcNow;
        while (Engine.Running)
        {
            // One command a frame, so what a command does is on the screen before the next one.
            if (lines.TryTake(out string line))
            {
                // A command that throws, as on a bad number or a missing word, is reported and the
                // loop goes on.
                try { Command(line); }
                catch (Exception e) { Console.WriteLine("Bad command: " + e.Message); }
            }
            else if (lines.IsCompleted) Application.Quit();
            Engine.Frame(FrameTime);
            next += TimeSpan.FromSeconds(FrameTime);
            TimeSpan sleep = next - DateTime.UtcNow;
            // When a frame runs late, next is reset to now instead of being caught up, so a slow
            // stretch such as a wait command is not followed by a burst of frames with no sleep.
            if (sleep > TimeSpan.Zero) Thread.Sleep(sleep); else next = DateTime.UtcNow;
        }
    }
}
