// Stand-in for the game's ZNet (its servers and platform sessions are not available here): peers over TCP on 127.0.0.1 only.
// Host side: ZNet.Host(port) listens, ZNet.Join(port) connects (and adopts the host's world uid), ZNet.Disconnect() closes;
// SetUID/SetWorldUID override the ids; every player's position is public. Two copies: the host and one joiner.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connected }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;

    private static long s_uid = NewUID();
    private static long s_worldUID = 1;
    private static TcpListener s_listener;
    private static readonly List<ZNetPeer> s_peers = new List<ZNetPeer>();
    private static readonly Dictionary<long, PlayerInfo> s_players = new Dictionary<long, PlayerInfo>();
    private static readonly ConcurrentQueue<(LoopbackSocket, NetFrame)> s_inbox = new ConcurrentQueue<(LoopbackSocket, NetFrame)>();
    private readonly List<PlayerInfo> m_playerList = new List<PlayerInfo>();
    private float m_nextState;
    private bool m_announced;

    private static long NewUID()
    {
        var random = new System.Random(Guid.NewGuid().GetHashCode());
        return ((long)random.Next(1, int.MaxValue) << 31) | (long)random.Next();
    }

    public static long GetUID() => s_uid;
    public static void SetUID(long uid) => s_uid = uid;
    public long GetWorldUID() => s_worldUID;
    public static void SetWorldUID(long uid) => s_worldUID = uid;
    /// <summary>
    /// This stub reports Connected whenever a ZNet object exists, even with no host and no peer,
    /// while the game's status follows its real connection to a server.
    /// </summary>
    public static ConnectionStatus GetConnectionStatus() => instance != null ? ConnectionStatus.Connected : ConnectionStatus.None;
    public List<ZNetPeer> GetPeers() => s_peers;

    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    private void Awake() { instance = this; ZRoutedRpc.instance = new ZRoutedRpc(); }

    private void OnDestroy()
    {
        if (m_announced) Send(new NetFrame { Kind = 'L', Sender = s_uid });
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; }
    }

    // Every connected player, the local one first.
    public List<PlayerInfo> GetPlayerList()
    {
        m_playerList.Clear();
        Player local = Player.m_localPlayer;
        if (local != null)
            m_playerList.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = new ZDOID(s_uid, 1), m_publicPosition = true, m_position = local.transform.position });
        m_playerList.AddRange(s_players.Values);
        return m_playerList;
    }

    public void GetOtherPublicPlayers(List<PlayerInfo> playerList) => playerList.AddRange(s_players.Values);

    private void Update()
    {
        while (s_inbox.TryDequeue(out var item)) Route(item.Item1, item.Item2);
        Player local = Player.m_localPlayer;
        if (local != null)
        {
            if (Time.unscaledTime < m_nextState) return;
            m_nextState = Time.unscaledTime + 0.25f;
            Vector3 p = local.transform.position;
            string state = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", p.x, p.y, p.z);
            Send(new NetFrame { Kind = 'S', Sender = s_uid, Method = local.GetPlayerName(), Payload = state });
            m_announced = true;
        }
        else if (m_announced) { m_announced = false; Send(new NetFrame { Kind = 'L', Sender = s_uid }); }
    }

    public static void Host(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        s_listener = listener;
        Background(() =>
        {
            try { while (true) Accept(new LoopbackSocket(listener.AcceptTcpClient())); }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { }
        });
    }

    // The joiner's hello is answered with the host's id and world uid; then the socket is read like any other.
    private static void Accept(LoopbackSocket socket) => Background(() =>
    {
        NetFrame hello = socket.Read();
        if (hello == null || hello.Kind != 'H') { socket.Close(); return; }
        socket.Send(new NetFrame { Kind = 'H', Sender = s_uid, Payload = s_worldUID.ToString(CultureInfo.InvariantCulture) });
        s_inbox.Enqueue((socket, hello));
        ReadLoop(socket);
    });

    // Connects to 127.0.0.1:port and waits (5 s at most) for the host's answer; false when nobody answers.
    public static bool Join(int port)
    {
        LoopbackSocket socket;
        try { var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); socket = new LoopbackSocket(client); }
        catch (SocketException) { return false; }
        socket.Send(new NetFrame { Kind = 'H', Sender = s_uid });
        socket.ReceiveTimeout = 5000;
        NetFrame reply = socket.Read();
        if (reply == null || reply.Kind != 'H') { socket.Close(); return false; }
        socket.ReceiveTimeout = 0;
        s_worldUID = long.Parse(reply.Payload, CultureInfo.InvariantCulture);
        s_peers.Add(new ZNetPeer(socket, reply.Sender));
        Background(() => ReadLoop(socket));
        return true;
    }

    public static void Disconnect()
    {
        s_listener?.Stop(); s_listener = null;
        foreach (ZNetPeer peer in s_peers) ((LoopbackSocket)peer.m_socket).Close();
        s_peers.Clear(); s_players.Clear();
    }

    private static void Background(ThreadStart run) => new Thread(run) { IsBackground = true, Name = "ZNet" }.Start();

    private static void ReadLoop(LoopbackSocket socket)
    {
        NetFrame frame;
        while ((frame = socket.Read()) != null) s_inbox.Enqueue((socket, frame));
        socket.Close();
        s_inbox.Enqueue((socket, new NetFrame { Kind = 'X' }));
    }

    // Sends a frame of this process to its matching peers.
    internal static void Send(NetFrame frame)
    {
        foreach (ZNetPeer peer in s_peers)
            if (frame.Target == 0 || frame.Target == peer.m_uid) ((LoopbackSocket)peer.m_socket).Send(frame);
    }

    // Main thread: a received frame is delivered when meant for this process.
    private static void Route(LoopbackSocket from, NetFrame frame)
    {
        ZNetPeer source = s_peers.Find(p => p.m_socket == from);
        if (frame.Kind == 'H') { if (source == null) s_peers.Add(new ZNetPeer(from, frame.Sender)); return; }
        if (frame.Kind == 'X')
        {
            if (source == null) return;
            s_peers.Remove(source);
            s_players.Remove(source.m_uid);
            return;
        }
        if (source == null) return;
        if (frame.Target != 0 && frame.Target != s_uid) return;
        if (frame.Kind == 'L') s_players.Remove(frame.Sender);
        else if (frame.Kind == 'S')
        {
            string[] v = frame.Payload.Split(' ');
            float F(int i) => float.Parse(v[i], CultureInfo.InvariantCulture);
            s_players[frame.Sender] = new PlayerInfo { m_name = frame.Method, m_characterID = new ZDOID(frame.Sender, 1), m_publicPosition = true, m_position = new Vector3(F(0), F(1), F(2)) };
        }
        else if (frame.Kind == 'R' && ZRoutedRpc.instance != null)
        {
            try { ZRoutedRpc.instance.Dispatch(frame.Sender, frame.Method, frame.Payload); }
            catch (Exception e) { Debug.LogError("ZRoutedRpc " + frame.Method + ": " + e); }
        }
    }
}
