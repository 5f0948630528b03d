/*
 * Builds the folder views that downloads and sync snapshots use, and reclaims object-store blobs
 * that nothing in the SQLite database still references. The snapshot helpers reduce file records
 * to the newest live version per path, case-insensitively, attach rename hints read from
 * change_events, and test whether a path sits under a deleted directory. Both cleanup routines
 * rely on LoadProtectedStoredBlobNamesAsync as the set of names that must survive, and they delete
 * only while holding a lifecycle lease from PackageObjectStore. The last two methods are health
 * probes for a local directory and for blob storage.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Grafana.Loki;
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Hash;
using FastRsync.Signature;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Core.Sync;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.Transfers;
using Sentry;
using Sentry.Infrastructure;
using Microsoft.AspNetCore.WebSockets;

internal partial class Program
{
    internal static List<FileRecord> ExpandRecordsForDownload(IReadOnlyCollection<FileRecord> records, string folderId, bool includeDeletePrefixTombstones)
    {
        // Deleted rows are dropped before grouping, so each group holds only live versions of one
        // path. Grouping ignores case, so "a.txt" v2 and "A.TXT" v5 collapse to the single v5
        // record.
        var expanded = records
            .Where(x => IsRecordInFolder(x, folderId) && !x.IsDeleted)
            .GroupBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(x => x.Version).First())
            .ToList();

        // Re-sorts by path, ignoring case, because grouping does not promise any output order.
        return expanded.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static List<SyncSnapshotRecord> BuildSyncSnapshotRecords(
        IReadOnlyCollection<FileRecord> records,
        string folderId)
        => SyncSnapshotProjector.Build(records, folderId);

    /// <summary>
    /// Returns an empty case-insensitive map when the database file is missing, so callers can look
    /// paths up without a null check.
    /// </summary>
    internal static async Task<Dictionary<string, ActiveRenameResolution>> LoadActiveRenameResolutionsAsync(
        string dbPath,
        string folderId)
    {
        var result = new Dictionary<string, ActiveRenameResolution>(StringComparer.OrdinalIgnoreCase);
        if (!DatabaseFileExists(dbPath))
        {
            return result;
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // The subquery picks the highest event_id for each path, ignoring case, so only the latest
        // event per path is read. That event counts only if it is a live upsert or
        // rename_resolution with a non-blank target, so a later plain event cancels an earlier
        // rename.
        command.CommandText =
            """
            SELECT ce.relative_path, ce.renamed_to_relative_path, ce.version
            FROM change_events ce
            WHERE ce.folder_id = @folder_id
              AND ce.event_id IN (
                  SELECT MAX(event_id)
                  FROM change_events
                  WHERE folder_id = @folder_id
                  GROUP BY relative_path COLLATE NOCASE
              )
              AND ce.operation IN ('upsert', 'rename_resolution')
              AND ce.is_deleted = 0
              AND ce.renamed_to_relative_path IS NOT NULL
              AND trim(ce.renamed_to_relative_path) <> '';
            """;
        command.AddParam("@folder_id", folderId);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var sourcePath = reader.GetString(0);
            // The subquery yields one event per case-insensitive path, and the map ignores case
            // too, so each source path ends up with at most one resolution.
            result[sourcePath] = new ActiveRenameResolution(sourcePath, reader.GetString(1), reader.GetInt32(2));
        }

        return result;
    }

    internal static List<SyncSnapshotRecord> ApplyRenameResolutionSnapshotHints(
        IReadOnlyCollection<SyncSnapshotRecord> snapshot,
        IReadOnlyDictionary<string, ActiveRenameResolution> activeResolutions)
        => snapshot
            .Select(record =>
            {
                // When the path has no entry, TryGetValue leaves resolution null, and that null is
                // what ApplyRenameHint receives.
                activeResolutions.TryGetValue(record.RelativePath, out var resolution);
                return SyncSnapshotProjector.ApplyRenameHint(record, resolution);
            })
            .ToList();

    /// <summary>
    /// Only deleted records can qualify. The internal directory marker is excluded even when it is
    /// deleted.
    /// </summary>
    internal static bool IsDeletePrefixTombstone(FileRecord record, IReadOnlyCollection<FileRecord> manifest)
    {
        if (!record.IsDeleted)
        {
            return false;
        }

        if (IsInternalDirectoryMarkerPath(record.RelativePath))
        {
            return false;
        }

        // The first two flags are passed as fixed constants; only the subtree test depends on the
        // manifest.
        return DeletePrefixClassifier.IsPrefixDelete(
            true,
            false,
            ManifestContainsActiveSubtreeDescendant(record, manifest));
    }


    /// <summary>
    /// Limited to records in the same folder with an ordinal comparison.
    /// ServerHelpers.IsPathUnderPrefix decides the path relation.
    /// </summary>
    internal static bool ManifestContainsActiveSubtreeDescendant(FileRecord record, IEnumerable<FileRecord> manifest)
        => manifest.Any(r =>
            r.FolderId.Equals(record.FolderId, StringComparison.Ordinal)
            && ServerHelpers.IsPathUnderPrefix(r.RelativePath, record.RelativePath));

    internal static bool IsEffectivePathDeleted(
        string relativePath,
        IReadOnlyCollection<FileRecord> records,
        string folderId)
    {
        // A deletion applies to the full subtree beneath a deleted directory.
        var latest = records
            .Where(x => x.FolderId.Equals(folderId, StringComparison.Ordinal))
            .GroupBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(x => x.UploadedAtUtc).First())
            .ToList();

        // Each latest entry whose path is a prefix of relativePath is tested as a tombstone
        // against the full records list. IsDeletePrefixTombstone filters that list by folder
        // itself.
        return latest.Any(x => ServerHelpers.IsPathUnderPrefix(relativePath, x.RelativePath) && IsDeletePrefixTombstone(x, records));
    }

    /// <summary>
    /// Matches the folder-root marker or any path ending in "/.vellator.dir", ignoring case. For
    /// example, "docs/.vellator.dir" matches and "docs.vellator.dir" does not.
    /// </summary>
    internal static bool IsInternalDirectoryMarkerPath(string relativePath)
        => relativePath.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase)
           || relativePath.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase);

    internal static async Task<int> CleanupLooseBlobsAsync(string dbPath, IBlobStorage blobStorage)
    {
        // This first snapshot is only a cheap filter. The authoritative check repeats after the
        // lease is held.
        var referencedFiles = await LoadProtectedStoredBlobNamesAsync(dbPath);
        var deleted = 0;
        var descriptors = await blobStorage.ListAsync();
        foreach (var descriptor in descriptors)
        {
            if (descriptor.BlobName.StartsWith("tmp/", StringComparison.Ordinal))
            {
                continue;
            }
            // Because of the 15-minute rule that follows, a browse_ blob is skipped while it is
            // under an hour old. A 30-minute-old browse_ blob is kept, while a 20-minute-old blob
            // with any other name passes both age checks.
            if (descriptor.BlobName.StartsWith("browse_", StringComparison.Ordinal) && (DateTimeOffset.UtcNow - descriptor.LastModifiedUtc) < TimeSpan.FromHours(1))
            {
                continue;
            }
            // Anything under .share-uploads/ is never removed here, whatever its age. Any other
            // blob younger than 15 minutes is skipped, so objects that are still being written
            // have time to gain a database reference.
            if (descriptor.BlobName.StartsWith(".share-uploads/", StringComparison.Ordinal) || (DateTimeOffset.UtcNow - descriptor.LastModifiedUtc) < TimeSpan.FromMinutes(15))
            {
                continue;
            }
            // Entries ending in "/" are upload-session prefixes, added by
            // LoadProtectedStoredBlobNamesAsync. They protect every blob beneath them, not only an
            // exact name.
            if (referencedFiles.Contains(descriptor.BlobName)
                || referencedFiles.Any(name => name.StartsWith(".upload-sessions/", StringComparison.Ordinal)
                                               && name.EndsWith("/", StringComparison.Ordinal)
                                               && descriptor.BlobName.StartsWith(name, StringComparison.Ordinal)))
            {
                continue;
            }
            var blobName = descriptor.BlobName;
            using var _lifecycleLease = await PackageObjectStore.AcquireLifecycleLeaseAsync(blobName);
            // The references are reloaded under the lease because a reference may have appeared
            // after the first snapshot. Only this second check authorises the delete.
            var liveReferences = await LoadProtectedStoredBlobNamesAsync(dbPath);
            if (liveReferences.Contains(descriptor.BlobName)
                || liveReferences.Any(name => name.StartsWith(".upload-sessions/", StringComparison.Ordinal) && name.EndsWith("/", StringComparison.Ordinal) && descriptor.BlobName.StartsWith(name, StringComparison.Ordinal)))
            {
                continue;
            }
            await DeleteStoredFileAsync(blobStorage, descriptor.BlobName);
            // Reference metadata is removed only once the store confirms the blob is gone. The
            // counter below increments whenever a delete was attempted, even if the blob remains.
            if (!await blobStorage.ExistsAsync(descriptor.BlobName))
            {
                await RemoveReferenceMetadataAsync(dbPath, descriptor.BlobName);
            }
            deleted++;
        }

        return deleted;
    }

    /// <summary>
    /// Only HttpRequestException that IsTransientObjectStoreFailure accepts is swallowed and
    /// logged. Any other exception reaches the caller, and the cleanup counts are discarded.
    /// </summary>
    internal static async Task CleanupAuthoritativeBlobsAsync(string dbPath, IBlobStorage blobStorage, Microsoft.Extensions.Logging.ILogger logger, string? recordId = null, IReadOnlyCollection<string>? recordIds = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await CleanupAuthoritativeBlobsAsync(dbPath, blobStorage, recordId, cancellationToken, recordIds);
        }
        catch (HttpRequestException ex) when (IsTransientObjectStoreFailure(ex))
        {
            // A committed acknowledgement must not be rolled back or turned into a 500 because
            // read-only cleanup crosses a short remote outage. Terminal rows remain committed and
            // are rediscovered by the next maintenance pass.
            logger.LogWarning(ex, "Committed acknowledgement cleanup deferred until the next maintenance sweep");
        }
    }

    internal static async Task<TerminalBlobCleanupResult> CleanupAuthoritativeBlobsAsync(
        string dbPath,
        IBlobStorage blobStorage,
        string? recordId = null,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? recordIds = null)
    {
        // Both early exits return all-zero counts without opening a connection. An explicit empty
        // id list means no records, not every record.
        if (!DatabaseFileExists(dbPath))
        {
            return new TerminalBlobCleanupResult(0, 0, 0, 0);
        }

        if (recordIds is not null && recordIds.Count == 0)
        {
            return new TerminalBlobCleanupResult(0, 0, 0, 0);
        }

        var candidates = new List<(string RecordId, string Status, string StoredFileName, string? DeltaStoredFileName)>();

        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // A single recordId adds an equality test, and recordIds adds an IN list with one
            // named parameter per id; both can apply together. Two ids give "AND sb.id IN
            // (@record_id_0, @record_id_1)", and their values are bound as parameters, never
            // spliced into the text.
            var recordFilter = string.IsNullOrWhiteSpace(recordId) ? string.Empty : "AND sb.id = @record_id";
            if (recordIds is not null)
            {
                recordFilter += " AND sb.id IN (" + string.Join(", ", recordIds.Select((_, index) => $"@record_id_{index}")) + ")";
                var index = 0;
                foreach (var id in recordIds)
                {
                    command.AddParam($"@record_id_{index++}", id);
                }
            }

            // Selects acked or expired staging rows whose blob is not yet marked deleted. The LEFT
            // JOIN keeps rows that have no file record, and their delta name reads as null.
            command.CommandText =
                """
                SELECT sb.id, sb.status, sb.stored_file_name, fr.delta_stored_file_name
                FROM staged_blobs sb
                LEFT JOIN file_records fr ON fr.id = sb.id
                WHERE sb.status IN ('acked', 'expired')
                  AND sb.blob_deleted_at_utc IS NULL
                  {0};
                """.Replace("{0}", recordFilter);
            if (!string.IsNullOrWhiteSpace(recordId))
            {
                command.AddParam("@record_id", recordId);
            }
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                candidates.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
            }
        }

        var ackedInspected = 0;
        var ackedDeleted = 0;
        var expiredInspected = 0;
        var expiredDeleted = 0;

        // The reading connection has already been disposed. This second connection is used only to
        // finalize deleted blobs.
        await using var markConnection = ServerDb.Create(dbPath);
        await markConnection.OpenAsync();

        // Each candidate is counted as inspected once. The continue below skips only that
        // candidate's delta blob.
        foreach (var candidate in candidates)
        {
            var isAcked = string.Equals(candidate.Status, "acked", StringComparison.Ordinal);
            if (isAcked) ackedInspected++;
            else expiredInspected++;
            // Delta blobs are removed first, one per candidate, under a lease and only when nothing
            // else still uses them.
            if (!string.IsNullOrWhiteSpace(candidate.DeltaStoredFileName))
            {
                // The lease is held before CanDeleteStoredBlobAsync is asked, so the answer stays
                // valid until the delete finishes.
                using var _deltaLease = await PackageObjectStore.AcquireLifecycleLeaseAsync(candidate.DeltaStoredFileName!, cancellationToken);
                if (!await PackageObjectStore.CanDeleteStoredBlobAsync(dbPath, candidate.DeltaStoredFileName!))
                {
                    continue;
                }
                var deltaExisted = await blobStorage.ExistsAsync(candidate.DeltaStoredFileName!, cancellationToken);
                await DeleteStoredFileAsync(blobStorage, candidate.DeltaStoredFileName!);
                if (!await blobStorage.ExistsAsync(candidate.DeltaStoredFileName!, cancellationToken))
                {
                    await RemoveReferenceMetadataAsync(dbPath, candidate.DeltaStoredFileName!, cancellationToken);
                    // A delta counts as deleted only if it existed before and is gone afterwards.
                    // A blob that was already missing still has its metadata removed, but it is
                    // not counted.
                    if (deltaExisted)
                    {
                        if (isAcked) ackedDeleted++; else expiredDeleted++;
                    }
                }
            }
        }

        // Several records can share one stored blob, so blobs are grouped by name, ignoring case,
        // and each blob is leased and deleted once. Deltas are also counted, so one acked
        // candidate whose delta and main blob both existed gives ackedInspected 1 and ackedDeleted
        // 2.
        foreach (var group in candidates.GroupBy(candidate => candidate.StoredFileName, StringComparer.OrdinalIgnoreCase))
        {
            using var _lifecycleLease = await PackageObjectStore.AcquireLifecycleLeaseAsync(group.Key, cancellationToken);
            if (!await PackageObjectStore.CanDeleteStoredBlobAsync(dbPath, group.Key))
            {
                continue;
            }

            var existed = await blobStorage.ExistsAsync(group.Key, cancellationToken);
            await DeleteStoredFileAsync(blobStorage, group.Key);
            // If the blob survived the delete, finalize is skipped, so the rows stay unmarked and
            // a later pass picks them up again.
            if (await blobStorage.ExistsAsync(group.Key, cancellationToken))
            {
                continue;
            }
            if (existed)
            {
                // A shared blob counts once, as acked if any of its records is acked. For example,
                // one acked and one expired record on an existing blob add 1 to ackedDeleted.
                if (group.Any(candidate => candidate.Status == "acked")) ackedDeleted++;
                else expiredDeleted++;
            }
            // Runs even when the blob was already absent, so those rows are marked deleted without
            // being counted.
            await PackageObjectStore.FinalizeDeletedStoredBlobAsync(markConnection, group.Key, DateTimeOffset.UtcNow);
        }

        return new TerminalBlobCleanupResult(ackedInspected, ackedDeleted, expiredInspected, expiredDeleted);
    }

    /// <summary>
    /// Builds the union of every blob name that some live database row still needs, ignoring case.
    /// A missing database gives an empty set. Tables that may not exist are probed first, so older
    /// schemas still work.
    /// </summary>
    internal static async Task<HashSet<string>> LoadProtectedStoredBlobNamesAsync(string dbPath, bool includeStagedBlanket = true, DateTimeOffset? supersededGraceCutoffUtc = null)
    {
        var protectedBlobNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!DatabaseFileExists(dbPath))
        {
            return protectedBlobNames;
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        if (await TableExistsAsync(connection, "relay_payload_deletion_receipts"))
        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT stored_file_name FROM relay_payload_deletion_receipts
                WHERE completed_at_utc IS NULL;
                """;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        // The choice of protected file-record blobs, and the use of supersededGraceCutoffUtc,
        // belong to DurableRetention.
        await DurableRetention.AddProtectedFileRecordBlobsAsync(connection, supersededGraceCutoffUtc, protectedBlobNames);

        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT fr.stored_file_name
                FROM trash_items ti
                INNER JOIN file_records fr ON fr.id = ti.deleted_record_id
                WHERE ti.restored_at_utc IS NULL
                  AND ti.expires_at_utc > @now_utc
                  AND fr.stored_file_name IS NOT NULL
                  AND trim(fr.stored_file_name) <> '';
                """;
            // The current time is bound as round-trip "O" text, and SQLite compares it as text
            // with expires_at_utc. Only unexpired trash that has not been restored is protected.
            command.AddParam("@now_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        {
            var command = connection.CreateCommand();
            // A trashed record's delta blob is protected on the same terms as its main blob.
            command.CommandText =
                """
                SELECT fr.delta_stored_file_name
                FROM trash_items ti
                INNER JOIN file_records fr ON fr.id = ti.deleted_record_id
                WHERE ti.restored_at_utc IS NULL
                  AND ti.expires_at_utc > @now_utc
                  AND fr.delta_stored_file_name IS NOT NULL
                  AND trim(fr.delta_stored_file_name) <> '';
                """;
            command.AddParam("@now_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        // When includeStagedBlanket is false, blobs of rows still in 'staged' status are not
        // protected.
        if (includeStagedBlanket)
        {
            {
                var command = connection.CreateCommand();
                command.CommandText =
                    """
                    SELECT stored_file_name
                    FROM staged_blobs
                    WHERE status = 'staged'
                      AND stored_file_name IS NOT NULL
                      AND trim(stored_file_name) <> '';
                    """;
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    protectedBlobNames.Add(reader.GetString(0));
                }
            }
        }

        {
            // Chunks count only while their session is open. Once a session leaves 'open', its
            // chunk blobs are no longer protected by this query.
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT usc.blob_name
                FROM upload_session_chunks usc
                INNER JOIN upload_sessions us ON us.session_id = usc.session_id
                WHERE us.state = 'open'
                  AND usc.blob_name IS NOT NULL
                  AND trim(usc.blob_name) <> '';
                """;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        if (await TableExistsAsync(connection, "upload_session_recovery_identities"))
        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT session_id FROM upload_session_recovery_identities
                WHERE reservation_scope = 'sync-upload-session';
                """;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Stored as a prefix with a trailing slash. The cleanup routines match it by
                // prefix, so "abc" gives ".upload-sessions/abc/", which protects
                // ".upload-sessions/abc/chunk-1".
                protectedBlobNames.Add(".upload-sessions/" + reader.GetString(0) + "/");
            }
        }

        if (await TableExistsAsync(connection, "upload_session_finalization_outputs"))
        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT final_blob_name, delta_blob_name
                FROM upload_session_finalization_outputs
                WHERE reservation_scope = 'sync-upload-session';
                """;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each column is checked on its own, so a row with a final blob but no delta adds
                // just one name.
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                {
                    protectedBlobNames.Add(reader.GetString(0));
                }
                if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                {
                    protectedBlobNames.Add(reader.GetString(1));
                }
            }
        }

        // The column check allows for a schema where the table exists but payload_blob_name has
        // not been added.
        if (await TableExistsAsync(connection, "durable_upload_reservations")
            && await ColumnExistsAsync(connection, "durable_upload_reservations", "payload_blob_name"))
        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT payload_blob_name
                FROM durable_upload_reservations
                WHERE status <> 'released'
                  AND payload_blob_name IS NOT NULL
                  AND trim(payload_blob_name) <> '';
                """;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        // Every share link with a stored name is protected, whatever its state.
        if (await TableExistsAsync(connection, "share_links"))
        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT stored_file_name
                FROM share_links
                WHERE stored_file_name IS NOT NULL
                  AND trim(stored_file_name) <> '';
                """;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        // Only finalizations still in 'prepared' or 'cleanup_pending' hold their blob.
        if (await TableExistsAsync(connection, "share_link_finalizations"))
        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT stored_file_name
                FROM share_link_finalizations
                WHERE status IN ('prepared', 'cleanup_pending')
                  AND stored_file_name IS NOT NULL
                  AND trim(stored_file_name) <> '';
                """;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        // A transfer keeps its blob only while it is pending and unexpired.
        if (await TableExistsAsync(connection, "manual_transfers"))
        {
            var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT stored_file_name
                FROM manual_transfers
                WHERE status = 'pending'
                  AND expires_at_utc > @now_utc
                  AND stored_file_name IS NOT NULL
                  AND trim(stored_file_name) <> '';
                """;
            command.AddParam("@now_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                protectedBlobNames.Add(reader.GetString(0));
            }
        }

        // These stores add their own names to the same set, using the same open connection.
        await ContactClipboardOfferStore.AddProtectedBlobNamesAsync(connection, protectedBlobNames);
        await ManualContactBatchMaintenance.AddProtectedBlobNamesAsync(connection, protectedBlobNames);

        return protectedBlobNames;
    }

    /// <summary>
    /// A real write and delete of a file with a unique name proves write access, which checking
    /// that the directory exists would not. Any exception, including one from the delete, gives
    /// false with the exception message.
    /// </summary>
    internal static bool TryValidateDirectoryWritable(string directory, out string message)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, $".probe-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            message = "ok";
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    internal static async Task<(bool Ok, string Message)> ValidateBlobStorageAccessAsync(IBlobStorage blobStorage)
    {
        try
        {
            // The stats result is discarded; the call only has to succeed. Any exception becomes a
            // failure message that includes the exception type name.
            _ = await blobStorage.GetStatsAsync(".health/ready/");
            return (true, "ok");
        }
        catch (Exception ex)
        {
            return (false, $"Blob storage check failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
