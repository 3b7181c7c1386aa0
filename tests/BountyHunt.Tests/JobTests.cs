/*
 * Integration tests that drive the BountyHunt plug-in through a Game built from config text.
 * Scripted steps (join, wait, move, kill, die, build, restart) go through Run and admin verbs
 * through Command. Results are checked through spawned objects found by tag (L for the leader, R
 * for the retinue, S for siege creatures), broadcast and log text, the ExternalRewards queue and
 * the chronicle file. Together they cover scheduling, rewards, escape, sieges, camp restore, the
 * admin channel and state that survives a restart.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BountyHunt.Core;
using Elralix.Admin;
using EventRewards;
using UnityEngine;
using Xunit;

namespace BountyHunt.Tests
{
    // Each job through the plug-in as the stand-in server runs it.
    public class JobTests
    {
        /// <summary>
        /// Min and max of 10 fix the siege size, and 0.05 hours is 180 seconds, so "wait 181"
        /// outlasts a siege. A restore delay of 0 lets a camp restore begin as soon as its siege
        /// ends.
        /// </summary>
        const string SiegeCfg = "[Tier5]\nRewardPool = plains_chest\n[Siege]\nMinCount = 10\nMaxCount = 10\nLifetimeHours = 0.05\nRestoreDelayMinutes = 0\n";
        /// <summary>
        /// The zone holding the camp centre (4500, 0) that the siege tests use.
        /// </summary>
        static readonly Vector2s CampZone = ZoneSystem.GetZone(new Vector3(4500f, 0f, 0f));

        [Fact]
        public void LoadReadsSettingsRegistersModuleAndDropsMissingCreatures()
        {
            // Catalog entries are separated by ; and their fields by colons; the second entry
            // names a creature the game lacks, so it is logged and skipped, leaving one target.
            using var g = new Game("[General]\nCatalog = Meadows:Вепрь:Boar:Neck:2; Swamp:Змей:NoSuchBeast:Draugr:1\n");
            g.Run("wait 1");
            Assert.Contains("hunt", AdminRegistry.Shared.Modules());
            Assert.Contains("существа NoSuchBeast нет в игре — «Змей» пропущена", g.Log);
            Assert.Equal("Вепрь", Assert.Single(Plugin.Targets).Name);
        }

        [Fact]
        public void ScheduledHuntSpawnsNearAPlayerOrWaitsForOne()
        {
            using (var g = new Game())
            {
                // With this global key set, the scheduled hunt picks a Black Forest troll instead
                // of the boar that other tests get without keys.
                g.Run("key defeated_eikthyr");
                g.Run("join Ann 1500 0");
                // The first hunt is due 60 minutes after start, so 3601 seconds passes it.
                g.Run("wait 3601");
                var leader = Assert.Single(g.Tagged("L"));
                Assert.Equal("Troll".GetStableHashCode(), leader.GetPrefab());
                Assert.Equal("Старый тролль", leader.GetString(ZDOVars.s_overrideHoverName));
                Assert.Equal(4, leader.GetInt(ZDOVars.s_level));
                var at = leader.GetPosition();
                Assert.Equal(Heightmap.Biome.BlackForest, WorldGenerator.instance.GetBiome(at));
                Assert.True(at.y > ZoneSystem.instance.m_waterLevel);
                // The leader spawns between 600 and 1500 units from the player, on land above
                // water level.
                Assert.InRange(Utils.DistanceXZ(at, g.Server.Character("Ann").GetPosition()), 600f, 1500f);
                var retinue = g.Tagged("R");
                Assert.Equal(2, retinue.Count);
                Assert.All(retinue, r => Assert.Equal("Greydwarf_Elite".GetStableHashCode(), r.GetPrefab()));
                Assert.Contains("[сообщение всем] Охота: замечена добыча — Старый тролль (Чёрный лес).", g.Shown);
            }
            using (var g = new Game())
            {
                // With no player online no hunt spawns, and status shows a retry in 1 minute.
                g.Run("wait 3601");
                Assert.Empty(g.Tagged("L"));
                Assert.Contains("охоты нет; следующая через 1 мин", g.Command("status"));
            }
        }

        [Fact]
        public void TakenHuntRewardsTheLivingHuntersAndIsChronicled()
        {
            using var g = new Game("[Tier1]\nRewardPool = meadows_chest\n");
            g.Run("join Ann 300 0");
            g.Run("join Bob 300 20");
            // Starting with a player name spawns the hunt near that player.
            g.Command("start Ann");
            var leader = Assert.Single(g.Tagged("L")).GetPosition();
            g.Move("Ann", leader);
            g.Move("Bob", leader);
            g.Run("wait 2");
            // Dying during the hunt drops this player from the reward and from the hunter list.
            g.Run("die Bob");
            g.Run("wait 2");
            g.Run("kill Ann 1");
            g.Run("wait 2");
            var ann = g.PlayerId("Ann");
            // Exactly one reward is queued: the surviving hunter's id, the tier's pool and a
            // bounty tag.
            Assert.StartsWith(ann + " meadows_chest bounty:", Assert.Single(ExternalRewards.Queued));
            Assert.Contains("[сообщение всем] Охота: добыча взята — Вепрь-великан. Охотники: Ann.", g.Shown);
            // The chronicle lives under the config path, in a file named after the world W, with
            // one line per finished hunt.
            var chronicle = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "elralix.Chronicle", "W.txt"));
            Assert.EndsWith($"\thunt\tBoar\tvictory\t{ann} Ann", Assert.Single(chronicle));
            // After a victory the next hunt is 360 minutes away.
            Assert.Contains("охоты нет; следующая через 360 мин", g.Command("status"));
            // A death between two hunts forfeits nothing in the next one.
            g.Run("die Ann");
            // The second hunt starts right after that death, and its reward still goes to the
            // player.
            g.Command("start Ann");
            g.Move("Ann", Assert.Single(g.Tagged("L")).GetPosition());
            g.Run("wait 2");
            g.Run("kill Ann 1");
            g.Run("wait 2");
            // The second victory adds a second reward, making two for this player.
            Assert.Equal(2, ExternalRewards.Queued.Count(q => q.StartsWith(ann + " meadows_chest ")));
        }

        [Fact]
        public void UnfoughtHuntEscapesWhenItsTimeRunsOut()
        {
            // A lifetime of 0.05 hours is 180 seconds, so "wait 181" lets the prey escape with its
            // retinue.
            using var g = new Game("[General]\nLifetimeHours = 0.05\n");
            g.Run("join Ann 300 0");
            g.Command("start");
            Assert.Single(g.Tagged("L"));
            g.Run("wait 181");
            Assert.Empty(g.Tagged("L"));
            Assert.Empty(g.Tagged("R"));
            Assert.Contains("[сообщение всем] Охота: добыча ушла — Вепрь-великан.", g.Shown);
        }

        [Fact]
        public void SiegeIsWonAtItsShareOfKills()
        {
            using var g = new Game(SiegeCfg);
            g.Run("join Ann 4000 0");
            // "siege x,z" finds the camp at that point and spawns exactly 10 creatures, because
            // min and max are both 10.
            Assert.Contains("осада «Лагерь фулингов» (GoblinCamp2) в (4500, 0): 10 существ", g.Command("siege 4500,0"));
            var mix = new[] { "GoblinBrute", "GoblinShaman", "Goblin" }.Select(n => n.GetStableHashCode()).ToList();
            Assert.All(g.Tagged("S"), m => Assert.Contains(m.GetPrefab(), mix));
            Assert.Equal(10, g.Tagged("S").Count);
            g.Run("move Ann 4500 0");
            // Killing 5 of 10 triggers the half-way broadcast, and 4 more take the camp with one
            // creature still alive, so winning needs only a share of the kills.
            g.Run("kill Ann 5");
            g.Run("wait 1");
            Assert.Contains("Охота: половина воинов в лагере перебита — осталось 5.", g.Shown);
            g.Run("kill Ann 4");
            g.Run("wait 1");
            Assert.Contains("Охота: лагерь фулингов взят. Охотники: Ann.", g.Shown);
            // Two rewards from the siege's plains_chest pool are queued for the one hunter.
            Assert.Equal(2, ExternalRewards.Queued.Count(q => q.StartsWith(g.PlayerId("Ann") + " plains_chest ")));
            // A taken camp is queued for restore.
            Assert.Contains("ждёт восстановления: Лагерь фулингов (4500, 0)", g.Command("status"));
        }

        [Fact]
        public void SiegeThatRunsOutIsHeldAndCleared()
        {
            using var g = new Game(SiegeCfg);
            g.Run("join Ann 4000 0");
            g.Command("siege 4500,0");
            // A siege that runs out without kills holds: its creatures are removed and nothing is
            // queued.
            g.Run("wait 181");
            Assert.Contains("Охота: лагерь фулингов устоял.", g.Shown);
            Assert.Empty(g.Tagged("S"));
            Assert.Empty(ExternalRewards.Queued);
        }

        [Fact]
        public void CampRestoreClearsTheCampOnceNobodyIsNear()
        {
            using var g = new Game(SiegeCfg);
            g.Run("join Ann 4000 0");
            g.Command("siege 4500,0");
            // 100 units from the centre counts as near, so the restore waits and the camp zone
            // stays generated.
            g.Run("move Ann 4400 0");
            g.Command("stop");
            g.Run("wait 2");
            Assert.True(ZoneSystem.instance.IsZoneGenerated(CampZone));
            Assert.Contains("ждёт, пока рядом нет игроков", g.Log);
            // At 500 units away the restore goes ahead: every zone in the 40-unit circle is
            // ungenerated and holds no objects.
            g.Run("move Ann 4000 0");
            g.Run("wait 2");
            var zones = SiegePlanner.ZonesInCircle(4500, 0, 40).Select(z => new Vector2s(z.X, z.Y)).ToList();
            Assert.All(zones, z => Assert.False(ZoneSystem.instance.IsZoneGenerated(z)));
            Assert.DoesNotContain(ZDOMan.instance.All(), z => zones.Contains(ZoneSystem.GetZone(z.GetPosition())));
        }

        [Fact]
        public void CampRestoreIsCancelledByAPlayersBuilding()
        {
            using var g = new Game(SiegeCfg);
            g.Run("join Ann 4000 0");
            g.Command("siege 4500,0");
            g.Run("move Ann 4490 0");
            // The workbench built next to the camp cancels the restore even after the player
            // leaves, and the camp drops out of the restore queue.
            g.Run("build Ann");
            g.Run("move Ann 4000 0");
            g.Command("stop");
            g.Run("wait 2");
            Assert.Contains("отменено — в его зонах вещи игроков (piece_workbench", g.Log);
            Assert.True(ZoneSystem.instance.IsZoneGenerated(CampZone));
            Assert.DoesNotContain("ждёт восстановления", g.Command("status"));
        }

        [Fact]
        public void CommandFileRunsTheAdminVerbs()
        {
            using var g = new Game();
            g.Run("join Ann 300 0");
            Assert.Contains("охоты нет; следующая через 60 мин", g.Command("status"));
            Assert.Contains("stop — тихо убрать добычу", g.Command("help"));
            // An unknown verb lists the available verbs in their registration order.
            Assert.Contains("неизвестное действие «dance»; есть: status, help, start, siege, stop", g.Command("dance"));
            Assert.Contains("«Вепрь-великан» (Boar) в", g.Command("start Ann"));
            Assert.Contains("уже идёт охота на «Вепрь-великан» — сначала stop", g.Command("start"));
            // Stopping removes the prey quietly and schedules the next hunt 6 hours away.
            Assert.Contains("«Вепрь-великан» убран; следующая через 6 ч", g.Command("stop"));
            Assert.Empty(g.Tagged("L"));
            // start also accepts @ followed by the player's host name.
            Assert.Contains("«Вепрь-великан» (Boar) в", g.Command("start @" + g.Server.Peer("Ann").m_socket.GetHostName()));
        }

        [Fact]
        public void AdminChannelAnswersAdminsOnly()
        {
            using var g = new Game();
            // Only the first player joins as admin.
            g.Run("join Ann 300 0 admin");
            g.Run("join Bob 320 0");
            g.Run("wait 2");
            // Each reply begins with its code, here 0 for a good request, 1 for a refusal and 2
            // for an unknown module; an empty line lists help.
            Assert.StartsWith("ответ 0: охоты нет; следующая через", g.Run("admin Ann hunt status"));
            Assert.Equal("ответ 1: отказано: нужны права администратора", g.Run("admin Bob hunt status"));
            Assert.Equal("ответ 2: модуля nosuch нет на сервере; есть: hunt", g.Run("admin Ann nosuch status"));
            Assert.Equal("ответ 0: hunt: status, help, start, siege, stop", g.Run("admin Ann"));
            // A raw request carrying only the version, with no module or line, is answered
            // Invalid; the two leading ints of the reply are skipped to reach the code.
            var rpc = g.Server.Peer("Ann").m_rpc;
            var request = new ZPackage();
            request.Write(AdminProtocol.Version);
            rpc.Receive(AdminProtocol.RequestRpc, request);
            var reply = (ZPackage)rpc.Invoked.Last().Value[0];
            reply.ReadInt();
            reply.ReadInt();
            Assert.Equal(AdminProtocol.Invalid, reply.ReadInt());
        }

        [Fact]
        public void RunningHuntAndSiegeResumeAfterRestart()
        {
            using var g = new Game(SiegeCfg);
            g.Run("join Ann 300 0");
            g.Command("start Ann");
            // A restart that keeps the world finds the running hunt again.
            g.Restart();
            g.Run("wait 1");
            Assert.Contains("«Вепрь-великан» найден после перезапуска", g.Log);
            Assert.Contains("идёт охота на «Вепрь-великан» (Boar), главарь в", g.Command("status"));
            g.Command("stop");
            g.Command("siege 4500,0");
            // After a restart the siege finds all 10 of its creatures.
            g.Restart();
            g.Run("wait 1");
            Assert.Contains("после перезапуска найдено 10 из 10 существ", g.Log);
            // Restarting without the world loses the siege creatures, so the camp moves to the
            // restore queue.
            g.Restart(keepWorld: false);
            g.Run("wait 1");
            Assert.Contains("существ осады в мире нет", g.Log);
            Assert.Contains("ждёт восстановления: Лагерь фулингов", g.Command("status"));
        }

        [Fact]
        public void RestoreSavedInWorldTimeKeepsItsWait()
        {
            using var g = new Game();
            // A save file written by hand holds a next-hunt time and a restore entry recorded in
            // world time.
            Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "elralix.BountyHunt"));
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "elralix.BountyHunt", "W.hunt"),
                "next\t3600\nrestore\t601 4500 0 S5 GoblinCamp2 70:0 -\n");
            // Once loaded, the restore keeps a 10-minute wait and the camp zone stays generated.
            g.Run("wait 3");
            Assert.Contains("лагерь 70,0 ждёт восстановления (через 10 мин)", g.Log);
            Assert.True(ZoneSystem.instance.IsZoneGenerated(CampZone));
        }
    }
}
