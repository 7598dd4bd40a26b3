// Stand-in for Unity's player loop: frames, script messages, coroutines, Invoke, Time, Input and small static services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: the host runs the engine one frame at a time.</summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<InvokeCall> _invokes = new List<InvokeCall>();
        /// <summary>
        /// Unlike Unity, Time.time and Time.timeAsDouble keep the frame's value inside FixedUpdate
        /// instead of moving to each fixed step's time. The number of fixed steps per frame is not
        /// limited by a maximum delta either: a 1 s frame with fixedDeltaTime 0.02 runs FixedUpdate
        /// 50 times.
        /// </summary>
        static readonly List<(Object obj, double at)> _destroys = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static double _fixedAccum;

        sealed class InvokeCall { public MonoBehaviour target; public string method; public double at; }

        /// <summary>Runs one frame of dt seconds (unscaled).</summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();

            _fixedAccum += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && _fixedAccum >= Time.fixedDeltaTime - 1e-6)
            {
                _fixedAccum -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Each(mb => mb.started, "FixedUpdate");
            }
            Time.deltaTime = frameDelta;

            foreach (var mb in _behaviours.ToArray())
                if (Runs(mb) && !mb.started) { mb.started = true; Send(mb, "Start"); }
            Each(mb => mb.started, "Update");
            RunInvokes();
            RunCoroutines(false);
            Each(mb => mb.started, "LateUpdate");
            RunCoroutines(true);
            RunDestroys();
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabledCalled;

        static void Each(Predicate<MonoBehaviour> when, string message)
        {
            foreach (var mb in _behaviours.ToArray()) if (Runs(mb) && when(mb)) Send(mb, message);
        }

        internal static void Register(MonoBehaviour mb)
        {
            _behaviours.Add(mb);
            if (_behaviours.Count > 256 && _behaviours.Count == _behaviours.Capacity) _behaviours.RemoveAll(b => b.destroyed);
        }

        // Finds the message like Unity does: an instance method of that name without parameters, public or not.
        internal static void Send(MonoBehaviour mb, string message)
        {
            var mi = Find(mb.GetType(), message);
            if (mi == null) return;
            object r = Call(mb, mi);
            if (r is IEnumerator e) StartCoroutine(mb, e);
        }

        static MethodInfo Find(Type type, string name)
        {
            var key = (type, name);
            if (!_messages.TryGetValue(key, out var mi))
            {
                for (Type t = type; mi == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = mi;
            }
            return mi;
        }

        static object Call(MonoBehaviour mb, MethodInfo mi)
        {
            try { return mi.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); return null; }
        }

        internal static void ScheduleDestroy(Object obj, float t) => _destroys.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));

        static void RunDestroys()
        {
            var due = _destroys.FindAll(d => d.at <= Time.timeAsDouble);
            _destroys.RemoveAll(d => d.at <= Time.timeAsDouble);
            foreach (var d in due) if (d.obj) d.obj.DestroyNow();
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time) =>
            _invokes.Add(new InvokeCall { target = mb, method = method, at = Time.timeAsDouble + time });

        static void RunInvokes()
        {
            foreach (var c in _invokes.ToArray())
            {
                if (c.target.destroyed) { _invokes.Remove(c); continue; }
                if (c.at > Time.timeAsDouble) continue;
                _invokes.Remove(c);
                var mi = Find(c.target.GetType(), c.method);
                if (mi != null) Call(c.target, mi);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!mb.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{mb.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb };
            co.stack.Push(routine);
            _coroutines.Add(co);
            co.Advance();
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var c in _coroutines) if (c.owner == (object)mb) c.done = true;
            _coroutines.RemoveAll(c => c.done);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in _coroutines.ToArray())
            {
                // A coroutine here ends only when it finishes, is stopped, throws, or its owner is
                // destroyed. In Unity, deactivating the owner's game object also stops its
                // coroutines, and this loop does not check for that.
                if (c.done || c.owner.destroyed) { c.done = true; continue; }
                if (c.endOfFrame != endOfFrame || c.lastFrame == Time.frameCount) continue;
                if (c.waitFor != null && !c.waitFor.done) continue;
                if (c.until > Time.timeAsDouble) continue;
                c.Advance();
            }
            _coroutines.RemoveAll(c => c.done);
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal double until;
        internal Coroutine waitFor;
        internal int lastFrame = -1;

        internal Coroutine() { }

        // Runs the routine up to its next yield and records what it waits for.
        internal void Advance()
        {
            lastFrame = Time.frameCount;
            endOfFrame = false; until = 0; waitFor = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: until = Time.timeAsDouble + w.seconds; return;
                    case WaitForEndOfFrame _: endOfFrame = true; return;
                    case Coroutine c: waitFor = c; return;
                    case IEnumerator inner: stack.Push(inner); continue;
                    default: return;
                }
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame { }

    public static class Time
    {
        static double _time, _unscaled;
        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime => (float)_unscaled;
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        /// <summary>
        /// This is the sum of the dt values passed to Step, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)_unscaled;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            _unscaled += dt;
            _time += deltaTime;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        static HashSet<KeyCode> _down = new HashSet<KeyCode>(), _nextDown = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the host presses (true) or releases (false) a key or mouse button.
        /// A press makes GetKeyDown true during the next frame.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && _held.Add(key)) _nextDown.Add(key);
            else if (!pressed) _held.Remove(key);
        }

        internal static void BeginFrame() { _down = _nextDown; _nextDown = new HashSet<KeyCode>(); }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    /// <summary>
    /// Only None exists here; Unity also has Locked and Confined.
    /// </summary>
    public enum CursorLockMode { None = 0 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size whatever the window, where Unity reports the real screen or window size in
        /// pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class SystemInfo
    {
        // Any device but Null: the host is not a headless server, so the mod builds its visuals (nothing is drawn).
        public static Rendering.GraphicsDeviceType graphicsDeviceType => default;
    }

    public static class PlayerPrefs
    {
        // Nothing ever saves a preference here, so every key has its default.
        public static string GetString(string key, string defaultValue) => defaultValue;
    }

    public static class Debug
    {
        internal static void LogError(object message) => System.Console.WriteLine(message);
        internal static void LogException(Exception ex) => System.Console.WriteLine(ex);
    }
}
