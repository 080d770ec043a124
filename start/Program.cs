/*
 * Runs the game without an editor and drives it from standard input. A background thread queues
 * input lines, and the main loop takes them only between frames. Each frame does the same steps in
 * order: step the engine, let go of a key from press, run every queued command that no gate holds
 * back, then let go of holds whose time is up. The gates are _busyFrame, _busyUntil and the
 * pressed key, and they make press, frames and wait hold back the next command. Scene objects are
 * found through Scenes.Named and object searches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Normal.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The host's part: registers the scenes (Scenes.cs), loads MainMenu, runs frames at about 60 a
/// second and plays the commands typed on standard input between frames.
/// </summary>
static class Program
{
    /// <summary>
    /// Printed for help and, on standard error, when the arguments can't be parsed.
    /// </summary>
    const string Usage =
@"usage: Start --matcher ws://127.0.0.1:<port> [--app-key <key>] [--presenter]
commands, one a line (hold, release and mouse return at once; press, frames and wait hold back the next command):
  type <text>                      type into the room name field
  click <button>                   click the active button of that name: Start, Hint, Back, ConnectButton,
                                   ExitButton, ToggleBlockers
  hold <key|axis> [value] <secs>   hold a key (W A S D also drive the Vertical/Horizontal axes) or an axis
                                   (Horizontal, Vertical, Mouse X, Mouse Y; value 1 if left out)
  release <key|axis>               let go before the time is up
  press <key>                      down for one frame, then up (K scatters scenery, P toggles split screen)
  mouse <x> <y>                    move the mouse (screen 1920x1080)
  frames <N>                       run N frames
  wait <secs>                      run that many seconds
  state                            print scene, screens, characters, game state, cursor, cameras, scenery
  help                             this text
  quit                             leave (so does the end of input)";

    /// <summary>
    /// Set matches these case-insensitively and writes the axis back in this spelling.
    /// </summary>
    static readonly string[] Axes = { "Horizontal", "Vertical", "Mouse X", "Mouse Y" };
    /// <summary>
    /// The state report prints these in this order, looking each up in Scenes.Named.
    /// </summary>
    static readonly string[] Screens = { "MainMenu", "Hint", "ConnectForm", "Connecting", "EndGameUI", "PresentModeUI" };
    /// <summary>
    /// Keys that SetKey has put down and not yet let go, so an axis can be rebuilt from both of its
    /// opposing keys.
    /// </summary>
    static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    /// <summary>
    /// Pending automatic let-go for each held name, as a Clock second; hold removes an earlier
    /// entry of the same name, so there is one per name.
    /// </summary>
    static readonly List<(string name, double at)> Releases = new List<(string, double)>();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// _frame counts engine steps; commands wait until _frame reaches _busyFrame and the clock
    /// reaches _busyUntil; a pressed key goes up once _frame reaches _keyUpFrame.
    /// </summary>
    static int _frame, _busyFrame, _keyUpFrame;
    static double _busyUntil;
    /// <summary>
    /// Key put down by press and awaiting its release; press holds back commands until after that
    /// release, so at most one key waits here.
    /// </summary>
    static KeyCode? _pressed;

    static int Main(string[] args)
    {
        // An unknown argument, or --matcher or --app-key with no value after it, prints the usage
        // and exits with code 2.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--presenter") Scenes.Presenter = true;
            else if (args[i] == "--matcher" && i + 1 < args.Length) Scenes.MatcherURL = args[++i];
            else if (args[i] == "--app-key" && i + 1 < args.Length) Scenes.AppKey = args[++i];
            else { Console.Error.WriteLine(Usage); return 2; }
        }
        // Running goes on without a matcher; only connecting is affected.
        if (Scenes.MatcherURL == null) Console.WriteLine("Warning: no --matcher given, so connecting will fail.");

        var commands = new ConcurrentQueue<string>();
        // ReadLine blocks, so reading on its own thread keeps frames running while input is idle,
        // and the concurrent queue hands lines to the main loop; a background thread does not keep
        // the process alive.
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line);
            // End of input becomes a quit command, so piping a script ends the program cleanly.
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        // Register adds the scene builders that LoadScene looks up by name, so it has to come
        // first.
        Scenes.Register();
        SceneManager.LoadScene("MainMenu");
        Console.WriteLine("Scene MainMenu loaded; type 'help' for the commands.");

        // Start of the previous frame; the sleep at the end of the loop keeps frame starts at
        // least 1/60 s (about 16.7 ms) apart.
        double last = Clock.Elapsed.TotalSeconds;
        while (true)
        {
            var now = Clock.Elapsed.TotalSeconds;
            // The step gets the real seconds since the previous frame start, sleep included, so
            // slow frames pass a larger delta.
            Engine.Step((float)(now - last));
            last = now;
            _frame++;
            // The pressed key went down during the command run of the frame before, so the engine
            // has seen it down for exactly one step.
            if (_pressed is KeyCode key && _frame >= _keyUpFrame)
            {
                SetKey(key, false);
                _pressed = null;
            }
            // Several commands can run in one frame until one of them sets a gate; the gates are
            // checked again before each line.
            while (_frame >= _busyFrame && Clock.Elapsed.TotalSeconds >= _busyUntil && commands.TryDequeue(out var line))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                Console.WriteLine("> " + line.Trim());
                string result;
                // A failing command prints its exception message instead of ending the loop.
                try { result = Run(line.Trim()); }
                catch (Exception e) { result = "error: " + e.Message; }
                // Quit comes from a typed quit or exit, or from the end of input, and the program
                // exits with code 0.
                if (result == null) return Quit();
                if (result != "") Console.WriteLine(result);
            }
            // The list is copied first because removing from Releases while enumerating it would
            // throw.
            foreach (var hold in Releases.Where(r => r.at <= Clock.Elapsed.TotalSeconds).ToList())
            {
                Releases.Remove(hold);
                Set(hold.name, 0f);
            }
            while (Clock.Elapsed.TotalSeconds < last + 1 / 60.0) Thread.Sleep(1);
        }
    }

    static int Quit()
    {
        // Read before Reset, so errors logged while tearing down are not counted.
        int errors = Engine.ErrorCount;
        Engine.Reset(); // destroys the scene, so Realtime leaves its room
        Console.WriteLine($"Quit ({errors} errors logged).");
        return 0;
    }

    /// <summary>Runs one command; returns the text to print, or null for quit.</summary>
    static string Run(string line)
    {
        // The verb is the text before the first space; arg keeps the rest with inner spaces, as
        // type needs, while parts drops empty pieces for the numeric commands.
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space), arg = space < 0 ? "" : line.Substring(space + 1).Trim();
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (verb.ToLowerInvariant())
        {
            case "quit":
            case "exit":
                return null;
            case "help":
                return Usage;
            case "type":
            {
                // Takes the first input field found; if there are several, which one is first
                // depends on the search.
                var field = Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault();
                if (field == null) return "type: no input field on screen";
                field.text = arg;
                return $"typed '{arg}' into {field.name}";
            }
            case "click":
            {
                // Only active, enabled buttons count, and the name must match exactly, case
                // included.
                var buttons = Object.FindObjectsOfType<Button>().Where(b => b.isActiveAndEnabled).ToList();
                var button = buttons.FirstOrDefault(b => b.name == arg);
                if (button == null) return $"click: no active button '{arg}' (on screen: {string.Join(", ", buttons.Select(b => b.name))})";
                button.Click();
                return "clicked " + arg;
            }
            case "hold":
            {
                // The last word is always the seconds, and the word before it is the value only
                // when the name would still have a word left. Example: "hold Mouse X 0.5 2" gives
                // name "Mouse X", value 0.5 for 2 s, while "hold W 2" gives W at 1.
                if (parts.Length < 2 || !Number(parts[^1], out float seconds)) return "usage: hold <key|axis> [value] <seconds>";
                int nameLength = parts.Length - 1;
                if (nameLength > 1 && Number(parts[^2], out float value)) nameLength--;
                else value = 1f;
                var name = string.Join(" ", parts.Take(nameLength));
                if (!Set(name, value)) return $"hold: unknown key or axis '{name}'";
                // Holding a name again replaces its release time rather than adding a second one.
                Releases.RemoveAll(r => r.name == name);
                Releases.Add((name, Clock.Elapsed.TotalSeconds + seconds));
                return $"holding {name} at {value.ToString(CultureInfo.InvariantCulture)} for {seconds.ToString(CultureInfo.InvariantCulture)} s";
            }
            case "release":
                // Drops the pending release so it can't fire later on a new hold.
                Releases.RemoveAll(r => r.name == arg);
                return Set(arg, 0f) ? "released " + arg : $"release: unknown key or axis '{arg}'";
            case "press":
            {
                // Traced at frame 10: the key goes down now, step 11 runs with it down and then
                // releases it, commands at frame 11 are held back, and step 12 runs with it up
                // before the next command.
                if (!Key(arg, out var key)) return $"press: unknown key '{arg}'";
                SetKey(key, true);
                _pressed = key;
                _keyUpFrame = _frame + 1;
                _busyFrame = _frame + 2;
                return "pressed " + key;
            }
            case "mouse":
                if (parts.Length != 2 || !Number(parts[0], out float x) || !Number(parts[1], out float y)) return "usage: mouse <x> <y>";
                // Coordinates are used as given, with no clamping to the screen.
                Input.mousePosition = new Vector3(x, y, 0);
                return $"mouse at {Input.mousePosition}";
            case "frames":
                // Example: at frame 10, "frames 3" lets commands run again at frame 13, after
                // three more steps; zero or a negative count holds nothing back.
                if (!int.TryParse(arg, out int frames)) return "usage: frames <N>";
                _busyFrame = _frame + frames;
                return "";
            case "wait":
                if (!Number(arg, out float wait)) return "usage: wait <seconds>";
                // Measured on the real clock; when both frames and wait are set, both must have
                // passed.
                _busyUntil = Clock.Elapsed.TotalSeconds + wait;
                return "";
            case "state":
                return State();
            default:
                return $"unknown command '{verb}' (type 'help')";
        }
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same on any system locale.
    /// </summary>
    static bool Number(string s, out float value) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Enum.TryParse also accepts numeric strings such as "5" as raw enum values; requiring a
    /// leading letter rejects them.
    /// </summary>
    static bool Key(string name, out KeyCode key) =>
        Enum.TryParse(name, true, out key) && name.Length > 0 && char.IsLetter(name[0]);

    /// <summary>Holds (value != 0) or lets go of a key or an axis.</summary>
    static bool Set(string name, float value)
    {
        // Axis names win over key names; anything else that is a key goes down for a non-zero
        // value, and an unknown name returns false so the caller can report it.
        var axis = Axes.FirstOrDefault(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        if (axis != null) Input.SetAxis(axis, value);
        else if (Key(name, out var key)) SetKey(key, value != 0f);
        else return false;
        return true;
    }

    /// <summary>As Unity's input manager: W/S drive Vertical, D/A drive Horizontal.</summary>
    static void SetKey(KeyCode key, bool down)
    {
        // The axis comes from both keys, so W and S held together give 0, and letting go of S
        // while W is held gives 1 again; this overwrites any value hold set on that axis directly.
        Input.SetKey(key, down);
        if (down) Held.Add(key);
        else Held.Remove(key);
        if (key == KeyCode.W || key == KeyCode.S) Input.SetAxis("Vertical", (Held.Contains(KeyCode.W) ? 1 : 0) - (Held.Contains(KeyCode.S) ? 1 : 0));
        if (key == KeyCode.D || key == KeyCode.A) Input.SetAxis("Horizontal", (Held.Contains(KeyCode.D) ? 1 : 0) - (Held.Contains(KeyCode.A) ? 1 : 0));
    }

    static string State()
    {
        var s = new StringBuilder("-- state\n");
        s.Append("scene: ").Append(SceneManager.activeScene).Append('\n');
        s.Append("screens:");
        // "-" means the name is missing from Named or its object tests false; otherwise the state
        // is on or off by activeInHierarchy.
        foreach (var name in Screens)
            s.Append($" {name}={(Scenes.Named.TryGetValue(name, out var go) && go ? (go.activeInHierarchy ? "on" : "off") : "-")}");
        s.Append('\n');

        var main = Camera.main;
        foreach (var character in Object.FindObjectsOfType<Character>())
        {
            bool hasMainCamera = false;
            // Walks up from the main camera through its parents; yes when the character's own
            // transform is on that chain, and no when there is no main camera.
            for (var t = main ? main.transform : null; t != null; t = t.parent) hasMainCamera |= t == character.transform;
            s.Append($"character {(character.IsLocalPlayer ? "local" : "remote")} owner={character.GetComponent<RealtimeView>().ownerIDSelf}")
                .Append($" position={character.transform.position} head={character.Head.localRotation.eulerAngles}")
                .Append($" control={(character.enabled ? "on" : "off")} maincamera={(hasMainCamera ? "yes" : "no")}\n");
        }

        var realtime = Object.FindObjectsOfType<Realtime>().FirstOrDefault();
        // The room is read only while connected, and -1 is printed otherwise.
        if (realtime != null)
            s.Append($"realtime: connected={realtime.connected} connecting={realtime.connecting} clientID={(realtime.connected ? realtime.room.clientID : -1)}\n");
        // Absent in the main menu, where no GameStateComponent exists.
        var gameState = Object.FindObjectsOfType<GameStateComponent>().FirstOrDefault()?.GameState;
        if (gameState != null)
            s.Append($"gamestate: firstPlayerSpawned={gameState.firstPlayerSpawned} secondPlayerSpawned={gameState.secondPlayerSpawned}\n");
        s.Append($"cursor: visible={Cursor.visible}\n");
        foreach (var camera in Object.FindObjectsOfType<Camera>())
            s.Append($"camera {camera.name}{(camera == main ? " (main)" : "")} rect={camera.rect}\n");

        // Scenery is in Named only after ObnoroTest is built, since each scene build clears Named;
        // that build also makes Blockers, the moons, the Monument and the statues, so indexing
        // them directly is sound here.
        if (Scenes.Named.TryGetValue("Scenery", out var scenery) && scenery)
        {
            var renderers = Scenes.Named["Blockers"].GetComponentsInChildren<MeshRenderer>();
            s.Append($"scenery: {scenery.transform.childCount} objects; blockers: {renderers.Count(r => r.enabled)}/{renderers.Length} renderers shown\n");
            foreach (var name in new[] { "Moon1", "Moon2" })
            {
                // Orbit is the distance from where the object was built, taken from BuiltAt.
                var p = Scenes.Named[name].transform.position;
                s.Append($"rotator {name} position={p} orbit={Vector3.Distance(p, Scenes.BuiltAt[name]):F2}\n");
            }
            var target = Scenes.Named["Monument"].transform.position;
            foreach (var name in new[] { "Statue1", "Statue2" })
            {
                var t = Scenes.Named[name].transform;
                var toTarget = (target - t.position).normalized;
                // Degrees between the statue's forward and the direction to the Monument, where 0
                // means it faces it exactly; the clamp keeps a dot product just past ±1 from
                // rounding from giving NaN.
                var angle = Math.Acos(Math.Clamp(Vector3.Dot(t.forward, toTarget), -1f, 1f)) * 180 / Math.PI;
                s.Append($"lookat {name} forward={t.forward} off={angle:F1}\n");
            }
        }
        return s.Append("-- end").ToString();
    }
}
