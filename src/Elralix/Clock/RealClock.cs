using System;

namespace Elralix.Clock {
    // Real time as scenario triggers see it: UTC, seconds since 1970-01-01.
    // Older saved times may be world age in the engine's world clock
    // instead; RealClock converts them to real UTC seconds the moment
    // they are read, so the same interval reads back unchanged.
    public static class RealClock {
        /// <summary>
        /// Times above 0 and below this many seconds are read as world age; real UTC timestamps
        /// written now all lie above it.
        /// </summary>
        public const double WorldClockLimit = 1e9;

        public static double Now {
            get { return (DateTime.UtcNow - Epoch).TotalSeconds; }
        }

        // True below WorldClockLimit: as real seconds that is the year 2001,
        // so any real timestamp written now lies above it.
        public static bool IsWorldTime(double t) {
            // Zero and negative times are not world times and pass through FromWorld unchanged.
            return t > 0 && t < WorldClockLimit;
        }

        // A world-clock time keeps its distance to the current world time;
        // a real time is returned as it is.
        public static double FromWorld(double t, double worldNow, double realNow) {
            // Example: t=500, worldNow=800, realNow=1.7e9 gives 1.7e9-300, the same 300 seconds
            // before now.
            return IsWorldTime(t) ? realNow - (worldNow - t) : t;
        }

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0,
            DateTimeKind.Utc);
    }
}
