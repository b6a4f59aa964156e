// Stand-in for the game (Valheim): holds only what this project uses.
// A network object's record: owner, prefab, position, rotation and values kept by key. String keys are
// hashed with GetStableHashCode, so a value set by name is found by its hash and the other way round.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid = ZDOID.None;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;
    internal bool m_valid = true;

    /// <summary>
    /// Values live only in these dictionaries. Unlike the game's ZDO, a change bumps no data
    /// revision, so nothing marks the record to be sent to peers.
    /// </summary>
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool Persistent { get; set; }

    /// <summary>Seen from afar: FindSectorObjects lists it among the distant objects.</summary>
    public bool Distant { get; set; }

    public bool IsValid() => m_valid;

    // ---- Owner ---------------------------------------------------------------------------------------------

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    // ---- Prefab, position, rotation ------------------------------------------------------------------------

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector)
        {
            Vector2s old = m_sector;
            m_sector = sector;
            ZDOMan.instance?.OnSectorChanged(this, old);
        }
    }

    public Vector2s GetSector() => m_sector;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    // ---- Float ---------------------------------------------------------------------------------------------

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) =>
        m_floats.TryGetValue(hash, out float value) ? value : defaultValue;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, float value) => m_floats[hash] = value;

    // ---- Int and bool (a bool is kept as an int, 1 or 0) ---------------------------------------------------

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) =>
        m_ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, int value) => m_ints[hash] = value;

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);

    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    // ---- Long ----------------------------------------------------------------------------------------------

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) =>
        m_longs.TryGetValue(hash, out long value) ? value : defaultValue;

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, long value) => m_longs[hash] = value;

    // ---- String --------------------------------------------------------------------------------------------

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue = "") =>
        m_strings.TryGetValue(hash, out string value) ? value : defaultValue;

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, string value) => m_strings[hash] = value;

    // ---- Vector3 -------------------------------------------------------------------------------------------

    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) =>
        m_vec3.TryGetValue(hash, out Vector3 value) ? value : defaultValue;

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;

    public override string ToString() => "ZDO " + m_uid;
}
