/*
 * Builds the Russian chat announcements and map-ping labels for bounty hunts and camp sieges, as
 * pure string functions. Counts get their noun form from Plural, durations are worded by Hours,
 * and biome names are looked up by tier in BountyCatalog.BiomeNames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BountyHunt.Core
{
    /// The chat announcements of a hunt.
    public static class HuntTexts
    {
        public static string Spotted(BountyTarget t, double hours)
        {
            return "Охота: замечена добыча — " + t.Name + " (" + BountyCatalog.BiomeNames[t.Tier] + "). Метка на карте, срок " + Hours(hours) + ".";
        }

        public static string Taken(string name, IEnumerable<string> hunters)
        {
            // Null or empty hunter names are dropped. If none remain, the announcement ends
            // without the hunters clause.
            string list = string.Join(", ", hunters.Where(h => !string.IsNullOrEmpty(h)));
            if (list == "")
                return "Охота: добыча взята — " + name + ".";
            return "Охота: добыча взята — " + name + ". Охотники: " + list + ".";
        }

        public static string Escaped(string name)
        {
            return "Охота: добыча ушла — " + name + ".";
        }

        public static string SiegeStarted(int count, int tier, double hours)
        {
            // Tier is clamped to 0..MaxTier before indexing the biome names.
            return string.Format("Охота: фулинги собрались в лагере — {0} {1} ({2}). ",
                       count, Warriors(count), BountyCatalog.BiomeNames[Math.Max(0, Math.Min(tier, BountyCatalog.MaxTier))])
                 + "Метка на карте, срок " + Hours(hours) + ".";
        }

        public static string SiegeHalf(int left)
        {
            return string.Format("Охота: половина воинов в лагере перебита — осталось {0}.", left);
        }

        public static string SiegeTaken(string camp, IEnumerable<string> hunters)
        {
            string list = string.Join(", ", hunters.Where(h => !string.IsNullOrEmpty(h)));
            // The camp name is lowercased with the invariant culture so that it reads
            // mid-sentence.
            if (list == "")
                return "Охота: " + camp.ToLowerInvariant() + " взят.";
            return "Охота: " + camp.ToLowerInvariant() + " взят. Охотники: " + list + ".";
        }

        public static string SiegeHeld(string camp)
        {
            return "Охота: " + camp.ToLowerInvariant() + " устоял.";
        }

        public static string SiegePingName(string camp)
        {
            return "Осада · " + camp;
        }

        public static string Warriors(int n)
        {
            return Plural(n, "воин", "воина", "воинов");
        }

        public static string Creatures(int n)
        {
            // Unlike Warriors, this puts the number in front of the noun, formatted with the
            // invariant culture.
            return n.ToString(CultureInfo.InvariantCulture) + " " + Plural(n, "существо", "существа", "существ");
        }

        /// Russian noun agreement: 1, 21 → one; 2–4, 22–24 → few; 11–14 and the rest → many.
        public static string Plural(int n, string one, string few, string many)
        {
            // The 11–14 check runs first, so 12 and 112 give "many" even though their last digits
            // fall in 1–4. For example, 22 has last digit 2 and gives "few", and 21 gives "one".
            // Math.Abs makes negative counts follow the same rule.
            int lastTwo = Math.Abs(n) % 100;
            int last = lastTwo % 10;
            if (lastTwo >= 11 && lastTwo <= 14)
                return many;
            if (last == 1)
                return one;
            if (last >= 2 && last <= 4)
                return few;
            return many;
        }

        public static string PingName(string name)
        {
            return "Добыча · " + name;
        }

        static string Hours(double hours)
        {
            // Durations of at least one hour that are whole to within 0.01 are shown in hours, so
            // 2.004 gives "2 ч". Everything else is shown as rounded minutes, so 1.5 gives "90
            // мин" and 0.25 gives "15 мин".
            if (hours >= 1 && Math.Abs(hours - Math.Round(hours)) < 0.01)
                return string.Format("{0:0} ч", Math.Round(hours));
            return string.Format("{0:0} мин", Math.Round(hours * 60));
        }
    }
}
