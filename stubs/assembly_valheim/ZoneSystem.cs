// Stand-in for the game (Valheim): holds only what this project uses.
// The world's zones (64 m squares), its locations and its global keys.
// - Zones: Update loads the zones around the reference position (ZNet.GetReferencePosition), PokeLocalZone
//   loads one; a loaded zone has a terrain object (Heightmap). Heights and biomes come from WorldGenerator.
// - Locations: the host lists the kinds in m_locations and places instances with RegisterLocation, then sets
//   LocationsGenerated. SpawnLocation instantiates a kind's m_prefab.
// - Global keys, as in the game: SetGlobalKey/RemoveGlobalKey ask the server (a routed call), the server
//   changes its keys (GlobalKeyAdd/GlobalKeyRemove) and sends the whole list to everybody (RPC_GlobalKeys).
//   A key "name value" replaces the value of an earlier "name ..." key. Keys are lower case.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public GameObject m_prefab;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private static ZoneSystem m_instance;

    public static ZoneSystem instance => m_instance;

    public const int c_ZoneSize = 64;

    public float m_waterLevel = 30f;
    public int m_activeArea = 1;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly Dictionary<Vector2s, LocationInstance> m_locationInstances =
        new Dictionary<Vector2s, LocationInstance>();
    private readonly List<string> m_globalKeys = new List<string>();
    private readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    private ZRoutedRpc m_registeredRpc;

    public bool LocationsGenerated { get; set; }

    private void Awake()
    {
        m_instance = this;
    }

    private void Start()
    {
        RegisterRpcs();
    }

    private void Update()
    {
        RegisterRpcs();
        if (!ZNet.instance) return;
        Vector2s centre = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = -m_activeArea; y <= m_activeArea; y++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                PokeLocalZone(new Vector2s(centre.x + x, centre.y + y));
    }

    private void OnDestroy()
    {
        foreach (GameObject zone in m_zones.Values)
            if (zone) Destroy(zone);
        m_zones.Clear();
        if (m_instance == this) m_instance = null;
    }

    // ---- Zones ---------------------------------------------------------------------------------------------

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
            Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.TryGetValue(zoneID, out GameObject zone) && zone;

    /// <summary>Loads the zone if it is not loaded yet.</summary>
    public void PokeLocalZone(Vector2s zoneID)
    {
        if (IsZoneLoaded(zoneID)) return;
        Vector3 centre = GetZonePos(zoneID);
        if (WorldGenerator.instance != null) centre.y = WorldGenerator.instance.GetHeight(centre);
        var zone = new GameObject("Zone " + zoneID);
        zone.transform.position = centre;
        Heightmap heightmap = zone.AddComponent<Heightmap>();
        heightmap.m_width = 32;
        heightmap.m_scale = c_ZoneSize / 32f;
        m_zones[zoneID] = zone;
    }

    /// <summary>The ground height under a point: the generated height (there are no terrain edits here).</summary>
    public float GetGroundHeight(Vector3 p) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p) : p.y;

    // ---- Locations -----------------------------------------------------------------------------------------

    public ZoneLocation GetLocation(string name)
    {
        foreach (ZoneLocation location in m_locations)
            if (location.m_prefabName == name) return location;
        return null;
    }

    /// <summary>Places an instance of a location kind in the zone of pos (one per zone).</summary>
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        Vector2s zone = GetZone(pos);
        m_locationInstances[zone] = new LocationInstance
        {
            m_location = location,
            m_position = pos,
            m_placed = generated
        };
    }

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        bool found = false;
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (location.m_location == null || location.m_location.m_prefabName != name) continue;
            float distance = Vector3.Distance(location.m_position, point);
            if (distance >= best) continue;
            best = distance;
            closest = location;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Instantiates the location's prefab at pos. The spawned objects are added to spawnedGhostObjects when the
    /// mode is Ghost; in Full mode the instance in that zone is marked placed.
    /// </summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
        List<GameObject> spawnedGhostObjects, bool createdByPlayer)
    {
        if (location == null) throw new ArgumentNullException(nameof(location));
        GameObject spawned = null;
        if (location.m_prefab)
        {
            ZNetView.m_forceDisableInit = mode == SpawnMode.Ghost;
            try
            {
                spawned = Instantiate(location.m_prefab, pos, rot);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }

            if (mode == SpawnMode.Ghost) spawnedGhostObjects?.Add(spawned);
        }

        if (mode == SpawnMode.Full)
        {
            Vector2s zone = GetZone(pos);
            if (!m_locationInstances.TryGetValue(zone, out LocationInstance instance) ||
                instance.m_location != location)
                instance = new LocationInstance { m_location = location, m_position = pos };
            instance.m_placed = true;
            m_locationInstances[zone] = instance;
        }

        return spawned;
    }

    // ---- Global keys ---------------------------------------------------------------------------------------

    private void RegisterRpcs()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == m_registeredRpc) return;
        m_registeredRpc = rpc;
        rpc.Unregister("SetGlobalKey");
        rpc.Unregister("RemoveGlobalKey");
        rpc.Unregister("GlobalKeys");
        rpc.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        rpc.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
        rpc.Register<List<string>>("GlobalKeys", RPC_GlobalKeys);
    }

    public void SetGlobalKey(string name)
    {
        RegisterRpcs();
        if (ZRoutedRpc.instance == null)
        {
            RPC_SetGlobalKey(0L, name);
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
    }

    public void RemoveGlobalKey(string name)
    {
        RegisterRpcs();
        if (ZRoutedRpc.instance == null)
        {
            RPC_RemoveGlobalKey(0L, name);
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", name);
    }

    /// <summary>Whether a key of this name is set (for "name value" keys, the name alone is asked).</summary>
    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(GetKeyValue(name, out _));

    /// <summary>The value of a "name value" key; false when no key of that name is set.</summary>
    public bool GetGlobalKey(string name, out string value) =>
        m_globalKeysValues.TryGetValue(GetKeyValue(name, out _), out value);

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    private static string GetKeyValue(string key, out string value)
    {
        key = (key ?? "").Trim().ToLowerInvariant();
        int space = key.IndexOf(' ');
        if (space < 0)
        {
            value = "";
            return key;
        }

        value = key.Substring(space + 1).Trim();
        return key.Substring(0, space);
    }

    private void RPC_SetGlobalKey(long sender, string name)
    {
        if (m_globalKeys.Contains((name ?? "").Trim().ToLowerInvariant())) return;
        GlobalKeyAdd(name);
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    private void RPC_RemoveGlobalKey(long sender, string name)
    {
        GlobalKeyRemove(name);
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    private void SendGlobalKeys(long peer)
    {
        var keys = new List<string>(m_globalKeys);
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", keys);
        else RPC_GlobalKeys(0L, keys);
    }

    /// <summary>The keys sent by the server replace this peer's keys.</summary>
    public void RPC_GlobalKeys(long sender, List<string> keys)
    {
        m_globalKeys.Clear();
        m_globalKeysValues.Clear();
        foreach (string key in keys) GlobalKeyAdd(key, false);
        if (Game.instance) Game.instance.UpdateNoMap();
    }

    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        string keyWithValue = (keyStr ?? "").Trim().ToLowerInvariant();
        string key = GetKeyValue(keyWithValue, out string value);
        if (key.Length == 0) return;
        ClearGlobalKey(key);
        m_globalKeys.Add(keyWithValue);
        m_globalKeysValues[key] = value;
        if (Game.instance) Game.instance.UpdateNoMap();
    }

    public void GlobalKeyRemove(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        string key = GetKeyValue(keyStr, out _);
        ClearGlobalKey(key);
        if (Game.instance) Game.instance.UpdateNoMap();
    }

    private void ClearGlobalKey(string key)
    {
        m_globalKeys.RemoveAll(existing => GetKeyValue(existing, out _) == key);
        m_globalKeysValues.Remove(key);
    }
}
