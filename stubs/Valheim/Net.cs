// Stand-in for the game (Valheim): network packages, object ids, sockets, RPCs, peers and the server (ZNet).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using System.Text;
using UnityEngine;
using Splatform;

namespace Splatform
{
    // "<platform>_<id>", e.g. Steam_76561198000000001; a string without a prefix is the bare id.
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platformAndId)
        {
            string s = platformAndId ?? "";
            int i = s.IndexOf('_');
            m_platform = i > 0 ? s.Substring(0, i) : "";
            m_userID = i > 0 ? s.Substring(i + 1) : s;
        }

        public bool Equals(PlatformUserID other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is PlatformUserID o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => string.IsNullOrEmpty(m_platform) ? m_userID ?? "" : m_platform + "_" + m_userID;
    }

    public class LocalUser
    {
        public PlatformUserID PlatformUserID;
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser;
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform;
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same on every machine and run.
    public static int GetStableHashCode(this string str)
    {
        // This stub hashes with FNV-1a and turns null into the empty string. Valheim's
        // GetStableHashCode uses its own string hash, so it gives other values, and it throws on
        // null.
        uint h = 2166136261;
        foreach (char c in str ?? "")
        {
            h = unchecked((h ^ c) * 16777619);
        }
        return unchecked((int)h);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)(ID * 397u);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// Binary package: writes go at the position, reads follow it.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data ?? new byte[0]);
        m_stream.Position = 0;
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(ZPackage pkg) => Write(pkg != null ? pkg.GetArray() : new byte[0]);

    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public void Write(Quaternion q)
    {
        Write(q.x);
        Write(q.y);
        Write(q.z);
        Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        if (n < 0 || n > Size() - GetPos())
        {
            throw new EndOfStreamException("byte array of " + n + " bytes past the end of the package");
        }
        return m_reader.ReadBytes(n);
    }

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}

// The seam between the game and its transport: each Send arrives as one package at the other end.
public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool GotNewData();
    void Close();
}

// Two connected ends in one process. Packages sent before a close can still be received.
public class MemorySocket : ISocket
{
    private readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    private MemorySocket m_other;
    private string m_hostName;
    private bool m_connected = true;

    // The server end's host name is the client's platform id; the client end's is "server".
    public static void CreatePair(string clientHostName, out MemorySocket serverEnd, out MemorySocket clientEnd)
    {
        serverEnd = new MemorySocket { m_hostName = clientHostName ?? "" };
        clientEnd = new MemorySocket { m_hostName = "server", m_other = serverEnd };
        serverEnd.m_other = clientEnd;
    }

    public string GetHostName() => m_hostName;
    public bool IsConnected() => m_connected;
    public bool GotNewData() => m_inbox.Count > 0;
    public ZPackage Recv() => m_inbox.Count > 0 ? new ZPackage(m_inbox.Dequeue()) : null;

    public void Send(ZPackage pkg)
    {
        if (m_connected)
        {
            m_other.m_inbox.Enqueue(pkg.GetArray());
        }
    }

    public void Close() => m_connected = m_other.m_connected = false;
}

// Named remote calls over a socket: the method name, then the arguments by their types.
public class ZRpc
{
    private static readonly Dictionary<Type, Func<ZPackage, object>> s_readers = new Dictionary<Type, Func<ZPackage, object>>
    {
        { typeof(int), p => p.ReadInt() }, { typeof(uint), p => p.ReadUInt() }, { typeof(long), p => p.ReadLong() },
        { typeof(float), p => p.ReadSingle() }, { typeof(double), p => p.ReadDouble() }, { typeof(bool), p => p.ReadBool() },
        { typeof(string), p => p.ReadString() }, { typeof(byte[]), p => p.ReadByteArray() }, { typeof(ZDOID), p => p.ReadZDOID() },
        { typeof(Vector3), p => p.ReadVector3() }, { typeof(Quaternion), p => p.ReadQuaternion() }, { typeof(ZPackage), p => p.ReadPackage() },
    };

    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>(StringComparer.Ordinal);

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();
    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, pkg) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T)s_readers[typeof(T)](pkg));

    public void Invoke(string method, params object[] args)
    {
        if (!IsConnected())
        {
            return;
        }
        var pkg = new ZPackage();
        // The stub writes the method name itself as a string and finds handlers by that name.
        // Valheim's ZRpc writes the name's stable hash as an int and finds handlers by that hash.
        pkg.Write(method);
        foreach (object a in args)
        {
            switch (a)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                default: throw new ArgumentException("ZRpc can't send a " + (a == null ? "null" : a.GetType().Name));
            }
        }
        m_socket.Send(pkg);
    }

    // Runs every received call; names nobody registered are dropped.
    public void Update()
    {
        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null)
        {
            string method = pkg.ReadString();
            try
            {
                if (m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> f))
                {
                    f(this, pkg);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ZRpc: handler of '" + method + "' threw: " + e);
            }
        }
    }
}

