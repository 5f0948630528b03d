using System.Text.Json;

namespace VellaTor.Core.Sync;

// Durable "kept my copy" record written by the remote-first rename protector. When a protected
// rename's original identity is relocated to a private "preserved" folder instead of being reassigned (or a
// remote new-name file is given a safe colliding name), this ledger gives the user evidence: what changed,
// why, and where the old copy was preserved — even after a restart, or if the matching online event was lost.

public sealed record RenamePreservedCopyEntry(
    string Observation,   // A / B / C — see RemoteFirstRenameProtector.Observe
    string Outcome,       // e.g. "preserved-old-remote-named", "preserved-old", "intruder-safe-part"
    string OldName,       // original observed name
    string NewName,       // the other name in the rename (may be equal for some outcomes)
    string PreservedRelativePath,
    DateTimeOffset ObservedAtUtc)
{
    // Deterministic seen/dismiss key so the on-disk iteration log and the in-memory dismiss set ignore
    // each other's timestamps (only the identifying fields define dedupe).
    public string DismissKey() => Observation + "|" + Outcome + "|" + OldName + "|" + NewName + "|" + PreservedRelativePath;
}

/// <summary>
/// Snapshot of every kept-copy entry, stamped with the time the whole list was written. Each entry
/// keeps its own ObservedAtUtc, so the two times can differ.
/// </summary>
public sealed record RenamePreservedCopiesDocument(
    DateTimeOffset WrittenAtUtc,
    IReadOnlyList<RenamePreservedCopyEntry> Entries);

/// <summary>
/// Dismissals are stored as DismissKey strings rather than whole entries. A key omits
/// ObservedAtUtc, so dismissing one entry also hides any later entry with the same five identifying
/// fields.
/// </summary>
public sealed record RenamePreservedDismissalsDocument(
    DateTimeOffset WrittenAtUtc,
    IReadOnlyList<string> Keys);
