/*
 * Holds everything about the current or next hunt that must survive a restart, and converts it to
 * and from text with one tab-separated key and value per line. Serialize always writes "next",
 * writes "last" only when positive, writes the hunt fields only while Active and the siege fields
 * only when Kind is the siege kind, then adds one "restore" line per pending restore in
 * SiegePlanner's format. Parse accepts the keys in any order, skips unknown keys and lines without
 * a key, and keeps defaults for missing ones. A "name" line is the only thing that makes a parsed
 * state Active. Next produces the idle state that follows a hunt and carries the pending restores
 * forward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BountyHunt.Core
{
    /// The hunt as it is persisted: one "key<TAB>value" pair per line.
    public sealed class HuntState
    {
        /// <summary>
        /// When Kind equals this value, IsSiege is true and Serialize adds the kind, location,
        /// mobs, total, killed and half keys.
        /// </summary>
        public const string SiegeKind = "siege";

        public double NextAt;
        public bool Active;
        public string Name = "";
        public string Leader = "";
        public int Tier;
        public long LeaderUser;
        public uint LeaderId;
        /// <summary>
        /// Each entry is stored as "user:id" and the entries are joined by commas. On load, entries
        /// that do not parse are dropped, and a repeated "retinue" line appends to the list.
        /// </summary>
        public List<KeyValuePair<long, uint>> Retinue = new List<KeyValuePair<long, uint>>();
        public double StartedAt;
        public double ExpiresAt;
        public double X;
        public double Z;
        /// <summary>
        /// Participants and Dead are written in ascending order, so the same set always gives the
        /// same text. On load, a repeated line replaces the whole set.
        /// </summary>
        public HashSet<long> Participants = new HashSet<long>();
        public HashSet<long> Dead = new HashSet<long>();
        public string Kind = "";
        public string Location = "";
        public List<KeyValuePair<long, uint>> Mobs = new List<KeyValuePair<long, uint>>();
        public int Total;
        public int Killed;
        /// <summary>
        /// Stored as "1" or "0". On load, any value other than "1" reads as false.
        /// </summary>
        public bool HalfAnnounced;
        public double LastStart;
        public List<SiegeRestore> Restores = new List<SiegeRestore>();

        public bool IsSiege
        {
            get { return Kind == SiegeKind; }
        }

        /// An idle state waiting for the next hunt; pending restores carry over.
        public HuntState Next(double nextAt)
        {
            // The new state holds the same Restores list object, so pending restores are shared
            // rather than copied. LastStart takes the later of the old LastStart and this hunt's
            // StartedAt, so LastStart 100 with StartedAt 250 gives 250. Every other field returns
            // to its default, which leaves Active false.
            return new HuntState { NextAt = nextAt, Restores = Restores, LastStart = Math.Max(LastStart, StartedAt) };
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            // Keys and values are separated by the first tab, and each line ends with '\n'. Parse
            // splits on exactly these two characters.
            void Line(string key, string value)
            {
                sb.Append(key).Append('\t').Append(value).Append('\n');
            }

            Line("next", Real(NextAt));
            // A LastStart of zero or less is left out, and Parse then leaves it at 0.
            if (LastStart > 0)
                Line("last", Real(LastStart));
            if (Active)
            {
                // Tabs and newlines in Name become spaces, because either one would break the line
                // or key split on load. Leader, Kind and Location are written unchanged.
                Line("name", Name.Replace("\t", " ").Replace("\n", " "));
                Line("leader", Leader);
                Line("tier", Int(Tier));
                Line("id", Int(LeaderUser) + ":" + Int(LeaderId));
                Line("retinue", Pairs(Retinue));
                Line("started", Real(StartedAt));
                Line("expires", Real(ExpiresAt));
                Line("pos", Real(X) + " " + Real(Z));
                Line("participants", Sorted(Participants));
                Line("dead", Sorted(Dead));
                if (IsSiege)
                {
                    Line("kind", Kind);
                    Line("location", Location);
                    Line("mobs", Pairs(Mobs));
                    Line("total", Int(Total));
                    Line("killed", Int(Killed));
                    Line("half", HalfAnnounced ? "1" : "0");
                }
            }
            // Restores are written even while no hunt is active, so pending camp resets survive
            // idle periods.
            foreach (var r in Restores)
                Line("restore", SiegePlanner.FormatRestore(r));
            return sb.ToString();
        }

        public static HuntState Parse(string text)
        {
            var state = new HuntState();
            // A null text yields a default, inactive state with NextAt 0.
            foreach (var line in (text ?? "").Split('\n'))
            {
                int tab = line.IndexOf('\t');
                // Lines with no tab, or with the tab in first position and so an empty key, are
                // ignored.
                if (tab <= 0)
                    continue;
                string key = line.Substring(0, tab);
                // The value is everything after the first tab. Trimming '\r' lets files with CRLF
                // line endings load the same way.
                string value = line.Substring(tab + 1).TrimEnd('\r');
                long user;
                uint id;
                switch (key)
                {
                    case "next":
                        // double.TryParse sets its output to 0 when it fails, so an unreadable
                        // value here stores 0 rather than keeping the earlier value. The tier,
                        // total and killed keys behave the same way through int.TryParse.
                        TryReal(value, out state.NextAt);
                        break;
                    case "last":
                        TryReal(value, out state.LastStart);
                        break;
                    case "name":
                        state.Name = value;
                        // Active is inferred from this key alone, which Serialize writes only for
                        // active hunts.
                        state.Active = true;
                        break;
                    case "leader":
                        state.Leader = value;
                        break;
                    case "tier":
                        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Tier);
                        break;
                    case "id":
                        // The leader ids change only when the value is a well-formed "user:id".
                        if (TryId(value, out user, out id))
                        {
                            state.LeaderUser = user;
                            state.LeaderId = id;
                        }
                        break;
                    case "retinue":
                        foreach (var part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            if (TryId(part, out user, out id))
                                state.Retinue.Add(new KeyValuePair<long, uint>(user, id));
                        break;
                    case "started":
                        TryReal(value, out state.StartedAt);
                        break;
                    case "expires":
                        TryReal(value, out state.ExpiresAt);
                        break;
                    case "pos":
                        // The value must contain exactly two space-separated numbers. Real never
                        // emits a space, so a saved position always splits cleanly.
                        var pos = value.Split(' ');
                        if (pos.Length == 2)
                        {
                            TryReal(pos[0], out state.X);
                            TryReal(pos[1], out state.Z);
                        }
                        break;
                    case "participants":
                        state.Participants = Ids(value);
                        break;
                    case "dead":
                        state.Dead = Ids(value);
                        break;
                    case "kind":
                        state.Kind = value;
                        break;
                    case "location":
                        state.Location = value;
                        break;
                    case "mobs":
                        foreach (var part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            if (TryId(part, out user, out id))
                                state.Mobs.Add(new KeyValuePair<long, uint>(user, id));
                        break;
                    case "total":
                        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Total);
                        break;
                    case "killed":
                        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Killed);
                        break;
                    case "half":
                        state.HalfAnnounced = value == "1";
                        break;
                    case "restore":
                        // ParseRestore returns null for malformed lines, and those lines are
                        // skipped.
                        var restore = SiegePlanner.ParseRestore(value);
                        if (restore != null)
                            state.Restores.Add(restore);
                        break;
                }
            }
            return state;
        }

        static bool TryId(string text, out long user, out uint id)
        {
            id = 0;
            var parts = text.Split(':');
            // String.Split always returns at least one element, so parts[0] is safe to read. "5"
            // alone parses the user but returns false because there is no id. "5:7:9" fails
            // because it has three parts.
            return long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                && parts.Length == 2
                && uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }

        static HashSet<long> Ids(string text)
        {
            var ids = new HashSet<long>();
            // Entries that are not numbers are skipped, and duplicate entries collapse in the set.
            foreach (var part in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long v;
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    ids.Add(v);
            }
            return ids;
        }

        static bool TryReal(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        static string Real(double value)
        {
            // The "R" round-trip format makes a reloaded double equal the saved one. The invariant
            // culture keeps '.' as the decimal separator on every machine.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        static string Int(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        static string Pairs(IEnumerable<KeyValuePair<long, uint>> pairs)
        {
            // An empty list gives an empty string, which Parse reads back as an empty list.
            return string.Join(",", pairs.Select(p => Int(p.Key) + ":" + Int(p.Value)));
        }

        static string Sorted(IEnumerable<long> ids)
        {
            return string.Join(",", ids.OrderBy(x => x).Select(x => Int(x)));
        }
    }
}
