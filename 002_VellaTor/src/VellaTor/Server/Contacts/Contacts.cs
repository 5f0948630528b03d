/*
 * Immutable records carry folder-sharing data: a folder summary from the caller's side, one
 * contact's access to one folder, and four flags for contact actions.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Server.Contacts;

/// <summary>
/// The last two parameters default to no upgrade request and a null refusal time, so callers may
/// omit them.
/// </summary>
internal sealed record FolderOverviewDto(
    string FolderId,
    string DisplayName,
    string OwnerUserId,
    string OwnerDisplayName,
    string MyRole,                 // owner | editor | viewer
    string MembershipStatus,       // active | pending_invitation | remove_pending
    bool IsOwner,
    int EnabledOwnDeviceCount,
    int ActivePeopleCount,
    int PendingPeopleCount,
    bool RoleUpgradeRequested = false,
    string? SeatRefusedAtUtc = null);

/// <summary>
/// Every parameter from DisplayName onward is optional and defaults to null or false.
/// </summary>
internal sealed record ContactFolderAccessDto(
    string ContactUserId,
    string FolderId,
    string FolderDisplayName,
    string Role,                   // editor | viewer
    string MembershipStatus,       // active | pending_invitation | remove_pending
    bool IsFolderOwner,

    string? DisplayName = null,
    string? SourceInvitationId = null,
    string? ContactStatus = null,
    bool RoleUpgradeRequested = false,
    string? SeatRefusedAtUtc = null);

internal sealed record ContactAllowedActionsDto(
    bool CanCreateInvitation,
    bool CanRemoveContact,
    bool CanRenameContact,
    bool CanShareFolder);
