// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// plus StandIn, the host's frame loop (Start/Update/LateUpdate run from StandIn.Frame).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public override string ToString() => name + " (" + GetType().Name + ")";
        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => id;

        /// <summary>
        /// The delay is ignored and the object is destroyed at once, with OnDisable and OnDestroy
        /// sent before this returns, unlike Unity, which defers destruction until after the current
        /// frame's Update loop or until the delay has passed.
        /// </summary>
        public static void Destroy(Object obj, float delay = 0f) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Dead(obj)) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform component and logs an error.
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Transform t) t.gameObject.DestroyAll();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
        /// <summary>Keeps the object's root through StandIn.UnloadScene.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            Transform t = (obj as GameObject)?.transform ?? (obj as Component)?.transform;
            if (t is not null) t.root.gameObject.keep = true;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// worldPositionStays is ignored, and the copy is always parented as if it were false, so
        /// its local values are kept; Unity keeps the world position when the argument is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null) throw new ArgumentException("Only GameObjects and components can be instantiated.");
            GameObject copy = GameObject.Clone(source, parent);
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf((Component)(object)original);
            return copy.components[index] as T;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject.pendingPosition = position;
            GameObject.pendingRotation = rotation;
            try { return Instantiate(original, parent, false); }
            finally { GameObject.pendingPosition = null; }
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
            => StandIn.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, keep;
        internal static bool suspendWake;
        internal static Vector3? pendingPosition;
        internal static Quaternion pendingRotation;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            StandIn.all.Add(this);
            foreach (Type type in components) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Wake(this);
            else if (was && !activeInHierarchy) Sleep(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            if (c is RectTransform rect) { ReplaceTransform(rect); return rect; }
            Attach(c);
            if (!suspendWake && activeInHierarchy) WakeOne(c);
            return c;
        }

        void ReplaceTransform(RectTransform rect)
        {
            Transform old = transform;
            rect.localPosition = old.localPosition;
            rect.localScale = old.localScale;
            rect.localRotation = old.localRotation;
            rect.parentT = old.parentT;
            if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = rect;
            rect.children.AddRange(old.children);
            foreach (Transform child in old.children) child.parentT = rect;
            components[components.IndexOf(old)] = rect;
            rect.gameObjectRef = this;
            old.destroyed = true;
            transform = rect;
        }

        void Attach(Component c) { c.gameObjectRef = this; components.Add(c); }

        internal static void WakeOne(Component c)
        {
            if (c is not Behaviour b || b.destroyed) return;
            if (b is MonoBehaviour m && !m.awoken) { m.awoken = true; m.Send("Awake"); }
            if (!b.destroyed && b.enabled && !b.enabledCalled && b.gameObject.activeInHierarchy) { b.enabledCalled = true; (b as MonoBehaviour)?.Send("OnEnable"); }
        }
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) WakeOne(c);
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }
        static void Sleep(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; (b as MonoBehaviour)?.Send("OnDisable"); }
            foreach (Transform child in go.transform.children.ToArray()) if (child.gameObject.active) Sleep(child.gameObject);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) { DestroyAll(); return; }
            if (c is Behaviour b)
            {
                if (b.enabledCalled) { b.enabledCalled = false; (b as MonoBehaviour)?.Send("OnDisable"); }
                if (b is MonoBehaviour m && m.awoken) m.Send("OnDestroy");
            }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyAll()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyAll();
            if (activeInHierarchy) Sleep(this);
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour m && m.awoken && !m.destroyed) m.Send("OnDestroy");
            foreach (Component c in components) c.destroyed = true;
            transform.parentT?.children.Remove(transform);
            transform.parentT = null;
            destroyed = true;
            StandIn.all.Remove(this);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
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
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T found) return found;
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t is not null; t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        public static GameObject Find(string name)
            => StandIn.all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            bool wasSuspended = suspendWake;
            suspendWake = true;
            GameObject copy;
            try
            {
                copy = CloneTree(source, map);
                copy.name = source.name + "(Clone)";
                copy.transform.SetParent(parent, false);
                if (pendingPosition.HasValue) { copy.transform.position = pendingPosition.Value; copy.transform.rotation = pendingRotation; }
                foreach (var pair in map)
                    if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            }
            finally { suspendWake = wasSuspended; }
            if (!suspendWake) Wake(copy);
            return copy;
        }
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { active = source.active };
            map[source] = copy;
            foreach (Component c in source.components)
            {
                Component made = copy.AddComponent(c.GetType());
                map[c] = made;
                if (c is Transform t) t.CopyTo((Transform)made);
                if (c is Behaviour b) ((Behaviour)made).enabledField = b.enabledField;
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field declared below Component is copied, private ones included,
            // whether or not Unity would serialize it. Any UnityEvent field gets a fresh empty
            // event, so the clone starts with no listeners, unlike Unity, which copies persistent
            // listeners.
            for (Type type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value is Events.UnityEventBase) value = Activator.CreateInstance(value.GetType());
                    field.SetValue(to, value);
                }
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef?.name; set { if (gameObjectRef is not null) gameObjectRef.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        internal bool enabledCalled;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (value && gameObject.activeInHierarchy && !GameObject.suspendWake) GameObject.WakeOne(this);
                else if (!value && enabledCalled) { enabledCalled = false; (this as MonoBehaviour)?.Send("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledField && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            MethodInfo method;
            lock (messages)
                if (!messages.TryGetValue((GetType(), message), out method))
                {
                    for (Type t = GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(GetType(), message)] = method;
                }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    /// <summary>The host's handle on the stand-in engine: frames, reset and the live objects.</summary>
    public static class StandIn
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        public static IEnumerable<GameObject> Objects => all.ToArray();

        /// <summary>Advances Time and runs Start (first), Update and LateUpdate on active enabled behaviours.</summary>
        public static void Frame(float seconds = 1f / 30f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.frameCount++;
            // Only Start, Update and LateUpdate are sent; a frame never sends FixedUpdate, which
            // Unity sends on its fixed timestep.
            MonoBehaviour[] live = all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour m in live)
                if (m.isActiveAndEnabled && !m.started) { m.started = true; m.Send("Start"); }
            foreach (MonoBehaviour m in live) if (m.isActiveAndEnabled && m.started) m.Send("Update");
            foreach (MonoBehaviour m in live) if (m.isActiveAndEnabled && m.started) m.Send("LateUpdate");
            Input.EndFrame();
        }

        /// <summary>Presses a button as a click would: only when it is active and interactable.</summary>
        public static bool Click(UI.Button button)
        {
            if (!button || !button.isActiveAndEnabled || !button.IsInteractable()) return false;
            button.onClick.Invoke();
            return true;
        }

        /// <summary>Like leaving the game scene: destroys every root object not marked DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject g in all.Where(g => g.transform.parentT is null && !g.keep).ToArray()) Object.DestroyImmediate(g);
        }

        /// <summary>Destroys every object.</summary>
        public static void Reset()
        {
            foreach (GameObject g in all.Where(g => g.transform.parentT is null).ToArray()) Object.DestroyImmediate(g);
            foreach (GameObject g in all.ToArray()) Object.DestroyImmediate(g);
        }
    }
}
