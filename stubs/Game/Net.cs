// Stand-in for the game's dedicated server: network, world objects (ZDOs), zones and routed messages, all in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ZNet
{
    public static ZNet instance;

    private readonly string _worldName;
    private readonly bool _isServer;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    public ZNet(string worldName, bool isServer)
    {
        _worldName = worldName;
        _isServer = isServer;
        instance = this;
    }

    public bool IsServer() => _isServer;
    /// <summary>The connected players; the host adds a peer here when one joins.</summary>
    public List<ZNetPeer> GetPeers() => _peers;
    public string GetWorldName() => _worldName;
}

public interface ISocket
{
    /// <summary>The player's platform id, e.g. Steam_76561198000000000.</summary>
    string GetHostName();
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName;
    public ISocket m_socket;

    public ZNetPeer(long uid, string playerName, ZDOID characterID, string hostName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_characterID = characterID;
        m_socket = new Socket(hostName);
    }

    private sealed class Socket : ISocket
    {
        private readonly string _hostName;
        public Socket(string hostName) { _hostName = hostName; }
        public string GetHostName() => _hostName;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
    public bool IsNone() => this == None;
}

public readonly record struct Vector2i(int x, int y);

public static class ZDOVars
{
    public const string s_items = "items";
    public const string s_inUse = "inUse";
    public const string s_text = "text";
    public const string s_playerID = "playerID";
}

/// <summary>A world object's networked data; every change of data raises DataRevision.</summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<string, object> _data = new Dictionary<string, object>();
    private readonly Vector3 _position;
    private readonly int _prefab;
    private long _owner;

    internal ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid;
        _position = position;
        _prefab = prefab;
        _owner = owner;
    }

    public uint DataRevision { get; private set; }

    public string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => Get(key, defaultValue);
    public byte[] GetByteArray(string key, byte[] defaultValue = null) => Get(key, defaultValue);

    public void Set(string key, string value) => Put(key, value);
    public void Set(string key, int value) => Put(key, value);
    public void Set(string key, long value) => Put(key, value);
    public void Set(string key, byte[] value) => Put(key, value);

    public void SetOwner(long owner) => _owner = owner;
    public long GetOwner() => _owner;
    public Vector3 GetPosition() => _position;
    public int GetPrefab() => _prefab;

    private T Get<T>(string key, T defaultValue) => _data.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

    private void Put(string key, object value)
    {
        _data[key] = value;
        DataRevision++;
    }
}

/// <summary>The radius of zones around a zone that a search covers (area) and the ring beyond it (distantArea).</summary>
public readonly struct SimulationDistance
{
    public readonly int Area;
    public readonly int DistantArea;
    public readonly bool IncludeCenter;

    public SimulationDistance(int area, int distantArea, bool includeCenter)
    {
        Area = area;
        DistantArea = distantArea;
        IncludeCenter = includeCenter;
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;

    private readonly long _sessionID;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDOID> _toSend = new HashSet<ZDOID>();
    private static uint s_nextId; // ids stay unique across worlds made in one process

    public ZDOMan(long sessionID)
    {
        _sessionID = sessionID;
        instance = this;
    }

    /// <summary>The server's own owner id.</summary>
    public static long GetSessionID() => instance._sessionID;

    /// <summary>A new world object, owned by the server.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(_sessionID, ++s_nextId), position, prefab, _sessionID);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Queues the object for the next send to clients; this server has none connected by network.</summary>
    public void ForceSendZDO(ZDOID id)
    {
        if (_objects.ContainsKey(id)) _toSend.Add(id);
    }

    /// <summary>The objects of the zone and of the zones around it within the distance; the ring beyond goes to the second list.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects,
        List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in _objects.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (d == 0 && !distance.IncludeCenter) continue;
            if (d <= distance.Area) sectorObjects.Add(zdo);
            else if (d <= distance.Area + distance.DistantArea) distantSectorObjects?.Add(zdo);
        }
    }
}

public sealed class ZoneSystem
{
    public static ZoneSystem instance;

    public bool LocationsGenerated;
    private readonly List<string> _globalKeys = new List<string>();

    public ZoneSystem() { instance = this; }

    public List<string> GetGlobalKeys() => new List<string>(_globalKeys);

    /// <summary>Sets a world event key such as defeated_gdking.</summary>
    public void SetGlobalKey(string name)
    {
        if (!_globalKeys.Contains(name)) _globalKeys.Add(name);
    }

    /// <summary>Zones are 64 m squares centred on multiples of 64.</summary>
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
}

public sealed class ZNetScene
{
    public static ZNetScene instance;

    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public ZNetScene() { instance = this; }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that stays the same between runs (prefab ids).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

/// <summary>Messages to players; it keeps what each peer was sent.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly List<(long Peer, string Method, object[] Parameters)> _sent =
        new List<(long, string, object[])>();

    public ZRoutedRpc() { instance = this; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        _sent.Add((targetPeerID, methodName, parameters));

    /// <summary>The parameters of each call of the method that the peer was sent, in order.</summary>
    public List<object[]> SentTo(long peerID, string methodName) =>
        _sent.Where(s => s.Peer == peerID && s.Method == methodName).Select(s => s.Parameters).ToList();
}

public static class Game
{
    public static int m_worldLevel;
}
