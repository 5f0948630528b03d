namespace VellaTor.Server.Contacts;

/// <summary>
/// Timestamps travel as strings rather than DateTime, so their format is whatever the producer
/// writes. Being records, these compare by value across every field.
/// </summary>
internal sealed record ContactInvitationSummaryDto(
    string Id,
    string Direction,
    string Status,
    string CounterpartUserId,
    string CounterpartDisplayName,
    string CreatedAtUtc,
    string ExpiresAtUtc);

internal sealed record ContactSharedFolderDto(
    string FolderId,
    string DisplayName,
    string Role,
    string MembershipStatus,
    bool IsOwner,
    string JoinedAtUtc);

internal sealed record FolderOverviewDto(
    string FolderId,
    string DisplayName,
    string OwnerUserId,
    string OwnerDisplayName,
    string MyRole,
    string MembershipStatus,
    bool IsOwner,
    int EnabledOwnDeviceCount,
    int ActivePeopleCount,
    int PendingPeopleCount);

/// <summary>
/// The last three parameters default to null, so callers may leave them out. They must stay at the
/// end, because optional positional parameters cannot come before required ones.
/// </summary>
internal sealed record ContactFolderAccessDto(
    string ContactUserId,
    string FolderId,
    string FolderDisplayName,
    string Role,
    string MembershipStatus,
    bool IsFolderOwner,
    string? DisplayName = null,
    string? SourceInvitationId = null,
    string? ContactStatus = null);
