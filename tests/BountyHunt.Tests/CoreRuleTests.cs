using System;
using System.Collections.Generic;
using System.Linq;
using BountyHunt.Core;
using Xunit;

namespace BountyHunt.Tests
{
    // A random source that always draws the same values.
    sealed class FixedRandom : Random
    {
        /// <summary>
        /// Only Next(int) and NextDouble are fixed; code that calls other Random members still gets
        /// the base class's draws.
        /// </summary>
        readonly int _next;
        readonly double _double;

        public FixedRandom(int next, double nextDouble = 0d) { _next = next; _double = nextDouble; }

        /// <summary>
        /// Clamped below maxValue so a draw stays in range: FixedRandom(1).Next(1) gives 0, not 1.
        /// </summary>
        public override int Next(int maxValue) => Math.Min(_next, maxValue - 1);
        public override double NextDouble() => _double;
    }

    public class CatalogAndPlannerRuleTests
    {
        [Fact]
        public void CatalogTakesEverySeparatorAndAnyCaseOfBiome()
        {
            var errors = new List<string>();
            // Three entries split by ';' and a newline, with padded fields and biome names in any
            // case. The tier follows the biome: Meadows 1, Swamp 3, Plains 5. An empty fourth
            // field is accepted when the count is 0.
            var list = BountyCatalog.Parse("meadows:A:Boar:Neck:2;SWAMP:B:Draugr::0\nPlains : C : Goblin : Goblin : 10", errors);
            Assert.Empty(errors);
            Assert.Equal(new[] { "Meadows", "Swamp", "Plains" }, list.Select(t => t.Biome));
            Assert.Equal(new[] { 1, 3, 5 }, list.Select(t => t.Tier));
            Assert.Equal(new[] { 2, 0, 10 }, list.Select(t => t.RetinueCount));
        }

        [Fact]
        public void CatalogReportsEachRejectedForm()
        {
            var errors = new List<string>();
            // Eight comma-separated entries, each rejected once, with errors in input order. They
            // fail on: four fields, an unknown biome, an empty second field, an empty third field,
            // a count that is not a number, 11, and -1. The last has an empty fourth field with a
            // count of 2, unlike the accepted "Draugr::0". errors[1] therefore belongs to the Moon
            // entry and quotes it as written.
            var list = BountyCatalog.Parse("Meadows:A:Boar:Neck, Moon:A:Boar:Neck:1, Meadows::Boar:Neck:1, Meadows:A::Neck:1, " +
                                           "Meadows:A:Boar:Neck:x, Meadows:A:Boar:Neck:11, Meadows:A:Boar:Neck:-1, Meadows:A:Boar::2", errors);
            Assert.Empty(list);
            Assert.Equal(8, errors.Count);
            Assert.Contains("строка «Moon:A:Boar:Neck:1» не разобрана", errors[1]);
        }

        [Fact]
        public void OpenTierTakesTheHighestKeyWhateverTheOrder()
        {
            // No keys gives tier 1. Otherwise the highest tier among the listed keys wins,
            // wherever it stands in the list.
            Assert.Equal(1, HuntPlanner.OpenTier(new List<string>()));
            Assert.Equal(5, HuntPlanner.OpenTier(new List<string> { "defeated_dragon" }));
            Assert.Equal(7, HuntPlanner.OpenTier(new List<string> { "defeated_queen", "defeated_eikthyr" }));
        }

        [Fact]
        public void TierOrderStartsAtThePlayersTierOrOneAboveThenGoesDownThenUp()
        {
            // Args are the player's tier, the open tier and the draw. With draw 0 the order starts
            // at 3, goes down to 1, then up to 5. With draw 1 it starts one above, at 4. A
            // player's tier of 7 is held to the open tier 2, and tiers 0 and 0 still yield tier 1.
            Assert.Equal(new[] { 3, 2, 1, 4, 5 }, HuntPlanner.TierOrder(3, 5, new FixedRandom(0)));
            Assert.Equal(new[] { 4, 3, 2, 1, 5 }, HuntPlanner.TierOrder(3, 5, new FixedRandom(1)));
            Assert.Equal(new[] { 2, 1 }, HuntPlanner.TierOrder(7, 2, new FixedRandom(1)));
            Assert.Equal(new[] { 1 }, HuntPlanner.TierOrder(0, 0, new FixedRandom(1)));
        }

