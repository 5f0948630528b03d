/*
 * Immutable folder invite with its creator, status and expiry; record equality compares every
 * field, and only ConsumedAtUtc may be null.
 */
namespace VellaTor.Core.Accounts;

public sealed record FolderInvite(
    string InviteId,
    string TenantId,
    string FolderId,
    string CreatedByUserId,
    string CreatedByDeviceId,
    string InviteSecretHash,
    InviteStatus Status,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ConsumedAtUtc);
