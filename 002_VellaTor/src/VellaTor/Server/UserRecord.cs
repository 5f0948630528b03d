/*
 * Immutable record of a user's profile, plan and relay quota in bytes; ParticipantId is optional.
 */
namespace VellaTor.Server;

internal sealed record UserRecord(
    string UserId,
    string Email,
    string DisplayName,
    string Plan,
    long RelayQuotaBytes,
    DateTimeOffset CreatedAtUtc,
    bool MonetizationEligible,
    string? ParticipantId = null);
