// Stand-in for the game's networking, over loopback TCP only: ZNet (server or client), peers, ZRpc,
// ZRoutedRpc, ZPackage, the socket and ZNetView. Received messages are handled on the frame loop
// (ZNet.Update).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Steamworks;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next received package, or null.</summary>
    ZPackage Recv();
    string GetHostName();
    string GetEndPointString();
    void Close();
}

/// <summary>
/// A loopback TCP connection; each package travels as its length and bytes. A reader thread queues
/// what arrives until the other side ends the connection.
/// </summary>
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly string m_hostName;
    private readonly string m_endPoint;
    private readonly ConcurrentQueue<ZPackage> m_received = new();
    private readonly Thread m_reader;
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_hostName = hostName;
        var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
        m_endPoint = $"{remote.Address}:{remote.Port}";
        m_reader = new Thread(Read) { IsBackground = true };
        m_reader.Start();
    }

    /// <summary>The server's side of a new connection: the client first announces its SteamID.</summary>
    public static ZSocket Accept(TcpClient client) => new(client, new ZPackage(ReadFrame(client.GetStream())).ReadString());

    private static byte[] ReadFrame(Stream stream)
    {
        var length = new byte[4];
        stream.ReadExactly(length);
        var data = new byte[BitConverter.ToInt32(length)];
        stream.ReadExactly(data);
        return data;
    }

    private void Read()
    {
        try
        {
            while (true) m_received.Enqueue(new ZPackage(ReadFrame(m_client.GetStream())));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        m_connected = false;
        m_client.Close();
    }

    public void Send(ZPackage pkg)
    {
        var data = pkg.GetArray();
        try
        {
            lock (m_client) m_client.GetStream().Write([.. BitConverter.GetBytes(data.Length), .. data]);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            m_connected = false;
        }
    }

    public ZPackage Recv() => m_received.TryDequeue(out var pkg) ? pkg : null;
    public bool IsConnected() => m_connected;
    public string GetHostName() => m_hostName;
    public string GetEndPointString() => m_endPoint;

    /// <summary>Sends what is left, then ends the connection; the reader stops at the other side's end.</summary>
    public void Close()
    {
        m_connected = false;
        try { m_client.Client?.Shutdown(SocketShutdown.Send); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    public void WaitClosed(TimeSpan timeout) => m_reader.Join(timeout);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(byte[] data) : this(new MemoryStream(data)) { }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream, Encoding.UTF8);
        m_reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new(ReadByteArray());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte[] GetArray() => m_stream.ToArray();

    internal void WriteParameters(object[] parameters)
    {
        foreach (var p in parameters)
        {
            switch (p)
            {
                case int i: Write(i); break;
                case long l: Write(l); break;
                case float f: Write(f); break;
                case bool b: Write(b); break;
                case string s: Write(s); break;
                case ZPackage z: Write(z); break;
                default: throw new ArgumentException($"Unsupported RPC parameter type {p?.GetType()}");
            }
        }
    }

    internal object[] ReadParameters(IEnumerable<Type> types) => types.Select(t =>
        t == typeof(int) ? ReadInt() : t == typeof(long) ? ReadLong() : t == typeof(float) ? ReadSingle() :
        t == typeof(bool) ? ReadBool() : t == typeof(string) ? ReadString() : (object)ReadPackage()).ToArray();
}

public class ZRpc
{
    public ISocket m_socket;
    private readonly Dictionary<string, (Delegate method, Type[] types)> m_functions = new();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (f, [typeof(T)]);

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method);
        pkg.WriteParameters(parameters);
        m_socket.Send(pkg);
    }

    /// <summary>Calls the handler registered under the package's method name.</summary>
    public void HandlePackage(ZPackage pkg)
    {
        if (!m_functions.TryGetValue(pkg.ReadString(), out var function)) return;
        function.method.DynamicInvoke([this, .. pkg.ReadParameters(function.types)]);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<string, (Delegate method, Type[] types)> m_functions = new();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (f, [typeof(T), typeof(U)]);

    /// <summary>Reaches the server's handler, with this side's uid as the sender.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(methodName);
        pkg.WriteParameters(parameters);
        if (m_server) HandleRoutedRPC(ZNet.instance.GetUID(), new ZPackage(pkg.GetArray()));
        else ZNet.instance.GetServerPeer()?.m_rpc.Invoke("RoutedRPC", pkg);
    }

    /// <summary>The server's side: the sender is the uid of the peer the package came from.</summary>
    internal void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var peer = ZNet.instance.m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (m_server && peer != null) HandleRoutedRPC(peer.m_uid, pkg);
    }

    private void HandleRoutedRPC(long sender, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(pkg.ReadString(), out var function)) return;
        function.method.DynamicInvoke([sender, .. pkg.ReadParameters(function.types)]);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public string m_playerName = "";
    public long m_uid;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Whether this machine owns the object (false for other players' copies).</summary>
    public bool m_owner = true;
    /// <summary>
    /// Always true in this stub, whatever state the object is in; the game's ZNetView reports false
    /// once its network object is gone.
    /// </summary>
    public bool IsValid() => true;
    public bool IsOwner() => m_owner;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connected, ErrorVersion, ErrorDisconnected }

    public static ZNet instance;
    private static ConnectionStatus m_connectionStatus;
    public List<ZNetPeer> m_peers = new();
    /// <summary>The SteamIDs of the server's admins.</summary>
    public List<string> m_adminList = new();
    private readonly List<ZNetPeer> m_connections = new();
    private bool m_isServer;
    private readonly long m_uid = System.Random.Shared.NextInt64(1, long.MaxValue);
    private float m_ping;
    private float m_nextPing;
    private TcpListener m_listener;
    private readonly ConcurrentQueue<ZSocket> m_accepted = new();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    /// <summary>Only the ping is measured: the round trip to the server, in milliseconds.</summary>
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = outByteSec = inByteSec = 0f;
        ping = (int)Math.Round(m_ping);
    }

    /// <summary>Both sides call this on a new connection, before the client sends its peer info.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_connections.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance.RPC_RoutedRPC(rpc, pkg));
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
        {
            peer.m_rpc.Register<float>("Ping", (rpc, sentAt) => rpc.Invoke("Pong", sentAt));
        }
        else
        {
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register<float>("Pong", (_, sentAt) => m_ping = (Time.time - sentAt) * 1000f);
        }
    }

    /// <summary>
    /// The handshake. The server takes the client's uid and player name and answers; the client,
    /// once the server has answered, asks for its player to be spawned.
    /// </summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (!m_isServer)
        {
            Game.instance?.RequestRespawn(0f);
            return;
        }
        var peer = m_connections.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        m_peers.Add(peer);
        System.Console.WriteLine($"Got handshake from client {peer.m_socket.GetHostName()} ({peer.m_playerName})");
        rpc.Invoke("PeerInfo", new ZPackage());
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        var peer = m_connections.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer != null) Disconnect(peer);
        FejdStartup.instance?.ShowConnectError();
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_connections.Remove(peer);
        peer.m_socket.Close();
        if (!m_isServer && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    private void Update()
    {
        while (m_accepted.TryDequeue(out var socket)) OnNewConnection(new ZNetPeer(socket));
        foreach (var peer in m_connections.ToList())
        {
            var connected = peer.m_socket.IsConnected();
            while (m_connections.Contains(peer) && peer.m_socket.Recv() is { } pkg) peer.m_rpc.HandlePackage(pkg);
            if (m_connections.Contains(peer) && !connected) Disconnect(peer);
        }
        if (!m_isServer && Time.time >= m_nextPing)
        {
            m_nextPing = Time.time + 1f;
            GetServerPeer()?.m_rpc.Invoke("Ping", Time.time);
        }
    }

    /// <summary>
    /// Stand-in only: listens on 127.0.0.1:port as the server; the admins' SteamIDs come from
    /// adminlist.txt in dataDir.
    /// </summary>
    public void StartServer(int port, string dataDir)
    {
        m_isServer = true;
        new ZRoutedRpc(true);
        var adminList = Path.Combine(dataDir, "adminlist.txt");
        if (File.Exists(adminList)) m_adminList = File.ReadAllLines(adminList).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList();
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var client = m_listener.AcceptTcpClient();
                    try { m_accepted.Enqueue(ZSocket.Accept(client)); }
                    catch (IOException) { client.Close(); }
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        System.Console.WriteLine($"Server listening on 127.0.0.1:{port}");
    }

    /// <summary>
    /// Stand-in only: connects to the server as a client, announcing the user's SteamID, then sends
    /// the player's name and this side's uid.
    /// </summary>
    public void Connect(string host, int port)
    {
        new ZRoutedRpc(false);
        var client = new TcpClient(AddressFamily.InterNetwork);
        client.Connect(host, port);
        var socket = new ZSocket(client, host);
        var steamId = new ZPackage();
        steamId.Write(SteamUser.GetSteamID().ToString());
        socket.Send(steamId);
        var peer = new ZNetPeer(socket);
        m_peers.Add(peer);
        m_connectionStatus = ConnectionStatus.Connected;
        OnNewConnection(peer);
        var info = new ZPackage();
        info.Write(m_uid);
        info.Write(Game.instance?.m_playerName ?? "");
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    /// <summary>Ends every connection after what was sent has gone, and stops listening.</summary>
    public void Shutdown()
    {
        var sockets = m_connections.Select(p => p.m_socket).OfType<ZSocket>().ToList();
        foreach (var peer in m_connections.ToList()) Disconnect(peer);
        m_listener?.Stop();
        foreach (var socket in sockets) socket.WaitClosed(TimeSpan.FromSeconds(2));
    }
}
