// Stand-in for the Unity engine (UnityEngine): the player loop and object life (StandIn, the host's and the tests'
// driver of frames), Time, Input, KeyCode, Application, SystemInfo, Debug, Screen and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class StandIn
    {
        static readonly HashSet<Object> all = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static Vector3 MousePosition { get; set; }
        public static void Press(KeyCode key) { Input.down.Add(key); Input.held.Add(key); Input.tapped.Add(key); }
        public static void Hold(KeyCode key, bool down)
        {
            Input.tapped.Remove(key);
            if (!down) Input.held.Remove(key);
            else if (Input.held.Add(key)) Input.down.Add(key);
        }
        public static void Click(int button) { Input.buttons.Add(button); }

        /// <summary>
        /// Each frame sends only Start, Update and LateUpdate; unlike Unity, it never sends
        /// FixedUpdate, and time only moves by the deltaTime passed in.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var n = behaviours.Count;
            for (var i = 0; i < n; i++) Tick(behaviours[i], "Update");
            for (var i = 0; i < n; i++) Tick(behaviours[i], "LateUpdate");
            var due = doomed.Where(d => d.at <= Time.time).ToList();
            doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) Kill(d.obj);
            behaviours.RemoveAll(b => b.destroyed);
            Input.down.Clear();
            Input.held.ExceptWith(Input.tapped);
            Input.tapped.Clear();
            Input.buttons.Clear();
        }

        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.awoke) Message(b, "OnApplicationQuit");
            foreach (var o in Alive().ToArray())
                if (o is ScriptableObject || (o is GameObject g && g.transform.parentT == null)) Kill(o);
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void Tick(MonoBehaviour b, string name)
        {
            if (b.destroyed || !b.awoke || !b.enabled || !b.go.activeInHierarchy) return;
            if (!b.started)
            {
                if (name != "Update") return;
                b.started = true;
                Message(b, "Start");
                if (b.destroyed || !b.enabled) return;
            }
            Message(b, name);
        }

        internal static void Register(Object o) { lock (all) all.Add(o); }
        internal static Object[] Alive() { lock (all) return all.ToArray(); }
        internal static void Born(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            behaviours.Add(b);
            if (c.go.activeInHierarchy) Wake(b);
        }
        static void Wake(MonoBehaviour b)
        {
            if (b.awoke || b.destroyed) return;
            b.awoke = true;
            Message(b, "Awake");
        }
        internal static void Awaken(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (c is MonoBehaviour b && g.activeInHierarchy) Wake(b);
            foreach (var t in g.transform.children.ToArray()) if (t.go.active && g.activeInHierarchy) Awaken(t.go);
        }

        // A Unity message: the most derived parameterless instance method of that name, of any visibility.
        internal static void Message(Object o, string name)
        {
            MethodInfo m;
            var type = o.GetType();
            lock (messages)
                if (!messages.TryGetValue((type, name), out m))
                {
                    for (var k = type; k != null && m == null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject); k = k.BaseType)
                        m = k.GetMethod(name, Fields, null, Type.EmptyTypes, null);
                    messages[(type, name)] = m;
                }
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void DestroyLater(Object o, float t) { if (o is not null) doomed.Add((o, Time.time + t)); }

        internal static void Kill(Object o)
        {
            if (o is null || o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    var tree = g.Tree(true).ToList();
                    foreach (var x in tree)
                        foreach (var c in x.components.ToArray())
                            if (c is MonoBehaviour b && b.awoke && !b.destroyed) { b.awoke = false; Message(b, "OnDestroy"); }
                    if (g.destroyed) return;
                    g.transform.parentT?.children.Remove(g.transform);
                    g.transform.parentT = null;
                    foreach (var x in tree)
                    {
                        x.destroyed = true;
                        foreach (var c in x.components) c.destroyed = true;
                        lock (all) all.Remove(x);
                    }
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb && mb.awoke) { mb.awoke = false; Message(mb, "OnDestroy"); }
                    c.go.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    if (o is ScriptableObject) Message(o, "OnDestroy");
                    o.destroyed = true;
                    lock (all) all.Remove(o);
                    break;
            }
        }

        // Instantiate: a deep copy of the hierarchy; each component is copied field by field, references to objects
        // inside the copied hierarchy are re-pointed to their copies, and arrays, lists and [Serializable] classes
        // are copied as Unity's serialisation does. Awake runs once the whole copy is in place.
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var src = original as GameObject ?? (original as Component)?.go;
            if (src == null)
            {
                var copy = original.Copy();
                map[original] = copy;
                CopyFields(copy, copy.GetType(), typeof(Object), map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { Register(copy); Message(copy, "Awake"); }
                return copy;
            }
            var made = new List<Component>();
            var root = CloneTree(src, map, made);
            foreach (var c in made) if (!(c is Transform)) CopyFields(c, c.GetType(), typeof(Component), map);
            root.name = src.name + "(Clone)";
            var rt = root.transform;
            if (pos != null) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent is null || parent.destroyed || worldStays)
            {
                rt.position = src.transform.position; rt.rotation = src.transform.rotation; rt.localScale = src.transform.lossyScale;
                if (parent) rt.SetParent(parent, true);
            }
            else { rt.parentT = parent; parent.children.Add(rt); }
            if (root.activeInHierarchy) Awaken(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneTree(GameObject s, Dictionary<object, object> map, List<Component> made)
        {
            var t = (Transform)s.transform.Copy();
            t.children = new List<Transform>();
            t.parentT = null;
            var g = new GameObject(t) { active = s.active, layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            g.name = s.name;
            map[s] = g;
            map[s.transform] = t;
            foreach (var c in s.components.Skip(1).Where(c => !c.destroyed).ToList())
            {
                var k = (Component)c.Copy();
                g.Attach(k);
                map[c] = k;
                made.Add(k);
                if (k is MonoBehaviour b) { b.awoke = b.started = false; behaviours.Add(b); }
            }
            foreach (var child in s.transform.children)
            {
                var ct = CloneTree(child.go, map, made).transform;
                ct.parentT = t;
                t.children.Add(ct);
            }
            return g;
        }

        static void CopyFields(object o, Type type, Type stop, Dictionary<object, object> map)
        {
            for (var k = type; k != null && k != stop && k != typeof(object); k = k.BaseType)
                foreach (var f in k.GetFields(Fields))
                    if (!Plain(f.FieldType)) f.SetValue(o, Deep(f.GetValue(o), map));
        }

        static bool Plain(Type t)
        {
            lock (plain)
            {
                if (plain.TryGetValue(t, out var p)) return p;
                plain[t] = true;
                p = t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer
                    || (t.IsValueType && !t.IsGenericType && t.GetFields(Fields).All(f => f.FieldType == t || Plain(f.FieldType)));
                return plain[t] = p;
            }
        }

        static object Deep(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Events.UnityEventBase) return Activator.CreateInstance(v.GetType(), true);
            var t = v.GetType();
            if (Plain(t)) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                map[v] = b;
                if (a.Rank == 1 && !Plain(t.GetElementType()))
                    for (var i = 0; i < a.Length; i++) b.SetValue(Deep(a.GetValue(i), map), i);
                return b;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (var x in (IList)v) l.Add(Deep(x, map));
                return l;
            }
            if (!t.IsSerializable || (t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal)) return v;
            var c = memberwise.Invoke(v, null);
            map[v] = c;
            CopyFields(c, t, typeof(object), map);
            return c;
        }
    }

    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = dt;
            // Real time since startup advances by the frame's delta, like game time, instead of by
            // wall-clock time as in Unity.
            timeAsDouble += dt; unscaledTime += dt; realtimeSinceStartupAsDouble += dt;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33,
        DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Alpha0 = 48, Alpha1 = 49, Alpha2 = 50,
        Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57, Colon = 58, Semicolon =
        59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64, LeftBracket = 91, Backslash = 92, RightBracket =
        93, Caret = 94, Underscore = 95, BackQuote = 96, A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H =
        104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U =
        117, V = 118, W = 119, X = 120, Y = 121, Z = 122, LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde
        = 126, Delete = 127, Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261,
        Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply =
        268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272, UpArrow = 273, DownArrow = 274,
        RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281, F1 = 282, F2 =
        283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 =
        294, F14 = 295, F15 = 296, Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329, JoystickButton0 =
        330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 =
        335, JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 =
        340, JoystickButton11 = 341, JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344,
        JoystickButton15 = 345, JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 =
        349
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), tapped = new HashSet<KeyCode>();
        internal static readonly HashSet<int> buttons = new HashSet<int>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => buttons.Contains(button);
        /// <summary>
        /// Both mouse queries read the same set, which Frame clears. A Click therefore counts as
        /// down and held for one frame only, whereas Unity keeps GetMouseButton true for as long as
        /// the button is held.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => buttons.Contains(button);
        public static Vector3 mousePosition => StandIn.MousePosition;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static bool QuitRequested;
        /// <summary>
        /// Only sets a flag for the host to read; Unity's Quit ends the player.
        /// </summary>
        public static void Quit() => QuitRequested = true;
        /// <summary>
        /// Always reports a Player platform and never an Editor one, unlike Unity inside the
        /// editor.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
    }

    public static class SystemInfo
    {
        static string id;
        /// <summary>This machine's; the host may name another computer (set).</summary>
        public static string deviceUniqueIdentifier
        {
            get => id ??= Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
                File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName))).ToLowerInvariant();
            set => id = value;
        }
        /// <summary>
        /// A fixed value, whatever the machine, where Unity reports the device actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.OpenGLCore;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        /// <summary>
        /// Warnings and errors go to standard output like plain logs, with no log type attached,
        /// unlike Unity's console.
        /// </summary>
        public static void LogWarning(object message) => System.Console.WriteLine(message);
        public static void LogError(object message) => System.Console.WriteLine(message);
        public static void LogException(Exception exception) => System.Console.WriteLine(exception);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed defaults that anyone can set, whereas Unity's Screen.width and height are
        /// read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in StandIn.Alive())
            {
                if (o is T t) found.Add(t);
                if (o is GameObject g) found.AddRange(g.components.Where(c => !c.destroyed).OfType<T>());
            }
            return found.ToArray();
        }
    }
}
