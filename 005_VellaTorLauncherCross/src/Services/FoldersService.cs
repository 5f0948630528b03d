using System.Collections.Generic;
using VellaTor.Launcher.Cross;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>A folder this install is subscribed to (authority only — no
/// folder key, no file contents / names / sizes / paths).</summary>
public sealed record FolderSubscriptions(
    string DefaultScope,
    bool IsOwner,
    string SourceDeviceId,
    bool SourceDeviceRecorded,
    IReadOnlyList<FolderSubDevice> Devices);

/// <summary>A person whose account a lingering share references.</summary>
public sealed record FolderDeletionPerson(
    string UserId,
    string DisplayName,
    string Role,
    int DeviceCount);

/// <summary>Preview counts for destructive folder deletion or stray-folder
/// cleanup.</summary>
public sealed record FolderDeletionImpact(
    string FolderId,
    string DisplayName,
    string Revision,
    int OwnerDeviceCount,
    int ActiveExternalAccountCount,
    int ExternalDeviceCount,
    int PendingInvitationCount,
    int LiveShareLinkCount,
    int ActiveTransferCount,
    IReadOnlyList<FolderDeletionPerson> ExternalPeople,
    bool RequiresTypedConfirmation,
    bool CanDelete,
    bool EmptyStrayGuardSupported = false,
    bool CancelTransfersSupported = false,
    string? CancelRevision = null)
{
    /// <summary>
    /// Needs both support and a non-blank CancelRevision; otherwise DeleteRevision falls back to
    /// Revision.
    /// </summary>
    public bool SendsCancelTransfers =>
        CancelTransfersSupported && !string.IsNullOrWhiteSpace(CancelRevision);

    /// The token supplied to delete: the cancellation revision when transfer
    /// cancellation is sent, otherwise Revision.
    public string DeleteRevision => SendsCancelTransfers
        ? CancelRevision!
        : Revision;

    /// <summary>
    /// Only set when plain deletion is blocked: if CanDelete is already true this stays false even
    /// with active transfers. It is also false when ActiveTransferCount is zero.
    /// </summary>
    public bool WillCancelTransfers =>
        !CanDelete && SendsCancelTransfers && ActiveTransferCount > 0;

    /// <summary>
    /// Blocked deletion becomes confirmable only when transfer cancellation will be sent.
    /// </summary>
    public bool CanConfirmDelete => CanDelete || WillCancelTransfers;

    /// <summary>
    /// Every external count must be zero, with no typed confirmation and guard support. Revision
    /// must be non-blank because it is the token sent here.
    /// </summary>
    public bool CanRemoveEmptyStray =>
        EmptyStrayGuardSupported
        && CanDelete
        && !RequiresTypedConfirmation
        && ActiveExternalAccountCount == 0
        && ExternalDeviceCount == 0
        && PendingInvitationCount == 0
        && LiveShareLinkCount == 0
        && ActiveTransferCount == 0
        && !string.IsNullOrWhiteSpace(Revision);
}