        [Fact]
        public void RingPointLiesInTheRing()
        {
            // 200 seeded points around (100, -50) must each lie between 600 and 1500 from the
            // centre, give or take 1e-6.
            var rng = new Random(7);
            for (var i = 0; i < 200; i++)
            {
                HuntPlanner.RingPoint(rng, 100, -50, 600, 1500, out var x, out var z);
                Assert.InRange(Math.Sqrt((x - 100) * (x - 100) + (z + 50) * (z + 50)), 600 - 1e-6, 1500 + 1e-6);
            }
            // With every draw at zero the point sits on the inner radius straight along +x: (600,
            // 0).
            HuntPlanner.RingPoint(new FixedRandom(0, 0d), 0, 0, 600, 1500, out var x0, out var z0);
            Assert.Equal(600, x0, 6);
            Assert.Equal(0, z0, 6);
        }

        [Fact]
        public void ExpiryWaitsForAFightUpToTheGrace()
        {
            // Args are now, the expiry, whether a fight happened and the grace. Without a fight
            // the hunt ends exactly at 100. With one it holds on until 100 + 1800 = 1900.
            Assert.False(HuntPlanner.Expired(99, 100, false, 1800));
            Assert.True(HuntPlanner.Expired(100, 100, false, 1800));
            Assert.False(HuntPlanner.Expired(1899, 100, true, 1800));
            Assert.True(HuntPlanner.Expired(1900, 100, true, 1800));
        }

        [Fact]
        public void KillNeedsAHunterNearInTheWindowOrAStrike()
        {
            // Args are now, when a hunter was last near, and the window. 100 - 70 = 30 falls
            // inside a window of 30; 31 does not. A strike as the fourth argument counts whatever
            // the times.
            Assert.False(HuntPlanner.IsKill(100, 0, 30));
            Assert.True(HuntPlanner.IsKill(100, 70, 30));
            Assert.False(HuntPlanner.IsKill(100, 69, 30));
            Assert.True(HuntPlanner.IsKill(100, 0, 30, true));
        }

        [Fact]
        public void WoundsWidenTheHuntersRadius()
        {
            // 99 of 100 counts as wounded, but a shortfall of 0.005 does not. Negative health and
            // a maximum of 0 never count.
            Assert.True(HuntPlanner.Wounded(99f, 100f));
            Assert.False(HuntPlanner.Wounded(99.995f, 100f));
            Assert.False(HuntPlanner.Wounded(-1f, 100f));
            Assert.False(HuntPlanner.Wounded(50f, 0f));
            // Args are the distance, the plain radius, the wounded radius and the wound. A wound
            // lets 100 count within 150. It never narrows the reach: 50 still counts within 60
            // though the wounded radius is 10.
            Assert.False(HuntPlanner.Engaged(100, 60, 150, false));
            Assert.True(HuntPlanner.Engaged(100, 60, 150, true));
            Assert.True(HuntPlanner.Engaged(50, 60, 10, true));
            // Winners drops the dead id 2 and the repeated 1, keeping first-seen order: 1, 3.
            Assert.Equal(new long[] { 1, 3 }, HuntPlanner.Winners(new long[] { 1, 2, 3, 1 }, new HashSet<long> { 2 }));
        }
    }

    public class HuntStateRuleTests
    {
        /// <summary>
        /// A fractional time, a negative zone and a mob id exercise every field of a saved restore.
        /// </summary>
        static SiegeRestore Restore() => new SiegeRestore
        {
            After = 1.7e9 + 0.25, X = 4500.5, Z = -3, Tag = "S12", Location = "GoblinCamp2",
            Zones = { new ZonePoint(70, 0), new ZonePoint(-1, 2) }, Mobs = { new KeyValuePair<long, uint>(5, 7) },
        };

