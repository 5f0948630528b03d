/*
 * Reads restage candidates for one folder from file_records: each path's newest revision, ranked
 * case-insensitively, kept only when that revision is not deleted and has a non-blank stored file
 * name. Both public loaders build a full SQL command, bind the folder id and hand it to
 * ReadCandidatesAsync, which maps nine columns by position into RestageCandidate records. The
 * expired loader narrows the same query to revisions with an expired staged blob, an optional
 * restage-request cutoff and a clamped row limit.
 */
using System.Data.Common;
using System.Globalization;
using System.Threading;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// One live path whose latest revision is a candidate for restage, with the device the
/// staged blob originated from and whether that device still has access to the folder.
/// </summary>
public sealed record RestageCandidate(
    string Id,
    string RelativePath,
    string StoredFileName,
    string ContentHash,
    long Size,
    int Version,
    string? OriginDeviceId,
    string? OriginDeviceName,
    bool OriginHasFolderAccess);

/// <summary>
/// Read-only candidate source for reconcile-time restage enqueue.
///
/// Candidates are the latest non-deleted revision per path (compared case-insensitively)
/// that has a stored file name. The expired variant only returns revisions whose staged
/// blob has expired, bounded by a clamped limit.
/// </summary>
public static class RestageCandidates
{
    /// <summary>
    /// Ranks every revision of a folder per path, with paths differing only in case sharing one
    /// partition; rn = 1 is the highest version, and equal versions are ordered by id.
    /// </summary>
    private const string LatestPerPathRanked = """
        SELECT fr.id, fr.relative_path, fr.stored_file_name, fr.content_hash, fr.size, fr.version, fr.is_deleted, fr.folder_id,
               ROW_NUMBER() OVER (
                   PARTITION BY fr.relative_path COLLATE NOCASE
                   ORDER BY fr.version DESC, fr.id
               ) AS rn
        FROM file_records fr
        WHERE fr.folder_id = @folder_id
        """;

    /// <summary>
    /// Returns the newest live revision of every path, whether or not a staged blob row exists for
    /// it.
    /// </summary>
    public static async Task<List<RestageCandidate>> LoadLatestPullableForFolderAsync(
        DbConnection conn,
        string folderId,
        CancellationToken cancellationToken = default)
    {
        var cmd = conn.CreateCommand();
        // The deleted and stored-name filters run after ranking, so a path whose newest revision
        // is deleted or has a blank stored name yields no row rather than an older live revision.
        // Because staged_blobs and devices are left-joined, a revision without a blob or device
        // row still appears with null origin columns and an access flag of 0, since the CASE
        // comparisons against a null user id are never true. Access is 1 when the origin device's
        // user owns the folder or is an active, not-removed member.
        cmd.CommandText = """
                          SELECT latest.id, latest.relative_path, latest.stored_file_name, latest.content_hash, latest.size, latest.version,
                                 sb.origin_device_id, d.name,
                                 CASE WHEN d.user_id = f.user_id OR EXISTS (
                                     SELECT 1 FROM folder_members fm
                                     WHERE fm.folder_id = latest.folder_id
                                       AND fm.user_id = d.user_id
                                       AND fm.status = 'active'
                                       AND fm.removed_at_utc IS NULL
                                 ) THEN 1 ELSE 0 END
                          FROM (
                          SELECT fr.id, fr.relative_path, fr.stored_file_name, fr.content_hash, fr.size, fr.version, fr.is_deleted, fr.folder_id,
                                 ROW_NUMBER() OVER (
                                     PARTITION BY fr.relative_path COLLATE NOCASE
                                     ORDER BY fr.version DESC, fr.id
                                 ) AS rn
                          FROM file_records fr
                          WHERE fr.folder_id = @folder_id
                          ) latest
                          LEFT JOIN staged_blobs sb ON sb.id = latest.id
                          LEFT JOIN devices d ON d.id = sb.origin_device_id
                          LEFT JOIN folders f ON f.id = latest.folder_id
                          WHERE latest.rn = 1
                            AND latest.is_deleted = 0
                            AND latest.stored_file_name IS NOT NULL
                            AND trim(latest.stored_file_name) <> '';
                          """;
        cmd.AddParam("@folder_id", folderId);

        return await ReadCandidatesAsync(cmd, cancellationToken);
    }

