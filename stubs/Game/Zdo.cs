// Stand-in for the game's world objects: ZDOs with their values under string keys, their ids,
// and the manager that files them by zone.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the game's world objects in memory. An id pairs a session number with a counter, and
/// each object holds typed values in a dictionary under string keys. The manager keeps objects by
/// id and also in one list per zone, and SetPosition asks it to refile an object whose zone has
/// changed. A typed getter falls back to its default when the key is missing or holds another type.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() * 31 + (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// The keys of the values the game keeps on a ZDO.
public static class ZDOVars
{
    public static readonly string s_playerID = "playerID";
    public static readonly string s_creator = "creator";
    public static readonly string s_item = "item";
    public static readonly string s_tamed = "tamed";
    public static readonly string s_health = "health";
    public static readonly string s_maxHealth = "max_health";
    public static readonly string s_level = "level";
    public static readonly string s_patrol = "patrol";
    public static readonly string s_patrolPoint = "patrolPoint";
    public static readonly string s_overrideHoverName = "HoverName";
    // Alone: how many players struck it; followed by a player's name: whether that one did.
    public static readonly string s_attackers = "attackers";
}

public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    public bool Persistent;
    public ObjectType Type;
    public bool Distant;
    Vector3 _position;
    Quaternion _rotation;
    int _prefab;
    long _owner;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; _position = position; }

    public Vector3 GetPosition() => _position;

    // A ZDO that changes zone moves to that zone's list.
    public void SetPosition(Vector3 position)
    {
        var from = ZoneSystem.GetZone(_position);
        _position = position;
        ZDOMan.instance?.Refile(this, from);
    }

    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;

    public void Set(string key, int value) => Values[key] = value;
    public void Set(string key, long value) => Values[key] = value;
    public void Set(string key, float value) => Values[key] = value;
    public void Set(string key, bool value) => Values[key] = value;
    public void Set(string key, string value) => Values[key] = value;
    public void Set(string key, Vector3 value) => Values[key] = value;

    public string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);

    T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 65536 + y;
}

public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_flag;

    public SimulationDistance(int area, int distantArea, bool flag) { m_area = area; m_distantArea = distantArea; m_flag = flag; }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;

    public Action<ZDO> m_onZDODestroyed;
    readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    // One list per zone of the world, by ZoneSystem.SectorToIndex; read by reflection.
    readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.Sectors];
    static readonly long SessionID = new System.Random().Next(1, int.MaxValue);
    uint _nextId = 1;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => SessionID;

    public IEnumerable<ZDO> All() => _objects.Values;

    // Forgets every ZDO, without destroy events: a new world in the same process.
    public void Clear()
    {
        _objects.Clear();
        Array.Clear(m_objectsBySector, 0, m_objectsBySector.Length);
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(SessionID, _nextId++), position);
        zdo.SetPrefab(prefabHash);
        _objects[zdo.m_uid] = zdo;
        Sector(ZoneSystem.GetZone(position), true)?.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!_objects.Remove(zdo.m_uid)) return;
        Sector(ZoneSystem.GetZone(zdo.GetPosition()), false)?.Remove(zdo);
        m_onZDODestroyed?.Invoke(zdo);
    }

    // Adds the ZDOs of the zones within the distance's area around the zone.
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // Only the near square is gathered here: distantSectorObjects, m_distantArea and m_flag
        // are ignored, whereas the game also collects distant objects into the second list.
        for (var dx = -distance.m_area; dx <= distance.m_area; dx++)
            for (var dy = -distance.m_area; dy <= distance.m_area; dy++)
            {
                var list = Sector(new Vector2s(sector.x + dx, sector.y + dy), false);
                if (list != null) sectorObjects.AddRange(list);
            }
    }

    internal void Refile(ZDO zdo, Vector2s from)
    {
        var to = ZoneSystem.GetZone(zdo.GetPosition());
        if (!_objects.ContainsKey(zdo.m_uid) || from.Equals(to)) return;
        Sector(from, false)?.Remove(zdo);
        Sector(to, true)?.Add(zdo);
    }

    List<ZDO> Sector(Vector2s zone, bool create)
    {
        var i = ZoneSystem.SectorToIndex(zone).Sector;
        if (i >= m_objectsBySector.Length) return null;
        if (create && m_objectsBySector[i] == null) m_objectsBySector[i] = new List<ZDO>();
        return m_objectsBySector[i];
    }
}
