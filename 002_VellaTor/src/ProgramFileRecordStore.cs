/*
 * Persists file records and their upload bookkeeping in the server database, as part of the
 * partial Program class. The commit methods each open their own connection and a single
 * transaction, do every write inside it and commit at the end, so an early return or exception
 * leaves nothing from that call written. UpsertFileRecordsAsync and WriteUploadReceiptAsync take
 * the caller's connection and transaction and serve as the shared write steps. Because receipts
 * are written in the same transaction as the records, ResolveCommittedBatchReceiptsAsync can read
 * them afterwards to tell whether a batch was applied. The remaining methods load, delete or trim
 * rows, each on a fresh connection.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Server;

internal partial class Program
{
    /// <summary>
    /// Creates a derived record that reuses the stored bytes of an existing staged upload. It
    /// returns true once committed. It returns false when the source row is absent, not in staged
    /// status, or marked blob-deleted, or when the source has no package slice and its stored file
    /// is reported missing. The lifecycle lease on the derived record's stored file name is taken
    /// before any database work and held until the method returns, after commit.
    /// </summary>
    internal static async Task<bool> CommitDerivedFileRecordAsync(
        string dbPath,
        string sourceRecordId,
        FileRecord derivedRecord,
        int historyPerPath,
        SyncMutationAuditWrite mutationAudit = null,
        string derivedOriginDeviceId = null,
        CancellationToken cancellationToken = default)
    {
        using IDisposable lifecycleLease = await PackageObjectStore.AcquireLifecycleLeaseAsync(derivedRecord.StoredFileName, cancellationToken);
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // For SQLite the transaction is begun non-deferred, so the write lock is taken here rather
        // than at the first write, and the reads that follow run under it. Other providers use
        // their default transaction.
        await using DbTransaction transaction = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();

        // The package slice is read inside the transaction before the staged row. A null result
        // sends the availability check below to IsStagedBlobMissing; a non-null one is copied to
        // the derived id at the end.
        PackageSlice sourcePackageSlice = await PackageObjectStore.LoadAsync(connection, transaction, sourceRecordId);

        DbCommand select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = """
            SELECT stored_file_name, size_bytes, origin_device_id, user_id
            FROM staged_blobs
            WHERE id = @source_record_id
              AND status = 'staged'
              AND blob_deleted_at_utc IS NULL
            LIMIT 1;
            """;
        select.AddParam("@source_record_id", sourceRecordId);

        string storedFileName = null;
        long stagedSizeBytes = 0;
        string originDeviceId = null;
        string userId = null;
        await using (DbDataReader reader = await select.ExecuteReaderAsync())
        {
            // At most one row is read because of LIMIT 1. If none matches, storedFileName stays
            // null and the method returns false below.
            if (await reader.ReadAsync())
            {
                storedFileName = reader.GetString(0);
                stagedSizeBytes = reader.GetI64(1);
                originDeviceId = reader.IsDBNull(2) ? null : reader.GetString(2);
                userId = reader.IsDBNull(3) ? null : reader.GetString(3);
            }
        }

        if (storedFileName == null)
        {
            // Returning before CommitAsync disposes the transaction uncommitted, so nothing from
            // this call is kept.
            return false;
        }

        // The missing-file check applies only when the source has no package slice; a packed
        // source is accepted whatever IsStagedBlobMissing would report.
        if (sourcePackageSlice == null && IsStagedBlobMissing(storedFileName))
        {
            return false;
        }

        // The derived record goes through the same upsert and history trim as batch uploads,
        // wrapped in a one-item list, and the optional audit entry is appended in this
        // transaction.
        await UpsertFileRecordsAsync(connection, transaction, new SingleItemList<FileRecord>(derivedRecord), historyPerPath, mutationAudit);
        // The derived staged row points at the source's stored file name and size, not at
        // derivedRecord.StoredFileName, so both ids share one stored object. The origin device
        // falls back to the source's when derivedOriginDeviceId is null, and the user id is always
        // the source's.
        await InsertStagedBlobAsync(
            connection,
            transaction,
            derivedRecord.Id,
            storedFileName,
            stagedSizeBytes,
            derivedOriginDeviceId ?? originDeviceId,
            userId,
            derivedRecord.UploadedAtUtc);

        if (sourcePackageSlice != null)
        {
            // Only packed sources get their slice copied under the derived id, after the staged
            // row exists.
            await PackageObjectStore.CopySliceAsync(connection, transaction, sourcePackageSlice, derivedRecord.Id);
        }

        await transaction.CommitAsync();
        return true;
    }

    /// <summary>
    /// Commits a batch of uploads atomically. Every item's record, package membership, staged row,
    /// upload operation, change entry and receipt, plus the transfer of named-payload holds, are
    /// written in one transaction or not at all. An empty list returns without opening the
    /// database.
    /// </summary>
    internal static async Task CommitBatchAsync(string dbPath, IReadOnlyList<BatchCommitItem> items, int historyPerPath)
    {
        if (items.Count == 0)
        {
            return;
        }

        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using DbTransaction transaction = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();

        // The reservation gate is taken inside this transaction before the head checks and all
        // writes.
        await DurableUploadReservationStore.AcquireGateInTransactionAsync(connection, transaction, default);

        // One command is prepared and rebound per item. COALESCE makes a path with no rows report
        // head version 0.
        DbCommand headCheck = connection.CreateCommand();
        headCheck.Transaction = transaction;
        headCheck.CommandText = """
            SELECT COALESCE(MAX(version), 0)
            FROM file_records
            WHERE folder_id = @folder_id AND relative_path = @relative_path COLLATE NOCASE;
            """;
        DbParameter headFolder = headCheck.AddParam("@folder_id");
        DbParameter headPath = headCheck.AddParam("@relative_path");

        foreach (BatchCommitItem item in items)
        {
            headFolder.Value = item.Record.FolderId;
            headPath.Value = item.Record.RelativePath;
            // Each item must be newer than the current head for its folder and case-insensitive
            // path: with head 3, an item at version 3 throws batch_head_changed and one at version
            // 4 passes. The check reads the database before any upsert of this batch, so two items
            // for the same path are each compared with the old head, not with each other.
            int headVersion = Convert.ToInt32(await headCheck.ExecuteScalarAsync() ?? 0);
            if (headVersion >= item.Record.Version)
            {
                throw new InvalidOperationException("batch_head_changed");
            }
        }

        // All records are upserted together with no audit entry, and their per-path histories are
        // trimmed to historyPerPath.
        await UpsertFileRecordsAsync(connection, transaction, items.Select(i => i.Record).ToArray(), historyPerPath, null);

        // Items are grouped by package id with ordinal, case-sensitive comparison; items without a
        // slice are skipped here.
        foreach (IGrouping<string, BatchCommitItem> package in items
            .Where(i => i.PackageSlice != null)
            .GroupBy(i => i.PackageSlice.PackageId, StringComparer.Ordinal))
        {
            // The folder, stored file name and package size of the group's first item stand for
            // the whole package, and all of the group's items are passed along.
            BatchCommitItem first = package.First();
            await PackageObjectStore.UpsertAsync(
                connection,
                transaction,
                package.Key,
                first.Record.FolderId,
                first.StoredFileName,
                first.PackageSlice.PackageSizeBytes,
                package.ToArray());
        }

        // For each item, in order, the loop writes a staged row with the transport size, an upload
        // operation marked Staged with the record id, a change log entry tagged with the item's
        // operation id, and an ok/committed receipt.
        foreach (BatchCommitItem item in items)
        {
            await InsertStagedBlobAsync(
                connection,
                transaction,
                item.Record.Id,
                item.StoredFileName,
                item.TransportSizeBytes,
                item.UploaderDeviceId,
                item.UploaderUserId,
                item.Record.UploadedAtUtc);
            await UpsertUploadOperationAsync(
                connection,
                transaction,
                item.OriginOperationId,
                item.Record.RelativePath,
                item.Record.ContentHash,
                item.Record.Size,
                UploadOperationState.Staged,
                item.Record.Id,
                null);
            await AppendChangeAsync(connection, transaction, item.Record, ChangeOperationType.Upsert, item.OriginOperationId);
            await WriteUploadReceiptAsync(connection, transaction, item, "ok", "committed", null);
        }

        // Each item must carry a hold scope, a hold operation id and a writer id. A missing one
        // throws while the array is built, before commit, so the whole batch is abandoned.
        await DurableUploadReservationStore.TransferNamedPayloadsToCommittedInTransactionAsync(
            connection,
            transaction,
            items.Select(i => new DurableNamedPayloadCommit(
                i.NamedPayloadHoldScope ?? throw new InvalidOperationException("Batch item has no named-payload hold scope."),
                i.NamedPayloadHoldOperationId ?? throw new InvalidOperationException("Batch item has no named-payload hold operation id."),
                i.NamedPayloadWriterId ?? throw new InvalidOperationException("Batch item has no named-payload writer lease.")))
                .ToArray(),
            default);

        // A failure during commit is rethrown as BatchCommitUnknownException carrying the items,
        // because a failed commit does not show whether the writes were applied. Exceptions before
        // this point propagate unchanged and leave nothing committed.
        try
        {
            await transaction.CommitAsync();
        }
        catch (Exception ex)
        {
            throw new BatchCommitUnknownException(items, ex);
        }
    }

    /// <summary>
    /// Looks up one receipt by folder, uploader device and operation id, returning null when none
    /// exists. Columns base_version, result_kind, record_id, record_version and error may be NULL
    /// and map to null; the others are read as required values.
    /// </summary>
    internal static async Task<UploadReceiptRecord> LoadUploadReceiptAsync(string dbPath, string folderId, string uploaderDeviceId, string operationId)
    {
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        DbCommand select = connection.CreateCommand();
        select.CommandText = """
            SELECT folder_id, uploader_device_id, operation_id, relative_path,
                   logical_content_hash, logical_size_bytes, base_version, status,
                   result_kind, record_id, record_version, error
            FROM sync_upload_receipts_v2
            WHERE folder_id = @folder_id AND uploader_device_id = @uploader_device_id AND operation_id = @operation_id
            LIMIT 1;
            """;
        select.AddParam("@folder_id", folderId);
        select.AddParam("@uploader_device_id", uploaderDeviceId);
        select.AddParam("@operation_id", operationId);

        await using DbDataReader reader = await select.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return new UploadReceiptRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetInt64(5),
            reader.IsDBNull(6) ? null : (int?)reader.GetInt32(6),
            reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? null : (int?)reader.GetInt32(10),
            reader.IsDBNull(11) ? null : reader.GetString(11));
    }

    /// <summary>
    /// Removes the receipt with the same three-part key on its own connection, outside any
    /// transaction. A missing row is not an error.
    /// </summary>
    internal static async Task DeleteUploadReceiptAsync(string dbPath, string folderId, string uploaderDeviceId, string operationId)
    {
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        DbCommand delete = connection.CreateCommand();
        delete.CommandText = """
            DELETE FROM sync_upload_receipts_v2
            WHERE folder_id = @folder_id
              AND uploader_device_id = @uploader_device_id
              AND operation_id = @operation_id;
            """;
        delete.AddParam("@folder_id", folderId);
        delete.AddParam("@uploader_device_id", uploaderDeviceId);
        delete.AddParam("@operation_id", operationId);
        await delete.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Checks whether every item of a batch is visible as committed. For each item, a receipt must
    /// exist with a record id and match the item's path, content hash, size and base version. It
    /// must also point at a stored record whose path, hash, size and version agree. Any mismatch
    /// makes the whole result null. Otherwise receipts are keyed by case-insensitive relative path,
    /// so a later item with the same path overwrites an earlier one. An empty list yields an empty
    /// dictionary, not null.
    /// </summary>
    internal static async Task<Dictionary<string, UploadReceiptRecord>> ResolveCommittedBatchReceiptsAsync(string dbPath, IReadOnlyList<BatchCommitItem> items)
    {
        var resolved = new Dictionary<string, UploadReceiptRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (BatchCommitItem item in items)
        {
            UploadReceiptRecord receipt = await LoadUploadReceiptAsync(dbPath, item.Record.FolderId, item.UploaderDeviceId, item.OriginOperationId);
            // The committed record is loaded only when the receipt names one, so a null or blank
            // RecordId leaves committed null.
            FileRecord committed = receipt == null || string.IsNullOrWhiteSpace(receipt.RecordId)
                ? null
                : await LoadFileRecordByIdAsync(dbPath, receipt.RecordId);

            // A receipt without a record version never passes, since the record's int version is
            // then compared with a null int?.
            if (receipt == null
                || string.IsNullOrWhiteSpace(receipt.RecordId)
                || !receipt.RelativePath.Equals(item.Record.RelativePath, StringComparison.OrdinalIgnoreCase)
                || !receipt.LogicalContentHash.Equals(item.Record.ContentHash, StringComparison.OrdinalIgnoreCase)
                || receipt.LogicalSizeBytes != item.Record.Size
                || receipt.BaseVersion != item.BaseVersion
                || committed == null
                || !committed.RelativePath.Equals(item.Record.RelativePath, StringComparison.OrdinalIgnoreCase)
                || !committed.ContentHash.Equals(item.Record.ContentHash, StringComparison.OrdinalIgnoreCase)
                || committed.Size != item.Record.Size
                || committed.Version != receipt.RecordVersion)
            {
                return null;
            }

            resolved[item.Record.RelativePath] = receipt;
        }

        return resolved;
    }

    /// <summary>
    /// Upserts one receipt keyed by folder, uploader device and operation id within the caller's
    /// transaction. created_at_utc is set only on first insert because the update clause leaves it
    /// out, while every write refreshes updated_at_utc and all other columns. Record id and version
    /// always come from item.Record, whatever the status.
    /// </summary>
    internal static async Task WriteUploadReceiptAsync(
        DbConnection connection,
        DbTransaction transaction,
        BatchCommitItem item,
        string status = "ok",
        string resultKind = "committed",
        string error = null)
    {
        // Uses the round-trip ("O") format of the UTC time for both timestamps.
        string now = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
        DbCommand upsert = connection.CreateCommand();
        upsert.Transaction = transaction;
        upsert.CommandText = """
            INSERT INTO sync_upload_receipts_v2(
                folder_id, uploader_device_id, operation_id, relative_path,
                logical_content_hash, logical_size_bytes, transport_hash, transport_size_bytes, base_version, status,
                result_kind, record_id, record_version, error, created_at_utc, updated_at_utc)
            VALUES(
                @folder_id, @uploader_device_id, @operation_id, @relative_path,
                @logical_content_hash, @logical_size_bytes, @transport_hash, @transport_size_bytes, @base_version, @status,
                @result_kind, @record_id, @record_version, @error, @created_at_utc, @updated_at_utc)
            ON CONFLICT(folder_id, uploader_device_id, operation_id) DO UPDATE SET
                relative_path = excluded.relative_path,
                logical_content_hash = excluded.logical_content_hash,
                logical_size_bytes = excluded.logical_size_bytes,
                transport_hash = excluded.transport_hash,
                transport_size_bytes = excluded.transport_size_bytes,
                base_version = excluded.base_version,
                status = excluded.status,
                result_kind = excluded.result_kind,
                record_id = excluded.record_id,
                record_version = excluded.record_version,
                error = excluded.error,
                updated_at_utc = excluded.updated_at_utc;
            """;
        upsert.AddParam("@folder_id", item.Record.FolderId);
        upsert.AddParam("@uploader_device_id", item.UploaderDeviceId);
        upsert.AddParam("@operation_id", item.OriginOperationId);
        upsert.AddParam("@relative_path", item.Record.RelativePath);
        upsert.AddParam("@logical_content_hash", item.Record.ContentHash);
        upsert.AddParam("@logical_size_bytes", item.Record.Size);
        upsert.AddParam("@transport_hash", item.TransportHash);
        upsert.AddParam("@transport_size_bytes", item.TransportSizeBytes);
        // A null base version is stored as SQL NULL, as is a null error below.
        upsert.AddParam("@base_version", (object)item.BaseVersion ?? DBNull.Value);
        upsert.AddParam("@record_id", item.Record.Id);
        upsert.AddParam("@record_version", item.Record.Version);
        upsert.AddParam("@status", status);
        upsert.AddParam("@result_kind", resultKind);
        upsert.AddParam("@error", (object)error ?? DBNull.Value);
        upsert.AddParam("@created_at_utc", now);
        upsert.AddParam("@updated_at_utc", now);
        await upsert.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Writes a single receipt with a chosen status and result kind in its own short transaction,
    /// apart from any batch commit.
    /// </summary>
    internal static async Task RecordUploadReceiptAsync(string dbPath, BatchCommitItem item, string status, string resultKind, string error)
    {
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using DbTransaction transaction = await connection.BeginTransactionAsync();
        await WriteUploadReceiptAsync(connection, transaction, item, status, resultKind, error);
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Upserts records by id within the caller's transaction, then trims history for each distinct
    /// folder and path touched. An empty list returns at once, so no audit entry is appended
    /// either. When an audit entry is given, it is written before any record.
    /// </summary>
    internal static async Task UpsertFileRecordsAsync(
        DbConnection connection,
        DbTransaction transaction,
        IReadOnlyList<FileRecord> changed,
        int historyPerPath,
        SyncMutationAuditWrite mutationAudit = null)
    {
        if (changed.Count == 0)
        {
            return;
        }

        if (mutationAudit != null)
        {
            await SyncMutationAuditStore.AppendAsync(connection, transaction, mutationAudit);
        }

        DbCommand upsert = connection.CreateCommand();
        upsert.Transaction = transaction;
        upsert.CommandText = """
            INSERT INTO file_records (
                id, relative_path, original_file_name, stored_file_name, size, content_hash, version, uploaded_at_utc, is_deleted, renamed_to_relative_path, folder_id, transfer_type, base_blob_hash, delta_stored_file_name, logical_size_bytes, logical_content_hash, wire_size_bytes, wire_content_hash
            ) VALUES (
                @id, @relative_path, @original_file_name, @stored_file_name, @size, @content_hash, @version, @uploaded_at_utc, @is_deleted, @renamed_to_relative_path, @folder_id, @transfer_type, @base_blob_hash, @delta_stored_file_name, @logical_size_bytes, @logical_content_hash, @wire_size_bytes, @wire_content_hash
            )
            ON CONFLICT(id) DO UPDATE SET
                relative_path = excluded.relative_path,
                original_file_name = excluded.original_file_name,
                stored_file_name = excluded.stored_file_name,
                size = excluded.size,
                content_hash = excluded.content_hash,
                version = excluded.version,
                uploaded_at_utc = excluded.uploaded_at_utc,
                is_deleted = excluded.is_deleted,
                renamed_to_relative_path = excluded.renamed_to_relative_path,
                folder_id = excluded.folder_id,
                transfer_type = excluded.transfer_type,
                base_blob_hash = excluded.base_blob_hash,
                delta_stored_file_name = excluded.delta_stored_file_name,
                logical_size_bytes = excluded.logical_size_bytes,
                logical_content_hash = excluded.logical_content_hash,
                wire_size_bytes = excluded.wire_size_bytes,
                wire_content_hash = excluded.wire_content_hash;
            """;
        // Parameters are created once and rebound for each record, so a single command serves the
        // whole list.
        DbParameter idParam = upsert.AddParam("@id");
        DbParameter relativePathParam = upsert.AddParam("@relative_path");
        DbParameter originalFileNameParam = upsert.AddParam("@original_file_name");
        DbParameter storedFileNameParam = upsert.AddParam("@stored_file_name");
        DbParameter sizeParam = upsert.AddParam("@size");
        DbParameter contentHashParam = upsert.AddParam("@content_hash");
        DbParameter versionParam = upsert.AddParam("@version");
        DbParameter uploadedAtUtcParam = upsert.AddParam("@uploaded_at_utc");
        DbParameter isDeletedParam = upsert.AddParam("@is_deleted");
        DbParameter renamedToRelativePathParam = upsert.AddParam("@renamed_to_relative_path");
        DbParameter folderIdParam = upsert.AddParam("@folder_id");
        DbParameter transferTypeParam = upsert.AddParam("@transfer_type");
        DbParameter baseBlobHashParam = upsert.AddParam("@base_blob_hash");
        DbParameter deltaStoredFileNameParam = upsert.AddParam("@delta_stored_file_name");
        DbParameter logicalSizeBytesParam = upsert.AddParam("@logical_size_bytes");
        DbParameter logicalContentHashParam = upsert.AddParam("@logical_content_hash");
        DbParameter wireSizeBytesParam = upsert.AddParam("@wire_size_bytes");
        DbParameter wireContentHashParam = upsert.AddParam("@wire_content_hash");

        foreach (FileRecord record in changed)
        {
            idParam.Value = record.Id;
            relativePathParam.Value = record.RelativePath;
            originalFileNameParam.Value = record.OriginalFileName;
            storedFileNameParam.Value = record.StoredFileName;
            sizeParam.Value = record.Size;
            contentHashParam.Value = record.ContentHash;
            versionParam.Value = record.Version;
            // Timestamps are stored as round-trip UTC text, optional fields become SQL NULL, and
            // the deleted flag is stored as 1 or 0.
            uploadedAtUtcParam.Value = record.UploadedAtUtc.UtcDateTime.ToString("O");
            isDeletedParam.Value = record.IsDeleted ? 1 : 0;
            renamedToRelativePathParam.Value = (object)record.RenamedToRelativePath ?? DBNull.Value;
            folderIdParam.Value = record.FolderId;
            transferTypeParam.Value = record.TransferType;
            baseBlobHashParam.Value = (object)record.BaseBlobHash ?? DBNull.Value;
            deltaStoredFileNameParam.Value = (object)record.DeltaStoredFileName ?? DBNull.Value;
            logicalSizeBytesParam.Value = (object)record.LogicalSizeBytes ?? DBNull.Value;
            logicalContentHashParam.Value = (object)record.LogicalContentHash ?? DBNull.Value;
            wireSizeBytesParam.Value = (object)record.WireSizeBytes ?? DBNull.Value;
            wireContentHashParam.Value = (object)record.WireContentHash ?? DBNull.Value;
            await upsert.ExecuteNonQueryAsync();
        }

        // Keeps the historyPerPath highest versions for a folder and case-insensitive path and
        // deletes the rest: with history 3 and versions 1 to 5, versions 1 and 2 are removed. With
        // history 0 the subquery selects nothing, so every row for the path is deleted, including
        // the ones just written.
        DbCommand trim = connection.CreateCommand();
        trim.Transaction = transaction;
        trim.CommandText = """
            DELETE FROM file_records
            WHERE folder_id = @folder_id
              AND relative_path = @relative_path COLLATE NOCASE
              AND id NOT IN (
                  SELECT id FROM file_records
                  WHERE folder_id = @folder_id AND relative_path = @relative_path COLLATE NOCASE
                  ORDER BY version DESC
                  LIMIT @history
              );
            """;
        DbParameter trimFolderParam = trim.AddParam("@folder_id");
        DbParameter trimPathParam = trim.AddParam("@relative_path");
        trim.AddParam("@history").Value = historyPerPath;

        var seenGroups = new HashSet<(string FolderId, string RelativePath)>();
        foreach (FileRecord record in changed)
        {
            // Paths are deduplicated in upper case, so A.txt and a.txt in one call trigger one
            // trim, which already covers both through the NOCASE comparison in the SQL.
            if (seenGroups.Add((record.FolderId, record.RelativePath.ToUpperInvariant())))
            {
                trimFolderParam.Value = record.FolderId;
                trimPathParam.Value = record.RelativePath;
                await trim.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Trims every folder and path in one statement, numbering rows per case-insensitive path with
    /// the newest version first. With history 2, a path with versions 1 to 5 loses versions 1, 2
    /// and 3. A missing database is left alone.
    /// </summary>
    internal static async Task TrimFileRecordHistoryAsync(string dbPath, int historyPerPath)
    {
        if (!DatabaseExists(dbPath))
        {
            return;
        }

        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        DbCommand trim = connection.CreateCommand();
        trim.CommandText = """
            DELETE FROM file_records
            WHERE id IN (
                SELECT id FROM (
                    SELECT id, ROW_NUMBER() OVER (
                        PARTITION BY folder_id, relative_path COLLATE NOCASE
                        ORDER BY version DESC
                    ) AS rn
                    FROM file_records
                ) WHERE rn > @history
            );
            """;
        trim.AddParam("@history", historyPerPath);
        await trim.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns a folder's records ordered by case-insensitive path, then by ascending version. A
    /// missing database gives an empty list, and a null or blank folder id returns every record
    /// through LoadAllFileRecordsAsync instead.
    /// </summary>
    internal static async Task<List<FileRecord>> LoadFolderFileRecordsAsync(string dbPath, string folderId)
    {
        if (!DatabaseExists(dbPath))
        {
            return new List<FileRecord>();
        }

        if (string.IsNullOrWhiteSpace(folderId))
        {
            return await LoadAllFileRecordsAsync(dbPath);
        }

        var records = new List<FileRecord>();
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        DbCommand select = connection.CreateCommand();
        select.CommandText = """
            SELECT id, relative_path, original_file_name, stored_file_name, size, content_hash, version, uploaded_at_utc, is_deleted, renamed_to_relative_path, folder_id, transfer_type, base_blob_hash, delta_stored_file_name, logical_size_bytes, logical_content_hash, wire_size_bytes, wire_content_hash
            FROM file_records
            WHERE folder_id = @folder_id
            ORDER BY relative_path COLLATE NOCASE, version;
            """;
        select.AddParam("@folder_id", folderId);

        await using DbDataReader reader = await select.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            records.Add(ReadFileRecord(reader));
        }

        return records;
    }
}
