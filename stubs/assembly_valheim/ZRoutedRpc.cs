// Stand-in for the game (Valheim): holds only what this project uses.
// Routed RPCs by name. A call goes to one peer id or to everybody (0). This process is the local peer
// (m_id); its handlers run at once, inside the call, as the game runs calls to itself. Calls for another
// peer are put in that peer's inbox (ZNetPeer.m_receivedRPCs), and a peer can send with ZNetPeer.InvokeRoutedRPC,
// so a test can play a second client.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public string m_methodName;
        public object[] m_parameters = Array.Empty<object>();

        public override string ToString() =>
            $"{m_methodName ?? m_methodHash.ToString()} from {m_senderPeerID} to {m_targetPeerID}" +
            (m_targetZDO.IsNone() ? "" : " (object " + m_targetZDO + ")");
    }

    public static long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private readonly long m_id;
    private int m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZDOMan.GetSessionID();
        instance = this;
    }

    private long GetServerPeerID()
    {
        if (m_server) return m_id;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server) return peer.m_uid;
        return 0L;
    }

    // ---- Peers ---------------------------------------------------------------------------------------------

    public void AddPeer(ZNetPeer peer)
    {
        if (peer == null || m_peers.Contains(peer)) return;
        m_peers.Add(peer);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    // ---- Register ------------------------------------------------------------------------------------------

    public void Register<T>(string name, Action<long, T> f) => Add(name, new RoutedMethod<T>(f));

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new RoutedMethod<T, U>(f));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, new RoutedMethod<T, U, V>(f));

    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) =>
        Add(name, new RoutedMethod<T, U, V, B>(f));

    public void Register<T, U, V, B, K, M>(string name, RoutedMethod<T, U, V, B, K, M>.Method f) =>
        Add(name, new RoutedMethod<T, U, V, B, K, M>(f));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, RoutedMethodBase method)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash))
            throw new InvalidOperationException("Routed RPC " + name + " is already registered.");
        m_functions.Add(hash, method);
    }

    // ---- Invoke --------------------------------------------------------------------------------------------

    /// <summary>Without a target the call goes to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Route(new RoutedRPCData
        {
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
            m_methodName = methodName,
            m_parameters = parameters ?? Array.Empty<object>()
        });
    }

    /// <summary>
    /// Delivers a call, from whichever peer sent it: to this process if it is the target (or the call is for
    /// everybody), and to the inbox of every other target peer except the sender.
    /// </summary>
    public void Route(RoutedRPCData data)
    {
        if (data.m_msgID == 0L) data.m_msgID = ((long)m_id << 20) + m_rpcMsgID++;
        bool everybody = data.m_targetPeerID == Everybody;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_uid == data.m_senderPeerID) continue;
            if (everybody || peer.m_uid == data.m_targetPeerID) peer.m_receivedRPCs.Add(data);
        }

        if (everybody || data.m_targetPeerID == m_id) HandleRoutedRPC(data);
    }

    /// <summary>Runs a call addressed to this process: a routed handler, or an object's handler.</summary>
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
                method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }

        if (!ZNetScene.instance) return;
        GameObject go = ZNetScene.instance.FindInstance(data.m_targetZDO);
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view) view.HandleRoutedRPC(data);
    }
}
