namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Numbering starts at 1, so zero is not a defined member and a default value stands for no
/// recorded state.
/// </summary>
internal enum ClipboardApplyProofState
{
    UnknownAfterApply = 1,
    Applied,
    Terminal,
}

/// <summary>
/// Starts at 1 like the other apply enums, leaving zero undefined.
/// </summary>
internal enum ClipboardApplyRecoveryAction
{
    ApplyOnce = 1,
    ReverifyOnly,
    AcknowledgeOnly,
    SkipUnverified,
    SkipLocalNewer,
}

/// <summary>
/// Starts at 1; zero is not a defined reason.
/// </summary>
internal enum ClipboardApplyTerminalReason
{
    ApplyUnverified = 1,
    LocalNewerContent,
}

/// <summary>
/// The apply-proof state machine of an automatic remote apply: a proof is stored as
/// <see cref="ClipboardApplyProofState.UnknownAfterApply"/> before the native write, so a restart
/// after the write only re-reads the clipboard; a readback turns it into Applied or Terminal.
/// </summary>
internal static class ClipboardApplyRecovery
{
    /// <summary>The proof stored before the native write of one event's content.</summary>
    internal static ClipboardApplyProof Start(
        string scope, long eventId, string contentType, string contentHash, DateTime nowUtc)
        => new(scope, eventId, contentType, contentHash, ClipboardApplyProofState.UnknownAfterApply, nowUtc, nowUtc);

    /// <summary>
    /// What an apply of this event may do given the stored proof: no proof (or one for other
    /// content) applies once; an Applied proof only acknowledges; a terminal proof skips with its
    /// reason; a proof left after an unconfirmed write only re-verifies, never writes again.
    /// </summary>
    internal static ClipboardApplyRecoveryAction Decide(
        ClipboardApplyProof? proof,
        string scope,
        long eventId,
        string contentType,
        string contentHash,
        DateTime nowUtc)
    {
        if (proof is null || !proof.Matches(scope, eventId, contentType, contentHash))
        {
            return ClipboardApplyRecoveryAction.ApplyOnce;
        }
        return proof.State switch
        {
            ClipboardApplyProofState.Applied => ClipboardApplyRecoveryAction.AcknowledgeOnly,
            ClipboardApplyProofState.Terminal when proof.TerminalReason == ClipboardApplyTerminalReason.LocalNewerContent
                => ClipboardApplyRecoveryAction.SkipLocalNewer,
            ClipboardApplyProofState.Terminal => ClipboardApplyRecoveryAction.SkipUnverified,
            _ => ClipboardApplyRecoveryAction.ReverifyOnly,
        };
    }

    /// <summary>
    /// The proof after a readback: a matching readback makes it Applied; otherwise it ends as
    /// terminal, preserving newer local content when the user copied something meanwhile.
    /// </summary>
    internal static ClipboardApplyProof ObserveReadback(
        ClipboardApplyProof proof,
        bool readbackMatches,
        bool localNewer,
        DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(proof);
        if (readbackMatches)
        {
            return proof with { State = ClipboardApplyProofState.Applied, TerminalReason = null, UpdatedAtUtc = nowUtc };
        }
        return proof with
        {
            State = ClipboardApplyProofState.Terminal,
            TerminalReason = localNewer
                ? ClipboardApplyTerminalReason.LocalNewerContent
                : ClipboardApplyTerminalReason.ApplyUnverified,
            UpdatedAtUtc = nowUtc,
        };
    }
}
