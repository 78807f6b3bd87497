namespace DayZHygiene.Core
{
    /// <summary>
    /// How a server mod is delivered to a dev machine.
    /// </summary>
    public enum ServerModKind
    {
        /// <summary>
        /// Members are unnumbered, so their values follow declaration order.
        /// </summary>
        WorkshopCopy,
        WorkshopLink,
        LocalBuild,
        ServerSide,
    }
}
