/*
 * Pure checks for tenant scoping, folder write permission and invite lifecycle status, with no
 * shared state between them.
 */
namespace VellaTor.Core.Accounts;

public static class AccountDomainGuard
{
    public static bool MatchesTenant(string tenantId, params string[] scopedTenantIds)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            return false;
        }

        // Each scoped id must equal tenantId ordinally; with no scoped ids given, any non-blank
        // tenantId matches.
        foreach (var tenant in scopedTenantIds)
        {
            if (!string.Equals(tenantId, tenant, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public static bool CanWrite(FolderMemberRole role)
        => role is FolderMemberRole.Owner or FolderMemberRole.Editor;

    public static InviteStatus GetInviteStatus(
        DateTimeOffset nowUtc,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset? consumedAtUtc,
        DateTimeOffset? revokedAtUtc)
    {
        // Revoked outranks Consumed, which outranks expiry; an expiresAtUtc equal to nowUtc
        // already counts as Expired.
        if (revokedAtUtc.HasValue)
        {
            return InviteStatus.Revoked;
        }

        if (consumedAtUtc.HasValue)
        {
            return InviteStatus.Consumed;
        }

        return expiresAtUtc <= nowUtc
            ? InviteStatus.Expired
            : InviteStatus.Active;
    }
}
