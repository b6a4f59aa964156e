// Stand-in for Unity (UnityEngine): Object, ScriptableObject, Component, Behaviour, MonoBehaviour, GameObject and
// the object searches. It holds only what this project (src/ and the other stand-ins) uses. Objects live in one
// process-wide scene. Destroy takes effect at once (Unity waits for the frame's end) and makes the object compare
// equal to null, as Unity's destroyed objects do. Awake and OnEnable run when a component is added to (or
// instantiated in) an active GameObject, or later, when its GameObject becomes active, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public class Object
    {
        private static int s_nextInstanceId;

        private int m_instanceId = System.Threading.Interlocked.Increment(ref s_nextInstanceId);
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_name;

        internal virtual void SetNameInternal(string value) => m_name = value ?? string.Empty;

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        public override bool Equals(object other)
        {
            if (other is Object obj) return this == obj;
            return other == null && m_destroyed;
        }

        public override int GetHashCode() => m_instanceId;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- Destruction -------------------------------------------------------------------------------------

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// Destroying an Object that is not a Component or GameObject, such as a ScriptableObject,
        /// only marks it destroyed here, so neither OnDisable nor OnDestroy runs on it; Unity calls
        /// both when it destroys a ScriptableObject.
        /// </summary>
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        // ---- Instantiate --------------------------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);

        internal Object ShallowCopyForClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_instanceId = System.Threading.Interlocked.Increment(ref s_nextInstanceId);
            copy.m_destroyed = false;
            return copy;
        }

        // ---- Searches over live objects ----------------------------------------------------------------------

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object
        {
            List<T> found = Scene.Find<T>(findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID)
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
    }

    /// <summary>Created with CreateInstance (or copied with Instantiate), which calls Awake and then OnEnable.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        private static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            Lifecycle.Call(instance, "Awake");
            Lifecycle.Call(instance, "OnEnable");
            return instance;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        internal override string GetNameInternal() => m_gameObject != null ? m_gameObject.name : base.GetNameInternal();

        internal override void SetNameInternal(string value)
        {
            if (m_gameObject != null) m_gameObject.name = value;
            else base.SetNameInternal(value);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform && m_gameObject != null && !m_gameObject.m_destroyed)
            {
                Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                return;
            }

            GameObject owner = m_gameObject;
            bool wasLive = owner != null && !owner.m_destroyed && owner.activeInHierarchy;
            if (wasLive && this is Behaviour behaviour && behaviour.enabled) Lifecycle.Call(this, "OnDisable");
            if (m_awoken) Lifecycle.Call(this, "OnDestroy");
            owner?.RemoveComponentInternal(this);
            base.DestroyNow();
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
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject == null || !m_awoken || !m_gameObject.activeInHierarchy) return;
                Lifecycle.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool EnabledRaw
        {
            get => m_enabled;
            set => m_enabled = value;
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private string m_tag = "Untagged";

        /// <summary>
        /// Any int is kept as the layer here, even a negative one or one above 31; Unity rejects a
        /// layer outside the range 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool wantsRect = Array.Exists(components ?? Type.EmptyTypes, t => t == typeof(RectTransform));
            m_transform = wantsRect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_transform.m_awoken = true;
            m_components.Add(m_transform);
            Scene.Register(this);
            foreach (Type type in components ?? Type.EmptyTypes)
            {
                if (type == typeof(RectTransform) || type == typeof(Transform)) continue;
                AddComponent(type);
            }
        }

        // Used by the cloner: a bare object with the given transform and no registration yet.
        internal GameObject(string name, Transform transform, bool activeSelf, int layer, string tag)
        {
            this.name = name;
            m_transform = transform;
            m_transform.m_gameObject = this;
            m_transform.m_awoken = true;
            m_components.Add(m_transform);
            m_activeSelf = activeSelf;
            this.layer = layer;
            m_tag = tag;
        }

        public Transform transform => m_transform;

        public string tag
        {
            get => m_tag;
            // Any string is accepted as a tag here, and null becomes "Untagged"; Unity throws when
            // the tag is not defined in the project's tag list.
            set => m_tag = value ?? "Untagged";
        }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                Transform parent = m_transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        internal List<Component> ComponentsInternal => m_components;

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive == isActive) return;
            if (isActive) Lifecycle.Activate(this);
            else Lifecycle.Deactivate(this);
        }

        // ---- Components --------------------------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException($"{componentType} is not a component type that can be added.");
            if (typeof(Transform).IsAssignableFrom(componentType))
                throw new ArgumentException("A GameObject's Transform is made with it (new GameObject(name, typeof(RectTransform))).");

            // RequireComponent attributes are not read here, and DisallowMultipleComponent is not
            // checked, so no other components are added and a second copy of the same type is
            // allowed; Unity adds the required components first and refuses the second copy.
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy) Lifecycle.Wake(component);
            return component;
        }

        internal void AddClonedComponent(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        internal void RemoveComponentInternal(Component component) => m_components.Remove(component);

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
                if (!component.m_destroyed && component is T match) return match;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object obj && !obj);
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in m_components)
                if (!component.m_destroyed && component is T match) found.Add(match);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_transform.ChildrenInternal)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in m_transform.ChildrenInternal)
                child.gameObject.CollectInChildren(found, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = m_transform; current != null; current = current.parent)
            {
                GameObject go = current.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }

            return default;
        }

        // ---- Destruction -------------------------------------------------------------------------------------

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.ChildrenInternal.ToArray())
                child.gameObject.DestroyNow();

            bool wasActive = activeInHierarchy;
            foreach (Component component in m_components.ToArray())
            {
                if (component is Transform) continue;
                if (wasActive && component is Behaviour behaviour && behaviour.enabled && component.m_awoken)
                    Lifecycle.Call(component, "OnDisable");
            }

            foreach (Component component in m_components.ToArray())
            {
                if (component is Transform) continue;
                if (component.m_awoken) Lifecycle.Call(component, "OnDestroy");
                component.m_destroyed = true;
            }

            m_transform.DetachFromParent();
            m_transform.m_destroyed = true;
            m_destroyed = true;
            Scene.Unregister(this);
        }
    }
}
