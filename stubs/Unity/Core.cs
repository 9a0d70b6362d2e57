// Stand-in for the Unity engine's core (UnityEngine): objects with Unity's null rule, game objects, components,
// the MonoBehaviour lifecycle and a fixed frame step, transforms, time, input and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's LogType also has Assert and Exception, which this enum leaves out.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum LogType { Error = 0, Warning = 2, Log = 3 }

    public class Object
    {
        internal bool destroyed;
        string objectName;
        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed or missing object tests false and equals null, as in Unity.
        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        /// <summary>
        /// Destroys at once, so the object already tests false on the next line; Unity defers
        /// Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }

        // Scenes are never unloaded in the stand-in, so every object already outlives them.
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        // Clones the object tree with its components' fields; references inside the tree point at the copies.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            foreach (Object clone in map.Values)
                if (clone is Component component) Remap(component, map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.Refresh();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var transform = (Transform)source.transform.CloneRaw();
            transform.children = new List<Transform>();
            transform.parentField = null;
            // The copy keeps the source's name unchanged, where Unity appends (Clone) to the name
            // of the instantiated root.
            var go = new GameObject(source.name, transform) { layer = source.layer, hideFlags = source.hideFlags };
            go.activeSelfField = source.activeSelfField;
            map[source] = go;
            map[source.transform] = transform;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private ones included, so lists and other
                // references that are not Objects stay shared with the original, while Unity
                // copies serialized fields and gives the copy its own lists.
                var clone = (Component)c.CloneRaw();
                clone.gameObject = go;
                if (clone is Behaviour b) b.awoken = b.live = b.started = false;
                go.components.Add(clone);
                if (clone is MonoBehaviour mb) Engine.behaviours.Add(mb);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentField = transform;
                transform.children.Add(childCopy.transform);
            }
            return go;
        }

        static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type t = component.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only single Object fields and Object arrays are pointed at the copies;
                    // references held in lists keep pointing into the original tree, unlike Unity,
                    // which remaps them too.
                    object value = f.GetValue(component);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(component, mapped);
                    else if (value is Object[] array && array.Any(e => e is not null && map.ContainsKey(e)))
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy[i] is not null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
                        f.SetValue(component, copy);
                    }
                }
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
            : this(name, Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform())
        {
            foreach (Type t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            all.Add(this);
            this.transform = transform;
            transform.gameObject = this;
            components.Add(transform);
        }

        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            activeSelfField = value;
            Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.behaviours.Add(mb);
            if (c is Behaviour b) b.Refresh();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            // The behaviour gets OnDisable through Refresh but never OnDestroy, which Unity calls
            // on a destroyed behaviour that had awoken.
            if (c is Behaviour b) { b.enabledField = false; b.Refresh(); }
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            // As with a single component, every behaviour in the tree gets OnDisable but no
            // OnDestroy, unlike Unity.
            activeSelfField = false;
            Refresh();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components) c.destroyed = true;
            if (transform.parentField) transform.parentField.children.Remove(transform);
            destroyed = true;
            all.Remove(this);
        }

        // The first active object of that name.
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        // Runs Awake, OnEnable and OnDisable for every behaviour below whose state changed.
        internal void Refresh()
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.Refresh();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true, awoken, live, started;
        public bool enabled { get => enabledField; set { enabledField = value; Refresh(); } }

        internal void Refresh()
        {
            if (destroyed) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken) { awoken = true; Engine.Call(this, "Awake"); }
            bool shouldLive = active && enabledField;
            if (shouldLive == live) return;
            live = shouldLive;
            Engine.Call(this, live ? "OnEnable" : "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentField;
        internal List<Transform> children = new List<Transform>();
        Vector3 position3;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentField;
        public virtual Vector3 localPosition { get => position3; set => position3 = value; }
        public Vector3 position => TransformPoint(Vector3.zero);
        /// <summary>
        /// Uses only this transform's own rotation, so a rotated parent does not turn it; Unity's
        /// forward is in world space.
        /// </summary>
        public Vector3 forward => localRotation * Vector3.forward;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) localPosition = newParent ? newParent.InverseTransformPoint(world) : world;
            gameObject.Refresh();
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentField)
                if (t == other) return true;
            return false;
        }

        public int GetSiblingIndex() => parentField ? parentField.children.IndexOf(this) : 0;
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            if (!parentField) return;
            parentField.children.Remove(this);
            parentField.children.Insert(Math.Min(Math.Max(0, index), parentField.children.Count), this);
        }

        // Rotation is left out: nothing the plugin places is rotated but the lines of a cross.
        public Vector3 TransformPoint(Vector3 local)
        {
            Vector3 p = localPosition + Vector3.Scale(localScale, local);
            return parentField ? parentField.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 p = (parentField ? parentField.InverseTransformPoint(world) : world) - localPosition;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);
        float z;

        // A root canvas covers the screen, its origin at the screen's centre.
        Canvas RootCanvas => parent == null ? GetComponent<Canvas>() : null;

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Canvas canvas = RootCanvas;
                if (canvas)
                {
                    float w = Screen.width / canvas.scaleFactor, h = Screen.height / canvas.scaleFactor;
                    return new Rect(-w / 2f, -h / 2f, w, h);
                }
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 p = AnchorPoint + anchoredPosition;
                return new Vector3(p.x, p.y, z);
            }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint; z = value.z; }
        }

        Vector2 AnchorPoint
        {
            get
            {
                Rect r = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(r.x, r.y) + Vector2.Scale(r.size, anchor);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta = sizeDelta - offset;
                anchoredPosition = anchoredPosition + Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta = sizeDelta + offset;
                anchoredPosition = anchoredPosition + Vector2.Scale(offset, pivot);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are writable fields starting at 1920 by 1080; Unity's Screen.width and
        /// Screen.height are read-only and report the actual window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    // The player loop: each Step is one fixed-length frame.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Behaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            m?.Invoke(b, null);
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return methods[(type, name)] = found;
        }

        public static void Step()
        {
            Time.frameCount++;
            // Every Step adds exactly 0.02 s and runs FixedUpdate exactly once, whereas Unity's
            // time follows real frame length and may run FixedUpdate zero or several times per
            // frame.
            Time.time += Time.fixedDeltaTime;
            Time.unscaledTime += Time.fixedDeltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (string name in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (b.live && !b.destroyed) Call(b, name);
        }
    }

    public static class Time
    {
        public static int frameCount;
        public static float time, unscaledTime;
        /// <summary>
        /// A constant here, while Unity's fixedDeltaTime is a property that can be changed at run
        /// time.
        /// </summary>
        public const float fixedDeltaTime = 0.02f;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        /// <summary>
        /// Keys count as held only after SetKey marks them; Unity has no such method and reads the
        /// input device.
        /// </summary>
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.logMessageReceived?.Invoke(message?.ToString(), string.Empty, LogType.Log);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static LogCallback logMessageReceived;
    }

    /// <summary>
    /// The values simply count up from zero, unlike Unity's KeyCode, where Backspace is 8 and A is
    /// 97, so any number cast to or from a KeyCode differs from Unity's.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2
    }
}
