/*
 * Immutable membership of one user in one folder with a role; DisabledAtUtc is the only nullable
 * field.
 */
namespace VellaTor.Core.Accounts;

public sealed record FolderMembership(
    string FolderId,
    string TenantId,
    string UserId,
    FolderMemberRole Role,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? DisabledAtUtc);
