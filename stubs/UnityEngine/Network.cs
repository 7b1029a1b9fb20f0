// Stand-in for Unity's legacy networking (not Unity's code): real peers over TCP on this
// machine. Messages are read off the sockets in the background and handled in the frame loop.
// Unity's master server and connection tester can't be had: the master server keeps the hosts
// in a folder of this machine, and the tester answers from this machine's own state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Peers exchange length-prefixed messages whose first byte gives their kind. A client sends
    /// Hello with a password, and the server answers with Accept, which carries both players' ids,
    /// or with Refuse and an error; RPCs from a client pass through the server on their way to the
    /// others. One background thread per connection reads messages, answers ping requests, records
    /// ping replies and queues every other message, so events such as OnPlayerConnected, and RPC
    /// calls, run only when Poll drains that queue. MasterServer keeps one JSON file per registered
    /// host, in a folder per game type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RPC : Attribute { }

    /// <summary>
    /// Only Server, Others and All exist here; Unity's buffered modes (OthersBuffered, AllBuffered)
    /// are missing, so no RPC is ever kept for players who connect later.
    /// </summary>
    public enum RPCMode { Server = 0, Others = 1, All = 2 }
    public enum NetworkStateSynchronization { Off, ReliableDeltaCompressed, Unreliable }
    public enum NetworkConnectionError { NoError = 0, ConnectionFailed = 15, AlreadyConnectedToAnotherServer = 16, CreateSocketOrThreadFailure = -2, TooManyConnectedPlayers = 18, InvalidPassword = 23, EmptyConnectTarget = -4 }
    public enum NetworkDisconnection { LostConnection = 20, Disconnected = 19 }
    public enum ConnectionTesterStatus { Error = -2, Undetermined = -1, PublicIPIsConnectable = 2, PublicIPPortBlocked = 3, PublicIPNoServerStarted = 4, LimitedNATPunchthroughPortRestricted = 5, LimitedNATPunchthroughSymmetric = 6, NATpunchthroughFullCone = 7, NATpunchthroughAddressRestrictedCone = 8 }
    public enum MasterServerEvent { RegistrationFailedGameName, RegistrationFailedGameType, RegistrationFailedNoServer, RegistrationSucceeded, HostListReceived }

    public struct NetworkPlayer
    {
        internal int m_id;
        internal string m_ip;
        internal int m_port;
        public string guid { get { return m_id.ToString(); } }
        public string ipAddress { get { return m_ip; } }
        public int port { get { return m_port; } }
        public static bool operator ==(NetworkPlayer a, NetworkPlayer b) { return a.m_id == b.m_id; }
        public static bool operator !=(NetworkPlayer a, NetworkPlayer b) { return a.m_id != b.m_id; }
        public override bool Equals(object other) { return other is NetworkPlayer p && p == this; }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return m_id.ToString(); }
    }

    public class NetworkView : Behaviour
    {
        public Component observed;
        public NetworkStateSynchronization stateSynchronization;
        /// <summary>
        /// Unlike Unity, which addresses a view by its NetworkViewID, this stub addresses the RPC
        /// by the game object's name. The receiver runs it on the first active view whose object
        /// has that name, so views on objects that share a name collide.
        /// </summary>
        public void RPC(string name, RPCMode mode, params object[] args) { Network.SendRpc(gameObject.name, name, (int)mode, 0, args); }
        public void RPC(string name, NetworkPlayer target, params object[] args) { Network.SendRpc(gameObject.name, name, -1, target.m_id, args); }
    }

    public class HostData
    {
        public string gameType { get; set; }
        public string gameName { get; set; }
        public string comment { get; set; }
        public int connectedPlayers { get; set; }
        public int playerLimit { get; set; }
        public bool useNat { get; set; }
        public bool passwordProtected { get; set; }
        public string[] ip { get; set; }
        public int port { get; set; }
        public int pid { get; set; }
    }

    public static class Network
    {
        private const byte Hello = 1, Accept = 2, Refuse = 3, Rpc = 4, Bye = 5, PingRequest = 6, PingReply = 7;
        private const int ServerId = 1;

        private class Connection
        {
            public TcpClient client;
            public NetworkStream stream;
            public readonly object writeLock = new object();
            public NetworkPlayer player;
            public bool accepted, closed, saidBye;
            public int ping = -1;
            public void Send(byte[] payload)
            {
                try { lock (writeLock) { stream.Write(BitConverter.GetBytes(payload.Length), 0, 4); stream.Write(payload, 0, payload.Length); } }
                catch (Exception) { }
            }
        }

        private static readonly ConcurrentQueue<Action> s_inbox = new ConcurrentQueue<Action>();
        private static readonly List<Connection> s_clients = new List<Connection>();
        private static TcpListener s_listener;
        private static Connection s_server;
        private static int s_nextId = ServerId + 1, s_port;
        internal static bool s_useNat;
        private static float s_nextPing;
        private static bool s_tested;

        public static bool isServer { get; private set; }
        public static bool isClient { get; private set; }
        public static NetworkPlayer player { get; private set; }
        public static int maxConnections { get; set; }
        public static string incomingPassword { get; set; } = string.Empty;
        public static NetworkPlayer[] connections
        {
            get { return isServer ? s_clients.Where(c => c.accepted).Select(c => c.player).ToArray() : isClient ? new[] { s_server.player } : new NetworkPlayer[0]; }
        }
        internal static int port { get { return s_port; } }

        public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat)
        {
            if (isServer || isClient) return NetworkConnectionError.AlreadyConnectedToAnotherServer;
            try
            {
                s_listener = new TcpListener(IPAddress.Any, listenPort);
                s_listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("Failed to initialize network interface. " + e.Message);
                s_listener = null;
                return NetworkConnectionError.CreateSocketOrThreadFailure;
            }
            isServer = true;
            s_port = listenPort;
            maxConnections = connections;
            s_useNat = useNat;
            player = new NetworkPlayer() { m_id = ServerId, m_ip = "127.0.0.1", m_port = listenPort };
            TcpListener listener = s_listener;
            Task.Run(() => AcceptLoop(listener));
            s_inbox.Enqueue(() => Engine.Broadcast("OnServerInitialized"));
            return NetworkConnectionError.NoError;
        }

        private static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                client.NoDelay = true;
                Connection c = new Connection() { client = client, stream = client.GetStream() };
                IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint;
                c.player = new NetworkPlayer() { m_ip = remote.Address.MapToIPv4().ToString(), m_port = remote.Port };
                StartReading(c);
            }
        }

        public static NetworkConnectionError Connect(HostData hostData) { return Connect(hostData, string.Empty); }
        public static NetworkConnectionError Connect(HostData hostData, string password) { return Connect(hostData.ip[0], hostData.port, password); }
        public static NetworkConnectionError Connect(string ip, int remotePort, string password)
        {
            if (string.IsNullOrEmpty(ip)) return NetworkConnectionError.EmptyConnectTarget;
            if (isServer || isClient || s_server != null) return NetworkConnectionError.AlreadyConnectedToAnotherServer;
            Connection c = new Connection() { client = new TcpClient() { NoDelay = true } };
            s_server = c;
            Task.Run(() =>
            {
                try
                {
                    if (!c.client.ConnectAsync(ip, remotePort).Wait(5000)) throw new TimeoutException();
                    c.stream = c.client.GetStream();
                }
                catch (Exception)
                {
                    s_inbox.Enqueue(() => { if (s_server == c) { s_server = null; Engine.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed); } });
                    return;
                }
                c.Send(Pack(Hello, w => w.Write(password ?? string.Empty)));
                StartReading(c);
            });
            return NetworkConnectionError.NoError;
        }

        public static void Disconnect()
        {
            bool was = isServer || isClient;
            if (isServer)
            {
                MasterServer.UnregisterHost();
                foreach (Connection c in s_clients.ToArray()) Close(c, true);
                s_clients.Clear();
                s_listener?.Stop();
                s_listener = null;
            }
            if (s_server != null) Close(s_server, true);
            s_server = null;
            isServer = isClient = false;
            player = default(NetworkPlayer);
            if (was) s_inbox.Enqueue(() => Engine.Broadcast("OnDisconnectedFromServer", NetworkDisconnection.Disconnected));
        }

        public static void CloseConnection(NetworkPlayer target, bool sendDisconnectionNotification)
        {
            Connection c = s_clients.FirstOrDefault(x => x.player == target);
            if (c == null) return;
            Close(c, sendDisconnectionNotification);
            Dropped(c);
        }

        public static int GetAveragePing(NetworkPlayer target)
        {
            Connection c = isServer ? s_clients.FirstOrDefault(x => x.player == target) : s_server != null && s_server.player == target ? s_server : null;
            return c == null ? -1 : c.ping;
        }

        /// <summary>
        /// The first call only gives Undetermined. Each later call answers at once by connecting to
        /// the server's own port over loopback, which can block for up to two seconds, whereas
        /// Unity's test runs in the background and is polled until it settles.
        /// </summary>
        public static ConnectionTesterStatus TestConnection()
        {
            if (!s_tested) { s_tested = true; return ConnectionTesterStatus.Undetermined; }
            if (!isServer) return ConnectionTesterStatus.PublicIPNoServerStarted;
            try
            {
                using (TcpClient probe = new TcpClient())
                    return probe.ConnectAsync(IPAddress.Loopback, s_port).Wait(2000) ? ConnectionTesterStatus.PublicIPIsConnectable : ConnectionTesterStatus.PublicIPPortBlocked;
            }
            catch (Exception) { return ConnectionTesterStatus.PublicIPPortBlocked; }
        }
        public static ConnectionTesterStatus TestConnectionNAT() { return TestConnection(); }

        public static bool HavePublicAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Any(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !IsPrivate(a.GetAddressBytes()));
        }
        private static bool IsPrivate(byte[] b)
        {
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }

        internal static void SendRpc(string view, string method, int mode, int target, object[] args)
        {
            if (!isServer && !isClient) { Debug.LogError("Can't send RPC function since no connection was started."); return; }
            byte[] payload = Pack(Rpc, w => WriteRpc(w, player.m_id, mode, target, view, method, args));
            bool local = mode == (int)RPCMode.All || (isServer && mode == (int)RPCMode.Server) || (mode < 0 && target == player.m_id);
            if (isServer)
            {
                foreach (Connection c in s_clients.Where(c => c.accepted && Reaches(mode, target, c))) c.Send(payload);
            }
            else if (!(mode < 0 && target == player.m_id)) s_server.Send(payload);
            if (local) Invoke(view, method, args);
        }

        /// <summary>Whether an RPC of this mode (or for this one player) goes to the client.</summary>
        private static bool Reaches(int mode, int target, Connection c)
        {
            return mode == (int)RPCMode.All || mode == (int)RPCMode.Others || (mode < 0 && c.player.m_id == target);
        }

        private static void Invoke(string view, string method, object[] args)
        {
            NetworkView nv = Object.FindObjectsOfType<NetworkView>().FirstOrDefault(v => v.gameObject.name == view);
            bool found = false;
            if (nv != null)
                foreach (MonoBehaviour b in nv.gameObject.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    MethodInfo m = Engine.Find(b.GetType(), method);
                    if (m == null || m.GetCustomAttribute<RPC>() == null) continue;
                    found = true;
                    try { m.Invoke(b, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    catch (ArgumentException e) { Debug.LogError("RPC " + method + " got the wrong arguments: " + e.Message); }
                }
            if (!found) Debug.LogError("Could't invoke RPC function '" + method + "' on view " + view);
        }

        private static void StartReading(Connection c)
        {
            Thread reader = new Thread(() =>
            {
                BinaryReader r = new BinaryReader(c.stream);
                try
                {
                    while (true)
                    {
                        byte[] payload = r.ReadBytes(r.ReadInt32());
                        BinaryReader m = new BinaryReader(new MemoryStream(payload));
                        byte kind = m.ReadByte();
                        if (kind == PingRequest) { long t = m.ReadInt64(); c.Send(Pack(PingReply, w => w.Write(t))); continue; }
                        if (kind == PingReply) { c.ping = (int)((DateTime.UtcNow.Ticks - m.ReadInt64()) / TimeSpan.TicksPerMillisecond); continue; }
                        s_inbox.Enqueue(() => Handle(c, kind, m));
                    }
                }
                catch (Exception) { }
                s_inbox.Enqueue(() => Lost(c));
            }) { IsBackground = true };
            reader.Start();
        }

        private static void Handle(Connection c, byte kind, BinaryReader m)
        {
            if (c.closed) return;
            switch (kind)
            {
                case Hello:
                    string password = m.ReadString();
                    NetworkConnectionError refusal = NetworkConnectionError.NoError;
                    if (!isServer) refusal = NetworkConnectionError.ConnectionFailed;
                    else if (!string.IsNullOrEmpty(incomingPassword) && password != incomingPassword) refusal = NetworkConnectionError.InvalidPassword;
                    else if (s_clients.Count(x => x.accepted) >= maxConnections) refusal = NetworkConnectionError.TooManyConnectedPlayers;
                    if (refusal != NetworkConnectionError.NoError)
                    {
                        c.Send(Pack(Refuse, w => w.Write((int)refusal)));
                        Close(c, false);
                        return;
                    }
                    c.player.m_id = s_nextId++;
                    c.accepted = true;
                    s_clients.Add(c);
                    c.Send(Pack(Accept, w => { WritePlayer(w, c.player); WritePlayer(w, player); }));
                    MasterServer.Refresh();
                    Engine.Broadcast("OnPlayerConnected", c.player);
                    break;
                case Accept:
                    if (s_server != c) return;
                    player = ReadPlayer(m);
                    c.player = ReadPlayer(m);
                    c.accepted = true;
                    isClient = true;
                    Engine.Broadcast("OnConnectedToServer");
                    break;
                case Refuse:
                    if (s_server != c) return;
                    Close(c, false);
                    s_server = null;
                    Engine.Broadcast("OnFailedToConnect", (NetworkConnectionError)m.ReadInt32());
                    break;
                case Rpc:
                    int sender = m.ReadInt32(), mode = m.ReadInt32(), target = m.ReadInt32();
                    string view = m.ReadString(), method = m.ReadString();
                    object[] args = ReadArgs(m);
                    if (isServer && c.accepted)
                    {
                        byte[] payload = Pack(Rpc, w => WriteRpc(w, sender, mode, target, view, method, args));
                        foreach (Connection other in s_clients.Where(x => x.accepted && x != c && Reaches(mode, target, x))) other.Send(payload);
                        if (mode >= 0 || target == player.m_id) Invoke(view, method, args);
                    }
                    else if (isClient && c == s_server) Invoke(view, method, args);
                    break;
                case Bye:
                    c.saidBye = true;
                    Lost(c);
                    break;
            }
        }

        private static void Lost(Connection c)
        {
            if (c.closed) return;
            Close(c, false);
            if (isServer) { Dropped(c); return; }
            if (c != s_server) return;
            s_server = null;
            bool was = isClient;
            isClient = false;
            player = default(NetworkPlayer);
            if (was) Engine.Broadcast("OnDisconnectedFromServer", c.saidBye ? NetworkDisconnection.Disconnected : NetworkDisconnection.LostConnection);
            else Engine.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed);
        }

        private static void Dropped(Connection c)
        {
            if (!s_clients.Remove(c)) return;
            MasterServer.Refresh();
            Engine.Broadcast("OnPlayerDisconnected", c.player);
        }

        private static void Close(Connection c, bool sayBye)
        {
            if (c.closed) return;
            c.closed = true;
            try
            {
                if (sayBye && c.stream != null) c.Send(Pack(Bye, w => { }));
                c.client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception) { }
            TcpClient client = c.client;
            Task.Delay(2000).ContinueWith(_ => client.Close());
        }

        /// <summary>Frame loop: handles what came in since the last frame and measures the pings.</summary>
        internal static void Poll()
        {
            while (s_inbox.TryDequeue(out Action action)) action();
            MasterServer.Poll();
            if (Time.time < s_nextPing) return;
            s_nextPing = Time.time + 1;
            MasterServer.Refresh();
            byte[] ping = Pack(PingRequest, w => w.Write(DateTime.UtcNow.Ticks));
            foreach (Connection c in s_clients.Where(c => c.accepted)) c.Send(ping);
            if (isClient) s_server.Send(ping);
        }

        /// <summary>Ends every connection without messages, as when the program quits.</summary>
        internal static void Shutdown()
        {
            if (isServer || isClient || s_server != null) Disconnect();
            while (s_inbox.TryDequeue(out Action _)) { }
            s_tested = false;
            s_nextPing = 0;
        }

        private static byte[] Pack(byte kind, Action<BinaryWriter> write)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(kind);
            write(w);
            return ms.ToArray();
        }
        private static void WritePlayer(BinaryWriter w, NetworkPlayer p) { w.Write(p.m_id); w.Write(p.m_ip ?? string.Empty); w.Write(p.m_port); }
        private static NetworkPlayer ReadPlayer(BinaryReader r) { return new NetworkPlayer() { m_id = r.ReadInt32(), m_ip = r.ReadString(), m_port = r.ReadInt32() }; }

        private static void WriteRpc(BinaryWriter w, int sender, int mode, int target, string view, string method, object[] args)
        {
            w.Write(sender); w.Write(mode); w.Write(target); w.Write(view); w.Write(method);
            w.Write(args.Length);
            foreach (object a in args)
                switch (a)
                {
                    case int i: w.Write('i'); w.Write(i); break;
                    case float f: w.Write('f'); w.Write(f); break;
                    case string s: w.Write('s'); w.Write(s); break;
                    case byte[] b: w.Write('b'); w.Write(b.Length); w.Write(b); break;
                    case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                    case Quaternion q: w.Write('q'); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                    case NetworkPlayer p: w.Write('p'); WritePlayer(w, p); break;
                    default: throw new ArgumentException("RPC argument of type " + a?.GetType() + " can't be sent.");
                }
        }
        private static object[] ReadArgs(BinaryReader r)
        {
            object[] args = new object[r.ReadInt32()];
            for (int i = 0; i < args.Length; i++)
                switch (r.ReadChar())
                {
                    case 'i': args[i] = r.ReadInt32(); break;
                    case 'f': args[i] = r.ReadSingle(); break;
                    case 's': args[i] = r.ReadString(); break;
                    case 'b': args[i] = r.ReadBytes(r.ReadInt32()); break;
                    case 'v': args[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
                    case 'q': args[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
                    case 'p': args[i] = ReadPlayer(r); break;
                }
            return args;
        }
    }

    public static class MasterServer
    {
        /// <summary>The folder that stands in for the master server: VALRARA_MASTER_SERVER, else one in the temp folder.</summary>
        public static string folder = Environment.GetEnvironmentVariable("VALRARA_MASTER_SERVER") ?? Path.Combine(Path.GetTempPath(), "valrara-master-server");
        private static HostData s_registered;
        private static HostData[] s_list = new HostData[0];
        private static readonly Queue<MasterServerEvent> s_events = new Queue<MasterServerEvent>();

        public static void RegisterHost(string gameTypeName, string gameName, string comment)
        {
            if (!Network.isServer) { s_events.Enqueue(MasterServerEvent.RegistrationFailedNoServer); return; }
            s_registered = new HostData() { gameType = gameTypeName, gameName = gameName, comment = comment, port = Network.port, useNat = Network.s_useNat, pid = Environment.ProcessId, ip = new[] { "127.0.0.1" } };
            Refresh();
            s_events.Enqueue(MasterServerEvent.RegistrationSucceeded);
        }
        public static void UnregisterHost()
        {
            if (s_registered == null) return;
            File.Delete(Entry(s_registered));
            s_registered = null;
        }
        public static void RequestHostList(string gameTypeName)
        {
            // The list is read from the folder at once, and the files of processes that have ended
            // are deleted. HostListReceived still arrives only in the next Poll.
            string dir = Path.Combine(folder, gameTypeName);
            List<HostData> hosts = new List<HostData>();
            if (Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    try
                    {
                        HostData h = JsonSerializer.Deserialize<HostData>(File.ReadAllText(file));
                        if (Alive(h.pid)) hosts.Add(h); else File.Delete(file);
                    }
                    catch (Exception) { }
                }
            s_list = hosts.ToArray();
            s_events.Enqueue(MasterServerEvent.HostListReceived);
        }
        public static HostData[] PollHostList() { return s_list; }
        public static void ClearHostList() { s_list = new HostData[0]; }

        private static bool Alive(int pid)
        {
            try { return !System.Diagnostics.Process.GetProcessById(pid).HasExited; } catch (Exception) { return false; }
        }
        private static string Entry(HostData h) { return Path.Combine(folder, h.gameType, h.port + ".json"); }

        internal static void Refresh()
        {
            if (s_registered == null || !Network.isServer) return;
            s_registered.connectedPlayers = Network.connections.Length + 1;
            s_registered.playerLimit = Network.maxConnections;
            s_registered.passwordProtected = !string.IsNullOrEmpty(Network.incomingPassword);
            Directory.CreateDirectory(Path.GetDirectoryName(Entry(s_registered)));
            File.WriteAllText(Entry(s_registered), JsonSerializer.Serialize(s_registered));
        }
        internal static void Poll()
        {
            while (s_events.Count > 0) Engine.Broadcast("OnMasterServerEvent", s_events.Dequeue());
        }
    }

    public class Ping
    {
        private readonly Task<PingReply> m_reply;
        public Ping(string address)
        {
            try { m_reply = new System.Net.NetworkInformation.Ping().SendPingAsync(address, 2000); }
            catch (Exception e) { m_reply = Task.FromException<PingReply>(e); }
        }
        public bool isDone { get { return m_reply.IsCompletedSuccessfully && m_reply.Result.Status == IPStatus.Success; } }
        public int time { get { return isDone ? (int)m_reply.Result.RoundtripTime : -1; } }
    }
}
