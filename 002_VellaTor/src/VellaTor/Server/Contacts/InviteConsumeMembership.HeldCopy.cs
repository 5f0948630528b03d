using VellaTor.Core.Data;

namespace VellaTor.Server.Contacts;

internal static class InviteConsumeMembership
{
    /// <summary>
    /// An existing active membership keeps its role without a capacity check (RoleKept when
    /// that role is neither owner nor the link role); no active membership joins at the link
    /// role and needs a capacity check.
    /// </summary>
    internal static Decision Decide(string? existingActiveRole, string linkRole)
    {
        // An active member keeps their role, even if the link offers a different one. RoleKept
        // marks a kept role that differs from the link role; owners never get RoleKept, since
        // their role is always kept.
        if (existingActiveRole is { } role)
        {
            return new Decision(
                Role: role,
                RoleKept: !string.Equals(role, "owner", StringComparison.Ordinal)
                    && !string.Equals(role, linkRole, StringComparison.Ordinal),
                NeedsCapacityCheck: false);
        }

        // Only a user who joins at the link role adds a collaborator, so only this path needs the
        // capacity check.
        return new Decision(Role: linkRole, RoleKept: false, NeedsCapacityCheck: true);
    }

    /// <summary>The caller's active folder role, or null when there is no active membership.</summary>
    internal static async Task<string?> ActiveRoleAsync(
        string dbPath,
        string folderId,
        string userId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        // This query runs without a transaction, so the role may change before the caller acts on
        // it.
        var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT role FROM folder_members
            WHERE folder_id = @folder AND user_id = @user
              AND removed_at_utc IS NULL AND status = 'active'
            LIMIT 1;
            """;
        command.AddParam("@folder", folderId);
        command.AddParam("@user", userId);
        // The "as string" cast turns DBNull, a missing row, or a non-string value into null.
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    internal sealed record Decision(string Role, bool RoleKept, bool NeedsCapacityCheck);
}
