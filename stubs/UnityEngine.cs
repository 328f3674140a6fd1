// Stand-in for the game engine (UnityEngine): a plain object/component model, vector maths,
// a flat ground plane and the scene's collider boxes (by layer) for physics queries, destruction
// at the end of the frame, immediate-mode GUI measuring, a gamepad (InputSystem) whose buttons a
// caller presses, and a frame loop (Engine.Frame) that plays the engine's part for the example and
// the tests. Called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() { return RuntimeHelpers.Id(this); }
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        /// <summary>
        /// In this stub, Equals compares references only, so a destroyed object's Equals(null) is
        /// false; Unity's Equals uses the same destroyed-counts-as-null rule as ==.
        /// </summary>
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name; }

        /// <summary>
        /// In this stub, only the component types are copied, each made fresh with default fields,
        /// and children are not cloned; Unity clones the whole hierarchy with its field values.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var go = new GameObject(original.name);
            go.transform.parent = parent;
            go.transform.localPosition = original.transform.localPosition;
            foreach (Component c in original.components)
                if (!(c is Transform)) go.AddComponent(c.GetType());
            return go;
        }
        /// <summary>As in the engine, the object goes at the end of the frame.</summary>
        public static void Destroy(Object o) { if (o != null) Engine.Doomed.Add(o); }
        internal static void DestroyNow(Object o)
        {
            // In this stub, destroying a GameObject flags only its own components and leaves child
            // objects live, with no OnDestroy call; Unity destroys the whole hierarchy and calls
            // OnDestroy.
            if (o is GameObject go) { foreach (Component c in go.components) c.destroyed = true; Engine.Objects.Remove(go); }
            if (o != null) o.destroyed = true;
        }
    }

    static class RuntimeHelpers
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> Ids = new();
        static int _next;
        internal static int Id(object o) { return (int)Ids.GetValue(o, _ => ++_next); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components) if (t != typeof(RectTransform)) AddComponent(t);
            Engine.Objects.Add(this);
        }
        public int layer;
        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// In this stub, SetActive only flips the flag, with no OnEnable or OnDisable calls as in
        /// Unity.
        /// </summary>
        public void SetActive(bool on) { _active = on; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // In this stub, Awake runs at once even on an inactive object; Unity waits until the
            // object becomes active.
            if (c is MonoBehaviour mb) mb.Call("Awake");
            return c;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type t) { return components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed); }
        /// <summary>
        /// In this stub, this object's own components are returned even when it is inactive; Unity
        /// only returns components found on active GameObjects.
        /// </summary>
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(false).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var all = new List<T>();
            foreach (Component c in components) if (c is T t && !c.destroyed) all.Add(t);
            foreach (Transform ch in transform.children)
                if (includeInactive || ch.gameObject.activeSelf) all.AddRange(ch.gameObject.GetComponentsInChildren<T>(includeInactive));
            return all.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type t) { return gameObject.GetComponent(t); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default(T);
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 lossyScale = new Vector3(1f, 1f, 1f);
        public Transform parent
        {
            get { return _parent; }
            // In this stub, localPosition is kept when the parent changes, so the world position
            // moves; Unity's parent setter keeps the world position and changes the local one.
            set { if (_parent != null) _parent.children.Remove(this); _parent = value; if (value != null) value.children.Add(this); }
        }
        public Vector3 position
        {
            // In this stub, world position is the parent's position plus localPosition, ignoring
            // parent rotation and scale, and rotation is stored as a world value, unlike Unity.
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
    }

    public class RectTransform : Transform
    {
        public Vector2 size = new Vector2(100f, 10f);
        public void GetWorldCorners(Vector3[] c)
        {
            Vector3 p = position;
            // In this stub, corners run from the position as bottom-left and ignore pivot,
            // rotation and scale; Unity places them around the pivot.
            c[0] = p; c[1] = p + new Vector3(0f, size.y, 0f); c[2] = p + new Vector3(size.x, size.y, 0f); c[3] = p + new Vector3(size.x, 0f, 0f);
        }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> routines = new List<IEnumerator>();
        internal bool started;
        internal void Call(string method)
        {
            MethodInfo m = null;
            for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }
        public Coroutine StartCoroutine(IEnumerator r) { var c = new Coroutine(r); routines.Add(c.Routine); c.Step(); return c; }
        public void StopCoroutine(Coroutine c) { if (c != null) routines.Remove(c.Routine); }
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal Coroutine(IEnumerator r) { Routine = new Runner(r); }
        internal bool Step() { return Routine.MoveNext(); }

        // Runs the routine on, holding while a WaitForSeconds has not run out.
        sealed class Runner : IEnumerator
        {
            readonly IEnumerator _r; float _until;
            public Runner(IEnumerator r) { _r = r; }
            public object Current { get { return _r.Current; } }
            public void Reset() { }
            public bool MoveNext()
            {
                if (Time.time < _until) return true;
                if (!_r.MoveNext()) return false;
                // In this stub, any yield other than WaitForSeconds, including a nested
                // IEnumerator or Coroutine, waits one frame only; Unity waits for a nested routine
                // to finish.
                _until = _r.Current is WaitForSeconds w ? Time.time + w.Seconds : 0f;
                return true;
            }
        }
    }

    public sealed class WaitForSeconds { internal readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }

    /// <summary>The engine's frame loop, as the host drives it.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Doomed = new List<Object>();

        static IEnumerable<MonoBehaviour> Live()
        {
            return Objects.ToList().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).Where(b => !b.destroyed && b.enabled);
        }

        /// <summary>Advances time and runs Start, FixedUpdate, Update, coroutines and OnGUI once.</summary>
        public static void Frame(float dt = 0.05f)
        {
            // In this stub, FixedUpdate sees this same dt; in Unity, Time.deltaTime inside
            // FixedUpdate gives the fixed step.
            Time.deltaTime = dt;
            Time.frameCount++;
            Time.time += dt; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt;
            foreach (MonoBehaviour b in Live()) if (!b.started) { b.started = true; b.Call("Start"); }
            // In this stub, FixedUpdate runs exactly once per frame; Unity runs it on a fixed
            // timestep, zero or several times per frame.
            foreach (MonoBehaviour b in Live()) b.Call("FixedUpdate");
            foreach (MonoBehaviour b in Live()) b.Call("Update");
            foreach (MonoBehaviour b in Live())
                foreach (IEnumerator r in b.routines.ToList()) if (!r.MoveNext()) b.routines.Remove(r);
            foreach (MonoBehaviour b in Live()) b.Call("LateUpdate");
            foreach (Object o in Doomed.ToList()) Object.DestroyNow(o);
            Doomed.Clear();
            GUI.Drawn.Clear();
            // In this stub, OnGUI runs once per frame with only a Repaint event; Unity also sends
            // Layout and input events, calling OnGUI several times.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour b in Live()) b.Call("OnGUI");
            Event.current = null;
        }

        /// <summary>Unloads the scene: every object is destroyed at once; as in the engine, the clock runs on.</summary>
        public static void Reset() { foreach (GameObject g in Objects.ToList()) Object.DestroyNow(g); Doomed.Clear(); }
    }

    public static class Time
    {
        public static float time, deltaTime = 0.02f, unscaledTime, realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode(); }
        public override string ToString() { return $"({x:0.0}, {y:0.0}, {z:0.0})"; }
    }

    /// <summary>Rotations about the vertical axis only, which is all the callers turn by.</summary>
    public struct Quaternion
    {
        public float yaw;
        public static Quaternion identity { get { return new Quaternion(); } }
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { yaw = y }; }
        public static Quaternion AngleAxis(float angle, Vector3 axis) { return new Quaternion { yaw = axis.y < 0 ? -angle : angle }; }
        public static Quaternion LookRotation(Vector3 f) { return new Quaternion { yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI) }; }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double r = q.yaw * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            return new Vector3((float)(v.x * c + v.z * s), v.y, (float)(-v.x * s + v.z * c));
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public override string ToString() { return $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})"; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Abs(float a) { return Math.Abs(a); }
        public static int Abs(int a) { return Math.Abs(a); }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }
        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    public static class Random
    {
        /// <summary>
        /// In this stub, a fixed seed gives the same sequence on every run; Unity seeds its
        /// generator differently at each start.
        /// </summary>
        static readonly System.Random R = new System.Random(1);
        public static float value { get { return (float)R.NextDouble(); } }
        public static float Range(float lo, float hi) { return lo + (hi - lo) * value; }
    }

    public enum KeyCode
    {
        None, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }
    public enum FontStyle { Normal, Bold }
    public enum EventType { Layout = 8, Repaint = 7 }
    public class Event { public static Event current; public EventType type; }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
    }
    public class GUIContent { public string text; public GUIContent(string t) { text = t; } }
    public class GUIStyleState { public Color textColor; }
    public class GUIStyle
    {
        public int fontSize = 12; public FontStyle fontStyle; public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o) { fontSize = o.fontSize; fontStyle = o.fontStyle; wordWrap = o.wordWrap; normal.textColor = o.normal.textColor; }
        /// <summary>A fixed-pitch measure: each character is 0.6 font sizes wide, a line 1.2 high.</summary>
        public Vector2 CalcSize(GUIContent c) { return new Vector2(c.text.Length * fontSize * 0.6f, fontSize * 1.2f); }
    }
    public class GUISkin { public GUIStyle label = new GUIStyle(); }
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        /// <summary>The labels drawn in the last frame, for the host to read.</summary>
        public static readonly List<(Rect Rect, string Text)> Drawn = new List<(Rect, string)>();
        public static void Label(Rect r, string text, GUIStyle style) { Drawn.Add((r, text)); }
    }

    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotation = 112 }
    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public RigidbodyConstraints constraints;
        /// <summary>
        /// In this stub, velocity and the other fields are only stored and nothing simulates them,
        /// unlike Unity.
        /// </summary>
        public Vector3 velocity, angularVelocity, position;
        public Quaternion rotation;
        public void WakeUp() { }
        public bool IsSleeping() { return velocity.sqrMagnitude < 1e-4f && angularVelocity.sqrMagnitude < 1e-4f; }
    }
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        /// <summary>
        /// In this stub, the box sits with its bottom at the object's position and its size taken
        /// as is; Unity's bounds follow the collider's shape, center, rotation and scale.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position + new Vector3(0f, size.y * 0.5f, 0f), size); } }
    }
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents { get { return size * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
        public void Expand(float amount) { size += new Vector3(amount, amount, amount); }
        public bool Intersects(Bounds o)
        {
            return min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
        }
    }
    public struct AnimatorStateInfo { public int fullPathHash; }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; }
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public bool applyRootMotion; public float speed = 1f;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return new AnimatorStateInfo(); }
        public bool GetBool(string n) { return _values.TryGetValue(n, out object v) && (bool)v; }
        public void SetBool(string n, bool v) { _values[n] = v; }
        public void SetTrigger(string n) { _values[n] = true; }
        public void ResetTrigger(string n) { _values.Remove(n); }
        public void Rebind() { _values.Clear(); }
        /// <summary>
        /// In this stub, Update does nothing and there is no state machine, unlike Unity.
        /// </summary>
        public void Update(float dt) { }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; }
    /// <summary>Layers by name: the engine's eight first, then each of the host's layers as it is first named.</summary>
    public static class LayerMask
    {
        static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        /// <summary>
        /// In this stub, an unknown name is added as a new layer; Unity returns -1 for a name that
        /// is not defined.
        /// </summary>
        public static int NameToLayer(string name) { if (!Names.Contains(name)) Names.Add(name); return Names.IndexOf(name); }
        public static int GetMask(params string[] names) { return names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n)); }
    }

    /// <summary>The world is a flat ground plane at height 0; the scene's colliders stand on it as boxes (their bounds).</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        /// <summary>Every hit along the ray within max, the ground first, then the colliders on the mask's layers in scene order.</summary>
        static IEnumerable<RaycastHit> Hits(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            // In this stub, the ground plane is hit whatever the mask, unlike Unity, where there
            // is no implicit ground.
            if (dir.y < 0f && o.y >= 0f && o.y / -dir.y <= max)
            {
                var g = new RaycastHit { distance = o.y / -dir.y, normal = Vector3.up };
                g.point = o + dir * g.distance; g.point.y = 0f;
                yield return g;
            }
            foreach (Collider c in Engine.Objects.ToList().Where(go => !go.destroyed && go.activeInHierarchy).SelectMany(go => go.components.OfType<Collider>()))
            {
                if (c.destroyed || !c.enabled || (mask & 1 << c.gameObject.layer) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if (Enters(c.bounds, o, dir, out float t, out Vector3 n) && t <= max)
                    yield return new RaycastHit { point = o + dir * t, normal = n, distance = t, collider = c };
            }
        }

        /// <summary>Where a ray from outside the box enters it, and the face it crosses there; a ray that starts inside misses.</summary>
        static bool Enters(Bounds b, Vector3 o, Vector3 dir, out float near, out Vector3 normal)
        {
            float[] org = { o.x, o.y, o.z }, d = { dir.x, dir.y, dir.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            float far = float.MaxValue;
            near = float.MinValue; normal = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-8f) { if (org[a] < lo[a] || org[a] > hi[a]) return false; continue; }
                float t1 = (lo[a] - org[a]) / d[a], t2 = (hi[a] - org[a]) / d[a];
                if (Math.Min(t1, t2) > near)
                {
                    near = Math.Min(t1, t2);
                    float s = d[a] > 0f ? -1f : 1f;
                    normal = new Vector3(a == 0 ? s : 0f, a == 1 ? s : 0f, a == 2 ? s : 0f);
                }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near >= 0f && near <= far;
        }

        public static bool Raycast(Vector3 o, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Hits(o, dir, max, mask, q).OrderBy(h => h.distance).ToList();
            hit = all.FirstOrDefault();
            return all.Count > 0;
        }
        public static int RaycastNonAlloc(Vector3 o, Vector3 dir, RaycastHit[] hits, float max, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (RaycastHit h in Hits(o, dir, max, mask, q)) { if (n == hits.Length) break; hits[n++] = h; }
            return n;
        }
        /// <summary>
        /// In this stub, Linecast and CheckCapsule only test reaching below the ground plane,
        /// ignoring colliders and the mask, unlike Unity.
        /// </summary>
        public static bool Linecast(Vector3 a, Vector3 b, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Math.Min(a.y, b.y) < 0f; }
        public static bool CheckCapsule(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q) { return Math.Min(a.y, b.y) - r < 0f; }
        /// <summary>
        /// In this stub, the pair is ordered, so (b, a) is not found after ignoring (a, b); Unity
        /// treats the pair both ways.
        /// </summary>
        public static bool GetIgnoreCollision(Collider a, Collider b) { return Ignored.Contains((a, b)); }
        public static void IgnoreCollision(Collider a, Collider b, bool on) { if (on) Ignored.Add((a, b)); else Ignored.Remove((a, b)); }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>One button; a caller presses it, and it counts as pressed this frame in the next frame run.</summary>
    public class ButtonControl
    {
        int _downFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get { return isPressed && _downFrame == Time.frameCount; } }
        public void Press() { isPressed = true; _downFrame = Time.frameCount + 1; }
        public void Release() { isPressed = false; }
    }

    public class DpadControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    /// <summary>The gamepad in use; null while none is plugged in.</summary>
    public class Gamepad
    {
        public static Gamepad current { get; set; }
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
    }
}

namespace UnityEngine.UI
{
    /// <summary>A drawn UI element with a tint.</summary>
    public class Graphic : Behaviour { public Color color { get; set; } = Color.white; }
    public class Image : Graphic { }
    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
    }
}
