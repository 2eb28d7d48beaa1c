// Stand-in for the game's own types (Minimap, ZNet, ZRpc, ZPackage, Player, Hud, Ship...) and for
// Splatform's PlatformUserID, which no registry serves. Only the members that the plug-in and the host
// example call. The network is real: a server on this machine and its clients talk over TCP, each
// named call carrying its arguments in a ZPackage, and every handler runs in ZNet.Update, on the main
// thread. Methods that the plug-in patches are never inlined, so that the patches take effect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        /// <summary>Reads "Platform_id", as ToString writes it.</summary>
        public static bool TryParse(string text, out PlatformUserID id)
        {
            int sep = (text ?? "").IndexOf('_');
            id = sep > 0 && sep < text.Length - 1 ? new PlatformUserID(text.Substring(0, sep), text.Substring(sep + 1)) : default;
            return sep > 0 && sep < text.Length - 1;
        }

        public override string ToString()
        {
            return m_platform == null ? "" : m_platform + "_" + m_userID;
        }
    }
}

public static class ZLog
{
    public static void Log(string text)
    {
        System.Console.WriteLine("[Game] " + text);
    }
}

public class UserInfo
{
    public static UserInfo m_localUser = new UserInfo();
    public PlatformUserID m_id;
    public string m_displayName = "";

    public PlatformUserID UserId { get { return m_id; } }

    public static UserInfo GetLocalUser()
    {
        return m_localUser;
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object other) { return other is ZDOID id && id == this; }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>The saved state of a net object: it stays while the object itself unloads.</summary>
public class ZDO
{
    private static readonly long SessionID = new System.Random().NextInt64(1L, 1L << 30);
    private static uint _nextID;

    public ZDOID m_uid = new ZDOID(SessionID, ++_nextID);
    public string m_prefab = "";
    public string m_name = "";
    public Vector3 m_position;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    /// <summary>A received package: read from its start.</summary>
    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() { return m_stream.ToArray(); }

    // One position for writing and reading, as in a stream: a package written here is read
    // from its start only after SetPos(0).
    public void SetPos(int pos) { m_stream.Position = pos; }

    public void Write(int value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(float value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value ?? ""); }

    public void Write(Vector3 value)
    {
        m_writer.Write(value.x);
        m_writer.Write(value.y);
        m_writer.Write(value.z);
    }

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
    public ZPackage ReadPackage() { return new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32())); }
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage package);
    ZPackage Recv();
    void Close();
}

/// <summary>A TCP connection carrying packages, each after its length.</summary>
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly List<byte> m_received = new List<byte>();
    private bool m_closed;
    public string m_hostName;

    public ZSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_hostName = hostName;
    }

    public string GetHostName() { return m_hostName; }
    public bool IsConnected() { return !m_closed; }

    public void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        try
        {
            NetworkStream stream = m_client.GetStream();
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            m_closed = true;
        }
    }

    public ZPackage Recv()
    {
        try
        {
            while (m_client.Available > 0)
            {
                byte[] buffer = new byte[m_client.Available];
                int read = m_client.GetStream().Read(buffer, 0, buffer.Length);
                m_received.AddRange(new ArraySegment<byte>(buffer, 0, read));
            }
            if (m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0) m_closed = true;
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            m_closed = true;
        }
        if (m_received.Count < 4) return null;
        int length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray(), 0);
        if (m_received.Count < 4 + length) return null;
        ZPackage package = new ZPackage(m_received.GetRange(4, length).ToArray());
        m_received.RemoveRange(0, 4 + length);
        return package;
    }

    public void Close()
    {
        m_closed = true;
        m_client.Close();
    }
}

