using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace VellaTor.Server.Data;

/// <summary>
/// Defaults describe a member from the same account who is active. An empty ParticipantId and null
/// Email or LastSeenAtUtc mean the value is absent.
/// </summary>
internal sealed record FolderMemberRecord(string Id, string FolderId, string UserId, string Role, string InvitedByUserId, string JoinedAtUtc, string UserDisplayName, string Source = "same_account", string Status = "active", string ParticipantId = "", string? Email = null, string? LastSeenAtUtc = null);

internal sealed record FolderDeletionPersonImpact(string UserId, string DisplayName, string Role, int DeviceCount);

internal sealed record FolderDeletionImpact(
    string FolderId,
    string DisplayName,
    string Revision,
    int OwnerDeviceCount,
    int ActiveExternalAccountCount,
    int ExternalDeviceCount,
    int PendingInvitationCount,
    int LiveShareLinkCount,
    int ActiveTransferCount,
    IReadOnlyList<FolderDeletionPersonImpact> ExternalPeople,
    string CancelRevision = "")
{
    /// <summary>
    /// Typed confirmation is needed only when another account still actively uses the folder. Zero
    /// external accounts skips it, even if the owner's devices or pending invitations would be
    /// affected.
    /// </summary>
    public bool RequiresTypedConfirmation => ActiveExternalAccountCount > 0;
    /// <summary>
    /// Any running transfer blocks deletion, whatever the other counts are.
    /// </summary>
    public bool CanDelete => ActiveTransferCount == 0;
    public bool EmptyStrayGuardSupported => true;
    public bool CancelTransfersSupported => true;

    /// <summary>
    /// The measured size of each relay payload the folder names (set by the delete's own
    /// measurement; not part of the preview the client reads).
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyDictionary<string, long> RelayByteSizes { get; init; } = new Dictionary<string, long>();
    /// <summary>Payloads the folder names whose measurement found nothing in storage.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> UnknownReferencedPayloadSizes { get; init; } = Array.Empty<string>();
    /// <summary>The bytes this relay holds for the folder: the sum of <see cref="RelayByteSizes"/>.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long OurRelayBytes => RelayByteSizes.Values.Sum();
}

/// <summary>
/// A user's address-book entry. This pairs unrelated users without making them joint folder principals.
/// </summary>
internal sealed record ContactRecord(string Id, string OwnerUserId, string ContactUserId, string DisplayName, string Email, string AddedAtUtc);
