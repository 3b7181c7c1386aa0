/*
 * Has the same values, 0 to 2, as BountyHunt's RestoreBlock.
 */
namespace Elralix.Zones
{
    public enum ZoneBlock
    {
        None = 0,
        Wait = 1,
        Keep = 2,
    }
}
