// Stand-in for Unity (UnityEngine): the engine's inner bookkeeping (live objects, message calls such as Awake and
// OnEnable, and Instantiate's copying). It holds only what this project uses; none of it is public.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The live GameObjects, in creation order.</summary>
    internal static class Scene
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static void Unregister(GameObject go) => s_objects.Remove(go);

        internal static GameObject[] Snapshot() => s_objects.ToArray();

        internal static List<T> Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.m_destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T asT) found.Add(asT);
                foreach (Component component in go.ComponentsInternal.ToArray())
                    if (!component.m_destroyed && component is T match) found.Add(match);
            }

            return found;
        }
    }

    /// <summary>Calls a component's messages (Awake, OnEnable, Update ...) by name, as Unity does.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type current = type;
                 current != null && current != typeof(MonoBehaviour) && current != typeof(ScriptableObject) &&
                 current != typeof(Object);
                 current = current.BaseType)
            {
                foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == name && method.GetParameters().Length == 0 && !method.IsGenericMethodDefinition)
                    {
                        found = method;
                        break;
                    }
                }

                if (found != null) break;
            }

            s_methods[(type, name)] = found;
            return found;
        }

        /// <summary>Calls the message if the component has it. An exception is logged, as Unity logs it.</summary>
        internal static void Call(Object target, string name)
        {
            MethodInfo method = FindMessage(target.GetType(), name);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        /// <summary>Awake once, then OnEnable if the component is enabled.</summary>
        internal static void Wake(Component component)
        {
            if (component.m_destroyed) return;
            if (!component.m_awoken)
            {
                component.m_awoken = true;
                Call(component, "Awake");
            }

            if (!component.m_destroyed && component is Behaviour behaviour && behaviour.enabled &&
                component.gameObject != null && component.gameObject.activeInHierarchy)
                Call(component, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            if (go.m_destroyed || !go.activeInHierarchy) return;
            foreach (Component component in go.ComponentsInternal.ToArray())
                if (!(component is Transform)) Wake(component);
            foreach (Transform child in go.transform.ChildrenInternal.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (Component component in go.ComponentsInternal.ToArray())
                if (component.m_awoken && component is Behaviour behaviour && behaviour.enabled && !component.m_destroyed)
                    Call(component, "OnDisable");

            foreach (Transform child in go.transform.ChildrenInternal.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }
    }

    /// <summary>
    /// Instantiate's copy: the GameObject with its children and components. Each component is created anew (its
    /// field initialisers run) and gets the original's fields, except [NonSerialized] ones and delegates, which keep
    /// the new instance's own values; references to objects inside the copied hierarchy point to their copies;
    /// lists, arrays and plain [Serializable] classes are copied; other collections (dictionaries, sets), which Unity
    /// does not serialize, keep the new instance's own; other references are shared. Awake (and OnEnable) then run on each copied component of an active copy.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position,
            Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject == null)
            {
                Object copy = original.ShallowCopyForClone();
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Lifecycle.Call(copy, "Awake");
                    Lifecycle.Call(copy, "OnEnable");
                }

                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            GameObject cloneRoot = CopyHierarchy(sourceObject, map);
            cloneRoot.name = sourceObject.name + "(Clone)";

            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component sourceComponent && !(pair.Key is Transform))
                    CopyFields(sourceComponent, (Component)pair.Value, map);

            Transform rootTransform = cloneRoot.transform;
            Transform source = sourceObject.transform;
            if (position.HasValue)
            {
                rootTransform.AttachClone(parent);
                rootTransform.position = position.Value;
                rootTransform.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null && worldPositionStays)
            {
                Vector3 worldPosition = source.position;
                Quaternion worldRotation = source.rotation;
                rootTransform.AttachClone(parent);
                rootTransform.position = worldPosition;
                rootTransform.rotation = worldRotation;
            }
            else
            {
                rootTransform.AttachClone(parent);
            }

            if (cloneRoot.activeInHierarchy) Lifecycle.Activate(cloneRoot);

            if (original is GameObject) return cloneRoot;
            return (Object)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<object, object> map)
        {
            Transform sourceTransform = source.transform;
            Transform transformCopy = sourceTransform is RectTransform rect ? rect.CopyRect() : new Transform();
            transformCopy.localPosition = sourceTransform.localPosition;
            transformCopy.localRotation = sourceTransform.localRotation;
            transformCopy.localScale = sourceTransform.localScale;
            var copy = new GameObject(source.name, transformCopy, source.activeSelf, source.layer, source.tag);
            map[source] = copy;
            map[sourceTransform] = transformCopy;

            foreach (Component component in source.ComponentsInternal)
            {
                if (component is Transform || component.m_destroyed) continue;
                var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Behaviour behaviour) ((Behaviour)componentCopy).EnabledRaw = behaviour.enabled;
                copy.AddClonedComponent(componentCopy);
                map[component] = componentCopy;
            }

            Scene.Register(copy);
            foreach (Transform child in sourceTransform.ChildrenInternal)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.AttachClone(transformCopy);
            }

            return copy;
        }

        private static bool IsEngineBookkeeping(FieldInfo field)
        {
            Type declaring = field.DeclaringType;
            return declaring == typeof(Object) || declaring == typeof(Component) || declaring == typeof(Behaviour) ||
                   declaring == typeof(MonoBehaviour);
        }

        private static void CopyFields(Component source, Component target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                           BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsEngineBookkeeping(field) || field.IsNotSerialized) continue;
                    object value = field.GetValue(source);
                    if (!TryCopyValue(value, field.FieldType, map, out object copied)) continue;
                    field.SetValue(target, copied);
                }
            }
        }

        /// <summary>Copies one value; false leaves the new instance's own value (its field initialiser) in place.</summary>
        private static bool TryCopyValue(object value, Type declaredType, Dictionary<object, object> map, out object copied)
        {
            copied = null;
            // A null stays null here, while Unity's serializer gives a null list, array or plain
            // [Serializable] class field a new empty instance in the copy.
            if (value == null)
            {
                copied = null;
                return true;
            }

            Type type = value.GetType();
            if (type.IsValueType || value is string || value is Type)
            {
                copied = value;
                return true;
            }

            if (value is Object obj)
            {
                copied = map.TryGetValue(obj, out object mapped) ? mapped : obj;
                return true;
            }

            if (value is Delegate) return false;
            // Copies are looked up by reference, so two fields that hold one plain [Serializable]
            // object, list or array end up sharing one copy; Unity's default serialization gives
            // each field a separate copy.
            if (map.TryGetValue(value, out object already))
            {
                copied = already;
                return true;
            }

            // Arrays and lists are copied at any depth here, including jagged arrays and lists of
            // lists, which Unity's serializer does not serialize.
            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                var arrayCopy = Array.CreateInstance(elementType, array.Length);
                map[value] = arrayCopy;
                for (int i = 0; i < array.Length; i++)
                {
                    object element = array.GetValue(i);
                    arrayCopy.SetValue(TryCopyValue(element, elementType, map, out object elementCopy) ? elementCopy : element, i);
                }

                copied = arrayCopy;
                return true;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var listCopy = (IList)Activator.CreateInstance(type);
                map[value] = listCopy;
                Type elementType = type.GetGenericArguments()[0];
                foreach (object element in (IList)value)
                    listCopy.Add(TryCopyValue(element, elementType, map, out object elementCopy) ? elementCopy : element);
                copied = listCopy;
                return true;
            }

            if (type.IsClass && type.IsSerializable && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public |
                                                                           BindingFlags.NonPublic, null, Type.EmptyTypes,
                                                                           null) != null &&
                !(value is IEnumerable))
            {
                object plainCopy = Activator.CreateInstance(type, true);
                map[value] = plainCopy;
                for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
                {
                    foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                                  BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsNotSerialized) continue;
                        object fieldValue = field.GetValue(value);
                        field.SetValue(plainCopy,
                            TryCopyValue(fieldValue, field.FieldType, map, out object fieldCopy) ? fieldCopy : fieldValue);
                    }
                }

                copied = plainCopy;
                return true;
            }

            // Dictionaries, sets and other collections keep the new instance's own; plain classes are shared.
            if (value is IEnumerable) return false;
            copied = value;
            return true;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
