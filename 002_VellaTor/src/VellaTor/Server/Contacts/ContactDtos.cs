/*
 * Holds one contact's summary: ids, names, status, timestamps, revision, presence, and optional
 * email, participant id and file flag.
 */
namespace VellaTor.Server.Contacts;

internal sealed record ContactSummaryDto(
    string ContactUserId,
    string DisplayName,
    string? Nickname,
    string Status,
    string CreatedAtUtc,
    string AcceptedAtUtc,
    long Revision,
    ContactPresenceDto Presence,
    string? Email = null,
    string? ParticipantId = null,
    bool? CanSendFiles = null);