// One connection: on the server a client, on a client the server.
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_publicRefPos = true;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public Vector3 GetRefPos() => m_refPos;
}

// Ids in a text file, one a line ("//" starts a comment); reread when the file changes.
public class SyncedList
{
    private readonly string m_path;
    private readonly List<string> m_list = new List<string>();
    private DateTime m_stamp;

    public SyncedList(string path)
    {
        m_path = path;
        if (!File.Exists(path))
        {
            File.WriteAllText(path, "");
        }
    }

    public List<string> GetList()
    {
        if (File.Exists(m_path) && File.GetLastWriteTimeUtc(m_path) != m_stamp)
        {
            m_stamp = File.GetLastWriteTimeUtc(m_path);
            m_list.Clear();
            foreach (string line in File.ReadAllLines(m_path))
            {
                if (line.Trim().Length > 0 && !line.Trim().StartsWith("//", StringComparison.Ordinal))
                {
                    m_list.Add(line.Trim());
                }
            }
        }
        return new List<string>(m_list);
    }

    public bool Contains(string id) => !string.IsNullOrEmpty(id) && GetList().Contains(id.Trim());

    public void Add(string id)
    {
        if (!string.IsNullOrEmpty(id?.Trim()) && !Contains(id))
        {
            m_list.Add(id.Trim());
            Save();
        }
    }

    public void Remove(string id)
    {
        if (GetList().Contains(id?.Trim()) && m_list.Remove(id.Trim()))
        {
            Save();
        }
    }

    private void Save()
    {
        File.WriteAllLines(m_path, m_list);
        m_stamp = File.GetLastWriteTimeUtc(m_path);
    }
}

