using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The start (start/) as a player runs it: copies of Start.dll, fed typed commands on standard
// input, their output read back. The networked test runs them against the server stand-in.
public class StartTests
{
    /// <summary>One running copy of the start.</summary>
    sealed class Game : IDisposable
    {
        readonly Process _process;
        /// <summary>
        /// Reader-thread callbacks fill this list and Expect reads it, so every access takes this
        /// list's lock, which also carries the wake-up signal.
        /// </summary>
        readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the next line Expect will examine. Lines before it, whether they matched or
        /// not, are never examined again.
        /// </summary>
        int _read;

        public Game(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            _process = Process.Start(info);
            // One handler serves both streams, so error output is interleaved with the reports and
            // can be matched or shown on failure. A null line marks the end of a stream and is
            // dropped.
            DataReceivedEventHandler add = (sender, e) =>
            {
                if (e.Data == null) return;
                lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); }
            };
            _process.OutputDataReceived += add;
            _process.ErrorDataReceived += add;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Send(params string[] commands)
        {
            foreach (var command in commands) _process.StandardInput.WriteLine(command);
            // Without the flush the commands could stay buffered and never reach the process.
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for the next output line that matches.</summary>
        public Match Expect(string pattern, double seconds = 15)
        {
            var regex = new Regex(pattern);
            var watch = Stopwatch.StartNew();
            lock (_lines)
            {
                // Scans the unread lines first, then sleeps on the lock until a new line pulses it
                // or at most 200 ms pass, so the deadline is checked at least five times a second.
                while (true)
                {
                    while (_read < _lines.Count)
                    {
                        var match = regex.Match(_lines[_read++]);
                        if (match.Success) return match;
                    }
                    var left = TimeSpan.FromSeconds(seconds) - watch.Elapsed;
                    if (left <= TimeSpan.Zero)
                        Assert.Fail($"no line matching /{pattern}/ within {seconds} s; output:\n{string.Join("\n", _lines)}");
                    Monitor.Wait(_lines, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
                }
            }
        }

        /// <summary>The lines of one `state` report.</summary>
        public string State()
        {
            Send("state");
            Expect("^-- state$");
            // After the marker matches, _read points just past it, so start is the index of the
            // first report line.
            int start = _read;
            Expect("^-- end$");
            lock (_lines) return string.Join("\n", _lines.GetRange(start, _read - 1 - start));
        }

        /// <summary>Asks for the state until it satisfies the condition.</summary>
        public string StateUntil(Func<string, bool> condition, double seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var state = State();
                if (condition(state)) return state;
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "state never came:\n" + state);
                // The game is told to pass 0.1 s before the next report, so each poll sees later
                // game state.
                Send("wait 0.1");
            }
        }