        [Fact]
        public void IdleHuntAndSiegeStatesRoundTrip()
        {
            var idle = new HuntState { NextAt = 3600.5, LastStart = 12, Restores = { Restore() } };
            var hunt = new HuntState
            {
                NextAt = 10, Active = true, Name = "Вепрь\tвеликан", Leader = "Boar", Tier = 1, LeaderUser = -5, LeaderId = 9,
                Retinue = { new KeyValuePair<long, uint>(1, 2), new KeyValuePair<long, uint>(1, 3) }, StartedAt = 101,
                ExpiresAt = 7301, X = -12.5, Z = 700.25, Participants = { 3, 1 }, Dead = { 1 },
            };
            var siege = new HuntState
            {
                Active = true, Kind = HuntState.SiegeKind, Name = "Лагерь", Leader = "GoblinCamp2", Location = "GoblinCamp2",
                Tier = 5, StartedAt = 200, Mobs = { new KeyValuePair<long, uint>(4, 8) }, Total = 30, Killed = 16, HalfAnnounced = true,
                Restores = { Restore() },
            };
            // Serializing the parsed text must give the same text again, for idle, hunting and
            // siege states.
            foreach (var state in new[] { idle, hunt, siege })
                Assert.Equal(state.Serialize(), HuntState.Parse(state.Serialize()).Serialize());
            var back = HuntState.Parse(siege.Serialize());
            Assert.True(back.IsSiege && back.HalfAnnounced && back.Active);
            Assert.Equal(16, back.Killed);
            // A tab in the name comes back as a space, since tabs split key from value in the
            // saved lines.
            Assert.Equal("Вепрь великан", HuntState.Parse(hunt.Serialize()).Name);
            Assert.False(HuntState.Parse(idle.Serialize()).Active);
            Assert.Equal(new[] { new ZonePoint(70, 0), new ZonePoint(-1, 2) }, HuntState.Parse(idle.Serialize()).Restores.Single().Zones);
            // A hunt leaves out its kind key, so only a siege writes one.
            Assert.DoesNotContain("kind", hunt.Serialize());
        }

        [Fact]
        public void ParseTakesCrlfAndSkipsUnknownKeysAndBadValues()
        {
            // The text mixes CRLF and LF endings, an unknown key, an empty key and values that
            // fail to parse. Bad values leave fields at 0, and of the retinue only the two-number
            // pair 1:2 survives. Active comes back true though no line sets it.
            var state = HuntState.Parse("next\t5\r\nname\tX\r\nbogus\t1\ntier\tabc\nid\t5\nretinue\t1:2,x,3:4:5\nexpires\tsoon\n\tnokey\n");
            Assert.Equal(5, state.NextAt);
            Assert.Equal("X", state.Name);
            Assert.True(state.Active);
            Assert.Equal(0, state.Tier);
            Assert.Equal(0, state.LeaderUser);
            Assert.Equal(new[] { new KeyValuePair<long, uint>(1, 2) }, state.Retinue);
            Assert.Equal(0, state.ExpiresAt);
        }
    }

    public class SiegeRuleTests
    {
        [Fact]
        public void MixReportsBadEntriesAndKeepsTheRest()
        {
            var errors = new List<string>();
            // Entries split on ';', ',' and newlines. Five are rejected: weight 0, no name, weight
            // x, three fields and 1001. This leaves weights 1 to 1000 with a name.
            var mix = SiegePlanner.ParseMix("Goblin:3; Brute:0, :2, Shaman:x, A:1:2, Big:1001\nSmall:1000", errors);
            Assert.Equal(new[] { "Goblin", "Small" }, mix.Select(m => m.Key));
            Assert.Equal(5, errors.Count);
        }

