// Stand-in for the Unity engine (UnityEngine): the engine's own driver. Unity is absent; the start program
// and the tests drive this stand-in through the small API below. All state is static (one engine per process).
//
//   Engine.Step(float deltaTime)          one frame: Time advances; pending Starts; FixedUpdate steps for the time
//                                         accumulated (each: FixedUpdate, physics, WaitForFixedUpdate coroutines);
//                                         async continuations posted to the main-thread SynchronizationContext;
//                                         Starts of new objects; Update; coroutines (null, WaitForSeconds, nested);
//                                         end of frame: Destroy, pending LoadSceneAsync, Input key edges.
//                                         Installs the main-thread SynchronizationContext on the calling thread.
//   Engine.Reset()                        destroys the scene (OnDisable/OnDestroy run), then forgets everything:
//                                         objects, assets, Resources, scene registrations, coroutines, queued async
//                                         continuations, Input, Time (fixedDeltaTime back to 0.02), Cursor, ErrorCount.
//   using (Engine.BuildingAsset()) {...}  GameObjects made (or instantiated) inside are assets/prefabs: they never get
//                                         Awake/Start/Update and FindObjectsOfType does not see them.
//   Resources.Register(path, asset)       makes Resources.Load<T>(path) return it.
//   SceneManager.Register(name, build)    build() creates the scene's objects; their Awake/OnEnable run after build()
//                                         returns, in execution order (DefaultExecutionOrder, then creation order).
//   SceneManager.LoadScene(name)          destroys the scene objects and builds the scene now.
//   SceneManager.LoadSceneAsync(name)     the same at the end of the current frame.
//   Input.SetAxis(name, v), Input.SetKey(KeyCode, bool down), Input.mousePosition = v, Input.ResetAll()
//                                         GetKeyDown/GetKeyUp are true during the next frame after the change.
//   Camera.main                           the first enabled Camera on an active object whose tag is "MainCamera"
//                                         (set gameObject.tag = "MainCamera").
//   Engine.ErrorCount                     number of Debug.LogError/LogException calls since Reset.
// Objects made outside BuildingAsset and outside a scene build Awake at once when active (like Unity).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<(string name, AsyncOperation op)> pendingLoads = new List<(string, AsyncOperation)>();
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static int assetDepth, building, suspend, seqCounter, errorCount;
        internal static int physicsSteps;
        internal static bool inFixedStep;
        private static MainThreadSyncContext context = new MainThreadSyncContext();

        public static int ErrorCount => errorCount;
        internal static void CountError() => Interlocked.Increment(ref errorCount);

        // ---------- frame loop ----------

        public static void Step(float deltaTime)
        {
            Install();
            Time.BeginFrame(Math.Max(0f, deltaTime));
            Input.BeginFrame();
            RunStarts();
            while (Time.fixedTimeD + Time.fixedDeltaTime <= Time.timeD + 1e-7)
            {
                Time.fixedTimeD += Time.fixedDeltaTime;
                inFixedStep = true;
                try
                {
                    foreach (var mb in Ordered()) if (CanRun(mb)) Call(mb, "FixedUpdate");
                    Physics.Simulate(Time.fixedDeltaTime);
                    physicsSteps++;
                    ResumeCoroutines(true);
                }
                finally { inFixedStep = false; }
            }
            context.RunPending();
            RunStarts();
            foreach (var mb in Ordered()) if (CanRun(mb)) Call(mb, "Update");
            ResumeCoroutines(false);
            ProcessDestroys();
            while (pendingLoads.Count > 0)
            {
                var (name, op) = pendingLoads[0];
                pendingLoads.RemoveAt(0);
                LoadSceneNow(name);
                op.isDone = true;
            }
            ProcessDestroys();
            Input.EndFrame();
        }

        private static void Install()
        {
            context.mainThread = Environment.CurrentManagedThreadId;
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
        }

        public static void Reset()
        {
            try
            {
                ProcessDestroys();
                foreach (var g in objects.Where(g => g.transform.parentField == null).ToList()) DestroyGameObject(g);
            }
            catch (Exception e) { Debug.LogException(e); }
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear();
            pendingLoads.Clear(); scenes.Clear(); Resources.assets.Clear();
            assetDepth = building = suspend = 0; physicsSteps = 0; errorCount = 0;
            context = new MainThreadSyncContext();
            Input.ResetAll(); Time.ResetAll(); Cursor.visible = true;
        }

        public static IDisposable BuildingAsset() { assetDepth++; return new Scope(() => assetDepth--); }

        private sealed class Scope : IDisposable
        {
            private Action _end;
            public Scope(Action end) { _end = end; }
            public void Dispose() { _end?.Invoke(); _end = null; }
        }

        private static List<MonoBehaviour> Ordered()
        {
            var list = behaviours.Where(b => !b.destroyed).ToList();
            list.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.seq.CompareTo(b.seq));
            return list;
        }

        private static bool CanRun(MonoBehaviour mb) =>
            !mb.destroyed && mb.started && mb.onEnableCalled && mb.enabledField && mb.go.activeInHierarchy;

        private static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (var mb in Ordered())
                {
                    if (mb.started || !mb.onEnableCalled || !mb.enabledField || !mb.go.activeInHierarchy) continue;
                    mb.started = true; any = true;
                    Call(mb, "Start");
                }
                if (!any) break;
            }
        }

        // ---------- messages ----------
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo FindMethod(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
                methods[(type, name)] = m;
                return m;
            }
        }

        internal static void Call(MonoBehaviour mb, string name)
        {
            var m = FindMethod(mb.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (r is IEnumerator e) StartCoroutine(mb, e);
            }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        // ---------- objects and life cycle ----------
        internal static void RegisterGameObject(GameObject g)
        {
            g.isAsset = assetDepth > 0;
            g.seq = ++seqCounter;
            if (!g.isAsset) objects.Add(g);
        }

        internal static Component AddComponent(GameObject g, Type type, bool lifecycle)
        {
            if (g == null || g.destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject.");
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
                throw new ArgumentException($"AddComponent: '{type}' cannot be added as a component.");
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && g.components.Any(c => !c.destroyed && c.GetType() == type))
            {
                Debug.LogWarning($"The component {type.Name} can't be added to '{g.name}' because it already has one of the same type.");
                return null;
            }
            var comp = (Component)Activator.CreateInstance(type, true);
            comp.go = g;
            g.components.Add(comp);
            if (comp is MonoBehaviour mb)
            {
                mb.order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                mb.seq = ++seqCounter;
                if (!g.isAsset) behaviours.Add(mb);
                if (lifecycle) Sync(mb);
            }
            return comp;
        }

        internal static void Refresh(GameObject g)
        {
            if (ReferenceEquals(g, null) || g.isAsset || g.destroyed || suspend > 0 || building > 0) return;
            RefreshTree(g);
        }

        private static void RefreshTree(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (c is MonoBehaviour mb) SyncOne(mb);
            foreach (var t in g.transform.children.ToArray()) RefreshTree(t.go);
        }

        internal static void Sync(MonoBehaviour mb)
        {
            if (suspend > 0 || building > 0) return;
            SyncOne(mb);
        }

        private static void SyncOne(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.go == null || mb.go.isAsset) return;
            bool active = mb.go.activeInHierarchy;
            if (active && !mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
                if (mb.destroyed) return;
                active = mb.go.activeInHierarchy;
            }
            bool want = active && mb.awoken && mb.enabledField;
            if (want && !mb.onEnableCalled) { mb.onEnableCalled = true; Call(mb, "OnEnable"); }
            else if (!want && mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
            if (!mb.go.activeInHierarchy) StopCoroutines(mb);
        }

        internal static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                if (g is T tg) { result.Add(tg); continue; }
                foreach (var c in g.components) if (c is T t && !c.destroyed) result.Add(t);
            }
            return result.ToArray();
        }

        internal static void QueueDestroy(Object o)
        {
            if (!Object.Alive(o) || o.destroyQueued) return;
            if (o is Transform) { Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead."); return; }
            o.destroyQueued = true;
            destroyQueue.Add(o);
        }

        private static void ProcessDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch)
                {
                    if (o is GameObject g) DestroyGameObject(g);
                    else if (o is Component c) DestroyComponent(c, true);
                    else o.destroyed = true;
                }
            }
        }

        private static void DestroyGameObject(GameObject g)
        {
            if (g.destroyed) return;
            foreach (var c in g.components.ToArray()) if (!(c is Transform)) DestroyComponent(c, false);
            foreach (var t in g.transform.children.ToArray()) DestroyGameObject(t.go);
            g.transform.parentField?.children.Remove(g.transform);
            g.transform.destroyed = true;
            g.destroyed = true;
            objects.Remove(g);
        }

        private static void DestroyComponent(Component c, bool detach)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
                if (mb.awoken) Call(mb, "OnDestroy");
                StopCoroutines(mb);
                behaviours.Remove(mb);
            }
            c.destroyed = true;
            if (detach) c.go.components.Remove(c);
        }

        // ---------- scenes ----------
        internal static bool LoadSceneNow(string name)
        {
            Install();
            if (!scenes.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been registered (SceneManager.Register).");
                return false;
            }
            // The old scene is torn down and the new one is built within this call; Unity's
            // SceneManager.LoadScene finishes loading only in the next frame.
            ProcessDestroys();
            foreach (var g in objects.Where(g => g.transform.parentField == null).ToList()) DestroyGameObject(g);
            SceneManager.activeSceneName = name;
            building++;
            try { build(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { building--; }
            if (building == 0 && suspend == 0) foreach (var mb in Ordered()) SyncOne(mb);
            return true;
        }

        // ---------- Instantiate ----------
        internal static T Clone<T>(T original, Transform parent, bool setPose, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return (T)(Object)copy;
            }
            var srcRoot = original as GameObject ?? (original as Component)?.go
                ?? throw new NotSupportedException($"Instantiate of {original.GetType().Name} is not supported by this stand-in.");
            var map = new Dictionary<Object, Object>();
            GameObject root;
            suspend++;
            try
            {
                root = CloneTree(srcRoot, null, map);
                root.name = srcRoot.name + "(Clone)";
                foreach (var kv in map)
                    if (kv.Key is Component src && !(src is Transform)) CopyFields(src, (Component)kv.Value, map);
                if (parent != null) root.transform.SetParent(parent, !setPose);
                if (setPose) { root.transform.position = position; root.transform.rotation = rotation; }
            }
            finally { suspend--; }
            Refresh(root);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            g.activeSelfField = src.activeSelfField;
            map[src] = g;
            map[src.transform] = g.transform;
            var t = g.transform;
            t.lp = src.transform.lp; t.lr = src.transform.lr; t.ls = src.transform.ls;
            if (parent != null) { t.parentField = parent; parent.children.Add(t); }
            foreach (var c in src.components)
                if (!(c is Transform) && !c.destroyed) map[c] = AddComponent(g, c.GetType(), false);
            foreach (var child in src.transform.children) CloneTree(child.go, t, map);
            return g;
        }

        private static readonly Assembly engineAssembly = typeof(Object).Assembly;
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            if (dst == null) return;
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                bool builtin = t.Assembly == engineAssembly;
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || f.IsInitOnly) continue;
                    if (builtin)
                    {
                        var ft = f.FieldType;
                        if (ft.IsValueType || ft == typeof(string) || typeof(Object).IsAssignableFrom(ft))
                            f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                    }
                    else if (IsSerialized(f)) f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                }
            }
            if (src is Behaviour sb) ((Behaviour)dst).enabledField = sb.enabledField;
        }

        private static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsLiteral && !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && IsSerializableType(f.FieldType, true);

        private static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.Assembly == engineAssembly) return t.IsValueType;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && !t.ContainsGenericParameters
                   && t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a custom [Serializable] class stays null in the copy here, while
            // Unity's serializer gives such a field a new default instance in the clone.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || (t.IsValueType && t.Assembly == engineAssembly) || depth > 10) return value;
            if (value is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var e in list) copy.Add(CopyValue(e, map, depth + 1));
                return copy;
            }
            if (!IsSerializableType(t, false)) return value;
            object n = t.IsValueType ? value
                : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(Fields))
                    if (IsSerialized(f)) f.SetValue(n, CopyValue(f.GetValue(value), map, depth + 1));
            return n;
        }

        // ---------- coroutines ----------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (owner.destroyed || !owner.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c) { if (c != null) Finish(c, false); }

        internal static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var c in coroutines.ToArray()) if (c.owner == (object)mb) Finish(c, false);
        }

        private static void Finish(Coroutine c, bool resumeWaiters)
        {
            if (c.done) return;
            c.done = true;
            coroutines.Remove(c);
            if (!resumeWaiters) return;
            foreach (var w in coroutines.ToArray()) if (w.waitingOn == c) { w.waitingOn = null; Advance(w); }
        }

        private static void Advance(Coroutine c)
        {
            if (c.done) return;
            if (c.owner.destroyed) { Finish(c, false); return; }
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, c.owner); more = false; }
            if (c.done) return;
            if (!more) { Finish(c, true); return; }
            var y = c.routine.Current;
            c.current = y;
            c.yieldFrame = Time.frameCount;
            c.yieldPhysicsStep = physicsSteps;
            c.waitingOn = null;
            if (y is WaitForSeconds ws) c.resumeAt = Time.timeD + ws.seconds;
            else if (y is Coroutine inner) c.waitingOn = inner.done ? null : inner;
            else if (y is IEnumerator nested)
            {
                var inner2 = StartCoroutine(c.owner, nested);
                c.waitingOn = inner2 != null && !inner2.done ? inner2 : null;
                if (c.waitingOn == null && inner2 != null) Advance(c);
            }
        }

        private static void ResumeCoroutines(bool fixedStep)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || c.waitingOn != null) continue;
                var y = c.current;
                bool ready;
                if (fixedStep) ready = y is WaitForFixedUpdate && physicsSteps > c.yieldPhysicsStep;
                else if (y is WaitForFixedUpdate) ready = false;
                else if (y is WaitForSeconds) ready = Time.frameCount > c.yieldFrame && Time.timeD >= c.resumeAt - 1e-6;
                else if (y is AsyncOperation op) ready = op.isDone;
                else ready = Time.frameCount > c.yieldFrame;
                if (ready) Advance(c);
            }
        }

        private sealed class MainThreadSyncContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback cb, object state, ManualResetEventSlim done)> queue =
                new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
            internal int mainThread = -1;

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == mainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((d, state, done));
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;

            internal void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try { item.cb(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                    finally { item.done?.Set(); }
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object current;
        internal Coroutine waitingOn;
        internal bool done;
        internal int yieldFrame, yieldPhysicsStep;
        internal double resumeAt;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress here is only 0 or 1, unlike Unity, which reports values in between while a load
        /// is under way.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }
}
