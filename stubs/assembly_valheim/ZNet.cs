// Stand-in for the game (Valheim): holds only what this project uses.
// The network: this process is the server and its own client (a listen host). Awake starts the world's
// ZDOMan and ZRoutedRpc; Update advances network time. Other peers can be added with AddPeer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;

    public static ZNet instance => m_instance;

    /// <summary>Whether this process is the server; set it before the ZNet wakes.</summary>
    public static bool m_isServer = true;

    public int m_zdoSectorsWidth = 512;

    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOID m_characterID = ZDOID.None;
    private Vector3 m_referencePosition = Vector3.zero;
    private double m_netTime = 2040.0;

    private void Awake()
    {
        m_instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(m_zdoSectorsWidth);
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (m_instance != this) return;
        m_zdoMan?.ShutDown();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        m_instance = null;
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => false;

    public static long GetUID() => ZDOMan.GetSessionID();

    // ---- Peers ---------------------------------------------------------------------------------------------

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    /// <summary>Connects another peer (as its handshake would): it is listed and gets routed calls.</summary>
    public void AddPeer(ZNetPeer peer)
    {
        if (peer == null || m_peers.Contains(peer)) return;
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZRoutedRpc.instance?.RemovePeer(peer);
    }

    // ---- Local character and reference position ------------------------------------------------------------

    /// <summary>The local player's character; Player.SetLocalPlayer sets it, or the live local player gives it.</summary>
    public ZDOID LocalPlayerCharacterID =>
        m_characterID.IsNone() && Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : m_characterID;

    public void SetCharacterID(ZDOID id) => m_characterID = id;

    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    public Vector3 GetReferencePosition() =>
        Player.m_localPlayer ? Player.m_localPlayer.transform.position : m_referencePosition;

    // ---- Time ----------------------------------------------------------------------------------------------

    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0 * 10000.0));

    public double GetTimeSeconds() => m_netTime;
}
