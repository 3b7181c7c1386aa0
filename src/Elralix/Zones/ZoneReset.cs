using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Elralix.Zones
{
    // Clearing ZDOs of a zone in one act, at a command.
    //
    // The ZDO list of a sector is a non-public field (ZDOMan.m_objectsBySector),
    // read by reflection once per ZDOMan instance.
    public static class ZoneReset
    {
        static List<ZDO>[] _bySector;
        static ZDOMan _bySectorOwner;
        static HashSet<Vector2s> _generated;
        static ZoneSystem _generatedOwner;

        static HashSet<Vector2s> Generated
        {
            get
            {
                // The cached set belongs to one ZoneSystem instance; a new instance after a world
                // reload forces a fresh reflection read.
                if (_generated == null || _generatedOwner != ZoneSystem.instance)
                {
                    var f = typeof(ZoneSystem).GetField("m_generatedZones",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    _generated = (HashSet<Vector2s>) f?.GetValue(ZoneSystem.instance);
                    _generatedOwner = ZoneSystem.instance;
                    if (_generated == null)
                        throw new MissingFieldException("ZoneSystem.m_generatedZones");
                }
                return _generated;
            }
        }

        public static bool IsGenerated(Vector2s zone)
        {
            return Generated.Contains(zone);
        }

        public static List<ZDO> Objects(Vector2s zone)
        {
            // Same rule as Generated: the array is read again whenever ZDOMan.instance changes.
            if (_bySector == null || _bySectorOwner != ZDOMan.instance)
            {
                var f = typeof(ZDOMan).GetField("m_objectsBySector",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _bySector = (List<ZDO>[]) f?.GetValue(ZDOMan.instance);
                _bySectorOwner = ZDOMan.instance;
                if (_bySector == null)
                    throw new MissingFieldException("ZDOMan.m_objectsBySector");
            }
            var i = ZoneSystem.SectorToIndex(zone);
            // A sector index outside the array, or an empty slot, yields an empty list rather than
            // an exception.
            var sector = i.Sector < (uint) _bySector.Length ? _bySector[i.Sector] : null;
            if (sector == null)
                return new List<ZDO>();
            // A copy is returned so callers can destroy ZDOs while iterating without changing the
            // sector list under them.
            return new List<ZDO>(sector);
        }

        // Zones whose 64x64 m rectangle intersects the circle around center.
        public static List<Vector2s> ZonesInCircle(UnityEngine.Vector3 center, float radius)
        {
            var zones = new List<Vector2s>();
            // A negative radius is treated as zero, so only the center's zone can match.
            radius = UnityEngine.Mathf.Max(0, radius);
            var lo = ZoneSystem.GetZone(new UnityEngine.Vector3(
                center.x - radius, 0, center.z - radius));
            var hi = ZoneSystem.GetZone(new UnityEngine.Vector3(
                center.x + radius, 0, center.z + radius));
            for (var x = lo.x; x <= hi.x; x++)
                for (var y = lo.y; y <= hi.y; y++)
                {
                    var pos = ZoneSystem.GetZonePos(new Vector2s(x, y));
                    // Distance from the center to the nearest edge of a 64 m zone whose position
                    // is its middle; zero when the center lies inside along that axis.
                    float dx = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.Abs(
                        center.x - pos.x) - 32);
                    float dz = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.Abs(
                        center.z - pos.z) - 32);
                    if (dx * dx + dz * dz <= radius * radius)
                        zones.Add(new Vector2s(x, y));
                }
            return zones;
        }

        // Take ownership first, then destroy the ZDO.
        public static void Destroy(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        public static bool IsPlayer(ZDO zdo) { return KindOf(zdo.GetPrefab()) == Kind.Player; }
        public static bool IsPlayerThing(ZDO zdo) { switch (KindOf(zdo.GetPrefab()))
        {
            // A piece counts only when it has a creator, which marks it as player-built.
            case Kind.Piece: return zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
            case Kind.Player: case Kind.Tombstone: return true;
            case Kind.ItemStand: return zdo.GetInt(ZDOVars.s_item, 0) != 0;
            case Kind.Character: return zdo.GetBool(ZDOVars.s_tamed);
            default: return false; } }
        public static bool AnyPlayerThing(IEnumerable<Vector2s> zones)
        {
            return zones.Any(z => Objects(z).Any(IsPlayerThing));
        }

        // Prefab class per prefab hash, resolved once per hash.
        static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();

        enum Kind { Other, Player, Piece, Tombstone, ItemStand, Character }

        // A resolve per ZDO would look up the prefab of thousands of objects
        // each time, so the class of a prefab hash is remembered.
        static Kind KindOf(int hash)
        {
            Kind k;
            if (!Kinds.TryGetValue(hash, out k))
            {
                var prefab = ZNetScene.instance.GetPrefab(hash);
                // Order matters: an item stand that is also a piece is classified as a piece, and
                // Player is tested before Character.
                k = prefab == null ? Kind.Other
                    : prefab.GetComponent<Player>() != null ? Kind.Player
                    : prefab.GetComponent<TombStone>() != null ? Kind.Tombstone
                    : prefab.GetComponent<ItemStand>() != null
                        && prefab.GetComponent<Piece>() == null ? Kind.ItemStand
                    : prefab.GetComponent<Piece>() != null ? Kind.Piece
                    : prefab.GetComponent<Character>() != null ? Kind.Character
                    : Kind.Other;
                Kinds[hash] = k;
            }
            return k;
        }

        // One pass over the zones classifies their ZDOs: Wait (live players,
        // tombstones), Keep (structures of players), not blocking otherwise.
        // An optional wait predicate returns Wait.
        public static ZoneBlock Check(IEnumerable<Vector2s> zones,
            Func<ZDO, bool> waitFor, out ZDO blocker)
        {
            var result = ZoneBlock.None;
            blocker = null;
            foreach (var z in zones)
                foreach (var zdo in Objects(z))
                {
                    var block = BlockOf(zdo, waitFor);
                    // Keep is the highest value, so the scan stops at the first Keep; a Wait still
                    // lets the scan look for a Keep.
                    if (block > result)
                    {
                        result = block;
                        blocker = zdo;                    // who blocks: for a report
                        if (block == ZoneBlock.Keep) return result;
                    }
                }
            return result;
        }

        static ZoneBlock BlockOf(ZDO zdo, Func<ZDO, bool> waitFor)
        {
            switch (KindOf(zdo.GetPrefab()))
            {
                case Kind.Piece:
                    // Piece built by a player: it has a creator.
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) return ZoneBlock.Keep;
                    break;
                case Kind.ItemStand:
                    // A stand holding an item is a player thing.
                    if (zdo.GetInt(ZDOVars.s_item, 0) != 0) return ZoneBlock.Keep;
                    break;
                case Kind.Character:
                    // Tamed character: a pet stays.
                    if (zdo.GetBool(ZDOVars.s_tamed)) return ZoneBlock.Keep;
                    break;
                case Kind.Player: case Kind.Tombstone:
                    return ZoneBlock.Wait;
                default: break;
            }
            // The wait predicate is consulted only for ZDOs that no earlier rule already
            // classified.
            return waitFor != null && waitFor(zdo) ? ZoneBlock.Wait : ZoneBlock.None;
        }

        // Everything in the zones except players and what the predicate keeps.
        // Returns the number of deleted ZDOs.
        public static int DestroyAll(IEnumerable<Vector2s> zones,
            Func<ZDO, bool> keep = null)
        {
            var n = 0;
            foreach (var z in zones)
                foreach (var zdo in Objects(z).Where(o => !IsPlayer(o)
                    && (keep == null || !keep(o))))
                {
                    Destroy(zdo);
                    n++;
                }
            return n;
        }

        // ZDOs left in the zones except players and the kept: the same
        // predicate as in DestroyAll, so the check sees exactly what a clear
        // would throw out.
        public static List<ZDO> Remaining(IEnumerable<Vector2s> zones,
            Func<ZDO, bool> keep = null)
        {
            return zones.SelectMany(z => Objects(z)).Where(zdo => !IsPlayer(zdo)
                && (keep == null || !keep(zdo))).ToList();
        }

        // A cleared zone is generated again when the area is entered.
        public static void Unregister(Vector2s zone)
        {
            // Without removal from the generated set the zone would stay empty, since the game
            // treats it as already generated.
            Generated.Remove(zone);
            // placed=false lets the generation place the zone's location again.
            var zs = ZoneSystem.instance;
            ZoneSystem.LocationInstance li;
            if (zs.m_locationInstances.TryGetValue(zone, out li))
            {
                li.m_placed = false;
                // LocationInstance is a struct, so the changed copy must be written back into the
                // dictionary.
                zs.m_locationInstances[zone] = li;
            }
        }

        public static string PrefabName(ZDO zdo)
        {
            var p = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return p != null ? p.name : zdo.GetPrefab().ToString();
        }
    }
}
