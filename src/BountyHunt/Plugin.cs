/*
 * Runs the hunt on the server. Awake binds every setting into static config entries and registers
 * the "hunt" admin channel, and Update drives everything else. Each frame the admin channel ticks.
 * Then, only on a running server with all game singletons ready, work runs at most once per
 * second: the first pass parses the catalog, drops targets whose creatures do not exist and calls
 * Hunt.Load, and every pass checks the admin file and calls Hunt.Tick. Rewards and World are
 * static helpers: Rewards hands prizes to a reward queue found by reflection, and World reads and
 * changes game state.
 */
using BepInEx;
using BepInEx.Configuration;
using BountyHunt.Core;
using HarmonyLib;
using Elralix.Admin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BountyHunt
{
    // Охота за головами: через IntervalHours часов после прошлой охоты появляется новая добыча — главарь
    // со свитой; участники получают награды Event Rewards. Осада лагеря — вариант охоты (раздел Siege).
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.BountyHunt";
        public const string Name = "Bounty Hunt";
        public const string Version = "0.2.0";

        /// <summary>
        /// Shared logger for the static helpers; it is set in Awake, so it is null before that.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> IntervalHours;
        internal static ConfigEntry<float> LifetimeHours;
        internal static ConfigEntry<float> MinDistance;
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<float> FightRadius;
        internal static ConfigEntry<float> ShotRadius;
        internal static ConfigEntry<int> LeaderLevel;
        internal static ConfigEntry<int> RetinueLevel;
        internal static ConfigEntry<float> PingSeconds;
        internal static ConfigEntry<string> Catalog;
        /// <summary>
        /// Indexed by tiers 1 to MaxTier; slot 0 stays null, which is why Rewards.Give checks the
        /// tier range first.
        /// </summary>
        internal static readonly ConfigEntry<string>[] RewardPool = new ConfigEntry<string>[BountyCatalog.MaxTier + 1];
        internal static readonly ConfigEntry<int>[] RewardCount = new ConfigEntry<int>[BountyCatalog.MaxTier + 1];
        internal static ConfigEntry<float> SiegeChance, SiegeMinDistance, SiegeMaxDistance, SiegeWinShare,
            SiegeFightRadius, SiegeLifetimeHours, SiegeSpreadRadius, SiegeRestoreRadius,
            SiegeRestoreDelayMinutes;
        internal static ConfigEntry<int> SiegeMinCount, SiegeMaxCount, SiegeLevel, SiegeRewardCount,
            SiegeRestoreClearZones;
        internal static ConfigEntry<string> SiegeLocations, SiegeMix;
        internal static ConfigEntry<bool> SiegeDeathForfeits;

        /// <summary>
        /// Replaced wholesale on the first server pass; empty until then.
        /// </summary>
        internal static List<BountyTarget> Targets = new List<BountyTarget>();

        /// <summary>
        /// The Time.time at which the next pass may run; this throttles work to once per second.
        /// </summary>
        float _nextTick;
        /// <summary>
        /// Set before first-pass setup runs, so a setup that throws is not retried on later passes.
        /// </summary>
        bool _started;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Охота за головами.");
            IntervalHours = Config.Bind("General", "IntervalHours", 6f,
                "Через сколько часов работы сервера после прошлой охоты появляется новая добыча.");
            LifetimeHours = Config.Bind("General", "LifetimeHours", 2f,
                "Сколько часов добыча ждёт охотников; потом уходит (если с ней не идёт бой).");
            MinDistance = Config.Bind("General", "MinDistance", 600f,
                "Ближе всего к выбранному игроку, м.");
            MaxDistance = Config.Bind("General", "MaxDistance", 1500f,
                "Дальше всего от выбранного игрока, м.");
            FightRadius = Config.Bind("General", "FightRadius", 60f,
                "Игроки в этом радиусе от главаря — участники охоты (награда, если не погибли), м.");
            // Engaged uses the larger of the two radii, so a value here below FightRadius has no
            // effect.
            ShotRadius = Config.Bind("General", "ShotRadius", 150f,
                "Пока главарь ранен, участниками считаются и игроки в этом радиусе (стрелки издалека), м; не меньше FightRadius.");
            LeaderLevel = Config.Bind("General", "LeaderLevel", 4,
                "Уровень главаря (1 — без звёзд, 3 — две звезды, 4 — сильнее двух звёзд).");
            RetinueLevel = Config.Bind("General", "RetinueLevel", 2, "Уровень свиты.");

            PingSeconds = Config.Bind("General", "PingSeconds", 4f,
                "Как часто сервер ставит пинг на карте в точке главаря, с (пинг живёт 5 с).");

            Catalog = Config.Bind("General", "Catalog", BountyCatalog.Default,
                "Биом:Имя:Главарь:Свита:Количество через запятую (биомы Meadows … AshLands, DeepNorth) — " +
                "из чего выбирается добыча.");

            // One [TierN] section for each tier from 1 to 8, filling slots 1–8 of the arrays.
            for (int t = 1; t <= BountyCatalog.MaxTier; t++)
            {
                RewardPool[t] = Config.Bind("Tier" + t, "RewardPool", "",
                    "Награды Event Rewards за добычу этого уровня через запятую; пусто — без награды.");
                RewardCount[t] = Config.Bind("Tier" + t, "RewardCount", 1, "Наград каждому охотнику.");
            }
            SiegeChance = Config.Bind("Siege", "Chance", 0.25f,
                "Вероятность, что подошедшая по времени охота будет осадой лагеря (если Равнины открыты и нашёлся лагерь); 0 — осад нет.");
            SiegeLocations = Config.Bind("Siege", "Locations", "GoblinCamp2", "Локации-лагеря для осады через запятую (имена префабов).");
            SiegeMinDistance = Config.Bind("Siege", "MinDistance", 600f,
                "Ближе всего лагерь к выбранному игроку, м; других игроков ближе половины — нет.");
            SiegeMaxDistance = Config.Bind("Siege", "MaxDistance", 2000f, "Дальше всего лагерь от выбранного игрока, м.");
            SiegeMinCount = Config.Bind("Siege", "MinCount", 30, "Наименьшее число существ осады.");
            SiegeMaxCount = Config.Bind("Siege", "MaxCount", 50, "Наибольшее число существ осады.");
            SiegeMix = Config.Bind("Siege", "Mix", SiegePlanner.DefaultMix,
                "Состав осады: Существо:вес через запятую; существа, которых нет в игре, пропускаются.");
            SiegeLevel = Config.Bind("Siege", "Level", 3, "Уровень существ осады (3 — две звезды).");
            SiegeSpreadRadius = Config.Bind("Siege", "SpreadRadius", 26f,
                "Существа расставляются в кольце от 6 м до этого радиуса от центра лагеря, м.");
            SiegeWinShare = Config.Bind("Siege", "WinShare", 0.9f,
                "Какая доля существ осады должна погибнуть для победы (нужен хотя бы один охотник).");
            SiegeFightRadius = Config.Bind("Siege", "FightRadius", 80f,
                "Игроки в этом радиусе от центра лагеря — участники осады; ударившие любое существо осады — тоже, на любом расстоянии, м.");
            SiegeDeathForfeits = Config.Bind("Siege", "DeathForfeits", false,
                "Смерть охотника лишает его награды за осаду.");
            SiegeLifetimeHours = Config.Bind("Siege", "LifetimeHours", 3f,
                "Срок осады, ч; если бой идёт — до 30 мин сверх срока.");
            SiegeRewardCount = Config.Bind("Siege", "RewardCount", 2, "Наград каждому охотнику из пула [Tier5] RewardPool.");
            SiegeRestoreRadius = Config.Bind("Siege", "RestoreRadius", 40f,
                "После осады стираются зоны, которые задевает круг этого радиуса вокруг центра лагеря, м.");
            SiegeRestoreDelayMinutes = Config.Bind("Siege", "RestoreDelayMinutes", 10f,
                "Через сколько минут (реального времени) после конца осады лагерь можно восстановить.");
            SiegeRestoreClearZones = Config.Bind("Siege", "RestoreClearZones", 4,
                "Лагерь восстанавливается, только когда ни один игрок не ближе этого числа зон (по 64 м) к зонам лагеря.");

            // Registered here, before any server exists; Update ticks the channel afterwards.
            AdminChannel.Register("hunt", Hunt.Verbs, Hunt.Handle, Log);
            Log.LogInfo(Name + " " + Version + " загружен.");
        }

        void Update()
        {
            // Runs every frame before the gates, so the admin channel is served even when hunting
            // is off or this is not the server.
            AdminChannel.Tick();
            // Each singleton is used by the pass below; until all exist and this process is the
            // server, nothing else runs.
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null
                || ObjectDB.instance == null || WorldGenerator.instance == null || Time.time < _nextTick)
                return;
            // Uses Unity's Time.time, so the one-second pace follows local frame time, not the
            // world clock.
            _nextTick = Time.time + 1f;
            try
            {
                if (!_started)
                {
                    _started = true;
                    var errors = new List<string>();
                    // Parsing waits until here because the prefab checks need ZNetScene, which
                    // exists only once the game scene is loaded.
                    Targets = BountyCatalog.Parse(Catalog.Value, errors);
                    errors.ForEach(e => Log.LogWarning("Охота: Catalog — " + e));
                    Targets.RemoveAll(t =>
                    {
                        // The leader is checked first, and the retinue prefab matters only when
                        // RetinueCount is above 0; when both are missing, the leader is the one
                        // reported.
                        var missing = ZNetScene.instance.GetPrefab(t.Leader) == null
                            ? t.Leader
                            : t.RetinueCount > 0 && ZNetScene.instance.GetPrefab(t.Retinue) == null ? t.Retinue : null;
                        if (missing != null)
                            Log.LogWarning("Охота: существа " + missing + " нет в игре — «" + t.Name + "» пропущена.");
                        return missing != null;
                    });
                    // Runs after Targets is final, so anything it reads sees the pruned list.
                    Hunt.Load();
                    // Only logs: tameable leaders still spawn, but CreateCreature skips their
                    // hover name.
                    var unnameable = Targets.Where(t => !World.CanBeNamed(t.Leader)).Select(t => t.Name + " (" + t.Leader + ")").ToList();
                    if (unnameable.Count > 0)
                        Log.LogInfo("Охота: имя над главарём не показывается у приручаемых существ: " + string.Join(", ", unnameable) + ".");
                    Log.LogInfo("Охота: в каталоге " + Targets.Count + " целей.");
                }
                AdminChannel.CheckFile(Guid, "Охота", Hunt.Handle);
                Hunt.Tick();
            }
            catch (Exception e)
            {
                // Catching here keeps Update alive; the next pass runs one second later.
                Log.LogError("Охота: ошибка: " + e);
            }
        }
    }

    // Награды за добычу — через Event Rewards: ExternalRewards.Enqueue(игрок, награда, код события).
    // RewardPool[Tier5] — награды за осаду лагеря.
    static class Rewards
    {
        /// <summary>
        /// One shared, unseeded generator for reward picks, so picks differ between runs.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Cache for Api; once _checked is set, a missing reward type is never looked up again and
        /// stays null.
        /// </summary>
        static System.Reflection.MethodInfo _enqueue;
        static bool _checked;

        /// <summary>
        /// Picks count rewards at random from the tier pool, with repeats allowed, and enqueues
        /// each. When count is 0 or less, the tier's RewardCount is used instead, and at least one
        /// is always tried. Returns true if any reward was accepted; it returns false for a bad
        /// tier, an empty pool, a missing API or all calls failing.
        /// </summary>
        public static bool Give(int tier, double startedAt, long playerId, int count = 0)
        {
            if (tier < 1 || tier > BountyCatalog.MaxTier)
                return false;
            // Spaces also act as separators, so a reward name cannot contain one.
            var pool = Plugin.RewardPool[tier].Value
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (pool.Length == 0)
            {
                Plugin.Log.LogWarning("Охота: награда игроку " + playerId + " не выдана — RewardPool уровня " + tier + " пуст.");
                return false;
            }
            var enqueue = Api();
            if (enqueue == null)
            {
                Plugin.Log.LogError("Охота: награда игроку " + playerId + " не выдана — нет Event Rewards (ExternalRewards.Enqueue).");
                return false;
            }
            var given = false;
            var n = Math.Max(1, count > 0 ? count : Plugin.RewardCount[tier].Value);
            for (var k = 1; k <= n; k++)
            {
                var reward = pool[Rng.Next(pool.Length)];
                // Example: startedAt 12345.7 gives "bounty:12345", then "bounty:12345/2" and
                // "bounty:12345/3"; the same hunt start and index always give the same id.
                var eventId = "bounty:" + (long)startedAt + (k > 1 ? "/" + k : "");
                // A null status is treated as success; any string is logged as the error text.
                var status = (string)enqueue.Invoke(null, new object[] { playerId, reward, eventId });
                if (status != null)
                {
                    Plugin.Log.LogError("Охота: награда " + reward + " игроку " + playerId + " не выдана: " + status + ".");
                    // A failed reward does not stop the remaining ones.
                    continue;
                }
                given = true;
                Plugin.Log.LogInfo("Охота: игроку " + playerId + " поставлена награда " + reward + " (" + eventId + ").");
            }
            return given;
        }

        /// <summary>
        /// Resolves the static Enqueue(long, string, string) by type name on first use, so no
        /// compile-time reference to the reward assembly is needed.
        /// </summary>
        static System.Reflection.MethodInfo Api()
        {
            if (!_checked)
            {
                _checked = true;
                var t = AccessTools.TypeByName("EventRewards.ExternalRewards");
                _enqueue = t == null ? null : AccessTools.Method(t, "Enqueue",
                    new[] { typeof(long), typeof(string), typeof(string) });
            }
            return _enqueue;
        }
    }

    // Игровой мир: время, игроки, биомы, постройки рядом, создание существ с тегом на ZDO и сообщения.
    static class World
    {
        /// <summary>
        /// Coarse prefab classes used by NearPlayerThings; Other is ignored there.
        /// </summary>
        enum Kind { Other, Player, Piece, Tombstone, ItemStand, Character }

        /// <summary>
        /// Maps a prefab hash to its Kind and is filled lazily by KindOf; a prefab's components do
        /// not change, so entries are never removed.
        /// </summary>
        static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();
        /// <summary>
        /// Scratch list reused by Tagged; Tagged returns a new filtered list, so callers never hold
        /// this one.
        /// </summary>
        static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// The game's per-sector object lists, read by reflection on first use and then kept.
        /// </summary>
        static List<ZDO>[] _bySector;
        /// <summary>
        /// Fixed sender identity for chat messages and pings sent by the server.
        /// </summary>
        static readonly Splatform.PlatformUserID ServerUser = new Splatform.PlatformUserID("Steam_0");
        /// <summary>
        /// ZDO key written by CreateCreature and matched by Tagged to find creatures spawned here.
        /// </summary>
        public const string TagKey = "elralix.BountyHunt.tag";
        static System.Reflection.FieldInfo _expandWorldSkip;
        static bool _expandWorldChecked;

        /// <summary>
        /// Network time in seconds, kept by the game's networking rather than by local frame time.
        /// </summary>
        public static double Now => ZNet.instance.GetTimeSeconds();

        public static List<PlayerInfo> Players()
        {
            var list = new List<PlayerInfo>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers whose character has not spawned have no character id and are left out.
                var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null)
                    list.Add(new PlayerInfo { Peer = peer,
                        PlayerId = zdo.GetLong(ZDOVars.s_playerID), Pos = zdo.GetPosition() });
            }
            return list;
        }

        public static float DistanceXZ(Vector3 a, Vector3 b)
        {
            return Utils.DistanceXZ(a, b);
        }

        /// <summary>
        /// Returns the name of the biome enum value, the same spelling as BountyCatalog.Biomes, so
        /// TierOf can map it.
        /// </summary>
        public static string BiomeAt(Vector3 pos) => WorldGenerator.instance.GetBiome(pos).ToString();

        /// <summary>
        /// Positions at or above 1000 m are treated as not being on the surface.
        /// </summary>
        public static bool OnSurface(Vector3 pos) => pos.y < 1000f;

        /// <summary>
        /// A point counts as dry when it and eight points around it, on a 12 m circle at every 45°,
        /// all lie at least 2 m above water level. Example: a water level of 30 gives a shore of
        /// 32, so any sample below 32 fails. height is set even when the result is false.
        /// </summary>
        public static bool DryLand(float x, float z, out float height)
        {
            height = WorldGenerator.instance.GetHeight(x, z);
            var shore = ZoneSystem.instance.m_waterLevel + 2f;
            if (height < shore)
                return false;
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4f;
                if (WorldGenerator.instance.GetHeight(x + 12f * Mathf.Cos(a), z + 12f * Mathf.Sin(a)) < shore)
                    return false;
            }
            return true;
        }

        // Есть ли в зоне точки и соседних зонах следы игроков: постройки, игроки, надгробия,
        // стойки с предметом, приручённые существа.
        public static bool NearPlayerThings(Vector3 pos)
        {
            // Scans the 3×3 block of zones centred on the point's zone.
            var zone = ZoneSystem.GetZone(pos);
            for (var dx = -1; dx <= 1; dx++)
                for (var dz = -1; dz <= 1; dz++)
                    foreach (var zdo in ZoneObjects(new Vector2s(zone.x + dx, zone.y + dz)))
                    {
                        switch (KindOf(zdo.GetPrefab()))
                        {
                            case Kind.Piece:
                                // Only pieces with a non-zero creator count, so pieces without a
                                // recorded builder are ignored.
                                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                                    return true;
                                break;
                            case Kind.Player:
                            case Kind.Tombstone:
                                return true;
                            case Kind.ItemStand:
                                // Empty stands are ignored.
                                if (zdo.GetInt(ZDOVars.s_item, 0) != 0)
                                    return true;
                                break;
                            case Kind.Character:
                                if (zdo.GetBool(ZDOVars.s_tamed, false))
                                    return true;
                                break;
                        }
                    }
            return false;
        }

        // Рядом ли точка (до 6 зон) с занятыми слотами MinePortal этого мира.
        public static bool NearTrial(Vector3 pos)
        {
            // Invalid filename characters are stripped so that the world name can be used in the
            // path.
            var world = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            var file = Path.Combine(Paths.ConfigPath, "elralix.MinePortal", world + ".slots.txt");
            if (!File.Exists(file))
                return false;
            var zone = ZoneSystem.GetZone(pos);
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Only lines with three tokens are read, taking the second and third as zone x and
                // z. A zone within 6 on both axes counts, which covers a 13×13 block.
                if (parts.Length == 3 && int.TryParse(parts[1], out var x) && int.TryParse(parts[2], out var z)
                    && Math.Abs(zone.x - x) <= 6 && Math.Abs(zone.y - z) <= 6)
                    return true;
            }
            return false;
        }

        public static bool RaidRunning =>
            RandEventSystem.instance != null && RandEventSystem.instance.GetCurrentRandomEvent() != null;

        /// <summary>
        /// Returns a copy, so iterating it is unaffected by later changes to the game's sector
        /// list; an index beyond the array or an empty slot gives an empty list.
        /// </summary>
        static List<ZDO> ZoneObjects(Vector2s zone)
        {
            if (_bySector == null)
                _bySector = (List<ZDO>[])AccessTools.Field(typeof(ZDOMan), "m_objectsBySector").GetValue(ZDOMan.instance);
            var sector = ZoneSystem.SectorToIndex(zone).Sector;
            var list = sector < _bySector.Length ? _bySector[sector] : null;
            return list == null ? new List<ZDO>() : new List<ZDO>(list);
        }

        static Kind KindOf(int hash)
        {
            if (!Kinds.TryGetValue(hash, out var kind))
            {
                var prefab = ZNetScene.instance.GetPrefab(hash);
                // The order matters: Player is tested before Character, because players also carry
                // Character. An ItemStand that is also a Piece is classed as Piece, so only stands
                // that are not build pieces get the item check.
                kind = prefab == null ? Kind.Other
                    : prefab.GetComponent<Player>() != null ? Kind.Player
                    : prefab.GetComponent<TombStone>() != null ? Kind.Tombstone
                    : prefab.GetComponent<ItemStand>() != null && prefab.GetComponent<Piece>() == null ? Kind.ItemStand
                    : prefab.GetComponent<Piece>() != null ? Kind.Piece
                    : prefab.GetComponent<Character>() != null ? Kind.Character
                    : Kind.Other;
                Kinds[hash] = kind;
            }
            return kind;
        }

        /// <summary>
        /// A static Skip field on a type found by name; it is looked up once and is null when that
        /// type is absent.
        /// </summary>
        static System.Reflection.FieldInfo ExpandWorldSkip
        {
            get
            {
                if (!_expandWorldChecked)
                {
                    _expandWorldChecked = true;
                    var type = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                    _expandWorldSkip = type == null ? null : AccessTools.Field(type, "Skip");
                }
                return _expandWorldSkip;
            }
        }

        /// <summary>
        /// Mirrors CreateCreature, where only non-tameable creatures get a hover name; also false
        /// when the prefab does not exist.
        /// </summary>
        public static bool CanBeNamed(string prefabName) => ZNetScene.instance.GetPrefab(prefabName) is GameObject prefab && prefab.GetComponent<Tameable>() == null;

        public static ZDO CreateCreature(string prefabName, Vector3 pos, int level, string tag, string name = null)
        {
            // The prefab must exist and carry a ZNetView; Update removes targets whose leader or
            // retinue prefab is missing.
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            var view = prefab.GetComponent<ZNetView>();
            var prefabHash = prefab.name.GetStableHashCode();
            ZDO zdo;
            var previousSkip = ExpandWorldSkip?.GetValue(null);
            try
            {
                // The flag is true only around this one call, so that handler skips creatures made
                // here but not other creations.
                ExpandWorldSkip?.SetValue(null, true);
                zdo = ZDOMan.instance.CreateNewZDO(pos, prefabHash);
            }
            finally
            {
                // When the field is absent, previousSkip is null and nothing was set, so there is
                // nothing to restore.
                if (previousSkip != null)
                    ExpandWorldSkip.SetValue(null, previousSkip);
            }
            // Copies the network flags from the prefab's ZNetView so the raw ZDO matches a
            // normally spawned one.
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // A level below 1 becomes 1.
            zdo.Set(ZDOVars.s_level, Mathf.Max(level, 1));
            // The patrol point is the spawn point, tying the creature's patrol to where it was
            // placed.
            zdo.Set(ZDOVars.s_patrolPoint, pos);
            zdo.Set(ZDOVars.s_patrol, true);
            // The tag lets Tagged find this creature again later.
            zdo.Set(TagKey, tag);
            if (!string.IsNullOrEmpty(name) && prefab.GetComponent<Tameable>() == null)
                zdo.Set(ZDOVars.s_overrideHoverName, name);
            return zdo;
        }

        // Объекты с тегом вокруг, в радиусе (зон) от around.
        public static List<ZDO> Tagged(Vector3 around, int zones, string key, string value)
        {
            Found.Clear();
            // Collects objects from sectors within the given number of zones around around's zone;
            // the filter needs an exact string match.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(around), new SimulationDistance(zones, 0, true),
                Found, null);
            return Found.Where(z => z.GetString(key) == value).ToList();
        }

        public static void Destroy(ZDO zdo)
        {
            // Takes ownership for this session before destroying the object.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        public static void MessageAll(string text)
        {
            // Target 0 sends the RPC to every peer; the text appears in the centre of the screen.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, text);
        }

        public static void Message(long peerUid, string text)
        {
            // Sent only to the peer with the given uid.
            ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, "ShowMessage", (int)MessageHud.MessageType.Center, text);
        }

        public static void Chat(Vector3 pos, string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", pos, (int)Talker.Type.Normal,
                new UserInfo { Name = "Охота", UserId = ServerUser }, text);
        }

        public static void Ping(Vector3 pos, string name)
        {
            // A ping-type chat message with empty text marks pos on the map, labelled with name.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", pos, (int)Talker.Type.Ping,
                new UserInfo { Name = name, UserId = ServerUser }, "");
        }

        internal struct PlayerInfo
        {
            public ZNetPeer Peer;
            public long PlayerId;
            public Vector3 Pos;
        }
    }
}
