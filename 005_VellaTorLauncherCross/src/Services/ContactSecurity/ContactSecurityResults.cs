using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// Revision is carried with the key set so a later change can be checked against the state that was
/// read.
/// </summary>
internal sealed record ContactKeySetLoadResult(
    ContactSecurityLoadStatus Status,
    ContactClipboardKeySet? KeySet,
    long Revision)
{
    /// <summary>
    /// The caller owns the loaded key set and must release it here; a null KeySet makes this do
    /// nothing.
    /// </summary>
    public void DisposeKeySet() => KeySet?.Dispose();
}

internal sealed record ContactTrustLoadResult(
    ContactSecurityLoadStatus Status,
    ContactTrustRecord? Record);

internal sealed record ContactJournalLoadResult(
    ContactSecurityLoadStatus Status,
    ContactClipboardApplyJournalEntry? Entry);

internal sealed record ContactSecurityMutationResult(
    ContactSecurityMutationStatus Status,
    long Revision);

/// <summary>
/// The own key-set row (revision, base64 hash; 0 and empty when there is none) and the pending
/// key-recovery record (null when none) as seen before a granted key set is imported.
/// </summary>
internal sealed record ContactKeySetImportCheckpoint(
    long Revision,
    string KeySetHash,
    ContactKeyRecoveryRecord? Recovery);
