// Stand-in for the Unity engine (UnityEngine): only the members the mod and its host use.
// Not the engine: a plain object model with Awake/OnDestroy/Update, vector maths, a frame clock
// and the Object "== null" rule for destroyed objects. Physics lives in Physics.cs.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static Vector3 Normalize(Vector3 v) => v.normalized;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (d < 1e-15f) return 0f;
            return (float)(Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * 180.0 / Math.PI);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            double h = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }

        /// <summary>Unity's order: Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z)
            => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            float yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI);
            float pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * 180.0 / Math.PI);
            return Euler(pitch, yaw, 0f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Infinity = float.PositiveInfinity;
        public const float Epsilon = float.Epsilon;
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);
    }

    /// <summary>The frame clock. The host advances it through <see cref="EngineLoop.Step"/>.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run, whereas the engine seeds its
        /// generator from an arbitrary value at startup, so its sequence differs between runs.
        /// </summary>
        private static System.Random _rng = new System.Random(12345);
        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their upper end,
        /// whereas the engine's value and float Range include both ends.
        /// </summary>
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.Error.WriteLine(m);
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool _destroyed;

        public string name { get; set; } = "";
        public int GetInstanceID() => _id;

        private static bool IsDead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsDead(a) ? IsDead(b) : !IsDead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);
        public override bool Equals(object o) => o is Object other ? this == other : (o == null && IsDead(this));
        public override int GetHashCode() => _id;
        /// <summary>
        /// Only the name is returned; the engine's Object.ToString adds the type in parentheses
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// The object is marked destroyed and OnDestroy runs at once, so "== null" is true straight
        /// after this call; the engine delays the actual destruction until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (IsDead(o)) return;
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c) c.gameObject.DestroyComponent(c);
            else o._destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.All)
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.activeInHierarchy) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }

        internal static void Call(object target, string method)
        {
            MethodInfo mi = EngineLoop.Find(target.GetType(), method);
            if (mi == null) return;
            try { mi.Invoke(target, null); }
            catch (TargetInvocationException ex) { Debug.LogError($"{target.GetType().Name}.{method}: {ex.InnerException}"); }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject() : this("GameObject") { }
        /// <summary>A RectTransform among the components takes the place of the plain Transform, as in the engine.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.Attach(this);
            _components.Add(transform);
            All.Add(this);
            foreach (Type t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// There is no active flag or SetActive in this stub, so an object reads as inactive only
        /// once it or an ancestor is destroyed; the engine also tracks activeSelf, set through
        /// SetActive.
        /// </summary>
        public bool activeInHierarchy => !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and runs its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            _components.Add(c);
            if (c is Behaviour b) EngineLoop.Register(b);
            if (activeInHierarchy) Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }
        /// <summary>By the component's type name.</summary>
        public Component GetComponent(string type)
        {
            foreach (Component c in _components)
                if (c.GetType().Name == type && !c._destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components) if (c is T t && !c._destroyed) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T GetComponentInChildren<T>()
        {
            T c = GetComponent<T>();
            if (c != null) return c;
            foreach (Transform child in transform.children)
            {
                c = child.gameObject.GetComponentInChildren<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void DestroyComponent(Component c)
        {
            if (c._destroyed) return;
            if (c is Behaviour) Call(c, "OnDestroy");
            c._destroyed = true;
            _components.Remove(c);
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in _components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
            transform.parent = null;
            transform._destroyed = true;
            _destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject _go;
        internal void Attach(GameObject go) { _go = go; name = go.name; }
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public string tag => _go.tag;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public Component GetComponent(string type) => _go.GetComponent(type);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public bool CompareTag(string t) => _go.CompareTag(t);
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Setting parent keeps the local position and rotation, so the world pose moves with the
        /// new parent; the engine's parent setter keeps the world position and rotation instead.
        /// </summary>
        public Transform parent
        {
            get => _parent;
            set { _parent?.children.Remove(this); _parent = value; _parent?.children.Add(this); }
        }
        /// <summary>
        /// worldPositionStays defaults to false here, whereas the engine's one-argument
        /// SetParent(parent) keeps the world position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = false)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent = p;
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Inverse(_parent.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        /// <summary>
        /// This stub has no scale, so TransformPoint only rotates and offsets; the engine's
        /// Transform also applies localScale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        /// <summary>
        /// The height difference is dropped, so the transform only turns about the vertical axis,
        /// and a target straight above or below leaves it unchanged; the engine's LookAt also
        /// pitches toward the target.
        /// </summary>
        public void LookAt(Vector3 target) { Vector3 d = target - position; d.y = 0f; if (d.sqrMagnitude > 1e-8f) forward = d; }
        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Animator : Behaviour { }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture2D : Object
    {
        /// <summary>The engine's shared plain white texture.</summary>
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>A sprite showing <paramref name="rect"/> of the texture.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    /// <summary>A transform laid out in its parent's rectangle: anchors (fractions of the parent), size, and the offset from the anchors.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// The host's frame loop: Step advances <see cref="Time"/> and runs Update on every live,
    /// enabled behaviour, as the engine's player loop would.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Behaviour> _live = new List<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Behaviour b) => _live.Add(b);

        internal static MethodInfo Find(Type t, string name)
        {
            if (_methods.TryGetValue((t, name), out MethodInfo mi)) return mi;
            for (Type k = t; k != null && mi == null; k = k.BaseType)
                mi = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(t, name)] = mi;
        }

        /// <summary>One frame of <paramref name="dt"/> seconds.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            _live.RemoveAll(b => b._destroyed);
            Behaviour[] now = _live.ToArray();
            // Only Update is sent each frame: there is no Start before the first Update, and no
            // FixedUpdate, LateUpdate, OnEnable or OnDisable, all of which the engine's player
            // loop calls.
            foreach (Behaviour b in now) if (!b._destroyed && b.isActiveAndEnabled) Object.Call(b, "Update");
        }
    }
}
