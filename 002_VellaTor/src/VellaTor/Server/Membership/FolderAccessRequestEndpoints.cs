using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Membership;

/// <summary>
/// Folder access requests: a member's ask for more access is kept on the member's own
/// <c>folder_members</c> row (<c>role_upgrade_requested_at_utc</c> and
/// <c>role_upgrade_dismissed_at_utc</c>, migration 148).
/// </summary>
internal static class FolderAccessRequestEndpoints
{
    /// <summary>
    /// Clears the request columns of one member inside the caller's transaction, after the
    /// member was removed or given another role: the request is settled either way. Databases
    /// from before migration 148 have no such columns; then nothing is done.
    /// </summary>
    public static async Task ClearRequestColumnsIfPresentAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string userId,
        CancellationToken cancellationToken = default)
    {
        await using (var check = connection.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText = ServerDb.Backend == DbBackend.Postgres
                ? """
                  SELECT COUNT(*) FROM information_schema.columns
                  WHERE table_name = 'folder_members'
                    AND column_name IN ('role_upgrade_requested_at_utc', 'role_upgrade_dismissed_at_utc');
                  """
                : """
                  SELECT COUNT(*) FROM pragma_table_info('folder_members')
                  WHERE name IN ('role_upgrade_requested_at_utc', 'role_upgrade_dismissed_at_utc');
                  """;
            if (Convert.ToInt64(await check.ExecuteScalarAsync(cancellationToken)) != 2)
                return;
        }

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE folder_members
            SET role_upgrade_requested_at_utc = NULL,
                role_upgrade_dismissed_at_utc = NULL
            WHERE folder_id = @folder_id
              AND user_id = @user_id;
            """;
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@user_id", userId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
