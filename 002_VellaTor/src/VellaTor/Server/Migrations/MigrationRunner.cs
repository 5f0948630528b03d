/*
 * Brings a database schema up to date by running registered migrations in ascending version order
 * and recording each applied version in _schema_migrations. RunAsync and RunWithCatalogAsync both
 * lead to RunCoreAsync. It checks the list for duplicate versions, creates the bookkeeping tables,
 * reads the applied set, runs a lineage-only pass, and then sends every unapplied version (plus
 * v102 every time) through RunGatedMigrationAsync. Each gated run opens a transaction, takes the
 * single-row gate with an UPDATE, checks again whether the version is recorded, calls UpAsync, and
 * writes the row before committing. The column helpers at the end are the ones migrations such as
 * v136 call.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

public static class MigrationRunner
{
    private const string MigrationsTable = "_schema_migrations";
    private const string MigrationGateTable = "_schema_migration_gate";

    /// <summary>
    /// The order of entries here is not relied on, because RunCoreAsync sorts by Version and
    /// rejects repeats. Versions 77 and 78 are the only entries whose construction depends on the
    /// catalog: they receive it when it is supplied and use their parameterless constructors when
    /// it is null.
    /// </summary>
    private static IReadOnlyList<IMigration> CreateMigrations(PaddleCatalog? paddleCatalog)
    {
        return
        [
            new Migration001_Baseline(),
            new Migration002_AddSchemaVersion(),
            new Migration003_BlockZeroEmailOtp(),
            new Migration004_BlockZeroEnrollment(),
            new Migration005_BlockZeroSelectiveSync(),
            new Migration006_BlockZeroInviteShareTelemetry(),
            new Migration007_BlockZeroFolderFileEvents(),
            new Migration008_BlockZeroEnrollmentPollSecret(),
            new Migration009_EmailOtpPurpose(),
            new Migration010_DevicePushTokens(),
            new Migration011_AuthLinkMultiUse(),
            new Migration012_DropEnrollment(),
            new Migration013_InviteEnvelope(),
            new Migration014_NullableUserEmail(),
            new Migration015_E2eCapability(),
            new Migration016_ClipboardE2e(),
            new Migration017_InviteScope(),
            new Migration018_DeviceJoinRequests(),
            new Migration019_FolderKeyEnvelopes(),
            new Migration020_FolderMemberSource(),
            new Migration021_InviteShortCode(),
            new Migration022_FolderMemberStatus(),
            new Migration023_ParticipantIdentity(),
            new Migration024_ContactNickname(),
            new Migration025_IsServerAgent(),
            new Migration026_ClipboardEventFolderScope(),
            new Migration027_AuthSessionPrevTokens(),
            new Migration028_ClipboardAccountScope(),
            new Migration029_AuthAccessTokenRing(),
            new Migration030_FolderResetEpoch(),
            new Migration031_ClipboardEnabledStamp(),
            new Migration032_JoinRequestE2eKey(),
            new Migration033_StagedBlobsReliefIndex(),
            new Migration034_ChangeEventsRecordIdIndex(),
            new Migration035_FolderSourceDevice(),
            new Migration036_FolderSourceProvenance(),
            new Migration037_FolderKeyEnvelopeAck(),
            new Migration038_ChangeEventsFolderPathEventIndex(),
            new Migration039_FolderKeyEnvelopeRecipientFingerprint(),
            new Migration040_FolderKeyEnvelopeFingerprint(),
            new Migration041_RemoteBrowseHeartbeat(),
            new Migration042_DeviceJoinPollDelivery(),
            new Migration043_ClipboardEventRecipients(),
            new Migration044_PaddleBilling(),
            new Migration045_ManualTransferClientId(),
            new Migration046_FullFolderSyncCapability(),
            new Migration047_LifecycleLedger(),
            new Migration048_RelayQuotaPlanDerived(),
            new Migration049_ContactRelationships(),
            new Migration050_ContactsRevisionCounter(),
            new Migration051_InviteRole(),
            new Migration052_FolderContactInvitation(),
            new Migration053_PaddlePurchaseCorrelation(),
            new Migration054_ExpireLegacyPendingMemberships(),
            new Migration055_FounderLifetimeClaims(),
            new Migration056_TeamWorkspaces(),
            new Migration057_PaddlePlanChanges(),
            new Migration058_AccountDeletionPrivacy(),
            new Migration059_PaddleOperationSafety(),
            new Migration060_LifecycleOutboxRetryPolicy(),
            new Migration061_ApnsTokenEnvironment(),
            new Migration062_RestageDemand(),
            new Migration063_StagedBlobDeletionReceipt(),
            new Migration064_PaddleConversionLookupIndex(),
            new Migration065_AccountMonetizationEligibility(),
            new Migration066_DeviceAccountHistory(),
            new Migration067_DeviceAccountHistoryReleasedAt(),
            new Migration068_DeviceAccountHistoryUserIndex(),
            new Migration069_InviteEmailIndex(),
            new Migration070_ContactAddressedTransfers(),
            new Migration071_SyncMutationAudit(),
            new Migration072_ShareLinkFinalization(),
            new Migration073_Plan076BillingFoundation(),
            new Migration074_ClipboardPublishIdempotency(),
            new Migration075_ClipboardPublishIdempotencyRetention(),
            new Migration076_ClipboardIdempotencyRetentionBound(),
            paddleCatalog is null
                ? new Migration077_Plan076GenerationIntegrity()
                : new Migration077_Plan076GenerationIntegrity(paddleCatalog),
            paddleCatalog is null
                ? new Migration078_Plan076LegacyPriceChangeProof()
                : new Migration078_Plan076LegacyPriceChangeProof(paddleCatalog),
            new Migration079_ContactClipboardKeyDirectory(),
            new Migration080_ContactClipboardOffers(),
            new Migration081_ClipboardTerminalSkips(),
            new Migration082_OperationOutcomes(),
            new Migration083_OutcomeReportIdempotency(),
            new Migration084_SyncPackageObjects(),
            new Migration085_FileTransferNotes(),
            new Migration086_ContactClipboardImageOffers(),
            new Migration087_ManualTransferBatches(),
            new Migration088_EncryptedTransferMetadata(),
            new Migration089_AccountKeyEnvelopeAck(),
            new Migration090_EmailOtpDeviceEnrollments(),
            new Migration091_EmailOtpDeviceEnrollmentsV2(),
            new Migration092_EmailOtpDeviceEnrollmentsV3(),
            new Migration093_ManualTransferBatchSlots(),
            new Migration094_ManualTransferE2e(),
            new Migration095_ShareLinkE2e(),
            new Migration096_ClipboardAppliedFormat(),
            new Migration097_PaddleSubscriptionObservation(),
            new Migration098_JoinRequestBearerBound(),
            new Migration099_InviteIssuerUserId(),
            new Migration100_FolderMemberIssuer(),
            new Migration101_DurableUploadReservations(),
            new Migration102_UploadSessionOwner(),
            new Migration103_DurableUploadWriterLeases(),
            new Migration104_StagedBlobPhysicalSidecars(),
            new Migration105_RelayPayloadDeletionReceipts(),
            new Migration106_ShareLinkPreparedTimestampBackfill(),
            new Migration107_DurableNamedPayloadHolds(),
            new Migration108_DurableWriterProcessIdentity(),
            new Migration109_DurableWriterProcessFenceIdentity(),
            new Migration110_UploadSessionFinalizationOutputs(),
            new Migration111_KeyedContentHashCapability(),
            new Migration112_DurableUploadReservationsConvergence(),
            new Migration113_ContactClipboardAppliedFormat(),
            new Migration114_ShareLinkPhysicalUploadIdentity(),
            new Migration115_ContactClipboardActiveGrantSlots(),
            new Migration116_ManualContactBatches(),
            new Migration118_DurableWriterLinuxOwnership(),
            new Migration119_DeletedAccountBatchRetention(),
            new Migration120_ManualTransferLifetimeSupport(),
            new Migration121_ClipboardHistoryEligibility(),
            new Migration122_RelayBlobMeasuredSizes(),
            new Migration123_DevicesUserIdIndex(),
            new Migration124_ShareLinkOwnerCopies(),
            new Migration125_DeviceRevokeKeyScope(),
            new Migration126_ContactClipboardGrantRetiredReason(),
            new Migration127_DeviceCustodyProofRequired(),
            new Migration128_DeviceCustodyTrustedKey(),
            new Migration129_ContactInviteScope(),
            new Migration130_GhostFolderRetirements(),
            new Migration131_ContactClipboardGrantCompleted(),
            new Migration132_CancelRevokedDeviceJoinRequests(),
            new Migration133_DeviceJoinCustodyLift(),
            new Migration134_ContactBlockUndo(),
            new Migration135_DeviceKeyStoreBlocked(),
            new Migration136_JoinRequestInviteClaimDeferred(),
            new Migration137_SyncUploadPerfIndexes(),
            new Migration138_DeviceCustodySelfLift(),
            new Migration139_DeviceRevokedBy(),
            new Migration140_ContactKeyQuarantine(),
            new Migration141_ContactKeyQuarantineBackfill(),
            new Migration142_ContactKeyHolderCut(),
            new Migration143_ContactKeysetPublishedAt(),
            new Migration144_ContactKeyRemovalCut(),
            new Migration145_EmailOtpLinkIntents(),
            new Migration146_UserPresenceVisibility(),
            new Migration147_ContactClipboardEnvelopeV2Capability(),
            new Migration148_FolderAccessRequests(),
            new Migration149_OwnClipboardComment(),
            new Migration150_DeviceJoinRequestServerAgent(),
            new Migration151_LegacyClipboardOptOutStamp(),
            new Migration152_InviteServerAgentEnroll(),
            new Migration153_ClipboardRecipientFirstServed(),
            new Migration155_BlankDeviceRevokedAtToNull(),
            new Migration156_SeatRefusalMarker(),
            new Migration157_FileEventReportingMarkerIndex(),
            new Migration158_TbeLineageCapability(),
            new Migration159_FolderTbeLineageEnabled(),
            new Migration160_BackfillFolderTbeLineageMarks(),
            new Migration161_ClearIosTbeLineageClaims(),
            new Migration162_FileRecordsWireHashIndex(),
            new Migration163_ManualTransferBatchCreateColumns(),
        ];
    }

    /// <summary>
    /// Runs with no catalog, so v77 and v78 are built without one and the final v78 re-run in
    /// RunCoreAsync is skipped.
    /// </summary>
    public static Task RunAsync(DbConnection db, ILogger? logger = null)
    {
        return RunCoreAsync(db, logger, null);
    }

    /// <summary>
    /// Passes a non-null catalog, but the extra v78 run after the loop still happens only when the
    /// catalog reports IsConfigured.
    /// </summary>
    internal static Task RunWithCatalogAsync(
        DbConnection db,
        PaddleCatalog paddleCatalog,
        ILogger? logger = null)
    {
        return RunCoreAsync(db, logger, paddleCatalog);
    }

    private static async Task RunCoreAsync(
        DbConnection db,
        ILogger? logger,
        PaddleCatalog? paddleCatalog)
    {
        // Sorting makes lower versions run first whatever the list order. For example, v135 always
        // precedes v136 even if their entries were swapped.
        var migrations = CreateMigrations(paddleCatalog)
            .OrderBy(m => m.Version)
            .ToArray();

        // GroupBy collects entries that share a Version. Any group with more than one member
        // aborts the run before any table is created or written. For example, two entries
        // reporting 136 throw "Duplicate migration version 136 is registered."
        var duplicate = migrations
            .GroupBy(m => m.Version)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException(
                $"Duplicate migration version {duplicate.Key} is registered.");
        }

        // Must run before the applied-version read and before any gate acquisition, because it
        // creates both tables and seeds gate row 1, which the gate UPDATE requires.
        await EnsureMigrationsTableAsync(db);
        // This snapshot is read outside the gate and can go stale while another process migrates.
        // ApplyMigrationUnderGateAsync therefore checks again under the gate before running
        // anything.
        var applied = await GetAppliedVersionsAsync(db);

        // Lineage-only pass: inspects the recorded v101 row and, where it
        // carries v111's description, installs v112 in a transaction.
        await RunGatedMigrationAsync(
            db,
            logger,
            new Migration112_DurableUploadReservationsConvergence(),
            inspectLineage: true,
            lineageOnly: true);

        // Versions already in the snapshot are skipped without taking the gate, except v102.
        foreach (var migration in migrations)
        {
            // v102 always passes through the gate so its lineage check runs.
            if (applied.Contains(migration.Version)
                && migration.Version != 102)
            {
                continue;
            }

            // For v102 the lineage check runs again inside this transaction. If v102 is already
            // recorded, the re-check under the gate skips its UpAsync, so only the lineage
            // inspection has any effect.
            await RunGatedMigrationAsync(
                db,
                logger,
                migration,
                inspectLineage: migration.Version == 102,
                lineageOnly: false);
            // Reached only when the gated run did not throw. A failure propagates out of the loop,
            // so no later version is attempted in that run.
            applied.Add(migration.Version);
        }

        // With a configured catalog the legacy price-change proof runs again,
        // because v78 may already be recorded as applied.
        if (paddleCatalog?.IsConfigured ?? false)
        {
            // This call goes straight to UpAsync on the connection rather than through
            // RunGatedMigrationAsync. It takes no gate, opens no transaction, writes no
            // _schema_migrations row, and runs on every call made with a configured catalog.
            await new Migration078_Plan076LegacyPriceChangeProof(
                paddleCatalog)
                .UpAsync(db);
        }
    }

    /// <summary>
    /// Runs one migration inside its own transaction after taking the gate. It can first apply v112
    /// through the lineage check. In lineage-only mode the passed migration is never applied and is
    /// used only to name the failure.
    /// </summary>
    private static async Task RunGatedMigrationAsync(
        DbConnection db,
        ILogger? logger,
        IMigration migration,
        bool inspectLineage = false,
        bool lineageOnly = false)
    {
        // The lineage-only pass logs nothing here because it applies nothing in the name of the
        // migration it was given.
        if (!lineageOnly)
            logger?.LogInformation(
                "[MigrationRunner] Applying migration v{Version}: {Description}",
                migration.Version, migration.Description);

        // The transaction is opened before the gate UPDATE so that the gate row's write stays held
        // until commit or rollback. That is what makes concurrent runners wait.
        await using var tx = await db.BeginTransactionAsync();
        // Holds the migrations actually recorded in this transaction, at most two (v112 and the
        // passed migration). It is logged only after commit, so rolled-back work never produces a
        // success line.
        var completed = new List<IMigration>();
        try
        {
            // The gate comes first so that the v101 description read and the applied re-check both
            // see whatever a competing runner committed before this one got in.
            await AcquireMigrationGateAsync(db, tx);

            if (inspectLineage)
            {
                // A v101 row recorded with v111's description converges by
                // applying v112. The original v101 description is left as is;
                // any other description is rejected.
                var snapshotDescription =
                    await GetMigrationDescriptionAsync(db, tx, 101);
                // The expected descriptions come from fresh instances of the v111 and v101
                // classes. A null result, meaning no v101 row exists, matches neither branch and
                // lets the run continue.
                if (snapshotDescription ==
                    new Migration111_KeyedContentHashCapability().Description)
                {
                    // v112 goes through the same under-gate re-check, so repeated runs apply it at
                    // most once. Both the lineage-only pass and the v102 pass can reach this
                    // point.
                    await ApplyMigrationUnderGateAsync(
                        db, tx,
                        new Migration112_DurableUploadReservationsConvergence(),
                        completed);
                }
                else if (snapshotDescription is not null &&
                    snapshotDescription !=
                    new Migration101_DurableUploadReservations().Description)
                {
                    // Throwing here lands in the catch below, which rolls back the transaction,
                    // gate increment included.
                    throw new InvalidOperationException(
                        "Historical migration v101 has an unknown description.");
                }
            }

            // In the lineage-only pass the passed v112 is skipped here; it can only have been
            // applied through the lineage branch above.
            if (!lineageOnly)
                await ApplyMigrationUnderGateAsync(db, tx, migration, completed);
            // Committing releases the gate row to the next waiting runner and makes the recorded
            // rows visible together.
            await tx.CommitAsync();
        }
        catch (Exception ex)
        {
            // Any failure is rolled back and wrapped with the passed migration's version and
            // description, with the cause kept as the inner exception. If v112 fails inside the
            // v102 pass, the message names v102.
            await tx.RollbackAsync();
            throw new InvalidOperationException(
                $"Migration v{migration.Version} ({migration.Description}) failed and was rolled back.",
                ex);
        }

        foreach (var applied in completed)
            logger?.LogInformation(
                "[MigrationRunner] Migration v{Version} applied successfully.",
                applied.Version);
    }

    /// <summary>
    /// Runs the migration and records its row under the caller's gate, adding it to completed only
    /// when both steps finish.
    /// </summary>
    private static async Task ApplyMigrationUnderGateAsync(
        DbConnection db,
        DbTransaction transaction,
        IMigration migration,
        List<IMigration> completed)
    {
        // Another process may have committed while this one waited for the
        // gate. Re-check under the gate instead of trusting the earlier snapshot.
        var appliedNow = await IsMigrationAppliedAsync(
            db, transaction, migration.Version);
        // An already-recorded version returns without being added to completed, so no success line
        // is logged for it.
        if (appliedNow)
            return;

        // UpAsync is handed only the connection, not the transaction object.
        await migration.UpAsync(db);
        // The row is written after UpAsync succeeds, so a throwing UpAsync leaves no record and
        // the version is retried on the next run.
        await RecordMigrationAsync(db, transaction, migration);
        completed.Add(migration);
    }

    /// <summary>
    /// Returns null when no row matches, because ExecuteScalarAsync yields null and the "as string"
    /// cast keeps it null. Callers treat null as "v101 never recorded".
    /// </summary>
    private static async Task<string?> GetMigrationDescriptionAsync(
        DbConnection db,
        DbTransaction transaction,
        int version)
    {
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl("""
            SELECT description FROM _schema_migrations WHERE version = @version;
            """);
        command.AddParam("@version", version);
        var value = await command.ExecuteScalarAsync();
        return value as string;
    }

    /// <summary>
    /// Safe to repeat on every run: both CREATE statements are conditional, and ON CONFLICT DO
    /// NOTHING seeds gate row 1 with generation 0 only once, leaving any existing generation
    /// untouched.
    /// </summary>
    private static async Task EnsureMigrationsTableAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS _schema_migrations (
                version     INTEGER PRIMARY KEY,
                description TEXT    NOT NULL,
                applied_at  TEXT    NOT NULL
            );
            CREATE TABLE IF NOT EXISTS _schema_migration_gate (
                id         INTEGER PRIMARY KEY,
                generation INTEGER NOT NULL
            );
            INSERT INTO _schema_migration_gate (id, generation)
                VALUES (1, 0) ON CONFLICT (id) DO NOTHING;
            """);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Acquires the gate by incrementing row 1's generation, for example from 5 to 6. Only the
    /// affected-row count is checked; the generation value itself is never read.
    /// </summary>
    private static async Task AcquireMigrationGateAsync(
        DbConnection db,
        DbTransaction transaction)
    {
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        // A real write makes concurrent starters queue here instead of
        // racing; a missing gate row is treated as a failure.
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl("""
            UPDATE _schema_migration_gate
            SET generation = generation + 1
            WHERE id = 1;
            """);
        var changed = await command.ExecuteNonQueryAsync();
        // Zero changed rows means row 1 is absent, which EnsureMigrationsTableAsync normally
        // prevents.
        if (changed != 1)
            throw new InvalidOperationException(
                "The schema migration gate row is missing.");
    }

    /// <summary>
    /// Reads inside the caller's transaction so the answer reflects state after the gate was taken.
    /// </summary>
    private static async Task<bool> IsMigrationAppliedAsync(
        DbConnection db,
        DbTransaction transaction,
        int version)
    {
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl("""
            SELECT COUNT(*) FROM _schema_migrations
            WHERE version = @version;
            """);
        command.AddParam("@version", version);
        var value = await command.ExecuteScalarAsync();
        // Convert.ToInt64 accepts whichever integer type the provider returns for COUNT(*). Any
        // non-zero count means the version is recorded.
        return Convert.ToInt64(value) != 0;
    }

    /// <summary>
    /// Reads every recorded version without a transaction or the gate. The result is only a
    /// pre-filter for RunCoreAsync's loop.
    /// </summary>
    private static async Task<HashSet<int>> GetAppliedVersionsAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl("""
            SELECT version FROM _schema_migrations;
            """);
        var versions = new HashSet<int>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            versions.Add(reader.GetI32(0));
        return versions;
    }

    /// <summary>
    /// ON CONFLICT DO NOTHING keeps an existing row for the version, description included. The v101
    /// lineage check depends on that stored description.
    /// </summary>
    private static async Task RecordMigrationAsync(
        DbConnection db, DbTransaction transaction, IMigration migration)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl("""
            INSERT INTO _schema_migrations (version, description, applied_at)
            VALUES (@version, @description, @applied_at)
            ON CONFLICT (version) DO NOTHING;
            """);
        cmd.AddParam("@version", migration.Version);
        cmd.AddParam("@description", migration.Description);
        // The timestamp is stored as UTC text in the round-trip "O" format, which ends in +00:00.
        cmd.AddParam("@applied_at", DateTimeOffset.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Check whether a column exists on a given table.
    /// Works on SQLite (PRAGMA table_info) and PostgreSQL
    /// (information_schema.columns).
    /// </summary>
    public static Task<bool> ColumnExistsAsync(
        DbConnection db, string table, string column)
        => VellaTor.Server.Data.DbDialect.ColumnExistsAsync(db, table, column);

    /// <summary>
    /// Add a column to an existing table if it doesn't already exist.
    /// </summary>
    public static async Task AddColumnIfMissingAsync(
        DbConnection db, string table, string column, string columnDefinition)
    {
        // Checking first makes a repeat harmless. If v136 runs against a table that already has
        // invite_claim_deferred, it returns here without issuing DDL.
        var exists = await VellaTor.Server.Data.DbDialect.ColumnExistsAsync(db, table, column);
        if (exists) return;

        await using var cmd = db.CreateCommand();
        // Table names, column names and type definitions cannot be bound as command parameters, so
        // they are spliced into the statement text. v136, for example, passes string literals.
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl(
            $"ALTER TABLE {table} ADD COLUMN {column} {columnDefinition};");
        await cmd.ExecuteNonQueryAsync();
    }
}
