using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elralix.Admin
{
    // Server side of the admin channel: one ZRpc handler for all modules,
    // registered per peer by the assembly that owns the scan.
    //
    // The handler registers per peer on the owner's scan tick, not at the
    // handshake: authorization needs the peer's info, which can arrive late.
    // Registration is idempotent. Denials are logged with the player's name,
    // host and the command line, throttled per peer.
    static class AdminChannel
    {
        const float ScanSeconds = 1f;
        /// <summary>
        /// Denial log entries are keyed per RPC connection and pruned when the connection goes
        /// away.
        /// </summary>
        const float DenialLogSeconds = 30f; // repeated denial of one peer: once in half a minute
        static ManualLogSource _log;
        static bool _owner;
        static bool _announced;
        static float _nextScan;
        static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        static readonly Dictionary<ZRpc, float> LastDenial = new Dictionary<ZRpc, float>();

        // Called by every module at load. The first assembly to claim
        // ownership runs the scan.
        public static void Register(string module, string[] verbs,
            Func<string, string, string, string> handler, ManualLogSource log)
        {
            _log = log;
            if (AdminRegistry.Shared.Register(module, verbs, handler))
                log.LogWarning($"Админ-канал: модуль {module} зарегистрирован повторно — обработчик заменён.");
            // Only the owning assembly runs Tick's scan, so the shared handler is registered once
            // per peer even with several modules loaded.
            if (AdminRegistry.Shared.ClaimOwner(typeof(AdminChannel).Assembly.GetName().Name))
                _owner = true;
        }

        public static void Tick()
        {
            if (!_owner || ZNet.instance == null || !ZNet.instance.IsServer()
                || UnityEngine.Time.realtimeSinceStartup < _nextScan) return;
            // The next scan time is set before scanning, so an exception in Scan still waits a
            // full interval before retrying.
            _nextScan = UnityEngine.Time.realtimeSinceStartup + ScanSeconds;
            try { Scan(); }
            catch (Exception e) { _log.LogError("Админ-канал: ошибка: "+e); }
        }

        // File channel of one module: <config folder>/<guid>.command.
        // The file is read and deleted, then its line goes to the handler.
        public static void CheckFile(string guid, string logPrefix,
            Func<string, string, string, string> handler)
        {
            var path = Path.Combine(Paths.ConfigPath, guid + ".command");
            if (!File.Exists(path)) return;
            string line;
            // The file is deleted right after reading so the same command does not run again on
            // the next check; a read failure leaves it in place.
            try { line = File.ReadAllText(path).Trim(); File.Delete(path); }
            catch (Exception e) { _log.LogWarning($"{logPrefix}: файл команды не прочитан: {e.Message}"); return; }
            _log.LogInfo($"{logPrefix}: команда «{AdminProtocol.ForLog(line)}».");
            try { _log.LogInfo($"{logPrefix}: {handler(line, "файл команд", "").Replace("\n", "; ")}"); }
            catch (Exception e) { _log.LogError($"{logPrefix}: ошибка команды: {e}"); }
        }

        static void Scan()
        {
            if (!_announced)
            {
                _announced = true;
                _log.LogInfo($"Админ-канал: владелец {AdminRegistry.Shared.Owner}, модули: "
                    +string.Join(", ", AdminRegistry.Shared.Modules())+".");
            }
            // Only live RPC connections are tracked: a new connection can
            // reuse a memory address, and a stale reference could mistake the
            // new client for one whose handler is already registered.
            var live = new HashSet<ZRpc>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_rpc == null) continue;
                live.Add(peer.m_rpc);
                // HashSet.Add returns false for a known connection, which keeps registration to
                // once per connection.
                if (Registered.Add(peer.m_rpc))
                    peer.m_rpc.Register<ZPackage>(AdminProtocol.RequestRpc, OnRequest);
            }
            // Dropping closed connections lets a new connection with an equal reference be
            // registered again.
            Registered.RemoveWhere(r => !live.Contains(r));
            foreach (var r in new List<ZRpc>(LastDenial.Keys))
                if (!live.Contains(r)) LastDenial.Remove(r);
        }

        static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            int id = 0; // correlation id becomes known before reading the rest
            AdminReply reply;
            try
            {
                int protocol = pkg.ReadInt();
                // The id is read early so that even a failing read after it replies with the right
                // correlation id.
                id = pkg.ReadInt();
                string module = pkg.ReadString();
                string line = pkg.ReadString();
                reply = Handle(rpc, protocol, module, line);
            }
            catch (Exception e) // malformed package: a strict reader throws past end
            {
                var peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
                // A malformed request from a peer that is not ready gets no reply and no log
                // entry.
                if (peer == null || !peer.IsReady()) return;
                LogThrottled(rpc, $"Админ-канал: неверный запрос от {AdminProtocol.ForLog(peer.m_playerName)}: {AdminProtocol.ForLog(e.Message)}");
                reply = new AdminReply(AdminProtocol.Invalid, "неверный запрос");
            }
            // Handle returns null only for a missing or not-ready peer.
            if (reply == null) return; // peer not ready: no reply surface at all
            var package = new ZPackage();
            package.Write(AdminProtocol.Version);
            package.Write(id);
            package.Write(reply.Code);
            package.Write(AdminProtocol.Truncate(reply.Text));
            rpc.Invoke(AdminProtocol.ReplyRpc, package);
        }

        static void LogThrottled(ZRpc rpc, string message)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (!LastDenial.TryGetValue(rpc, out float last) || now - last >= DenialLogSeconds)
            {
                LastDenial[rpc] = now;
                _log.LogWarning(message);
            }
        }

        static AdminReply Handle(ZRpc rpc, int protocol, string module, string line)
        {
            var peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            if (peer == null || !peer.IsReady()) return null;
            var rejected = AdminProtocol.Check(protocol, module, line);
            if (rejected != null) return rejected;
            string who = AdminProtocol.ForLog(peer.m_playerName);
            string addr = AdminProtocol.ForLog(peer.m_socket.GetHostName());
            string shown = AdminProtocol.ForLog(AdminProtocol.Shown(module, line));
            // A peer without a character in the world is denied even if its host is on the admin
            // list.
            bool ingame = !peer.m_characterID.IsNone();
            if (!ingame || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                LogThrottled(rpc, $"Админ-канал: отказано {who} ({addr}): {shown}");
                // Both denial reasons go through the throttled log, so repeated attempts do not
                // flood it.
                return new AdminReply(AdminProtocol.Denied, ingame
                    ? "отказано: нужны права администратора"
                    : "отказано: персонаж не в мире (ещё не вошёл или погиб)");
            }
            // Real host name: the caller cannot gain admin by spoofing the chat
            // name of an admin.
            var reply = AdminRegistry.Shared.Dispatch(module, line,
                peer.m_playerName, peer.m_socket.GetHostName(), out Exception error);
            if (error != null) _log.LogError($"Админ-канал: {who} ({addr}) → "
                +$"{shown}: {AdminProtocol.ForLog(error.Message)}{Environment.NewLine}{error.StackTrace}");
            else _log.LogInfo($"Админ-канал: {who} ({addr}) → {shown}: {AdminProtocol.ForLog(AdminProtocol.FirstLine(reply.Text))}");
            return reply;
        }
    }
}
