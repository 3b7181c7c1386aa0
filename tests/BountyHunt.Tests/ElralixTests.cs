/*
 * Tests for the shared admin, chronicle, clock and zone helpers. Each test calls the static
 * helpers directly and asserts exact strings, lengths or codes. The admin tests cover command
 * tokenizing, the protocol's request checks and text limits, registry dispatch and ownership, and
 * the row-based reply format. The shared-library tests cover clock conversion, the chronicle's
 * tab-separated lines in a temporary directory, and zone selection and blocking checks inside a
 * disposable Game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elralix.Admin;
using Elralix.Chronicle;
using Elralix.Clock;
using Elralix.Zones;
using UnityEngine;
using Xunit;

namespace BountyHunt.Tests
{
    public class AdminRuleTests
    {
        [Fact]
        public void CommandSplitsTokensKeepsQuotedCaseAndReadsIds()
        {
            // Surrounding spaces are trimmed and the verb is lowercased, while a quoted argument
            // keeps its case and its inner space.
            var c = AdminCommand.Parse("  START \"Old Bob\"  Ab ");
            Assert.Equal("start", c.Verb);
            Assert.Equal(new[] { "Old Bob", "Ab" }, c.Args);
            // An empty pair of quotes yields an empty token rather than being dropped.
            Assert.Equal(new[] { "a", "", "b" }, AdminCommand.Tokens("a \"\" b"));
            // An id is read only from a token starting with @, after trimming; a bare @ or a plain
            // name is refused.
            Assert.True(AdminCommand.TryId(" @Steam_1 ", out var id));
            Assert.Equal("Steam_1", id);
            Assert.False(AdminCommand.TryId("@ ", out _));
            Assert.False(AdminCommand.TryId("Bob", out _));
        }

        [Fact]
        public void ProtocolChecksVersionNullsAndLength()
        {
            // Check returns null for an acceptable request and otherwise a reply with a code; a
            // version one above the current one, or a null line, gives Invalid.
            Assert.Equal(AdminProtocol.Invalid, AdminProtocol.Check(AdminProtocol.Version + 1, "hunt", "status").Code);
            Assert.Equal(AdminProtocol.Invalid, AdminProtocol.Check(AdminProtocol.Version, "hunt", null).Code);
            // These two lengths sit on either side of the limit: a line of MaxLine - 5 characters
            // passes and one character more is rejected with a length message.
            Assert.Contains("длиннее", AdminProtocol.Check(AdminProtocol.Version, "hunt", new string('x', AdminProtocol.MaxLine - 4)).Text);
            Assert.Null(AdminProtocol.Check(AdminProtocol.Version, "hunt", new string('x', AdminProtocol.MaxLine - 5)));
        }

        [Fact]
        public void ProtocolTextRules()
        {
            // The cut result is exactly MaxReply characters long, with the ellipsis counted inside
            // that limit.
            var cut = AdminProtocol.Truncate(new string('x', AdminProtocol.MaxReply + 10));
            Assert.Equal(AdminProtocol.MaxReply, cut.Length);
            Assert.EndsWith("…", cut);
            // Shown trims both parts and joins them with a space; a null line leaves the module
            // alone, and a blank module gives help whatever the line is.
            Assert.Equal("hunt status", AdminProtocol.Shown(" hunt ", " status "));
            Assert.Equal("hunt", AdminProtocol.Shown("hunt", null));
            Assert.Equal("help", AdminProtocol.Shown(" ", "status"));
            // ForLog turns newlines into spaces and caps the text, so 400 characters come out as
            // exactly MaxLogText.
            Assert.Equal("a b", AdminProtocol.ForLog("a\nb"));
            Assert.Equal(AdminProtocol.MaxLogText, AdminProtocol.ForLog(new string('x', 400)).Length);
            // An empty verb produces a prompt that lists the verbs on offer.
            Assert.Equal("укажите действие; есть: status, stop", AdminProtocol.Unknown("", new[] { "status", "stop" }));
        }

        [Fact]
        public void RegistryReplacesClaimsOwnershipAndReportsHandlerErrors()
        {
            var registry = new AdminRegistry("elralix.Admin.test." + Guid.NewGuid().ToString("N"));
            // Register returns false for a new module and true when it replaces one, and "Hunt"
            // and "hunt" count as the same module.
            Assert.False(registry.Register("Hunt", new[] { "status" }, (line, name, host) => "old"));
            Assert.True(registry.Register("hunt", new[] { "status", "stop" }, (line, name, host) => line + " by " + name));
            registry.Register("boom", new string[0], (line, name, host) => throw new InvalidOperationException("сломалось"));
            // The handler receives the trimmed line.
            Assert.Equal("status by Ann", registry.Dispatch("hunt", " status ", "Ann", "h", out _).Text);
            // A throwing handler becomes a Failed reply, and the exception itself comes back
            // through the out parameter.
            var failed = registry.Dispatch("boom", "", "Ann", "h", out var error);
            Assert.Equal(AdminProtocol.Failed, failed.Code);
            Assert.Equal("сломалось", error.Message);
            // HelpText round-trips through ParseHelp; a module registered with no verbs maps to an
            // empty list.
            var help = AdminProtocol.ParseHelp(registry.HelpText());
            Assert.Equal(new[] { "status", "stop" }, help["hunt"]);
            Assert.Empty(help["boom"]);
            // Re-registering the module with this verb list throws instead of replacing the
            // handler.
            Assert.Throws<ArgumentException>(() => registry.Register("hunt", new[] { "Stop" }, (l, n, h) => ""));
            // The first claimant becomes owner and may claim again; a different claimant is
            // refused.
            Assert.True(registry.ClaimOwner("A"));
            Assert.False(registry.ClaimOwner("B"));
            Assert.True(registry.ClaimOwner("A"));
        }

        [Fact]
        public void UiFieldsRowsAndTheMoreRow()
        {
            // Field turns ; into , and newlines or tabs into spaces, then trims; 1.5 prints as 1.5
            // and true prints as 1.
            Assert.Equal("a,b c", AdminUi.Field(" a;b\nc\t"));
            Assert.Equal("1.5", AdminUi.Field(1.5));
            Assert.Equal("1", AdminUi.Field(true));
            // A row is kind=field;field, and a kind that is not lowercase throws.
            Assert.Equal("camp=x;2", AdminUi.Row("camp", "x", 2));
            Assert.Throws<ArgumentException>(() => AdminUi.Row("Camp", "x"));
            // 400 rows of about 26 characters each overflow MaxReply, so Text stops early and adds
            // a more= row. The expected count is the total minus the shown rows, which are the
            // lines minus the header and the more row.
            var rows = Enumerable.Range(0, 400).Select(i => AdminUi.Row("row", new string('x', 20))).ToList();
            var text = AdminUi.Text(rows).Split('\n');
            Assert.Equal(AdminUi.Head, text[0]);
            Assert.Equal("more=" + (400 - (text.Length - 2)), text.Last());
            Assert.True(string.Join("\n", text).Length <= AdminProtocol.MaxReply);
        }
    }

    public class SharedLibraryRuleTests
    {
        [Fact]
        public void WorldClockTimesKeepTheirDistanceToNow()
        {
            // FromWorld keeps a world time's distance to now: 500 is 300 seconds before the
            // world's 800, so it maps to 1.7e9 - 300.
            Assert.Equal(1.7e9 - 300, RealClock.FromWorld(500, 800, 1.7e9));
            // 1.5e9, larger than the world's now of 800, comes back unchanged, and so does 0.
            Assert.Equal(1.5e9, RealClock.FromWorld(1.5e9, 800, 1.7e9));
            Assert.Equal(0, RealClock.FromWorld(0, 800, 1.7e9));
        }

        [Fact]
        public void ChronicleAppendsOneCleanLinePerEntry()
        {
            var dir = Path.Combine(Path.GetTempPath(), "chronicle-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The world name loses its slash and the file goes into an elralix.Chronicle
                // subfolder.
                var path = ChronicleFile.PathFor(dir, "My/World");
                Assert.Equal(Path.Combine(dir, "elralix.Chronicle", "MyWorld.txt"), path);
                var entry = new ChronicleEntry
                {
                    Time = 12.5, Date = "2026-12-14", Kind = "hunt", Id = "Boar", Result = "victory",
                    Players = new List<ChroniclePlayer> { new ChroniclePlayer(7, "Ann\tB"), new ChroniclePlayer(8, null) },
                };
                ChronicleFile.Append(path, entry);
                // A second append adds a second line instead of overwriting the first.
                ChronicleFile.Append(path, entry);
                var lines = File.ReadAllLines(path);
                Assert.Equal(2, lines.Length);
                // Fields are tab-separated and each player is written as "id name". The tab inside
                // a name becomes a space, and a null name leaves just "8 ".
                Assert.Equal("12.5\t2026-12-14\thunt\tBoar\tvictory\t7 Ann B\t8 ", lines[0]);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ZonesInCircleMatchesTheSiegePlanner()
        {
            using var g = new Game();
            var zones = ZoneReset.ZonesInCircle(new Vector3(4500f, 0f, 0f), 40f);
            var planned = BountyHunt.Core.SiegePlanner.ZonesInCircle(4500, 0, 40);
            // ZoneReset and SiegePlanner must give the same zones, in the same order, for one
            // centre and radius.
            Assert.Equal(planned.Select(z => (z.X, z.Y)), zones.Select(z => ((int)z.x, (int)z.y)));
        }

        [Fact]
        public void CheckPrefersKeepOverWait()
        {
            using var g = new Game();
            var zone = new Vector2s(0, 0);
            ZDOMan.instance.CreateNewZDO(new Vector3(1f, 40f, 1f), "Player_tombstone".GetStableHashCode());
            // A tombstone alone makes the zone Wait.
            Assert.Equal(ZoneBlock.Wait, ZoneReset.Check(new[] { zone }, null, out _));
            var bench = ZDOMan.instance.CreateNewZDO(new Vector3(2f, 40f, 2f), "piece_workbench".GetStableHashCode());
            bench.Set(ZDOVars.s_creator, 5L);
            ZDOMan.instance.CreateNewZDO(new Vector3(3f, 40f, 3f), "Player_tombstone".GetStableHashCode());
            // A workbench with a creator set makes the result Keep, even though a tombstone was
            // added after it, and the bench is reported as the blocker.
            Assert.Equal(ZoneBlock.Keep, ZoneReset.Check(new[] { zone }, null, out var blocker));
            Assert.Same(bench, blocker);
        }
    }
}
