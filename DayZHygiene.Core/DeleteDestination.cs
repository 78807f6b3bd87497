/*
 * A two-way choice where RecycleBin is pinned to zero and so is the default value.
 */
using System.Security.Cryptography;

namespace DayZHygiene.Core
{
    public enum DeleteDestination
    {
        RecycleBin = 0,
        Permanent,
    }
}
