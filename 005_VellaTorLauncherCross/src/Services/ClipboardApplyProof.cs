namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What this device recorded about applying one remote clipboard event's content: stored before
/// the native write and updated after the readback, keyed by scope, event, content type and hash.
/// </summary>
internal sealed record ClipboardApplyProof(
    string Scope,
    long EventId,
    string ContentType,
    string ContentHash,
    ClipboardApplyProofState State,
    DateTime StartedAtUtc,
    DateTime UpdatedAtUtc)
{
    /// <summary>Why a terminal proof ended; null for the other states.</summary>
    public ClipboardApplyTerminalReason? TerminalReason { get; init; }

    internal bool Matches(string scope, long eventId, string contentType, string contentHash)
        => string.Equals(Scope, scope, StringComparison.Ordinal)
            && EventId == eventId
            && string.Equals(ContentType, contentType, StringComparison.Ordinal)
            && string.Equals(ContentHash, contentHash, StringComparison.Ordinal);
}
