// Stand-in for the game (Valheim): holds only what this project uses.
// The network prefabs (by name and by name hash) and the live objects of the world's ZDOs. Prefabs may be added
// to m_prefabs at any time; lookups see them.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        s_instance = this;
        m_namedPrefabs.Clear();
        IndexPrefabs();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void IndexPrefabs()
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    // ---- Prefabs -------------------------------------------------------------------------------------------

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab) return prefab;
        // On a miss the prefab lists are scanned again. The game's scene indexes its prefabs once
        // at startup and gives null for a hash it has not indexed.
        IndexPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out prefab) && prefab ? prefab : null;
    }

    // ---- Instances -----------------------------------------------------------------------------------------

    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        if (zdo != null && nview) m_instances[zdo] = nview;
    }

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView current) && (current == nview || !current))
            m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        if (zdo == null) return null;
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out ZNetView view)) return null;
        if (view) return view;
        m_instances.Remove(zdo);
        return null;
    }

    /// <summary>Loads a ZDO: instantiates its prefab at its place, bound to that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return null;
        ZNetView existing = FindInstance(zdo);
        if (existing) return existing.gameObject;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>Destroys a network object; its ZDO goes with it when this process owns it.</summary>
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }

        Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (!view) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }
}
