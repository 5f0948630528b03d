namespace VellaTor.Core.Sync;

/// <summary>
/// The shared incoming-changes event contract. Producers (e.g. sync streams) record a notice
/// when remote changes are applied or flagged; apps and any open UI listen. Pure data so the
/// cross-thread handoff is unit-tested without UI or filesystem.
/// </summary>
public sealed record IncomingChangeNotice(
    string Id,
    string Kind,
    int Count,
    IReadOnlyList<string> Paths,
    DateTimeOffset ObservedUtc)
{
    /// <summary>The tracker's form, naming the already sanitized paths the notice reports.</summary>
    public IncomingChangeNotice(string Id, string Kind, int Count, string[] AffectedPaths, DateTimeOffset ObservedUtc)
        : this(Id, Kind, Count, (IReadOnlyList<string>)AffectedPaths, ObservedUtc)
    {
    }

    /// <summary>The paths this notice reports (the same list as <see cref="Paths"/>).</summary>
    public IReadOnlyList<string> AffectedPaths => Paths;
}
