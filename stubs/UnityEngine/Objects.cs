// Stand-in for the Unity engine's object model (UnityEngine is not available here): objects,
// game objects with components, the transform hierarchy, behaviours with coroutines, and a
// frame loop (PlayerLoop.Tick) that a host program drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: GameObjects hold Components in a transform tree, and
    /// PlayerLoop.Tick, which the host calls once per frame, advances Time, sends Start, Update,
    /// LateUpdate and OnGUI by reflection to live behaviours, steps coroutines and then runs the
    /// destroys that Object.Destroy queued. Equality treats destroyed objects as null, so a
    /// reference to a destroyed object compares equal to null.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52, HideInHierarchy = 1 }

    public class Object
    {
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => RuntimeHelpers(this);
        static int RuntimeHelpers(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        internal virtual bool Alive => !destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || !a.Alive, bn = ReferenceEquals(b, null) || !b.Alive;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive;
        public override int GetHashCode() => RuntimeHelpers(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) { if (!ReferenceEquals(o, null)) PlayerLoop.pendingDestroy.Add(o); }
        /// <summary>
        /// The delay t is ignored in this stub, so the object goes at the end of the current Tick,
        /// unlike Unity, which destroys it after t seconds.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (!ReferenceEquals(o, null)) o.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive when another scene
        /// is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();
        internal virtual Object CloneObject() => (Object)MemberwiseClone();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t)
        {
            var list = new List<Object>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (t.IsAssignableFrom(typeof(GameObject))) list.Add(go);
                foreach (var c in go.components) if (t.IsInstanceOfType(c) && c.Alive && (!(c is Behaviour b) || b.enabled)) list.Add(c);
            }
            return list.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        internal override bool Alive => !destroyed && owner != null && !owner.destroyed;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => owner.GetComponentInChildren<T>(inactive);
        public Component GetComponentInChildren(Type t) => owner.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool inactive) => owner.GetComponentInChildren(t, inactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => owner.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);
        public bool CompareTag(string t) => owner.tag == t;
        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            if (this is Behaviour b) PlayerLoop.Send(b, "OnDisable");
            if (this is MonoBehaviour mb) PlayerLoop.Send(mb, "OnDestroy");
            owner?.components.Remove(this);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = new Transform { owner = this }; components.Add(transform); all.Add(this); }
        public GameObject(string name, params Type[] types) : this(name) { foreach (var t in types) AddComponent(t); }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            foreach (var b in GetComponentsInChildren<Behaviour>(true))
            {
                if (value && b is MonoBehaviour mb && mb.gameObject.activeInHierarchy) PlayerLoop.Wake(mb);
                if (b.enabled) PlayerLoop.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { PlayerLoop.Wake(mb); if (mb.enabled) PlayerLoop.Send(mb, "OnEnable"); }
            return c;
        }
        public T GetComponent<T>() { foreach (var c in components) if (c is T t && c.Alive) return t; return default; }
        public Component GetComponent(Type t) { foreach (var c in components) if (t.IsInstanceOfType(c) && c.Alive) return c; return null; }
        public T[] GetComponents<T>() => components.Where(c => c.Alive).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public Component GetComponentInChildren(Type t) => GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool inactive) => GetComponentsInChildren<Component>(inactive).FirstOrDefault(c => t.IsInstanceOfType(c));
        /// <summary>The scene the object is in (a live object is always in the loaded scene).</summary>
        public UnityEngine.SceneManagement.Scene scene => Alive ? UnityEngine.SceneManagement.SceneManager.GetActiveScene() : default;
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive)
        {
            var list = new List<T>();
            void Walk(Transform tr)
            {
                if (!inactive && !tr.gameObject.activeSelf) return;
                foreach (var c in tr.gameObject.components) if (c is T t && c.Alive) list.Add(t);
                foreach (var ch in tr.children.ToArray()) Walk(ch);
            }
            Walk(transform);
            return list.ToArray();
        }
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// Matches only a whole object name in this stub, unlike Unity, which also accepts a
        /// slash-separated path such as "Parent/Child" and walks the hierarchy.
        /// </summary>
        public static GameObject Find(string n) => all.FirstOrDefault(g => g.Alive && g.activeInHierarchy && g.name == n);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh here is empty and only named after the type, unlike Unity, which gives the
            // built-in primitive geometry.
            go.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Cylinder, Plane and Quad all get a BoxCollider in this stub, unlike Unity, which
            // gives a Cylinder a CapsuleCollider and a Plane or Quad a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            destroyed = true;
            transform.SetParent(null);
            all.Remove(this);
        }
        /// <summary>Like Unity, references inside the copied hierarchy point at the copies.</summary>
        internal override Object CloneObject()
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(map);
            foreach (var n in map.Values.OfType<Component>())
                if (!(n is Transform))
                    foreach (var f in AllFields(n.GetType()))
                        if (f.GetValue(n) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(n, mapped);
            foreach (var c in map.Values.OfType<MonoBehaviour>().ToArray())
            {
                c.awoken = c.started = false;
                if (c.gameObject.activeInHierarchy) PlayerLoop.Wake(c);
            }
            return copy;
        }
        GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, active = active };
            map[this] = copy; map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition; copy.transform.localRotation = transform.localRotation; copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (var f in AllFields(c.GetType())) f.SetValue(n, f.GetValue(c));
                n.owner = copy; n.destroyed = false; copy.components.Add(n);
                map[c] = n;
            }
            foreach (var ch in transform.children) ch.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; var ps = p != null ? p.lossyScale : Vector3.one; localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;
        public Matrix4x4 localToWorldMatrix => parentT == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parentT.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 p) { var d = p - position; if (d.sqrMagnitude > 1e-9f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform t) => LookAt(t.position);
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void Rotate(Vector3 e, Space s = Space.Self) { if (s == Space.Self) Rotate(e.x, e.y, e.z); else rotation = Quaternion.Euler(e) * rotation; }
        public void Translate(Vector3 d) => position += d;
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (gameObject != null && gameObject.activeInHierarchy) PlayerLoop.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour host;
        internal float waitUntil;
        internal bool done;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float s) { seconds = s; } }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitUntil : YieldInstruction { internal Func<bool> check; public WaitUntil(Func<bool> c) { check = c; } }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { host = this };
            co.stack.Push(routine);
            PlayerLoop.coroutines.Add(co);
            PlayerLoop.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in PlayerLoop.coroutines) if (c.stack.Contains(routine)) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in PlayerLoop.coroutines) if (c.host == this) c.done = true; }
        public static void print(object m) => Debug.Log(m);
    }

    /// <summary>
    /// The frame loop of the stand-in engine: Start, Update, coroutines, LateUpdate, OnGUI and the
    /// deferred destroys, for every live behaviour. The host program calls Tick once per frame.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Behaviour b, string message)
        {
            var t = b.GetType();
            if (!methods.TryGetValue((t, message), out var m))
            {
                for (var k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(t, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        /// <summary>Awake runs once, when the behaviour is first on an active object.</summary>
        internal static void Wake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        static IEnumerable<MonoBehaviour> Live() =>
            GameObject.all.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>().ToArray()).Where(b => b.Alive && b.enabled);

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Tick(float dt)
        {
            Time.Advance(dt);
            // No FixedUpdate is sent in this stub, unlike Unity, which calls FixedUpdate on
            // behaviours in fixedDeltaTime steps before Update.
            foreach (var b in Live()) if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (b.Alive) Send(b, "Update");
            UnityEngine.AI.NavMeshAgent.TickAll();
            foreach (var co in coroutines.ToArray()) if (!co.done && Time.time >= co.waitUntil) Step(co);
            coroutines.RemoveAll(c => c.done);
            foreach (var b in Live()) if (b.Alive) Send(b, "LateUpdate");
            GUI.BeginFrame();
            Event.current = new Event { type = EventType.Layout };
            foreach (var b in Live()) if (b.Alive) Send(b, "OnGUI");
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in Live()) if (b.Alive) Send(b, "OnGUI");
            GUI.TypeNext = "";
            GUI.SlideAfter = null;
            Input.EndFrame();
            FlushDestroys();
        }

        internal static void FlushDestroys()
        {
            foreach (var o in pendingDestroy.ToArray()) o.DestroyNow();
            pendingDestroy.Clear();
        }

        internal static void Step(Coroutine co)
        {
            try
            {
                while (co.stack.Count > 0)
                {
                    if (!co.host.Alive) { co.done = true; return; }
                    var top = co.stack.Peek();
                    if (!top.MoveNext()) { co.stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case IEnumerator inner: co.stack.Push(inner); continue;
                        // Yielding a Coroutine resumes the caller on the next Tick in this stub,
                        // unlike Unity, which waits until that coroutine has finished.
                        case Coroutine: return;
                        case WaitForSeconds w: co.waitUntil = Time.time + w.seconds; return;
                        // Waits in scaled Time.time in this stub, unlike Unity, which counts
                        // unscaled real time; with timeScale 0.5, a 1-second wait here takes 2
                        // seconds of host dt.
                        case WaitForSecondsRealtime w: co.waitUntil = Time.time + w.seconds; return;
                        // A null, WaitForEndOfFrame, WaitUntil or any other value resumes at the
                        // next Tick in this stub. Unity resumes WaitForEndOfFrame later in the
                        // same frame and resumes WaitUntil only once its predicate returns true;
                        // here the predicate is never called.
                        default: co.waitUntil = 0; return;
                    }
                }
                co.done = true;
            }
            catch (Exception e) { co.done = true; Debug.LogException(e); }
        }

        /// <summary>Destroys every object, so a new run starts from an empty scene.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.all.ToArray()) g.DestroyNow();
            coroutines.Clear(); pendingDestroy.Clear();
            Time.ResetClock();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            time += deltaTime; unscaledTime += dt; realtimeSinceStartup += dt; frameCount++;
        }
        internal static void ResetClock() { }
    }

    public enum SystemLanguage { English = 10, Korean = 23, Unknown = 43 }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin");
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false in the editor outside Play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "standin";
    }

    public static class Debug
    {
        /// <summary>Where Debug output goes; the host program may replace it.</summary>
        public static Action<string> Sink = s => Console.Error.WriteLine(s);
        public static void Log(object m) => Sink("[Debug] " + m);
        public static void LogWarning(object m) => Sink("[Debug:Warning] " + m);
        public static void LogError(object m) => Sink("[Debug:Error] " + m);
        public static void LogException(Exception e) => Sink("[Debug:Exception] " + e);
        /// <summary>
        /// DrawLine and DrawRay do nothing in this stub, unlike Unity, which draws the line in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c, float d = 0f) { }
    }

    public class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.all.ToArray()) { if (go is T g) list.Add(g); foreach (var c in go.components) if (c is T t) list.Add(t); }
            foreach (var o in Registry.Loose) if (o is T t && !list.Contains(t)) list.Add(t);
            return list.ToArray();
        }
        /// <summary>
        /// Always returns null in this stub, unlike Unity, which loads the asset at that path under
        /// a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>Assets that live outside any scene object (ScriptableObjects a host registers).</summary>
    public static class Registry
    {
        public static readonly List<Object> Loose = new List<Object>();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public bool isLoaded => IsValid();
        public bool IsValid() => name != null;
    }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        static Scene active = new Scene { name = "SampleScene" };
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        /// <summary>Switches the active scene name and raises sceneLoaded, as a host's scene load would.</summary>
        public static void LoadScene(string name) { active = new Scene { name = name }; sceneLoaded?.Invoke(active, LoadSceneMode.Single); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);
    public class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void RemoveListener(UnityAction a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
    public class UnityEvent<T> : UnityEventBase
    {
        readonly List<UnityAction<T>> calls = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> a) => calls.Add(a);
        public void RemoveListener(UnityAction<T> a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T v) { foreach (var c in calls.ToArray()) c(v); }
    }
}
