using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using EventRewards;
using Host;
using Xunit;

// The plug-in keeps its state in statics, and so does the stand-in world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BountyHunt.Tests
{
    // The stand-in server in a new folder with the given settings file: the plug-in loaded,
    // players and admins acting through the same typed lines as the console.
    sealed class Game : IDisposable
    {
        public const string TagKey = "elralix.BountyHunt.tag";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bounty-" + Guid.NewGuid().ToString("N"));
        public Server Server;
        readonly string _world;

        public Game(string cfg = "", string world = "W")
        {
            _world = world;
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "elralix.BountyHunt.cfg"), cfg);
            ManualLogSource.Entries.Clear();
            ExternalRewards.Clear();
            Server = new Server(Dir, world);
        }

        public string Run(string line) => Server.Run(line);

        // Quit and start again; without the saved world, as after a rollback.
        public void Restart(bool keepWorld = true)
        {
            Run("quit");
            if (!keepWorld) File.Delete(Path.Combine(Dir, "worlds", _world + ".txt"));
            Server = new Server(Dir, _world);
        }

        public void Move(string name, UnityEngine.Vector3 to) =>
            Run(FormattableString.Invariant($"move {name} {to.x} {to.z}"));

        public long PlayerId(string name) => Server.Character(name).GetLong(ZDOVars.s_playerID);

        public string Log => string.Join("\n", ManualLogSource.Entries);
        public string Shown => string.Join("\n", ZRoutedRpc.instance.Shown);

        // A line written to the command file; what the plug-in logs from then on, its reply among it.
        public string Command(string line)
        {
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "elralix.BountyHunt.command"), line);
            var from = ManualLogSource.Entries.Count;
            Run("wait 1");
            return string.Join("\n", ManualLogSource.Entries.Skip(from).SkipWhile(e => !e.Contains("команда «")).Skip(1));
        }

        public List<ZDO> Tagged(string prefix) =>
            ZDOMan.instance.All().Where(z => z.GetString(TagKey).StartsWith(prefix, StringComparison.Ordinal)).ToList();

        public void Dispose() => Directory.Delete(Dir, true);
    }
}
