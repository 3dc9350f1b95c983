// Stand-in for the game's networking: a session as a server (hosting or dedicated) or as a player joining one,
// peers over loopback TCP (ZRpc), routed calls between game instances (ZRoutedRpc), the admin list, the world
// save, and world objects (ZDO) kept the same on every instance.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public partial interface ISocket
{
    string GetHostName();
    int GetSendQueueSize();
}

/// <summary>One TCP connection, carrying length-prefixed packages; the first one names who is on the other end.</summary>
internal sealed class ZSocket : ISocket
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly object _sendLock = new object();
    internal readonly ConcurrentQueue<byte[]> Received = new ConcurrentQueue<byte[]>();
    private volatile string _hostName;
    internal volatile bool Closed;

    internal ZSocket(TcpClient client, string hostName)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
        _hostName = hostName;
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    internal bool Named => _hostName != null;
    public string GetHostName() => _hostName;
    public int GetSendQueueSize() => 0;

    internal void Send(byte[] data)
    {
        if (Closed) return;
        try
        {
            lock (_sendLock)
            {
                _stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                _stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { Close(); }
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(_stream);
            while (!Closed)
            {
                byte[] data = reader.ReadBytes(reader.ReadInt32());
                if (_hostName == null) _hostName = System.Text.Encoding.UTF8.GetString(data);
                else Received.Enqueue(data);
            }
        }
        catch (Exception) { }
        Closed = true;
    }

    internal void Close()
    {
        Closed = true;
        try { _client.Close(); } catch (Exception) { }
    }
}

/// <summary>Calls by name over one connection.</summary>
public partial class ZRpc
{
    internal readonly ZSocket Socket;
    private readonly Dictionary<int, (Type[] types, Action<ZRpc, object[]> call)> _methods = new Dictionary<int, (Type[], Action<ZRpc, object[]>)>();

    internal ZRpc(ZSocket socket) { Socket = socket; }