        public void Dispose()
        {
            // Closing standard input ends the command stream. If the process has already gone the
            // close can throw, and that is ignored. A process still running after five seconds is
            // killed along with its child processes.
            try { _process.StandardInput.Close(); } catch (IOException) { }
            if (!_process.WaitForExit(5000)) _process.Kill(true);
            _process.Dispose();
        }
    }

    /// <summary>x and z of a character ("local" or "remote") in a state report.</summary>
    static (float x, float z) Position(string state, string who)
    {
        // Captures x and z and skips y, so `position=(-10.00, 0.00, 0.00)` gives (-10, 0). Only
        // the first matching character line is read.
        var m = Regex.Match(state, $@"character {who} .*position=\((-?[\d.]+), -?[\d.]+, (-?[\d.]+)\)");
        Assert.True(m.Success, $"no {who} character in:\n{state}");
        // Invariant culture keeps the dot as the decimal separator whatever the machine's locale.
        return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void TwoCopiesSpawnApartSeeEachOtherMoveAndMeet()
    {
        using var server = ObnoroServer.Server.Start(0);
        var matcher = "ws://127.0.0.1:" + server.Port;
        // Only A passes --presenter, which later decides whether P splits the screen.
        using var a = new Game("--matcher", matcher, "--presenter");
        using var b = new Game("--matcher", matcher);
        a.Send("click Start", "frames 2", "type meeting-room", "click ConnectButton", "frames 1");
        b.Send("click Start", "frames 2", "type meeting-room");
        // A's report just after its connect click shows the form replaced by the connecting
        // indicator.
        Assert.Contains("ConnectForm=off Connecting=on", a.State());
        a.Expect("Player 1 spawned at first spawn point");
        // B connects only after A has spawned, so A takes the first spawn point and B the second.
        b.Send("click ConnectButton");
        b.Expect("Player 2 spawned at second spawn point");

        // Each is placed through the synced GameState, has the main camera and no cursor.
        var stateA = a.StateUntil(s => s.Contains("secondPlayerSpawned=True") && s.Contains("character remote"));
        Assert.Contains("ConnectForm=off Connecting=off EndGameUI=off", stateA);
        Assert.Matches(@"character local owner=0 position=\(-10.00, 0.00, 0.00\).* control=on maincamera=yes", stateA);
        Assert.Contains("cursor: visible=False", stateA);
        var stateB = b.State();
        Assert.Matches(@"character local owner=1 position=\(10.00, 0.00, 0.00\).* control=on maincamera=yes", stateB);
        Assert.Matches(@"character remote owner=0 position=\(-10.00", stateB);
        Assert.Contains("EndGameUI=off", stateB);
        Assert.Contains("cursor: visible=False", stateB);

        // The mouse turns the head; P splits the screen with the other player's camera (presenter only).
        a.Send("hold Mouse X 2 0.5", "wait 0.6", "press P");
        stateA = a.State();
        // After half a second of mouse input the head's yaw must land between 10 and 399.99
        // degrees, with pitch and roll near zero.
        Assert.Matches(@"character local .*head=\(-?0.00, ([1-9]\d|[1-3]\d\d)\.\d\d, -?0.00\)", stateA);
        Assert.Contains("PresentModeUI=on", stateA);
        // In present mode the main camera takes the left half of the screen and the other camera
        // the right half.
        Assert.Contains("camera Main Camera (main) rect=(x:0.00, y:0.00, width:0.50, height:1.00)", stateA);
        Assert.Contains("camera Camera rect=(x:0.50, y:0.00, width:0.50, height:1.00)", stateA);
        a.Send("press P");
        Assert.Contains("width:1.00", a.State());
        // B started without --presenter, so P leaves its present mode off.
        b.Send("press P");
        Assert.Contains("PresentModeUI=off", b.State());

        // B walks towards A (W, forward from SpawnPoint2); A sees it come nearer.
        b.Send("hold W 4");
        a.StateUntil(s => Position(s, "remote").x < 7f);
        Assert.True(Position(b.State(), "local").x < 10f);

        // Within 6 units the game ends on both: EndGameUI, no more control, the cursor back.
        foreach (var game in new[] { b, a })
        {
            var end = game.StateUntil(s => s.Contains("EndGameUI=on"));
            Assert.Contains("control=off", end);
            Assert.Contains("cursor: visible=True", end);
            Assert.True(Math.Abs(Position(end, "local").x - Position(end, "remote").x) < 6.5f, end);
        }
        a.Send("click ExitButton", "frames 2");
        Assert.Contains("scene: MainMenu", a.State());
    }

    [Fact]
    public void MenusConnectFormAndScenery()
    {
        // No matcher is given, so this copy never reaches a server. --presenter lets P work
        // without a connection.
        using var game = new Game("--presenter");
        var state = game.State();
        Assert.Contains("scene: MainMenu", state);
        Assert.Contains("MainMenu=on Hint=off", state);
        game.Send("click Hint");
        Assert.Contains("MainMenu=off Hint=on", game.State());
        game.Send("click Back");
        Assert.Contains("MainMenu=on Hint=off", game.State());
        game.Send("click Start", "frames 2");

        state = game.State();
        Assert.Contains("scene: ObnoroTest", state);
        Assert.Contains("ConnectForm=on Connecting=off EndGameUI=off PresentModeUI=off", state);
        Assert.Contains("scenery: 0 objects; blockers: 0/4 renderers shown", state); // hidden on Awake
        Assert.Matches(@"lookat Statue1 forward=\(0.83, 0.00, 0.55\) off=0.0", state); // oriented at Start
        Assert.Matches(@"lookat Statue2 forward=\(-0.83, 0.00, 0.55\) off=0.0", state);
        // The captured group ends with the closing parenthesis, so the later DoesNotContain
        // compares the full position text.
        var moon = Regex.Match(state, @"rotator Moon1 position=(\S+, \S+, \S+\)) orbit=3.00");
        Assert.True(moon.Success, state);

        // Under five characters the button does nothing.
        game.Send("type abcd", "click ConnectButton", "frames 3");
        state = game.State();
        Assert.Contains("ConnectForm=on Connecting=off", state);
        Assert.Contains("connecting=False", state);

        // K adds scenery only where the pointer hits the terrain: the first position misses it and
        // the second, at mid-height, hits it.
        game.Send("mouse 960 1080", "press K"); // above the terrain's far edge
        Assert.Contains("scenery: 0 objects", game.State());
        game.Send("mouse 960 540", "press K");
        Assert.Matches(@"scenery: [1-9]\d* objects", game.State());
        game.Send("click ToggleBlockers");
        Assert.Contains("blockers: 4/4 renderers shown", game.State());
        // The second click hides all four blocker renderers again.
        game.Send("click ToggleBlockers");
        Assert.Contains("blockers: 0/4 renderers shown", game.State());

        game.Send("press P");
        state = game.State();
        Assert.Contains("PresentModeUI=on", state);
        Assert.Contains("camera Main Camera (main) rect=(x:0.00, y:0.00, width:0.50, height:1.00)", state);
        game.Send("press P");
        Assert.Contains("PresentModeUI=off", game.State());

        // The rotator has moved on round its circle.
        state = game.State();
        Assert.Matches(@"rotator Moon1 position=\S+, \S+, \S+\) orbit=3.00", state);
        // The earlier exact position must be gone, which shows the moon moved during the frames in
        // between.
        Assert.DoesNotContain("rotator Moon1 position=" + moon.Groups[1].Value, state);
        game.Send("quit");
        // On quit the program reports its logged error count, and the test requires zero.
        game.Expect(@"^Quit \(0 errors logged\)\.$");
    }
}