/// <summary>Named calls to the other end of a socket, their arguments in a package.</summary>
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZPackage>> m_functions = new Dictionary<string, Action<ZPackage>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() { return m_socket; }

    public void Register(string name, Action<ZRpc> f) { m_functions[name] = p => f(this); }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name] = p => f(this, Read<T>(p)); }

    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
    {
        m_functions[name] = p => f(this, Read<T>(p), Read<U>(p));
    }

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f)
    {
        m_functions[name] = p => f(this, Read<T>(p), Read<U>(p), Read<V>(p));
    }

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage package = new ZPackage();
        package.Write(method);
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int i: package.Write(i); break;
                case long l: package.Write(l); break;
                case float f: package.Write(f); break;
                case bool b: package.Write(b); break;
                case string s: package.Write(s); break;
                case Vector3 v: package.Write(v); break;
                case ZPackage p: package.Write(p); break;
                default: throw new ArgumentException("Cannot send a " + parameter?.GetType().Name + " in " + method);
            }
        }
        m_socket.Send(package);
    }

    /// <summary>Runs the call's handler; a call that nobody registered is dropped.</summary>
    internal void Receive(ZPackage package)
    {
        if (m_functions.TryGetValue(package.ReadString(), out Action<ZPackage> function)) function(package);
    }

    private static T Read<T>(ZPackage package)
    {
        Type type = typeof(T);
        object value = type == typeof(int) ? package.ReadInt()
            : type == typeof(long) ? package.ReadLong()
            : type == typeof(float) ? package.ReadSingle()
            : type == typeof(bool) ? package.ReadBool()
            : type == typeof(string) ? package.ReadString()
            : type == typeof(Vector3) ? package.ReadVector3()
            : (object)package.ReadPackage();
        return (T)value;
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public string m_playerName;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public UserInfo m_userInfo;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public enum ConnectionStatus { Connected, ErrorConnectFailed, ErrorDisconnected }

    public static ZNet instance;

    // How the host starts the game: the server on this machine, or a client of it.
    public static bool m_isServer;
    public static string m_serverHost = "localhost";
    public static int m_serverPort = 2456;
    public static string m_worldName = "";
    public static List<string> m_adminList = new List<string>();
    public static bool m_publicReferencePosition = true;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private TcpListener m_listener;
    private ConnectionStatus m_connectionStatus;
    private bool m_isAdmin;
    private float m_nextSync;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_isServer)
        {
            m_listener = new TcpListener(Dns.GetHostAddresses(m_serverHost)[0], m_serverPort);
            m_listener.Start();
            m_serverPort = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            m_connectionStatus = ConnectionStatus.Connected;
            ZLog.Log("Server of world " + m_worldName + " listening on " + m_serverHost + ":" + m_serverPort);
            return;
        }
        try
        {
            TcpClient client = new TcpClient();
            client.Connect(m_serverHost, m_serverPort);
            m_connectionStatus = ConnectionStatus.Connected;
            AddPeer(new ZNetPeer(new ZSocket(client, m_serverHost)));
        }
        catch (SocketException)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            ZLog.Log("Could not connect to a server on " + m_serverHost + ":" + m_serverPort);
        }
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        if (instance == this) instance = null;
    }

    private void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        if (m_isServer)
        {
            peer.m_rpc.Register<string, string>("PeerInfo", RPC_PeerInfo);
            peer.m_rpc.Register<ZPackage>("PlayerUpdate", RPC_PlayerUpdate);
            return;
        }
        peer.m_rpc.Register<string, bool>("ServerInfo", RPC_ServerInfo);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Invoke("PeerInfo", UserInfo.GetLocalUser().UserId.ToString(), UserInfo.GetLocalUser().m_displayName);
    }

    private ZNetPeer PeerOf(ZRpc rpc)
    {
        return m_peers.Find(peer => peer.m_rpc == rpc);
    }

    private void RPC_PeerInfo(ZRpc rpc, string userID, string name)
    {
        ZNetPeer peer = PeerOf(rpc);
        ((ZSocket)peer.m_socket).m_hostName = userID;
        peer.m_playerName = name;
        ZLog.Log(name + " (" + userID + ") joined");
        rpc.Invoke("ServerInfo", m_worldName, m_adminList.Contains(userID));
    }

    private void RPC_ServerInfo(ZRpc rpc, string worldName, bool admin)
    {
        m_worldName = worldName;
        m_isAdmin = admin;
        ZLog.Log("Joined world " + worldName + (admin ? " as an admin" : ""));
    }

    private void RPC_PlayerUpdate(ZRpc rpc, ZPackage package)
    {
        ZNetPeer peer = PeerOf(rpc);
        peer.m_refPos = package.ReadVector3();
        peer.m_publicRefPos = package.ReadBool();
        peer.m_characterID = new ZDOID(package.ReadLong(), (uint)package.ReadInt());
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage package)
    {
        List<PlayerInfo> players = new List<PlayerInfo>();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            PlayerInfo info = new PlayerInfo { m_name = package.ReadString(), m_userInfo = new UserInfo() };
            PlatformUserID.TryParse(package.ReadString(), out info.m_userInfo.m_id);
            info.m_characterID = new ZDOID(package.ReadLong(), (uint)package.ReadInt());
            info.m_publicPosition = package.ReadBool();
            info.m_position = package.ReadVector3();
            players.Add(info);
        }
        m_players = players;
    }

    private void Update()
    {
        while (m_isServer && m_listener.Pending())
            AddPeer(new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient(), "")));

        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            for (ZPackage package = peer.m_socket.Recv(); package != null; package = peer.m_socket.Recv())
            {
                try
                {
                    peer.m_rpc.Receive(package);
                }
                catch (Exception e)
                {
                    ZLog.Log("Exception in a call from " + peer.m_socket.GetHostName() + ": " + e);
                }
            }
            if (peer.m_socket.IsConnected()) continue;
            m_peers.Remove(peer);
            peer.m_socket.Close();
            ZLog.Log(m_isServer ? (peer.m_playerName ?? "A client") + " left" : "The server closed the connection");
            if (!m_isServer) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        }

        if (Time.time < m_nextSync) return;
        m_nextSync = Time.time + 0.25f;
        if (m_isServer)
        {
            List<PlayerInfo> players = GetPlayerList();
            ZPackage package = new ZPackage();
            package.Write(players.Count);
            foreach (PlayerInfo info in players)
            {
                package.Write(info.m_name);
                package.Write(info.m_userInfo.m_id.ToString());
                package.Write(info.m_characterID.UserID);
                package.Write((int)info.m_characterID.ID);
                package.Write(info.m_publicPosition);
                package.Write(info.m_position);
            }
            foreach (ZNetPeer peer in m_peers) peer.m_rpc.Invoke("PlayerList", package);
        }
        else if (Player.m_localPlayer && GetServerRPC() != null)
        {
            ZPackage package = new ZPackage();
            package.Write(Player.m_localPlayer.transform.position);
            package.Write(m_publicReferencePosition);
            package.Write(Player.m_localPlayer.GetZDOID().UserID);
            package.Write((int)Player.m_localPlayer.GetZDOID().ID);
            GetServerRPC().Invoke("PlayerUpdate", package);
        }
    }

    public bool IsServer() { return m_isServer; }
    public string GetWorldName() { return m_worldName; }
    public ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZRpc GetServerRPC() { return m_isServer || m_peers.Count == 0 ? null : m_peers[0].m_rpc; }
    public List<string> GetAdminList() { return m_isServer ? m_adminList : new List<string>(); }
    public bool LocalPlayerIsAdminOrHost() { return m_isServer || m_isAdmin; }

    /// <summary>The server's own player and every client that said who it is; a client has the server's copy.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return m_players;
        List<PlayerInfo> players = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (local)
            players.Add(Info(UserInfo.GetLocalUser(), local.GetZDOID(), m_publicReferencePosition, local.transform.position));
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_playerName == null) continue;
            UserInfo user = new UserInfo { m_displayName = peer.m_playerName };
            PlatformUserID.TryParse(peer.m_socket.GetHostName(), out user.m_id);
            players.Add(Info(user, peer.m_characterID, peer.m_publicRefPos, peer.m_refPos));
        }
        return players;
    }

    private static PlayerInfo Info(UserInfo user, ZDOID character, bool isPublic, Vector3 position)
    {
        return new PlayerInfo
        {
            m_name = user.m_displayName, m_userInfo = user, m_characterID = character,
            m_publicPosition = isPublic, m_position = isPublic ? position : Vector3.zero
        };
    }
}

