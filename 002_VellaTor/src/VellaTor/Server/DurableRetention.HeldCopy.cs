using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// One rule for "which immutable blobs are referenced by durable data", shared by
/// the garbage collector, maintenance and operator rehydration. The callers
/// must agree or one deletes a blob another still serves — silent data loss.
///
/// Every kept file_record pins its blobs — unless (finite mode only) it is not the
/// newest version of its path and was uploaded before the grace cutoff, in which
/// case it is eligible for purge.
/// </summary>
internal static class DurableRetention
{
    /// <summary>
    /// Env override, in seconds, for the finite history's supersede grace. Unset,
    /// unparsable or negative leaves every kept version fully protected.
    /// </summary>
    internal const string GraceSecondsEnvVar = "VELLATOR_SUPERSEDE_GRACE_SECONDS";

    /// <summary>
    /// The effective SUPERSEDE GRACE CUTOFF in finite history mode: a kept version
    /// that is not the newest of its path stops being protected once it was uploaded
    /// before this instant, making its blobs ordinary GC candidates. Null = fully protected.
    /// </summary>
    internal static DateTimeOffset? SupersedeGraceCutoffUtc(DateTimeOffset nowUtc)
    {
        var raw = Environment.GetEnvironmentVariable(GraceSecondsEnvVar);
        // With no value, a non-numeric value or a negative one there is no cutoff, and every kept
        // version stays protected.
        if (string.IsNullOrWhiteSpace(raw) || !long.TryParse(raw, out var seconds) || seconds < 0)
            return null;
        // For example, 86400 seconds puts the cutoff one day before nowUtc.
        return nowUtc.AddSeconds(-seconds);
    }

    /// <summary>
    /// Fold the protected blob names of every kept file_records row into
    /// <paramref name="into"/> — both content and delta bodies.
    /// </summary>
    internal static async Task AddProtectedFileRecordBlobsAsync(
        DbConnection connection,
        DateTimeOffset? supersededGraceCutoffUtc,
        HashSet<string> into)
    {
        // Without a cutoff every non-deleted row protects. With one, a row protects
        // while it is the newest version of its path or was uploaded after the cutoff.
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
        // Content and delta bodies are both read, so a blob referenced by either column stays
        // protected.
        foreach (var column in new[] { "stored_file_name", "delta_stored_file_name" })
        {
            // The column name is inserted into the SQL text, but it only ever comes from this
            // fixed array; the cutoff is passed as a parameter.
            var command = connection.CreateCommand();
            command.CommandText =
                $"""
                 SELECT fr.{column}
                 FROM file_records fr
                 WHERE {versionPredicate}
                   AND fr.{column} IS NOT NULL
                   AND trim(fr.{column}) <> '';
                 """;
            // The parameter is bound only when the predicate uses @grace_cutoff. The round-trip
            // format makes it compare as text against uploaded_at_utc, which assumes that column
            // holds the same format.
            if (supersededGraceCutoffUtc is not null)
                command.AddParam("@grace_cutoff",
                    supersededGraceCutoffUtc.Value.UtcDateTime.ToString("O"));
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                into.Add(reader.GetString(0));
        }
    }

    /// <summary>Bytes a user's account charge carries: the size of the newest
    /// non-deleted version of each path in the user's folders.</summary>
    internal static long LoadUserDurableBytes(DbConnection connection, string userId)
    {
        var load = connection.CreateCommand();
        // Paths match without regard to case, and a NULL folder matches NULL, the same as the
        // retention predicate, so quota and retention agree on which version is newest. Rows with
        // no folder drop out through the inner join.
        load.CommandText =
            """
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
        load.AddParam("@user_id", userId);
        // COALESCE turns an empty result into 0, so a user with no files gets 0 rather than
        // DBNull.
        return Convert.ToInt64(load.ExecuteScalar());
    }
}
