// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        // Every Object ever made, weakly held, for Resources.FindObjectsOfTypeAll.
        static readonly List<WeakReference<Object>> _all = new List<WeakReference<Object>>();
        int _id;
        internal string _name = "";
        internal bool destroyed;

        public Object()
        {
            lock (_all)
            {
                _id = ++_nextId;
                if (_all.Count > 1024 && _all.Count == _all.Capacity) _all.RemoveAll(w => !w.TryGetTarget(out _));
                _all.Add(new WeakReference<Object>(this));
            }
        }

        public string name
        {
            get => this is Component c && (object)c.gameObject != null ? c.gameObject._name : _name;
            set { if (this is Component c && (object)c.gameObject != null) c.gameObject._name = value; else _name = value ?? ""; }
        }

        public int GetInstanceID() => _id;

        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroyed at the end of the frame in which t seconds (scaled time) have passed.
        public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) EngineLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        // There is one scene here and it is never unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => destroyed = true;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.Live())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.comps) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        internal static List<T> AllOfType<T>() where T : Object
        {
            var list = new List<T>();
            lock (_all) foreach (var w in _all) if (w.TryGetTarget(out var o) && o is T t && Alive(o)) list.Add(t);
            return list;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, Quaternion.identity, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, position, rotation, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, null, Quaternion.identity, parent);

        static T Clone<T>(T original, Vector3? position, Quaternion rotation, Transform parent) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // An original that is not a GameObject or Component, such as a ScriptableObject,
                // is copied shallowly here, so its lists, arrays and other reference fields stay
                // shared with the original, while Unity copies its serialised data into new
                // objects.
                var o = (Object)original.MemberwiseClone();
                lock (_all) { o._id = ++_nextId; _all.Add(new WeakReference<Object>(o)); }
                o._name = original._name + "(Clone)";
                return (T)o;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Cloner.CopyTree(src, map);
            Cloner.CopyAllFields(map);
            copy._name = src._name + "(Clone)";
            Transform t = copy.transform;
            if (parent) { t._parent = parent; parent.children.Add(t); }
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation; }
            else if (!parent) { t.position = src.transform.position; t.rotation = src.transform.rotation; }
            if (copy.activeInHierarchy) copy.ActivationChanged(true);
            return (T)map[original];
        }
    }

    // Copies a GameObject hierarchy the way Instantiate does: new objects, fields copied, references into the
    // source hierarchy pointed at the copy.
    static class Cloner
    {
        static readonly HashSet<Type> EngineBases = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.activeSelfFlag = src.activeSelfFlag;
            if (src.transform.GetType() != typeof(Transform)) go.ReplaceTransform(src.transform.GetType());
            Transform st = src.transform, t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[src] = go; map[st] = t;
            foreach (var c in src.comps)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                if (c is Behaviour b) ((Behaviour)n).enabledFlag = b.enabledFlag;
                map[c] = n;
            }
            foreach (var child in st.children)
            {
                var cc = CopyTree(child.gameObject, map).transform;
                cc._parent = t; t.children.Add(cc);
            }
            return go;
        }

        internal static void CopyAllFields(Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<object, object>>(map);
            foreach (var kv in pairs) if (kv.Key is Component c) CopyFields(c, kv.Value, map);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object) && !EngineBases.Contains(t); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                // Non-public fields of mod types are never copied here, even those Unity
                // serialises because they carry SerializeField, so in the clone such fields keep
                // the values the constructor gave them instead of the source's values.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Engine types copy all their data; other types copy what Unity would serialise.
                    if (!engine && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !f.IsPublic)) continue;
                    if (CopyValue(f.GetValue(src), map, out var v)) f.SetValue(dst, v);
                }
            }
        }

        static bool CopyValue(object v, Dictionary<object, object> map, out object result)
        {
            result = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o) { if (map.TryGetValue(o, out var m)) result = m; return true; }
            if (map.TryGetValue(v, out var done)) { result = done; return true; }
            Type t = v.GetType();
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                for (int i = 0; i < na.Length; i++) if (CopyValue(a.GetValue(i), map, out var e)) na.SetValue(e, i);
                result = na; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map, out var ce) ? ce : e);
                result = nl; return true;
            }
            // Plain data classes: [Serializable] ones and the engine's own are copied by value.
            bool serial = t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(Object).Assembly;
            if (!serial || t.Assembly == typeof(object).Assembly || v is Delegate || v is MemberInfo) return false;
            object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n, map);
            result = n; return true;
        }
    }

    /// <summary>
    /// Only three of Unity's primitive kinds exist here, with Unity's numbers; Capsule, Cylinder
    /// and Plane are absent, and CreatePrimitive gives any value other than Sphere or Cube a
    /// MeshCollider.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cube = 3, Quad = 5 }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> _live = new List<GameObject>();
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeSelfFlag = true;
        bool _dying;

        public Transform transform { get; private set; }
        /// <summary>
        /// Any int is taken as a layer and any string as a tag here, whereas Unity rejects layers
        /// outside 0 to 31 and throws when a tag is not defined in the project's tag list.
        /// </summary>
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            _name = name ?? "";
            transform = new Transform();
            Attach(transform);
            _live.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal static List<GameObject> Live() => new List<GameObject>(_live);

        public GameObject gameObject => this;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && ((object)transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) ActivationChanged(!was);
        }

        // This object's place in the active hierarchy changed: tell its behaviours and its active children.
        internal void ActivationChanged(bool active)
        {
            foreach (var c in comps.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) { if (active) mb.Activate(); else mb.Deactivate(); }
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelfFlag && !child.destroyed) child.gameObject.ActivationChanged(active);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            comps.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        internal Transform ReplaceTransform(Type type)
        {
            var old = transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.gameObject = this;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t._parent = old._parent;
            if ((object)old._parent != null) old._parent.children[old._parent.children.IndexOf(old)] = t;
            foreach (var ch in old.children) { ch._parent = t; t.children.Add(ch); }
            old.children.Clear();
            old.destroyed = true;
            comps[comps.IndexOf(old)] = t;
            transform = t;
            return t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return type.IsInstanceOfType(transform) ? transform : ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!comps.Exists(x => r.type.IsInstanceOfType(x) && !x.destroyed)) AddComponent(r.type);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in comps) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            foreach (var c in go.comps) if (c is T t && !c.destroyed) list.Add(t);
            foreach (var ch in go.transform.children)
                if (includeInactive || ch.gameObject.activeSelfFlag) Collect(ch.gameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; (object)t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed || _dying) return;
            _dying = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in comps.ToArray()) c.DestroyNow();
            var p = transform._parent;
            if ((object)p != null) p.children.Remove(transform);
            transform._parent = null;
            transform.destroyed = true;
            destroyed = true;
            _live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            // Destroying a Transform silently does nothing here, whereas Unity logs an error
            // telling the caller to destroy the GameObject instead.
            if (destroyed || this is Transform) return;
            if (this is MonoBehaviour mb) mb.Teardown();
            gameObject?.comps.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool isActiveAndEnabled => enabledFlag && !destroyed && gameObject.activeInHierarchy;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledCalled, tornDown;

        internal void Activate()
        {
            if (!awoken) { awoken = true; EngineLoop.Send(this, "Awake"); if (destroyed) return; }
            if (enabledFlag && !enabledCalled && gameObject.activeInHierarchy) { enabledCalled = true; EngineLoop.Send(this, "OnEnable"); }
        }

        internal void Deactivate()
        {
            if (enabledCalled) { enabledCalled = false; EngineLoop.Send(this, "OnDisable"); }
            EngineLoop.StopCoroutines(this);
        }

        internal void EnabledChanged()
        {
            if (enabledFlag && awoken && !enabledCalled && gameObject.activeInHierarchy) { enabledCalled = true; EngineLoop.Send(this, "OnEnable"); }
            else if (!enabledFlag && enabledCalled) { enabledCalled = false; EngineLoop.Send(this, "OnDisable"); }
        }

        internal void Teardown()
        {
            if (tornDown) return;
            tornDown = true;
            if (enabledCalled) { enabledCalled = false; EngineLoop.Send(this, "OnDisable"); }
            if (awoken) EngineLoop.Send(this, "OnDestroy");
            EngineLoop.StopCoroutines(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _lp;
        Quaternion _lr = Quaternion.identity;
        Vector3 _ls = Vector3.one;

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => (object)_parent != null ? _parent.TransformPoint(_lp) : _lp;
            set => _lp = (object)_parent != null ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => (object)_parent != null ? _parent.rotation * _lr : _lr;
            set => _lr = (object)_parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        /// <summary>
        /// Scales multiply axis by axis up the chain and rotations are ignored, unlike Unity, which
        /// derives lossyScale from the world matrix: with a parent scaled (2,1,1) and unrotated,
        /// and a child of scale 1 turned 90° about z, this gives (2,1,1) where Unity gives about
        /// (1,2,1).
        /// </summary>
        public Vector3 lossyScale => (object)_parent != null ? Vector3.Scale(_parent.lossyScale, _ls) : _ls;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _lp + _lr * Vector3.Scale(_ls, p);
            return (object)_parent != null ? _parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = (object)_parent != null ? _parent.InverseTransformPoint(p) : p;
            return Unscale(Quaternion.Inverse(_lr) * (v - _lp), _ls);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = _lr * Vector3.Scale(_ls, v);
            return (object)_parent != null ? _parent.TransformVector(r) : r;
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Unscale(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(_lp, _lr, _ls);
                return (object)_parent != null ? _parent.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == this || (p != null && p.IsChildOf(this))) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if ((object)_parent != null) _parent.children.Remove(this);
            _parent = p;
            if ((object)p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                _ls = (object)p != null ? Unscale(ws, p.lossyScale) : ws;
            }
            if (was != gameObject.activeInHierarchy) gameObject.ActivationChanged(!was);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; (object)t != null; t = t._parent) if ((object)t == p) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            // A root object keeps its place here, while Unity moves it to the end of the scene's
            // root objects.
            if ((object)_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void Rotate(Vector3 axis, float angle) => _lr = _lr * Quaternion.AngleAxis(angle, axis);
        public void Rotate(float x, float y, float z, Space relativeTo)
        {
            var q = Quaternion.Euler(x, y, z);
            if (relativeTo == Space.Self) _lr = _lr * q;
            else rotation = q * rotation;
        }
    }

    public enum Space { World = 0, Self = 1 }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also calls the new object's Awake
        /// and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    // The mod imports this namespace but calls nothing in it; there is one scene and it never changes.
    public static class SceneManager { }
}

namespace UnityEngine
{
    /// <summary>AddComponent also adds the components a type requires.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }
}
