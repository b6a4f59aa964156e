// Stand-in for the game (Valheim): holds only what this project uses.
// Another peer on the network. The process has no sockets: a peer added with ZNet.AddPeer gets the routed
// calls addressed to it in m_receivedRPCs, and sends its own with InvokeRoutedRPC, as its client would.
using System.Collections.Generic;

public class ZNetPeer
{
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    /// <summary>Routed calls addressed to this peer (or to everybody), oldest first.</summary>
    public readonly List<ZRoutedRpc.RoutedRPCData> m_receivedRPCs = new List<ZRoutedRpc.RoutedRPCData>();

    public ZNetPeer()
    {
    }

    public ZNetPeer(long uid, ZDOID characterID, string playerName = "")
    {
        m_uid = uid;
        m_characterID = characterID;
        m_playerName = playerName ?? "";
    }

    /// <summary>A peer is ready once it has its id (the handshake is done).</summary>
    public bool IsReady() => m_uid != 0L;

    /// <summary>Sends a routed call from this peer, as its client would.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZRoutedRpc.instance?.Route(new ZRoutedRpc.RoutedRPCData
        {
            m_senderPeerID = m_uid,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
            m_methodName = methodName,
            m_parameters = parameters ?? new object[0]
        });
    }
}
