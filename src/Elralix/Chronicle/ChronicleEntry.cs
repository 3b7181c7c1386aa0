using System.Collections.Generic;

namespace Elralix.Chronicle
{
    // One result as the chronicle records it: when, what kind of event, what
    // was fought, how it ended and who took part.
    public sealed class ChronicleEntry
    {
        /// <summary>
        /// Game time of the result, in seconds.
        /// </summary>
        public double Time { get; set; }
        /// <summary>
        /// Real date of the result, yyyy-MM-dd.
        /// </summary>
        public string Date { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Id { get; set; } = "";
        public string Result { get; set; } = "";
        public List<ChroniclePlayer> Players { get; set; } = new List<ChroniclePlayer>();
    }
}
