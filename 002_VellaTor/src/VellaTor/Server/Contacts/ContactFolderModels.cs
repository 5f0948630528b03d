/*
 * Declares two sealed positional records with value equality, holding invitation summaries and
 * shared-folder membership details as string fields.
 */
namespace VellaTor.Server.Contacts;

internal sealed record ContactInvitationSummaryDto(
    string Id,
    string Direction,
    string Status,
    string CounterpartUserId,
    string CounterpartDisplayName,
    string CreatedAtUtc,
    string ExpiresAtUtc);

/// <summary>
/// IsOwner is stored separately from Role, and nothing here keeps the two values consistent.
/// </summary>
internal sealed record ContactSharedFolderDto(
    string FolderId,
    string DisplayName,
    string Role,
    string MembershipStatus,
    bool IsOwner,
    string JoinedAtUtc);
