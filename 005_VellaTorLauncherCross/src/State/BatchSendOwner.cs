using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.State;

// Immutable account/device/relay owner of a durable batch journal.
internal sealed record BatchSendOwner(
    string CanonicalRelay,
    string OwnerUserId,
    string SenderParticipantId,
    string SenderDeviceId)
{
    /// <summary>
    /// Returns 64 lowercase hex chars, and the newline separators plus the version tag keep
    /// different field splits and schemes from producing the same hash input.
    /// </summary>
    public string Namespace(string route) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", "vellator-desktop-batch-journal-v1",
                CanonicalRelay, OwnerUserId, SenderParticipantId, SenderDeviceId, route)))).ToLowerInvariant();

    // The local custody the journal was written under (vault, data root, login, account and the
    // session generation). Set by callers that know them; an owner built from the four relay
    // identities alone leaves them empty and 0.
    public string VaultGeneration { get; init; } = string.Empty;
    public string DataRoot { get; init; } = string.Empty;
    public string VaultId { get; init; } = string.Empty;
    public string Login { get; init; } = string.Empty;
    public string AccountId { get; init; } = string.Empty;
    public long SessionGeneration { get; init; }
}
