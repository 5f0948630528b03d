using System.Data.Common;
using System.Reflection;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Migrations;
using VellaTor.Server.ShareLinks;
using VellaTor.Server.Storage;

// Members of the global Program that the start's maintenance (Program.ApiEndpoints, Program.MaintenanceSweep, Program.RuntimeLoops)
// reads.
internal partial class Program
{
    /// <summary>Live sidecar rows examined by one inventory batch.</summary>
    private const int PhysicalSidecarInventoryBatchSize = 200;

    /// <summary>
    /// One pass of the physical sidecar inventory: live sidecar rows whose staged record is gone,
    /// or whose record's blob was already deleted, have their sidecar blob deleted and the row
    /// marked deleted (so it no longer counts against relay capacity). Sidecars waiting on a
    /// relay-payload deletion receipt are left to that drain, and those a live durable upload
    /// reservation (<paramref name="reservationStore"/>'s rows) holds as its payload stay. Returns how many rows this batch
    /// retired; callers repeat until it returns 0. When another pass holds the gate, returns 0.
    /// </summary>
    static async Task<int> SweepPhysicalSidecarInventoryBatchAsync(
        string dbPath,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        SemaphoreSlim sweepGate,
        CancellationToken cancellationToken)
    {
        if (!HasServerSchema(dbPath) || !await sweepGate.WaitAsync(0, cancellationToken))
            return 0;
        try
        {
            var candidates = new List<string>();
            await using (var db = ServerDb.Create(dbPath))
            {
                await db.OpenAsync(cancellationToken);
                if (!await MigrationRunner.ColumnExistsAsync(db, "staged_blob_physical_sidecars", "blob_name"))
                    return 0;
                bool hasBlobDeletedColumn = await MigrationRunner.ColumnExistsAsync(db, "staged_blobs", "blob_deleted_at_utc");
                bool hasReceipts = await MigrationRunner.ColumnExistsAsync(db, "relay_payload_deletion_receipts", "stored_file_name");
                bool hasPayloadHolds = await MigrationRunner.ColumnExistsAsync(db, "durable_upload_reservations", "payload_blob_name");
                await using var cmd = db.CreateCommand();
                cmd.CommandText =
                    "SELECT sc.blob_name\nFROM staged_blob_physical_sidecars sc\n" +
                    "LEFT JOIN staged_blobs sb ON sb.id = sc.record_id\n" +
                    "WHERE sc.deleted_at_utc IS NULL\n" +
                    "  AND (sb.id IS NULL" +
                    (hasBlobDeletedColumn ? " OR (sb.status IN ('acked', 'expired') AND sb.blob_deleted_at_utc IS NOT NULL)" : "") +
                    ")\n" +
                    (hasReceipts
                        ? "  AND NOT EXISTS (SELECT 1 FROM relay_payload_deletion_receipts receipt\n" +
                          "                  WHERE receipt.stored_file_name = sc.blob_name AND receipt.completed_at_utc IS NULL)\n"
                        : "") +
                    // A blob that a live durable reservation still holds as its named payload stays.
                    (hasPayloadHolds
                        ? "  AND NOT EXISTS (SELECT 1 FROM durable_upload_reservations r\n" +
                          "                  WHERE r.payload_blob_name = sc.blob_name AND r.status IN ('active', 'finalizing', 'cleanup_pending'))\n"
                        : "") +
                    "ORDER BY sc.created_at_utc, sc.blob_name\nLIMIT @limit;";
                cmd.AddParam("@limit", PhysicalSidecarInventoryBatchSize);
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    candidates.Add(reader.GetString(0));
            }

            int retired = 0;
            foreach (var blobName in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await blobStorage.DeleteIfExistsAsync(blobName, cancellationToken);
                await MarkStagedSidecarDeletedAsync(dbPath, blobName, cancellationToken);
                retired++;
            }

            return retired;
        }
        finally
        {
            sweepGate.Release();
        }
    }

