/*
 * An immutable pair of zone-grid coordinates with value equality, so zones can be compared,
 * deduplicated with Distinct and used as keys in hash-based collections.
 */
using System;
using System.Globalization;

namespace BountyHunt.Core
{
    /// A world zone by its grid coordinates.
    public struct ZonePoint : IEquatable<ZonePoint>
    {
        public readonly int X;
        public readonly int Y;

        public ZonePoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool Equals(ZonePoint other)
        {
            return X == other.X && Y == other.Y;
        }

        public override bool Equals(object obj)
        {
            return obj is ZonePoint other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Equal points always produce equal hashes. The multiplier keeps (1,0) and (0,1) from
            // colliding.
            return (X * 397) ^ Y;
        }

        public override string ToString()
        {
            // Formats as "x,y", which is different from the "x:y" form that FormatZones writes for
            // saving.
            return X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);
        }
    }
}
