// Stand-in for the Unity engine (player loop, Time, Debug, Application, Input): EngineLoop drives fixed steps and frames, runs Unity messages found by reflection, defers Destroy and deep-copies hierarchies on Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> pending = new List<Object>();
        static readonly List<KeyValuePair<Object, double>> timed = new List<KeyValuePair<Object, double>>();
        internal static Transform prefabRootTransform;
        static double fixedAccumulator;
        internal const float FrameLength = 0.02f;

        internal static Transform PrefabRoot
        {
            get
            {
                if (prefabRootTransform == null || prefabRootTransform.destroyed)
                {
                    var g = new GameObject("PrefabRoot");
                    g.SetActive(false);
                    g.dontDestroy = true;
                    prefabRootTransform = g.transform;
                }
                return prefabRootTransform;
            }
        }

        public static void Tick()
        {
            Time.frameCount++;
            Time.frameDelta = FrameLength * Time.timeScale;
            Time.t += Time.frameDelta;
            Time.ut += FrameLength;
            fixedAccumulator += Time.frameDelta;
            while (Time.timeScale > 0 && fixedAccumulator >= Time.fixedDeltaTime - 1e-7)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.ft += Time.fixedDeltaTime;
                Time.fixedStep = true;
                try
                {
                    var snap = behaviours.ToArray();
                    Starts(snap);
                    foreach (var b in snap) if (b.started && b.enableCalled && !b.destroyed) Send(b, Msg.FixedUpdate);
                    Physics.Simulate(Time.fixedDeltaTime);
                }
                finally { Time.fixedStep = false; }
                ProcessDestroys();
            }
            var frame = behaviours.ToArray();
            Starts(frame);
            foreach (var b in frame) if (b.started && b.enableCalled && !b.destroyed) Send(b, Msg.Update);
            foreach (var b in frame) if (b.started && b.enableCalled && !b.destroyed) Send(b, Msg.LateUpdate);
            ProcessDestroys();
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(o => o.destroyed);
        }

        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / FrameLength - 1e-4);
            for (int i = 0; i < n; i++) Tick();
        }

        public static void ClearScene()
        {
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.transform.parentInternal == null && !g.dontDestroy) DestroyNow(g);
            pending.RemoveAll(o => o.destroyed);
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(o => o.destroyed);
        }

        static void Starts(MonoBehaviour[] snap)
        {
            foreach (var b in snap)
                if (!b.started && b.enableCalled && !b.destroyed) { b.started = true; Send(b, Msg.Start); }
        }

        // messages
        internal enum Msg { Awake, Start, Update, FixedUpdate, LateUpdate, OnEnable, OnDisable, OnDestroy }
        static readonly string[] msgNames = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, Action<Object>[]> table = new Dictionary<Type, Action<Object>[]>();
        static Action<Object>[] Table(Type t)
        {
            if (table.TryGetValue(t, out var a)) return a;
            a = new Action<Object>[msgNames.Length];
            for (int i = 0; i < a.Length; i++)
                for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(Object); k = k.BaseType)
                {
                    var m = k.GetMethod(msgNames[i], BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (m == null || m.IsGenericMethodDefinition) continue;
                    var p = Expression.Parameter(typeof(Object));
                    a[i] = Expression.Lambda<Action<Object>>(Expression.Call(Expression.Convert(p, k), m), p).Compile();
                    break;
                }
            return table[t] = a;
        }
        internal static void Send(Object o, Msg msg)
        {
            var f = Table(o.GetType())[(int)msg];
            if (f == null) return;
            try { f(o); }
            catch (Exception e) { Debug.LogError($"{e.GetType().Name}: {e.Message} (in {o.GetType().Name}.{msg})\n{e.StackTrace}"); }
        }

        static int OrderOf(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        internal static void Register(MonoBehaviour b)
        {
            b.order = OrderOf(b.GetType());
            int lo = 0, hi = behaviours.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (behaviours[mid].order <= b.order) lo = mid + 1; else hi = mid; }
            behaviours.Insert(lo, b);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.destroyed || type == null) return null;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.transform)) return go.transform;
                var n = (Transform)Create(type);
                go.ReplaceTransform(n);
                return n;
            }
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
            {
                Debug.LogError($"AddComponent: {type} is not a concrete Component type");
                return null;
            }
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && go.GetComponent(type) is Component existing && existing.GetType() == type)
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {go.name} because such a component is already added to the game object!");
                return null;
            }
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && !req.m_Type0.IsAbstract && go.GetComponent(req.m_Type0) == null) AddComponent(go, req.m_Type0);
            var c = (Component)Create(type);
            go.Attach(c);
            if (go.activeInHierarchy) ActivateComponent(c);
            return c;
        }
        internal static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return FormatterServices.GetUninitializedObject(t); }
        }

        // activity
        internal static void ChangeActivity(GameObject root, Action change)
        {
            var sub = root.transform.Walk().ToList();
            var before = sub.Select(g => g.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < sub.Count; i++)
            {
                var g = sub[i];
                if (g.destroyed) continue;
                bool now = g.activeInHierarchy;
                if (now && !before[i]) Activate(g);
                else if (!now && before[i]) Deactivate(g);
            }
        }
        internal static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                if (!g.activeInHierarchy || g.destroyed) return;
                if (!c.destroyed) ActivateComponent(c);
            }
        }
        static void ActivateComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (!b.awoken) { b.awoken = true; Send(b, Msg.Awake); }
                if (b.enabled && !b.enableCalled && !b.destroyed && b.go.activeInHierarchy) { b.enableCalled = true; Send(b, Msg.OnEnable); }
            }
            else c.Activated();
        }
        static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour b && b.enableCalled) { b.enableCalled = false; Send(b, Msg.OnDisable); }
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour) || b.go == null || b.destroyed || !b.awoken || !b.go.activeInHierarchy) return;
            if (b.enabled && !b.enableCalled) { b.enableCalled = true; Send(b, Msg.OnEnable); }
            else if (!b.enabled && b.enableCalled) { b.enableCalled = false; Send(b, Msg.OnDisable); }
        }

        // destruction
        internal static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0) timed.Add(new KeyValuePair<Object, double>(obj, Time.t + t));
            else if (!pending.Contains(obj)) pending.Add(obj);
        }
        static void ProcessDestroys()
        {
            for (int i = 0; i < timed.Count; i++)
                if (Time.t + 1e-5 >= timed[i].Value) { pending.Add(timed[i].Key); timed.RemoveAt(i--); }
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    var sub = g.transform.Walk().ToList();
                    foreach (var x in sub) if (x.activeInHierarchy) Deactivate(x);
                    foreach (var x in sub)
                        foreach (var c in x.components.ToArray())
                            if (c is MonoBehaviour b && b.awoken && !b.destroyed) Send(b, Msg.OnDestroy);
                    if (g.destroyed) return;
                    g.transform.parentInternal?.children.Remove(g.transform);
                    g.transform.parentInternal = null;
                    foreach (var x in sub) { x.destroyed = true; foreach (var c in x.components) c.destroyed = true; }
                    break;
                case Transform t:
                    Debug.LogError($"Destroying the transform component of {t.name} is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.enableCalled) { mb.enableCalled = false; Send(mb, Msg.OnDisable); }
                        if (mb.awoken) Send(mb, Msg.OnDestroy);
                    }
                    c.go?.components.Remove(c);
                    c.destroyed = true;
                    break;
                case ScriptableObject so:
                    Send(so, Msg.OnDisable);
                    Send(so, Msg.OnDestroy);
                    so.destroyed = true;
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }
    }

    sealed class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq Instance = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
        readonly Dictionary<object, object> map = new Dictionary<object, object>(RefEq.Instance);
        readonly List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var cl = new Cloner();
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return cl.CloneAsset(original);
            var root = cl.CloneGo(src, null);
            foreach (var p in cl.pairs) cl.CopyFields(p.Key, p.Value);
            root.name = src.name + "(Clone)";
            var rt = root.transform;
            if (parent != null) { rt.parentInternal = parent; parent.children.Add(rt); }
            if (pos.HasValue || parent == null || worldStays)
            {
                rt.position = pos ?? src.transform.position;
                rt.rotation = rot ?? src.transform.rotation;
            }
            foreach (var g in rt.Walk().ToList()) if (!g.destroyed && g.activeInHierarchy) EngineLoop.Activate(g);
            return (Object)cl.map[original];
        }

        GameObject CloneGo(GameObject s, Transform parentClone)
        {
            var t = (Transform)EngineLoop.Create(s.transform.GetType());
            var g = new GameObject(s.name, t) { layer = s.layer, tag = s.tag };
            g.SetActiveRaw(s.activeSelf);
            map[s] = g; map[s.transform] = t;
            pairs.Add(new KeyValuePair<Component, Component>(s.transform, t));
            if (parentClone != null) { t.parentInternal = parentClone; parentClone.children.Add(t); }
            foreach (var c in s.components.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)EngineLoop.Create(c.GetType());
                g.Attach(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (var child in s.transform.children.ToArray()) CloneGo(child.gameObject, t);
            return g;
        }

        Object CloneAsset(Object o)
        {
            Object n;
            if (o is Material m) n = new Material(m);
            else { n = o.RawClone(); map[o] = n; CopyFields(o, n); }
            n.name = o.name + "(Clone)";
            if (n is ScriptableObject) { EngineLoop.Send(n, EngineLoop.Msg.Awake); EngineLoop.Send(n, EngineLoop.Msg.OnEnable); }
            return n;
        }

        /// <summary>
        /// Collects every instance field not marked NonSerialized, private ones included, so
        /// Instantiate copies private fields that lack SerializeField into the clone. Unity copies
        /// only serialized fields and leaves the others at the values the clone's constructor and
        /// field initializers give them.
        /// </summary>
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (var fi in k.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!fi.IsNotSerialized && !fi.IsLiteral) list.Add(fi);
            return fieldCache[t] = list.ToArray();
        }
        void CopyFields(object src, object dst)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = f.GetValue(src);
                var c = Copy(v, out bool keep);
                if (!keep) f.SetValue(dst, c);
                else if (f.GetValue(dst) == null) f.SetValue(dst, v);
            }
        }
        static bool IsSystem(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace?.StartsWith("System") ?? false);
        object Copy(object v, out bool keep)
        {
            keep = false;
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mo) ? mo : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                if (t.Assembly == typeof(Object).Assembly || IsSystem(t)) return v;
                foreach (var f in Fields(t)) f.SetValue(v, Copy(f.GetValue(v), out _));
                return v;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                var a = (Array)v;
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), out _), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (var e in (IList)v) n.Add(Copy(e, out _));
                return n;
            }
            if (t.IsSerializable && !IsSystem(t))
            {
                var n = EngineLoop.Create(t);
                map[v] = n;
                CopyFields(v, n);
                return n;
            }
            // Values of types not handled above, such as a Dictionary, are not deep-copied here.
            // CopyFields then hands the clone the original's reference whenever the clone's field
            // is null, so both objects share one instance. Unity does not serialize such fields at
            // all.
            keep = true;
            return v;
        }
    }

    public static class Time
    {
        internal static double t, ft, ut;
        internal static float frameDelta;
        internal static bool fixedStep;
        public static float time => (float)(fixedStep ? ft : t);
        public static double timeAsDouble => fixedStep ? ft : t;
        public static float fixedTime => (float)ft;
        public static float unscaledTime => (float)ut;
        /// <summary>
        /// Outside fixed steps this is always FrameLength times timeScale, as Tick sets it. Unity
        /// instead reports the measured duration of the frame.
        /// </summary>
        public static float deltaTime => fixedStep ? fixedDeltaTime : frameDelta;
        /// <summary>
        /// Always FrameLength once a frame has run, and 0 before the first one. Unity reports the
        /// measured real time of the frame.
        /// </summary>
        public static float unscaledDeltaTime => frameCount > 0 ? EngineLoop.FrameLength : 0;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error, Warning = 2, Log }

    public static class Debug
    {
        /// <summary>
        /// Only errors carry a stack trace here. Log and LogWarning pass logMessageReceived an
        /// empty one, whereas Unity by default supplies a trace for those log types too.
        /// </summary>
        static void Write(LogType type, object message, bool trace)
            => Application.CallLog(message?.ToString() ?? "Null", trace ? new System.Diagnostics.StackTrace(2, false).ToString() : "", type);
        public static void Log(object message) => Write(LogType.Log, message, false);
        public static void LogWarning(object message) => Write(LogType.Warning, message, false);
        public static void LogError(object message) => Write(LogType.Error, message, true);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        [ThreadStatic] static bool inLog;
        internal static void CallLog(string condition, string stackTrace, LogType type)
        {
            if (inLog) return;
            inLog = true;
            try { logMessageReceived?.Invoke(condition, stackTrace, type); }
            catch (Exception) { }
            finally { inLog = false; }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        static int NextFrame => Time.frameCount + 1;
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key)) downFrame[key] = NextFrame;
            else if (!down) held.Remove(key);
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        /// <summary>
        /// Key state comes only from SetKey, never from a device. A key pressed through SetKey
        /// reads as down only on the frame numbered one above frameCount at the time of the call,
        /// which is the next Tick. GetKey keeps returning true until SetKey releases the key.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
    }
}
