// Stand-in for the Event Rewards plug-in, which the plug-in finds by reflection: it queues a
// reward for a player, prints it, and refuses a second reward with the same player and event.
using System;
using System.Collections.Generic;

namespace EventRewards
{
    public static class ExternalRewards
    {
        public static readonly List<string> Queued = new List<string>();
        static readonly HashSet<string> Given = new HashSet<string>();

        // Null when the reward is queued, otherwise the reason.
        public static string Enqueue(long player, string reward, string eventId)
        {
            if (!Given.Add(player + "\n" + eventId)) return "награда за " + eventId + " уже выдана";
            var line = $"{player} {reward} {eventId}";
            Queued.Add(line);
            Console.WriteLine("[Event Rewards] награда в очереди: игроку " + line);
            return null;
        }

        // Empties the queue and its record: a new world in the same process.
        public static void Clear()
        {
            Queued.Clear();
            Given.Clear();
        }
    }
}
