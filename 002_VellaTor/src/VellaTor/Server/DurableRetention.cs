using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Which durable file-record blobs must stay in storage and how many bytes
/// a user's retained records occupy.
/// </summary>
internal static class DurableRetention
{
    /// <summary>Environment variable holding an optional grace, in seconds,
    /// during which superseded file-record blobs stay protected.</summary>
    internal const string GraceSecondsEnvVar = "VELLATOR_SUPERSEDE_GRACE_SECONDS";

    /// <summary>
    /// Adds to the caller's set without clearing it; names shared between rows or columns collapse.
    /// </summary>
    internal static async Task AddProtectedFileRecordBlobsAsync(
        DbConnection connection, DateTimeOffset? supersededGraceCutoffUtc, HashSet<string> into)
    {
        // With no cutoff, every non-deleted record keeps its blobs, superseded versions included.
        // With a cutoff, only the newest non-deleted version per folder and case-insensitive path
        // is kept, plus any record uploaded at or after the cutoff.
        var versionPredicate = supersededGraceCutoffUtc is null
            ? "fr.is_deleted = 0"
            : """
              fr.is_deleted = 0
              AND (
                  fr.version = (
                      SELECT MAX(f2.version) FROM file_records f2
                      WHERE (f2.folder_id = fr.folder_id
                             OR (f2.folder_id IS NULL AND fr.folder_id IS NULL))
                        AND f2.relative_path = fr.relative_path COLLATE NOCASE
                        AND f2.is_deleted = 0
                  )
                  OR fr.uploaded_at_utc >= @grace_cutoff
              )
              """;

        foreach (var column in new[] { "stored_file_name", "delta_stored_file_name" })
        {
            await using var cmd = connection.CreateCommand();
            // Only the two fixed column names are interpolated; the cutoff is passed as a
            // parameter.
            cmd.CommandText = $"""
                SELECT fr.{column}
                FROM file_records fr
                WHERE {versionPredicate}
                  AND fr.{column} IS NOT NULL
                  AND trim(fr.{column}) <> '';
                """;
            if (supersededGraceCutoffUtc is { } cutoff)
                cmd.AddParam("@grace_cutoff", cutoff.UtcDateTime.ToString("O"));
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                into.Add(reader.GetString(0));
        }
    }

    /// <summary>
    /// The retention clock's current time in the form stored timestamps take (round-trip UTC
    /// text), so SQL can compare it with expiry columns as text.
    /// </summary>
    internal static string NowUtc() => DateTimeOffset.UtcNow.UtcDateTime.ToString("O");

    /// <summary>The optional grace cutoff per <see cref="GraceSecondsEnvVar"/>,
    /// or null when unset, empty, non-integer or negative.</summary>
    internal static DateTimeOffset? SupersedeGraceCutoffUtc(DateTimeOffset nowUtc)
    {
        var raw = Environment.GetEnvironmentVariable(GraceSecondsEnvVar);
        // "3600" at 12:00 gives 11:00. "0" gives nowUtc itself.
        return string.IsNullOrWhiteSpace(raw)
               || !long.TryParse(raw, out var seconds)
               || seconds < 0
            ? null
            : nowUtc.AddSeconds(-seconds);
    }

    /// <summary>Sum of the sizes of the latest non-deleted file record per
    /// folder and case-insensitive relative path across the user's folders.</summary>
    internal static long LoadUserDurableBytes(DbConnection connection, string userId)
    {
        using var cmd = UserDurableBytesCommand(connection, userId);
        // COALESCE makes a user with no records 0.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <inheritdoc cref="LoadUserDurableBytes(DbConnection,string)"/>
    internal static async Task<long> LoadUserDurableBytesAsync(
        DbConnection connection, string userId, CancellationToken cancellationToken)
    {
        await using var cmd = UserDurableBytesCommand(connection, userId);
        var scalar = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(scalar);
    }

    private static DbCommand UserDurableBytesCommand(DbConnection connection, string userId)
    {
        var cmd = connection.CreateCommand();
        // MAX is taken over non-deleted rows only. When a path's newest version is deleted, its
        // highest non-deleted earlier version is still counted. The inner join leaves out records
        // with no folder.
        cmd.CommandText = """
            SELECT COALESCE(SUM(fr.size), 0)
            FROM file_records fr
            INNER JOIN folders f ON f.id = fr.folder_id
            WHERE f.user_id = @user_id
              AND fr.is_deleted = 0
              AND fr.version = (
                  SELECT MAX(f2.version) FROM file_records f2
                  WHERE (f2.folder_id = fr.folder_id
                         OR (f2.folder_id IS NULL AND fr.folder_id IS NULL))
                    AND f2.relative_path = fr.relative_path COLLATE NOCASE
                    AND f2.is_deleted = 0
              );
            """;
        cmd.AddParam("@user_id", userId);
        return cmd;
    }
}
