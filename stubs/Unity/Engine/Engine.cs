// Stand-in for Unity's engine: the player loop, scenes and object lifetimes. Not a Unity API; the Player and the tests
// drive it. Everything is static, as the engine is one per process.
//
//   Engine.Reset()                         tear down every object (OnDisable/OnDestroy run), forget scenes, prefabs,
//                                          pending loads and coroutines, zero Time, screen back to 1920×1080.
//   Engine.RegisterScene(name, build)      a scene SceneManager.LoadScene(name) can load: build() runs with the new scene
//                                          active; objects it creates go into it and get Awake/OnEnable only after
//                                          build() returns, so fields can be set first (as a scene file would).
//   Engine.SetDataFolder(dir, batch), SetScreen(w, h)   what the Player is told (Application paths, Screen size).
//   Engine.LoadScene(name)                 load a registered scene now (SceneManager.LoadScene loads at the next frame).
//   Engine.BuildObjects(build)             run build() with Awake/OnEnable held until it returns (in the active scene).
//   Engine.CreatePrefab(name, setup)       a placeholder asset: a GameObject outside every scene, no messages; cloned
//                                          with Object.Instantiate.
//   Engine.Step() / Step(dt)               one frame on the real clock, or with a given delta (seconds).
//   Engine.StepFrames(n, dt), StepSeconds(s, dt)   several frames.
//   Engine.Run(frames, token)              frames at 60 a second of real time until Application.Quit, the frame count
//                                          (0 = no limit) or the token; then OnApplicationQuit and teardown.
//   Events: EarlyUpdate (after Time advances, before scene loads and Start), Resetting (start of Reset, for other
//           stand-ins).
//
// A frame: Time → EarlyUpdate → pending scene load → Start (for behaviours not yet started) → Update → coroutines →
// LateUpdate → Destroy queue.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        public sealed class SceneData
        {
            public string name;
            public int handle;
            public readonly List<GameObject> roots = new List<GameObject>();
        }

        static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static SceneData active, dontDestroy;
        static int nextHandle;
        static string pendingScene;

        static int quiet;                                   // > 0: no messages (cloning, building assets)
        static List<GameObject> recording;                  // objects created inside BuildObjects
        static bool buildingAsset;

        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();   // awoken, by execution order
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();

        static readonly Stopwatch wall = Stopwatch.StartNew();
        static double wallAtReset, lastWall;
        internal static bool manualClock;

        public static int Frame { get; private set; }
        /// <summary>Changes when a collider is added or a transform moves in the hierarchy (the order colliders are found in).</summary>
        internal static int HierarchyVersion;
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        public static event Action EarlyUpdate, Resetting;

        static Engine() { Reset(); }

        // ---------------------------------------------------------------- setup

        public static void Reset()
        {
            Resetting?.Invoke();
            TearDown();
            HierarchyVersion++;
            sceneBuilders.Clear();
            loaded.Clear();
            live.Clear();
            routines.Clear();
            destroyQueue.Clear();
            pendingScene = null;
            quiet = 0; recording = null; buildingAsset = false;
            nextHandle = 0;
            dontDestroy = new SceneData { name = "DontDestroyOnLoad", handle = -1 };
            active = new SceneData { name = "Untitled", handle = ++nextHandle };
            loaded.Add(active);
            Frame = 0; QuitRequested = false; ExitCode = 0;
            manualClock = false;
            wallAtReset = lastWall = wall.Elapsed.TotalSeconds;
            Time.ResetClock();
            Screen.SetSize(1920, 1080);
            Application.ResetState();
        }

        /// <summary>Application.dataPath is DIR/Data, persistentDataPath DIR/persistent; isBatchMode as given.</summary>
        public static void SetDataFolder(string folder, bool batchMode) => Application.SetDataFolder(folder, batchMode);
        public static void SetScreen(int width, int height) => Screen.SetSize(width, height);

        public static void RegisterScene(string name, Action build) => sceneBuilders[name] = build;

        internal static bool HasScene(string name) => sceneBuilders.ContainsKey(name);
        internal static void RequestScene(string name) => pendingScene = name;
        internal static SceneData ActiveScene => active;

        public static void LoadScene(string name)
        {
            if (!sceneBuilders.TryGetValue(name, out var build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            foreach (var scene in loaded.ToArray())
                foreach (var root in scene.roots.ToArray()) DestroyTree(root);
            loaded.Clear();
            active = new SceneData { name = name, handle = ++nextHandle };
            loaded.Add(active);
            BuildObjects(build);
            SceneManager.RaiseLoaded(new Scene(active), LoadSceneMode.Single);
        }

        public static void BuildObjects(Action build)
        {
            if (recording != null) { build(); return; }
            var made = recording = new List<GameObject>();
            quiet++;
            try { build(); }
            finally { quiet--; recording = null; }
            foreach (var go in made)
                if (go && InScene(go) && go.activeInHierarchy)
                    foreach (var node in ActiveSubtree(go)) foreach (var c in node.components.ToArray()) Wake(c);
        }

        public static GameObject CreatePrefab(string name, Action<GameObject> setup)
        {
            quiet++; buildingAsset = true;
            try { var go = new GameObject(name); setup?.Invoke(go); return go; }
            finally { quiet--; buildingAsset = false; }
        }

        // ---------------------------------------------------------------- frames

        public static void Step() => StepCore(null);
        public static void Step(float dt) => StepCore(dt);
        public static void StepFrames(int n, float dt = 1f / 60f) { for (int i = 0; i < n && !QuitRequested; i++) Step(dt); }
        public static void StepSeconds(float seconds, float dt = 1f / 60f) { float end = Time.unscaledTime + seconds; while (Time.unscaledTime < end - 1e-4f && !QuitRequested) Step(dt); }

        static void StepCore(float? dt)
        {
            double now = wall.Elapsed.TotalSeconds;
            manualClock = dt.HasValue;
            float udt = dt ?? (float)(now - lastWall);
            lastWall = now;
            Frame++;
            Time.Advance(udt);

            EarlyUpdate?.Invoke();
            if (pendingScene != null) { var s = pendingScene; pendingScene = null; LoadScene(s); }
            RunStarts();
            foreach (var b in live.ToArray()) if (b.started && b.isActiveAndEnabled && !b.destroyed) Call(b, MessagesOf(b).Update);
            RunCoroutines();
            foreach (var b in live.ToArray()) if (b.started && b.isActiveAndEnabled && !b.destroyed) Call(b, MessagesOf(b).LateUpdate);
            ProcessDestroys();
        }

        static void RunStarts()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                var pending = live.FindAll(b => !b.started && b.isActiveAndEnabled && !b.destroyed);
                if (pending.Count == 0) return;
                foreach (var b in pending)
                {
                    if (b.started || !b.isActiveAndEnabled || b.destroyed) continue;
                    b.started = true;
                    Call(b, MessagesOf(b).Start);
                }
            }
        }

        static void RunCoroutines()
        {
            foreach (var c in routines.ToArray()) if (c.Ready()) c.Advance();
            routines.RemoveAll(c => c.done);
        }

        internal static void StartCoroutine(Coroutine c)
        {
            routines.Add(c);
            c.Advance();
        }

        public static int Run(int frames = 0, CancellationToken token = default)
        {
            const double frameTime = 1.0 / 60.0;
            int start = Frame;
            while (!QuitRequested && !token.IsCancellationRequested && (frames <= 0 || Frame - start < frames))
            {
                double begin = wall.Elapsed.TotalSeconds;
                Step();
                double left = begin + frameTime - wall.Elapsed.TotalSeconds;
                if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
            }
            Shutdown();
            return ExitCode;
        }

        /// <summary>OnApplicationQuit and Application.quitting, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            foreach (var b in live.ToArray()) if (!b.destroyed) Call(b, MessagesOf(b).OnApplicationQuit);
            Application.RaiseQuitting();
            TearDown();
        }

        static void TearDown()
        {
            foreach (var scene in loaded.ToArray()) foreach (var root in scene.roots.ToArray()) DestroyTree(root);
            if (dontDestroy != null) foreach (var root in dontDestroy.roots.ToArray()) DestroyTree(root);
        }

        internal static float RealtimeSinceStartup => manualClock ? Time.unscaledTime : (float)(wall.Elapsed.TotalSeconds - wallAtReset);

        // ---------------------------------------------------------------- objects

        internal static void Created(GameObject go, Type transformType)
        {
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.gameObject = go;
            go.transform = t;
            go.components.Add(t);
            t.awoken = true;
            if (!buildingAsset) { go.sceneData = active; active.roots.Add(go); }
            recording?.Add(go);
        }

        internal static bool InScene(GameObject go) => go.transform.root.gameObject.sceneData != null;

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("AddComponent: " + type + " is not a component type");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.transform)) return go.transform;
                var rt = ReplaceTransform(go, type);
                return rt;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && go.GetComponent(req.m_Type0) == null) AddComponent(go, req.m_Type0);
            var c = AddRaw(go, type);
            if (recording != null && !recording.Contains(go)) recording.Add(go);
            if (quiet == 0 && InScene(go) && go.activeInHierarchy) Wake(c);
            return c;
        }

        static Component AddRaw(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = go;
            go.components.Add(c);
            if (c is Collider) HierarchyVersion++;
            return c;
        }

        static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go.transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.gameObject = go; t.awoken = true;
            t.parentValue = old.parentValue;
            if (old.parentValue != null) old.parentValue.children[old.parentValue.children.IndexOf(old)] = t;
            t.children.AddRange(old.children);
            foreach (var c in t.children) c.parentValue = t;
            t.lp = old.lp; t.lr = old.lr; t.ls = old.ls;
            go.components[go.components.IndexOf(old)] = t;
            go.transform = t;
            old.destroyed = true;
            return t;
        }

        /// <summary>Awake (once) and OnEnable for a component on an active object in a scene.</summary>
        internal static void Wake(Component c)
        {
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (!(c is MonoBehaviour b)) { c.awoken = true; if (c is Behaviour bh) bh.onEnableCalled = bh.enabledValue; return; }
            var m = MessagesOf(b);
            if (!b.awoken)
            {
                b.awoken = true;
                int i = live.FindIndex(x => MessagesOf(x).order > m.order);
                live.Insert(i < 0 ? live.Count : i, b);
                Call(b, m.Awake);
            }
            if (b.enabledValue && !b.onEnableCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.onEnableCalled = true;
                Call(b, m.OnEnable);
            }
        }

        static void Disable(Behaviour bh)
        {
            if (!bh.onEnableCalled) return;
            bh.onEnableCalled = false;
            if (bh is MonoBehaviour b) Call(b, MessagesOf(b).OnDisable);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (quiet > 0 || !InScene(b.gameObject) || !b.gameObject.activeInHierarchy || !b.awoken) return;
            if (b.enabledValue) Wake(b); else Disable(b);
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            if (quiet > 0 || !InScene(go)) return;
            foreach (var node in ActiveSubtree(go))
                foreach (var c in node.components.ToArray())
                {
                    if (nowActive) Wake(c);
                    else if (c is Behaviour bh) { if (bh is MonoBehaviour mb) mb.StopAllCoroutines(); Disable(bh); }
                }
        }

        /// <summary>go and every descendant whose own active flag is set (the ones whose activeInHierarchy follows go's).</summary>
        static List<GameObject> ActiveSubtree(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g) { list.Add(g); foreach (var c in g.transform.children.ToArray()) if (c.gameObject.activeSelfValue) Walk(c.gameObject); }
            Walk(go);
            return list;
        }

        static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g) { list.Add(g); foreach (var c in g.transform.children) Walk(c.gameObject); }
            Walk(go);
            return list;
        }

        internal static void Reparent(Transform t, Transform parent)
        {
            var go = t.gameObject;
            HierarchyVersion++;
            if (t.parentValue != null) t.parentValue.children.Remove(t);
            else go.sceneData?.roots.Remove(go);
            t.parentValue = parent;
            var scene = parent != null ? parent.root.gameObject.sceneData : go.sceneData;
            if (parent != null) parent.children.Add(t);
            else if (scene != null) scene.roots.Add(go);
            foreach (var node in Subtree(go)) node.sceneData = scene;
        }

        internal static List<GameObject> RootList(Transform t) => t.gameObject.sceneData?.roots;

        internal static void MoveToDontDestroy(GameObject root)
        {
            if (root.sceneData == null || root.sceneData == dontDestroy) return;
            HierarchyVersion++;
            root.sceneData.roots.Remove(root);
            dontDestroy.roots.Add(root);
            foreach (var node in Subtree(root)) node.sceneData = dontDestroy;
        }

        // ---------------------------------------------------------------- destroying

        internal static void QueueDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj) { if (obj) obj.DestroyObject(); }

        static void ProcessDestroys()
        {
            for (int guard = 0; guard < 8 && destroyQueue.Count > 0; guard++)
            {
                var due = destroyQueue.FindAll(e => e.at <= Time.time);
                if (due.Count == 0) return;
                destroyQueue.RemoveAll(e => e.at <= Time.time);
                foreach (var e in due) DestroyNow(e.obj);
            }
        }

        internal static void DestroyTree(GameObject go)
        {
            if (go.destroyed) return;
            var nodes = Subtree(go);
            bool messages = InScene(go);
            if (messages)
                foreach (var node in nodes)
                    foreach (var c in node.components.ToArray())
                        if (c is Behaviour bh) { if (bh is MonoBehaviour mb) mb.StopAllCoroutines(); Disable(bh); }
            foreach (var node in nodes)
                foreach (var c in node.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed && messages) Call(mb, MessagesOf(mb).OnDestroy);
            if (go.destroyed) return;
            var t = go.transform;
            if (t.parentValue != null) t.parentValue.children.Remove(t);
            else go.sceneData?.roots.Remove(go);
            foreach (var node in nodes)
            {
                foreach (var c in node.components) { c.destroyed = true; if (c is MonoBehaviour mb) live.Remove(mb); }
                node.destroyed = true;
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is Transform) { Debug.LogError("Can't destroy Transform component of '" + c.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead."); return; }
            if (c is Behaviour bh && InScene(c.gameObject)) { if (bh is MonoBehaviour m) m.StopAllCoroutines(); Disable(bh); }
            if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed && InScene(c.gameObject)) Call(mb, MessagesOf(mb).OnDestroy);
            c.gameObject.components.Remove(c);
            if (c is MonoBehaviour b) live.Remove(b);
            c.destroyed = true;
        }

        // ---------------------------------------------------------------- finding

        /// <summary>Components (or GameObjects) of a type in the loaded scenes and DontDestroyOnLoad, in hierarchy order.</summary>
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            bool wantGo = type == typeof(GameObject);
            var scenes = new List<SceneData>(loaded) { dontDestroy };
            foreach (var scene in scenes)
                foreach (var root in scene.roots.ToArray())
                    foreach (var node in Subtree(root))
                    {
                        if (node.destroyed || (!includeInactive && !node.activeInHierarchy)) continue;
                        if (wantGo) { yield return node; continue; }
                        foreach (var c in node.components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
                    }
        }

        // ---------------------------------------------------------------- messages

        internal sealed class Messages
        {
            /// <summary>
            /// Only these eight messages are looked up, so FixedUpdate, OnGUI and Unity's other
            /// messages are never called on a behaviour here, unlike in Unity.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public int order;
        }

        static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();

        internal static Messages MessagesOf(MonoBehaviour b)
        {
            var type = b.GetType();
            if (messageCache.TryGetValue(type, out var m)) return m;
            MethodInfo Find(string n)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var mi = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) return mi;
                }
                return null;
            }
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m = new Messages
            {
                Awake = Find("Awake"), OnEnable = Find("OnEnable"), Start = Find("Start"), Update = Find("Update"), LateUpdate = Find("LateUpdate"),
                OnDisable = Find("OnDisable"), OnDestroy = Find("OnDestroy"), OnApplicationQuit = Find("OnApplicationQuit"),
                order = order?.order ?? 0,
            };
            messageCache[type] = m;
            return m;
        }

        // Hooks for other stand-ins, around every message call and coroutine step (the Netcode stand-in implements them
        // in its own partial of Engine to run a behaviour's code as its side).
        static partial void MessageEntering(MonoBehaviour b);
        static partial void MessageLeft(MonoBehaviour b);
        internal static void EnterMessage(MonoBehaviour b) => MessageEntering(b);
        internal static void LeaveMessage(MonoBehaviour b) => MessageLeft(b);

        static void Call(MonoBehaviour b, MethodInfo method)
        {
            if (method == null) return;
            MessageEntering(b);
            try
            {
                var result = method.Invoke(b, null);
                if (result is System.Collections.IEnumerator routine && method.Name == "Start") b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            finally { MessageLeft(b); }
        }

        // ---------------------------------------------------------------- cloning

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject Node(GameObject src, Transform parent)
            {
                var go = new GameObject(src.name, src.transform.GetType());
                go.activeSelfValue = src.activeSelfValue;
                go.tag = src.tag; go.layer = src.layer; go.hideFlags = src.hideFlags;
                map[src] = go;
                if (parent != null) Reparent(go.transform, parent);
                foreach (var c in src.components)
                {
                    var copy = c is Transform ? go.transform : AddRaw(go, c.GetType());
                    map[c] = copy;
                    pairs.Add((c, copy));
                }
                foreach (var child in src.transform.children) Node(child.gameObject, go.transform);
                return go;
            }
            GameObject root;
            quiet++;
            var savedRecording = recording; recording = null;
            try
            {
                root = Node(source, null);
                foreach (var (from, to) in pairs) CopyFields(from, to, map);
            }
            finally { quiet--; recording = savedRecording; }
            recording?.Add(root);
            return root;
        }

        internal static void WakeTree(GameObject root)
        {
            if (recording != null || quiet > 0 || !InScene(root) || !root.activeInHierarchy) return;
            foreach (var node in ActiveSubtree(root)) foreach (var c in node.components.ToArray()) Wake(c);
        }

        static readonly HashSet<string> bookkeeping = new HashSet<string> { "parentValue", "children", "awoken", "onEnableCalled", "started", "coroutines", "destroyed", "instanceId", "objectName", "<gameObject>k__BackingField" };

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool engineType = from.GetType().Assembly == typeof(Object).Assembly;
            for (var t = from.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // UnityEvent fields are skipped, so a clone keeps only what its own
                    // initializer made and loses the source's persistent listeners, unlike Unity's
                    // Instantiate, which copies them.
                    if (bookkeeping.Contains(f.Name) || typeof(Delegate).IsAssignableFrom(f.FieldType) || typeof(UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                    bool copy = t.Assembly == typeof(Object).Assembly ? (engineType || f.Name == "enabledValue") : Serialized(f);
                    if (copy && !(f.IsInitOnly && !engineType)) f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                }
        }

        static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return arr;
            }
            var type = v.GetType();
            // A struct is returned as one value, so a list or object held inside it stays shared
            // with the source, unlike Unity, which copies a serializable struct's fields one by
            // one.
            if (type.IsValueType || depth > 8) return v;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var e in (System.Collections.IList)v) list.Add(CopyValue(e, map, depth + 1));
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = Activator.CreateInstance(type);
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Serialized(f)) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
                return copy;
            }
            // A reference of a type not marked [Serializable], or one without a parameterless
            // constructor, is shared with the source here, whereas Unity's clone would not copy
            // such a field at all and would keep its own initial value.
            return v;
        }
    }
}
