/*
 * Immutable record of a user's contacts, incoming and outgoing invitations, shared folders and
 * allowed actions. FolderOverviews and ContactFolderAccesses default to null and SharePresence
 * defaults to true when omitted.
 */
namespace VellaTor.Server.Contacts;

internal sealed record MeContactsSnapshotDto(
    long SnapshotRevision,
    string GeneratedAtUtc,
    string Capability,
    IReadOnlyList<ContactSummaryDto> Contacts,
    IReadOnlyList<ContactInvitationSummaryDto> IncomingInvitations,
    IReadOnlyList<ContactInvitationSummaryDto> OutgoingInvitations,
    IReadOnlyList<ContactSharedFolderDto> SharedFolders,
    ContactAllowedActionsDto AllowedActions,
    IReadOnlyList<FolderOverviewDto>? FolderOverviews = null,
    IReadOnlyList<ContactFolderAccessDto>? ContactFolderAccesses = null,
    bool SharePresence = true);