/// <summary>The net objects of the world: each loads near the player and unloads far from it, its ZDO kept.</summary>
public class ZNetScene : MonoBehaviour
{
    public const float ActiveDistance = 100f;
    public static ZNetScene instance;

    private readonly List<ZDO> m_zdos = new List<ZDO>();
    private readonly Dictionary<ZDO, GameObject> m_instances = new Dictionary<ZDO, GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A new net object: a "thing", a "ship" or a "location".</summary>
    public void AddObject(string prefab, string name, Vector3 position)
    {
        m_zdos.Add(new ZDO { m_prefab = prefab, m_name = name, m_position = position });
    }

    public GameObject FindNearest(string name, Vector3 point)
    {
        GameObject best = null;
        foreach (KeyValuePair<ZDO, GameObject> pair in m_instances)
            if (pair.Key.m_name == name && (!best || Utils.DistanceXZ(pair.Key.m_position, point) < Utils.DistanceXZ(best.transform.position, point)))
                best = pair.Value;
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
        {
            m_zdos.Remove(zdo);
            m_instances.Remove(zdo);
        }
        Object.Destroy(go);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (ZDO zdo in m_zdos)
        {
            m_instances.TryGetValue(zdo, out GameObject go);
            if (go) zdo.m_position = go.transform.position;
            bool near = Utils.DistanceXZ(zdo.m_position, player.transform.position) < ActiveDistance;
            if (near && !go)
            {
                m_instances[zdo] = Create(zdo);
            }
            else if (!near && go)
            {
                Object.Destroy(go);
                m_instances.Remove(zdo);
            }
        }
    }

