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
    }
}
