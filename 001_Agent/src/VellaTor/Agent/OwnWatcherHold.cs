namespace VellaTor.Agent;

/// <summary>
/// A quarantine row a watcher event placed itself (<see cref="AgentReaderMode.CaptureOwnWatcherHold" />):
/// its path, revision and incarnation. A newer row for the path (another revision) is not the event's own.
/// </summary>
internal sealed record OwnWatcherHold(string RelativePath, long Revision, string? Incarnation)
{
    /// <summary>True when <paramref name="current" /> is still exactly this hold.</summary>
    internal bool Matches(AuthorizationQuarantineEntry? current)
        => current is not null
            && string.Equals(current.RelativePath, RelativePath, StringComparison.Ordinal)
            && current.Revision == Revision
            && string.Equals(current.Incarnation, Incarnation, StringComparison.Ordinal);
}
