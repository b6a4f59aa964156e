// Stand-in for the game (Valheim): holds only what this project uses.
// The world's network objects: creates, finds by id, sector or prefab, and destroys them. Every ZDO lives in
// this one process; there is no sending to other peers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID = NewSessionID();

    public static ZDOMan instance => s_instance;

    private readonly int m_width;
    private uint m_nextUid = 1u;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();

    public ZDOMan(int width)
    {
        m_width = width;
        s_instance = this;
    }

    private static long NewSessionID()
    {
        var random = new System.Random();
        long id;
        do id = ((long)random.Next() << 31) | (long)random.Next(); while (id == 0L);
        return id;
    }

    public static long GetSessionID() => s_sessionID;

    /// <summary>Ends this world: ZDOMan.instance becomes null.</summary>
    public void ShutDown()
    {
        if (s_instance == this) s_instance = null;
    }

    // ---- Create and find -----------------------------------------------------------------------------------

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do id = new ZDOID(s_sessionID, m_nextUid++); while (m_objectsByID.ContainsKey(id));
        return CreateNewZDO(id, position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetOwner(s_sessionID);
        if (prefabHashIn != 0) zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>
    /// Adds the ZDOs of one prefab to the list, a part of the world per call. Returns true once the whole world
    /// has been searched; index keeps the place between calls (start it at 0).
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        const int PerCall = 64;
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objectsByID.Values);
        all.Sort((a, b) => CompareIds(a.m_uid, b.m_uid));
        if (index < 0) index = 0;
        int end = Math.Min(all.Count, index + PerCall);
        for (int i = index; i < end; i++)
            if (all[i].GetPrefab() == hash) zdos.Add(all[i]);
        index = end;
        return index >= all.Count;
    }

    private static int CompareIds(ZDOID a, ZDOID b)
    {
        int byUser = a.UserID.CompareTo(b.UserID);
        return byUser != 0 ? byUser : a.ID.CompareTo(b.ID);
    }

    /// <summary>
    /// ZDOs in the sectors within area.m_area of sector go to sectorObjects; distant ones (ZDO.Distant) in the
    /// sectors beyond that, up to m_area + m_distantArea, go to distantSectorObjects.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects,
        List<ZDO> distantSectorObjects = null)
    {
        int near = Math.Max(0, area.m_area);
        int far = near + Math.Max(0, area.m_distantArea);
        for (int dy = -far; dy <= far; dy++)
            for (int dx = -far; dx <= far; dx++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out List<ZDO> list))
                    continue;
                bool isNear = Math.Abs(dx) <= near && Math.Abs(dy) <= near;
                foreach (ZDO zdo in list)
                {
                    if (isNear)
                    {
                        sectorObjects.Add(zdo);
                        if (area.m_includeNearInDistant && zdo.Distant) distantSectorObjects?.Add(zdo);
                    }
                    else if (zdo.Distant)
                    {
                        distantSectorObjects?.Add(zdo);
                    }
                }
            }
    }

    /// <summary>Would send the ZDO to every peer at once; peers here share this process, so they have it.</summary>
    public void ForceSendZDO(ZDOID id)
    {
    }

    // ---- Destroy -------------------------------------------------------------------------------------------

    /// <summary>Only the owner destroys a ZDO. Its loaded object, if any, is destroyed with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(uid);
        zdo.m_valid = false;
    }

    // ---- Sectors -------------------------------------------------------------------------------------------

    internal void OnSectorChanged(ZDO zdo, Vector2s oldSector)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        RemoveFromSector(zdo, oldSector);
        AddToSector(zdo, zdo.GetSector());
    }

    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            list = new List<ZDO>();
            m_objectsBySector[sector] = list;
        }

        if (!list.Contains(zdo)) list.Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) list.Remove(zdo);
    }
}
