// Stand-in for the game (Valheim): holds only what this project uses.
// Ties a GameObject to its ZDO. Awake takes the ZDO that ZNetScene is creating the object for, or creates a
// new one at the object's place, and registers the pair with ZNetScene. Per-object RPCs go to the ZDO's
// owner. Each frame the owner writes the object's place into the ZDO and everyone else reads it back, as the
// game's transform sync does.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, waking views take no ZDO (the game sets it while it builds ghosts).</summary>
    public static bool m_forceDisableInit;

    /// <summary>The ZDO that the next waking view takes instead of creating one (ZNetScene.CreateObject).</summary>
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;

    private ZDO m_zdo;
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }

        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsValid()) return;
        if (m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // ---- Per-object RPCs -----------------------------------------------------------------------------------

    public void Register<T>(string name, Action<long, T> f) => Add(name, new RoutedMethod<T>(f));

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new RoutedMethod<T, U>(f));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, RoutedMethodBase method)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash))
            throw new InvalidOperationException("RPC " + name + " is already registered on " + gameObject.name + ".");
        m_functions.Add(hash, method);
    }

    /// <summary>Calls the RPC on the peer that owns this object's ZDO (everybody, while it has no owner).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            Debug.LogWarning("Invoking RPC " + method + " on " + name + ", which has no valid ZDO.");
            return;
        }

        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            Debug.LogWarning("Invoking RPC " + method + " on " + name + ", which has no valid ZDO.");
            return;
        }

        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
            method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}
