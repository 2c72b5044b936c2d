// Stand-in for the game engine's object model, lifecycle, clock, scenes and input (not the real
// engine): objects with identity and end-of-frame destruction, the GameObject/Component/Transform
// hierarchy, MonoBehaviour messages, coroutines, Instantiate as a deep copy, a simulated clock and a
// frame loop that the launcher drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        [NonSerialized] internal readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed, destroyQueued;
        private string objName = "";

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is Object other ? other.id == id : o == null && destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!o || o.destroyQueued) return;
            if (t > 0f) { EngineLoop.DelayedDestroys.Add((Time.time + t, o)); return; }
            o.destroyQueued = true;
            EngineLoop.DestroyQueue.Add(o);
        }
        public static void DestroyImmediate(Object o) { if (o) EngineLoop.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.sceneRef = SceneManager.DontDestroyScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)EngineLoop.Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, position, rotation, false);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var objects = EngineLoop.SceneObjects().Where(g => includeInactive || g.activeInHierarchy);
            if (typeof(T) == typeof(GameObject)) return objects.Cast<T>().ToArray();
            return objects.SelectMany(g => g.components).OfType<T>()
                .Where(c => includeInactive || !(c is Behaviour b) || b.enabled).ToArray();
        }
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfFlag = true, prefabFlag;
        [NonSerialized] internal Scene sceneRef;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub. Unity throws when a GameObject is given a
        /// tag that is not defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            sceneRef = SceneManager.GetActiveScene();
            EngineLoop.Register(this);
            components.Add(types.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            components[0].Attach(this);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsPrefab => transform.root.gameObject.prefabFlag;
        internal bool Live => activeInHierarchy && !IsPrefab;
        public Scene scene => transform.root.gameObject.sceneRef;

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag) return;
            bool was = Live;
            activeSelfFlag = value;
            bool now = Live;
            if (!was && now) EngineLoop.Activate(this);
            else if (was && !now) EngineLoop.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            components.Add(c);
            c.Attach(this);
            if (Live) EngineLoop.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => components.OfType<T>().Where(c => (c as Object)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, list, includeInactive);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, list, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public static GameObject Find(string name)
        {
            foreach (GameObject g in EngineLoop.SceneObjects())
                if (g.activeInHierarchy && (g.name == name || (name.Contains("/") && Path(g.transform) == name.TrimStart('/')))) return g;
            return null;
        }
        private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject owner;
        internal virtual void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner ? owner.transform : null;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentRef;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos, localScl = Vector3.one;
        private Quaternion localRot = Quaternion.identity;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root => parentRef == null ? this : parentRef.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentRef == null ? 0 : parentRef.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (parentRef == null) return;
            parentRef.children.Remove(this);
            parentRef.children.Insert(Mathf.Clamp(i, 0, parentRef.children.Count), this);
        }
        public bool IsChildOf(Transform t) => this == t || (parentRef != null && parentRef.IsChildOf(t));

        public Vector3 position
        {
            get => parentRef == null ? localPos : parentRef.TransformPoint(localPos);
            set => localPos = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? localRot : parentRef.rotation * localRot;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentRef == null ? localScl : Vector3.Scale(parentRef.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPos + localRot * Vector3.Scale(localScl, p);
            return parentRef == null ? v : parentRef.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentRef != null) p = parentRef.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRot) * (p - localPos);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRef || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = gameObject.Live;
            parentRef?.children.Remove(this);
            parentRef = p;
            p?.children.Add(this);
            if (p != null) gameObject.sceneRef = p.root.gameObject.sceneRef;
            else if (gameObject.sceneRef.handle == SceneManager.DontDestroyScene.handle) { }
            else gameObject.sceneRef = SceneManager.GetActiveScene();
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = gameObject.Live;
            if (!was && now) EngineLoop.Activate(gameObject);
            else if (was && !now) EngineLoop.Deactivate(gameObject);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void Rotate(Vector3 euler, Space space = Space.Self) => Rotate(Quaternion.Euler(euler), space);
        public void Rotate(float x, float y, float z, Space space = Space.Self) => Rotate(new Vector3(x, y, z), space);
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self) => Rotate(Quaternion.AngleAxis(angle, axis), space);
        private void Rotate(Quaternion q, Space space)
        {
            if (space == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { if (target != position) rotation = Quaternion.LookRotation(target - position, worldUp); }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken, started, enabledCalled;
        private bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (value == enabledFlag) return;
                enabledFlag = value;
                if (gameObject && gameObject.Live && awoken)
                {
                    if (value) EngineLoop.Enable(this);
                    else EngineLoop.Disable(this);
                }
            }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waitingOn;
        internal float resumeAt, resumeAtRealtime;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> coroutines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub starts the routine even when the GameObject is inactive. Unity logs an
            // error and returns null in that case.
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            EngineLoop.Advance(co);
            return co;
        }
        public void StopAllCoroutines() { foreach (Coroutine co in coroutines) co.done = true; coroutines.Clear(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            // Neither Awake nor OnEnable is sent to the new instance here. Unity's CreateInstance
            // calls both before returning.
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            EngineLoop.Assets.Add(so);
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime => time;
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Real time here is the simulated unscaled clock, which grows by fixedDeltaTime each
        /// frame, so WaitForSecondsRealtime effectively counts frames. In Unity,
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime => fixedDeltaTime;
        /// <summary>
        /// Every frame lasts exactly fixedDeltaTime scaled by timeScale in this stub (0.02 × 1 =
        /// 0.02 s by default). Unity's deltaTime and unscaledDeltaTime measure the real, varying
        /// length of each frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime * timeScale;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isQuitting { get; private set; }
        /// <summary>
        /// Quit here only sets the flag that stops Run and flushes the console. No objects are
        /// destroyed and no OnApplicationQuit or OnDestroy messages are sent, unlike a Unity
        /// player, which sends them as it shuts down.
        /// </summary>
        public static void Quit() { isQuitting = true; Console.Out.Flush(); }
    }

    public enum KeyCode { None = 0, Escape = 27, Space = 32, Return = 13, RightShift = 303, LeftShift = 304 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        // The console presses a key: it is down for the next frame and held during it.
        public static void Press(KeyCode key) { down.Add(key); held.Add(key); }
        /// <summary>
        /// Both sets are cleared after every frame, so a pressed key reads as held for one frame
        /// only. In Unity, GetKey stays true for as long as the key is physically held down.
        /// </summary>
        internal static void EndFrame() { down.Clear(); held.Clear(); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue(path, out Object o))
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                builtin[path] = o;
                EngineLoop.Assets.Add(o);
            }
            return (T)o;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            EngineLoop.Assets.OfType<T>().Concat(EngineLoop.AllObjects().OfType<T>())
                .Concat(EngineLoop.AllObjects().SelectMany(g => g.components).OfType<T>()).Where(o => o).ToArray();
    }

    // The frame loop the launcher drives: one frame is one fixed step of the simulated clock.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly List<(float at, Object obj)> DelayedDestroys = new List<(float, Object)>();
        internal static readonly List<Action> EndOfFrame = new List<Action>();
        private static readonly List<Behaviour> live = new List<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> AllObjects() => Objects.Where(g => !g.destroyed);
        internal static IEnumerable<GameObject> SceneObjects() => Objects.Where(g => !g.destroyed && !g.IsPrefab);

        internal static void Register(GameObject go) => Objects.Add(go);

        private static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && m == null; c = c.BaseType)
                m = c.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }

        internal static void Send(Component c, string name)
        {
            MethodInfo m = c is MonoBehaviour ? Message(c.GetType(), name) : null;
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.destroyed && b.gameObject.Live) Enable(b);
        }
        internal static void Enable(Behaviour b)
        {
            if (b.enabledCalled) return;
            b.enabledCalled = true;
            if (!live.Contains(b)) live.Add(b);
            Send(b, "OnEnable");
        }
        internal static void Disable(Behaviour b)
        {
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            live.Remove(b);
            Send(b, "OnDisable");
        }

        private static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (Transform c in go.transform.children.ToArray())
                foreach (GameObject g in Tree(c.gameObject)) yield return g;
        }
        internal static void Activate(GameObject go)
        {
            foreach (GameObject g in Tree(go).ToList())
                if (g.Live) foreach (Component c in g.components.ToArray()) Wake(c);
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (GameObject g in Tree(go).ToList())
                foreach (Component c in g.components.ToArray()) if (c is Behaviour b) Disable(b);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in Enumerable.Reverse(go.components.ToArray())) if (!(c is Transform)) DestroyNow(c);
                go.transform.parentRef?.children.Remove(go.transform);
                go.destroyed = go.transform.destroyed = true;
                Objects.Remove(go);
            }
            else if (o is Transform t) { if (!t.gameObject.destroyed) DestroyNow(t.gameObject); }
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    Disable(b);
                    if (b.awoken) Send(b, "OnDestroy");
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else { o.destroyed = true; Assets.Remove(o); }
        }

        // Deep copy of a hierarchy and its components; references inside the copied hierarchy point
        // at their copies, references outside it are shared. Runtime state ([NonSerialized]) is not copied.
        internal static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool worldPositionStays)
        {
            if (original is Component comp)
                return ((GameObject)Clone(comp.gameObject, parent, pos, rot, worldPositionStays)).components[comp.gameObject.components.IndexOf(comp)];
            if (!(original is GameObject src))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                var map0 = new Dictionary<object, object> { [original] = copy };
                CopyFields(original, copy, map0);
                copy.name = original.name + "(Clone)";
                Assets.Add(copy);
                return copy;
            }
            var map = new Dictionary<object, object>();
            GameObject root = Shell(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
                else if (pair.Key is Transform ft) CopyFields(ft, pair.Value, map);
            root.name = src.name + "(Clone)";
            root.prefabFlag = false;
            root.sceneRef = SceneManager.GetActiveScene();
            Transform rt = root.transform;
            if (parent != null)
            {
                rt.parentRef = parent; parent.children.Add(rt);
                root.sceneRef = parent.root.gameObject.sceneRef;
                if (worldPositionStays) { rt.position = src.transform.position; rt.rotation = src.transform.rotation; }
            }
            if (pos.HasValue) rt.position = pos.Value;
            if (rot.HasValue) rt.rotation = rot.Value;
            if (root.Live) Activate(root);
            return root;
        }
        private static GameObject Shell(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.activeSelfFlag = src.activeSelfFlag;
            go.layer = src.layer; go.tag = src.tag;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.components.Add(copy);
                copy.Attach(go);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cc = Shell(child.gameObject, map);
                cc.transform.parentRef = go.transform;
                go.transform.children.Add(cc.transform);
            }
            go.prefabFlag = false;
            return go;
        }
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out FieldInfo[] f)) return f;
            var list = new List<FieldInfo>();
            for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
                list.AddRange(c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => !x.IsNotSerialized && !x.IsInitOnly));
            return fieldCache[t] = list.ToArray();
        }
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }
        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type) return v;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) list.Add(CopyValue(e, map));
                return list;
            }
            if (t.IsValueType || t.IsSerializable)
            {
                if (!t.IsValueType && map.TryGetValue(v, out object seen)) return seen;
                object copy = t.IsValueType ? v : Activator.CreateInstance(t, true);
                if (!t.IsValueType) map[v] = copy;
                if (t.IsValueType && (t.Namespace == "UnityEngine" || t.IsPrimitive)) return v;
                foreach (FieldInfo f in Fields(t)) f.SetValue(copy, CopyValue(f.GetValue(v), map));
                return copy;
            }
            return v;
        }

        // Coroutines: run a routine until it yields something to wait for.
        internal static void Advance(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                if (!co.owner || co.owner.destroyed) { co.done = true; break; }
                if (co.waitingOn != null)
                {
                    if (co.waitingOn is Coroutine inner && !inner.done) return;
                    if (co.waitingOn is CustomYieldInstruction cy && cy.keepWaiting) return;
                    co.waitingOn = null;
                }
                if (Time.time < co.resumeAt) return;
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y == null) { co.resumeAt = Time.time + 1e-6f; return; }
                if (y is WaitForSeconds w) { co.resumeAt = Time.time + w.seconds; return; }
                if (y is Coroutine || y is CustomYieldInstruction) { co.waitingOn = y; return; }
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.resumeAt = Time.time + 1e-6f;
                return;
            }
            co.done = true;
            co.owner?.coroutines.Remove(co);
        }

        public static void Step()
        {
            // Each call is one frame holding exactly one FixedUpdate pass. Unity runs FixedUpdate
            // zero or more times per frame, depending on how much time has passed.
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.unscaledDeltaTime;
            foreach (Behaviour b in live.ToArray())
                if (!b.started && b.enabledCalled && !b.destroyed) { b.started = true; Send(b, "Start"); }
            // Behaviours added during this frame get their Start next frame, before their first update.
            foreach (Behaviour b in live.ToArray()) if (b.started && b.enabledCalled && !b.destroyed) Send(b, "FixedUpdate");
            foreach (Behaviour b in live.ToArray()) if (b.started && b.enabledCalled && !b.destroyed) Send(b, "Update");
            // Coroutines advance only while their behaviour is enabled and its object active, and
            // they resume when it is re-enabled or reactivated. In Unity, disabling only the
            // behaviour leaves its coroutines running, and deactivating its GameObject stops them
            // for good.
            foreach (Behaviour b in live.ToArray())
                if (b is MonoBehaviour mb && b.enabledCalled && !b.destroyed)
                    foreach (Coroutine co in mb.coroutines.ToArray()) Advance(co);
            foreach (Behaviour b in live.ToArray()) if (b.started && b.enabledCalled && !b.destroyed) Send(b, "LateUpdate");
            Input.EndFrame();
            foreach (var d in DelayedDestroys.Where(d => d.at <= Time.time).ToList()) { DelayedDestroys.Remove(d); Object.Destroy(d.obj); }
            while (DestroyQueue.Count > 0)
            {
                Object[] batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            Action[] after = EndOfFrame.ToArray();
            EndOfFrame.Clear();
            foreach (Action a in after) a();
        }

        /// <summary>Runs frames until the given seconds of game time have passed or the game quits.</summary>
        public static void Run(float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end && !Application.isQuitting) Step();
        }

    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity:Exception] " + e);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        /// <summary>
        /// Only the active scene and the DontDestroyOnLoad scene count as loaded here, so a scene
        /// kept by an additive load reports false once another scene is loaded. In Unity, every
        /// scene still open is loaded.
        /// </summary>
        public bool isLoaded => handle != 0 && (SceneManager.GetActiveScene().handle == handle || handle == SceneManager.DontDestroyScene.handle);
    }

    // Scenes are built in code: a builder registered under a scene's name makes its objects.
    public static class SceneManager
    {
        private static int nextHandle = 1;
        private static Scene active = new Scene { handle = nextHandle++, name = "" };
        internal static readonly Scene DontDestroyScene = new Scene { handle = -1, name = "DontDestroyOnLoad" };
        internal static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        internal static bool pending;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!Builders.TryGetValue(sceneName, out Action build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded: it is not a known scene.");
                return;
            }
            pending = true;
            EngineLoop.EndOfFrame.Add(() => Load(sceneName, build, mode));
        }

        internal static void Load(string sceneName, Action build, LoadSceneMode mode)
        {
            pending = false;
            if (mode == LoadSceneMode.Single)
                foreach (GameObject g in EngineLoop.SceneObjects().Where(g => g.transform.parent == null && g.sceneRef.handle != DontDestroyScene.handle).ToList())
                    EngineLoop.DestroyNow(g);
            // Additive loads also become the active scene in this stub. Unity leaves the active
            // scene unchanged after an additive load.
            active = new Scene { handle = nextHandle++, name = sceneName };
            build?.Invoke();
            sceneLoaded?.Invoke(active, mode);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.transform.root.gameObject.sceneRef = scene;
    }
}
