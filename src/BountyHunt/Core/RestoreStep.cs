namespace BountyHunt.Core
{
    /// What players left in a camp mean for its reset.
    public enum RestoreBlock
    {
        /// <summary>
        /// Mirrors ZoneBlock value for value.
        /// </summary>
        None = 0,
        Wait = 1,
        Keep = 2,
    }

    /// <summary>
    /// Outcome of SiegePlanner.Decide for one pending restore.
    /// </summary>
    public enum RestoreStep
    {
        Wait = 0,
        WaitPlayers = 1,
        WaitThings = 2,
        Cancel = 3,
        Reset = 4,
    }
}
