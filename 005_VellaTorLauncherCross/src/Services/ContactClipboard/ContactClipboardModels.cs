using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Keys, scope and code are nullable, so a blocked or failed snapshot can carry only its state and
/// ErrorCode.
/// </summary>
internal sealed record ContactClipboardSecuritySnapshot(
    ContactClipboardSecurityState State,
    ContactClipboardPublicKeySet? LocalKeySet,
    ContactClipboardPublicKeySet? RemoteKeySet,
    ContactTrustScope? Scope,
    long TrustRevision,
    string? SecurityCode,
    string? ErrorCode)
{
    /// <summary>
    /// Only the Mutual, LocalAccepted and Upgraded states let an exchange go ahead. Any other
    /// state, including any state added to the enum later, blocks by default.
    /// </summary>
    public bool CanProceed => State is ContactClipboardSecurityState.Mutual
        or ContactClipboardSecurityState.LocalAccepted
        or ContactClipboardSecurityState.Upgraded;
}

internal sealed record ContactClipboardSendOutcome(
    ContactClipboardOperationStatus Status,
    ContactClipboardOfferDto? Offer,
    ContactClipboardSecuritySnapshot Security,
    string? ErrorCode,
    int? RetryAfterSeconds = null);

internal sealed record ContactClipboardApplyOutcome(
    ContactClipboardOperationStatus Status,
    ContactClipboardOfferDto? Offer,
    ContactClipboardSecuritySnapshot Security,
    string? ErrorCode,
    uint? AppliedFormat = null,
    bool NativeWritePerformed = false,
    bool AppliedPersisted = false,
    int? RetryAfterSeconds = null)
{
    public bool Succeeded => Status == ContactClipboardOperationStatus.Succeeded;
}

internal sealed record ContactClipboardRecoveryOutcome(bool Succeeded, string? ErrorCode = null);

/// <summary>
/// What this installation holds locally about applying one incoming offer: whether its apply
/// journal could be read, and the journal entry when there is one. No network read stands behind
/// it.
/// </summary>
internal sealed record ContactClipboardCachedApply(
    bool JournalAvailable,
    ContactClipboardApplyJournalEntry? Journal);
