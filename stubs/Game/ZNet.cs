// Stand-in for the game's ZNet, ZNetPeer and World: single player by default (server and admin); the host can turn the local side into a client and add peers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public bool m_server;
    public bool m_admin;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World { get; private set; }
    private long m_uid = 1001L;
    private bool m_isServer = true, m_admin = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        World = new World { m_name = "StandIn" };
        new ZDOMan();
        new ZRoutedRpc();
    }

    public long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public bool IsAdmin(long uid) => uid == m_uid ? m_admin : GetPeer(uid)?.m_admin == true;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_admin;

    // The world is written out; the host's save verb calls this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        System.Console.WriteLine("[world] saved " + World.m_name);
    }

    // Host: the local side joins a server (added as a peer if there is none) as an admin or not.
    public void MakeClient(bool admin)
    {
        m_isServer = false;
        m_admin = admin;
        if (GetServerPeer() == null) AddPeer(1L, "Server", true, true);
    }

    // Host: another player connects.
    public ZNetPeer AddPeer(long uid, string name, bool admin = false, bool server = false)
    {
        ZNetPeer p = new ZNetPeer { m_uid = uid, m_playerName = name, m_admin = admin, m_server = server };
        m_peers.Add(p);
        return p;
    }
}
