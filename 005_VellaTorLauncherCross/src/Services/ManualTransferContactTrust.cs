/*
 * Decides which contact public key set may be used for end-to-end manual transfers, based on trust
 * records in ContactSecurityStore. Pinned returns the stored key set of a ready, pinned record.
 * FirstUse accepts a candidate when no record exists, optionally pinning it; otherwise it returns
 * only a key set whose hash matches the pinned one. Unavailable protected storage throws
 * ManualTransferE2eException instead of returning null.
 */
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

internal static class ManualTransferContactTrust
{
    /// <summary>
    /// A ready, pinned record gives its current key set, and an Unavailable load throws. Any other
    /// status, or a record that is not pinned, gives null.
    /// </summary>
    public static ContactClipboardPublicKeySet? Pinned(
        ContactTrustLoadResult trust) =>
        trust.Status == ContactSecurityLoadStatus.Ready &&
        trust.Record is { Status: ContactTrustStatus.Pinned }
            ? trust.Record.CurrentKeySet
            : (trust.Status == ContactSecurityLoadStatus.Unavailable
                ? throw new ManualTransferE2eException(
                    "manual_e2e_protected_storage_unavailable")
                : null);

    public static ContactClipboardPublicKeySet? FirstUse(
        ContactSecurityStore store,
        ContactTrustScope scope,
        ContactClipboardPublicKeySet candidate,
        bool pin)
    {
        var existing = store.LoadTrust(scope);
        if (existing.Status == ContactSecurityLoadStatus.Unavailable)
            throw new ManualTransferE2eException(
                "manual_e2e_protected_storage_unavailable");
        // When a record already exists, the candidate is used only if it matches the pinned hash.
        if (existing.Status == ContactSecurityLoadStatus.Ready)
            return SameCurrent(existing, candidate);
        // Without pin, the candidate is returned but not stored.
        if (!pin) return candidate;

        // Created or Unchanged returns the candidate. Any result other than these or Unavailable
        // reloads the trust record and compares again.
        var result = store.PinFirstUse(scope, candidate, 0);
        if (result.Status is ContactSecurityMutationStatus.Created
            or ContactSecurityMutationStatus.Unchanged)
            return candidate;
        if (result.Status == ContactSecurityMutationStatus.Unavailable)
            throw new ManualTransferE2eException(
                "manual_e2e_protected_storage_unavailable");
        return SameCurrent(store.LoadTrust(scope), candidate);
    }

    /// <summary>
    /// The stored key set is returned, not the candidate. FixedTimeEquals gives false when the two
    /// hashes differ in length.
    /// </summary>
    private static ContactClipboardPublicKeySet? SameCurrent(
        ContactTrustLoadResult trust,
        ContactClipboardPublicKeySet candidate) =>
        trust.Status == ContactSecurityLoadStatus.Ready &&
        trust.Record is { Status: ContactTrustStatus.Pinned } &&
        CryptographicOperations.FixedTimeEquals(
            trust.Record.CurrentHash,
            candidate.Hash())
            ? trust.Record.CurrentKeySet
            : null;
}
