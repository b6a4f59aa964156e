// Stand-in for Unity (UnityEngine): physics types. It holds only what this project uses. There is no physics
// world: bodies and colliders are data, queries find no hits (false, 0, empty), and IgnoreCollision is recorded.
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
            return false;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) =>
            RaycastAll(origin, direction, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            false;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            false;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => false;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];
    }
}
