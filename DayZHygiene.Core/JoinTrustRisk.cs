/*
 * A two-level flag where None is pinned to zero as the default.
 */
namespace DayZHygiene.Core
{
    public enum JoinTrustRisk
    {
        None = 0,
        LooksOff,
    }
}
