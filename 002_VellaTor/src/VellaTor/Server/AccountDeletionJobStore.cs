/*
 * Tracks one deletion job per user through its status values and records billing confirmations per
 * subscription. PrepareAsync creates or resets the user's job to 'prepared', then reads it back
 * through GetAsync. MarkSubscriptionConfirmedAsync moves a job to 'billing_confirmed', and
 * RecordFailureAsync moves it to 'failed'. IsActiveAsync counts only the first two states as
 * active. Every method opens its own connection, and timestamps are stored as UTC round-trip ("O")
 * strings.
 */
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

internal sealed class AccountDeletionJobStore
{
    /// <summary>
    /// Only the path is kept; each call builds and disposes its own connection, so the store holds
    /// no open resources between calls.
    /// </summary>
    private readonly string _databasePath;

    public AccountDeletionJobStore(string databasePath)
    {
        _databasePath = databasePath;
    }

    internal async Task<AccountDeletionJob?> PrepareAsync(
        string userId,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // The conflict target needs a unique constraint on user_id, so a user has at most one job
        // row. On a repeat call the existing id is kept and the new Guid is discarded.
        // Subscription, billing cancellation and failure are cleared, and created_at_utc stays as
        // it was.
        command.CommandText = """
            INSERT INTO account_deletion_jobs(
                id, user_id, subscription_id, status, created_at_utc, updated_at_utc)
            VALUES (@id, @user_id, NULL, 'prepared', @now, @now)
            ON CONFLICT(user_id) DO UPDATE SET
                subscription_id = NULL,
                billing_canceled_at_utc = NULL,
                status = 'prepared',
                failure = NULL,
                updated_at_utc = excluded.updated_at_utc;
            """;
        DbExtensions.AddParam(command, "@id", Guid.NewGuid().ToString("N"));
        DbExtensions.AddParam(command, "@user_id", userId);
        DbExtensions.AddParam(command, "@now", now.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();
        // The read runs on a fresh connection after the first one is disposed, and it returns the
        // current row, including the kept id on a reset.
        return await GetAsync(userId);
    }

    internal async Task MarkSubscriptionConfirmedAsync(
        string jobId,
        string subscriptionId,
        string confirmedState,
        DateTimeOffset now)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        // The confirmation row and the job status change are committed together, so neither is
        // saved without the other.
        await using var transaction = await connection.BeginTransactionAsync();
        var confirmation = connection.CreateCommand();
        confirmation.Transaction = transaction;
        // The conflict clause is keyed on (job_id, subscription_id), so repeating a call for the
        // same pair overwrites its state and time instead of adding a row.
        confirmation.CommandText = """
            INSERT INTO account_deletion_subscription_confirmations(
                job_id, subscription_id, confirmed_state, confirmed_at_utc)
            VALUES (@job_id, @subscription_id, @confirmed_state, @now)
            ON CONFLICT(job_id, subscription_id) DO UPDATE SET
                confirmed_state = excluded.confirmed_state,
                confirmed_at_utc = excluded.confirmed_at_utc;
            """;
        DbExtensions.AddParam(confirmation, "@job_id", jobId);
        DbExtensions.AddParam(confirmation, "@subscription_id", subscriptionId);
        DbExtensions.AddParam(confirmation, "@confirmed_state", confirmedState);
        DbExtensions.AddParam(confirmation, "@now", now.UtcDateTime.ToString("O"));
        await confirmation.ExecuteNonQueryAsync();

        var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE account_deletion_jobs
            SET status = 'billing_confirmed', failure = NULL, updated_at_utc = @now
            WHERE id = @job_id;
            """;
        DbExtensions.AddParam(update, "@job_id", jobId);
        DbExtensions.AddParam(update, "@now", now.UtcDateTime.ToString("O"));
        // An unknown jobId matches no row here; this code does not check the affected count.
        await update.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
    }

    internal async Task RecordFailureAsync(
        string id,
        string failure,
        DateTimeOffset now)
    {
        // This takes the job id, not the user id as GetAsync and IsActiveAsync do.
        await UpdateAsync(id, "failed", now, failure);
    }

    internal async Task<AccountDeletionJob?> GetAsync(string userId)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, user_id, status
            FROM account_deletion_jobs
            WHERE user_id = @user_id
            LIMIT 1;
            """;
        DbExtensions.AddParam(command, "@user_id", userId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }
        // Ordinals 0–2 follow the SELECT column order and must change together with it.
        return new AccountDeletionJob(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2));
    }

    internal async Task<bool> IsActiveAsync(string userId)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM account_deletion_jobs
            WHERE user_id = @user_id AND status IN ('prepared', 'billing_confirmed')
            LIMIT 1;
            """;
        DbExtensions.AddParam(command, "@user_id", userId);
        // ExecuteScalarAsync returns null when no row matches, so 'failed', 'completed' and a
        // missing job all read as inactive.
        return await command.ExecuteScalarAsync() is not null;
    }

    internal async Task<int> PurgeCompletedAsync(DateTimeOffset cutoff)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        var confirmations = connection.CreateCommand();
        confirmations.Transaction = transaction;
        // Confirmations are deleted before the jobs because the subquery finds jobs by the same
        // condition; deleting jobs first would leave their confirmations unmatched.
        confirmations.CommandText = """
            DELETE FROM account_deletion_subscription_confirmations
            WHERE job_id IN (
                SELECT id FROM account_deletion_jobs
                WHERE status = 'completed' AND completed_at_utc < @cutoff
            );
            """;
        // Comparing "O" strings gives chronological order only when completed_at_utc is stored in
        // this same UTC format.
        DbExtensions.AddParam(
            confirmations,
            "@cutoff",
            cutoff.UtcDateTime.ToString("O"));
        await confirmations.ExecuteNonQueryAsync();

        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM account_deletion_jobs
            WHERE status = 'completed' AND completed_at_utc < @cutoff;
            """;
        DbExtensions.AddParam(
            command,
            "@cutoff",
            cutoff.UtcDateTime.ToString("O"));
        var deleted = await command.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
        // The count covers only job rows; deleted confirmations are not included.
        return deleted;
    }

    private async Task UpdateAsync(
        string id,
        string status,
        DateTimeOffset now,
        string? failure)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE account_deletion_jobs
            SET status = @status,
                failure = @failure,
                updated_at_utc = @now
            WHERE id = @id;
            """;
        DbExtensions.AddParam(command, "@status", status);
        DbExtensions.AddParam(
            command,
            "@failure",
            failure is { Length: > 500 } ? failure[..500] : failure);
        DbExtensions.AddParam(command, "@now", now.UtcDateTime.ToString("O"));
        DbExtensions.AddParam(command, "@id", id);
        await command.ExecuteNonQueryAsync();
    }
}
