namespace VellaTor.Core.Sync;

/// <summary>
/// Why a path is marked unrestorable.
/// </summary>
public enum UnrestorableReason
{
    /// <summary>
    /// Default reason when none is given. A marker built from only the required fields also has
    /// zero failures, no next attempt, no size and is not terminal.
    /// </summary>
    DonorWait,
    ContentUnderfilled,
    SendInterrupted,
    RestorePartial,
    BothDonorsFailed,
    /// <summary>
    /// Values are implicit and numbered from zero in declaration order, so inserting or reordering
    /// members renumbers every later one.
    /// </summary>
    OnlineAlwaysExhausted,

    /// <summary>The relay holds a newer version than this client can restore.</summary>
    ClientHasNewerVersion,

    /// <summary>The restored content failed its integrity check.</summary>
    IntegrityFailure,

    /// <summary>The content was encrypted under a key this device does not hold.</summary>
    KeyMismatch,

    /// <summary>The stored body could not be decoded.</summary>
    UndecodableBody,

    /// <summary>The agent's name for <see cref="DonorWait"/>.</summary>
    Donor = DonorWait,
}

/// <summary>
/// A per-path marker for data that cannot be restored: what, since when, why, how many
/// attempts failed and when to try next.
/// </summary>
/// <param name="RelativePath">Relative path of the item — the marker's identity.</param>
/// <param name="ItemId">Stable content identity.</param>
/// <param name="Version">Content version counter.</param>
/// <param name="ContentHash">Hash of the content.</param>
/// <param name="MarkedAtUtc">When the marker was (last re-)marked.</param>
/// <param name="LastProbeUtc">When the path was last probed.</param>
/// <param name="Reason">Why the path is unrestorable.</param>
/// <param name="Detail">Free text describing the failure.</param>
/// <param name="LogicalSizeBytes">The file's logical size; null when unknown.</param>
/// <param name="FailureCount">Number of failed attempts for this path.</param>
/// <param name="NextAttemptUtc">Earliest next attempt; null when unset.</param>
/// <param name="IsTerminal">True when the marker is final.</param>
public sealed record UnrestorableMarker(
    string RelativePath,
    string ItemId,
    int Version,
    string ContentHash,
    DateTimeOffset MarkedAtUtc,
    DateTimeOffset LastProbeUtc,
    UnrestorableReason Reason = UnrestorableReason.DonorWait,
    string? Detail = null,
    long? LogicalSizeBytes = null,
    int FailureCount = 0,
    DateTimeOffset? NextAttemptUtc = null,
    bool IsTerminal = false);