    /// <summary>The physical sidecar inventory pass under the name the tunnel broker start (Program.ApiEndpoints) uses.</summary>
    static Task<int> SweepPhysicalSidecarInventoryAsync(
        string dbPath,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        SemaphoreSlim sweepGate,
        CancellationToken cancellationToken)
        => SweepPhysicalSidecarInventoryBatchAsync(dbPath, blobStorage, reservationStore, sweepGate, cancellationToken);

    /// <summary>
    /// Orphan blob deletion under the name the maintenance sweep and startup audit (Program.MaintenanceSweep)
    /// use: stored blobs that nothing in the database protects (see <see cref="CleanupLooseBlobsAsync"/>).
    /// </summary>
    static Task<int> DeleteOrphanBlobFilesAsync(string dbPath, IBlobStorage blobStorage)
        => CleanupLooseBlobsAsync(dbPath, blobStorage);

    /// <summary>The orphan blob deletion under the name the tunnel broker start (Program.ApiEndpoints) uses.</summary>
    static Task<int> SweepOrphanedBlobsAsync(string dbPath, IBlobStorage blobStorage)
        => CleanupLooseBlobsAsync(dbPath, blobStorage);

    // Program.MaintenanceSweep's names for helpers that stand elsewhere under other names.
    static StagedBlobStats ReadStagedBlobStats(string dbPath) => GetStagedBlobStats(dbPath);

    /// <summary>Committed staged bytes (live staged rows and sidecars), as the global staged cap reads them.</summary>
    static long ReadTotalStagedBytes(string dbPath) => GetStagedBlobStats(dbPath).StagedBytes;

    static Task<TerminalBlobCleanupResult> CleanupTerminalBlobsAsync(
        string dbPath,
        IBlobStorage blobStorage,
        string? recordId,
        CancellationToken cancellationToken,
        IReadOnlyCollection<string>? recordIds)
        => CleanupAuthoritativeBlobsAsync(dbPath, blobStorage, recordId, cancellationToken, recordIds);

    static Task<StagedRepairResult> RepairStagedLedgerAsync(string dbPath, IBlobStorage blobStorage)
        => RepairMissingStagedBlobsAsync(dbPath, blobStorage);

    static Task<int> DeleteStaleTempFilesAsync(string storageRoot, TimeSpan minimumAge)
        => SweepAbandonedTempFilesAsync(storageRoot, minimumAge);

    static Task<int> PruneClipboardEventsAsync(string dbPath, string? onlyUserId)
        => CleanupClipboardHistoryAsync(dbPath, onlyUserId);

    static Task<int> DeleteStaleShareUploadsAsync(
        IBlobStorage blobStorage,
        TimeSpan ttl,
        DurableUploadReservationStore reservationStore,
        ShareLinkFinalizationCoordinator finalizationCoordinator)
        => SweepAbandonedShareUploadsAsync(blobStorage, ttl, reservationStore, finalizationCoordinator);

    static Task ReleaseStaleUploadSessionAsync(
        string dbPath,
        IBlobStorage blobStorage,
        string sessionId,
        string operationId,
        CancellationToken cancellationToken)
        => ReleaseUploadSessionWithoutMetadataAsync(dbPath, blobStorage, sessionId, operationId, cancellationToken);

    // State of the start's maintenance sweep (Program.MaintenanceSweep) and the tunnel broker start (Program.ApiEndpoints).

    /// <summary>One physical sidecar inventory pass at a time (maintenance sweep, startup audit, upload admission).</summary>
    internal static readonly SemaphoreSlim physicalSidecarInventorySweepGate = new(1, 1);

    /// <summary>When background sweeps last reconciled staged-blob acks; null before the first.</summary>
    static DateTimeOffset? lastReconcileAtUtc;

    /// <summary>Background sweeps reconcile staged-blob acks at most this often.</summary>
    static readonly TimeSpan reconcileMinInterval = TimeSpan.FromMinutes(10);

