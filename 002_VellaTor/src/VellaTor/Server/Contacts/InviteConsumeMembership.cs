using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Contacts;

/// <summary>
/// Server-side resolution of the membership role when a folder invite is consumed.
/// </summary>
internal static class InviteConsumeMembership
{
    /// <summary>
    /// Pure rule: an invitee who is already an active member keeps the existing
    /// role; RoleKept reports when that role is not owner and differs from the
    /// invite's role. Otherwise the invite's role applies.
    /// </summary>
    internal static Decision Decide(string? existingActiveRole, string linkRole)
    {
        // An existing active role always wins, so redeeming a link never changes a member's role.
        // RoleKept flags a mismatch only for non-owners: role A with link B gives (A, true); owner
        // with link B gives (owner, false).
        if (existingActiveRole is not null)
        {
            return new Decision(
                existingActiveRole,
                RoleKept: !string.Equals(existingActiveRole, FolderMemberRole.Owner, StringComparison.Ordinal)
                    && !string.Equals(existingActiveRole, linkRole, StringComparison.Ordinal),
                NeedsCapacityCheck: false);
        }

        return new Decision(linkRole, RoleKept: false);
    }

    /// <summary>
    /// The invitee's current active role in the folder, or null.
    /// </summary>
    internal static async Task<string?> ActiveRoleAsync(
        string dbPath,
        string folderId,
        string userId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT role FROM folder_members
            WHERE folder_id = @folder AND user_id = @user
              AND removed_at_utc IS NULL AND status = 'active'
            LIMIT 1;
            """;
        cmd.AddParam("@folder", folderId);
        cmd.AddParam("@user", userId);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        // Runs on its own connection outside any transaction; a NULL or non-text role reads as
        // null.
        return value as string;
    }

    internal sealed record Decision(string Role, bool RoleKept, bool NeedsCapacityCheck = true);
}
