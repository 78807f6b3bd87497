namespace DayZHygiene.Core
{
    /// <summary>
    /// Shared is 0, the default tag.
    /// </summary>
    public enum ModTag
    {
        Shared = 0,
        Unique,
        Pinned,
        Unused,
        /// <summary>A server lists the mod but it is not among the mods on disk.</summary>
        NotInData,
    }
}
