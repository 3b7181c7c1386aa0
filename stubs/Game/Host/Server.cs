// Stand-in for the game's dedicated server: it holds a small world, loads the plug-ins as the
// mod loader does, runs their frames, keeps the world across restarts, and carries out what
// players and admins do from their clients, one typed line an action.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host
{
    public sealed class Server
    {
        const float Reach = 30f;
        const string AdminRpc = "Elralix_Admin";
        const string AdminReplyRpc = "Elralix_AdminReply";
        static readonly string[] PlayerVerbs = { "move", "hit", "kill", "die", "build", "leave", "admin" };
        static readonly string[] Creatures =
        {
            "Boar", "Neck", "Troll", "Greydwarf_Elite", "Draugr_Elite", "Draugr", "Fenring", "Wolf",
            "GoblinBrute", "Goblin", "GoblinShaman", "SeekerBrute", "Seeker", "Charred_Melee", "Charred_Archer",
        };
        static readonly Vector3[] Camps =
            { new Vector3(4500f, 0f, 0f), new Vector3(0f, 0f, 4500f), new Vector3(-4500f, 0f, 0f), new Vector3(0f, 0f, -4500f) };

        readonly string _savePath;
        readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();
        readonly Dictionary<string, ZNetPeer> _players = new Dictionary<string, ZNetPeer>(StringComparer.OrdinalIgnoreCase);
        static long _lastPeer;
        int _lastRequest;

        // Starts the server in dir (BepInEx/config and the saved world) and loads the plug-ins.
        public Server(string dir, string world, string pluginAssembly = "BountyHunt")
        {
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            _savePath = Path.Combine(dir, "worlds", world + ".txt");
            new ZNet { m_worldName = world };
            // One manager for the process, emptied for each world: plug-ins may keep its sectors.
            if (ZDOMan.instance == null) new ZDOMan();
            else ZDOMan.instance.Clear();
            new ZoneSystem();
            new WorldGenerator();
            new ZNetScene();
            new ZRoutedRpc();
            new ObjectDB();
            new RandEventSystem();
            AddPrefabs();
            AddLocations();
            if (File.Exists(_savePath)) Load();
            else
                foreach (var camp in Camps)
                {
                    var zone = ZoneSystem.GetZone(camp);
                    for (var dx = -1; dx <= 1; dx++)
                        for (var dy = -1; dy <= 1; dy++)
                            ZoneSystem.instance.GenerateZone(new Vector2s(zone.x + dx, zone.y + dy));
                }
            var assembly = Assembly.Load(pluginAssembly);
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                Call(plugin, "Awake");
                _plugins.Add(plugin);
            }
        }

        public ZNetPeer Peer(string name) => _players.TryGetValue(name, out var peer) ? peer : null;

        public ZDO Character(string name) => ZDOMan.instance.GetZDO(Peer(name).m_characterID);

        // One frame: the clocks advance, zones near players are generated, the plug-ins update.
        public void Frame(float seconds)
        {
            ZNet.instance.m_netTime += seconds;
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            foreach (var peer in _players.Values)
            {
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) continue;
                var at = ZoneSystem.GetZone(zdo.GetPosition());
                for (var dx = -1; dx <= 1; dx++)
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        var zone = new Vector2s(at.x + dx, at.y + dy);
                        var rebuilt = ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out var li) && !li.m_placed;
                        if (ZoneSystem.instance.GenerateZone(zone) && rebuilt)
                            Console.WriteLine($"[мир] {li.m_location.m_prefabName} в {Place(li.m_position)} построен.");
                    }
            }
            foreach (var plugin in _plugins) Call(plugin, "Update");
        }

        // One typed line; returns what it did.
        public string Run(string line)
        {
            var f = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) return "";
            var verb = f[0].ToLowerInvariant();
            if (PlayerVerbs.Contains(verb) && f.Length > 1 && Peer(f[1]) == null) return "нет игрока " + f[1];
            try
            {
                switch (verb)
                {
                    case "join" when f.Length >= 4: return Join(f[1], Number(f[2]), Number(f[3]), f.Length > 4 && f[4] == "admin");
                    case "move" when f.Length == 4:
                        var zdo = Character(f[1]);
                        zdo.SetPosition(Ground(Number(f[2]), Number(f[3])));
                        return $"{f[1]} в {Place(zdo.GetPosition())}";
                    case "hit" when f.Length == 2: return Strike(f[1], false, int.MaxValue);
                    case "kill" when f.Length >= 2: return Strike(f[1], true, f.Length > 2 ? int.Parse(f[2], CultureInfo.InvariantCulture) : int.MaxValue);
                    case "die" when f.Length == 2: return Die(f[1]);
                    case "build" when f.Length == 2:
                        var bench = ZDOMan.instance.CreateNewZDO(Character(f[1]).GetPosition(), "piece_workbench".GetStableHashCode());
                        bench.Set(ZDOVars.s_creator, Character(f[1]).GetLong(ZDOVars.s_playerID));
                        return $"{f[1]} построил верстак в {Place(bench.GetPosition())}";
                    case "leave" when f.Length == 2:
                        var peer = Peer(f[1]);
                        ZDOMan.instance.DestroyZDO(Character(f[1]));
                        ZNet.instance.m_peers.Remove(peer);
                        _players.Remove(f[1]);
                        return $"{peer.m_playerName} вышел";
                    case "key" when f.Length == 2:
                        if (!ZoneSystem.instance.m_globalKeys.Contains(f[1])) ZoneSystem.instance.m_globalKeys.Add(f[1]);
                        return "ключи мира: " + string.Join(", ", ZoneSystem.instance.m_globalKeys);
                    case "admin" when f.Length >= 2:
                        var rest = line.Trim().Substring(verb.Length).Trim().Substring(f[1].Length).Trim();
                        var module = f.Length > 2 ? f[2] : "";
                        return Admin(f[1], module, rest.Substring(module.Length).Trim());
                    case "wait" when f.Length == 2:
                        var seconds = (int)Number(f[1]);
                        for (var i = 0; i < seconds; i++) Frame(1f);
                        return $"прошло {seconds} с, время мира {ZNet.instance.GetTimeSeconds():0} с";
                    case "quit":
                        Save();
                        return "мир сохранён";
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                return $"не выполнено: {line.Trim()} ({e.Message})";
            }
            return "строки: join ИМЯ X Z [admin], move ИМЯ X Z, hit ИМЯ, kill ИМЯ [N], die ИМЯ, build ИМЯ, leave ИМЯ, " +
                   "key КЛЮЧ, admin ИМЯ МОДУЛЬ СТРОКА, wait СЕКУНДЫ, quit";
        }

        string Join(string name, float x, float z, bool admin)
        {
            if (_players.ContainsKey(name)) return name + " уже в игре";
            var peer = new ZNetPeer { m_uid = ++_lastPeer, m_playerName = name };
            peer.m_socket = new ZSocket("Steam_" + (76561198000000000L + peer.m_uid).ToString(CultureInfo.InvariantCulture));
            peer.m_characterID = NewCharacter(name, x, z).m_uid;
            if (admin) ZNet.instance.m_adminList.Add(peer.m_socket.GetHostName());
            _players[name] = peer;
            ZNet.instance.m_peers.Add(peer);
            return $"{name} вошёл в {Place(Character(name).GetPosition())}, хост {peer.m_socket.GetHostName()}{(admin ? ", администратор" : "")}";
        }

        // A player's id stays the same for a name, as a character's does across sessions.
        static ZDO NewCharacter(string name, float x, float z)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(Ground(x, z), "Player".GetStableHashCode());
            zdo.Set(ZDOVars.s_playerID, 1000000L + (uint)name.GetStableHashCode());
            return zdo;
        }

        // The creatures within reach, nearest first: struck (and killed) by the player.
        string Strike(string name, bool kill, int count)
        {
            var at = Character(name).GetPosition();
            var targets = ZDOMan.instance.All()
                .Where(o => ZNetScene.instance.GetPrefab(o.GetPrefab())?.GetComponent<Character>() != null
                    && Utils.DistanceXZ(o.GetPosition(), at) <= Reach)
                .OrderBy(o => Utils.DistanceXZ(o.GetPosition(), at)).Take(count).ToList();
            foreach (var zdo in targets)
            {
                var key = ZDOVars.s_attackers + name;
                if (!zdo.GetBool(key))
                {
                    zdo.Set(key, true);
                    zdo.Set(ZDOVars.s_attackers, zdo.GetInt(ZDOVars.s_attackers) + 1);
                }
                var max = zdo.GetFloat(ZDOVars.s_maxHealth, 0f);
                if (max <= 0f) zdo.Set(ZDOVars.s_maxHealth, max = 100f * zdo.GetInt(ZDOVars.s_level, 1));
                var health = zdo.GetFloat(ZDOVars.s_health, -1f);
                zdo.Set(ZDOVars.s_health, Math.Max(1f, (health < 0f ? max : health) - 10f));
                if (kill) ZDOMan.instance.DestroyZDO(zdo);
            }
            var names = string.Join(", ", targets.GroupBy(o => ZNetScene.instance.GetPrefab(o.GetPrefab()).name).Select(g => g.Key + " ×" + g.Count()));
            return $"{name} {(kill ? "убил" : "ударил")} существ: {targets.Count}{(names == "" ? "" : " (" + names + ")")}";
        }

        string Die(string name)
        {
            var peer = Peer(name);
            var body = Character(name);
            var stone = ZDOMan.instance.CreateNewZDO(body.GetPosition(), "Player_tombstone".GetStableHashCode());
            ZDOMan.instance.DestroyZDO(body);
            peer.m_characterID = NewCharacter(name, 0f, 0f).m_uid;
            return $"{name} погиб, надгробие в {Place(stone.GetPosition())}; возрождение в центре";
        }

        // The request as the client's admin channel sends it: version, id, module, line.
        string Admin(string name, string module, string text)
        {
            var peer = Peer(name);
            var request = new ZPackage();
            request.Write(1);
            request.Write(++_lastRequest);
            request.Write(module);
            request.Write(text);
            var before = peer.m_rpc.Invoked.Count;
            if (!peer.m_rpc.Receive(AdminRpc, request)) return "админ-канал ещё не открыт для " + name + " (подождите секунду)";
            var reply = peer.m_rpc.Invoked.Skip(before).Where(i => i.Key == AdminReplyRpc).Select(i => (ZPackage)i.Value[0]).LastOrDefault();
            if (reply == null) return "ответа нет";
            reply.ReadInt();
            reply.ReadInt();
            var code = reply.ReadInt();
            return $"ответ {code}: {reply.ReadString()}";
        }

        void AddPrefabs()
        {
            var scene = ZNetScene.instance;
            foreach (var name in Creatures)
                scene.AddPrefab(name == "Boar" || name == "Wolf"
                    ? new GameObject(name, new Character(), new ZNetView(), new Tameable())
                    : new GameObject(name, new Character(), new ZNetView()));
            scene.AddPrefab(new GameObject("Player", new Player(), new ZNetView()));
            scene.AddPrefab(new GameObject("Player_tombstone", new TombStone(), new ZNetView()));
            scene.AddPrefab(new GameObject("piece_workbench", new Piece(), new ZNetView()));
            scene.AddPrefab(new GameObject("itemstand", new ItemStand(), new Piece(), new ZNetView()));
            scene.AddPrefab(new GameObject("goblin_totempole", new Piece(), new ZNetView()));
            scene.AddPrefab(new GameObject("goblin_fence", new Piece(), new ZNetView()));
        }

        static void AddLocations()
        {
            AddLocation("StartTemple", Vector3.zero);
            foreach (var camp in Camps)
            {
                var location = AddLocation("GoblinCamp2", camp);
                location.m_objects.Add(new KeyValuePair<string, Vector3>("goblin_totempole", Vector3.zero));
                for (var i = 0; i < 4; i++)
                    location.m_objects.Add(new KeyValuePair<string, Vector3>("goblin_fence",
                        new Vector3(14f * Mathf.Cos(i * Mathf.PI / 2f), 0f, 14f * Mathf.Sin(i * Mathf.PI / 2f))));
            }
        }

        static ZoneSystem.ZoneLocation AddLocation(string name, Vector3 at)
        {
            var location = new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new ZoneSystem.AssetReference { Name = name } };
            ZoneSystem.instance.m_locationInstances[ZoneSystem.GetZone(at)] = new ZoneSystem.LocationInstance
                { m_location = location, m_position = Ground(at.x, at.z) };
            return location;
        }

        // The world as the game saves it: time, keys, generated zones, placed locations and every
        // ZDO but the players'; each value with its type.
        void Save()
        {
            var lines = new List<string> { "time\t" + Real(ZNet.instance.GetTimeSeconds()) };
            lines.AddRange(ZoneSystem.instance.m_globalKeys.Select(k => "key\t" + k));
            lines.AddRange(ZoneSystem.instance.m_locationInstances.Where(kv => kv.Value.m_placed).Select(kv => $"placed\t{kv.Key.x}\t{kv.Key.y}"));
            lines.AddRange(ZoneSystem.instance.GeneratedZones().Select(z => $"zone\t{z.x}\t{z.y}"));
            var player = "Player".GetStableHashCode();
            foreach (var zdo in ZDOMan.instance.All().Where(o => o.GetPrefab() != player))
            {
                var p = zdo.GetPosition();
                lines.Add($"zdo\t{zdo.GetPrefab()}\t{Real(p.x)}\t{Real(p.y)}\t{Real(p.z)}");
                foreach (var kv in zdo.Values)
                    lines.Add("v\t" + kv.Key + "\t" + (kv.Value is Vector3 v ? $"v\t{Real(v.x)} {Real(v.y)} {Real(v.z)}"
                        : kv.Value.GetType().Name + "\t" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
            File.WriteAllLines(_savePath, lines);
        }

        // Every ZDO comes back with a new id.
        void Load()
        {
            ZDO zdo = null;
            foreach (var f in File.ReadAllLines(_savePath).Select(l => l.Split('\t')))
            {
                switch (f[0])
                {
                    case "time": ZNet.instance.m_netTime = double.Parse(f[1], CultureInfo.InvariantCulture); break;
                    case "key": ZoneSystem.instance.m_globalKeys.Add(f[1]); break;
                    case "placed":
                        var zone = new Vector2s(int.Parse(f[1]), int.Parse(f[2]));
                        var li = ZoneSystem.instance.m_locationInstances[zone];
                        li.m_placed = true;
                        ZoneSystem.instance.m_locationInstances[zone] = li;
                        break;
                    case "zone": ZoneSystem.instance.GenerateZone(new Vector2s(int.Parse(f[1]), int.Parse(f[2]))); break;
                    case "zdo":
                        zdo = ZDOMan.instance.CreateNewZDO(new Vector3(Number(f[2]), Number(f[3]), Number(f[4])), int.Parse(f[1]));
                        break;
                    case "v":
                        if (f[2] == "v")
                        {
                            var c = f[3].Split(' ');
                            zdo.Set(f[1], new Vector3(Number(c[0]), Number(c[1]), Number(c[2])));
                        }
                        else if (f[2] == "String") zdo.Set(f[1], f[3]);
                        else zdo.Values[f[1]] = Convert.ChangeType(f[3], Type.GetType("System." + f[2]), CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        static void Call(BaseUnityPlugin plugin, string method) =>
            plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);

        static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        static string Real(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        static string Place(Vector3 p) => $"({p.x:0}, {p.z:0})";
    }
}