        [Fact]
        public void ComposeSplitsTheCountByWeightWithTheLargestRemainders()
        {
            var mix = SiegePlanner.ParseMix(SiegePlanner.DefaultMix, new List<string>());
            // The default mix has three entries. A 2:1:3 ratio gives exactly 4, 2 and 6 of twelve.
            // For five, the quotas are 1.67, 0.83 and 2.5, the floors are 1, 0 and 2, and the two
            // spare go to the largest remainders, 0.83 and 0.67: that gives 2, 1 and 2.
            var five = SiegePlanner.Compose(mix, 5, new Random(3));
            Assert.Equal(new[] { 2, 1, 2 }, mix.Select(m => five.Count(c => c == m.Key)));
            var twelve = SiegePlanner.Compose(mix, 12, new Random(3));
            Assert.Equal(new[] { 4, 2, 6 }, mix.Select(m => twelve.Count(c => c == m.Key)));
            Assert.Empty(SiegePlanner.Compose(mix, 0, new Random(3)));
        }

        [Fact]
        public void ZonesMeetAtTheirEdges()
        {
            // Zones are 64 wide around the origin, so -32 still lies in zone 0 and 32 already in
            // zone 1. Just past either edge the zone changes.
            Assert.Equal(new ZonePoint(0, 1), SiegePlanner.ZoneOf(-32, 32));
            Assert.Equal(new ZonePoint(-1, 0), SiegePlanner.ZoneOf(-32.01, 31.99));
            // A square owns its lower edges: at radius 32 the circle reaches zones 1 but not -1.
            Assert.Equal(new[] { new ZonePoint(0, 0), new ZonePoint(0, 1), new ZonePoint(1, 0) }, SiegePlanner.ZonesInCircle(0, 0, 32));
            // The corner (32, 32) lies 45.25 from the centre, so a radius of 45.3 reaches all
            // eight neighbours: nine zones.
            Assert.Equal(9, SiegePlanner.ZonesInCircle(0, 0, 45.3).Count);
        }

        [Fact]
        public void WinAndHalfWayCountKills()
        {
            // Needed rounds up: 10 × 0.91 = 9.1 becomes 10. It asks at least one kill, except when
            // there are no mobs.
            Assert.Equal(5, SiegePlanner.Needed(10, 0.5));
            Assert.Equal(10, SiegePlanner.Needed(10, 0.91));
            Assert.Equal(1, SiegePlanner.Needed(10, 0));
            Assert.Equal(0, SiegePlanner.Needed(0, 0.5));
            // A win needs the fraction's count, 9 of 10 at 0.9, and a nonzero fourth argument; 8
            // of 10 fails.
            Assert.True(SiegePlanner.Won(9, 10, 0.9, 1));
            Assert.False(SiegePlanner.Won(9, 10, 0.9, 0));
            Assert.False(SiegePlanner.Won(8, 10, 0.9, 1));
            // Half of 5 is 2.5, so three kills are needed; 0 of 0 never counts.
            Assert.True(SiegePlanner.HalfDown(3, 5));
            Assert.False(SiegePlanner.HalfDown(2, 5));
            Assert.False(SiegePlanner.HalfDown(0, 0));
        }

        [Fact]
        public void DecideChecksTimeThenPlayersThenThings()
        {
            // The block check runs last and lazily: never throws if called, so Wait and
            // WaitPlayers are decided before it. (74, 4) is four zones off on each axis and still
            // holds the restore; (75, 0) is five off and does not. The check's answer then picks
            // WaitThings, Cancel or Reset.
            var restore = new SiegeRestore { After = 100, Zones = { new ZonePoint(70, 0) } };
            var none = new List<ZonePoint>();
            Func<RestoreBlock> never = () => throw new InvalidOperationException();
            Assert.Equal(RestoreStep.Wait, SiegePlanner.Decide(99, restore, new[] { new ZonePoint(70, 0) }, 4, never));
            Assert.Equal(RestoreStep.WaitPlayers, SiegePlanner.Decide(100, restore, new[] { new ZonePoint(74, 4) }, 4, never));
            Assert.Equal(RestoreStep.WaitThings, SiegePlanner.Decide(100, restore, new[] { new ZonePoint(75, 0) }, 4, () => RestoreBlock.Wait));
            Assert.Equal(RestoreStep.Cancel, SiegePlanner.Decide(100, restore, none, 4, () => RestoreBlock.Keep));
            Assert.Equal(RestoreStep.Reset, SiegePlanner.Decide(100, restore, none, 4, () => RestoreBlock.None));
        }