    /// <summary>
    /// Same candidates as the loader above, but only revisions whose staged blob row exists and has
    /// status 'expired', optionally restricted to blobs whose restage was requested at or after
    /// requestedSinceUtc.
    /// </summary>
    public static async Task<List<RestageCandidate>> LoadExpiredLatestPullableForFolderAsync(
        DbConnection conn,
        string folderId,
        int limit,
        CancellationToken cancellationToken = default,
        DateTimeOffset? requestedSinceUtc = null)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
                          SELECT latest.id, latest.relative_path, latest.stored_file_name, latest.content_hash, latest.size, latest.version,
                                 sb.origin_device_id, d.name,
                                 CASE WHEN d.user_id = f.user_id OR EXISTS (
                                     SELECT 1 FROM folder_members fm
                                     WHERE fm.folder_id = latest.folder_id
                                       AND fm.user_id = d.user_id
                                       AND fm.status = 'active'
                                       AND fm.removed_at_utc IS NULL
                                 ) THEN 1 ELSE 0 END
                          FROM (
                          SELECT fr.id, fr.relative_path, fr.stored_file_name, fr.content_hash, fr.size, fr.version, fr.is_deleted, fr.folder_id,
                                 ROW_NUMBER() OVER (
                                     PARTITION BY fr.relative_path COLLATE NOCASE
                                     ORDER BY fr.version DESC, fr.id
                                 ) AS rn
                          FROM file_records fr
                          WHERE fr.folder_id = @folder_id
                          ) latest
                          INNER JOIN staged_blobs sb ON sb.id = latest.id
                          LEFT JOIN devices d ON d.id = sb.origin_device_id
                          LEFT JOIN folders f ON f.id = latest.folder_id
                          WHERE latest.rn = 1
                            AND latest.is_deleted = 0
                            AND sb.status = 'expired'
                            AND (sb.restage_requested_at_utc >= @requested_since_utc OR @requested_since_utc IS NULL)
                            AND latest.stored_file_name IS NOT NULL
                            AND trim(latest.stored_file_name) <> ''
                          LIMIT @limit;
                          """;
        cmd.AddParam("@folder_id", folderId);
        // Clamps the limit into 1..2000, so 0 becomes 1 and 5000 becomes 2000, and binds it as a
        // long.
        cmd.AddParam("@limit", (long)Math.Clamp(limit, 1, 2000));
        // Binds the UTC round-trip "O" text, or DBNull when no cutoff is given, which makes the IS
        // NULL branch admit every expired blob; the explicit string type keeps the parameter typed
        // even when its value is null.
        cmd.AddParam("@requested_since_utc",
            requestedSinceUtc?.UtcDateTime.ToString("O") ?? (object)DBNull.Value,
            System.Data.DbType.String);

        return await ReadCandidatesAsync(cmd, cancellationToken);
    }

    /// <summary>
    /// Maps rows by ordinal, so both SELECT lists must keep the same nine columns in the same
    /// order: id, path, stored name, hash, size, version, origin device id, device name, access
    /// flag.
    /// </summary>
    private static async Task<List<RestageCandidate>> ReadCandidatesAsync(
        DbCommand cmd,
        CancellationToken cancellationToken)
    {
        var result = new List<RestageCandidate>();
        // The reader is disposed when the method returns, including on cancellation or a read
        // failure.
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Ordinals 6 and 7 are null when no staged blob or device row matched; the access flag
            // is read with Convert so any integer type the provider returns works, and a null flag
            // counts as false.
            result.Add(new RestageCandidate(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetI64(4),
                reader.GetI32(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                !reader.IsDBNull(8) &&
                Convert.ToInt32(reader.GetValue(8), CultureInfo.InvariantCulture) != 0));
        }
        return result;
    }
}