    /// <summary>When background sweeps last reconciled the staged ledger; null before the first.</summary>
    static DateTimeOffset? lastLedgerReconcileAtUtc;

    /// <summary>Background sweeps reconcile the staged ledger at most hourly (the reservation-leak check compares hourly snapshots).</summary>
    static readonly TimeSpan ledgerReconcileMinInterval = TimeSpan.FromHours(1);

    /// <summary>Staged-cap reserved and committed bytes seen by the previous ledger reconcile.</summary>
    static long? lastHourlyStagedCapReservedBytes;
    static long? lastHourlyStagedCommittedBytes;

    static readonly StagedPlateauDetector stagedPlateauDetector = new();

    static long stagedBlobsReconciledCounter;
    static long stagedBlobRowsPrunedCounter;
    static long stagedLedgerOrphansExpiredCounter;
    static long stagedLedgerReconcileRepairedCounter;

    // Capabilities that /version reports, from the same switches the endpoints read (contact
    // clipboard: the option --contact-clipboard or its environment variable, as its routes are mapped).
    static readonly bool contactsV1Enabled = ServerCapabilities.IsContactsV1Enabled();
    static readonly bool transfersToContactsEnabled = ServerCapabilities.IsTransfersToContactsEnabled();
    static bool contactClipboardEnabled => options.ContactClipboardEnabled;
    static readonly bool manualTransferBatchV2Enabled = ServerCapabilities.IsManualTransferBatchV2Enabled();

