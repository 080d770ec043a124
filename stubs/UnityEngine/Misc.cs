// Stand-in for the Unity engine (UnityEngine): Debug, Time, Input, KeyCode, Cursor, Screen, Resources, Ping, attributes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>Writes to the console (stdout). Warnings, errors and exceptions carry a prefix.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("", message, null);
        public static void Log(object message, Object context) => Write("", message, context);
        public static void LogWarning(object message) => Write("Warning: ", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message, context);
        public static void LogError(object message) { Engine.CountError(); Write("Error: ", message, null); }
        public static void LogError(object message, Object context) { Engine.CountError(); Write("Error: ", message, context); }
        public static void LogException(Exception exception) { Engine.CountError(); Write("Exception: ", exception, null); }
        public static void LogException(Exception exception, Object context) { Engine.CountError(); Write("Exception: ", exception, context); }

        /// <summary>
        /// Messages go to standard output as text with a prefix, unlike Unity, which sends them to
        /// its own console and log file by log type; the error and exception calls also add to the
        /// engine's error count.
        /// </summary>
        private static void Write(string prefix, object message, Object context)
        {
            string ctx = ReferenceEquals(context, null) ? "" : $" [{(Object.Alive(context) ? context.name : "destroyed object")}]";
            Console.Out.WriteLine(prefix + (message?.ToString() ?? "Null") + ctx);
        }
    }

    public static class Time
    {
        internal static double timeD, fixedTimeD;
        private static float _deltaTime, _fixedDeltaTime = 0.02f;
        private static int _frameCount;
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Inside FixedUpdate this is the fixed time, as in Unity.</summary>
        public static float time => (float)(Engine.inFixedStep ? fixedTimeD : timeD);
        /// <summary>Inside FixedUpdate this is fixedDeltaTime, as in Unity.</summary>
        public static float deltaTime => Engine.inFixedStep ? _fixedDeltaTime : _deltaTime;
        public static float fixedDeltaTime
        {
            get => _fixedDeltaTime;
            set { if (value > 0f) _fixedDeltaTime = value; else Debug.LogWarning("Time.fixedDeltaTime must be positive."); }
        }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount => _frameCount;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(float dt)
        {
            _frameCount++;
            _deltaTime = Math.Min(dt, maximumDeltaTime);
            timeD += _deltaTime;
        }

        internal static void ResetAll()
        {
            timeD = fixedTimeD = 0; _deltaTime = 0; _frameCount = 0; _fixedDeltaTime = 0.02f; maximumDeltaTime = 1f / 3f;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift = 304,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>Scripted input: Input.SetAxis, Input.SetKey and Input.mousePosition are set by the driver.</summary>
    public static class Input
    {
        private static readonly object sync = new object();
        private static readonly string[] knownAxes = { "Horizontal", "Vertical", "Mouse X", "Mouse Y", "Mouse ScrollWheel", "Fire1", "Fire2", "Fire3", "Jump", "Submit", "Cancel" };
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pendingDown = new HashSet<KeyCode>(),
            pendingUp = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        /// <summary>
        /// No smoothing here, unlike Unity, where GetAxis eases keyboard and joystick axes toward
        /// their target while GetAxisRaw does not; both return the last value set by SetAxis.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            lock (sync)
            {
                if (axes.TryGetValue(axisName, out var v)) return v;
                if (Array.IndexOf(knownAxes, axisName) < 0) throw new ArgumentException($"Input Axis {axisName} is not setup.");
                return 0f;
            }
        }
        public static bool GetKeyDown(KeyCode key) { lock (sync) return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (sync) return up.Contains(key); }

        public static void SetAxis(string axisName, float value) { lock (sync) axes[axisName] = value; }
        /// <summary>Press (true) or release (false) a key; GetKeyDown/GetKeyUp report it during the next frame.</summary>
        public static void SetKey(KeyCode key, bool isDown)
        {
            lock (sync)
            {
                if (isDown && held.Add(key)) pendingDown.Add(key);
                else if (!isDown && held.Remove(key)) pendingUp.Add(key);
            }
        }
        public static void ResetAll()
        {
            lock (sync) { axes.Clear(); held.Clear(); pendingDown.Clear(); pendingUp.Clear(); down.Clear(); up.Clear(); }
            mousePosition = Vector3.zero;
        }

        internal static void BeginFrame()
        {
            lock (sync)
            {
                down.Clear(); down.UnionWith(pendingDown); pendingDown.Clear();
                up.Clear(); up.UnionWith(pendingUp); pendingUp.Clear();
            }
        }
        internal static void EndFrame() { lock (sync) { down.Clear(); up.Clear(); } }
    }

    public static class Cursor
    {
        /// <summary>
        /// This only stores the flag, unlike Unity, which also shows or hides the system cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920x1080, unlike Unity, which reports the size of the actual
        /// window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Driver API: Resources.Load(path) will return this asset.</summary>
        public static void Register(string path, Object asset) => assets[path] = asset;
        /// <summary>
        /// Only assets passed to Register are found, and a destroyed one gives null, unlike Unity,
        /// which loads from the project's Resources folders.
        /// </summary>
        public static Object Load(string path) => assets.TryGetValue(path, out var o) && Object.Alive(o) ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
    }

    /// <summary>Loopback addresses answer at once (1 ms); others get a real ICMP echo in the background (2 s timeout).</summary>
    public sealed class Ping
    {
        private volatile bool _done;
        private volatile int _time = -1;
        public bool isDone => _done;
        public int time => _time;

        public Ping(string address)
        {
            string host = address ?? "";
            if (host.Count(c => c == ':') == 1) host = host.Substring(0, host.IndexOf(':'));
            if (host == "localhost" || (IPAddress.TryParse(host, out var a) && IPAddress.IsLoopback(a))) { _time = 1; _done = true; return; }
            Task.Run(async () =>
            {
                try
                {
                    using var p = new System.Net.NetworkInformation.Ping();
                    var reply = await p.SendPingAsync(host, 2000);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success) { _time = Math.Max(1, (int)reply.RoundtripTime); _done = true; }
                }
                catch (Exception) { }
            });
        }
    }

    public class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : PropertyAttribute
    {
        public readonly float height;
        public SpaceAttribute() { height = 8f; }
        public SpaceAttribute(float height) { this.height = height; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public string oldName { get; }
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    }
}
