/*
 * Holds the pure hunt rules, with no game calls. BountyCatalog turns the configured text into
 * tiered targets. HuntPlanner decides which tiers are open from world keys, in what order to try
 * tiers, which target to pick and where to place it. It also decides when a hunt expires and who
 * counts as a participant or winner. Tier is the shared link: it runs 1 to MaxTier and indexes
 * Biomes, BiomeNames and OpeningKeys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BountyHunt.Core
{
    /// <summary>
    /// One parsed catalog entry; Tier and Biome always agree, because Parse fills both from the
    /// same TierOf lookup.
    /// </summary>
    public sealed class BountyTarget
    {
        public int Tier;
        public string Biome = "";
        public string Name = "";
        public int RetinueCount;
        public string Leader = "";
        public string Retinue = "";
    }

    // Каталог: «Биом:Имя:Главарь:Свита:Количество» через запятую; количество свиты 0–10.
    // Биом — английским именем WorldGenerator (Meadows … AshLands, DeepNorth).
    public static class BountyCatalog
    {
        public const int MaxTier = 8;

        /// <summary>
        /// Seven entries, one for each of tiers 1–7; there is no DeepNorth entry, so tier 8 has
        /// nothing to pick unless the config adds one.
        /// </summary>
        public const string Default =
            "Meadows:Вепрь-великан:Boar:Neck:3, " +
            "BlackForest:Старый тролль:Troll:Greydwarf_Elite:2, " +
            "Swamp:Вожак драугров:Draugr_Elite:Draugr:3, " +
            "Mountain:Вожак-фенринг:Fenring:Wolf:4, " +
            "Plains:Вождь фулингов:GoblinBrute:Goblin:4, " +
            "Mistlands:Матка искателей:SeekerBrute:Seeker:3, " +
            "AshLands:Обугленный воевода:Charred_Melee:Charred_Archer:3";

        /// <summary>
        /// Index 0 is an empty placeholder so that an entry's index equals its tier; TierOf starts
        /// at 1, so the placeholder is never matched.
        /// </summary>
        public static readonly string[] Biomes =
            { "", "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
        /// <summary>
        /// Display names in the same order as Biomes, indexed by tier.
        /// </summary>
        public static readonly string[] BiomeNames =
            { "", "Луга", "Чёрный лес", "Болото", "Горы", "Равнины", "Туманные земли", "Пепельные земли", "Дальний Север" };

        // Уровень биома: 1 — Meadows … 8 — DeepNorth; 0 — неизвестный биом.
        public static int TierOf(string biome)
        {
            // The comparison ignores case, so "swamp" gives 3; null or an unknown name matches
            // nothing and falls through to 0.
            for (var i = 1; i <= MaxTier; i++)
                if (string.Equals(Biomes[i], biome, StringComparison.OrdinalIgnoreCase))
                    return i;
            return 0;
        }

        // Разбор каталога; неразобранные строки попадают в errors.
        public static List<BountyTarget> Parse(string text, List<string> errors)
        {
            var list = new List<BountyTarget>();
            // Entries may be separated by ',', ';' or a newline, so no field can contain these or
            // ':'; a null text gives an empty list.
            foreach (var raw in (text ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var s = raw.Trim();
                if (s.Length == 0) continue;
                // Example: "Swamp : Chief : Draugr_Elite : Draugr : 3" gives five trimmed fields
                // and tier 3; a trailing carriage return is removed by Trim.
                var f = s.Split(':').Select(x => x.Trim()).ToArray();
                // A line is rejected for a wrong field count, an unknown biome, an empty name or
                // leader, or a count that is not an integer from 0 to 10. A positive count with an
                // empty retinue is also rejected, while an empty retinue with count 0 passes.
                if (f.Length != 5 || TierOf(f[0]) == 0 || f[1] == "" || f[2] == "" ||
                    !int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                    || count < 0 || count > 10 || count > 0 && f[3] == "")
                {
                    // errors must be non-null whenever any line can fail.
                    errors.Add("строка «" + s + "» не разобрана (нужно Биом:Имя:Главарь:Свита:0–10)");
                    continue;
                }
                list.Add(new BountyTarget
                {
                    Biome = Biomes[TierOf(f[0])], Tier = TierOf(f[0]), Name = f[1],
                    Leader = f[2], Retinue = f[3],
                    RetinueCount = f[3] == "" ? 0 : count
                });
            }
            return list;
        }
    }

    // Выбор уровня и цели охоты, точки появления и правила участия.
    public static class HuntPlanner
    {
        // Уровень t открыт, если в мире есть ключ OpeningKeys[t - 1]; первый уровень открыт всегда.
        public static readonly string[] OpeningKeys =
            { null,
              "defeated_eikthyr",
              "defeated_gdking",
              "defeated_bonemass",
              "defeated_dragon",
              "defeated_goblinking",
              "defeated_queen",
              "defeated_fader" };

        // Самый высокий открытый уровень.
        public static int OpenTier(ICollection<string> worldKeys)
        {
            var open = 1;
            for (var t = 2; t <= BountyCatalog.MaxTier; t++)
                if (worldKeys.Contains(OpeningKeys[t - 1]))
                    open = t;
            return open;
        }

        // Порядок перебора уровней: уровень игрока или на один выше, затем ниже, затем выше.
        public static List<int> TierOrder(int here, int open, Random rng)
        {
            open = Math.Max(1, Math.Min(open, BountyCatalog.MaxTier));
            var start = Math.Max(1, Math.Min(here, open));
            // rng.Next(2) is 0 or 1. Example: here 3, open 5 gives first 3 or 4, and with 4 the
            // order is 4, 3, 2, 1, 5. When here exceeds open, first stays at open; here 0 (unknown
            // biome) starts at 1.
            var first = Math.Min(open, start + rng.Next(2));
            var order = new List<int> { first };
            for (var t = first - 1; t >= 1; t--)
                order.Add(t);
            for (var t = first + 1; t <= open; t++)
                order.Add(t);
            return order;
        }

        /// <summary>
        /// Returns null when the tier has no target, for example tier 8 with the default catalog.
        /// </summary>
        public static BountyTarget Pick(List<BountyTarget> catalog, int tier, Random rng)
        {
            var candidates = catalog.Where(t => t.Tier == tier).ToList();
            return candidates.Count == 0 ? null : candidates[rng.Next(candidates.Count)];
        }

        // Случайная точка в кольце от min до max вокруг (cx, cz), равномерно по площади.
        public static void RingPoint(Random rng, double cx, double cz, double min, double max, out double x, out double z)
        {
            // Drawing r² uniformly between min² and max² keeps the density even per area. Example:
            // min 600, max 1500 and a draw of 0.5 give sqrt(360000 + 0.5 × 1890000) ≈ 1142 m,
            // beyond the midpoint of 1050.
            var radius = Math.Sqrt(min * min + rng.NextDouble() * (max * max - min * min));
            var angle = rng.NextDouble() * 2d * Math.PI;
            x = cx + radius * Math.Cos(angle);
            z = cz + radius * Math.Sin(angle);
        }

        /// <summary>
        /// Past expiresAt a hunt ends at once unless fighting, and fighting extends it by at most
        /// grace. Example: expiresAt 7200 and grace 1800 give false at 8000 while fighting, and
        /// true at 9000 either way.
        /// </summary>
        public static bool Expired(double now, double expiresAt, bool fighting, double grace)
        {
            return now >= expiresAt + grace || now >= expiresAt && !fighting;
        }

        public static bool IsKill(double now, double lastNearAt, double window)
        {
            // A lastNearAt of 0 or less means the player was never recorded near, so it never
            // counts; otherwise the death must fall within window seconds of the last sighting.
            return lastNearAt > 0d && now - lastNearAt <= window;
        }

        public static bool IsKill(double now, double lastNearAt, double window, bool struckByPlayer)
        {
            // A hit by a player counts regardless of time or distance.
            return struckByPlayer || IsKill(now, lastNearAt, window);
        }

        public static bool Wounded(float health, float maxHealth)
        {
            // The 0.01 tolerance keeps float rounding at full health from reading as wounded;
            // negative health or a maxHealth of zero gives false.
            return maxHealth > 0f && health >= 0f && health < maxHealth - 0.01f;
        }

        public static bool Engaged(double distance, double fightRadius, double shotRadius, bool wounded)
        {
            // Example: with fight 60 and shot 150, a player at 100 m counts only while the leader
            // is wounded. A shot radius below the fight radius acts as the fight radius.
            return distance <= fightRadius || wounded && distance <= Math.Max(fightRadius, shotRadius);
        }

        public static List<long> Winners(IEnumerable<long> participants, ICollection<long> dead)
        {
            // Dead participants are dropped and duplicate ids collapse to one, so nobody is
            // rewarded twice.
            return participants.Where(id => !dead.Contains(id)).Distinct().ToList();
        }
    }
}