    public ISocket GetSocket() => Socket;
    public void Register<T>(string name, Action<ZRpc, T> f) => _methods[name.GetStableHashCode()] = (new[] { typeof(T) }, (r, a) => f(r, (T)a[0]));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
        => _methods[name.GetStableHashCode()] = (new[] { typeof(T), typeof(U) }, (r, a) => f(r, (T)a[0], (U)a[1]));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters) pkg.WriteObject(p);
        Socket.Send(pkg.GetArray());
    }

    internal void Handle(byte[] data)
    {
        var pkg = new ZPackage(data);
        if (!_methods.TryGetValue(pkg.ReadInt(), out var m)) return;
        m.call(this, m.types.Select(pkg.ReadObject).ToArray());
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public Vector3 m_refPos;
    internal bool Ready;
    internal float ConnectedAt;
    internal readonly Dictionary<ZDOID, uint> Sent = new Dictionary<ZDOID, uint>();

    public bool IsReady() => Ready;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class World
{
    public string m_name;
    public long m_uid;
}

public partial class ZNet
{
    // How the host starts this game instance (set before the ZNet wakes).
    public static string StandInConnect;
    public static bool StandInDedicated;
    public static int StandInPort = 2456;
    public static string StandInUserId = "local";
    public static string StandInWorld = "Dedicated";
    public static string StandInDataDir = ".";

    public static ZNet instance;
    private static World m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<ZSocket> _waiting = new List<ZSocket>();
    private TcpListener _listener;
    private bool _server, _dedicated;
    private float _nextSync;

    private string WorldFile => Path.Combine(StandInDataDir, "worlds", m_world.m_name + ".db");

    private void Awake()
    {
        instance = this;
        _server = StandInConnect == null;
        _dedicated = _server && StandInDedicated;
        new ZDOMan(((long)new System.Random().Next(1, int.MaxValue) << 8) | 1);
        ZRoutedRpc.instance = new ZRoutedRpc(_server);
        if (_server)
        {
            m_world = new World { m_name = StandInWorld, m_uid = new System.Random().Next(1, int.MaxValue) };
            ServerLoadWorld();
            _listener = new TcpListener(IPAddress.Loopback, StandInPort);
            _listener.Start();
            Debug.Log($"Server listening on 127.0.0.1:{StandInPort}, world {m_world.m_name}" + (_dedicated ? " (dedicated)" : ""));
        }
        else
        {
            string[] at = StandInConnect.Split(':');
            var socket = new ZSocket(new TcpClient(at[0], int.Parse(at[1])), at[0]);
            socket.Send(System.Text.Encoding.UTF8.GetBytes(StandInUserId));
            _waiting.Add(socket);
            Debug.Log("Connecting to " + StandInConnect);
        }
    }

    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => _server ? null : m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
    public bool IsAdmin(string hostName)
    {
        string file = Path.Combine(StandInDataDir, "adminlist.txt");
        return File.Exists(file) && File.ReadAllLines(file).Any(l => l.Trim() == hostName);
    }
    public double GetTimeSeconds() => Time.time;
    public static World GetWorldIfIsHost() => instance != null && instance._server ? m_world : null;
    public Common.SimulationDistance GetSyncedSimulationDistance() => new Common.SimulationDistance(2, 4, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerLoadWorld()
    {
        if (!File.Exists(WorldFile)) { Debug.Log("New world " + m_world.m_name); return; }
        var pkg = new ZPackage(File.ReadAllBytes(WorldFile));
        m_world.m_uid = pkg.ReadLong();
        ZDOMan.instance.Load(pkg);
        Debug.Log($"Loaded world {m_world.m_name} ({ZDOMan.instance.All.Count()} objects)");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        // The sync argument is ignored here, and the file is always written on the calling thread
        // before the method returns; the game can save on a background thread when sync is false.
        var pkg = new ZPackage();
        pkg.Write(m_world.m_uid);
        ZDOMan.instance.Save(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
        File.WriteAllBytes(WorldFile, pkg.GetArray());
        Debug.Log("World saved: " + WorldFile);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        if (_server) SaveWorld(sync);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (var p in m_peers) ((ZSocket)p.m_socket).Close();
        _listener?.Stop();
        if (instance == this) instance = null;
    }

    private void Update()
    {
        while (_listener != null && _listener.Pending()) _waiting.Add(new ZSocket(_listener.AcceptTcpClient(), null));
        foreach (var socket in _waiting.Where(s => s.Named).ToList())
        {
            _waiting.Remove(socket);
            var peer = new ZNetPeer { m_socket = socket, m_rpc = new ZRpc(socket), m_server = !_server, ConnectedAt = Time.time };
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (var peer in m_peers.ToList())
        {
            var socket = (ZSocket)peer.m_socket;
            while (socket.Received.TryDequeue(out byte[] data)) peer.m_rpc.Handle(data);
            if (!socket.Closed) continue;
            m_peers.Remove(peer);
            Debug.Log(peer.m_server ? "Disconnected from the server" : $"Player {peer.m_playerName} ({peer.m_uid}) left");
        }
        if (Time.time >= _nextSync)
        {
            _nextSync = Time.time + 0.1f;
            SendZDOs();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<string>("Disconnect", (rpc, reason) =>
        {
            Debug.Log("Disconnected by the server: " + reason);
            MessageHud.Show(reason);
        });
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg));
        peer.m_rpc.Register<Vector3>("RefPos", (rpc, pos) => peer.m_refPos = pos);
        ZRoutedRpc.instance.AddPeer(peer);
        if (_server) return;
        var info = new ZPackage();
        info.Write(ZDOMan.GetSessionID());
        info.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : Game.StandInPlayerName);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.First(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.Ready = true;
        if (!_server) { Debug.Log($"Connected to the server ({peer.m_playerName})"); return; }
        Debug.Log($"Player {peer.m_playerName} ({peer.m_uid}, {peer.m_socket.GetHostName()}) joined");
        var info = new ZPackage();
        info.Write(ZDOMan.GetSessionID());
        info.Write(m_world.m_name);
        rpc.Invoke("PeerInfo", info);
    }

    /// <summary>Turns a peer away, telling them why.</summary>
    public void Disconnect(ZNetPeer peer, string reason)
    {
        peer.m_rpc.Invoke("Disconnect", reason);
        Debug.Log($"Disconnected {peer.m_playerName} ({peer.m_socket.GetHostName()}): {reason}");
        new Thread(() => { Thread.Sleep(200); ((ZSocket)peer.m_socket).Close(); }) { IsBackground = true }.Start();
    }

    /// <summary>Sends each ready peer the objects it has not seen at their current revision, and the destroyed ones.</summary>
    private void SendZDOs()
    {
        var man = ZDOMan.instance;
        var destroyed = man.DestroyedIds.ToList();
        man.DestroyedIds.Clear();
        foreach (var peer in m_peers.Where(p => p.IsReady()))
        {
            if (!_server && Player.m_localPlayer != null) peer.m_rpc.Invoke("RefPos", Player.m_localPlayer.transform.position);
            var pkg = new ZPackage();
            var changed = man.All.Where(z => (_server || z.IsOwner()) && (!peer.Sent.TryGetValue(z.m_uid, out uint r) || r != z.DataRevision)).ToList();
            var gone = destroyed.Where(id => peer.Sent.Remove(id)).ToList();
            if (changed.Count == 0 && gone.Count == 0) continue;
            pkg.Write(changed.Count);
            foreach (var z in changed) { z.Serialize(pkg); peer.Sent[z.m_uid] = z.DataRevision; }
            pkg.Write(gone.Count);
            foreach (var id in gone) pkg.Write(id);
            peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    private void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        var man = ZDOMan.instance;
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            // Read once to learn the id and owner; an object this instance owns stays as it is here, unless another
            // instance has claimed it since (the copy names another owner, from a claim no older than this one's).
            int start = pkg.Position;
            var id = pkg.ReadZDOID();
            var probe = new ZDO();
            probe.Deserialize(pkg);
            var local = man.GetZDO(id);
            if (local != null && local.IsOwner() && (probe.GetOwner() == local.GetOwner() || probe.OwnerRevision < local.OwnerRevision)) continue;
            pkg.SetPos(start);
            var z = man.Receive(pkg);
            peer.Sent[z.m_uid] = z.DataRevision;
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            var z = man.GetZDO(pkg.ReadZDOID());
            if (z == null) continue;
            peer.Sent.Remove(z.m_uid);
            man.DestroyZDO(z);
        }
    }
}

/// <summary>Calls by name to one game instance (by its session id), or to everybody, routed through the server.</summary>
public partial class ZRoutedRpc
{
    public static long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool _server;
    private readonly Dictionary<int, (Type[] types, Action<long, object[]> call)> _functions = new Dictionary<int, (Type[], Action<long, object[]>)>();

    public ZRoutedRpc(bool server) { _server = server; }

    public void Register(string name, Action<long> f) => _functions[name.GetStableHashCode()] = (Type.EmptyTypes, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => _functions[name.GetStableHashCode()] = (new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f)
        => _functions[name.GetStableHashCode()] = (new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
        => _functions[name.GetStableHashCode()] = (new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object p in parameters) args.WriteObject(p);
        var msg = new ZPackage();
        msg.Write(ZDOMan.GetSessionID());
        msg.Write(targetPeerID);
        msg.Write(methodName.GetStableHashCode());
        msg.Write(args);
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self)
            foreach (var peer in ZNet.instance.GetPeers().Where(p => p.IsReady()))
                if (!_server || targetPeerID == Everybody || peer.m_uid == targetPeerID) peer.m_rpc.Invoke("RoutedRPC", msg);
        if (targetPeerID == Everybody || targetPeerID == self) HandleLocal(self, methodName.GetStableHashCode(), args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        int method = pkg.ReadInt();
        var args = pkg.ReadPackage();
        if (_server && target != ZDOMan.GetSessionID())
            foreach (var peer in ZNet.instance.GetPeers().Where(p => p.IsReady() && p.m_rpc != rpc))
                if (target == Everybody || peer.m_uid == target) peer.m_rpc.Invoke("RoutedRPC", new ZPackage(pkg.GetArray()));
        if (target == Everybody || target == ZDOMan.GetSessionID()) HandleLocal(sender, method, args);
    }

    private void HandleLocal(long sender, int method, ZPackage args)
    {
        if (!_functions.TryGetValue(method, out var f)) return;
        args.SetPos(0);
        f.call(sender, f.types.Select(args.ReadObject).ToArray());
    }
}
