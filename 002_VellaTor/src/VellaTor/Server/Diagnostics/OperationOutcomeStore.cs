/*
 * Stores per-device diagnostic reports and folds each one into a per-episode summary row inside
 * one database transaction. RecordAsync validates the report and derives or accepts an episode id.
 * It checks the id, owner and idempotency against stored rows, inserts the report, then either
 * creates the episode or merges the report into it with Merge, Rank and IsTerminal. GetAsync,
 * ListStaleAsync and MarkDetectorAsync read or flag episode rows afterwards. Every public method
 * opens its own connection through OpenDatabaseAsync. ReadSummary depends on each SELECT listing
 * the same twelve columns in the same order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Diagnostics;

/// <summary>
/// The only state is the database path, so an instance can be shared; every call opens and disposes
/// its own connection.
/// </summary>
public sealed class OperationOutcomeStore
{
    /// <summary>
    /// The limit is 32768 bytes of UTF-8, not characters, so multi-byte text reaches it sooner.
    /// </summary>
    private const int MaxPayloadBytes = 32 * 1024;
    private readonly string _databasePath;

    public OperationOutcomeStore(string databasePath) => _databasePath = databasePath;

    /// <summary>
    /// Returns the episode summary after the write and whether this call stored a new report row,
    /// or an error code with a null summary. Every early return leaves the transaction uncommitted,
    /// so disposing it rolls back and nothing is written.
    /// </summary>
    public async Task<(OperationOutcomeSummary? Summary, bool Inserted, string? Error)> RecordAsync(
        string userId,
        string deviceId,
        OperationOutcome outcome,
        CancellationToken cancellationToken = default)
    {
        var validation = outcome.Validate();
        if (validation.Count != 0)
            return (null, false, string.Join(',', validation));

        var payload = outcome.ToJson();
        if (Encoding.UTF8.GetByteCount(payload) > MaxPayloadBytes)
            return (null, false, "payload_too_large");

        // A supplied episode id is used as given; otherwise the id is derived from the user and
        // the outcome's canonical identity.
        var episodeId = NormalizeEpisodeId(userId, outcome);
        var suppliedEpisodeId = !string.IsNullOrWhiteSpace(outcome.EpisodeId);
        var now = DateTimeOffset.UtcNow;
        await using var db = await OpenDatabaseAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);

        // This read is not filtered by user, so the identity and owner checks below are what keep
        // one user's report out of another user's episode.
        var current = await ReadEpisodeAsync(db, tx, episodeId, cancellationToken);
        if (current is not null)
        {
            if (!string.Equals(current.OperationId, outcome.OperationId, StringComparison.Ordinal)
                || current.OperationKind != outcome.OperationKind)
            {
                return (null, false, "episode_identity_mismatch");
            }

            var ownershipUserId = await ReadEpisodeOwnerAsync(db, tx, episodeId, cancellationToken);
            if (!string.Equals(ownershipUserId, userId, StringComparison.Ordinal))
                return (null, false, "episode_ownership_mismatch");
        }

        // A (device, report id) pair is a stream bound to one user and episode. MaxSequence is the
        // highest sequence already stored for it and later decides whether this report counts as
        // newer.
        var streamBinding = await ReadReportStreamAsync(
            db,
            tx,
            deviceId,
            outcome.ReportId,
            cancellationToken);
        if (streamBinding is not null)
        {
            if (!string.Equals(streamBinding.Value.UserId, userId, StringComparison.Ordinal))
                return (null, false, "report_ownership_mismatch");
            if (!string.Equals(streamBinding.Value.EpisodeId, episodeId, StringComparison.Ordinal))
                return (null, false, "report_identity_mismatch");
        }

        // An exact (device, report id, sequence) match is a resend. It succeeds without writing
        // only when the owner, episode and payload text all match. A changed payload under the
        // same key is rejected instead of overwriting the stored one.
        var existingReport = await ReadReportAsync(
            db,
            tx,
            deviceId,
            outcome.ReportId,
            outcome.ReportSequence,
            cancellationToken);
        if (existingReport is not null)
        {
            if (!string.Equals(existingReport.Value.UserId, userId, StringComparison.Ordinal))
                return (null, false, "report_ownership_mismatch");
            if (!string.Equals(existingReport.Value.EpisodeId, episodeId, StringComparison.Ordinal))
                return (null, false, "report_identity_mismatch");
            if (!string.Equals(existingReport.Value.PayloadJson, payload, StringComparison.Ordinal))
                return (null, false, "report_idempotency_conflict");
            var idempotentEpisode = await ReadEpisodeAsync(db, tx, episodeId, cancellationToken);
            return idempotentEpisode is null
                ? (null, false, "report_episode_missing")
                : (idempotentEpisode, false, null);
        }
        // A client may name only an episode that already exists; new episodes are created only
        // under derived ids.
        if (suppliedEpisodeId && current is null)
            return (null, false, "episode_not_found");

        // ON CONFLICT DO NOTHING makes a concurrent duplicate insert report zero rows instead of
        // throwing. The inserted flag then keeps that duplicate from being counted twice.
        using var reportCommand = db.CreateCommand();
        reportCommand.Transaction = tx;
        reportCommand.CommandText =
            @"INSERT INTO diagnostic_reports
    (report_id, episode_id, user_id, device_id, report_sequence, occurred_at_utc, payload_json, received_at_utc)
VALUES (@report_id, @episode_id, @user_id, @device_id, @report_sequence, @occurred_at_utc, @payload_json, @received_at_utc)
ON CONFLICT DO NOTHING;";
        reportCommand.AddParam("@report_id", outcome.ReportId);
        reportCommand.AddParam("@episode_id", episodeId);
        reportCommand.AddParam("@user_id", userId);
        reportCommand.AddParam("@device_id", deviceId);
        reportCommand.AddParam("@report_sequence", outcome.ReportSequence);
        reportCommand.AddParam("@occurred_at_utc", outcome.OccurredAtUtc.UtcDateTime.ToString("O"));
        reportCommand.AddParam("@payload_json", payload);
        reportCommand.AddParam("@received_at_utc", now.UtcDateTime.ToString("O"));
        var inserted = await reportCommand.ExecuteNonQueryAsync(cancellationToken) > 0;
        // Equal counts as newer. For example, with a stored maximum of 5, sequence 3 is still
        // stored and counted, but Merge keeps the existing stage and reason code.
        var sequenceIsNewer = streamBinding is null || outcome.ReportSequence >= streamBinding.Value.MaxSequence;

        OperationOutcomeSummary? next = null;
        // The episode read returned nothing, but another writer may have created it since then, so
        // the insert also ignores conflicts.
        if (current is null)
        {
            using var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText =
                @"INSERT INTO diagnostic_episodes
    (episode_id, user_id, operation_id, operation_kind, recipient_ref, folder_epoch,
     operation_generation, first_seen_at_utc, last_seen_at_utc, last_report_sequence,
     report_count, last_stage, outcome, reason_code, summary_only, detector_code, updated_at_utc)
VALUES (@episode_id, @user_id, @operation_id, @operation_kind, @recipient_ref, @folder_epoch,
        @operation_generation, @first_seen_at_utc, @last_seen_at_utc, @last_report_sequence,
        @report_count, @last_stage, @outcome, @reason_code, @summary_only, NULL, @updated_at_utc)
ON CONFLICT DO NOTHING;";
            command.AddParam("@episode_id", episodeId);
            command.AddParam("@user_id", userId);
            command.AddParam("@operation_id", outcome.OperationId);
            command.AddParam("@operation_kind", outcome.OperationKind.ToString());
            command.AddParam("@recipient_ref", outcome.RecipientRef);
            command.AddParam("@folder_epoch", outcome.FolderEpoch);
            command.AddParam("@operation_generation", outcome.OperationGeneration);
            command.AddParam("@first_seen_at_utc", now.UtcDateTime.ToString("O"));
            command.AddParam("@last_seen_at_utc", now.UtcDateTime.ToString("O"));
            command.AddParam("@last_report_sequence", outcome.ReportSequence);
            // The new episode counts this report only if its row was actually inserted.
            command.AddParam("@report_count", inserted ? 1 : 0);
            command.AddParam("@last_stage", outcome.Stage.ToString());
            command.AddParam("@outcome", outcome.Outcome.ToString());
            command.AddParam("@reason_code", outcome.ReasonCode);
            command.AddParam("@summary_only", outcome.EvidenceOrigin == EvidenceOrigin.Health);
            command.AddParam("@updated_at_utc", now.UtcDateTime.ToString("O"));
            var episodeInserted = await command.ExecuteNonQueryAsync(cancellationToken) > 0;
            // When the episode insert lost a race but this report was stored, the report is merged
            // into the winning row so its count and state are not lost. When neither row was
            // inserted, nothing is updated.
            if (!episodeInserted && inserted)
            {
                var raceWinner = await ReadEpisodeAsync(db, tx, episodeId, cancellationToken)
                    ?? throw new InvalidOperationException("diagnostic episode disappeared during concurrent write");
                next = Merge(raceWinner, outcome, now, episodeId, sequenceIsNewer);
            }
        }
        else if (inserted)
        {
            next = Merge(current, outcome, now, episodeId, sequenceIsNewer);
        }

        // report_count is raised in SQL rather than taken from the merged record, so the stored
        // count rises by exactly one for each report that was inserted.
        if (next is not null)
        {
            using var update = db.CreateCommand();
            update.Transaction = tx;
            update.CommandText = @"UPDATE diagnostic_episodes SET last_seen_at_utc=@last_seen_at_utc,
    last_report_sequence=@last_report_sequence, report_count=report_count+1,
    last_stage=@last_stage, outcome=@outcome, reason_code=@reason_code,
    summary_only=@summary_only, updated_at_utc=@updated_at_utc
WHERE episode_id=@episode_id AND user_id=@user_id;";
            update.AddParam("@last_seen_at_utc", next.LastSeenAtUtc.UtcDateTime.ToString("O"));
            update.AddParam("@last_report_sequence", next.LastReportSequence);
            update.AddParam("@last_stage", next.LastStage.ToString());
            update.AddParam("@outcome", next.Outcome.ToString());
            update.AddParam("@reason_code", next.ReasonCode);
            update.AddParam("@summary_only", next.SummaryOnly);
            update.AddParam("@updated_at_utc", now.UtcDateTime.ToString("O"));
            update.AddParam("@episode_id", episodeId);
            update.AddParam("@user_id", userId);
            await update.ExecuteNonQueryAsync(cancellationToken);
        }

        // Re-reading inside the transaction returns the stored count and the state of a
        // race-winning row, not the merged in-memory copy.
        var summary = await ReadEpisodeAsync(db, tx, episodeId, cancellationToken)
            ?? throw new InvalidOperationException("diagnostic episode disappeared during write");
        await tx.CommitAsync(cancellationToken);
        return (summary, inserted, null);
    }

    /// <summary>
    /// Unlike the transactional reads, this lookup is scoped to the user, so another user's episode
    /// looks the same as a missing one.
    /// </summary>
    public async Task<OperationOutcomeSummary?> GetAsync(
        string userId,
        string episodeId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await OpenDatabaseAsync(cancellationToken);
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            @"SELECT episode_id, operation_id, operation_kind, outcome, last_stage, reason_code, first_seen_at_utc, last_seen_at_utc, last_report_sequence, report_count, summary_only, detector_code FROM diagnostic_episodes WHERE episode_id=@episode_id AND user_id=@user_id;";
        cmd.AddParam("@episode_id", episodeId);
        cmd.AddParam("@user_id", userId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadSummary(reader) : null;
    }

    /// <summary>
    /// Searches across all users. The "O" format of a UTC time has a fixed width, so comparing the
    /// strings orders them by time. The listed outcome names must match the enum names, because
    /// outcomes are stored with ToString.
    /// </summary>
    public async Task<IReadOnlyList<OperationOutcomeSummary>> ListStaleAsync(
        DateTimeOffset cutoffUtc,
        CancellationToken cancellationToken = default)
    {
        var result = new List<OperationOutcomeSummary>();
        await using var db = await OpenDatabaseAsync(cancellationToken);
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            @"SELECT episode_id, operation_id, operation_kind, outcome, last_stage, reason_code, first_seen_at_utc, last_seen_at_utc, last_report_sequence, report_count, summary_only, detector_code FROM diagnostic_episodes WHERE last_seen_at_utc < @cutoff AND outcome IN ('Unknown','Pending','Retrying','InProgress','Partial');";
        cmd.AddParam("@cutoff", cutoffUtc.UtcDateTime.ToString("O"));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            result.Add(ReadSummary(reader));
        return result;
    }

    /// <summary>
    /// Not scoped to any user. Writing the code already stored changes no row and returns false.
    /// The four listed codes are applied only while the outcome is still in the open set used by
    /// ListStaleAsync; any other code is written whatever the outcome.
    /// </summary>
    public async Task<bool> MarkDetectorAsync(
        string episodeId,
        string detectorCode,
        CancellationToken cancellationToken = default)
    {
        await using var db = await OpenDatabaseAsync(cancellationToken);
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            @"UPDATE diagnostic_episodes SET detector_code=@detector_code, updated_at_utc=@updated_at_utc
WHERE episode_id=@episode_id
  AND (detector_code IS NULL OR detector_code <> @detector_code)
  AND (@detector_code NOT IN (
        'key_wait_stalled','receipt_missing_after_commit','receiver_no_progress','monitoring_gap')
       OR outcome IN ('Unknown','Pending','Retrying','InProgress','Partial'));";
        cmd.AddParam("@detector_code", detectorCode);
        cmd.AddParam("@updated_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        cmd.AddParam("@episode_id", episodeId);
        var rows = await cmd.ExecuteNonQueryAsync(cancellationToken);
        return rows > 0;
    }

    /// <summary>
    /// Runs inside the caller's transaction, so it sees that transaction's own uncommitted inserts
    /// and updates.
    /// </summary>
    private static async Task<OperationOutcomeSummary?> ReadEpisodeAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction tx,
        string episodeId,
        CancellationToken cancellationToken)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"SELECT episode_id, operation_id, operation_kind, outcome, last_stage, reason_code, first_seen_at_utc, last_seen_at_utc, last_report_sequence, report_count, summary_only, detector_code FROM diagnostic_episodes WHERE episode_id=@episode_id;";
        cmd.AddParam("@episode_id", episodeId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadSummary(reader) : null;
    }

    /// <summary>
    /// Returns null when no episode row exists, and that never equals a real user id.
    /// </summary>
    private static async Task<string?> ReadEpisodeOwnerAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction tx,
        string episodeId,
        CancellationToken cancellationToken)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT user_id FROM diagnostic_episodes WHERE episode_id=@episode_id;";
        cmd.AddParam("@episode_id", episodeId);
        return await cmd.ExecuteScalarAsync(cancellationToken) as string;
    }

    /// <summary>
    /// Grouping by episode and user with LIMIT 1 returns one binding together with its highest
    /// sequence, or null when the stream has no reports yet.
    /// </summary>
    private static async Task<(string? EpisodeId, string? UserId, long MaxSequence)?> ReadReportStreamAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction tx,
        string deviceId,
        string reportId,
        CancellationToken cancellationToken)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT episode_id, user_id, MAX(report_sequence)
FROM diagnostic_reports WHERE device_id=@device_id AND report_id=@report_id
GROUP BY episode_id, user_id LIMIT 1;";
        cmd.AddParam("@device_id", deviceId);
        cmd.AddParam("@report_id", reportId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? (reader.GetString(0), reader.GetString(1), reader.GetI64(2))
            : null;
    }

    /// <summary>
    /// Matches one exact report key. RecordAsync compares the stored payload text with the new one
    /// as an idempotency check.
    /// </summary>
    private static async Task<(string EpisodeId, string UserId, string PayloadJson)?> ReadReportAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction tx,
        string deviceId,
        string reportId,
        long reportSequence,
        CancellationToken cancellationToken)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"SELECT episode_id, user_id, payload_json FROM diagnostic_reports WHERE device_id=@device_id AND report_id=@report_id AND report_sequence=@report_sequence;";
        cmd.AddParam("@device_id", deviceId);
        cmd.AddParam("@report_id", reportId);
        cmd.AddParam("@report_sequence", reportSequence);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? (reader.GetString(0), reader.GetString(1), reader.GetString(2))
            : null;
    }

    /// <summary>
    /// Column positions follow the SELECT lists in this class. summary_only is stored as an
    /// integer, and any nonzero value reads as true. Timestamps are parsed with RoundtripKind so
    /// the UTC offset written by "O" is kept.
    /// </summary>
    private static OperationOutcomeSummary ReadSummary(System.Data.Common.DbDataReader reader) => new(
        reader.GetString(0),
        reader.GetString(1),
        Enum.Parse<OperationKind>(reader.GetString(2)),
        Enum.Parse<OperationOutcomeState>(reader.GetString(3)),
        Enum.Parse<OperationStage>(reader.GetString(4)),
        reader.IsDBNull(5) ? null : reader.GetString(5),
        DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        reader.GetI64(8),
        reader.GetI32(9),
        reader.GetI64(10) != 0,
        reader.IsDBNull(11) ? null : reader.GetString(11));

    /// <summary>
    /// Combines a stored summary with one newly inserted report. The outcome may only move up in
    /// rank, except that a newer completion after an abort becomes Conflict. For example, stored
    /// Aborted plus ConfirmedComplete at a newer sequence gives Conflict. At an older sequence, no
    /// branch matches because ConfirmedComplete is terminal, so Aborted stays.
    /// </summary>
    private static OperationOutcomeSummary Merge(
        OperationOutcomeSummary current,
        OperationOutcome next,
        DateTimeOffset now,
        string episodeId,
        bool sequenceIsNewer)
    {
        var currentTerminal = IsTerminal(current.Outcome);
        var nextTerminal = IsTerminal(next.Outcome);
        OperationOutcomeState outcome = current.Outcome;
        if (current.Outcome == OperationOutcomeState.Aborted
            && next.Outcome == OperationOutcomeState.ConfirmedComplete
            && sequenceIsNewer)
        {
            // A completion reported after an abort contradicts it; record the conflict.
            outcome = OperationOutcomeState.Conflict;
        }
        else if (nextTerminal
                 && sequenceIsNewer
                 && Rank(next.Outcome) > Rank(current.Outcome))
        {
            // A newer terminal state replaces the current one only when it ranks higher.
            outcome = next.Outcome;
        }
        else if (!currentTerminal && !nextTerminal)
        {
            // Between non-terminal work states rank decides, so a higher-sequence
            // Pending cannot clobber an established InProgress.
            if (Rank(next.Outcome) > Rank(current.Outcome)
                || (sequenceIsNewer && Rank(next.Outcome) >= Rank(current.Outcome)))
            {
                // Outside the terminal range, a strictly higher rank wins even from an older
                // sequence. For example, stored InProgress (2) with an older Partial (3) moves up
                // to Partial.
                outcome = next.Outcome;
            }
        }

        // True when a terminal stored state survives a non-terminal report. The stage and reason
        // of that terminal report are then kept even if the new report is newer.
        var currentSlotStillWins = currentTerminal && !nextTerminal && outcome == current.Outcome;
        var stage = currentSlotStillWins || !sequenceIsNewer ? current.LastStage : next.Stage;
        // Only a newer observation that does not lose to a terminal state may
        // replace the stored reason code.
        var reason = currentSlotStillWins || !sequenceIsNewer
            ? current.ReasonCode
            : next.ReasonCode ?? current.ReasonCode;

        // Only the returned Outcome, LastStage, ReasonCode, LastSeenAtUtc, LastReportSequence and
        // SummaryOnly are written back; the stored report count is raised separately. SummaryOnly
        // never goes back to false once any Health-origin report has arrived.
        return current with
        {
            EpisodeId = episodeId,
            Outcome = outcome,
            LastStage = stage,
            ReasonCode = reason,
            // Server time is authoritative and never moves the last-seen time backwards.
            LastSeenAtUtc = now > current.LastSeenAtUtc ? now : current.LastSeenAtUtc,
            LastReportSequence = Math.Max(current.LastReportSequence, next.ReportSequence),
            SummaryOnly = current.SummaryOnly || next.EvidenceOrigin == EvidenceOrigin.Health,
        };
    }

    /// <summary>
    /// Rank sets precedence for merging. Conflict is highest at 6, all three abort and cancel
    /// states tie at 4, and every state not listed falls to 1.
    /// </summary>
    private static int Rank(OperationOutcomeState state) => state switch
    {
        OperationOutcomeState.Conflict => 6,
        OperationOutcomeState.ConfirmedComplete => 5,
        OperationOutcomeState.Aborted or OperationOutcomeState.CancelledBeforePublish
            or OperationOutcomeState.CancelledAfterPublish => 4,
        OperationOutcomeState.Partial => 3,
        OperationOutcomeState.InProgress => 2,
        _ => 1,
    };

    /// <summary>
    /// Terminal means the enum values from ConfirmedComplete through CancelledAfterPublish in
    /// declaration order, so reordering the enum changes which states are terminal.
    /// </summary>
    private static bool IsTerminal(OperationOutcomeState state) => state is
        >= OperationOutcomeState.ConfirmedComplete and <= OperationOutcomeState.CancelledAfterPublish;

    /// <summary>
    /// Takes the SHA-256 of "userId\nidentity" and keeps the first 32 hex characters (16 bytes) in
    /// lowercase, prefixed with "ep_" for a 35-character id. The same user and identity always map
    /// to the same episode, which lets retries without an id converge.
    /// </summary>
    private static string NormalizeEpisodeId(string userId, OperationOutcome outcome)
    {
        if (!string.IsNullOrWhiteSpace(outcome.EpisodeId))
            return outcome.EpisodeId;
        // Derived ids include the user, so identical identities from different
        // accounts never share an episode.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{userId}\n{outcome.CanonicalIdentity}"));
        return "ep_" + Convert.ToHexString(bytes)[..32].ToLowerInvariant();
    }

    private async Task<System.Data.Common.DbConnection> OpenDatabaseAsync(CancellationToken cancellationToken)
    {
        var db = ServerDb.Create(_databasePath);
        try
        {
            await db.OpenAsync(cancellationToken);
            // On SQLite, busy_timeout makes a locked database wait up to 5000 ms before failing,
            // instead of failing at once when writers contend.
            if (ServerDb.Backend == DbBackend.Sqlite)
            {
                using var pragma = db.CreateCommand();
                pragma.CommandText = "PRAGMA busy_timeout=5000;";
                await pragma.ExecuteNonQueryAsync(cancellationToken);
            }
            return db;
        }
        catch
        {
            await db.DisposeAsync();
            throw;
        }
    }
}
