using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Elralix.Admin
{
    // A verb split off the command line plus the raw arguments: a promocode
    // is case-sensitive, a player name may contain spaces, so verbs are lower
    // case and tokens are never changed.
    public sealed class AdminCommand
    {
        public string Verb = "";
        public readonly List<string> Args = new List<string>();

        // The arguments joined back with single spaces.
        public string Argument { get { return string.Join(" ", Args); } }

        public static AdminCommand Parse(string text)
        {
            var c = new AdminCommand();
            var tokens = Tokens(text);
            if (tokens.Count == 0) return c;
            // Only the verb is lowercased; arguments keep their case.
            c.Verb = tokens[0].ToLowerInvariant();
            c.Args.AddRange(tokens.GetRange(1, tokens.Count - 1));
            return c;
        }

        // Quotes group a multi-word name; quoted text keeps its case.
        public static List<string> Tokens(string text)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, started = false;
            foreach (char c in text ?? "")
            {
                // A quote toggles quoting and marks a token started, so a pair of quotes with
                // nothing inside gives an empty token.
                if (c == '"') { quoted = !quoted; started = true; }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    if (started) { list.Add(sb.ToString()); sb.Clear(); started = false; }
                }
                else { sb.Append(c); started = true; }
            }
            if (started) list.Add(sb.ToString());
            return list;
        }

        // An exact player id with the leading '@'. No other token is
        // reinterpreted as an identity.
        public static bool TryId(string argument, out string id)
        {
            string s = (argument ?? "").Trim();
            // A lone "@" or "@" followed by spaces gives no id.
            id = s.Length > 1 && s[0] == '@' ? s.Substring(1).Trim() : null;
            if (id == "") id = null;
            return id != null;
        }
    }

    // Reply of a handler: a code and the text sent to the client.
    public sealed class AdminReply
    {
        public readonly int Code;
        public readonly string Text;
        public AdminReply(int code, string text) { Code = code; Text = text ?? ""; }
    }

    // Boundary of the admin channel: no ZRpc, no ZNet, only constants and
    // text rules shared by client and server.
    public static class AdminProtocol
    {
        public const int Version = 1; // request layout version
        // ONE handler for every module. ZRpc allows exactly one handler per
        // method per connection and replaces the old one on Register, so all
        // modules share this name.
        public const string RequestRpc = "Elralix_Admin";
        public const string ReplyRpc = "Elralix_AdminReply";
        public const int MaxLine = 256; // servers reject longer
        public const int MaxReply = 4000; // under ZRpc's package size limit
        public const int Done = 0; // reply codes
        public const int Denied = 1;
        public const int NoModule = 2; // module missing
        public const int Failed = 3; // error in handler
        public const int Invalid = 4; // malformed request
        public const int MaxLogText = 300; // logged length of a field

        // Too long a reply is cut, not refused, so a module that over-fills
        // the string cannot break the delivery.
        public static string Truncate(string text)
        {
            string s = text ?? "";
            // Cutting to MaxReply-1 and adding the ellipsis keeps the total length at exactly
            // MaxReply.
            return s.Length > MaxReply ? s.Substring(0, MaxReply - 1) + "…" : s;
        }

        public static AdminReply Check(int protocol, string module, string line)
        {
            if (protocol != Version)
                return new AdminReply(Invalid,
                    $"неверный запрос: обновите Elralix Admin (протокол сервера {Version})");
            if (module == null || line == null) return new AdminReply(Invalid, "неверный запрос");
            // The limit applies to the combined module and line as Shown builds them, not to the
            // line alone.
            if (Shown(module, line).Length > MaxLine)
                return new AdminReply(Invalid, $"строка длиннее {MaxLine} символов");
            return null;
        }

        // The module and line as one command; an empty module is "help".
        // Both sides use it, so the log cannot disagree with the handler
        // about what was asked.
        public static string Shown(string module, string line)
        {
            string m = (module ?? "").Trim();
            // A module with an empty line becomes just the module name after the final Trim.
            return m == "" ? "help" : (m + " " + (line ?? "").Trim()).Trim();
        }

        // Text for the log: control characters become spaces, so one entry
        // stays on one line, and the length is capped.
        public static string ForLog(string s)
        {
            var c = (s ?? "").ToCharArray();
            for (int i = 0; i < c.Length; i++) if (char.IsControl(c[i])) c[i] = ' ';
            var t = new string(c);
            // The cut may split a surrogate pair; the result is meant only for the log.
            return t.Length > MaxLogText ? t.Substring(0, MaxLogText) : t;
        }

        // The first line of a reply.
        public static string FirstLine(string text)
        {
            string s = (text ?? "").Replace("\r", "");
            int nl = s.IndexOf('\n');
            return nl < 0 ? s : s.Substring(0, nl);
        }

        // One help line per module: "module: verb, verb".
        public static string HelpLine(string module, IEnumerable<string> verbs)
        {
            return module + ": " + string.Join(", ", verbs);
        }

        // Reads help lines back into module → verbs. A line counts only with
        // a valid module name; only valid verb names are kept.
        public static Dictionary<string, string[]> ParseHelp(string text)
        {
            var help = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                // A colon at position 0 or none at all skips the line.
                if (colon <= 0) continue;
                string module = line.Substring(0, colon).Trim();
                if (!IsName(module)) continue;
                // A repeated module name overwrites the earlier line.
                help[module] = line.Substring(colon + 1).Split(',')
                    .Select(v => v.Trim()).Where(IsName).ToArray();
            }
            return help;
        }

        // Lowercase ASCII name: module names and verbs.
        public static bool IsName(string s)
        {
            // Only a to z count; digits, capitals, underscores and non-ASCII letters fail.
            return !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z');
        }

        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            return (string.IsNullOrEmpty(verb) ? "укажите действие" : $"неизвестное действие «{verb}»")
                + "; есть: " + string.Join(", ", verbs);
        }
    }

    // The command table shared by all modules. No BepInEx, no ZNet: module
    // load order is arbitrary, so the table lives in AppDomain data where
    // every assembly finds the same instance.
    //
    // Handlers parse a line and return text.
    public sealed class AdminRegistry
    {
        // Protocol version in the key: an incompatible version reads its own
        // table and does not mix with this one.
        public const string SharedKey = "elralix.Admin.v1";
        public static readonly AdminRegistry Shared = new AdminRegistry(SharedKey);

        readonly string _key;
        public AdminRegistry(string key) { _key = key; }

        // module → (verbs in order, handler)
        Dictionary<string, Tuple<string[], Func<string, string, string, string>>> Table
        {
            get
            {
                // Every assembly calling this with the same key gets the same dictionary object,
                // so it must have exactly this generic type.
                var data = AppDomain.CurrentDomain.GetData(_key);
                if (data == null)
                {
                    var fresh = new Dictionary<string, Tuple<string[], Func<string, string, string, string>>>(StringComparer.Ordinal);
                    AppDomain.CurrentDomain.SetData(_key, fresh);
                    return fresh;
                }
                // Data stored under the key with another type throws rather than being
                // overwritten.
                return data as Dictionary<string, Tuple<string[], Func<string, string, string, string>>>
                    ?? throw new InvalidOperationException($"данные {_key} другого формата");
            }
        }

        // handler(line, adminName, adminHost) returns the reply text.
        // Returns true when an existing registration was replaced.
        public bool Register(string module, string[] verbs,
            Func<string, string, string, string> handler)
        {
            // The module name is trimmed and lowercased before validation, but verbs are checked
            // as given, so an uppercase verb throws.
            string name = (module ?? "").Trim().ToLowerInvariant();
            if (!AdminProtocol.IsName(name))
                throw new ArgumentException("имя модуля — латинские буквы: " + module);
            foreach (var v in verbs ?? new string[0])
                if (!AdminProtocol.IsName(v))
                    throw new ArgumentException("глагол — латинские буквы: " + v);
            if (handler == null) throw new ArgumentNullException("handler");
            var table = Table;
            bool replaced = table.ContainsKey(name);
            // A later registration of the same module replaces both its verbs and handler.
            table[name] = Tuple.Create(verbs ?? new string[0], handler);
            return replaced;
        }

        // The first assembly to claim ownership keeps it; a later claim
        // succeeds only for the same assembly name.
        public bool ClaimOwner(string assembly)
        {
            if (string.IsNullOrEmpty(assembly)) throw new ArgumentException("пустое имя сборки", "assembly");
            string key = _key + ".owner";
            var data = AppDomain.CurrentDomain.GetData(key) as string;
            // The first claimant stores its name; a second module from the same assembly still
            // counts as owner.
            if (data == null) { AppDomain.CurrentDomain.SetData(key, assembly); return true; }
            return data == assembly;
        }

        public string Owner { get { return AppDomain.CurrentDomain.GetData(_key + ".owner") as string ?? ""; } }

        public List<string> Modules()
        {
            return Table.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        // Help of every registered module, one line each.
        public string HelpText()
        {
            var table = Table;
            if (table.Count == 0) return "на сервере нет модулей Elralix Admin";
            return string.Join("\n", Modules()
                .Select(k => AdminProtocol.HelpLine(k, table[k].Item1)));
        }

        // Runs a module's handler on a line. An unknown module is not an
        // exception: it is a reply with the list of the modules present.
        //
        // error = the handler's exception, returned as an out parameter so
        // the caller can log it.
        public AdminReply Dispatch(string module, string line, string adminName,
            string adminId, out Exception error)
        {
            error = null;
            try
            {
                string name = (module ?? "").Trim().ToLowerInvariant();
                // An empty module name returns the help text with code Done.
                if (name == "") return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(HelpText()));
                var table = Table;
                if (!table.TryGetValue(name, out var handler))
                    return new AdminReply(AdminProtocol.NoModule,
                        $"модуля {name} нет на сервере; есть: "
                        + (table.Count == 0 ? "ничего" : string.Join(", ", Modules())));
                // The handler gets a trimmed line and never null for any argument.
                string text = handler.Item2((line ?? "").Trim(), adminName ?? "", adminId ?? "");
                return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(string.IsNullOrEmpty(text) ? "готово" : text));
            }
            catch (Exception e)
            { error = e; return new AdminReply(AdminProtocol.Failed, AdminProtocol.Truncate($"ошибка: {e.Message}")); }
        }
    }
}
