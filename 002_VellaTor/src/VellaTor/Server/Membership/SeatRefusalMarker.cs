using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Membership;

/// <summary>
/// Records on a pending <c>folder_members</c> row that its acceptance was refused for lack of a
/// collaborator seat (<c>seat_refused_at_utc</c>, migration 156), tied to the invitation expiry the
/// refusal saw (<c>seat_refused_for_expires_at_utc</c>), and clears the record once the member is
/// activated. Databases from before migration 156 have no such columns; then nothing is written.
/// </summary>
internal static class SeatRefusalMarker
{
    /// <summary>
    /// Marks the pending row as refused for its current invitation expiry. Runs with no
    /// transaction (the caller rolled its own back) and never fails the refusal it records.
    /// </summary>
    public static async Task<bool> TryMarkAsync(
        DbConnection connection,
        string folderId,
        string userId,
        string invitationExpiresAtUtc,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!await ColumnsExistAsync(connection, null, cancellationToken))
                return false;

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                UPDATE folder_members
                SET seat_refused_at_utc = @seat_refused_at_utc,
                    seat_refused_for_expires_at_utc = @invitation_expires_at_utc
                WHERE folder_id = @folder_id
                  AND user_id = @user_id
                  AND removed_at_utc IS NULL
                  AND status = 'pending'
                  AND invitation_expires_at_utc = @invitation_expires_at_utc;
                """;
            cmd.AddParam("@seat_refused_at_utc", nowUtc.UtcDateTime.ToString("O"));
            cmd.AddParam("@invitation_expires_at_utc", invitationExpiresAtUtc);
            cmd.AddParam("@folder_id", folderId);
            cmd.AddParam("@user_id", userId);
            return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
        }
        catch (DbException)
        {
            // The marker only informs the owner; the refusal itself already stands.
            return false;
        }
    }

    /// <summary>Clears any refusal record of the member inside the caller's transaction.</summary>
    public static async Task ClearAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string userId,
        CancellationToken cancellationToken = default)
    {
        if (!await ColumnsExistAsync(connection, tx, cancellationToken))
            return;

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE folder_members
            SET seat_refused_at_utc = NULL,
                seat_refused_for_expires_at_utc = NULL
            WHERE folder_id = @folder_id
              AND user_id = @user_id
              AND (seat_refused_at_utc IS NOT NULL OR seat_refused_for_expires_at_utc IS NOT NULL);
            """;
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@user_id", userId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<bool> ColumnsExistAsync(
        DbConnection connection,
        DbTransaction? tx,
        CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = ServerDb.Backend == DbBackend.Postgres
            ? """
              SELECT COUNT(*) FROM information_schema.columns
              WHERE table_name = 'folder_members'
                AND column_name IN ('seat_refused_at_utc', 'seat_refused_for_expires_at_utc');
              """
            : """
              SELECT COUNT(*) FROM pragma_table_info('folder_members')
              WHERE name IN ('seat_refused_at_utc', 'seat_refused_for_expires_at_utc');
              """;
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value) == 2;
    }
}
