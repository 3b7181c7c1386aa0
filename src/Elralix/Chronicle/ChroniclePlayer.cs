namespace Elralix.Chronicle
{
    // A player as the chronicle records one: persistent id and name.
    public sealed class ChroniclePlayer
    {
        /// <summary>
        /// A null name is stored as an empty string, so Name is never null.
        /// </summary>
        public ChroniclePlayer(long id, string name) { Id = id; Name = name ?? ""; }
        public long Id { get; }
        public string Name { get; }
    }
}
