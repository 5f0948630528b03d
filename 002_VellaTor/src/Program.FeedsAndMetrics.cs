/*
 * Serves the relay server's operational read endpoints: a release Atom feed, an admin JSON metrics
 * snapshot, a Prometheus text exposition for monitoring, and admin views over the error tracker.
 * Each metrics or error handler checks authorization before doing any work, then reads counters
 * kept elsewhere on the runtime through Interlocked.Read and queries the metadata database through
 * helpers for staged blob, upload session and lifecycle aggregates. The handlers keep no state of
 * their own; they only read the runtime's counters, options, ledgers, the write locker and the
 * shared TbMetrics and ErrorTracker values. The JSON and Prometheus views overlap but are built
 * independently, so a value added to one does not appear in the other.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Server;
using VellaTor.Server.ErrorTracking;

internal partial class Program
{
    private sealed partial class ServerRuntime
    {
        /// <summary>
        /// Returns the catalog's published history as Atom XML, or a 503 problem response when that
        /// history is empty. No authorization check is made here.
        /// </summary>
        internal IResult GetReleaseAtomFeed()
        {
            var history = releaseCatalog.GetPublishedHistory();
            // An empty history counts as "unavailable" rather than producing a valid feed with no
            // entries. Feed readers therefore see a transient server error instead of concluding
            // that every release has been withdrawn.
            if (history.Count != 0)
            {
                // The content type carries an explicit UTF-8 charset so feed clients do not have
                // to guess the encoding of the XML body.
                return Results.Content(ReleaseHtml.GetAtomFeed(history), "application/atom+xml; charset=utf-8");
            }

            // A 503 marks the condition as temporary, so callers may retry. The message is a fixed
            // string and reveals nothing about why the catalog is empty.
            return Results.Problem("Release information is temporarily unavailable.", statusCode: 503);
        }

        /// <summary>
        /// Builds the admin-only JSON snapshot by gathering several database aggregates and one
        /// blob storage listing before any serialization. Only a failure while listing blob storage
        /// that is classified as BlobStorageUnavailable becomes a storage-unavailable response. An
        /// exception from any other step, or one the classifier puts in another category,
        /// propagates out of this method.
        /// </summary>
        internal async Task<IResult> GetMetricsJsonAsync(HttpRequest request)
        {
            // The check runs before any database or storage access, so unauthenticated requests
            // cost nothing beyond the token comparison.
            if (!IsAdminAuthorized(request, options.Token))
            {
                return Results.Unauthorized();
            }

            // Manifest, active and deleted record counts come from one helper over the metadata
            // database. They are the only values here obtained as a tuple.
            var (manifestCount, activeRecords, deletedRecords) = await GetManifestCountsAsync(metadataDbPath);
            // These staged stats supply the byte and count figures reused by reconciliation,
            // health and several payload fields. They are read once so those figures agree with
            // each other within this response.
            var stagedStats = GetStagedBlobStats(metadataDbPath);
            long stagedFileBytes;
            try
            {
                // This step walks actual storage rather than the database, so it is the one that
                // can fail on an unreachable backend. The exception filter only catches failures
                // the classifier puts in the storage-unavailable category. Because it is a `when`
                // filter, any other exception is never caught and keeps its original stack.
                stagedFileBytes = await GetStagedFileBytesAsync(metadataDbPath, stagedBlobStorage);
            }
            catch (Exception ex) when (UploadFailureClassifier.Classify(ex) == UploadFailureKind.BlobStorageUnavailable)
            {
                // The warning is logged with the exception attached, so the storage error stays
                // visible to operators while the client gets a generic message.
                app.Logger.LogWarning(ex, "Metrics unavailable because blob storage could not be listed");
                return StorageUnavailable(request, "The relay storage backend is temporarily unavailable. Please retry.");
            }

            // Compares the bytes the database records as staged with the bytes actually found in
            // storage. The QuotaDriftBytes, QuotaHasDrift and QuotaReconciliationReason fields are
            // taken from this result.
            var quotaReconciliation = RelayQuotaReconciliationResult.Create(stagedStats.StagedBytes, stagedFileBytes);
            // Health is derived from the configured quota and the database's staged bytes, with
            // the third argument fixed at zero. RemainingBytes, UtilizationPercent and Status in
            // the payload all come from this snapshot.
            var health = RelayStorageHealthSnapshot.Create(options.RelayQuotaBytes, stagedStats.StagedBytes, 0L);
            var uploadOpStats = GetUploadOperationStats(metadataDbPath);
            var uploadSessionStats = GetUploadSessionStats(metadataDbPath);
            // Lifecycle aggregates are loaded asynchronously and passed through
            // ProjectLifecycleMetrics for the Lifecycle field.
            var lifecycle = await LoadLifecycleAggregateSnapshotAsync(metadataDbPath);

            // The anonymous object is serialized as-is, so renaming a property changes the JSON
            // key that clients read. Every counter is read with Interlocked.Read, so each 64-bit
            // value is read whole. The counters are read one after another, though, so the
            // snapshot is not a single consistent instant. RelayUsedBytes and StagedBytes carry
            // the same staged-byte value. Timestamp is taken last, after all the awaited work has
            // finished.
            return Results.Ok(new
            {
                Uploads = Interlocked.Read(ref uploadsCounter),
                Downloads = Interlocked.Read(ref downloadsCounter),
                Deletes = Interlocked.Read(ref deletesCounter),
                Renames = Interlocked.Read(ref renamesCounter),
                Errors = Interlocked.Read(ref errorsCounter),
                Writes = Interlocked.Read(ref writesCounter),
                ManifestCount = manifestCount,
                ActiveRecords = activeRecords,
                DeletedRecords = deletedRecords,
                RelayQuotaBytes = options.RelayQuotaBytes,
                RelayUsedBytes = stagedStats.StagedBytes,
                StagedCapReservedBytes = stagedCapLedger.ReservedBytes,
                RelayRemainingBytes = health.RemainingBytes,
                RelayUtilizationPercent = health.UtilizationPercent,
                RelayStorageStatus = health.Status.ToString().ToLowerInvariant(),
                StagedBytes = stagedStats.StagedBytes,
                StagedFileBytes = stagedFileBytes,
                UploadReservedBytes = uploadQuotaLedger.TotalReservedBytes,
                UploadReservedBytesPerUser = uploadQuotaLedger.SnapshotPerUserReservedBytes(),
                RestageTreadmillTotal = restageTreadmillCounter.Total,
                QuotaDriftBytes = quotaReconciliation.DriftBytes,
                QuotaHasDrift = quotaReconciliation.HasDrift,
                QuotaReconciliationReason = quotaReconciliation.ReasonCode,
                StagedCount = stagedStats.StagedCount,
                AckedCount = stagedStats.AckedCount,
                ExpiredCount = stagedStats.ExpiredCount,
                UploadOperationsStaged = uploadOpStats.StagedCount,
                UploadOperationsAcked = uploadOpStats.AckedCount,
                UploadOperationsExpired = uploadOpStats.ExpiredCount,
                UploadOperationsFailed = uploadOpStats.FailedCount,
                UploadSessionsOpen = uploadSessionStats.OpenCount,
                UploadSessionsCompleted = uploadSessionStats.CompletedCount,
                UploadSessionsAborted = uploadSessionStats.AbortedCount,
                UploadSessionChunks = uploadSessionStats.ChunkCount,
                UploadSessionChunkBytes = uploadSessionStats.ChunkBytes,
                UploadSessionTtlHours = options.UploadSessionTtlHours,
                MaxUploadChunkBytes = options.MaxUploadChunkBytes,
                MaxOpenUploadSessions = options.MaxOpenUploadSessions,
                MaxConcurrentUploadChunks = options.MaxConcurrentUploadChunks,
                StagedRepairRequests = Interlocked.Read(ref stagedRepairRequestsCounter),
                StagedRepairItems = Interlocked.Read(ref stagedRepairItemsCounter),
                StagedBlobMissingDownloads = Interlocked.Read(ref stagedBlobMissingDownloadsCounter),
                MaintenanceSweepEnabled = options.MaintenanceSweepEnabled,
                MaintenanceSweepIntervalSeconds = options.MaintenanceSweepIntervalSeconds,
                MaintenanceSweepRuns = Interlocked.Read(ref maintenanceSweepRunsCounter),
                MaintenanceSweepFailures = Interlocked.Read(ref maintenanceSweepFailuresCounter),
                MaintenanceSweepAckedInspected = Interlocked.Read(ref maintenanceSweepAckedInspectedCounter),
                MaintenanceSweepAckedDeleted = Interlocked.Read(ref maintenanceSweepAckedDeletedCounter),
                StagedBlobsExpiredTtl = Interlocked.Read(ref stagedBlobsExpiredTtlCounter),
                StagedBlobsExpiredQuota = Interlocked.Read(ref stagedBlobsExpiredQuotaCounter),
                StagedBlobsExpiredRepair = Interlocked.Read(ref stagedBlobsExpiredRepairCounter),
                StagedBlobsAcked = Interlocked.Read(ref TbMetrics.StagedBlobsAckedCount),
                PackageCorruptions = Interlocked.Read(ref packageCorruptionsCounter),
                LastMaintenanceSweepAtUtc = lastMaintenanceSweepAtUtc,
                LastMaintenanceSweepFailureAtUtc = lastMaintenanceSweepFailureAtUtc,
                LastMaintenanceSweepError = lastMaintenanceSweepError,
                StartupAuditMode = options.StartupAuditMode,
                StartupAuditCompleted = startupAuditCompleted,
                StartupAuditFailed = startupAuditFailed,
                StartupAuditAtUtc = startupAuditAtUtc,
                StartupAuditError = startupAuditError,
                StartupAuditRepairInspected = startupAuditRepair.Inspected,
                StartupAuditRepaired = startupAuditRepair.Repaired,
                StartupAuditAckedInspected = startupAuditAckedCleanup.Inspected,
                StartupAuditAckedDeleted = startupAuditAckedCleanup.Deleted,
                StartupAuditOrphanDeleted = startupAuditOrphanDeleted,
                LastStagedRepairAtUtc = lastStagedRepairAtUtc,
                WriteLock = ProjectWriteLockMetrics(locker.SnapshotMetrics(5)),
                Lifecycle = ProjectLifecycleMetrics(lifecycle),
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        /// <summary>
        /// Produces the Prometheus text exposition. Authorization is checked against both the admin
        /// token and the monitor token, so a monitoring scraper does not need admin credentials.
        /// Unlike the JSON endpoint, this handler never lists blob storage, so it has no
        /// storage-unavailable branch.
        /// </summary>
        internal async Task<IResult> GetPrometheusMetricsAsync(HttpRequest request)
        {
            if (!IsMonitorAuthorized(request, options.Token, options.MonitorToken))
            {
                return Results.Unauthorized();
            }

            var stagedStats = GetStagedBlobStats(metadataDbPath);
            var uploadSessionStats = GetUploadSessionStats(metadataDbPath);
            var lifecycle = await LoadLifecycleAggregateSnapshotAsync(metadataDbPath);
            // A quota of zero or less yields a ratio of 0 instead of dividing by zero. Otherwise
            // the ratio is rounded to six places; for example, 750 staged bytes against a
            // 1000-byte quota gives 0.75. The ratio is not clamped, so staged bytes above the
            // quota produce a value greater than 1.
            var occupancyRatio = options.RelayQuotaBytes > 0L
                ? Math.Round((double)stagedStats.StagedBytes / options.RelayQuotaBytes, 6)
                : 0d;

            // Each metric is written as a HELP line, a TYPE line, then one or more samples. Names
            // ending in _total are declared as counters, and point-in-time values are declared as
            // gauges.
            var sb = new StringBuilder();
            sb.AppendLine("# HELP vellator_uploads_total Total upload operations");
            sb.AppendLine("# TYPE vellator_uploads_total counter");
            sb.Append("vellator_uploads_total ").AppendLine(Interlocked.Read(ref uploadsCounter).ToString());
            sb.AppendLine("# HELP vellator_downloads_total Total download operations");
            sb.AppendLine("# TYPE vellator_downloads_total counter");
            sb.Append("vellator_downloads_total ").AppendLine(Interlocked.Read(ref downloadsCounter).ToString());
            sb.AppendLine("# HELP vellator_errors_total Total errors");
            sb.AppendLine("# TYPE vellator_errors_total counter");
            sb.Append("vellator_errors_total ").AppendLine(Interlocked.Read(ref errorsCounter).ToString());
            // This counter is fed by downloads of blobs the relay had already acked or expired, as
            // the HELP text says. It is reported only here and not in the JSON payload.
            sb.AppendLine("# HELP vellator_relay_blob_drained_downloads_total Downloads of blobs the relay already acked or expired by design (donor restage requested)");
            sb.AppendLine("# TYPE vellator_relay_blob_drained_downloads_total counter");
            sb.Append("vellator_relay_blob_drained_downloads_total ").AppendLine(Interlocked.Read(ref drainedBlobDownloadsCounter).ToString());
            sb.AppendLine("# HELP vellator_staged_bytes Current bytes in staged relay buffer");
            sb.AppendLine("# TYPE vellator_staged_bytes gauge");
            sb.Append("vellator_staged_bytes ").AppendLine(stagedStats.StagedBytes.ToString());
            sb.AppendLine("# HELP vellator_staged_count Current staged blob count");
            sb.AppendLine("# TYPE vellator_staged_count gauge");
            sb.Append("vellator_staged_count ").AppendLine(stagedStats.StagedCount.ToString());
            sb.AppendLine("# HELP vellator_relay_quota_bytes Configured relay quota");
            sb.AppendLine("# TYPE vellator_relay_quota_bytes gauge");
            sb.Append("vellator_relay_quota_bytes ").AppendLine(options.RelayQuotaBytes.ToString());
            sb.AppendLine("# HELP vellator_acked_total Total successful ack transitions");
            sb.AppendLine("# TYPE vellator_acked_total counter");
            // The ack total reads the shared TbMetrics counter, the same one the JSON payload
            // exposes as StagedBlobsAcked.
            sb.Append("vellator_acked_total ").AppendLine(Interlocked.Read(ref TbMetrics.StagedBlobsAckedCount).ToString());
            sb.AppendLine("# HELP vellator_maintenance_sweep_runs_total Total maintenance sweep runs");
            sb.AppendLine("# TYPE vellator_maintenance_sweep_runs_total counter");
            sb.Append("vellator_maintenance_sweep_runs_total ").AppendLine(Interlocked.Read(ref maintenanceSweepRunsCounter).ToString());
            sb.AppendLine("# HELP vellator_maintenance_sweep_failures_total Total maintenance sweep failures");
            sb.AppendLine("# TYPE vellator_maintenance_sweep_failures_total counter");
            sb.Append("vellator_maintenance_sweep_failures_total ").AppendLine(Interlocked.Read(ref maintenanceSweepFailuresCounter).ToString());

            // A missing assembly version falls back to 0.0.0, so the build_info line can always be
            // written.
            var serverVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            // This is the highest client version reported so far. It stays null until a client
            // reports one.
            var maxClientVersion = ClientVersionObserver.Shared.MaxSeen;
            // With no client seen, a warning is never raised. Otherwise VersionSkew.Evaluate
            // decides ShouldWarn, with 1 passed as its final argument.
            var skew = maxClientVersion is null
                ? new VersionSkewResult(false, string.Empty)
                : VersionSkew.Evaluate(maxClientVersion, serverVersion, 1);
            // Build is -1 when a version has only major and minor parts, so it is clamped to 0.
            // For example, 2.3 becomes "2.3.0". The revision part is dropped from the label.
            var serverVersionLabel = $"{serverVersion.Major}.{serverVersion.Minor}.{(serverVersion.Build < 0 ? 0 : serverVersion.Build)}";
            sb.AppendLine("# HELP vellator_clients_ahead_of_server 1 when a client newer than this server has been seen (deploy the server)");
            sb.AppendLine("# TYPE vellator_clients_ahead_of_server gauge");
            // The gauge is written as 1 or 0 from the skew result and is emitted even when no
            // client has been seen.
            sb.Append("vellator_clients_ahead_of_server ").AppendLine(skew.ShouldWarn ? "1" : "0");
            sb.AppendLine("# HELP vellator_build_info Server and highest-seen client version, as labels (value is always 1)");
            sb.AppendLine("# TYPE vellator_build_info gauge");
            // Version information travels in labels on a constant sample of 1, so queries can join
            // on the version label.
            sb.Append("vellator_build_info{component=\"server\",version=\"").Append(serverVersionLabel).AppendLine("\"} 1");
            // The client series is only emitted once a client version exists, so its absence means
            // no client has reported yet.
            if (maxClientVersion is not null)
            {
                var clientVersionLabel = $"{maxClientVersion.Major}.{maxClientVersion.Minor}.{(maxClientVersion.Build < 0 ? 0 : maxClientVersion.Build)}";
                sb.Append("vellator_build_info{component=\"max_client_seen\",version=\"").Append(clientVersionLabel).AppendLine("\"} 1");
            }

            sb.AppendLine("# HELP vellator_pending_bytes Bytes waiting for delivery (staged but not fully acked)");
            sb.AppendLine("# TYPE vellator_pending_bytes gauge");
            // Pending bytes and count are the same staged stats as vellator_staged_bytes and
            // vellator_staged_count, exposed again under the pending names.
            sb.Append("vellator_pending_bytes ").AppendLine(stagedStats.StagedBytes.ToString());
            sb.AppendLine("# HELP vellator_pending_files_count Count of pending (staged, not acked) files");
            sb.AppendLine("# TYPE vellator_pending_files_count gauge");
            sb.Append("vellator_pending_files_count ").AppendLine(stagedStats.StagedCount.ToString());
            sb.AppendLine("# HELP vellator_active_upload_sessions Currently open chunked upload sessions");
            sb.AppendLine("# TYPE vellator_active_upload_sessions gauge");
            sb.Append("vellator_active_upload_sessions ").AppendLine(uploadSessionStats.OpenCount.ToString());
            sb.AppendLine("# HELP vellator_active_connections Active HTTP connections");
            sb.AppendLine("# TYPE vellator_active_connections gauge");
            // The active connection count lives in a field of a holder object. It is read
            // atomically like the other counters.
            sb.Append("vellator_active_connections ").AppendLine(Interlocked.Read(ref activeConnections.Value).ToString());
            sb.AppendLine("# HELP vellator_storage_occupancy_ratio Storage used / configured max (0.0-1.0)");
            sb.AppendLine("# TYPE vellator_storage_occupancy_ratio gauge");
            // F6 with the invariant culture keeps '.' as the decimal separator on any server
            // locale. For example, 0.75 is written as "0.750000".
            sb.Append("vellator_storage_occupancy_ratio ").AppendLine(occupancyRatio.ToString("F6", CultureInfo.InvariantCulture));
            sb.AppendLine("# HELP vellator_lifecycle_metrics_available Whether lifecycle aggregates are available (1/0)");
            sb.AppendLine("# TYPE vellator_lifecycle_metrics_available gauge");
            // This flag is always emitted, so dashboards can tell "no lifecycle data" apart from a
            // real zero.
            sb.Append("vellator_lifecycle_metrics_available ").AppendLine(lifecycle.Available ? "1" : "0");
            sb.AppendLine("# HELP vellator_lifecycle_ledger_coverage_incomplete Whether pre-ledger coverage is incomplete or unknown (1/0)");
            sb.AppendLine("# TYPE vellator_lifecycle_ledger_coverage_incomplete gauge");
            sb.Append("vellator_lifecycle_ledger_coverage_incomplete ").AppendLine(lifecycle.ActivationCoverageIncomplete ? "1" : "0");
            // Lifecycle gauges are skipped entirely when aggregates are unavailable. The series
            // disappear rather than reporting misleading zeros.
            if (lifecycle.Available)
            {
                // AppendLifecycleGauge writes the HELP, TYPE and sample lines for each aggregate
                // from the short name and description given here.
                AppendLifecycleGauge(sb, "account_identities_total", "Diagnostic identity rows; not a user count", lifecycle.AccountIdentitiesTotal);
                AppendLifecycleGauge(sb, "anonymous_install_identities_total", "Anonymous installation identity rows", lifecycle.AnonymousInstallIdentitiesTotal);
                AppendLifecycleGauge(sb, "verified_accounts_total", "Distinct accounts with a verified email", lifecycle.VerifiedAccountsTotal);
                AppendLifecycleGauge(sb, "new_installations_24h", "Devices first registered in the last 24 hours, excluding explicit QA/internal traffic", lifecycle.NewInstallations24h);
                AppendLifecycleGauge(sb, "activated_accounts_total", "Distinct accounts with authoritative first_sync_success", lifecycle.ActivatedAccountsTotal);
                AppendLifecycleGauge(sb, "activated_accounts_24h", "Accounts first activated in the last 24 hours", lifecycle.ActivatedAccounts24h);
                AppendLifecycleGauge(sb, "active_activated_accounts_24h", "Activated accounts with authoritative successful sync activity in the last 24 hours", lifecycle.ActiveActivatedAccounts24h);
                AppendLifecycleGauge(sb, "devices_seen_24h", "Non-revoked devices seen in the last 24 hours; presence proxy only", lifecycle.DevicesSeen24h);
            }

            // One counter family is split by a reason label. HELP and TYPE appear once, followed
            // by one sample per reason.
            sb.AppendLine("# HELP vellator_evictions_total Eviction events by reason");
            sb.AppendLine("# TYPE vellator_evictions_total counter");
            sb.Append("vellator_evictions_total{reason=\"ttl\"} ").AppendLine(Interlocked.Read(ref evictionsTtlCounter).ToString());
            sb.Append("vellator_evictions_total{reason=\"quota\"} ").AppendLine(Interlocked.Read(ref evictionsQuotaCounter).ToString());
            sb.Append("vellator_evictions_total{reason=\"manual\"} ").AppendLine(Interlocked.Read(ref evictionsManualCounter).ToString());
            sb.Append("vellator_evictions_total{reason=\"sweep\"} ").AppendLine(Interlocked.Read(ref evictionsSweepCounter).ToString());
            sb.AppendLine("# HELP vellator_ttl_expired_total Files expired by TTL");
            sb.AppendLine("# TYPE vellator_ttl_expired_total counter");
            sb.Append("vellator_ttl_expired_total ").AppendLine(Interlocked.Read(ref ttlExpiredTotalCounter).ToString());
            sb.AppendLine("# HELP vellator_ttl_latest_undelivered_expired_total Latest pullable payloads expired while a required receiver still lacked an acknowledgement");
            sb.AppendLine("# TYPE vellator_ttl_latest_undelivered_expired_total counter");
            sb.Append("vellator_ttl_latest_undelivered_expired_total ").AppendLine(Interlocked.Read(ref ttlLatestUndeliveredExpiredCounter).ToString());
            sb.AppendLine("# HELP vellator_cleanup_failures_total Failed cleanup/sweep operations");
            sb.AppendLine("# TYPE vellator_cleanup_failures_total counter");
            sb.Append("vellator_cleanup_failures_total ").AppendLine(Interlocked.Read(ref cleanupFailuresTotalCounter).ToString());
            sb.AppendLine("# HELP vellator_upload_bytes_total Total bytes uploaded");
            sb.AppendLine("# TYPE vellator_upload_bytes_total counter");
            sb.Append("vellator_upload_bytes_total ").AppendLine(Interlocked.Read(ref uploadBytesTotalCounter).ToString());
            sb.AppendLine("# HELP vellator_download_bytes_total Total bytes downloaded");
            sb.AppendLine("# TYPE vellator_download_bytes_total counter");
            sb.Append("vellator_download_bytes_total ").AppendLine(Interlocked.Read(ref downloadBytesTotalCounter).ToString());
            sb.AppendLine("# HELP vellator_auth_failures_total Auth failure events by type");
            sb.AppendLine("# TYPE vellator_auth_failures_total counter");
            // Auth failure counts come from the shared TbMetrics fields and are split by a type
            // label.
            sb.Append("vellator_auth_failures_total{type=\"token\"} ").AppendLine(Interlocked.Read(ref TbMetrics.AuthFailuresToken).ToString());
            sb.Append("vellator_auth_failures_total{type=\"bearer\"} ").AppendLine(Interlocked.Read(ref TbMetrics.AuthFailuresBearer).ToString());
            sb.Append("vellator_auth_failures_total{type=\"expired\"} ").AppendLine(Interlocked.Read(ref TbMetrics.AuthFailuresExpired).ToString());
            sb.AppendLine("# HELP vellator_change_feed_requests_total Incremental /changes pages served");
            sb.AppendLine("# TYPE vellator_change_feed_requests_total counter");
            sb.Append("vellator_change_feed_requests_total ").AppendLine(Interlocked.Read(ref TbMetrics.ChangeFeedRequests).ToString());
            sb.AppendLine("# HELP vellator_change_feed_rows_examined_total Source change_events rows examined building those pages");
            sb.AppendLine("# TYPE vellator_change_feed_rows_examined_total counter");
            sb.Append("vellator_change_feed_rows_examined_total ").AppendLine(Interlocked.Read(ref TbMetrics.ChangeFeedRowsExamined).ToString());
            sb.AppendLine("# HELP vellator_change_feed_events_returned_total Coalesced events returned to clients");
            sb.AppendLine("# TYPE vellator_change_feed_events_returned_total counter");
            sb.Append("vellator_change_feed_events_returned_total ").AppendLine(Interlocked.Read(ref TbMetrics.ChangeFeedEventsReturned).ToString());
            sb.AppendLine("# HELP vellator_change_feed_query_seconds_total Cumulative database time building /changes pages");
            sb.AppendLine("# TYPE vellator_change_feed_query_seconds_total counter");
            // The query time is accumulated in microseconds and converted to seconds as Prometheus
            // expects. For example, 2,500,000 microseconds becomes "2.500000".
            var changeFeedQuerySeconds = Interlocked.Read(ref TbMetrics.ChangeFeedQueryMicros) / 1e6;
            sb.Append("vellator_change_feed_query_seconds_total ").AppendLine(changeFeedQuerySeconds.ToString("F6", CultureInfo.InvariantCulture));
            sb.AppendLine("# HELP vellator_change_feed_aborted_total /changes requests whose client disconnected before the page was serialized");
            sb.AppendLine("# TYPE vellator_change_feed_aborted_total counter");
            sb.Append("vellator_change_feed_aborted_total ").AppendLine(Interlocked.Read(ref TbMetrics.ChangeFeedAborted).ToString());

            // The locker is snapshotted again with argument 5, the same argument the JSON endpoint
            // uses. This is a separate snapshot, so it can differ slightly from the one in a
            // concurrent JSON response.
            var writeLock = locker.SnapshotMetrics(5);
            sb.AppendLine("# HELP vellator_write_lock_acquisitions_total Write-lock acquisitions");
            sb.AppendLine("# TYPE vellator_write_lock_acquisitions_total counter");
            sb.Append("vellator_write_lock_acquisitions_total ").AppendLine(writeLock.Acquisitions.ToString());
            sb.AppendLine("# HELP vellator_write_lock_wait_seconds_total Cumulative write-lock wait time");
            sb.AppendLine("# TYPE vellator_write_lock_wait_seconds_total counter");
            // Wait time is also kept in microseconds and divided by 1e6 before formatting.
            var writeLockWaitSeconds = writeLock.WaitMicrosTotal / 1e6;
            sb.Append("vellator_write_lock_wait_seconds_total ").AppendLine(writeLockWaitSeconds.ToString("F6", CultureInfo.InvariantCulture));
            sb.AppendLine("# HELP vellator_write_lock_busy_total Write-lock acquisitions that timed out (503 server_busy)");
            sb.AppendLine("# TYPE vellator_write_lock_busy_total counter");
            sb.Append("vellator_write_lock_busy_total ").AppendLine(writeLock.BusyTimeouts.ToString());
            sb.AppendLine("# HELP vellator_write_lock_global_busy_total Global write-lock acquisitions that timed out (503 server_busy)");
            sb.AppendLine("# TYPE vellator_write_lock_global_busy_total counter");
            sb.Append("vellator_write_lock_global_busy_total ").AppendLine(writeLock.GlobalBusyTimeouts.ToString());
            sb.AppendLine("# HELP vellator_write_lock_throttle_total Soft fair-share throttle delays applied");
            sb.AppendLine("# TYPE vellator_write_lock_throttle_total counter");
            sb.Append("vellator_write_lock_throttle_total ").AppendLine(writeLock.ThrottleDelays.ToString());
            sb.AppendLine("# HELP vellator_write_lock_folder_locks Active per-folder write locks");
            sb.AppendLine("# TYPE vellator_write_lock_folder_locks gauge");
            sb.Append("vellator_write_lock_folder_locks ").AppendLine(writeLock.FolderLockCount.ToString());
            sb.AppendLine("# HELP vellator_write_lock_tenant_acquisitions_total Write-lock acquisitions by top noisy tenant");
            sb.AppendLine("# TYPE vellator_write_lock_tenant_acquisitions_total counter");
            // One labeled sample is written per tenant in the snapshot's TopNoisyTenants. If that
            // list is empty, only the HELP and TYPE lines appear.
            foreach (var tenant in writeLock.TopNoisyTenants)
            {
                // Backslashes are escaped before quotes. Reversing the order would double the
                // backslashes inserted for quotes. For example, a"b becomes a\"b, a valid label
                // value.
                var escapedKey = tenant.Key.Replace("\\", "\\\\").Replace("\"", "\\\"");
                sb.Append("vellator_write_lock_tenant_acquisitions_total{key=\"").Append(escapedKey).Append("\"} ").AppendLine(tenant.Acquisitions.ToString());
            }

            sb.AppendLine("# HELP vellator_queue_wait_seconds Time from upload to first ack");
            sb.AppendLine("# TYPE vellator_queue_wait_seconds histogram");
            // The bucket counts are stored per bucket and turned into the cumulative counts
            // Prometheus requires as they are written. For example, counts 3, 5, 2 with an
            // overflow of 1 are written as 3, 8, 10, and 11 for +Inf.
            long queueWaitCumulative = 0L;
            for (var index = 0; index < TbMetrics.QueueWaitBuckets.Length; index++)
            {
                // Each bucket is read atomically on its own, so concurrent observations can land
                // between reads. The cumulative sequence is still non-decreasing because every
                // read count is non-negative.
                queueWaitCumulative += Interlocked.Read(ref TbMetrics.QueueWaitBucketCounts[index]);
                // Bucket bounds are formatted with "G" and the invariant culture, so 0.5 is
                // written as "0.5" on every locale.
                sb.Append("vellator_queue_wait_seconds_bucket{le=\"").Append(TbMetrics.QueueWaitBuckets[index].ToString("G", CultureInfo.InvariantCulture)).Append("\"} ").AppendLine(queueWaitCumulative.ToString());
            }
            // The counts array has one more slot than there are bounds. That last slot holds
            // observations above the largest bound and is added only into the +Inf bucket.
            queueWaitCumulative += Interlocked.Read(ref TbMetrics.QueueWaitBucketCounts[TbMetrics.QueueWaitBuckets.Length]);
            sb.Append("vellator_queue_wait_seconds_bucket{le=\"+Inf\"} ").AppendLine(queueWaitCumulative.ToString());
            // The sum is kept in microseconds and converted to seconds. _count is read separately,
            // so under concurrent updates it may not exactly match the +Inf bucket.
            var queueWaitSumSeconds = Interlocked.Read(ref TbMetrics.QueueWaitSumMicros) / 1e6;
            sb.Append("vellator_queue_wait_seconds_sum ").AppendLine(queueWaitSumSeconds.ToString("F6", CultureInfo.InvariantCulture));
            sb.Append("vellator_queue_wait_seconds_count ").AppendLine(Interlocked.Read(ref TbMetrics.QueueWaitCount).ToString());

            sb.AppendLine("# HELP vellator_request_duration_seconds HTTP request latency");
            sb.AppendLine("# TYPE vellator_request_duration_seconds histogram");
            long requestDurationCumulative = 0L;
            // Request latency uses the same scheme as queue wait: per-bucket counts summed
            // cumulatively, with a final overflow slot for +Inf.
            for (var index = 0; index < TbMetrics.ReqDurBuckets.Length; index++)
            {
                requestDurationCumulative += Interlocked.Read(ref TbMetrics.ReqDurBucketCounts[index]);
                sb.Append("vellator_request_duration_seconds_bucket{le=\"").Append(TbMetrics.ReqDurBuckets[index].ToString("G", CultureInfo.InvariantCulture)).Append("\"} ").AppendLine(requestDurationCumulative.ToString());
            }
            requestDurationCumulative += Interlocked.Read(ref TbMetrics.ReqDurBucketCounts[TbMetrics.ReqDurBuckets.Length]);
            sb.Append("vellator_request_duration_seconds_bucket{le=\"+Inf\"} ").AppendLine(requestDurationCumulative.ToString());
            var requestDurationSumSeconds = Interlocked.Read(ref TbMetrics.ReqDurSumMicros) / 1e6;
            sb.Append("vellator_request_duration_seconds_sum ").AppendLine(requestDurationSumSeconds.ToString("F6", CultureInfo.InvariantCulture));
            sb.Append("vellator_request_duration_seconds_count ").AppendLine(Interlocked.Read(ref TbMetrics.ReqDurCount).ToString());

            sb.AppendLine("# HELP vellator_unhandled_errors_total Total unhandled exceptions captured by error tracker");
            sb.AppendLine("# TYPE vellator_unhandled_errors_total counter");
            // The unhandled error total comes from the same ErrorTracker that serves the admin
            // error endpoints below.
            sb.Append("vellator_unhandled_errors_total ").AppendLine(ErrorTracker.TotalErrors.ToString());
            // The funnel analytics and GC helpers append their own complete metric blocks to the
            // same builder.
            FunnelAnalyticsMetrics.AppendPrometheusMetrics(sb);
            RuntimeGcMetrics.AppendPrometheusMetrics(sb);

            // AppendLine uses Environment.NewLine, which is "\r\n" on Windows. Any CRLF is
            // therefore folded to "\n", the line ending the text format uses.
            var text = sb.ToString().Replace("\r\n", "\n");
            // The content type declares text exposition format version 0.0.4 with UTF-8 encoding.
            return Results.Text(text, "text/plain; version=0.0.4; charset=utf-8");
        }

        /// <summary>
        /// Returns the error tracker's most recent entries, with the count taken from the query
        /// string and kept between 1 and 1000.
        /// </summary>
        internal IResult GetRecentErrors(HttpRequest request)
        {
            if (!IsAdminAuthorized(request, options.Token))
            {
                return Results.Unauthorized();
            }

            // When the count parameter is repeated, only its first value is used. A missing
            // parameter falls back to the text "50".
            var countText = request.Query["count"].FirstOrDefault() ?? "50";
            // Text that is not a number, zero, or a negative value falls back to 50. For example,
            // "abc" and "0" both give 50, while "20" stays 20.
            if (!int.TryParse(countText, out var count) || count < 1)
            {
                count = 50;
            }

            // Large requests are capped, so "5000" becomes 1000. This bounds how many entries one
            // call asks the tracker for.
            if (count > 1000)
            {
                count = 1000;
            }

            var errors = ErrorTracker.GetRecent(count);
            return Results.Ok(errors);
        }

        /// <summary>
        /// Returns the tracker's aggregate statistics under the same admin check, with no query
        /// parameters.
        /// </summary>
        internal IResult GetErrorStats(HttpRequest request)
        {
            if (!IsAdminAuthorized(request, options.Token))
            {
                return Results.Unauthorized();
            }

            var stats = ErrorTracker.GetStats();
            return Results.Ok(stats);
        }
    }
}