// The server or a client. Peers' calls run in Update, in the frame loop; every second the server
// sends each client its admin flag, the net time, global keys, running event and player list, and
// each client sends its character id and position.
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public Vector3 m_position;
        public bool m_publicPosition;
        public UserInfo m_userInfo;
    }

    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public bool m_publicReferencePosition = true;
    public float m_syncInterval = 1f;
    public double m_netTime = 1560.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_serverPlayers = new List<PlayerInfo>();
    private SyncedList m_adminList;
    private SyncedList m_bannedList;
    private bool m_adminFromServer;
    // Peer ids start at a random point on every server run, so ids from an earlier run never come back.
    private long m_nextUid = new System.Random().Next(1, 1000000) * 1000L + 1;
    private float m_syncTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        m_peers.ForEach(p => p.m_socket.Close());
        m_peers.Clear();
    }

    // The role, and the admin and ban lists in the game root (created empty if missing).
    public void Setup(bool server, bool dedicated, string gameRoot)
    {
        m_isServer = server;
        m_isDedicated = dedicated;
        m_adminList = new SyncedList(Path.Combine(gameRoot, "adminlist.txt"));
        m_bannedList = new SyncedList(Path.Combine(gameRoot, "bannedlist.txt"));
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    // Null on the server and in single player; a client's connection to the server otherwise.
    public ZRpc GetServerRPC() => !m_isServer && m_peers.Count > 0 ? m_peers[0].m_rpc : null;

    // Server: a client connected on this socket; a banned id is refused and the socket closed.
    public ZNetPeer AcceptPeer(ISocket socket, string playerName)
    {
        if (IsBanned(socket.GetHostName()))
        {
            new ZRpc(socket).Invoke("Error", "banned");
            socket.Close();
            return null;
        }
        var peer = new ZNetPeer(socket, false) { m_uid = m_nextUid++, m_playerName = playerName ?? "" };
        m_peers.Add(peer);
        OnNewConnection(peer);
        SendSync(peer);
        return peer;
    }

    // Client: the connection to the server.
    public ZNetPeer ConnectToServer(ISocket socket)
    {
        var peer = new ZNetPeer(socket, true) { m_uid = 1, m_playerName = "Server" };
        m_peers.Add(peer);
        OnNewConnection(peer);
        SendPlayerUpdate();
        return peer;
    }

    // The game's own calls on a new connection.
    [MethodImpl(NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        if (m_isServer)
        {
            peer.m_rpc.Register<ZPackage>("PlayerUpdate", (rpc, pkg) => RPC_PlayerUpdate(peer, pkg));
            peer.m_rpc.Register<ZPackage>("ChatMessage", (rpc, pkg) => DistributeChat((Talker.Type)pkg.ReadInt(), pkg.ReadString(), pkg.ReadVector3(),
                new UserInfo { Name = peer.m_playerName, UserId = new PlatformUserID(peer.m_socket.GetHostName()) }));
            return;
        }
        peer.m_rpc.Register<ZPackage>("ServerSync", (rpc, pkg) => RPC_ServerSync(pkg));
        peer.m_rpc.Register<ZPackage>("ChatRelay", (rpc, pkg) => Chat.instance?.OnNewChatMessage(ReadChat(pkg)));
        peer.m_rpc.Register<string>("Error", (rpc, reason) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Disconnected: " + reason));
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected())
            {
                Disconnect(peer);
            }
        }
        m_syncTimer += Time.deltaTime;
        if (m_syncTimer >= m_syncInterval)
        {
            m_syncTimer = 0f;
            if (m_isServer)
            {
                m_peers.ForEach(SendSync);
            }
            else
            {
                SendPlayerUpdate();
            }
        }
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
        {
            return;
        }
        peer.m_socket.Close();
        if (m_isServer)
        {
            ZNetScene.instance?.RemovePlayerProxy(peer.m_characterID);
            return;
        }
        m_serverPlayers.Clear();
        m_adminFromServer = false;
        ZNetScene.instance?.SyncPlayerProxies(m_serverPlayers);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Disconnected from server");
    }

    // Closes and removes the peer with this host name or player name.
    public void Kick(string user)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_socket.GetHostName() == user)
            ?? m_peers.Find(p => string.Equals(p.m_playerName, user, StringComparison.OrdinalIgnoreCase));
        if (peer != null)
        {
            peer.m_rpc.Invoke("Error", "kicked");
            Disconnect(peer);
        }
    }

    public void Ban(string user) => m_bannedList?.Add(user);
    public void Unban(string user) => m_bannedList?.Remove(user);
    public bool IsAdmin(string hostId) => m_adminList != null && m_adminList.Contains(hostId);
    public List<string> GetAdminList() => m_adminList?.GetList() ?? new List<string>();
    public List<string> GetBanList() => m_bannedList?.GetList() ?? new List<string>();
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_adminFromServer;

    // A ban listed with or without its "<platform>_" prefix matches.
    public bool IsBanned(string hostId)
        => m_bannedList != null && (m_bannedList.Contains(hostId) || m_bannedList.Contains(new PlatformUserID(hostId).m_userID));

    // Server: the local player (unless dedicated) and every peer. Client: the list the server sent.
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer)
        {
            return new List<PlayerInfo>(m_serverPlayers);
        }
        var list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (!m_isDedicated && local != null)
        {
            string id = PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? "";
            list.Add(MakeInfo(local.GetPlayerName(), id, local.GetZDOID(), local.transform.position, m_publicReferencePosition));
        }
        foreach (ZNetPeer p in m_peers)
        {
            list.Add(MakeInfo(p.m_playerName, p.m_socket.GetHostName(), p.m_characterID, p.m_refPos, p.m_publicRefPos));
        }
        return list;
    }

    private static PlayerInfo MakeInfo(string name, string host, ZDOID id, Vector3 pos, bool pub) => new PlayerInfo
    {
        m_name = name,
        m_host = host,
        m_characterID = id,
        m_position = pub ? pos : Vector3.zero,
        m_publicPosition = pub,
        m_userInfo = new UserInfo { Name = name, UserId = new PlatformUserID(host) },
    };

    public static bool TryGetPlayerByPlatformUserID(PlatformUserID id, out PlayerInfo info)
    {
        info = default;
        foreach (PlayerInfo p in instance != null ? instance.GetPlayerList() : new List<PlayerInfo>())
        {
            if (p.m_userInfo.UserId == id)
            {
                info = p;
                return true;
            }
        }
        return false;
    }

    private void SendPlayerUpdate()
    {
        Player local = Player.m_localPlayer;
        if (GetServerRPC() == null || local == null)
        {
            return;
        }
        var pkg = new ZPackage();
        pkg.Write(local.GetPlayerName());
        pkg.Write(local.GetZDOID());
        pkg.Write(local.transform.position);
        pkg.Write(m_publicReferencePosition);
        GetServerRPC().Invoke("PlayerUpdate", pkg);
    }

    private void RPC_PlayerUpdate(ZNetPeer peer, ZPackage pkg)
    {
        string name = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_publicRefPos = pkg.ReadBool();
        peer.m_playerName = string.IsNullOrEmpty(peer.m_playerName) ? name : peer.m_playerName;
        ZNetScene.instance?.SyncPlayerProxy(peer.m_characterID, peer.m_playerName, peer.m_refPos);
    }

    private void SendSync(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        pkg.Write(IsAdmin(peer.m_socket.GetHostName()));
        pkg.Write(m_netTime);
        List<string> keys = ZoneSystem.instance?.GetGlobalKeys() ?? new List<string>();
        pkg.Write(keys.Count);
        keys.ForEach(pkg.Write);
        RandomEvent ev = RandEventSystem.instance?.GetCurrentRandomEvent();
        pkg.Write(ev?.m_name ?? "");
        pkg.Write(ev?.m_pos ?? Vector3.zero);
        pkg.Write(ev?.m_time ?? 0f);
        List<PlayerInfo> players = GetPlayerList();
        pkg.Write(players.Count);
        foreach (PlayerInfo p in players)
        {
            pkg.Write(p.m_name);
            pkg.Write(p.m_host);
            pkg.Write(p.m_characterID);
            pkg.Write(p.m_position);
            pkg.Write(p.m_publicPosition);
        }
        peer.m_rpc.Invoke("ServerSync", pkg);
    }

    private void RPC_ServerSync(ZPackage pkg)
    {
        m_adminFromServer = pkg.ReadBool();
        m_netTime = pkg.ReadDouble();
        var keys = new List<string>();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            keys.Add(pkg.ReadString());
        }
        ZoneSystem.instance?.SetGlobalKeys(keys);
        RandEventSystem.instance?.SetEventFromServer(pkg.ReadString(), pkg.ReadVector3(), pkg.ReadSingle());
        var players = new List<PlayerInfo>();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            players.Add(MakeInfo(pkg.ReadString(), pkg.ReadString(), pkg.ReadZDOID(), pkg.ReadVector3(), pkg.ReadBool()));
        }
        m_serverPlayers = players;
        ZNetScene.instance?.SyncPlayerProxies(players);
    }

    // Chat from the local player: a client hands it to the server; the server shows it and relays it to every client.
    public void SendChat(Talker.Type type, string text, Vector3 pos, UserInfo user)
    {
        if (m_isServer)
        {
            DistributeChat(type, text, pos, user);
            return;
        }
        var pkg = new ZPackage();
        pkg.Write((int)type);
        pkg.Write(text);
        pkg.Write(pos);
        GetServerRPC()?.Invoke("ChatMessage", pkg);
    }

    private void DistributeChat(Talker.Type type, string text, Vector3 pos, UserInfo user)
    {
        var pkg = new ZPackage();
        pkg.Write((int)type);
        pkg.Write(text);
        pkg.Write(pos);
        pkg.Write(user.Name);
        pkg.Write(user.UserId.ToString());
        m_peers.ForEach(p => p.m_rpc.Invoke("ChatRelay", pkg));
        pkg.SetPos(0);
        Chat.instance?.OnNewChatMessage(ReadChat(pkg));
    }

    private static Chat.ChatMessage ReadChat(ZPackage pkg) => new Chat.ChatMessage
    {
        m_type = (Talker.Type)pkg.ReadInt(),
        m_text = pkg.ReadString(),
        m_position = pkg.ReadVector3(),
        m_user = new UserInfo { Name = pkg.ReadString(), UserId = new PlatformUserID(pkg.ReadString()) },
    };
}

public static class Version
{
    public const uint c_networkVersion = 40;

    /// <summary>
    /// This stub returns a fixed string, where Valheim builds the string from its version numbers.
    /// </summary>
    public static string GetVersionString() => "0.220.5 (stand-in)";
}
