/*
 * Pure helpers for camp sieges: parsing a creature mix and splitting a head count across it,
 * mapping world positions onto a grid of 64-unit zones, checks for a win and for the halfway
 * point, and the decision about when a finished camp may be reset. It also owns the
 * space-separated text form of SiegeRestore, which HuntState writes and reads as "restore" lines
 * through FormatRestore and ParseRestore. All randomness comes from the Random passed in, so a
 * seeded instance gives repeatable rosters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BountyHunt.Core
{
    /// Composition, zone arithmetic and reset rules of a camp raid.
    public static class SiegePlanner
    {
        /// <summary>
        /// Written in the same "Creature:weight" format that ParseMix accepts.
        /// </summary>
        public const string DefaultMix = "GoblinBrute:2,GoblinShaman:1,Goblin:3";
        /// <summary>
        /// Zone k spans from 64k−32 to 64k+32 on each axis, so zone 0 is centred on the world
        /// origin.
        /// </summary>
        public const double ZoneSize = 64d;

        /// "Creature:weight" entries separated by commas, semicolons or newlines.
        public static List<KeyValuePair<string, int>> ParseMix(string text, List<string> errors)
        {
            var mix = new List<KeyValuePair<string, int>>();
            // '\r' is not a separator, but Trim strips it along with other whitespace, so CRLF
            // input still parses.
            foreach (var raw in (text ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = raw.Trim();
                if (entry.Length == 0)
                    continue;
                var parts = entry.Split(':').Select(s => s.Trim()).ToArray();
                int weight;
                // Bad entries are reported in the errors list that the caller passes in, and are
                // then skipped. "A:1:2", an empty name, and a weight outside 1–1000 all fail. A
                // creature named twice gets two separate entries.
                if (parts.Length != 2 || parts[0] == ""
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out weight)
                    || weight < 1 || weight > 1000)
                    errors.Add("строка «" + entry + "» не разобрана (нужно Существо:вес 1–1000)");
                else
                    mix.Add(new KeyValuePair<string, int>(parts[0], weight));
            }
            return mix;
        }

        /// Splits count by the weights (largest remainders first), then shuffles.
        public static List<string> Compose(IList<KeyValuePair<string, int>> mix, int count, Random rng)
        {
            var result = new List<string>();
            // Negative weights count as zero both here and when the shares are computed.
            int total = mix.Sum(m => Math.Max(0, m.Value));
            if (total <= 0 || count <= 0)
                return result;

            var counts = new int[mix.Count];
            var rest = new double[mix.Count];
            int placed = 0;
            for (int i = 0; i < mix.Count; i++)
            {
                // With weights 2, 1 and 3 (total 6) and a count of 7, the exact shares are 2.33,
                // 1.17 and 3.5. The floors are 2, 1 and 3, which places 6 creatures. The one spare
                // goes to the largest remainder, 0.5, which gives 2, 1 and 4.
                double exact = (double)count * Math.Max(0, mix[i].Value) / total;
                counts[i] = (int)Math.Floor(exact);
                rest[i] = exact - counts[i];
                placed += counts[i];
            }
            var extra = Enumerable.Range(0, mix.Count)
                .OrderByDescending(k => rest[k])
                .ThenBy(_ => rng.Next())
                .Take(count - placed);
            foreach (int k in extra)
                counts[k]++;

            for (int i = 0; i < mix.Count; i++)
                for (int n = 0; n < counts[i]; n++)
                    result.Add(mix[i].Key);
            // Ordering by random keys shuffles the roster, so creatures of one kind are not
            // grouped together.
            return result.OrderBy(_ => rng.Next()).ToList();
        }

        public static int Count(int min, int max, Random rng)
        {
            // The minimum is raised to 1 and the maximum to at least the minimum. Random.Next
            // excludes its upper bound, so the +1 makes max reachable. Count(0, 0) returns 1.
            min = Math.Max(1, min);
            max = Math.Max(min, max);
            return rng.Next(min, max + 1);
        }

        public static ZonePoint ZoneOf(double x, double z)
        {
            // The +32 shift centres each zone on a multiple of 64. x = 31.9 falls in zone 0, x =
            // 32 in zone 1, x = −32 in zone 0 and x = −32.1 in zone −1.
            return new ZonePoint((int)Math.Floor((x + 32d) / ZoneSize), (int)Math.Floor((z + 32d) / ZoneSize));
        }

        /// Every zone whose square touches the circle.
        public static List<ZonePoint> ZonesInCircle(double x, double z, double radius)
        {
            var zones = new List<ZonePoint>();
            radius = Math.Max(0d, radius);
            // Only zones inside the circle's bounding square are candidates. Each candidate is
            // then tested by the distance from the centre to the nearest point of its square,
            // where dx or dz is 0 when the centre lies within the square along that axis.
            var from = ZoneOf(x - radius, z - radius);
            var to = ZoneOf(x + radius, z + radius);
            for (int zx = from.X; zx <= to.X; zx++)
            {
                for (int zy = from.Y; zy <= to.Y; zy++)
                {
                    double minX = zx * ZoneSize - 32d;
                    double maxX = zx * ZoneSize + 32d;
                    double minZ = zy * ZoneSize - 32d;
                    double maxZ = zy * ZoneSize + 32d;
                    double dx = x < minX ? minX - x : x > maxX ? x - maxX : 0d;
                    double dz = z < minZ ? minZ - z : z > maxZ ? z - maxZ : 0d;
                    // The test uses closed square edges and ≤, so a circle that only touches a
                    // zone's edge still includes that zone. A radius of 0 yields at least the zone
                    // that contains the point.
                    if (dx * dx + dz * dz <= radius * radius)
                        zones.Add(new ZonePoint(zx, zy));
                }
            }
            return zones;
        }

        public static int ZoneDistance(ZonePoint a, ZonePoint b)
        {
            // This is Chebyshev distance, so diagonal neighbours are 1 apart, just like side
            // neighbours.
            return Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        }

        public static int Needed(int total, double share)
        {
            if (total <= 0)
                return 0;
            share = Math.Max(0d, Math.Min(1d, share));
            // share is clamped to 0–1, and the result is at least 1 and at most total. Total 7
            // with share 0.5 gives ceil(3.5) = 4. Total 10 with share 0.3 gives 3, because
            // subtracting 1e-9 stops a product such as 3.0000000000000004 from rounding up to 4.
            return Math.Max(1, Math.Min(total, (int)Math.Ceiling(share * total - 1e-9)));
        }

        public static bool Won(int killed, int total, double share, int hunters)
        {
            // A siege counts as won only with at least one hunter, even when enough creatures are
            // dead.
            return total > 0 && hunters > 0 && killed >= Needed(total, share);
        }

        public static bool HalfDown(int killed, int total)
        {
            // Total 7 reaches half at 4 kills, and total 6 at 3 kills.
            return total > 0 && killed * 2 >= total;
        }

        public static RestoreStep Decide(double now, SiegeRestore restore, IEnumerable<ZonePoint> playerZones, int clearZones, Func<RestoreBlock> playerThings)
        {
            // The checks run in a fixed order: the time first, then any player near the camp, then
            // the player-owned things. The playerThings callback runs only when the first two
            // checks pass.
            if (now < restore.After)
                return RestoreStep.Wait;
            var players = playerZones.ToList();
            // A player blocks the reset when their zone is within clearZones, in Chebyshev
            // distance, of any camp zone. A restore with no zones is never blocked by players.
            if (restore.Zones.Any(z => players.Any(p => ZoneDistance(p, z) <= clearZones)))
                return RestoreStep.WaitPlayers;
            var block = playerThings();
            if (block == RestoreBlock.Wait)
                return RestoreStep.WaitThings;
            if (block == RestoreBlock.Keep)
                return RestoreStep.Cancel;
            return RestoreStep.Reset;
        }

        /// Start times are whole seconds and never repeat.
        public static double UniqueStart(double now, double lastStart)
        {
            // If now is 100.7 and lastStart is 100.2, the result is max(100, 101) = 101. If now is
            // 105.3, the result is 105. Either way the start is a whole second later than the
            // previous one.
            return Math.Max(Math.Floor(now), Math.Floor(lastStart) + 1d);
        }

        public static bool NearBusy(ZonePoint zone, IEnumerable<ZonePoint> busy, int distance)
        {
            // An empty busy list never counts as near.
            return busy.Any(b => ZoneDistance(b, zone) <= distance);
        }

        public static bool TryParsePoint(string text, out double x, out double z)
        {
            x = z = 0d;
            // Accepts "10,20", "10 20" or "10;20", including runs of separators. Anything other
            // than exactly two numbers returns false with both outputs at 0.
            var parts = (text ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        }

        public static string CampName(string location)
        {
            // Both goblin camp locations share one display name, and any other location is shown
            // as it is.
            if (location == "GoblinCamp2" || location == "GoblinCamp1")
                return "Лагерь фулингов";
            return location;
        }

        /// One "x y" line per distinct zone, sorted.
        public static string BusyText(IEnumerable<ZonePoint> zones)
        {
            // Distinct works by value here, because ZonePoint compares its X and Y.
            return string.Concat(zones.Distinct()
                .OrderBy(z => z.X)
                .ThenBy(z => z.Y)
                .Select(z => Int(z.X) + " " + Int(z.Y) + "\n"));
        }

        internal static string FormatZones(IEnumerable<ZonePoint> zones)
        {
            string text = string.Join(";", zones.Select(z => Int(z.X) + ":" + Int(z.Y)));
            // An empty list is written as "-", so the space-separated restore line keeps every
            // field in its position.
            return text == "" ? "-" : text;
        }

        internal static List<ZonePoint> ParseZones(string text)
        {
            var zones = new List<ZonePoint>();
            foreach (var entry in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(':');
                int x, y;
                if (parts.Length == 2
                    && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
                    zones.Add(new ZonePoint(x, y));
            }
            return zones;
        }

        /// "after x z tag location zones mobs", with "-" for empty fields.
        internal static string FormatRestore(SiegeRestore r)
        {
            string mobs = string.Join(",", r.Mobs.Select(m => Int(m.Key) + ":" + Int(m.Value)));
            // ParseRestore splits this line on spaces and reads the fields by position, which is
            // why each empty field is written as "-".
            return string.Join(" ", new[]
            {
                Real(r.After),
                Real(r.X),
                Real(r.Z),
                r.Tag == "" ? "-" : r.Tag,
                r.Location == "" ? "-" : r.Location,
                FormatZones(r.Zones),
                mobs == "" ? "-" : mobs,
            });
        }

        internal static SiegeRestore ParseRestore(string text)
        {
            var parts = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than five fields gives null. The zones and mobs fields are optional and
            // default to empty.
            if (parts.Length < 5)
                return null;
            var r = new SiegeRestore();
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r.After)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r.X)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out r.Z))
                return null;
            // The "-" placeholder turns back into an empty string. For the zones and mobs fields,
            // "-" has no ':' and so simply yields no entries.
            r.Tag = parts[3] == "-" ? "" : parts[3];
            r.Location = parts[4] == "-" ? "" : parts[4];
            r.Zones = parts.Length > 5 ? ParseZones(parts[5]) : new List<ZonePoint>();
            if (parts.Length > 6)
            {
                foreach (var entry in parts[6].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var pair = entry.Split(':');
                    long user;
                    uint id;
                    if (pair.Length == 2
                        && long.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                        && uint.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        r.Mobs.Add(new KeyValuePair<long, uint>(user, id));
                }
            }
            return r;
        }

        static string Real(double value)
        {
            // Uses the same round-trip, invariant-culture format as HuntState, so restore times
            // and positions reload exactly.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        static string Int(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