        [Fact]
        public void StartsAreWholeSecondsThatNeverRepeat()
        {
            // 100.7 floors to 100, which is not past the last start 100.2, so it moves to 101.
            // 250.3 floors to 250, already past 100.
            Assert.Equal(101, SiegePlanner.UniqueStart(100.7, 100.2));
            Assert.Equal(250, SiegePlanner.UniqueStart(250.3, 100));
        }

        [Fact]
        public void PointNeedsExactlyTwoNumbers()
        {
            // Comma or semicolon separate the two numbers and spaces around them are trimmed;
            // three numbers, a non-number or null fail.
            Assert.True(SiegePlanner.TryParsePoint("4500,-0.5", out var x, out var z));
            Assert.Equal((4500, -0.5), (x, z));
            Assert.True(SiegePlanner.TryParsePoint(" 1 ; 2 ", out _, out _));
            Assert.False(SiegePlanner.TryParsePoint("1,2,3", out _, out _));
            Assert.False(SiegePlanner.TryParsePoint("a,1", out _, out _));
            Assert.False(SiegePlanner.TryParsePoint(null, out _, out _));
        }

        [Fact]
        public void RestoreLineRoundTripsAndRejectsShortOrBadLines()
        {
            // Fields are the time, x, z, tag, location, zones and mobs, split by spaces, with '-'
            // for each empty one. '-' parses back to empty.
            var empty = new SiegeRestore { After = 5, X = 1, Z = 2 };
            Assert.Equal("5 1 2 - - - -", SiegePlanner.FormatRestore(empty));
            var back = SiegePlanner.ParseRestore(SiegePlanner.FormatRestore(empty));
            Assert.Equal(("", "", 0, 0), (back.Tag, back.Location, back.Zones.Count, back.Mobs.Count));
            // Zones are x:z joined by ';' and mobs are user:id joined by ','. The bad mob entry is
            // dropped, and the fractional time survives.
            var full = SiegePlanner.ParseRestore("1700000000.5 4500 0 S9 GoblinCamp2 70:0;71:-1 5:7,bad");
            Assert.Equal(new[] { new ZonePoint(70, 0), new ZonePoint(71, -1) }, full.Zones);
            Assert.Equal(new[] { new KeyValuePair<long, uint>(5, 7) }, full.Mobs);
            Assert.Equal(1700000000.5, full.After);
            // Four fields are too few, and a time that is not a number rejects the line.
            Assert.Null(SiegePlanner.ParseRestore("5 1 2 S9"));
            Assert.Null(SiegePlanner.ParseRestore("soon 1 2 S9 GoblinCamp2"));
        }
    }

    public class HuntTextRuleTests
    {
        [Fact]
        public void PluralAgreesWithTheNumber()
        {
            // Russian agreement: 1 and 21 take the first form, 2 and 22 the second, and 5, 11 and
            // 111 the third, since 11 to 14 are never "one" or "few".
            var forms = new[] { 1, 2, 5, 11, 21, 22, 111 }.Select(n => HuntTexts.Plural(n, "one", "few", "many"));
            Assert.Equal(new[] { "one", "few", "many", "many", "one", "few", "many" }, forms);
        }

        [Fact]
        public void TermIsWholeHoursOrMinutes()
        {
            // A whole number of hours is shown in hours, anything else in minutes: 1.5 h is 90
            // min. The siege's 0.25 h is 15 min.
            var target = new BountyTarget { Name = "Вепрь", Tier = 1 };
            Assert.EndsWith("срок 2 ч.", HuntTexts.Spotted(target, 2));
            Assert.EndsWith("срок 90 мин.", HuntTexts.Spotted(target, 1.5));
            Assert.EndsWith("срок 15 мин.", HuntTexts.SiegeStarted(30, 5, 0.25));
        }
    }
}
