/*
 * Three enums, each with its first member pinned to zero, so a default-initialised field of any of
 * them reads as All, None or Waiting.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DayZHygiene.Core
{
    public enum ServerAudienceFilter
    {
        All = 0,
        Official,
        Community,
    }

    public enum PackPresence
    {
        None = 0,
        Partial,
        Complete,
        CutOff,
    }

    public enum ModDlStage
    {
        Waiting = 0,
        Appeared,
        Growing,
        NearlyThere,
        Done,
    }
}
