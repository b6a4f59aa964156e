// Stand-in for Unity (UnityEngine): Transform, the object hierarchy and placement. It holds only what this
// project uses. Local position, rotation and scale are stored; world values are computed through the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        internal List<Transform> ChildrenInternal => m_children;

        // ---- Hierarchy ---------------------------------------------------------------------------------------

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform current = this;
                while (current.m_parent != null) current = current.m_parent;
                return current;
            }
        }

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            for (Transform check = parent; check != null; check = check.m_parent)
                if (ReferenceEquals(check, this)) return;

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;

            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                m_localScale = new Vector3(
                    parentScale.x != 0f ? worldScale.x / parentScale.x : worldScale.x,
                    parentScale.y != 0f ? worldScale.y / parentScale.y : worldScale.y,
                    parentScale.z != 0f ? worldScale.z / parentScale.z : worldScale.z);
            }

            if (gameObject == null) return;
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive && !isActive) Lifecycle.Deactivate(gameObject);
            else if (!wasActive && isActive) Lifecycle.Activate(gameObject);
        }

        internal void DetachFromParent()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }

        internal void AttachClone(Transform parent)
        {
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.gameObject != null && child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null) return null;
                current = next;
            }

            return current;
        }

        // ---- Placement ---------------------------------------------------------------------------------------

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        /// <summary>
        /// localRotation and localScale are internal in this stub, but public in Unity, so outside
        /// code here can only change them through rotation, SetParent or CopyRect.
        /// </summary>
        internal Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value.normalized;
        }

        internal Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = (m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value).normalized;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 parentScale = m_parent != null ? m_parent.lossyScale : Vector3.one;
                return Vector3.Scale(parentScale, m_localScale);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 local = m_localRotation * Vector3.Scale(m_localScale, position) + m_localPosition;
            return m_parent != null ? m_parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
            Vector3 unrotated = Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition);
            return new Vector3(
                m_localScale.x != 0f ? unrotated.x / m_localScale.x : 0f,
                m_localScale.y != 0f ? unrotated.y / m_localScale.y : 0f,
                m_localScale.z != 0f ? unrotated.z / m_localScale.z : 0f);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
    }
}
