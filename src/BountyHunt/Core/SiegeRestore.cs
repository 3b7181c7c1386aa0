using System.Collections.Generic;

namespace BountyHunt.Core
{
    /// A camp waiting to be put back the way it was once the raid is over.
    public sealed class SiegeRestore
    {
        /// <summary>
        /// Real UTC time (RealClock seconds) before which the camp is not reset; a world-clock
        /// time from an older save is converted when the state is loaded.
        /// </summary>
        public double After;
        public double X;
        public double Z;
        public string Tag = "";
        public string Location = "";
        /// <summary>
        /// Zones the camp covers; players in or near any of them hold the reset back.
        /// </summary>
        public List<ZonePoint> Zones = new List<ZonePoint>();
        public List<KeyValuePair<long, uint>> Mobs = new List<KeyValuePair<long, uint>>();
    }
}
