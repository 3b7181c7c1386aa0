/*
 * Runs two kinds of timed server event: a hunt, where one tagged leader creature and a ring of
 * retinue appear near a random surface player, and a siege, where a batch of tagged creatures
 * appears around a configured camp location. Tick drives everything. It advances queued camp
 * restores, refreshes the busy-zone file, then either steps the active siege, tracks the active
 * leader, or waits for NextAt and tries to spawn. All lasting state sits in one HuntState that is
 * rewritten to a per-world file after each change, while static fields hold per-event memory that
 * spawns and finishes reset. Load must run before Tick or Handle can change anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BountyHunt.Core;
using Elralix.Admin;
using Elralix.Chronicle;
using Elralix.Clock;
using Elralix.Zones;
using UnityEngine;

namespace BountyHunt
{
    // Охота: у случайного игрока на поверхности появляется редкий противник со свитой,
    // о нём объявляется всему серверу и он отмечается на карте. Убить и выжить — награда.
    internal static class Hunt
    {
        /// <summary>
        /// One shared generator feeds every random choice here: player order, tier order, ring
        /// points, the siege roll and the siege composition.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Stays null until Load runs, so Handle and Status check for null before touching it.
        /// </summary>
        static HuntState _state;
        /// <summary>
        /// Per-world save file, set in Load and used by Save.
        /// </summary>
        static string _path;
        /// <summary>
        /// World time of the last tick in which any player counted as engaged; 0 after a reset, so
        /// nothing looks recent until someone engages.
        /// </summary>
        static double _lastNearAt;
        /// <summary>
        /// Measured in Unity Time.time rather than world time, so map pings are throttled by real
        /// play time.
        /// </summary>
        static float _nextPing;
        /// <summary>
        /// The last reason a spawn was postponed, used to log each new reason once and returned to
        /// the admin when a manual start fails.
        /// </summary>
        static string _lastWait = "";
        /// <summary>
        /// Player id to display name, filled whenever a player engages or strikes, and read for
        /// announcements and chronicle entries.
        /// </summary>
        static readonly Dictionary<long, string> Names = new Dictionary<long, string>();
        /// <summary>
        /// Peer uid to the character ZDOID seen on the previous Watch; a different id on a later
        /// tick means that player respawned, which is counted as a death.
        /// </summary>
        static readonly Dictionary<long, ZDOID> LastCharacter = new Dictionary<long, ZDOID>();
        /// <summary>
        /// Peer uid to player id, remembered so death tracking can still match a peer on ticks when
        /// its player info is missing.
        /// </summary>
        static readonly Dictionary<long, long> PeerPlayer = new Dictionary<long, long>();

        /// <summary>
        /// Seconds: a participant engaged within the last 30 s counts as still fighting, both for
        /// the kill decision and for expiry.
        /// </summary>
        const double KillWindow = 30.0;
        /// <summary>
        /// Seconds passed to HuntPlanner.Expired together with the fighting flag.
        /// </summary>
        const double FightGrace = 1800.0;
        /// <summary>
        /// Seconds after the last change in the siege fingerprint during which a siege still counts
        /// as fighting.
        /// </summary>
        const double StrikeWindow = 30.0;
        /// <summary>
        /// ZDO string key for event tags: "L" plus the start time for the leader, "R" for retinue
        /// and "S" for siege creatures; for example a start of 12345.7 gives the leader tag
        /// "L12345".
        /// </summary>
        const string TagKey = "elralix.BountyHunt.tag";
        /// <summary>
        /// Name filter for a manual start, set only inside Start or StartSiege and cleared in their
        /// finally blocks.
        /// </summary>
        static string _onlyPlayer;
        static string _onlyId;
        /// <summary>
        /// When set, TrySpawn returns after the siege attempt even if it failed instead of falling
        /// back to a hunt, and TrySiege skips the tier check.
        /// </summary>
        static bool _forceSiege;
        /// <summary>
        /// Set during a manual start so the random siege roll cannot turn it into a siege.
        /// </summary>
        static bool _noSiege;
        /// <summary>
        /// Set once any player's attacker flag is seen on the leader; it feeds the kill decision.
        /// </summary>
        static bool _struck;
        /// <summary>
        /// Makes the first wound of each hunt log only once.
        /// </summary>
        static bool _woundLogged;
        static double _lastStrikeAt;
        /// <summary>
        /// NaN means no previous fingerprint, so the first siege tick only records a baseline and
        /// does not count as a strike.
        /// </summary>
        static float _strikePrint = float.NaN;
        static float _nextSiegePing;

        /// <summary>
        /// The open tier random sieges wait for; it is also the reward tier for sieges and the
        /// lowest tier a siege announcement shows.
        /// </summary>
        const int SiegeTier = 5;

        /// <summary>
        /// Handed to AdminProtocol.Unknown so an unknown verb can be answered with the valid ones.
        /// </summary>
        internal static readonly string[] Verbs = { "status", "help", "start", "siege", "stop" };
        /// <summary>
        /// Uids this class destroyed itself; OnDestroyed removes each one as its event arrives and
        /// ignores it, and ByIds skips them, so removals are never counted as kills.
        /// </summary>
        static readonly HashSet<ZDOID> OwnDestroyed = new HashSet<ZDOID>();
        /// <summary>
        /// Restores whose zone clearing has begun, mapped to the Time.time it began; being present
        /// routes the restore to CompleteRestore.
        /// </summary>
        static readonly Dictionary<SiegeRestore, float> Resetting = new Dictionary<SiegeRestore, float>();
        /// <summary>
        /// The generated zones being cleared for each restore in progress, kept so they can be
        /// unregistered on completion or on error.
        /// </summary>
        static readonly Dictionary<SiegeRestore, List<Vector2s>> ResetZones = new Dictionary<SiegeRestore, List<Vector2s>>();
        /// <summary>
        /// Last wait reason logged per restore, used to avoid repeat log lines and by RestoreStatus
        /// to show what a restore waits on.
        /// </summary>
        static readonly Dictionary<SiegeRestore, string> WaitLogged = new Dictionary<SiegeRestore, string>();
        const int SearchZones = 4;
        /// <summary>
        /// Unity seconds during which CompleteRestore keeps destroying leftover objects before it
        /// gives up and unregisters the zones anyway.
        /// </summary>
        const float ResetWaitSeconds = 30f;
        /// <summary>
        /// A non-empty value under this key marks an object as treasure; IsTreasure is passed to
        /// the zone-reset helpers and names blockers.
        /// </summary>
        const string TreasureTagKey = "elralix.Treasure.tag";
        /// <summary>
        /// Camps closer than 300 m on the ground plane to the StartTemple location are never
        /// chosen.
        /// </summary>
        const float TempleKeepOff = 300f;
        /// <summary>
        /// Per-world file listing busy zones, and the text last written to it, so unchanged text is
        /// not rewritten.
        /// </summary>
        static string _busyPath;
        static string _busyText;
        /// <summary>
        /// StartTemple position cache; _templeChecked keeps a missing temple from being searched
        /// for again.
        /// </summary>
        static Vector3? _temple;
        static bool _templeChecked;

        public static void Load()
        {
            // The save name is the world name with characters invalid in file names removed.
            var config = Path.Combine(Paths.ConfigPath, "elralix.BountyHunt");
            Directory.CreateDirectory(config);
            var name = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _path = Path.Combine(config, name + ".hunt");
            _state = File.Exists(_path) ? HuntState.Parse(File.ReadAllText(_path)) : new HuntState();
            var now = World.Now;
            // Stored restore times are rebased through RealClock.FromWorld using the current world
            // and real clocks, because restores are later compared with RealClock.Now.
            foreach (var r in _state.Restores) r.After = RealClock.FromWorld(r.After, now, RealClock.Now);
            // Если интервал в конфиге сократили, слишком далёкое расписание переносится ближе.
            if (_state.NextAt <= 0 || _state.NextAt > now + Plugin.IntervalHours.Value * 3600.0 + 60)
            {
                // A new or pulled-in schedule fires within an hour. For example, with
                // IntervalHours 2 a NextAt of now+20000 is past now+7260, so it becomes now+3600.
                _state.NextAt = now + Math.Min(3600.0, Plugin.IntervalHours.Value * 3600.0);
                Save();
            }
            // Removing before adding keeps a second Load from subscribing the handler twice.
            ZDOMan.instance.m_onZDODestroyed -= OnDestroyed;
            ZDOMan.instance.m_onZDODestroyed += OnDestroyed;
            Plugin.Log.LogInfo(_state.Active
                ? $"Охота: идёт {(_state.IsSiege ? "осада" : "охота на")} «{_state.Name}» ({_state.Leader}), осталось {(_state.ExpiresAt - now) / 60:0} мин."
                : $"Охота: следующая добыча через {(_state.NextAt - now) / 60:0} мин.");
            // Needs _state loaded above; it recovers an active siege and sets up the busy-zone
            // file.
            LoadSiege();
        }

        /// <summary>
        /// Rewrites the whole state; callers call it after each change they want to survive a
        /// restart.
        /// </summary>
        static void Save() => File.WriteAllText(_path, _state.Serialize());

        public static void Tick()
        {
            var now = World.Now;
            // Restores advance every tick, whether or not an event is running.
            TickRestores();
            WriteBusy();
            if (_state.Active && _state.IsSiege)
            {
                TickSiege(now);
                return;
            }
            // With nothing running, TrySpawn is tried only once NextAt is reached; its failures
            // move NextAt forward through Wait.
            if (!_state.Active)
            {
                if (now < _state.NextAt) return;
                TrySpawn(now);
                return;
            }
            var leader = Leader();
            Vector3 place;
            bool wounded;
            if (leader == null)
            {
                // The leader is gone by id and by tag search; IsKill decides from the last
                // engagement time, KillWindow and whether anyone struck it.
                var killed = HuntPlanner.IsKill(now, _lastNearAt, KillWindow, _struck);
                Plugin.Log.LogInfo(killed
                    ? $"Охота: «{_state.Name}» убит."
                    : $"Охота: «{_state.Name}» пропал без охотников рядом.");
                Finish(now, killed);
                return;
            }
            place = leader.GetPosition();
            // Missing health defaults to -1 and missing max health to 0; the planner decides from
            // these whether the leader is wounded.
            wounded = HuntPlanner.Wounded(leader.GetFloat(ZDOVars.s_health, -1f), leader.GetFloat(ZDOVars.s_maxHealth, 0f));
            if (wounded && !_woundLogged)
            {
                _woundLogged = true;
                Plugin.Log.LogInfo($"Охота: «{_state.Name}» ранен — {Health(leader)}, ближайший игрок в {Nearest(place)}.");
            }
            // The wound flag is handed to the engagement test with both radii, and deaths here
            // forfeit the reward.
            Watch(now, place, Plugin.FightRadius.Value, Plugin.ShotRadius.Value, wounded, deathForfeits: true);
            Strikes(leader);
            // Expiry is asked with whether someone was engaged within KillWindow, so the planner
            // can hold a fought-over hunt open up to FightGrace.
            if (HuntPlanner.Expired(now, _state.ExpiresAt, now - _lastNearAt <= KillWindow, FightGrace))
            {
                Plugin.Log.LogInfo($"Охота: срок «{_state.Name}» вышел — добыча убрана.");
                // An expired hunt removes the leader and its retinue from the world before
                // finishing as an escape.
                RemoveQuarry(leader, place);
                Finish(now, false);
                return;
            }
            if (Time.time < _nextPing) return;
            // Pings repeat every PingSeconds, with a floor of one second.
            _nextPing = Time.time + Mathf.Max(1f, Plugin.PingSeconds.Value);
            World.Ping(place, HuntTexts.PingName(_state.Name));
        }

        // Главарь хранит в ZDO отметку каждого ударившего его игрока (s_attackers + имя).
        static void Strikes(ZDO leader)
        {
            var added = false;
            foreach (var p in World.Players().Where(p => p.PlayerId != 0))
            {
                if (!leader.GetBool(ZDOVars.s_attackers + p.Peer.m_playerName, false)) continue;
                _struck = true;
                Names[p.PlayerId] = p.Peer.m_playerName;
                if (_state.Participants.Add(p.PlayerId))
                {
                    added = true;
                    Plugin.Log.LogInfo($"Охота: охотник {p.PlayerId} ({p.Peer.m_playerName}) ранил главаря, в {World.DistanceXZ(p.Pos, leader.GetPosition()):0} м.");
                }
            }
            if (added) Save();
        }

        /// <summary>
        /// Called by ZDOMan for each destroyed ZDO. The uid is taken out of OwnDestroyed first,
        /// even with no event active, so the set releases it in every case. Siege events go to
        /// OnSiegeDestroyed; otherwise only a ZDO with the current leader tag is logged and scanned
        /// for strikes. Exceptions are logged so they never escape into the callback.
        /// </summary>
        static void OnDestroyed(ZDO zdo)
        {
            try
            {
                var own = OwnDestroyed.Remove(zdo.m_uid);
                if (_state == null || !_state.Active) return;
                if (_state.IsSiege)
                {
                    OnSiegeDestroyed(zdo, own);
                    return;
                }
                if (zdo.GetString(TagKey, "") != "L" + Tag(_state.StartedAt)) return;
                Plugin.Log.LogInfo($"Охота: объект «{_state.Name}» уничтожен (владелец {zdo.GetOwner()}, {Health(zdo)}, ударивших игроков " +
                    $"{zdo.GetInt(ZDOVars.s_attackers, 0)}, ближайший игрок в {Nearest(zdo.GetPosition())}).");
                Strikes(zdo);
            }
            catch (Exception e) { Plugin.Log.LogError("Охота: ошибка при гибели главаря: " + e); }
        }

        /// <summary>
        /// Health of -1 means not stored, so the maximum is shown: max 500 with no stored health
        /// reads "500/500"; a max of 0 or less reports health unknown.
        /// </summary>
        static string Health(ZDO zdo)
        {
            var max = zdo.GetFloat(ZDOVars.s_maxHealth, 0f);
            var hp = zdo.GetFloat(ZDOVars.s_health, -1f);
            return max <= 0 ? "здоровье неизвестно (у клиентов не загружен)" : $"здоровье {(hp < 0 ? max : hp):0}/{max:0}";
        }

        static string Nearest(Vector3 pos)
        {
            var all = World.Players();
            // Distance on the ground plane to the closest connected player, or a dash when none is
            // connected.
            return all.Count == 0 ? "— (никого)" : $"{all.Min(p => World.DistanceXZ(p.Pos, pos)):0} м";
        }

        /// <summary>
        /// Whole seconds of the start time in invariant culture, so tags stay the same across
        /// locales and restarts.
        /// </summary>
        static string Tag(double startedAt) => ((long)startedAt).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// First tries the stored ZDOID and accepts it only with the current leader tag. Otherwise
        /// it searches for that tag near the stored place and, when found, stores the new id and
        /// saves, so later ticks take the fast path again. Returns null when neither finds the
        /// leader.
        /// </summary>
        static ZDO Leader()
        {
            var zdo = ZDOMan.instance.GetZDO(new ZDOID(_state.LeaderUser, _state.LeaderId));
            if (zdo != null && zdo.GetString(TagKey, "") == "L" + Tag(_state.StartedAt)) return zdo;
            // После перезапуска ZDOID может не совпасть — главарь ищется по метке рядом с местом
            if (_state.X == 0 && _state.Z == 0) return null;
            zdo = World.Tagged(new Vector3((float)_state.X, 0, (float)_state.Z), 2, TagKey, "L" + Tag(_state.StartedAt)).FirstOrDefault();
            if (zdo != null)
            {
                _state.LeaderUser = zdo.m_uid.UserID;
                _state.LeaderId = zdo.m_uid.ID;
                Save();
                Plugin.Log.LogInfo($"Охота: «{_state.Name}» найден после перезапуска ({zdo.m_uid}).");
            }
            return zdo;
        }

        static void RemoveQuarry(ZDO leader, Vector3 pos)
        {
            // Collects the retinue both by tag search and by stored ids still carrying the retinue
            // tag, plus the leader; the set keeps a ZDO found both ways from being destroyed
            // twice.
            var found = new HashSet<ZDO>(World.Tagged(pos, 2, TagKey, "R" + Tag(_state.StartedAt)));
            foreach (var kv in _state.Retinue)
            {
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(kv.Key, kv.Value));
                if (zdo != null && zdo.GetString(TagKey, "") == "R" + Tag(_state.StartedAt)) found.Add(zdo);
            }
            if (leader != null) found.Add(leader);
            foreach (var zdo in found) World.Destroy(zdo);
        }

        /// <summary>
        /// Polls a command file in the config folder. It is deleted right after reading so each
        /// command runs once, and a read or delete error skips it with a warning. The reply's
        /// newlines become "; " so it fits one log line.
        /// </summary>
        public static void CheckCommand()
        {
            var file = Path.Combine(Paths.ConfigPath, "elralix.BountyHunt.command");
            if (!File.Exists(file)) return;
            string line;
            try { line = File.ReadAllText(file).Trim(); File.Delete(file); }
            catch (Exception e) { Plugin.Log.LogWarning("Охота: файл команды не прочитан: " + e.Message); return; }
            Plugin.Log.LogInfo($"Охота: команда «{line}».");
            Plugin.Log.LogInfo("Охота: " + Handle(line, "файл команд", "").Replace("\n", "; "));
        }

        const string HelpText =
            "status — идёт ли охота или осада, где, когда следующая; лагеря в очереди восстановления\n" +
            "start [игрок|@ID] — добыча сейчас (у этого игрока или у случайного на поверхности)\n" +
            "siege [игрок|@ID] — осада лагеря сейчас (в кольце [Siege] от этого игрока или от случайного)\n" +
            "siege x,z — осада в лагере, ближайшем к точке (игроки не нужны)\n" +
            "stop — тихо убрать добычу или существ осады (лагерь встанет в очередь восстановления); следующая через IntervalHours";

        /// <summary>
        /// help and status work at any time; start, siege and stop need the module enabled and the
        /// state loaded.
        /// </summary>
        public static string Handle(string line, string admin, string adminId)
        {
            var command = AdminCommand.Parse(line);
            switch (command.Verb)
            {
                case "help":
                    return HelpText;
                case "status":
                    return Status();
                case "start": case "siege": case "stop":
                    if (!Plugin.Enabled.Value) return "модуль выключен в настройках (Enabled = false)";
                    if (_state == null) return "охота ещё не запущена: мир загружается";
                    if (command.Verb == "start") return Start(command.Argument);
                    return command.Verb == "siege" ? StartSiege(command.Argument) : Stop();
                default:
                    return AdminProtocol.Unknown(command.Verb, Verbs);
            }
        }

        /// <summary>
        /// Builds the admin status text, starting with the "off" note when disabled and ending with
        /// any queued restores.
        /// </summary>
        static string Status()
        {
            string off = Plugin.Enabled.Value ? "" : "выключена в настройках; ";
            if (_state == null) return Plugin.Enabled.Value ? "охота ещё не запущена: мир загружается"
                                                            : "модуль выключен в настройках (Enabled = false)";
            var now = World.Now;
            var restore = RestoreStatus();
            if (!_state.Active) return $"{off}охоты нет; следующая через {Math.Max(0, (_state.NextAt - now) / 60):0} мин" + restore;
            if (_state.IsSiege) return off + SiegeStatus(now) + restore;
            var leader = Leader();
            // When the leader is missing, the stored spawn place is shown instead, with height 0.
            var place = leader != null ? leader.GetPosition() : new Vector3((float)_state.X, 0, (float)_state.Z);
            return off + $"идёт охота на «{_state.Name}» ({_state.Leader}), " + (leader != null ? "главарь в " : "главарь не найден, место ") + Round(place) + "\n" +
                   $"осталось {Math.Max(0, (_state.ExpiresAt - now) / 60):0} мин, охотников {_state.Participants.Count}, погибли {_state.Dead.Count}" + restore;
        }

        /// <summary>
        /// An argument that AdminCommand.TryId accepts filters by id, any other text filters by
        /// player name, and empty text allows any eligible player. The random siege roll is turned
        /// off for the attempt, and the finally block clears the filters even if TrySpawn throws.
        /// </summary>
        static string Start(string who)
        {
            if (_state.Active) return "уже идёт " + (_state.IsSiege ? "осада" : "охота на") + $" «{_state.Name}» — сначала stop";
            var now = World.Now;
            var nextAt = _state.NextAt;
            string id;
            if (AdminCommand.TryId(who, out id)) _onlyId = id;
            else _onlyPlayer = who == "" ? null : who;
            _noSiege = true;
            try { TrySpawn(now); }
            finally { _noSiege = false; _onlyPlayer = null; _onlyId = null; }
            if (!_state.Active)
            {
                // TrySpawn's Wait has pushed NextAt forward on failure; putting the old value back
                // keeps, say, an event due in 40 minutes from being moved by a failed start.
                _state.NextAt = nextAt; // неудачный ручной запуск не сдвигает расписание
                Save();
                return "добыча не появилась: " + _lastWait + "; расписание не изменено";
            }
            // The shown lifetime uses the same 0.05 h floor as Spawn.
            return $"«{_state.Name}» ({_state.Leader}) в ({_state.X:0}, {_state.Z:0}), срок {Mathf.Max(0.05f, Plugin.LifetimeHours.Value):0.##} ч";
        }

        /// <summary>
        /// Removes the quarry quietly, with no rewards and no chronicle entry; a siege is handed to
        /// StopSiege. The next event is scheduled at least 0.05 h, that is 180 s, ahead.
        /// </summary>
        static string Stop()
        {
            if (!_state.Active) return "охоты сейчас нет";
            var now = World.Now;
            if (_state.IsSiege) return StopSiege(now);
            var leader = Leader();
            var pos = leader != null ? leader.GetPosition() : new Vector3((float)_state.X, 0, (float)_state.Z);
            RemoveQuarry(leader, pos);
            var name = _state.Name;
            Plugin.Log.LogInfo($"Охота: «{name}» убран по команде.");
            _state = _state.Next(now + Math.Max(0.05, Plugin.IntervalHours.Value) * 3600.0);
            _lastNearAt = 0;
            _struck = false;
            _woundLogged = false;
            Save();
            return $"«{name}» убран; следующая через {Plugin.IntervalHours.Value:0.##} ч";
        }

        // Кто в радиусе боя — охотник; кто погиб после боя — лишается награды
        static void Watch(double now, Vector3 pos, float fightRadius, float shotRadius, bool wounded, bool deathForfeits)
        {
            var changed = false;
            var players = World.Players();
            foreach (var p in players.Where(p => p.PlayerId != 0))
            {
                var d = World.DistanceXZ(p.Pos, pos);
                if (!HuntPlanner.Engaged(d, fightRadius, shotRadius, wounded)) continue;
                _lastNearAt = now;
                Names[p.PlayerId] = p.Peer.m_playerName;
                if (_state.Participants.Add(p.PlayerId))
                {
                    changed = true;
                    Plugin.Log.LogInfo($"Охота: охотник {p.PlayerId} ({p.Peer.m_playerName}), в {d:0} м" +
                        $"{(wounded ? ", главарь ранен" : "")}{(_state.IsSiege ? " от центра лагеря" : "")}.");
                }
            }
            var peerUids = new HashSet<long>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                peerUids.Add(peer.m_uid);
                // PlayerInfo results are checked through Peer, because the default result of
                // FirstOrDefault has a null Peer.
                var me = players.FirstOrDefault(p => p.Peer != null && p.Peer.m_uid == peer.m_uid);
                if (me.Peer != null && me.PlayerId != 0) PeerPlayer[peer.m_uid] = me.PlayerId;
                long id;
                if (!PeerPlayer.TryGetValue(peer.m_uid, out id) || !_state.Participants.Contains(id)) continue;
                ZDOID last;
                // A none id, for example on first sight, is only recorded; a change from one real
                // id to another is a respawn. Dead.Add returns false for a player already counted,
                // so each death is logged and saved once.
                if (LastCharacter.TryGetValue(peer.m_uid, out last) && !last.IsNone() && last != peer.m_characterID && _state.Dead.Add(id))
                {
                    changed = true;
                    Plugin.Log.LogInfo($"Охота: охотник {id} погиб{(deathForfeits ? " — без награды" : "")}.");
                }
                LastCharacter[peer.m_uid] = peer.m_characterID;
            }
            // Peers that left are forgotten in both maps, so after a reconnect the first character
            // id is only recorded and not taken as a death.
            foreach (var uid in LastCharacter.Keys.Where(uid => !peerUids.Contains(uid)).ToList())
            {
                LastCharacter.Remove(uid);
                PeerPlayer.Remove(uid);
            }
            if (changed) Save();
        }

        /// <summary>
        /// Sets the next spawn try to now plus the given seconds, for example 60 s while a raid
        /// runs.
        /// </summary>
        static void Wait(double now, double seconds, string why)
        {
            _state.NextAt = now + seconds;
            if (why != _lastWait)
            {
                _lastWait = why;
                Plugin.Log.LogInfo($"Охота: добыча откладывается — {why}.");
            }
        }

        /// <summary>
        /// Spawns either event for the players that pass the filters. Eligible players have a
        /// player id, stand on the surface away from a trial, and match any name or host-name id
        /// filter. A siege is tried when forced, or when not suppressed with the open tier at
        /// SiegeTier or more and a roll under SiegeChance. A failed random siege falls through to a
        /// hunt. Each failure path sets its own retry delay through Wait.
        /// </summary>
        static void TrySpawn(double now)
        {
            if (World.RaidRunning) { Wait(now, 60.0, "идёт набег"); return; }
            var players = World.Players();
            var forced = _forceSiege;
            var eligible = players
                .Where(p => p.PlayerId != 0 && World.OnSurface(p.Pos) && !World.NearTrial(p.Pos)
                    && (_onlyPlayer == null || string.Equals(p.Peer.m_playerName, _onlyPlayer, StringComparison.OrdinalIgnoreCase))
                    && (_onlyId == null || p.Peer.m_socket.GetHostName() == _onlyId))
                .ToList();
            if (eligible.Count == 0) { Wait(now, 60.0, "нет игроков на поверхности мира"); return; }
            var open = HuntPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            if (forced || (!_noSiege && open >= SiegeTier && Rng.NextDouble() < Plugin.SiegeChance.Value))
                if (TrySiege(now, eligible, players) || forced) return;
            if (Plugin.Targets.Count == 0) { Wait(now, 3600, "каталог пуст"); return; }

            // Up to three shuffled players are tried; for each, the planner orders tiers from the
            // player's biome tier and the open tier, and the first target with a valid place is
            // spawned.
            foreach (var player in eligible.OrderBy(_ => Rng.Next()).Take(3))
            {
                var biome = World.BiomeAt(player.Pos);
                foreach (var tier in HuntPlanner.TierOrder(BountyCatalog.TierOf(biome), open, Rng))
                {
                    var target = HuntPlanner.Pick(Plugin.Targets, tier, Rng);
                    if (target != null && FindPlace(player.Pos, target, players, out var place))
                    {
                        Spawn(now, target, place, player);
                        return;
                    }
                }
            }
            Wait(now, 300, "не нашлось места");
        }

        /// <summary>
        /// The ring is clamped to at least 50 m inside and at least 50 m wide: settings of 30 and
        /// 60 become 50 and 100. Up to 80 random ring points are tried. A point is rejected if its
        /// biome tier differs from the target's, if it is not dry land, if any player is within
        /// half the inner radius (25 m in that example), or if it is near player things, a trial or
        /// a busy zone.
        /// </summary>
        static bool FindPlace(Vector3 center, BountyTarget target, List<World.PlayerInfo> players, out Vector3 place)
        {
            var min = Mathf.Max(50f, Plugin.MinDistance.Value);
            var max = Mathf.Max(min + 50, Plugin.MaxDistance.Value);
            for (var i = 0; i < 80; i++)
            {
                double x, z;
                HuntPlanner.RingPoint(Rng, center.x, center.z, min, max, out x, out z);
                var p = new Vector3((float)x, 0, (float)z);
                if (BountyCatalog.TierOf(World.BiomeAt(p)) != target.Tier) continue;
                if (!World.DryLand(p.x, p.z, out var ground)) continue;
                // The creature is placed half a metre above the ground height that DryLand
                // reports.
                p.y = ground + 0.5f;
                if (players.Any(o => World.DistanceXZ(o.Pos, p) < min * 0.5f)) continue;
                if (World.NearPlayerThings(p) || World.NearTrial(p) || NearBusy(p)) continue;
                place = p;
                return true;
            }
            place = Vector3.zero;
            return false;
        }

        static string Round(Vector3 p) => $"({p.x:0}, {p.y:0}, {p.z:0})";

        static void Spawn(double now, BountyTarget target, Vector3 place, World.PlayerInfo near)
        {
            // The start time is made from now and the later of the previous starts, and every tag
            // of this event is built from it.
            var start = SiegePlanner.UniqueStart(now, Math.Max(_state.LastStart, _state.StartedAt));
            var leader = World.CreateCreature(target.Leader, place, Plugin.LeaderLevel.Value, "L" + Tag(start), target.Name);
            var retinue = new List<KeyValuePair<long, uint>>();
            for (var i = 0; i < target.RetinueCount; i++)
            {
                // Retinue stand evenly on a 5 m circle, offset by half a step: with four members
                // the angles are 45, 135, 225 and 315 degrees.
                var angle = (i + 0.5f) * 2 * Mathf.PI / target.RetinueCount;
                var x = place.x + 5f * Mathf.Cos(angle);
                var z = place.z + 5f * Mathf.Sin(angle);
                var zdo = World.CreateCreature(target.Retinue, new Vector3(x, WorldGenerator.instance.GetHeight(x, z) + 0.5f, z),
                    Plugin.RetinueLevel.Value, "R" + Tag(start), null);
                retinue.Add(new KeyValuePair<long, uint>(zdo.m_uid.UserID, zdo.m_uid.ID));
            }
            double hours = Mathf.Max(0.05f, Plugin.LifetimeHours.Value);
            // The new state carries over only the schedule and the restore queue from the previous
            // one.
            _state = new HuntState
            {
                NextAt = _state.NextAt,
                Active = true,
                Name = target.Name,
                Leader = target.Leader,
                Tier = target.Tier,
                LeaderUser = leader.m_uid.UserID,
                LeaderId = leader.m_uid.ID,
                Retinue = retinue,
                StartedAt = start,
                ExpiresAt = now + hours * 3600,
                X = place.x,
                Z = place.z,
                LastStart = start,
                Restores = _state.Restores,
            };
            // Per-event memory fields are reset together with the state. A stale _lastNearAt or
            // _struck would otherwise make a new quarry look fought over, and a stale character
            // id would count a death between events as a death in this one.
            _lastNearAt = 0;
            LastCharacter.Clear();
            _struck = false;
            _woundLogged = false;
            _nextPing = 0;
            _lastWait = "";
            Save();
            Plugin.Log.LogInfo($"Охота: «{target.Name}» ({target.Leader} ур.{Plugin.LeaderLevel.Value}, свита {target.RetinueCount} {target.Retinue}) " +
                               $"в {Round(place)} ({target.Biome}), в {World.DistanceXZ(near.Pos, place):0} м от {near.Peer.m_playerName}; срок {hours:0.##} ч.");
            var message = HuntTexts.Spotted(target, hours);
            // The sighting goes to every player as a message and into chat at the spawn place.
            World.MessageAll(message);
            World.Chat(place, message);
        }

        /// <summary>
        /// Rewards go only on a kill, to participants the planner keeps after removing the dead.
        /// Each payout runs in its own try, so one failure does not stop the others, and an online
        /// player whose reward failed is told. The chronicle gets the winners on a kill and all
        /// participants on an escape. The next event is scheduled at least 0.05 h ahead and the
        /// per-event memory is reset.
        /// </summary>
        static void Finish(double now, bool kill)
        {
            var winners = kill ? HuntPlanner.Winners(_state.Participants, _state.Dead) : new List<long>();
            var paid = new List<long>();
            if (kill)
            {
                var players = World.Players();
                foreach (var id in winners) try
                {
                    // Hunts pass 0 as the last argument, where sieges pass their configured reward
                    // count.
                    var rewarded = Rewards.Give(_state.Tier, _state.StartedAt, id, 0);
                    if (rewarded) paid.Add(id);
                    var me = players.FirstOrDefault(o => o.PlayerId == id);
                    if (!rewarded && me.Peer != null) World.Message(me.Peer.m_uid, "Охота: добыча взята, но награду выдать не удалось — сообщите администратору.");
                }
                catch (Exception e) { Plugin.Log.LogError($"Охота: награда игроку {id}: {e}"); }
                // Winners whose names were never seen are passed as empty strings.
                var celebration = HuntTexts.Taken(_state.Name, winners.Select(id => Names.TryGetValue(id, out var s) ? s : ""));
                World.MessageAll(celebration);
                World.Chat(Vector3.zero, celebration);
            }
            else
            {
                var message = HuntTexts.Escaped(_state.Name);
                World.MessageAll(message);
                World.Chat(Vector3.zero, message);
            }
            Plugin.Log.LogInfo($"Охота: итог «{_state.Name}» — {(kill ? "взята" : "ушла")}; охотники {string.Join(", ", _state.Participants)}; погибли {string.Join(", ", _state.Dead)}; награждены {string.Join(", ", paid)}.");
            WriteChronicle(now, kill, kill ? winners : _state.Participants.ToList());
            _state = _state.Next(now + Math.Max(0.05, Plugin.IntervalHours.Value) * 3600.0);
            _lastNearAt = 0;
            _struck = false;
            _woundLogged = false;
            Save();
            Plugin.Log.LogInfo($"Охота: следующая добыча через {Plugin.IntervalHours.Value:0.##} ч.");
        }

        /// <summary>
        /// Failures are logged as warnings and not rethrown, so finishing an event always
        /// continues. The date is the UTC calendar day, and Id is the state's Leader field, which
        /// for a siege holds the camp location name.
        /// </summary>
        static void WriteChronicle(double now, bool won, List<long> players)
        {
            try
            {
                var entry = new ChronicleEntry
                {
                    Time = now,
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "hunt",
                    Id = _state.Leader,
                    Result = won ? "victory" : "escaped",
                    Players = players.Select(id => new ChroniclePlayer(id, Names.TryGetValue(id, out var s) ? s : "")).ToList(),
                };
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Охота: летопись не записана: " + e.Message); }
        }

        static string SiegeTag(double startedAt) => "S" + Tag(startedAt);
        /// <summary>
        /// Height is 0; only X and Z matter for the tag searches and distances that use it.
        /// </summary>
        static Vector3 SiegeCenter => new Vector3((float)_state.X, 0f, (float)_state.Z);

        // Объекты клада помечены своим ключом.
        static bool IsTreasure(ZDO zdo) => zdo.GetString(TreasureTagKey, "") != "";

        // После перезапуска существа осады ищутся заново по метке; если их нет — осада окончена без наград.
        static void LoadSiege()
        {
            var name = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _busyPath = Path.Combine(Paths.ConfigPath, "elralix.BountyHunt", name + ".busy.txt");
            // SafeRead gives null on a read error, which never equals a built text, so the next
            // WriteBusy rewrites the file.
            _busyText = File.Exists(_busyPath) ? SafeRead(_busyPath) : "";
            if (_state.Active && _state.IsSiege)
            {
                var found = World.Tagged(SiegeCenter, 4, TagKey, SiegeTag(_state.StartedAt));
                _state.Mobs = found.Select(z => new KeyValuePair<long, uint>(z.m_uid.UserID, z.m_uid.ID)).ToList();
                Save();
                Plugin.Log.LogInfo($"Охота: осада «{_state.Name}» — после перезапуска найдено {found.Count} из {HuntTexts.Creatures(_state.Total)}, " +
                                   $"погибло до перезапуска {_state.Killed}.");
                if (found.Count == 0 && _state.Total > 0)
                {
                    Plugin.Log.LogWarning($"Охота: осада «{_state.Name}» — существ осады в мире нет (откат мира или стёрты); " +
                                          "осада окончена без победы и наград.");
                    QueueRestore(new List<KeyValuePair<long, uint>>());
                    _state = _state.Next(World.Now + Math.Max(0.05, Plugin.IntervalHours.Value) * 3600.0);
                    Save();
                }
            }
            foreach (var r in _state.Restores)
                Plugin.Log.LogInfo($"Охота: лагерь {Zones(r.Zones)} ждёт восстановления" +
                    (r.After > RealClock.Now ? $" (через {(r.After - RealClock.Now) / 60:0} мин)" : "") + ".");
            WriteBusy();
        }

        /// <summary>
        /// Returns null instead of throwing when the file cannot be read.
        /// </summary>
        static string SafeRead(string path)
        {
            try { return File.ReadAllText(path); }
            catch (Exception) { return null; }
        }

        // Осада вручную: с точкой — в лагере, ближайшем к ней (игроки не нужны); без
        // точки — в кольце [Siege] от игрока.
        static string StartSiege(string argument)
        {
            if (_state.Active) return "уже идёт " + (_state.IsSiege ? "осада" : "охота на") + $" «{_state.Name}» — сначала stop";
            var now = World.Now;
            var nextAt = _state.NextAt;
            double x, z;
            // A point goes to SiegeAt, which needs no players and leaves NextAt alone; other text
            // is a player filter as in Start.
            if (SiegePlanner.TryParsePoint(argument, out x, out z))
            {
                var error = SiegeAt(now, x, z);
                if (error != null) return "осада не началась: " + error + "; расписание не изменено";
            }
            else
            {
                string id;
                if (AdminCommand.TryId(argument, out id)) _onlyId = id;
                else _onlyPlayer = argument == "" ? null : argument;
                _forceSiege = true;
                try { TrySpawn(now); }
                finally { _forceSiege = false; _onlyPlayer = null; _onlyId = null; }
                if (!_state.Active)
                {
                    // A failed forced attempt has moved NextAt through Wait, so the old schedule
                    // is restored as in Start.
                    _state.NextAt = nextAt;
                    Save();
                    return "осада не началась: " + _lastWait + "; расписание не изменено";
                }
            }
            return $"осада «{_state.Name}» ({_state.Location}) в ({_state.X:0}, {_state.Z:0}): {HuntTexts.Creatures(_state.Total)}, " +
                   $"метка {SiegeTag(_state.StartedAt)}, срок {Mathf.Max(0.05f, Plugin.SiegeLifetimeHours.Value):0.##} ч";
        }

        /// <summary>
        /// A candidate camp: its location name and the instance position.
        /// </summary>
        struct Camp
        {
            public string Location;
            public Vector3 Pos;
        }

        // До трёх случайных игроков, у каждого — до двадцати случайных лагерей в кольце [Siege].
        static bool TrySiege(double now, List<World.PlayerInfo> players, List<World.PlayerInfo> all)
        {
            var min = Mathf.Max(50f, Plugin.SiegeMinDistance.Value);
            var max = Mathf.Max(min + 50, Plugin.SiegeMaxDistance.Value);
            // Random sieges wait until SiegeTier is open, but a forced siege skips this check.
            if (!_forceSiege && HuntPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys())) < SiegeTier) { Wait(now, 60.0, "Равнины ещё не открыты — осады нет"); return false; }
            var camps = Camps();
            if (camps.Count == 0) { Wait(now, 300.0, "в мире нет лагерей " + Plugin.SiegeLocations.Value); return false; }
            foreach (var player in players.OrderBy(_ => Rng.Next()).Take(3))
            {
                foreach (var camp in camps.Where(c => { var d = World.DistanceXZ(player.Pos, c.Pos); return d >= min && d <= max; })
                    .OrderBy(_ => Rng.Next()).Take(20))
                {
                    if (Unsafe(camp, all, min * 0.5f) != null) continue;
                    var error = SpawnSiege(now, camp, $"в {World.DistanceXZ(player.Pos, camp.Pos):0} м от {player.Peer.m_playerName}");
                    if (error != null) { Wait(now, 300.0, error); return false; }
                    return true;
                }
            }
            Wait(now, 300, "не нашлось лагеря для осады");
            return false;
        }

        // Точка от команды: ближайший подходящий из десяти ближайших лагерей;
        // если ни один не подошёл — причина для самого близкого.
        static string SiegeAt(double now, double x, double z)
        {
            var point = new Vector3((float)x, 0f, (float)z);
            var camps = Camps().OrderBy(c => World.DistanceXZ(c.Pos, point)).ToList();
            if (camps.Count == 0) return "в мире нет лагерей " + Plugin.SiegeLocations.Value;
            string first = null;
            foreach (var camp in camps.Take(10))
            {
                var problem = Unsafe(camp, null, 0f);
                if (problem == null) return SpawnSiege(now, camp, $"в {World.DistanceXZ(camp.Pos, point):0} м от точки ({x:0}, {z:0})");
                first = first ?? "ближайший лагерь " + Round(camp.Pos) + " не подходит — " + problem;
            }
            return first;
        }

        /// <summary>
        /// Location names are split on commas, semicolons and spaces and matched
        /// case-insensitively: "a; B,c" gives a, B and c.
        /// </summary>
        static List<Camp> Camps()
        {
            var wanted = new HashSet<string>(Plugin.SiegeLocations.Value
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            var camps = new List<Camp>();
            foreach (var kv in ZoneSystem.instance.m_locationInstances)
            {
                var name = LocationName(kv.Value);
                if (name != null && wanted.Contains(name)) camps.Add(new Camp { Location = name, Pos = kv.Value.m_position });
            }
            return camps;
        }

        /// <summary>
        /// Prefers the location's prefab name and falls back to the prefab's own Name when it is
        /// empty; a missing location gives null.
        /// </summary>
        static string LocationName(ZoneSystem.LocationInstance instance)
        {
            var location = instance.m_location;
            if (location == null) return null;
            return string.IsNullOrEmpty(location.m_prefabName) ? location.m_prefab.Name : location.m_prefabName;
        }

        /// <summary>
        /// Returns the first problem found, in a fixed order, or null when the camp can host a
        /// siege. A null player list or zero keepOff skips the player check.
        /// </summary>
        static string Unsafe(Camp camp, List<World.PlayerInfo> players, float keepOff)
        {
            if (World.NearPlayerThings(camp.Pos)) return "рядом вещи игроков";
            if (World.NearTrial(camp.Pos)) return "рядом испытание Mine Portal";
            var temple = StartTemple();
            if (temple.HasValue && World.DistanceXZ(temple.Value, camp.Pos) < TempleKeepOff) return "рядом стартовый алтарь";
            if (NearBusy(camp.Pos)) return "лагерь ждёт восстановления";
            if (players != null && players.Any(p => World.DistanceXZ(p.Pos, camp.Pos) < keepOff)) return "рядом игроки";
            return null;
        }

        // Стартовый алтарь ищется один раз.
        static Vector3? StartTemple()
        {
            if (!_templeChecked)
            {
                _templeChecked = true;
                foreach (var kv in ZoneSystem.instance.m_locationInstances)
                    if (LocationName(kv.Value) == "StartTemple") { _temple = kv.Value.m_position; break; }
            }
            return _temple;
        }

        /// <summary>
        /// Returns null on success or an error text. Parse warnings are logged, entries whose
        /// prefab is not in the game are dropped, and an empty mix ends the attempt without
        /// spawning anything. Each creature stands at a ring point from 6 m to the spread radius
        /// around the camp, one metre above ground. Spread is at least 8 m and level at least 1.
        /// </summary>
        static string SpawnSiege(double now, Camp camp, string where)
        {
            var warnings = new List<string>();
            var mix = SiegePlanner.ParseMix(Plugin.SiegeMix.Value, warnings);
            warnings.ForEach(m => Plugin.Log.LogWarning("Охота: Siege.Mix — " + m));
            foreach (var m in mix.Where(k => ZNetScene.instance.GetPrefab(k.Key) == null).ToList())
            {
                Plugin.Log.LogWarning("Охота: существа " + m.Key + " нет в игре — в осаде пропущено.");
                mix.Remove(m);
            }
            if (mix.Count == 0) return "состав осады (Siege.Mix) пуст";
            var count = SiegePlanner.Count(Plugin.SiegeMinCount.Value, Plugin.SiegeMaxCount.Value, Rng);
            var prefabs = SiegePlanner.Compose(mix, count, Rng);
            var start = SiegePlanner.UniqueStart(now, Math.Max(_state.LastStart, _state.StartedAt));
            var tag = SiegeTag(start);
            var level = Mathf.Max(1, Plugin.SiegeLevel.Value);
            var spread = Mathf.Max(8f, Plugin.SiegeSpreadRadius.Value);
            var spawned = new List<KeyValuePair<long, uint>>();
            foreach (var prefab in prefabs)
            {
                double x, z;
                HuntPlanner.RingPoint(Rng, camp.Pos.x, camp.Pos.z, 6, spread, out x, out z);
                var at = new Vector3((float)x, WorldGenerator.instance.GetHeight((float)x, (float)z) + 1f, (float)z);
                var zdo = World.CreateCreature(prefab, at, level, tag, null);
                spawned.Add(new KeyValuePair<long, uint>(zdo.m_uid.UserID, zdo.m_uid.ID));
            }
            double hours = Mathf.Max(0.05f, Plugin.SiegeLifetimeHours.Value);
            var campName = SiegePlanner.CampName(camp.Location);
            _state = new HuntState
            {
                NextAt = _state.NextAt,
                Active = true,
                Kind = HuntState.SiegeKind,
                Name = campName,
                Leader = camp.Location,
                Location = camp.Location,
                Tier = SiegeTier,
                StartedAt = start,
                ExpiresAt = now + hours * 3600,
                X = camp.Pos.x,
                Z = camp.Pos.z,
                Mobs = spawned,
                Total = spawned.Count,
                Restores = _state.Restores,
                LastStart = start,
            };
            _lastNearAt = 0;
            LastCharacter.Clear();
            _lastStrikeAt = 0;
            // NaN makes the first siege tick record a baseline fingerprint instead of counting as
            // a strike.
            _strikePrint = float.NaN;
            _nextSiegePing = 0;
            _lastWait = "";
            Save();
            // Written at once so the new siege zones are marked busy before the next tick.
            WriteBusy();
            // Groups the spawned prefabs for the log: A, A, B reads "A ×2, B ×1".
            var composition = string.Join(", ", prefabs.GroupBy(c => c).Select(g => $"{g.Key} ×{g.Count()}"));
            Plugin.Log.LogInfo($"Охота: осада «{campName}» ({camp.Location}) в {Round(camp.Pos)}, {where}: {HuntTexts.Creatures(spawned.Count)} ур.{level} ({composition}), " +
                               $"метка {tag}, зоны {Zones(SiegePlanner.ZonesInCircle(camp.Pos.x, camp.Pos.z, Plugin.SiegeRestoreRadius.Value))}; " +
                               $"срок {hours:0.##} ч.");
            // The announced tier is the camp's biome tier, but never lower than SiegeTier.
            var message = HuntTexts.SiegeStarted(spawned.Count, Math.Max(SiegeTier, BountyCatalog.TierOf(World.BiomeAt(camp.Pos))), hours);
            World.MessageAll(message);
            World.Chat(camp.Pos, message);
            return null;
        }

        // Охотники осады — кто рядом с лагерем или ранил существо; бой идёт, пока меняются здоровье и ударившие.
        static void TickSiege(double now)
        {
            var center = SiegeCenter;
            var mobs = SiegeMobs();
            // The kill count is capped at Total so the win and half-down checks never see more
            // kills than creatures.
            var killed = Math.Min(_state.Killed, _state.Total);
            Watch(now, center, Plugin.SiegeFightRadius.Value, 0f, false, Plugin.SiegeDeathForfeits.Value);
            SiegeMarks(mobs);
            // A fingerprint of alive count, kills, total health and attacker counts; any change of
            // more than 0.01 marks a strike, so a creature dropping from 100 to 90 health keeps
            // the siege fighting.
            var print = mobs.Count + killed + mobs.Sum(z => z.GetFloat(ZDOVars.s_health, -1f) + z.GetInt(ZDOVars.s_attackers, 0));
            if (!float.IsNaN(_strikePrint) && Math.Abs(print - _strikePrint) > 0.01f) _lastStrikeAt = now;
            _strikePrint = print;
            // The half-down message goes out once per siege and only while creatures remain.
            if (!_state.HalfAnnounced && mobs.Count > 0 && SiegePlanner.HalfDown(killed, _state.Total))
            {
                _state.HalfAnnounced = true;
                Save();
                Plugin.Log.LogInfo($"Охота: осада — погибло {killed} из {_state.Total}.");
                var half = HuntTexts.SiegeHalf(mobs.Count);
                World.MessageAll(half);
                World.Chat(center, half);
            }
            var hunters = SiegeWinners().Count;
            // Victory is checked before the empty-camp case, so killing the last creatures with
            // enough kills and hunters counts as a win.
            if (SiegePlanner.Won(killed, _state.Total, Plugin.SiegeWinShare.Value, hunters))
            {
                Plugin.Log.LogInfo($"Охота: осада — погибло {killed} из {_state.Total} (нужно {SiegePlanner.Needed(_state.Total, Plugin.SiegeWinShare.Value)}), охотников {hunters}: победа.");
                FinishSiege(now, true, mobs);
                return;
            }
            // Every creature is gone without the win condition being met, so the siege ends
            // without a winner.
            if (mobs.Count == 0)
            {
                Plugin.Log.LogInfo($"Охота: осада — живых существ не осталось, погибло {killed} из {_state.Total}, охотников {hunters}: не победа.");
                FinishSiege(now, false, mobs);
                return;
            }
            // The siege counts as fighting if a participant was near within KillWindow or the
            // fingerprint changed within StrikeWindow.
            var fighting = now - _lastNearAt <= KillWindow || now - _lastStrikeAt <= StrikeWindow;
            if (HuntPlanner.Expired(now, _state.ExpiresAt, fighting, FightGrace))
            {
                Plugin.Log.LogInfo($"Охота: срок осады вышел — погибло {killed} из {_state.Total}, оставшиеся убраны.");
                FinishSiege(now, false, mobs);
                return;
            }
            if (Time.time < _nextSiegePing) return;
            _nextSiegePing = Time.time + Mathf.Max(1f, Plugin.PingSeconds.Value);
            World.Ping(center, HuntTexts.SiegePingName(_state.Name));
        }

        /// <summary>
        /// Live siege creatures: stored ids that still exist, were not removed by this class and
        /// carry the current siege tag.
        /// </summary>
        static List<ZDO> SiegeMobs() => ByIds(_state.Mobs, SiegeTag(_state.StartedAt));

        static List<ZDO> ByIds(IEnumerable<KeyValuePair<long, uint>> ids, string tag)
        {
            var found = new List<ZDO>();
            foreach (var kv in ids)
            {
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(kv.Key, kv.Value));
                if (zdo != null && !OwnDestroyed.Contains(zdo.m_uid) && zdo.GetString(TagKey, "") == tag) found.Add(zdo);
            }
            return found;
        }

        /// <summary>
        /// Without death forfeits, every participant wins, dead or not.
        /// </summary>
        static List<long> SiegeWinners()
        {
            if (!Plugin.SiegeDeathForfeits.Value) return _state.Participants.ToList();
            return HuntPlanner.Winners(_state.Participants, _state.Dead);
        }

        /// <summary>
        /// Own removals and ZDOs of other sieges are ignored. A real death raises Killed, capped at
        /// Total, and the dying creature is scanned so its last attackers become hunters.
        /// </summary>
        static void OnSiegeDestroyed(ZDO zdo, bool own)
        {
            if (own || zdo.GetString(TagKey, "") != SiegeTag(_state.StartedAt)) return;
            _state.Killed = Math.Min(_state.Total, _state.Killed + 1);
            Save();
            Plugin.Log.LogInfo($"Охота: существо осады {ZoneReset.PrefabName(zdo)} погибло — {_state.Killed} из {_state.Total} " +
                               $"(ударивших игроков {zdo.GetInt(ZDOVars.s_attackers, 0)}).");
            SiegeMarks(new List<ZDO> { zdo });
        }

        /// <summary>
        /// On a win, participants the winner rule keeps get SiegeTier rewards with at least one
        /// reward each. Surviving creatures of a won siege stay in the world and are handed to the
        /// restore, which removes them later; a lost siege removes them at once.
        /// </summary>
        static void FinishSiege(double now, bool won, List<ZDO> mobs)
        {
            var winners = won ? SiegeWinners() : new List<long>();
            var paid = new List<long>();
            if (won)
            {
                var players = World.Players();
                foreach (var id in winners)
                {
                    try
                    {
                        var rewarded = Rewards.Give(SiegeTier, _state.StartedAt, id, Math.Max(1, Plugin.SiegeRewardCount.Value));
                        if (rewarded) paid.Add(id);
                        var me = players.FirstOrDefault(o => o.PlayerId == id);
                        if (!rewarded && me.Peer != null) World.Message(me.Peer.m_uid, "Охота: лагерь взят, но награду выдать не удалось — сообщите администратору.");
                    }
                    catch (Exception e) { Plugin.Log.LogError($"Охота: награда игроку {id}: {e}"); }
                }
            }
            var taken = won ? HuntTexts.SiegeTaken(_state.Name, winners.Select(id => Names.TryGetValue(id, out var s) ? s : "")) : HuntTexts.SiegeHeld(_state.Name);
            World.MessageAll(taken);
            World.Chat(Vector3.zero, taken);
            Plugin.Log.LogInfo($"Охота: итог осады «{_state.Name}» — {(won ? "взят" : "устоял")}; погибло {_state.Killed} из {_state.Total}, живых {mobs.Count}; " +
                               $"охотники {string.Join(", ", _state.Participants)}; погибли {string.Join(", ", _state.Dead)}; награждены {string.Join(", ", paid)}.");
            WriteChronicle(now, won, won ? winners : _state.Participants.ToList());
            var survivors = new List<KeyValuePair<long, uint>>();
            if (won) survivors = mobs.Select(z => new KeyValuePair<long, uint>(z.m_uid.UserID, z.m_uid.ID)).ToList();
            else RemoveSiegeMobs(SiegeCenter, SiegeTag(_state.StartedAt), mobs);
            // Runs before _state is replaced, because QueueRestore reads the siege's place, tag
            // and location from _state.
            QueueRestore(survivors);
            _state = _state.Next(now + Math.Max(0.05, Plugin.IntervalHours.Value) * 3600.0);
            _lastNearAt = 0;
            _lastStrikeAt = 0;
            Save();
            WriteBusy();
            Plugin.Log.LogInfo($"Охота: следующая добыча через {Plugin.IntervalHours.Value:0.##} ч.");
        }

        /// <summary>
        /// Removes the creatures by stored ids and by tag, then queues the camp for restore with no
        /// survivors before replacing the state, for the same reason as in FinishSiege.
        /// </summary>
        static string StopSiege(double now)
        {
            var removed = RemoveSiegeMobs(SiegeCenter, SiegeTag(_state.StartedAt), SiegeMobs());
            var name = _state.Name;
            Plugin.Log.LogInfo($"Охота: осада «{name}» снята по команде, убрано {HuntTexts.Creatures(removed)}.");
            QueueRestore(new List<KeyValuePair<long, uint>>());
            _state = _state.Next(now + Math.Max(0.05, Plugin.IntervalHours.Value) * 3600.0);
            _lastNearAt = 0;
            _lastStrikeAt = 0;
            Save();
            WriteBusy();
            return $"осада «{name}» снята, убрано {HuntTexts.Creatures(removed)}; лагерь восстановится через {Plugin.SiegeRestoreDelayMinutes.Value:0.##} мин, " +
                   $"когда рядом не будет игроков; следующая охота через {Plugin.IntervalHours.Value:0.##} ч";
        }

        // Свои удаления запоминаются в OwnDestroyed, чтобы не считать их гибелью.
        static int RemoveSiegeMobs(Vector3 center, string tag, IEnumerable<ZDO> known)
        {
            var found = new HashSet<ZDO>();
            // Known ZDOs count only with the matching tag; the tag search near the center then
            // adds any the id list missed.
            foreach (var zdo in known ?? Enumerable.Empty<ZDO>()) if (zdo != null && zdo.GetString(TagKey, "") == tag) found.Add(zdo);
            found.UnionWith(World.Tagged(center, 4, TagKey, tag));
            var removed = 0;
            foreach (var zdo in found)
                if (OwnDestroyed.Add(zdo.m_uid))
                {
                    World.Destroy(zdo);
                    removed++;
                }
            // The set is emptied once it passes 20000 entries so it cannot grow without bound.
            if (OwnDestroyed.Count > 20000) OwnDestroyed.Clear();
            return removed;
        }

        /// <summary>
        /// Queues the current siege's camp for reset. After is real-clock seconds: the delay in
        /// minutes times 60, with negative delays treated as 0. The zones are those in the restore
        /// radius, at least 1, and the given survivors are removed when the reset starts.
        /// </summary>
        static void QueueRestore(List<KeyValuePair<long, uint>> survivors)
        {
            var r = new SiegeRestore
            {
                After = RealClock.Now + Math.Max(0f, Plugin.SiegeRestoreDelayMinutes.Value) * 60.0,
                X = _state.X,
                Z = _state.Z,
                Tag = SiegeTag(_state.StartedAt),
                Location = _state.Location,
                Zones = SiegePlanner.ZonesInCircle(_state.X, _state.Z, Mathf.Max(1f, Plugin.SiegeRestoreRadius.Value)),
                Mobs = survivors,
            };
            _state.Restores.Add(r);
            Plugin.Log.LogInfo($"Охота: лагерь {Zones(r.Zones)} ждёт восстановления через {Plugin.SiegeRestoreDelayMinutes.Value:0.##} мин" +
                               (survivors.Count > 0 ? $"; выживших {survivors.Count} уберёт восстановление." : "."));
        }

        // Зоны игроков считаются один раз за проход.
        static void TickRestores()
        {
            if (_state.Restores.Count == 0) return;
            List<ZonePoint> players = null;
            // Iterates a copy, since DropRestore removes entries from the live list during the
            // loop.
            foreach (var r in _state.Restores.ToList()) try
            {
                // A restore whose clearing has begun only checks on its progress.
                if (Resetting.ContainsKey(r)) { CompleteRestore(r); continue; }
                players ??= World.Players().Select(p => SiegePlanner.ZoneOf(p.Pos.x, p.Pos.z)).ToList();
                // Only zones that have already been generated can be reset.
                var generated = r.Zones.Select(ToZone).Where(ZoneReset.IsGenerated).ToList();
                ZDO blocker = null;
                // The planner gets the real time, the restore, player zones and the clear-zone
                // count, plus a callback that checks the zones for blocking objects and maps the
                // zone result onto the planner's block kinds; blocker is set only if that callback
                // ran.
                switch (SiegePlanner.Decide(RealClock.Now, r, players, Mathf.Max(0, Plugin.SiegeRestoreClearZones.Value), () =>
                    { var block = ZoneReset.Check(generated, IsTreasure, out blocker);
                      return block == ZoneBlock.Wait ? RestoreBlock.Wait : block == ZoneBlock.Keep ? RestoreBlock.Keep : RestoreBlock.None; }))
                {
                    case RestoreStep.WaitPlayers: LogWait(r, "players", "Охота: восстановление лагеря " + Zones(r.Zones) + " ждёт, пока рядом нет игроков."); break;
                    case RestoreStep.WaitThings:
                        var thing = blocker == null ? "?" : IsTreasure(blocker) ? "клад" : ZoneReset.PrefabName(blocker);
                        LogWait(r, "things:" + thing, "Охота: восстановление лагеря " + Zones(r.Zones) + " ждёт — в его зонах " + thing + " (" + Round(blocker?.GetPosition() ?? Vector3.zero) + "); попробую позже."); break;
                    case RestoreStep.Cancel:
                        // Cancelling still removes any siege creatures left in the camp before
                        // dropping the restore.
                        var removed = RemoveSiegeMobs(new Vector3((float)r.X, 0f, (float)r.Z), r.Tag, ByIds(r.Mobs, r.Tag));
                        Plugin.Log.LogWarning("Охота: восстановление лагеря " + Zones(r.Zones) + " отменено — в его зонах вещи игроков " +
                                           "(" + (blocker == null ? "?" : ZoneReset.PrefabName(blocker)) + " в " + Round(blocker?.GetPosition() ?? Vector3.zero) + "); " +
                                           "убрано " + HuntTexts.Creatures(removed) + " осады.");
                        DropRestore(r); break;
                    case RestoreStep.Reset: StartRestore(r, generated); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Охота: ошибка восстановления лагеря {Zones(r.Zones)} — снят с очереди: {e}");
                List<Vector2s> zones;
                if (ResetZones.TryGetValue(r, out zones))
                    foreach (var zone in zones) try { ZoneReset.Unregister(zone); }
                        catch (Exception e2) { Plugin.Log.LogError($"Охота: зона {zone.x},{zone.y} не снята с учёта: {e2.Message}"); }
                DropRestore(r);
            }
        }

        /// <summary>
        /// Logs a wait only when its reason differs from the last one logged for this restore, so a
        /// steady wait writes one line.
        /// </summary>
        static void LogWait(SiegeRestore r, string reason, string text)
        {
            string last;
            if (!WaitLogged.TryGetValue(r, out last) || last != reason) { WaitLogged[r] = reason; Plugin.Log.LogInfo(text); }
        }

        /// <summary>
        /// Leftover siege creatures, such as survivors of a won siege, are removed first. If the
        /// camp's own zone or all of its zones were never generated there is nothing to rebuild, so
        /// the restore is dropped. Otherwise the zones are recorded as clearing and their objects
        /// destroyed, with IsTreasure passed to the helper; later ticks go to CompleteRestore.
        /// </summary>
        static void StartRestore(SiegeRestore r, List<Vector2s> generated)
        {
            var at = new Vector3((float)r.X, 0f, (float)r.Z);
            var removed = RemoveSiegeMobs(at, r.Tag, ByIds(r.Mobs, r.Tag));
            var mobs = removed > 0 ? $", существ осады {removed}" : "";
            if (!ZoneReset.IsGenerated(ZoneSystem.GetZone(at)) || generated.Count == 0)
            {
                Plugin.Log.LogInfo($"Охота: лагерь {Zones(r.Zones)} ещё не строился — восстанавливать нечего{mobs}.");
                DropRestore(r);
                return;
            }
            ResetZones[r] = generated;
            Resetting[r] = Time.time;
            var destroyed = ZoneReset.DestroyAll(generated, IsTreasure);
            Plugin.Log.LogInfo($"Охота: восстановление лагеря {Zones(r.Zones)} — зон {generated.Count}, удалено объектов {destroyed}{mobs}.");
        }

        /// <summary>
        /// While objects remain and fewer than 30 Unity seconds have passed since clearing began,
        /// the leftovers are destroyed again and the restore waits. After that, any remains are
        /// logged as a warning, the zones are unregistered anyway and the restore is dropped.
        /// </summary>
        static void CompleteRestore(SiegeRestore r)
        {
            var zones = ResetZones[r];
            var left = ZoneReset.Remaining(zones, IsTreasure);
            if (left.Count > 0 && Time.time - Resetting[r] < ResetWaitSeconds)
            {
                // Пока не вышло время ожидания, оставшиеся объекты удаляются повторно.
                foreach (var zdo in left) ZoneReset.Destroy(zdo);
                return;
            }
            if (left.Count > 0)
            {
                var remains = string.Join(", ", left.GroupBy(ZoneReset.PrefabName).Select(g => $"{g.Key} ×{g.Count()}"));
                Plugin.Log.LogWarning($"Охота: после очистки лагеря осталось объектов {left.Count}: {remains}.");
            }
            foreach (var zone in zones) ZoneReset.Unregister(zone);
            Plugin.Log.LogInfo($"Охота: лагерь восстановлен — зоны {string.Join("; ", zones.Select(z => $"{z.x},{z.y}"))}; заново построится при следующем визите.");
            DropRestore(r);
        }

        /// <summary>
        /// Forgets the restore in every map and in the saved queue, then saves and refreshes the
        /// busy file.
        /// </summary>
        static void DropRestore(SiegeRestore r)
        {
            Resetting.Remove(r);
            ResetZones.Remove(r);
            WaitLogged.Remove(r);
            _state.Restores.Remove(r);
            Save();
            WriteBusy();
        }

        static Vector2s ToZone(ZonePoint z) { return new Vector2s(z.X, z.Y); }
        static string Zones(IEnumerable<ZonePoint> zones) { return string.Join("; ", zones.Select(z => z.ToString())); }

        /// <summary>
        /// Zones of an active siege's circle plus those of each queued restore; empty before the
        /// state is loaded, and the same zone can appear more than once.
        /// </summary>
        static List<ZonePoint> BusyZones()
        {
            var zones = new List<ZonePoint>();
            if (_state == null) return zones;
            if (_state.Active && _state.IsSiege) zones.AddRange(SiegePlanner.ZonesInCircle(_state.X, _state.Z, Mathf.Max(1f, Plugin.SiegeRestoreRadius.Value)));
            foreach (var r in _state.Restores) zones.AddRange(r.Zones);
            return zones;
        }

        /// <summary>
        /// Checks the zone of the position against the busy zones through SiegePlanner.NearBusy.
        /// </summary>
        static bool NearBusy(Vector3 pos) { return SiegePlanner.NearBusy(SiegePlanner.ZoneOf(pos.x, pos.z), BusyZones(), 1); }

        static void WriteBusy()
        {
            // Nothing is written before LoadSiege has set the path.
            if (_busyPath == null) return;
            var text = SiegePlanner.BusyText(BusyZones());
            if (text == _busyText) return;
            try
            {
                // An empty list deletes the file instead of writing an empty one.
                if (text == "") File.Delete(_busyPath);
                else File.WriteAllText(_busyPath, text);
                // The cached text changes only after a successful write or delete, so a failed
                // attempt is retried on the next tick.
                _busyText = text;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Охота: файл занятых зон не записан: " + e.Message); }
        }

        // Игрок, ударивший любое существо осады, становится охотником.
        static void SiegeMarks(IList<ZDO> mobs)
        {
            // Each player is checked once per call, whichever creature they hit. _lastStrikeAt
            // moves only for a new participant, since ongoing fighting is caught by the
            // fingerprint in TickSiege.
            if (mobs.Count == 0) return;
            var changed = false;
            foreach (var p in World.Players().Where(p => p.PlayerId != 0))
            {
                var key = ZDOVars.s_attackers + p.Peer.m_playerName;
                var hit = mobs.FirstOrDefault(z => z.GetBool(key, false));
                if (hit == null) continue;
                Names[p.PlayerId] = p.Peer.m_playerName;
                if (!_state.Participants.Add(p.PlayerId)) continue;
                changed = true;
                _lastStrikeAt = World.Now;
                Plugin.Log.LogInfo($"Охота: охотник {p.PlayerId} ({p.Peer.m_playerName}) ранил существо осады, в {World.DistanceXZ(p.Pos, hit.GetPosition()):0} м.");
            }
            if (changed) Save();
        }

        /// <summary>
        /// The kills needed for victory come from the same planner call the win check uses, so
        /// status and outcome agree.
        /// </summary>
        static string SiegeStatus(double now)
        {
            var mobs = SiegeMobs();
            return $"идёт осада «{_state.Name}» ({_state.Location}) в ({_state.X:0}, {_state.Z:0}), метка {SiegeTag(_state.StartedAt)}\n" +
                   $"живых {mobs.Count} из {_state.Total}, погибло {_state.Killed} (для победы {SiegePlanner.Needed(_state.Total, Plugin.SiegeWinShare.Value)}), " +
                   $"охотников {_state.Participants.Count}, осталось {Math.Max(0, (_state.ExpiresAt - now) / 60):0} мин";
        }

        /// <summary>
        /// Each queued restore gets one line whose state follows this precedence: clearing in
        /// progress, then delay still running, then waiting on an object (the text after the
        /// "things:" prefix, so "things:X" shows X), then waiting for players to leave.
        /// </summary>
        static string RestoreStatus()
        {
            if (_state.Restores.Count == 0) return "";
            var now = RealClock.Now;
            return string.Concat(_state.Restores.Select(r => {
                string waiting;
                var state = Resetting.ContainsKey(r) ? "идёт очистка"
                    : r.After > now ? $"через {(r.After - now) / 60:0} мин"
                    : WaitLogged.TryGetValue(r, out waiting) && waiting.StartsWith("things:", StringComparison.Ordinal)
                        ? "ждёт: в зонах " + waiting.Substring(7)
                        : "когда рядом не будет игроков";
                return $"\nждёт восстановления: {SiegePlanner.CampName(r.Location)} ({r.X:0}, {r.Z:0}), зоны {Zones(r.Zones)} — {state}";
            }));
        }
    }
}
