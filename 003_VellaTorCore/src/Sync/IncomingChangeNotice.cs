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
    DateTimeOffset ObservedUtc);
