// Stand-in for Unity (UnityEngine): physics types. It holds only what this project uses. There is no physics
// simulation: bodies are data and IgnoreCollision is recorded. Ray, line and capsule queries hit the enabled box
// colliders of active objects in the layer mask (axis-aligned boxes; rotation is not applied); other colliders
// are data only, and sphere queries find nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1
    }

    public struct RaycastHit
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private Collider m_Collider;

        internal RaycastHit(Vector3 point, Vector3 normal, Collider collider)
        {
            m_Point = point;
            m_Normal = normal;
            m_Collider = collider;
        }

        public Vector3 point => m_Point;

        public Vector3 normal => m_Normal;

        public Collider collider => m_Collider;
    }

    public struct LayerMask
    {
        // The project's layer names by number: Unity's built-in ones and the game's that the code names.
        private static readonly string[] s_layerNames = BuildNames();

        private static string[] BuildNames()
        {
            var names = new string[32];
            for (int i = 0; i < names.Length; i++) names[i] = string.Empty;
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[10] = "piece";
            names[11] = "terrain";
            names[15] = "static_solid";
            names[20] = "Default_small";
            names[25] = "viewblock";
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return System.Array.IndexOf(s_layerNames, layerName);
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_layerNames[layer] : string.Empty;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames ?? new string[0])
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }

            return mask;
        }
    }

    public class Collider : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }

        public bool isTrigger { get; set; }

        /// <summary>The world box that holds the collider; a point at the object for colliders without a shape.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        public Vector3 extents => size * 0.5f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z &&
            point.z <= max.z;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector3 size = Vector3.Scale(this.size, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                return new Bounds(transform.TransformPoint(center), size);
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;
    }

    /// <summary>A body's state as data; with no simulation, its position is the transform's.</summary>
    public class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 linearVelocity { get; set; } = Vector3.zero;

        public Vector3 angularVelocity { get; set; } = Vector3.zero;
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> s_ignoredPairs = new HashSet<(int, int)>();

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (!collider1 || !collider2) return;
            if (ignore) s_ignoredPairs.Add(Pair(collider1, collider2));
            else s_ignoredPairs.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 && collider2 && s_ignoredPairs.Contains(Pair(collider1, collider2));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float nearest = float.PositiveInfinity;
            foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                float distance = Vector3.Distance(origin, hit.point);
                if (distance < nearest)
                {
                    nearest = distance;
                    hitInfo = hit;
                }
            }

            return nearest < float.PositiveInfinity;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (BoxCollider box in SolidBoxes(layerMask, queryTriggerInteraction))
            {
                if (RayBox(origin, direction, box.bounds, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit(origin + direction * distance, normal, box));
            }

            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) =>
            RaycastAll(origin, direction, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(start, end - start, Vector3.Distance(start, end), layerMask, queryTriggerInteraction).Length > 0;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            false;

        /// <summary>Whether a box comes within the radius of the capsule's axis (sampled along the axis).</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // The axis is tested only at 17 evenly spaced points, with i running from 0 to 16, so
            // a box lying between two samples can be missed. For example, with start and end 16
            // apart the samples fall 1 apart, and a box 0.5 wide centred halfway between two
            // samples spans 0.25 to 0.75. Its nearest sample is then 0.25 away, which is not below
            // a radius of 0.1, so the box goes unseen. Unity tests the whole capsule.
            const int Samples = 16;
            foreach (BoxCollider box in SolidBoxes(layerMask, queryTriggerInteraction))
            {
                Bounds bounds = box.bounds;
                for (int i = 0; i <= Samples; i++)
                {
                    Vector3 point = start + (end - start) * (i / (float)Samples);
                    Vector3 closest = new Vector3(Mathf.Clamp(point.x, bounds.min.x, bounds.max.x),
                        Mathf.Clamp(point.y, bounds.min.y, bounds.max.y), Mathf.Clamp(point.z, bounds.min.z, bounds.max.z));
                    if (Vector3.Distance(point, closest) < radius) return true;
                }
            }

            return false;
        }

        private static IEnumerable<BoxCollider> SolidBoxes(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                // UseGlobal always lets trigger boxes through here. Unity does the same only while
                // Physics.queriesHitTriggers keeps its default of true.
                if (box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0 &&
                    !(box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    yield return box;
            }
        }

        /// <summary>Slab test: the distance along the (unit) ray to where it enters the box, and that face's normal.</summary>
        private static bool RayBox(Vector3 origin, Vector3 direction, Bounds bounds, out float distance, out Vector3 normal)
        {
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] lo = { bounds.min.x, bounds.min.y, bounds.min.z };
            float[] hi = { bounds.max.x, bounds.max.y, bounds.max.z };
            float enter = 0f;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            normal = Vector3.zero;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1E-08f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) return false;
                    continue;
                }

                float t1 = (lo[axis] - o[axis]) / d[axis];
                float t2 = (hi[axis] - o[axis]) / d[axis];
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }

                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                    enterSign = sign;
                }

                exit = Math.Min(exit, t2);
                if (enter > exit) return false;
            }

            if (enterAxis < 0) return false; // the ray starts inside the box
            distance = enter;
            normal = enterAxis == 0 ? new Vector3(enterSign, 0f, 0f)
                : enterAxis == 1 ? new Vector3(0f, enterSign, 0f)
                : new Vector3(0f, 0f, enterSign);
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];
    }
}