    /// <summary>
    /// The build identifier /version reports: the assembly's informational version (which carries
    /// the source revision after '+' when the build sets one), else null.
    /// </summary>
    static string? ResolveBuildIdentifier()
    {
        string? informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informational))
            return null;
        int plus = informational.IndexOf('+');
        return plus >= 0 && plus < informational.Length - 1 ? informational[(plus + 1)..] : informational;
    }

    /// <summary>One orphan-file sweep at a time (see <see cref="StartOrphanSweep"/>).</summary>
    static readonly SemaphoreSlim orphanSweepGate = new(1, 1);

    /// <summary>Background maintenance sweeps queue the orphan-file sweep instead of running it inline.</summary>
    static void QueueBackgroundOrphanSweep()
        => StartOrphanSweep(app, orphanSweepGate, metadataDbPath, stagedBlobStorage);

    static ShareLinkFinalizationCoordinator? shareLinkFinalizationCoordinatorValue;

    /// <summary>
    /// The share-link finalization coordinator the start shares with ShareLinkEndpoints; made over
    /// the metadata database on first use when the start has not set one.
    /// </summary>
    internal static ShareLinkFinalizationCoordinator shareLinkFinalizationCoordinator
    {
        get => shareLinkFinalizationCoordinatorValue ??= new ShareLinkFinalizationCoordinator(metadataDbPath);
        set => shareLinkFinalizationCoordinatorValue = value;
    }

    /// <summary>A user may use the server only while their account row exists.</summary>
    static bool IsUserAllowed(UserRecord? user) => user is not null && !string.IsNullOrWhiteSpace(user.UserId);

    /// <summary>Quota-pressure relief under the name the proactive relay eviction (Program.MaintenanceSweep) uses.</summary>
    static Task<QuotaPressureReliefResult> RelieveQuotaPressureAsync(
        string dbPath, IBlobStorage blobStorage, long bytesToFree, string? preferredUserId)
        => WriterReliefQuotaAsync(dbPath, blobStorage, bytesToFree, preferredUserId);

    /// <summary>
    /// The devices that pin the most staged blobs: for every blob still 'staged', each active
    /// device subscribed to the record's folder that has not acked it (the same rule as the
    /// per-record transfer status), counted per device, most first, at most <paramref name="limit"/>.
    /// </summary>
    static async Task<IReadOnlyList<(string DeviceId, string? DeviceName, long PinnedBlobs)>> FindTopPinningDevicesAsync(
        string dbPath, int limit)
    {
        var pinners = new List<(string DeviceId, string? DeviceName, long PinnedBlobs)>();
        if (limit <= 0 || !HasServerSchema(dbPath))
            return pinners;

        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        await using var cmd = db.CreateCommand();
        cmd.CommandText = """
            SELECT d.id, d.name, COUNT(*) AS pinned
            FROM staged_blobs sb
            JOIN file_records fr ON fr.id = sb.id
            JOIN devices d ON d.revoked_at_utc IS NULL
                          AND d.full_folder_sync_supported = 1
                          AND d.id != COALESCE(sb.origin_device_id, '')
            WHERE sb.status = 'staged'
              AND EXISTS (
                  SELECT 1
                  FROM folder_members fm
                  JOIN folders f ON f.id = fm.folder_id
                  LEFT JOIN folder_device_subs s ON s.folder_id = f.id AND s.device_id = d.id
                  WHERE fm.folder_id = fr.folder_id AND fm.user_id = d.user_id
                    AND fm.status = 'active' AND fm.removed_at_utc IS NULL
                    AND (CASE WHEN COALESCE(f.default_scope, 'all_devices') = 'selected'
                              THEN COALESCE(s.enabled, 0) ELSE COALESCE(s.enabled, 1) END) = 1
              )
              AND NOT EXISTS (SELECT 1 FROM staged_blob_acks a WHERE a.record_id = sb.id AND a.device_id = d.id)
            GROUP BY d.id, d.name
            ORDER BY pinned DESC, d.id
            LIMIT @limit;
            """;
        cmd.AddParam("@limit", limit);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            pinners.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), Convert.ToInt64(reader.GetValue(2))));
        return pinners;
    }

    /// <summary>
    /// Bytes the store actually holds for what the staged ledger charges: each distinct live
    /// staged blob (staged, or acked/expired with the blob not yet deleted) and each live sidecar
    /// not waiting on a deletion receipt, measured by its descriptor; absent blobs count 0.
    /// </summary>
    static async Task<long> MeasureStagedBlobBytesAsync(string dbPath, IBlobStorage blobStorage)
    {
        if (!HasServerSchema(dbPath))
            return 0;

        var blobNames = new HashSet<string>(StringComparer.Ordinal);
        await using (var db = ServerDb.Create(dbPath))
        {
            await db.OpenAsync();
            await using var cmd = db.CreateCommand();
            cmd.CommandText = """
                SELECT DISTINCT stored_file_name
                FROM staged_blobs
                WHERE status = 'staged'
                   OR (status IN ('acked', 'expired') AND blob_deleted_at_utc IS NULL)
                UNION
                SELECT blob_name
                FROM staged_blob_physical_sidecars
                WHERE deleted_at_utc IS NULL
                  AND NOT EXISTS (
                      SELECT 1 FROM relay_payload_deletion_receipts receipt
                      WHERE receipt.stored_file_name = staged_blob_physical_sidecars.blob_name
                        AND receipt.completed_at_utc IS NULL);
                """;
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                blobNames.Add(reader.GetString(0));
        }

        long total = 0;
        foreach (var blobName in blobNames)
        {
            var descriptor = await blobStorage.GetDescriptorAsync(blobName);
            if (descriptor is not null && descriptor.LengthBytes > 0)
                total = SaturatingAdd(total, descriptor.LengthBytes);
        }

        return total;
    }

    /// <summary>
    /// Deletes staged-blob ledger rows (and their acks) that are finished: acked or expired, with
    /// the blob already deleted more than <paramref name="relayBlobTtlHours"/> hours ago. Returns
    /// how many staged rows were removed.
    /// </summary>
    static async Task<int> PruneStagedBlobRowsAsync(string dbPath, int relayBlobTtlHours)
    {
        if (!HasServerSchema(dbPath))
            return 0;

        var cutoff = DateTimeOffset.UtcNow.AddHours(-Math.Max(0, relayBlobTtlHours)).UtcDateTime.ToString("O");
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        await using var tx = await db.BeginTransactionAsync();
        const string finished =
            "SELECT id FROM staged_blobs\n" +
            "WHERE status IN ('acked', 'expired') AND blob_deleted_at_utc IS NOT NULL AND blob_deleted_at_utc < @cutoff";
        await using (var acks = db.CreateCommand())
        {
            acks.Transaction = tx;
            acks.CommandText = "DELETE FROM staged_blob_acks WHERE record_id IN (" + finished + ");";
            acks.AddParam("@cutoff", cutoff);
            await acks.ExecuteNonQueryAsync();
        }

        int pruned;
        await using (var rows = db.CreateCommand())
        {
            rows.Transaction = tx;
            rows.CommandText = "DELETE FROM staged_blobs WHERE id IN (" + finished + ");";
            rows.AddParam("@cutoff", cutoff);
            pruned = await rows.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        return pruned;
    }

    /// <summary>Expired resumable-upload reservations, under the maintenance sweep's name.</summary>
    static Task<int> SweepExpiredUploadReservationsAsync(
        DurableUploadReservationStore reservationStore, string dbPath, IBlobStorage blobStorage, TimeSpan sessionTtl)
        => ReapExpiredUploadSessionReservationsAsync(reservationStore, dbPath, blobStorage, sessionTtl);

    /// <summary>Expired named-payload holds (chunk attempts, direct and batch uploads, browse payloads, probes), under the maintenance sweep's name.</summary>
    static Task<int> SweepOrphanedReservationChunksAsync(
        DurableUploadReservationStore reservationStore,
        string dbPath,
        IBlobStorage blobStorage,
        Microsoft.Extensions.Logging.ILogger logger,
        System.Collections.Concurrent.ConcurrentDictionary<string, BrowseRelayRequest> browseRequests,
        string[] scopes)
        => ReapExpiredNamedPayloadHoldsAsync(reservationStore, dbPath, blobStorage, logger, browseRequests, scopes);

    /// <summary>
    /// Reconciles durable upload reservations with what still exists: live sync-upload-session
    /// reservations whose session row is gone are cleaned up and released
    /// (<see cref="ReconcileOrphanedUploadSessionsAsync"/>, at most 500 a pass), then expired
    /// manual batch item holds are swept.
    /// </summary>
    static async Task ReconcileUploadReservationsAsync(
        DurableUploadReservationStore reservationStore, string dbPath, IBlobStorage blobStorage)
    {
        if (!HasServerSchema(dbPath))
            return;

        var identities = new List<(string SessionId, string OperationId)>();
        await using (var db = ServerDb.Create(dbPath))
        {
            await db.OpenAsync();
            if (await MigrationRunner.ColumnExistsAsync(db, "upload_session_recovery_identities", "session_id"))
            {
                await using var cmd = db.CreateCommand();
                cmd.CommandText = """
                    SELECT i.session_id, i.operation_id
                    FROM upload_session_recovery_identities i
                    JOIN durable_upload_reservations r
                      ON r.scope = i.reservation_scope AND r.operation_id = i.operation_id
                    WHERE i.reservation_scope = @scope
                      AND r.status IN ('active', 'finalizing', 'cleanup_pending')
                    ORDER BY i.created_at_utc, i.operation_id
                    LIMIT 500;
                    """;
                cmd.AddParam("@scope", "sync-upload-session");
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    identities.Add((reader.GetString(0), reader.GetString(1)));
            }
        }

        if (identities.Count > 0)
            await ReconcileOrphanedUploadSessionsAsync(reservationStore, dbPath, blobStorage, identities);
        await SweepExpiredManualBatchItemHoldsAsync(reservationStore, dbPath, blobStorage);
    }

    /// <summary>
    /// Expires staged blobs still undelivered after <paramref name="relayBlobTtlHours"/> hours
    /// (status 'staged' to 'expired'; their blobs go with the terminal cleanup). Returns the number
    /// expired and, of those, how many were the latest version of their path (content no device
    /// had fetched yet). A TTL of 0 or less expires nothing.
    /// </summary>
    static async Task<(int, int)> ExpireStagedBlobsByTtlAsync(string dbPath, int relayBlobTtlHours)
    {
        if (relayBlobTtlHours <= 0 || !HasServerSchema(dbPath))
            return (0, 0);

        var cutoff = DateTimeOffset.UtcNow.AddHours(-relayBlobTtlHours).UtcDateTime.ToString("O");
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        await using var tx = await db.BeginTransactionAsync();
        int latestUndelivered;
        await using (var latest = db.CreateCommand())
        {
            latest.Transaction = tx;
            latest.CommandText = """
                SELECT COUNT(*)
                FROM staged_blobs sb
                JOIN file_records fr ON fr.id = sb.id
                WHERE sb.status = 'staged' AND sb.staged_at_utc < @cutoff
                  AND NOT EXISTS (
                      SELECT 1 FROM file_records newer
                      WHERE newer.folder_id = fr.folder_id
                        AND newer.relative_path = fr.relative_path
                        AND newer.version > fr.version);
                """;
            latest.AddParam("@cutoff", cutoff);
            latestUndelivered = Convert.ToInt32(await latest.ExecuteScalarAsync());
        }

        int expired;
        await using (var expire = db.CreateCommand())
        {
            expire.Transaction = tx;
            expire.CommandText = "UPDATE staged_blobs\nSET status = 'expired'\nWHERE status = 'staged' AND staged_at_utc < @cutoff;";
            expire.AddParam("@cutoff", cutoff);
            expired = await expire.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        return (expired, Math.Min(latestUndelivered, expired));
    }

    /// <summary>
    /// Marks staged blobs 'acked' once no device still owes an ack: every active device
    /// subscribed to the record's folder (other than the origin) has acked it, by the same rule
    /// as the per-record transfer status. Returns how many rows became acked.
    /// </summary>
    static async Task<int> ReconcileStagedBlobAcksAsync(string dbPath)
    {
        if (!HasServerSchema(dbPath))
            return 0;

        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        await using var cmd = db.CreateCommand();
        cmd.CommandText = """
            UPDATE staged_blobs
            SET status = 'acked', acked_at_utc = @now
            WHERE status = 'staged'
              AND EXISTS (SELECT 1 FROM file_records fr WHERE fr.id = staged_blobs.id)
              AND NOT EXISTS (
                  SELECT 1
                  FROM file_records fr
                  JOIN devices d ON d.revoked_at_utc IS NULL
                                AND d.full_folder_sync_supported = 1
                                AND d.id != COALESCE(staged_blobs.origin_device_id, '')
                  WHERE fr.id = staged_blobs.id
                    AND EXISTS (
                        SELECT 1
                        FROM folder_members fm
                        JOIN folders f ON f.id = fm.folder_id
                        LEFT JOIN folder_device_subs s ON s.folder_id = f.id AND s.device_id = d.id
                        WHERE fm.folder_id = fr.folder_id AND fm.user_id = d.user_id
                          AND fm.status = 'active' AND fm.removed_at_utc IS NULL
                          AND (CASE WHEN COALESCE(f.default_scope, 'all_devices') = 'selected'
                                    THEN COALESCE(s.enabled, 0) ELSE COALESCE(s.enabled, 1) END) = 1)
                    AND NOT EXISTS (SELECT 1 FROM staged_blob_acks a WHERE a.record_id = staged_blobs.id AND a.device_id = d.id));
            """;
        cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        return await cmd.ExecuteNonQueryAsync();
    }
}