    private static GameObject Create(ZDO zdo)
    {
        GameObject go = new GameObject((zdo.m_prefab == "location" ? "LocationProxy" : zdo.m_name) + "(Clone)");
        go.transform.position = zdo.m_position;
        go.AddComponent<ZNetView>().m_zdo = zdo;
        GameObject body = go;
        if (zdo.m_prefab == "location")
        {
            body = new GameObject(zdo.m_name + "(Clone)");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<Location>();
        }
        SphereCollider collider = body.AddComponent<SphereCollider>();
        collider.center = Vector3.up;
        collider.radius = zdo.m_prefab == "ship" ? 3f : 1f;
        body.layer = LayerMask.NameToLayer(zdo.m_prefab == "ship" ? "vehicle" : zdo.m_prefab == "thing" ? "item" : "Default");
        if (zdo.m_prefab == "thing") go.AddComponent<HoverText>().m_text = zdo.m_name;
        if (zdo.m_prefab != "ship") return go;
        go.AddComponent<Piece>().m_name = zdo.m_name;
        go.AddComponent<Ship>();
        return go;
    }
}

public interface Hoverable
{
    string GetHoverName();
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverName() { return m_text; }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class Ship : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> m_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;

    private void Awake() { m_allLocations.Add(this); }
    private void OnDestroy() { m_allLocations.Remove(this); }

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in m_allLocations)
            if (Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius) return location;
        return null;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea,
        Hildir1, Hildir2, Hildir3
    }

    public struct SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public static bool m_largeMapOpen;

    public List<SpriteData> m_icons = new List<SpriteData>();
    public GameObject m_pinNamePrefab;
    public List<PinData> m_pins = new List<PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    private List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    private PinData m_namePin;
    private RectTransform m_pinRoot;

    // The map's screen is in meters: a point on it is the world's x and z.
    private float PinInteractRadius { get { return 5f; } }

    private void Awake()
    {
        instance = this;
        foreach (PinType type in Enum.GetValues<PinType>())
        {
            // Every pin type gets a blank 32x32 sprite here, where the game's minimap gives each
            // type a drawn icon.
            Sprite blank = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            blank.name = type.ToString();
            m_icons.Add(new SpriteData { m_name = type, m_icon = blank });
        }
        m_pinNamePrefab = new GameObject("PinNamePrefab", typeof(RectTransform));
        m_pinNamePrefab.transform.SetParent(transform, false);
        GameObject label = new GameObject("Name", typeof(RectTransform), typeof(TMP_Text));
        label.transform.SetParent(m_pinNamePrefab.transform, false);
        m_pinNamePrefab.SetActive(false);
        m_pinRoot = (RectTransform)new GameObject("PinRoot", typeof(RectTransform)).transform;
        m_pinRoot.SetParent(transform, false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() { return m_largeMapOpen; }

    private Sprite GetSprite(PinType type)
    {
        return m_icons.Find(x => x.m_name == type).m_icon;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_type = type, m_name = name ?? "", m_pos = pos, m_icon = GetSprite(type), m_save = save,
            m_checked = isChecked, m_ownerID = ownerID, m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public PinData GetClosestPin(Vector3 pos, float radius, bool savedOnly)
    {
        PinData best = null;
        foreach (PinData pin in m_pins)
            if ((pin.m_save || !savedOnly) && Utils.DistanceXZ(pos, pin.m_pos) < radius &&
                (best == null || Utils.DistanceXZ(pos, pin.m_pos) < Utils.DistanceXZ(pos, best.m_pos)))
                best = pin;
        return best;
    }

    /// <summary>Shows the name box for a pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPinNameInput(PinData pin)
    {
        m_namePin = pin;
    }

    /// <summary>The name typed into the name box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPinTextEntered(string text)
    {
        if (m_namePin != null) m_namePin.m_name = text ?? "";
        m_namePin = null;
    }

    private Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        return new Vector3(screen.x, 0f, screen.y);
    }

    /// <summary>A click on the map checks or unchecks the nearest saved pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius, true);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    private void Update()
    {
        UpdatePins();
    }

    /// <summary>An icon and a name label for each pin, and a pin for each other player who shares their position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins) ShowPin(pin);
        m_tempPlayerInfo.Clear();
        Player local = Player.m_localPlayer;
        if (ZNet.instance)
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (info.m_publicPosition && (!local || info.m_characterID != local.GetZDOID())) m_tempPlayerInfo.Add(info);
        while (m_playerPins.Count > m_tempPlayerInfo.Count)
        {
            DestroyPinMarker(m_playerPins[m_playerPins.Count - 1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        for (int i = 0; i < m_tempPlayerInfo.Count; i++)
        {
            if (i == m_playerPins.Count) m_playerPins.Add(new PinData { m_type = PinType.Player, m_icon = GetSprite(PinType.Player) });
            m_playerPins[i].m_name = m_tempPlayerInfo[i].m_name;
            m_playerPins[i].m_pos = m_tempPlayerInfo[i].m_position;
            ShowPin(m_playerPins[i]);
        }
    }

    private void ShowPin(PinData pin)
    {
        if (pin.m_uiElement == null)
        {
            GameObject icon = new GameObject("Pin", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(m_pinRoot, false);
            pin.m_uiElement = (RectTransform)icon.transform;
            pin.m_uiElement.sizeDelta = new Vector2(32f, 32f);
            pin.m_iconElement = icon.GetComponent<Image>();
            GameObject nameObject = Instantiate(m_pinNamePrefab, m_pinRoot);
            nameObject.SetActive(true);
            pin.m_NamePinData = new PinNameData { PinNameText = nameObject.GetComponentInChildren<TMP_Text>() };
        }
        pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z);
        pin.m_iconElement.sprite = pin.m_icon;
        pin.m_iconElement.color = Color.white;
        TMP_Text label = pin.m_NamePinData.PinNameText;
        ((RectTransform)label.transform.parent).anchoredPosition = pin.m_uiElement.anchoredPosition - new Vector2(0f, 24f);
        label.text = Localization.instance.Localize(pin.m_name);
        label.color = Color.white;
    }

    private static void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData != null) Destroy(pin.m_NamePinData.PinNameText.transform.parent.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_NamePinData = null;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance = new MessageHud();

    public void ShowMessage(MessageType type, string text)
    {
        // This only writes the message to standard output; the game's message HUD shows it on
        // screen.
        System.Console.WriteLine("[Message " + type + "] " + text);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void Awake()
    {
        m_localPlayer = this;
        gameObject.AddComponent<ZNetView>().m_zdo = new ZDO();
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public ZDOID GetZDOID() { return GetComponent<ZNetView>().GetZDO().m_uid; }

    public void Message(MessageHud.MessageType type, string msg)
    {
        MessageHud.instance.ShowMessage(type, msg);
    }

    // The game's own keys; while a text input is visible, keys are typing and do nothing here.
    private void Update()
    {
        if (TextInput.IsVisible()) return;
        if (Input.GetKeyDown(KeyCode.Return)) Chat.instance.m_focus = !Chat.instance.m_focus;
        if (Input.GetKeyDown(KeyCode.F5)) Console.m_visible = !Console.m_visible;
        if (Input.GetKeyDown(KeyCode.Tab)) InventoryGui.m_visible = !InventoryGui.m_visible;
        if (Input.GetKeyDown(KeyCode.M)) Minimap.m_largeMapOpen = !Minimap.m_largeMapOpen;
        if (Input.GetKeyDown(KeyCode.Escape)) Menu.m_visible = !Menu.m_visible;
    }
}

/// <summary>The camera looks the way the player looks, from the height of its eyes.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This is always false here, unlike the game's camera, which returns true while free-fly mode
    /// is on.
    /// </summary>
    public static bool InFreeFly() { return false; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        transform.position = player.transform.position + Vector3.up;
        transform.eulerAngles = player.transform.eulerAngles;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

/// <summary>The player's map of one world, kept in a file: its saved pins and the last death point.</summary>
public class PlayerProfile
{
    private readonly string m_filename;
    private Vector3 m_deathPoint;

    public PlayerProfile(string filename)
    {
        m_filename = filename;
    }

    public Vector3 GetDeathPoint() { return m_deathPoint; }
    public void SetDeathPoint(Vector3 point) { m_deathPoint = point; }

    public void LoadMapData(Minimap map)
    {
        if (!File.Exists(m_filename)) return;
        foreach (string line in File.ReadAllLines(m_filename))
        {
            string[] p = line.Split('|', 7);
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (p[0] == "death" && p.Length == 4)
                m_deathPoint = new Vector3(float.Parse(p[1], ci), float.Parse(p[2], ci), float.Parse(p[3], ci));
            else if (p[0] == "pin" && p.Length == 7)
                map.AddPin(new Vector3(float.Parse(p[2], ci), float.Parse(p[3], ci), float.Parse(p[4], ci)),
                    (Minimap.PinType)int.Parse(p[1], ci), p[6], true, p[5] == "1");
        }
    }

    public void SaveMapData(Minimap map)
    {
        List<string> lines = new List<string> { string.Format(CultureInfo.InvariantCulture, "death|{0:R}|{1:R}|{2:R}", m_deathPoint.x, m_deathPoint.y, m_deathPoint.z) };
        foreach (Minimap.PinData pin in map.m_pins)
            if (pin.m_save)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "pin|{0}|{1:R}|{2:R}|{3:R}|{4}|{5}", (int)pin.m_type,
                    pin.m_pos.x, pin.m_pos.y, pin.m_pos.z, pin.m_checked ? 1 : 0, pin.m_name));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_filename)));
        File.WriteAllLines(m_filename, lines);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>The translations of "$token" words; none are loaded, so text stays as it is.</summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class ZInput
{
    public static Vector3 pointerPosition { get; set; }
}

public class Chat
{
    public static Chat instance = new Chat();
    public bool m_focus;

    public bool HasFocus() { return m_focus; }
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public class Terminal
{
    public static bool m_cheat;
}

public static class TextInput
{
    public static bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return m_visible; }
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}
