namespace DayZHygiene.Core;

/// <summary>The local dedicated server failed or exited before it reached IdleMode.</summary>
public sealed class LocalServerStartFailedException(string message) : Exception(message);
