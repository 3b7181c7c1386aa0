// Stand-in for the game's world: zones and their generation, locations, global keys, the
// world generator's biomes and heights, the prefabs by name and hash, and the components
// that tell prefabs apart.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ZoneSystem
{
    public const float ZoneSize = 64f;
    // Zones -Half..Half on each axis, a little past the ocean's edge.
    const int Half = 160;
    const int Width = 2 * Half + 1;
    public const int Sectors = Width * Width;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public readonly List<string> m_globalKeys = new List<string>();
    // Read by reflection.
    readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    public ZoneSystem() { instance = this; }

    public struct SectorIndex
    {
        public uint Sector;
    }

    public sealed class ZoneLocation
    {
        public string m_prefabName = "";
        public AssetReference m_prefab;
        // What the location puts in the world when its zone is generated: prefab and offset.
        public readonly List<KeyValuePair<string, Vector3>> m_objects = new List<KeyValuePair<string, Vector3>>();
    }

    public struct AssetReference
    {
        public string Name;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    // Zones are 64 m squares centred on multiples of 64.
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + ZoneSize / 2) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    // Past the end of the sector array for a zone outside the world.
    public static SectorIndex SectorToIndex(Vector2s zone)
    {
        int x = zone.x + Half, y = zone.y + Half;
        var inside = x >= 0 && x < Width && y >= 0 && y < Width;
        return new SectorIndex { Sector = inside ? (uint)(y * Width + x) : (uint)Sectors };
    }

    public List<string> GetGlobalKeys() => m_globalKeys;

    public bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    public IEnumerable<Vector2s> GeneratedZones() => m_generatedZones;

    // Generates a zone once: a location there that is not placed puts its objects in the world.
    public bool GenerateZone(Vector2s zone)
    {
        if (!m_generatedZones.Add(zone)) return false;
        if (m_locationInstances.TryGetValue(zone, out var li) && !li.m_placed)
        {
            foreach (var o in li.m_location.m_objects)
            {
                var at = new Vector3(li.m_position.x + o.Value.x, 0f, li.m_position.z + o.Value.z);
                at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + o.Value.y;
                ZDOMan.instance.CreateNewZDO(at, o.Key.GetStableHashCode());
            }
            li.m_placed = true;
            m_locationInstances[zone] = li;
        }
        return true;
    }
}

public static class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

// Biomes in rings of 1000 m around the centre, Meadows nearest, ocean past 8000 m; the ground
// stands 10 m above the water on land and 10 m below it in the ocean.
public sealed class WorldGenerator
{
    public static WorldGenerator instance;

    public WorldGenerator() { instance = this; }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        var d = Math.Sqrt(point.x * (double)point.x + point.z * (double)point.z);
        return d >= 8000d ? Heightmap.Biome.Ocean : (Heightmap.Biome)(1 + (int)(d / 1000d));
    }

    public float GetHeight(float x, float z) =>
        ZoneSystem.instance.m_waterLevel + (GetBiome(new Vector3(x, 0f, z)) == Heightmap.Biome.Ocean ? -10f : 10f);
}

public sealed class ZNetScene
{
    public static ZNetScene instance;

    readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();

    public ZNetScene() { instance = this; }

    public void AddPrefab(GameObject prefab) => _prefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => _prefabs.TryGetValue(hash, out var prefab) ? prefab : null;
}

public sealed class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public ZDO.ObjectType m_type;
    public bool m_distant;
}

public sealed class ObjectDB
{
    public static ObjectDB instance;

    public ObjectDB() { instance = this; }
}

public sealed class RandEventSystem
{
    public static RandEventSystem instance;

    // The running raid, if any.
    public object m_randomEvent;

    public RandEventSystem() { instance = this; }

    public object GetCurrentRandomEvent() => m_randomEvent;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public sealed class Player : MonoBehaviour { }
public sealed class Character : MonoBehaviour { }
public sealed class TombStone : MonoBehaviour { }
public sealed class ItemStand : MonoBehaviour { }
public sealed class Piece : MonoBehaviour { }
public sealed class Tameable : MonoBehaviour { }

public static class StringExtensionMethods
{
    // A hash that stays the same across runs and machines (FNV-1a over the UTF-16 units).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (var c in text)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
