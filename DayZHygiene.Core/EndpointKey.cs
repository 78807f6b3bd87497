namespace DayZHygiene.Core;

/// <summary>Server endpoint used as a set or dictionary key (value equality, ordinal).</summary>
public readonly record struct EndpointKey(string Ip, int Port);
