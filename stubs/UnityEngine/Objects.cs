// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and their lifecycle.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public class Object
    {
        private static int s_nextId;

        // Every live object in creation order (instance ids rise with it).
        internal static readonly List<Object> s_objects = new List<Object>();

        private int m_id;
        private string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            Register();
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        internal static bool Alive(Object o) => (object)o != null && !o.m_destroyed;

        // A destroyed object equals null, like in the engine.
        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            bool liveA = Alive(a), liveB = Alive(b);
            return liveA && liveB ? ReferenceEquals(a, b) : liveA == liveB;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override int GetHashCode() => m_id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Immediate in the stand-in: OnDisable/OnDestroy run now and the object counts as destroyed.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj))
            {
                obj.DestroyNow();
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (!Alive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)CloneGameObject(go, go.transform.position, go.transform.rotation);
                case Component c:
                    GameObject source = c.gameObject;
                    int index = source.m_components.IndexOf(c);
                    GameObject clone = CloneGameObject(source, source.transform.position, source.transform.rotation);
                    return (T)(Object)clone.m_components[index];
                default:
                    // Reference-type fields such as lists and arrays stay shared with the original
                    // here, while Unity gives the clone its own copy of serialized fields.
                    var copy = (T)original.CloneRaw();
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            if (!Alive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            return CloneGameObject(original, position, rotation);
        }

        // Live components (or game objects) on active game objects; creation order is instance-id order.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored, so results always come in creation order, whereas Unity with
            // FindObjectsSortMode.None promises no order.
            var found = new List<T>();
            foreach (Object o in s_objects)
            {
                if (!o.m_destroyed && o is T t && (!(o is Component c) || c.gameObject.ActiveInHierarchy)
                    && (!(o is GameObject g) || g.ActiveInHierarchy))
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        private void Register()
        {
            m_id = ++s_nextId;
            m_destroyed = false;
            s_objects.Add(this);
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        // Shallow copy registered as a new object.
        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.OnCloned();
            return copy;
        }

        internal virtual void OnCloned()
        {
        }

        // The clone is built inactive and woken once complete; the root comes out active.
        private static GameObject CloneGameObject(GameObject source, Vector3 position, Quaternion rotation)
        {
            GameObject root = CloneTree(source, null);
            root.name = source.name + "(Clone)";
            root.transform.position = position;
            root.transform.rotation = rotation;
            // Unity keeps the source's active state, so an inactive original gives an inactive
            // clone; here the root is always activated, which also runs Awake and OnEnable on its
            // behaviours.
            root.SetActive(true);
            return root;
        }

        private static GameObject CloneTree(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name) { hideFlags = source.hideFlags };
            go.m_activeSelf = parent != null && source.m_activeSelf;
            go.transform.SetParent(parent);
            go.transform.m_localPosition = source.transform.m_localPosition;
            go.transform.m_localRotation = source.transform.m_localRotation;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform))
                {
                    // Component fields are copied shallowly, so references to objects inside the
                    // source hierarchy still point at the originals, while Unity remaps them to
                    // the matching clones.
                    go.Attach((Component)c.CloneRaw());
                }
            }
            foreach (Transform child in source.transform.m_children.ToArray())
            {
                CloneTree(child.gameObject, go.transform);
            }
            return go;
        }

        internal static object Create(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Drops destroyed objects from the registries (once per frame).
        internal static void Compact()
        {
            s_objects.RemoveAll(o => o.m_destroyed);
            MonoBehaviour.s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        internal static void DestroyAll()
        {
            foreach (Object o in s_objects.ToArray())
            {
                if (o is GameObject g && Alive(g) && g.transform.m_parent == null)
                {
                    g.DestroyNow();
                }
            }
            foreach (Object o in s_objects)
            {
                o.m_destroyed = true;
            }
            s_objects.Clear();
            MonoBehaviour.s_behaviours.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Create(typeof(T));
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private bool m_dying;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public bool activeSelf => m_activeSelf;

        internal bool ActiveInHierarchy
            => m_activeSelf && (transform.m_parent is null || transform.m_parent.gameObject.ActiveInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed)
            {
                return;
            }
            bool was = ActiveInHierarchy;
            m_activeSelf = value;
            ActivationChanged(was);
        }

        // Awake (once) and OnEnable run on an active object; exceptions from Awake reach the caller.
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed)
            {
                throw new InvalidOperationException("AddComponent on a destroyed GameObject.");
            }
            if (componentType == typeof(Transform) || !typeof(Component).IsAssignableFrom(componentType))
            {
                throw new ArgumentException("Cannot add component of type " + componentType);
            }
            // RequireComponent and DisallowMultipleComponent attributes are not honoured here;
            // Unity adds the required components and refuses a disallowed duplicate.
            var c = (Component)Create(componentType);
            Attach(c);
            if (c is MonoBehaviour b && ActiveInHierarchy)
            {
                b.Wake();
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Also finds subclasses and interfaces.
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        // This object, then its parents.
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's GetComponentInParent skips
            // components on inactive objects unless includeInactive is true.
            for (Transform t = transform; t is object; t = t.m_parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c is object)
                {
                    return c;
                }
            }
            return default;
        }

        // This object, then its children depth first.
        public T GetComponentInChildren<T>()
        {
            T c = GetComponent<T>();
            if (c is object)
            {
                return c;
            }
            // Inactive children are searched too, whereas Unity's GetComponentInChildren skips
            // inactive objects unless includeInactive is true.
            foreach (Transform child in transform.m_children)
            {
                c = child.gameObject.GetComponentInChildren<T>();
                if (c is object)
                {
                    return c;
                }
            }
            return default;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.s_behaviours.Add(b);
            }
        }

        internal void ActivationChanged(bool wasActive)
        {
            bool now = ActiveInHierarchy;
            if (wasActive == now)
            {
                return;
            }
            if (now)
            {
                Activate();
            }
            else
            {
                Deactivate();
            }
        }

        private void Activate()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!ActiveInHierarchy)
                {
                    return;
                }
                if (c is MonoBehaviour b && !b.m_destroyed)
                {
                    b.Wake();
                }
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                {
                    child.gameObject.Activate();
                }
            }
        }

        private void Deactivate()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour b)
                {
                    b.Disable();
                }
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                {
                    child.gameObject.Deactivate();
                }
            }
        }

        internal override void DestroyNow()
        {
            if (m_dying)
            {
                return;
            }
            m_dying = true;
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in m_components.ToArray())
            {
                c.DestroyNow();
            }
            transform.m_parent?.m_children.Remove(transform);
            transform.m_destroyed = true;
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject is null ? base.name : m_gameObject.name;
            set
            {
                if (m_gameObject is null)
                {
                    base.name = value;
                }
                else
                {
                    m_gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();

        internal override void DestroyNow()
        {
            BeforeDestroy();
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
        }

        internal virtual void BeforeDestroy()
        {
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled != value)
                {
                    m_enabled = value;
                    EnabledChanged();
                }
            }
        }

        internal virtual void EnabledChanged()
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Every behaviour in creation order; the engine loop walks it.
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_awoken;
        internal bool m_started;
        private bool m_enabledState;

        // Awake, Start, Update and the others are found by name on the instance, public or not,
        // anywhere in the type hierarchy.
        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                return method;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            }
            s_messages[(type, message)] = method;
            return method;
        }

        internal bool IsRunning => !m_destroyed && m_awoken && enabled && gameObject.ActiveInHierarchy;

        internal void Send(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        // Like the engine: an exception in a message is logged and the loop goes on.
        internal bool SendLogged(string message)
        {
            try
            {
                Send(message);
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("exception in " + GetType().Name + "." + message + ": " + e);
                return false;
            }
        }

        internal void Wake()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                // Awake and OnEnable go through Send, not SendLogged, so their exceptions
                // propagate out of AddComponent, SetActive or enabled; Unity logs them and carries
                // on.
                Send("Awake");
            }
            if (enabled && !m_enabledState && !m_destroyed && gameObject.ActiveInHierarchy)
            {
                m_enabledState = true;
                Send("OnEnable");
            }
        }

        internal void Disable()
        {
            if (m_enabledState)
            {
                m_enabledState = false;
                SendLogged("OnDisable");
            }
        }

        internal override void EnabledChanged()
        {
            if (!m_awoken || !gameObject.ActiveInHierarchy)
            {
                return;
            }
            if (enabled)
            {
                Wake();
            }
            else
            {
                Disable();
            }
        }

        internal override void BeforeDestroy()
        {
            Disable();
            if (m_awoken)
            {
                SendLogged("OnDestroy");
            }
        }

        internal override void OnCloned()
        {
            m_awoken = false;
            m_started = false;
            m_enabledState = false;
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        public Vector3 position
        {
            // No scale exists in this stub, so world position is the parent's position plus the
            // rotated local offset; Unity also applies the parent's scale.
            get => m_parent is null ? m_localPosition : m_parent.position + m_parent.rotation * m_localPosition;
            set => m_localPosition = m_parent is null ? value : m_parent.rotation.Inverse() * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : Quaternion.Mul(m_parent.rotation, m_localRotation);
            set => m_localRotation = m_parent is null ? value : Quaternion.Mul(m_parent.rotation.Inverse(), value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        // Keeps the world position and rotation; a parent inside this subtree is refused.
        public void SetParent(Transform parent)
        {
            if (!Alive(parent))
            {
                parent = null;
            }
            if (ReferenceEquals(parent, m_parent))
            {
                return;
            }
            for (Transform t = parent; t is object; t = t.m_parent)
            {
                if (ReferenceEquals(t, this))
                {
                    return;
                }
            }
            bool wasActive = gameObject.ActiveInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            position = pos;
            rotation = rot;
            gameObject.ActivationChanged(wasActive);
        }

        // The engine refuses to remove a Transform on its own; it goes with its GameObject.
        internal override void DestroyNow()
        {
            if (gameObject.m_destroyed)
            {
                m_destroyed = true;
            }
        }
    }
}
